/*
 * Drives the Mifare wrapper through xUnit facts; each test runs on a freshly opened reader that is
 * closed again afterwards. Card access follows a fixed order: poll, authenticate at a block with
 * key A or key B, then read, write or run value operations inside that sector. A read without
 * authentication, outside the sector or after a failed authentication answers
 * NFC_ERROR_INVALID_ACCESS. ValueBlock builds the expected bytes for the value tests, and Read
 * wraps a 16-byte block read that must succeed.
 */
using System.Runtime.InteropServices;
using Xunit;
using static Obbetia.NFCMifareLibNet.Def;
using Api = Obbetia.NFCMifareLibNet.Api;

namespace Obbetia.Tests;

public class MifareTests : IDisposable
{
    /// <summary>
    /// Six 0xFF bytes, which the card accepts as key A and key B until a test writes a new key.
    /// </summary>
    static readonly byte[] DefaultKey = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

    public MifareTests()
    {
        // Closing first, with its result ignored, lets Open start from a closed reader whatever
        // state the shared process left behind.
        Api.NFCMifareClose();
        Assert.Equal(NFC_OK, Api.NFCMifareOpen(IntPtr.Zero));
    }

    public void Dispose() => Api.NFCMifareClose();

    static void Poll() => Assert.Equal(NFC_OK, Api.NFCMifarePolling(1000, IntPtr.Zero, 0));

    static byte[] Read(int block)
    {
        var data = new byte[16];
        Assert.Equal(NFC_OK, Api.NFCMifareRead(block, data, 0));
        return data;
    }

    /// <summary>A block in the Mifare value-block format.</summary>
    static byte[] ValueBlock(int value, byte address)
    {
        // For ValueBlock(100, 4): bytes 0–3 and 8–11 hold 100 in the machine's byte order, bytes
        // 4–7 hold ~100 = -101 (0xFFFFFF9B), bytes 12 and 14 hold 4, and bytes 13 and 15 hold
        // 0xFB.
        var block = new byte[16];
        BitConverter.GetBytes(value).CopyTo(block, 0);
        BitConverter.GetBytes(~value).CopyTo(block, 4);
        BitConverter.GetBytes(value).CopyTo(block, 8);
        block[12] = block[14] = address;
        block[13] = block[15] = (byte)~address;
        return block;
    }

    [Fact]
    public void OpensAndClosesTheReader()
    {
        Assert.Equal(NFC_OK, Api.NFCMifareClose());
        Assert.Equal(NFC_OK, Api.NFCMifareOpen(IntPtr.Zero));
        Assert.Equal(NFC_OK, Api.NFCMifareClose());
    }

    [Fact]
    public void RefusesCallsBeforeOpenAndASecondOpen()
    {
        // The constructor has already opened the reader, so this Open is the duplicate.
        Assert.Equal(NFC_ERROR_DUPLICATION, Api.NFCMifareOpen(IntPtr.Zero));
        Api.NFCMifareClose();
        Assert.Equal(NFC_NOT_ACTIVATION, Api.NFCMifarePolling(1000, IntPtr.Zero, 0));
    }

    [Fact]
    public void PollsReadsTheCardResponseAndTurnsTheRadioOff()
    {
        // called starts at 1 so that NFC_OK (0) afterwards shows the callback ran. KeepAlive holds
        // the delegate until the native poll has returned.
        int called = 1;
        PollCallback callback = result => called = result;
        Assert.Equal(NFC_OK, Api.NFCMifarePolling(1000, Marshal.GetFunctionPointerForDelegate(callback), 0));
        GC.KeepAlive(callback);
        Assert.Equal(NFC_OK, called);

        byte[] atq = new byte[2], sak = new byte[1], uid = new byte[10];
        byte uidLength = 0;
        Assert.Equal(NFC_OK, Api.NFCMifareGetCardResponse(atq, sak, uid, ref uidLength, 0));
        Assert.Equal([0x04, 0x00], atq);
        Assert.Equal(0x08, sak[0]);
        // Only the first uidLength bytes of the 10-byte buffer carry the UID, here four bytes.
        Assert.Equal([0x04, 0xA1, 0xB2, 0xC3], uid[..uidLength]);

        Assert.Equal(NFC_OK, Api.NFCMifareStopPolling());
        Assert.Equal(NFC_OK, Api.NFCMifareRadioOff());
        Assert.Equal(NFC_ERROR_NOCARD, Api.NFCMifareGetCardResponse(atq, sak, uid, ref uidLength, 0));
    }

    [Fact]
    public void AuthenticatesWithKeyAOrKeyB()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYB, DefaultKey, 7, 0));
        // Only the two key types are accepted; 3 is refused as a bad parameter.
        Assert.Equal(NFC_PRM, Api.NFCMifareAuthentication(3, DefaultKey, 4, 0));
    }

    [Fact]
    public void WrongKeyIsRefusedAndEndsTheAuthentication()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        byte[] newKeyA = [1, 2, 3, 4, 5, 6];
        // Block 7 carries the keys for the sector holding block 4. Its first six bytes become key
        // A, its last six keep the default, and the four bytes between are written as they stand.
        Assert.Equal(NFC_OK, Api.NFCMifareWrite(7, [.. newKeyA, 0xFF, 0x07, 0x80, 0x69, .. DefaultKey], 0));

        // The rejected key also drops the earlier authentication, so block 4 cannot be read until
        // the new key A succeeds.
        Assert.Equal(NFC_ERROR_RESPONSE, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        Assert.Equal(NFC_ERROR_INVALID_ACCESS, Api.NFCMifareRead(4, new byte[16], 0));
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, newKeyA, 4, 0));
    }

    [Fact]
    public void ReadsAndWritesOnlyTheAuthenticatedSector()
    {
        Poll();
        Assert.Equal(NFC_ERROR_INVALID_ACCESS, Api.NFCMifareRead(4, new byte[16], 0));
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        // Authenticating at block 4 does not open block 8.
        Assert.Equal(NFC_ERROR_INVALID_ACCESS, Api.NFCMifareWrite(8, new byte[16], 0));
    }

    [Fact]
    public void WritesAndReadsBackABlockAndFourBytes()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        byte[] data = [.. Enumerable.Range(1, 16).Select(i => (byte)i)];
        Assert.Equal(NFC_OK, Api.NFCMifareWrite(5, data, 0));
        Assert.Equal(data, Read(5));

        // Write4 replaces only the first four bytes; the other twelve keep the values 5 to 16
        // written before.
        Assert.Equal(NFC_OK, Api.NFCMifareWrite4(5, [9, 9, 9, 9], 0));
        Assert.Equal([9, 9, 9, 9, .. data[4..]], Read(5));
    }

    [Fact]
    public void IncrementsDecrementsAndRestoresValues()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        Assert.Equal(NFC_OK, Api.NFCMifareWrite(4, ValueBlock(100, 4), 0));

        // Traced: block 4 holds 100. Incrementing it by 5 stores 105 in block 5, decrementing
        // block 5 by 10 stores 95 in block 6, and restoring block 6 copies 95 into block 4. The
        // expected blocks keep address byte 4 in every copy.
        Assert.Equal(NFC_OK, Api.NFCMifareValue(NFC_MIFARE_INCREMENT, 4, BitConverter.GetBytes(5), 5, 0));
        Assert.Equal(ValueBlock(105, 4), Read(5));
        Assert.Equal(NFC_OK, Api.NFCMifareValue(NFC_MIFARE_DECREMENT, 5, BitConverter.GetBytes(10), 6, 0));
        Assert.Equal(ValueBlock(95, 4), Read(6));
        Assert.Equal(NFC_OK, Api.NFCMifareValue(NFC_MIFARE_RESTORE, 6, new byte[4], 4, 0));
        Assert.Equal(ValueBlock(95, 4), Read(4));
        // Operation code 4 is not one of the three operations and is refused.
        Assert.Equal(NFC_PRM, Api.NFCMifareValue(4, 4, new byte[4], 4, 0));
    }

    [Fact]
    public void IncrementOfABlockNotInValueFormatIsRefused()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 4, 0));
        // Block 4 has not been written in value format in this test, so the card refuses the
        // increment.
        Assert.Equal(NFC_ERROR_RESPONSE, Api.NFCMifareValue(NFC_MIFARE_INCREMENT, 4, BitConverter.GetBytes(1), 5, 0));
    }

    [Fact]
    public void KeepsTheSettings()
    {
        int mode = 0, timeout = 0, count = 0, reserved = 0;
        Assert.Equal(NFC_OK, Api.NFCMifareSetEventNotification(NFC_EVENT));
        // Mode 3 is refused and NFC_EVENT stays set.
        Assert.Equal(NFC_PRM, Api.NFCMifareSetEventNotification(3));
        Assert.Equal(NFC_OK, Api.NFCMifareGetEventNotification(ref mode));
        Assert.Equal(NFC_EVENT, mode);

        Assert.Equal(NFC_OK, Api.NFCMifareSetAutoRadioOff(500));
        Assert.Equal(NFC_OK, Api.NFCMifareGetAutoRadioOff(ref timeout));
        Assert.Equal(500, timeout);

        Assert.Equal(NFC_OK, Api.NFCMifareSetPollingMode(1, 2, 0));
        Assert.Equal(NFC_OK, Api.NFCMifareGetPollingMode(ref mode, ref count, ref reserved));
        Assert.Equal((1, 2), (mode, count));
    }

    [Fact]
    public void HandsOutEveryCardInTheFieldInMultiMode()
    {
        Assert.Equal(NFC_OK, Api.NFCMifareSetPollingMode(1, 2, 0));
        Poll();
        byte[] atq = new byte[2], sak = new byte[1], uid = new byte[10];
        byte uidLength = 0;
        int found = 0, reserved = 0;
        Assert.Equal(NFC_OK, Api.NFCMifareGetCardResponseEx(atq, sak, uid, ref uidLength, ref found, ref reserved));
        // Multi mode hands out the cards in turn: a 4-byte UID with found = 2, then a 7-byte UID,
        // then NFC_ERROR_NOCARD.
        Assert.Equal((4, 2), (uidLength, found));
        Assert.Equal(NFC_OK, Api.NFCMifareGetCardResponseEx(atq, sak, uid, ref uidLength, ref found, ref reserved));
        Assert.Equal(7, uidLength);
        Assert.Equal(NFC_ERROR_NOCARD, Api.NFCMifareGetCardResponseEx(atq, sak, uid, ref uidLength, ref found, ref reserved));

        // Read acts on the card that GetCardResponseEx gave last.
        Assert.Equal(NFC_OK, Api.NFCMifareAuthentication(NFC_MIFARE_KEYA, DefaultKey, 0, 0));
        // Block 0 of the last card handed out starts with its 7-byte UID.
        Assert.Equal(uid[..7], Read(0)[..7]);
    }
}

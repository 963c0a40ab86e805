/*
 * Drives the HF tag wrapper through xUnit facts; each test runs on a freshly opened reader that is
 * closed again afterwards. Tests poll first, with AFI 0 unless they pick another, and then act on
 * the tag chosen by the target argument, where 0 is the first tag found. Blocks hold four bytes.
 * Locking a block, the AFI or the DSFID makes later writes to it fail with NFC_ERROR_RESPONSE, and
 * the security option puts the lock state in front of a read.
 */
using System.Runtime.InteropServices;
using Xunit;
using static Obbetia.NFCHFTagLibNet.Def;
using Api = Obbetia.NFCHFTagLibNet.Api;

namespace Obbetia.Tests;

public class HFTagTests : IDisposable
{
    public HFTagTests()
    {
        Api.NFCHFTagClose();
        Assert.Equal(NFC_OK, Api.NFCHFTagOpen(IntPtr.Zero));
    }

    public void Dispose() => Api.NFCHFTagClose();

    static void Poll() => Assert.Equal(NFC_OK, Api.NFCHFTagPolling(1000, IntPtr.Zero, 0, 0, 0));

    /// <summary>
    /// Five bytes hold a block plus its security prefix. The copy is cut to the size the reader
    /// reports, so a default read returns 4 bytes and a security read returns 5.
    /// </summary>
    static byte[] Read(int block, int target, int option)
    {
        var data = new byte[5];
        int size = 0;
        Assert.Equal(NFC_OK, Api.NFCHFTagRead(block, data, ref size, target, option));
        return data[..size];
    }

    [Fact]
    public void OpensAndClosesTheReader()
    {
        Assert.Equal(NFC_OK, Api.NFCHFTagClose());
        Assert.Equal(NFC_OK, Api.NFCHFTagOpen(IntPtr.Zero));
        Assert.Equal(NFC_OK, Api.NFCHFTagClose());
    }

    [Fact]
    public void RefusesCallsBeforeOpen()
    {
        Api.NFCHFTagClose();
        Assert.Equal(NFC_NOT_ACTIVATION, Api.NFCHFTagPolling(1000, IntPtr.Zero, 0, 0, 0));
    }

    [Fact]
    public void PollsByAfiAndReadsTheTagResponse()
    {
        int called = 1;
        PollCallback callback = result => called = result;
        // Polls for AFI 0x02 with NFC_PL_SAVE. called starts at 1 so that NFC_OK afterwards shows
        // the callback ran, and KeepAlive holds the delegate through the native call.
        Assert.Equal(NFC_OK, Api.NFCHFTagPolling(1000, Marshal.GetFunctionPointerForDelegate(callback), 0x02, NFC_PL_SAVE, 0));
        GC.KeepAlive(callback);
        Assert.Equal(NFC_OK, called);

        byte[] dsfid = new byte[1], uid = new byte[8];
        Assert.Equal(NFC_OK, Api.NFCHFTagGetCardResponse(dsfid, uid, 0));
        Assert.Equal(0x10, dsfid[0]);
        Assert.Equal([0xE0, 0x07, 0x02, 0x00, 0xAB, 0xCD, 0xEF, 0x01], uid);

        Assert.Equal(NFC_OK, Api.NFCHFTagStopPolling());
        Assert.Equal(NFC_OK, Api.NFCHFTagRadioOff());
        // Once polling stops and the radio is off, no tag response is left.
        Assert.Equal(NFC_ERROR_NOCARD, Api.NFCHFTagGetCardResponse(dsfid, uid, 0));
    }

    [Fact]
    public void PollingForAnAfiNoTagHasTimesOut()
    {
        Assert.Equal(NFC_ERROR_TIMEOUT, Api.NFCHFTagPolling(1000, IntPtr.Zero, 0x7F, 0, 0));
    }

    [Fact]
    public void WritesReadsAndLocksABlock()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCHFTagWrite(3, [1, 2, 3, 4], 4, 0, 0));
        Assert.Equal([1, 2, 3, 4], Read(3, 0, NFC_HFTAG_DEFAULT));

        Assert.Equal(NFC_OK, Api.NFCHFTagLock(3, 0, 0));
        // After the lock, the security read puts 1 before the four data bytes, and the next write
        // to the block is refused.
        Assert.Equal([1, 1, 2, 3, 4], Read(3, 0, NFC_HFTAG_SECURITY));
        Assert.Equal(NFC_ERROR_RESPONSE, Api.NFCHFTagWrite(3, [5, 6, 7, 8], 4, 0, 0));
    }

    [Fact]
    public void RefusesAWriteSizeOtherThanFourAndATargetBeyondTheTagsFound()
    {
        Poll();
        // A size of 3 is refused, and so is target 1 when the poll found only one tag.
        Assert.Equal(NFC_PRM, Api.NFCHFTagWrite(3, [1, 2, 3], 3, 0, 0));
        Assert.Equal(NFC_PRM, Api.NFCHFTagWrite(3, [1, 2, 3, 4], 4, 1, 0));
    }

    [Fact]
    public void ReadsSeveralBlocksAtOnce()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCHFTagWrite(5, [1, 2, 3, 4], 4, 0, 0));
        Assert.Equal(NFC_OK, Api.NFCHFTagWrite(6, [5, 6, 7, 8], 4, 0, 0));
        var data = new byte[8];
        int size = 0;
        // Two blocks from block 5 come back as one 8-byte run: block 5, then block 6.
        Assert.Equal(NFC_OK, Api.NFCHFTagReadMulti(5, 2, data, ref size, 0, 0));
        Assert.Equal(8, size);
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], data);
    }

    [Fact]
    public void WritesAndLocksTheAfiAndTheDsfid()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCHFTagWriteAFI(0x33, 0, 0));
        Assert.Equal(NFC_OK, Api.NFCHFTagLockAFI(0, 0));
        Assert.Equal(NFC_ERROR_RESPONSE, Api.NFCHFTagWriteAFI(0x44, 0, 0));
        Assert.Equal(NFC_OK, Api.NFCHFTagWriteDSFID(0x55, 0, 0));
        Assert.Equal(NFC_OK, Api.NFCHFTagLockDSFID(0, 0));
        Assert.Equal(NFC_ERROR_RESPONSE, Api.NFCHFTagWriteDSFID(0x66, 0, 0));

        byte[] dsfid = new byte[1], uid = new byte[8];
        // Polling for the locked AFI 0x33 still finds the tag. It reports the DSFID 0x55 written
        // before its lock, not the refused 0x66.
        Assert.Equal(NFC_OK, Api.NFCHFTagPolling(1000, IntPtr.Zero, 0x33, 0, 0));
        Assert.Equal(NFC_OK, Api.NFCHFTagGetCardResponse(dsfid, uid, 0));
        Assert.Equal(0x55, dsfid[0]);
    }

    [Fact]
    public void ReadsTheSystemInformation()
    {
        Poll();
        byte[] info = new byte[1], uid = new byte[8], dsfid = new byte[1], afi = new byte[1], memory = new byte[2], icReference = new byte[1];
        Assert.Equal(NFC_OK, Api.NFCHFTagGetSystemInfo(info, uid, dsfid, afi, memory, icReference, 0, 0));
        // These are the values the tag at target 0 reports after a poll with AFI 0. Its UID
        // differs from the tag found by polling for AFI 0x02.
        Assert.Equal(0x0F, info[0]);
        Assert.Equal([0xE0, 0x04, 0x01, 0x50, 0x12, 0x34, 0x56, 0x78], uid);
        Assert.Equal((0x00, 0x01, 0x01), (dsfid[0], afi[0], icReference[0]));
        Assert.Equal([27, 3], memory);
    }

    [Fact]
    public void ReadsTheSecurityStatusOfBlocks()
    {
        Poll();
        Assert.Equal(NFC_OK, Api.NFCHFTagLock(2, 0, 0));
        var status = new byte[4];
        int size = 0;
        // Asks for four statuses starting at block 0. Only block 2 was locked, so only index 2
        // holds 1.
        Assert.Equal(NFC_OK, Api.NFCHFTagGetSecurityStatus(0, 4, status, ref size, 0, 0));
        Assert.Equal(4, size);
        Assert.Equal([0, 0, 1, 0], status);
    }

    [Fact]
    public void KeepsTheSettings()
    {
        int mode = 0, timeout = 0, count = 0, reserved = 0;
        Assert.Equal(NFC_OK, Api.NFCHFTagSetEventNotification(NFC_EVENT));
        Assert.Equal(NFC_OK, Api.NFCHFTagGetEventNotification(ref mode));
        Assert.Equal(NFC_EVENT, mode);

        Assert.Equal(NFC_OK, Api.NFCHFTagSetAutoRadioOff(200));
        Assert.Equal(NFC_OK, Api.NFCHFTagGetAutoRadioOff(ref timeout));
        Assert.Equal(200, timeout);

        Assert.Equal(NFC_OK, Api.NFCHFTagSetPollingMode(NFC_PLMODE_PACKAGE, 2, 0));
        // One past NFC_PLMODE_MULTISTEP2 is refused, and NFC_PLMODE_PACKAGE with a count of 2
        // stays set.
        Assert.Equal(NFC_PRM, Api.NFCHFTagSetPollingMode(NFC_PLMODE_MULTISTEP2 + 1, 2, 0));
        Assert.Equal(NFC_OK, Api.NFCHFTagGetPollingMode(ref mode, ref count, ref reserved));
        Assert.Equal((NFC_PLMODE_PACKAGE, 2), (mode, count));
    }

    [Fact]
    public void HandsOutEveryTagInTheFieldInMultiMode()
    {
        Assert.Equal(NFC_OK, Api.NFCHFTagSetPollingMode(NFC_PLMODE_MULTISTEP, 2, 0));
        Poll();
        byte[] dsfid = new byte[1], uid = new byte[8];
        int found = 0, reserved = 0;
        // Each call hands out the next tag: DSFID 0x00 with found = 2, then 0x10, then
        // NFC_ERROR_NOCARD.
        Assert.Equal(NFC_OK, Api.NFCHFTagGetCardResponseEx(dsfid, uid, ref found, ref reserved));
        Assert.Equal((0x00, 2), (dsfid[0], found));
        Assert.Equal(NFC_OK, Api.NFCHFTagGetCardResponseEx(dsfid, uid, ref found, ref reserved));
        Assert.Equal(0x10, dsfid[0]);
        Assert.Equal(NFC_ERROR_NOCARD, Api.NFCHFTagGetCardResponseEx(dsfid, uid, ref found, ref reserved));

        // The target argument picks the tag.
        Assert.Equal(NFC_OK, Api.NFCHFTagWrite(0, [1, 2, 3, 4], 4, 1, 0));
        // The write went to target 1, so tag 0 still has zeros in block 0.
        Assert.Equal([0, 0, 0, 0], Read(0, 0, NFC_HFTAG_DEFAULT));
        Assert.Equal([1, 2, 3, 4], Read(0, 1, NFC_HFTAG_DEFAULT));
    }
}

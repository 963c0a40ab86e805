/*
 * Drives the FeliCa wrapper through xUnit facts; each test starts on a freshly opened reader and
 * closes it at the end, and tests that need a card poll first. Plain service blocks take Read and
 * Write directly. The keyed service needs a fixed order: poll for system 0x0003, open, power up
 * and authenticate the SAM in slot 1, mutually authenticate the card, and only then use the
 * encrypted read and write. The expected IDm, PMm, system codes and error codes pin down the
 * reader's answer to each call.
 */
using System.Runtime.InteropServices;
using Xunit;
using static Obbetia.NFCFelicaLibNet.Def;
using Api = Obbetia.NFCFelicaLibNet.Api;

namespace Obbetia.Tests;

public class FelicaTests : IDisposable
{
    /// <summary>
    /// AnySystem polls for any card. PlainService takes plain Read and Write, while KeyedService
    /// refuses plain access.
    /// </summary>
    const int AnySystem = 0xFFFF, PlainService = 0x1009, KeyedService = 0x1008;
    /// <summary>
    /// Slot 1 is accepted; the SAM tests show slot 4 refused with NFC_PRM.
    /// </summary>
    const int Slot = 1;

    public FelicaTests()
    {
        // Closing first, with its result ignored, lets Open start from a closed reader whatever
        // state the shared process left behind.
        Api.NFCFelicaClose();
        Assert.Equal(NFC_OK, Api.NFCFelicaOpen(IntPtr.Zero));
    }

    public void Dispose() => Api.NFCFelicaClose();

    /// <summary>
    /// No callback is passed, so only the return code reports the poll.
    /// </summary>
    static void Poll(int systemCode) => Assert.Equal(NFC_OK, Api.NFCFelicaPolling(1000, IntPtr.Zero, systemCode, 0));

    /// <summary>
    /// The order matters: power-up before SamOpen answers NFC_NOT_ACTIVATION, and authentication
    /// after power-down answers NFC_ERROR_INVALID_ACCESS.
    /// </summary>
    static void AuthenticateWithTheSam()
    {
        Assert.Equal(NFC_OK, Api.NFCFelicaSamOpen());
        Assert.Equal(NFC_OK, Api.NFCFelicaSamPowerUp(Slot, 0));
        Assert.Equal(NFC_OK, Api.NFCFelicaSamAuthentication(Slot, 0));
    }

    /// <summary>Mutual authentication with card 0 (system 0x0003) for the keyed service.</summary>
    static int AuthenticateTheCard() =>
        Api.NFCFelicaAuthentication(Slot, 0x0003, 0, 1, [0x00, 0x00], 1, [0x08, 0x10], 0, 0);

    [Fact]
    public void OpensAndClosesTheReader()
    {
        Assert.Equal(NFC_OK, Api.NFCFelicaClose());
        Assert.Equal(NFC_OK, Api.NFCFelicaOpen(IntPtr.Zero));
        Assert.Equal(NFC_OK, Api.NFCFelicaClose());
    }

    [Fact]
    public void RefusesCallsBeforeOpen()
    {
        Api.NFCFelicaClose();
        Assert.Equal(NFC_NOT_ACTIVATION, Api.NFCFelicaPolling(1000, IntPtr.Zero, AnySystem, 0));
    }

    [Fact]
    public void PollsBySystemCodeAndReadsTheCardResponse()
    {
        // called starts at 1 so that reading NFC_OK (0) afterwards shows the callback really ran.
        // KeepAlive holds the delegate until the native poll has returned.
        int called = 1;
        PollCallback callback = result => called = result;
        Assert.Equal(NFC_OK, Api.NFCFelicaPolling(1000, Marshal.GetFunctionPointerForDelegate(callback), 0x12FC, 0));
        GC.KeepAlive(callback);
        Assert.Equal(NFC_OK, called);

        byte[] idm = new byte[8], pmm = new byte[8];
        int systemCode = 0;
        Assert.Equal(NFC_OK, Api.NFCFelicaGetCardResponse(idm, pmm, ref systemCode, 0));
        Assert.Equal([0x02, 0xFE, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60], idm);
        Assert.Equal([0x03, 0x01, 0x4B, 0x02, 0x4F, 0x49, 0x93, 0xFF], pmm);
        Assert.Equal(0x12FC, systemCode);

        Assert.Equal(NFC_OK, Api.NFCFelicaStopPolling());
        Assert.Equal(NFC_OK, Api.NFCFelicaRadioOff());
        // With polling stopped and the radio off, no card response is left, so NFC_ERROR_NOCARD
        // comes back.
        Assert.Equal(NFC_ERROR_NOCARD, Api.NFCFelicaGetCardResponse(idm, pmm, ref systemCode, 0));
    }

    [Fact]
    public void PollingForASystemCodeNoCardHasTimesOut()
    {
        Assert.Equal(NFC_ERROR_TIMEOUT, Api.NFCFelicaPolling(1000, IntPtr.Zero, 0x8888, 0));
    }

    [Fact]
    public void WritesAndReadsBackAPlainBlock()
    {
        Poll(AnySystem);
        byte[] data = [.. Enumerable.Range(1, 16).Select(i => (byte)i)], read = new byte[16];
        Assert.Equal(NFC_OK, Api.NFCFelicaWrite(PlainService, 2, data, 0));
        Assert.Equal(NFC_OK, Api.NFCFelicaRead(PlainService, 2, read, 0));
        Assert.Equal(data, read);
    }

    [Fact]
    public void PlainAccessToTheKeyedOrAnUnknownServiceIsRefused()
    {
        Poll(AnySystem);
        // The two refusals differ: the keyed service answers NFC_ERROR_INVALID_ACCESS, and the
        // unknown service 0x2009 answers NFC_ERROR_RESPONSE.
        Assert.Equal(NFC_ERROR_INVALID_ACCESS, Api.NFCFelicaRead(KeyedService, 0, new byte[16], 0));
        Assert.Equal(NFC_ERROR_RESPONSE, Api.NFCFelicaRead(0x2009, 0, new byte[16], 0));
    }

    [Fact]
    public void KeepsTheSettings()
    {
        int mode = 0, timeout = 0, count = 0, reserved = 0;
        Assert.Equal(NFC_OK, Api.NFCFelicaSetEventNotification(NFC_MESSAGE));
        // -1 is refused and NFC_MESSAGE stays set, as the read back confirms.
        Assert.Equal(NFC_PRM, Api.NFCFelicaSetEventNotification(-1));
        Assert.Equal(NFC_OK, Api.NFCFelicaGetEventNotification(ref mode));
        Assert.Equal(NFC_MESSAGE, mode);

        Assert.Equal(NFC_OK, Api.NFCFelicaSetAutoRadioOff(300));
        Assert.Equal(NFC_OK, Api.NFCFelicaGetAutoRadioOff(ref timeout));
        Assert.Equal(300, timeout);

        Assert.Equal(NFC_OK, Api.NFCFelicaSetPollingMode(1, 2, 0));
        Assert.Equal(NFC_OK, Api.NFCFelicaGetPollingMode(ref mode, ref count, ref reserved));
        Assert.Equal((1, 2), (mode, count));
    }

    [Fact]
    public void HandsOutEveryCardInTheFieldInMultiMode()
    {
        Assert.Equal(NFC_OK, Api.NFCFelicaSetPollingMode(1, 2, 0));
        Poll(AnySystem);
        byte[] idm = new byte[8], pmm = new byte[8];
        int systemCode = 0, found = 0, reserved = 0;
        // In multi mode each call hands out the next card: system 0x0003 with found = 2, then
        // 0x12FC, then NFC_ERROR_NOCARD once both are taken.
        Assert.Equal(NFC_OK, Api.NFCFelicaGetCardResponseEx(idm, pmm, ref systemCode, ref found, ref reserved));
        Assert.Equal((0x0003, 2), (systemCode, found));
        Assert.Equal(NFC_OK, Api.NFCFelicaGetCardResponseEx(idm, pmm, ref systemCode, ref found, ref reserved));
        Assert.Equal(0x12FC, systemCode);
        Assert.Equal(NFC_ERROR_NOCARD, Api.NFCFelicaGetCardResponseEx(idm, pmm, ref systemCode, ref found, ref reserved));
    }

    [Fact]
    public void OpensPowersAndAuthenticatesWithTheSam()
    {
        AuthenticateWithTheSam();
        Assert.Equal(NFC_OK, Api.NFCFelicaSamPowerDown(Slot, 0));
        Assert.Equal(NFC_ERROR_INVALID_ACCESS, Api.NFCFelicaSamAuthentication(Slot, 0));
        Assert.Equal(NFC_OK, Api.NFCFelicaSamClose());
    }

    [Fact]
    public void SamRefusesCallsBeforeSamOpenAndSlotsOutOfRange()
    {
        Assert.Equal(NFC_NOT_ACTIVATION, Api.NFCFelicaSamPowerUp(Slot, 0));
        Assert.Equal(NFC_OK, Api.NFCFelicaSamOpen());
        Assert.Equal(NFC_PRM, Api.NFCFelicaSamPowerUp(4, 0));
    }

    [Fact]
    public void AuthenticatesTheCardThenWritesAndReadsEncrypted()
    {
        Poll(0x0003);
        AuthenticateWithTheSam();
        Assert.Equal(NFC_OK, AuthenticateTheCard());

        // Two entries go with a count of 2, and the 32 data bytes are 16 per block; the read
        // returns a count of 2 again.
        byte[] blockList = [0x80, 0, 0x80, 3];
        byte[] data = [.. Enumerable.Range(1, 32).Select(i => (byte)i)], read = new byte[32];
        byte count = 0;
        Assert.Equal(NFC_OK, Api.NFCFelicaWriteWithEncryption(Slot, 2, blockList, data, 0, 0));
        Assert.Equal(NFC_OK, Api.NFCFelicaReadWithEncryption(Slot, 2, blockList, read, ref count, 0, 0));
        Assert.Equal(2, count);
        Assert.Equal(data, read);
    }

    [Fact]
    public void CardAuthenticationNeedsTheSamAndEncryptedAccessNeedsTheCard()
    {
        Poll(0x0003);
        Assert.Equal(NFC_OK, Api.NFCFelicaSamOpen());
        // The SAM is open but neither powered up nor authenticated, so card authentication fails
        // with NFC_ERROR_RESPONSE. Without card authentication the encrypted read is refused.
        Assert.Equal(NFC_ERROR_RESPONSE, AuthenticateTheCard());
        byte count = 0;
        Assert.Equal(NFC_ERROR_INVALID_ACCESS, Api.NFCFelicaReadWithEncryption(Slot, 1, [0x80, 0], new byte[16], ref count, 0, 0));
    }
}

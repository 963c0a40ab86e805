// Uses each reader through its wrapper: opens it, polls with a callback, prints the card's ID,
// writes a block, reads it back and closes. Any answer other than NFC_OK (0) stops the program.
using System.Runtime.InteropServices;
using System.Text;
using Mifare = Obbetia.NFCMifareLibNet;
using Felica = Obbetia.NFCFelicaLibNet;
using HFTag = Obbetia.NFCHFTagLibNet;

// Kept referenced until the end, since the drivers call it through a raw pointer.
PollCallback callback = result => Console.WriteLine($"  poll callback: {result}");
// The same pointer goes to all three Polling calls, so one delegate serves every reader.
IntPtr callbackPointer = Marshal.GetFunctionPointerForDelegate(callback);

Console.WriteLine("Mifare");
Check(Mifare.Api.NFCMifareOpen(IntPtr.Zero));
Check(Mifare.Api.NFCMifarePolling(1000, callbackPointer, 0));
// The UID buffer has room for 10 bytes; uidLength reports how many of them the card filled, and
// only those are printed.
byte[] atq = new byte[2], sak = new byte[1], uid = new byte[10];
byte uidLength = 0;
Check(Mifare.Api.NFCMifareGetCardResponse(atq, sak, uid, ref uidLength, 0));
Console.WriteLine($"  UID {Convert.ToHexString(uid, 0, uidLength)}");
// Block 4 is authenticated with key A, six 0xFF bytes, before it is written and read.
Check(Mifare.Api.NFCMifareAuthentication(Mifare.Def.NFC_MIFARE_KEYA, [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF], 4, 0));
// The text is exactly 16 ASCII bytes, one block. The block buffer is reused for all three reads.
Check(Mifare.Api.NFCMifareWrite(4, Encoding.ASCII.GetBytes("Mifare block 4  "), 0));
var block = new byte[16];
Check(Mifare.Api.NFCMifareRead(4, block, 0));
Console.WriteLine($"  block 4: {Encoding.ASCII.GetString(block)}");
Check(Mifare.Api.NFCMifareClose());

Console.WriteLine("FeliCa");
Check(Felica.Api.NFCFelicaOpen(IntPtr.Zero));
Check(Felica.Api.NFCFelicaPolling(1000, callbackPointer, 0xFFFF, 0));
byte[] idm = new byte[8], pmm = new byte[8];
int systemCode = 0;
Check(Felica.Api.NFCFelicaGetCardResponse(idm, pmm, ref systemCode, 0));
Console.WriteLine($"  IDm {Convert.ToHexString(idm)}, system code {systemCode:X4}");
// Writes 16 bytes to block 0 of service 0x1009, then reads them back into the same buffer.
Check(Felica.Api.NFCFelicaWrite(0x1009, 0, Encoding.ASCII.GetBytes("FeliCa block 0  "), 0));
Check(Felica.Api.NFCFelicaRead(0x1009, 0, block, 0));
Console.WriteLine($"  service 1009 block 0: {Encoding.ASCII.GetString(block)}");
Check(Felica.Api.NFCFelicaClose());

Console.WriteLine("HF tag");
Check(HFTag.Api.NFCHFTagOpen(IntPtr.Zero));
Check(HFTag.Api.NFCHFTagPolling(1000, callbackPointer, 0, 0, 0));
byte[] dsfid = new byte[1], tagUid = new byte[8];
Check(HFTag.Api.NFCHFTagGetCardResponse(dsfid, tagUid, 0));
Console.WriteLine($"  UID {Convert.ToHexString(tagUid)}");
// An HF tag block takes four bytes, and the 4 passed here is that size.
Check(HFTag.Api.NFCHFTagWrite(0, Encoding.ASCII.GetBytes("HF 0"), 4, 0, 0));
int size = 0;
// size returns how many bytes were read, so only that part of the 16-byte buffer is decoded.
Check(HFTag.Api.NFCHFTagRead(0, block, ref size, 0, HFTag.Def.NFC_HFTAG_DEFAULT));
Console.WriteLine($"  block 0: {Encoding.ASCII.GetString(block, 0, size)}");
Check(HFTag.Api.NFCHFTagClose());

// Keeps the callback reachable up to this point, after the last poll.
GC.KeepAlive(callback);

static void Check(int result)
{
    // Zero is NFC_OK; any other value becomes an exception that carries the reader's code.
    if (result != 0)
        throw new InvalidOperationException($"the reader answered {result}");
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
delegate void PollCallback(int result);

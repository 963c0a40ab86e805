/*
 * Exposes a native contactless card reader library to .NET code through three nested classes. Def
 * holds the status codes and setting values, the private dllApi declares each native export
 * through Platform Invoke, and the public Api forwards each call one to one to the dllApi function
 * of the same name. Each Api method returns the native status unchanged when the call completes,
 * and turns any managed exception raised by the call into Def.FUNCTION_UNSUPPORT, so callers check
 * return codes instead of catching exceptions. Arrays and ref arguments pass straight through, so
 * the caller owns and sizes every buffer, and the wrapper keeps no state of its own between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetia
{
    public class NFCFelicaLibNet
    {
        #region 定数
        /// <summary>
        /// All members are compile-time consts, so their values are copied into calling assemblies
        /// when those are built, and changing a value here needs those callers rebuilt to take
        /// effect.
        /// </summary>
        public class Def
        {
            /// <summary>
            /// 定数定義
            /// </summary>
            #region 通信速度設定
            public const int NFC_BAUD_TYPEA = 0x01;
            /// <summary>
            /// This value and its neighbours above and below each set a single, distinct bit (0x01,
            /// 0x02, 0x04, 0x08), so no two of the four speed values overlap.
            /// </summary>
            public const int NFC_BAUD_TYPEB = 0x02;
            public const int NFC_BAUD_FELICA1 = 0x04;
            public const int NFC_BAUD_FELICA2 = 0x08;
            #endregion
            #region イベント通知設定
            /// <summary>
            /// Unlike the speed values, these three are consecutive small numbers (0, 1, 2) rather
            /// than separate bits.
            /// </summary>
            public const int NFC_DISABLE = 0x00;
            public const int NFC_MESSAGE = 0x01;
            public const int NFC_EVENT = 0x02;
            public const string NFC_NAME_EVENT = @"NFCEventAutoRadioOff";
            public const int WM_NFC_AUTORADIOOFF = 0x0980;
            #endregion
            #region 独自エラー
            /// <summary>
            /// FUNCTION_UNSUPPORT is the only code the wrapper produces itself rather than the
            /// native library. Its value of -6 equals none of the other codes in this class, so
            /// callers can tell it apart from them, but it does not say which exception occurred.
            /// </summary>
            public const int FUNCTION_UNSUPPORT = -6;
            #endregion
            #region 戻り値定義
            /// <summary>
            /// NFC_OK is zero and every other code in this class is negative, so for these codes a
            /// test for less than zero separates failure from success.
            /// </summary>
            public const int NFC_OK = 0;
            /// <summary>
            /// unchecked is required because 0xFFFF0700 is a uint literal above int.MaxValue, and
            /// the compiler rejects the constant conversion otherwise. The cast keeps the bit
            /// pattern: 0xFFFF0700 becomes -63744, and this block runs up to 0xFFFF072D, which
            /// becomes -63699.
            /// </summary>
            public const int NFC_PON = unchecked((int)0xFFFF0700);
            public const int NFC_POF = unchecked((int)0xFFFF0701);
            /// <summary>
            /// NFC_PRM is written as the plain value -2, so it sits outside the 0xFFFF07xx block
            /// that the codes around it use.
            /// </summary>
            public const int NFC_PRM = -2;
            public const int NFC_NOT_DEVICE = unchecked((int)0xFFFF0703);
            public const int NFC_ERROR_FILE = unchecked((int)0xFFFF0706);
            public const int NFC_ERROR_MEMORY = unchecked((int)0xFFFF0707);
            public const int NFC_ERROR_UNSUPPORTED = unchecked((int)0xFFFF0710);
            public const int NFC_ERROR_INVALID_ACCESS = unchecked((int)0xFFFF0711);
            public const int NFC_ERROR_TIMEOUT = unchecked((int)0xFFFF0720);
            public const int NFC_ERROR_CALLBACK = unchecked((int)0xFFFF0721);
            public const int NFC_ERROR_MODULE = unchecked((int)0xFFFF0722);
            public const int NFC_ERROR_STOP = unchecked((int)0xFFFF0723);
            public const int NFC_ERROR_SUSPEND = unchecked((int)0xFFFF0724);
            public const int NFC_NOT_ACTIVATION = unchecked((int)0xFFFF0725);
            public const int NFC_ERROR_AUTOOFF = unchecked((int)0xFFFF0726);
            public const int NFC_ERROR_DUPLICATION = unchecked((int)0xFFFF072A);
            public const int NFC_ERROR_RESPONSE = unchecked((int)0xFFFF072B);
            public const int NFC_ERROR_NOCARD = unchecked((int)0xFFFF072C);
            public const int NFC_ERROR_COUNT = unchecked((int)0xFFFF072D);
            #endregion
        }
        #endregion

        #region ユーザ関数(DLL)
        /// <summary>
        /// Each method follows one pattern: call the dllApi function with the same arguments in the
        /// same order, return its status, and map any exception to FUNCTION_UNSUPPORT. Adding a
        /// native function means adding a matching declaration in dllApi and a wrapper here.
        /// </summary>
        public class Api
        {
            /// <summary>
            /// NFCFelicaOpen
            /// </summary>
            public static int NFCFelicaOpen(IntPtr hWnd)
            {
                // This 0 is overwritten on every path, either by the native result or in the
                // catch, so it is never returned as it stands.
                int iRetCode = 0;
                try
                {
                    // Platform Invoke loads NFCFelicaLib.dll on the first call into any dllApi
                    // function. A DLL that cannot be found, or one built for the other bitness,
                    // therefore shows up here as DllNotFoundException or BadImageFormatException
                    // rather than at program start.
                    iRetCode = dllApi.NFCFelicaOpen(hWnd);
                }
                catch (Exception)
                {
                    // The exception object is discarded. The caller sees only -6 and cannot tell
                    // an unloadable DLL from an absent export (EntryPointNotFoundException) or any
                    // other managed failure during the call.
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaClose
            /// </summary>
            public static int NFCFelicaClose()
            {
                int iRetCode = 0;
                try
                {
                    // As with NFCFelicaOpen, a -6 result here means the native call could not be
                    // made, not a status reported by the library.
                    iRetCode = dllApi.NFCFelicaClose();
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaPolling
            /// </summary>
            public static int NFCFelicaPolling(int dwTimeout, IntPtr fpCallBack, int dwSystemCode, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // fpCallBack crosses as a raw pointer. If the caller built it from a managed
                    // delegate with Marshal.GetFunctionPointerForDelegate, the caller must keep
                    // that delegate referenced for as long as the native side may call it, because
                    // this wrapper holds no reference to it.
                    iRetCode = dllApi.NFCFelicaPolling(dwTimeout, fpCallBack, dwSystemCode, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaStopPolling
            /// </summary>
            public static int NFCFelicaStopPolling()
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaStopPolling();
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaGetCardResponse
            /// </summary>
            public static int NFCFelicaGetCardResponse(byte[] pIDm, byte[] pPMm, ref int pSystemCode, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // pIDm and pPMm are marshalled as pointers to their first element, and their
                    // lengths are not passed, so the caller must allocate them large enough for
                    // what the native side writes. byte is blittable, so the arrays are pinned and
                    // native writes land directly in them. pSystemCode is written back through its
                    // ref pointer.
                    iRetCode = dllApi.NFCFelicaGetCardResponse(pIDm, pPMm, ref pSystemCode, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaRadioOff
            /// </summary>
            public static int NFCFelicaRadioOff()
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaRadioOff();
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaRead
            /// </summary>
            public static int NFCFelicaRead(int dwServiceCode, int dwBlockNumber, byte[] pData, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // pData is filled in place through the pinned array, and its size is not
                    // passed, so its length must cover everything the library writes in one call.
                    iRetCode = dllApi.NFCFelicaRead(dwServiceCode, dwBlockNumber, pData, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaWrite
            /// </summary>
            public static int NFCFelicaWrite(int dwServiceCode, int dwBlockNumber, byte[] pData, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // The native side reads pData straight from the pinned array. Neither the
                    // array length nor the block number is checked on the managed side.
                    iRetCode = dllApi.NFCFelicaWrite(dwServiceCode, dwBlockNumber, pData, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSetEventNotification
            /// </summary>
            public static int NFCFelicaSetEventNotification(int dwMode)
            {
                int iRetCode = 0;
                try
                {
                    // dwMode is forwarded without any range check. The event notification values
                    // in Def are 0, 1 and 2.
                    iRetCode = dllApi.NFCFelicaSetEventNotification(dwMode);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaGetEventNotification
            /// </summary>
            public static int NFCFelicaGetEventNotification(ref int pMode)
            {
                int iRetCode = 0;
                try
                {
                    // When the DLL or export cannot be found, the native function is never reached
                    // and pMode keeps the caller's value, so check the return code before using
                    // pMode.
                    iRetCode = dllApi.NFCFelicaGetEventNotification(ref pMode);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSetAutoRadioOff
            /// </summary>
            public static int NFCFelicaSetAutoRadioOff(int dwTimeout)
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaSetAutoRadioOff(dwTimeout);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaGetAutoRadioOff
            /// </summary>
            public static int NFCFelicaGetAutoRadioOff(ref int pTimeout)
            {
                int iRetCode = 0;
                try
                {
                    // As with the other getters, pTimeout is only worth reading when the return is
                    // a success code. If the native function could not be loaded, pTimeout is left
                    // as the caller set it.
                    iRetCode = dllApi.NFCFelicaGetAutoRadioOff(ref pTimeout);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSetPollingMode
            /// </summary>
            public static int NFCFelicaSetPollingMode(int dwMode, int dwNum, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaSetPollingMode(dwMode, dwNum, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaGetPollingMode
            /// </summary>
            public static int NFCFelicaGetPollingMode(ref int pdwMode, ref int pdwNum, ref int pReserved)
            {
                int iRetCode = 0;
                try
                {
                    // All three arguments, pReserved included, are passed by reference and may be
                    // written, so the caller must supply a variable for each.
                    iRetCode = dllApi.NFCFelicaGetPollingMode(ref pdwMode, ref pdwNum, ref pReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaGetCardResponseEx
            /// </summary>
            public static int NFCFelicaGetCardResponseEx(byte[] pIDm, byte[] pPMm, ref int pSystemCode, ref int pDiscoverdNum, ref int pReserved)
            {
                int iRetCode = 0;
                try
                {
                    // Unlike NFCFelicaGetCardResponse, the reserved argument here is passed by
                    // reference, and pDiscoverdNum also comes back by reference. Sizing pIDm and
                    // pPMm is still the caller's job.
                    iRetCode = dllApi.NFCFelicaGetCardResponseEx(pIDm, pPMm, ref pSystemCode, ref pDiscoverdNum, ref pReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSamOpen
            /// </summary>
            public static int NFCFelicaSamOpen()
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaSamOpen();
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSamClose
            /// </summary>
            public static int NFCFelicaSamClose()
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaSamClose();
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
             }
            /// <summary>
            /// NFCFelicaSamPowerUp
            /// </summary>
            public static int NFCFelicaSamPowerUp(int dwSlotNumber, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // dwSlotNumber is the same slot argument taken by SamPowerDown,
                    // SamAuthentication, NFCFelicaAuthentication and the encrypted read and write.
                    // It is passed unchanged in every case, so callers must use the same number
                    // across that sequence of calls.
                    iRetCode = dllApi.NFCFelicaSamPowerUp(dwSlotNumber, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSamPowerDown
            /// </summary>
            public static int NFCFelicaSamPowerDown(int dwSlotNumber, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaSamPowerDown(dwSlotNumber, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaSamAuthentication
            /// </summary>
            public static int NFCFelicaSamAuthentication(int dwSlotNumber, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    iRetCode = dllApi.NFCFelicaSamAuthentication(dwSlotNumber, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaAuthentication
            /// </summary>
            public static int NFCFelicaAuthentication(int dwSlotNumber, int dwSystemCode, ushort wSystemKeyVer, byte byAreaNum, byte[] pbyAreaCode, byte byServiceNum, byte[] pbyServiceCode, int dwTargetNo, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // ushort is the C# alias for System.UInt16, so wSystemKeyVer matches the
                    // dllApi declaration exactly. byAreaNum and byServiceNum are single bytes (0
                    // to 255) sent alongside their arrays, and nothing here checks that those
                    // counts agree with the array lengths.
                    iRetCode = dllApi.NFCFelicaAuthentication(dwSlotNumber, dwSystemCode, wSystemKeyVer, byAreaNum, pbyAreaCode, byServiceNum, pbyServiceCode, dwTargetNo, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaReadWithEncryption
            /// </summary>
            public static int NFCFelicaReadWithEncryption(int dwSlotNumber, byte byBlockNum, byte[] pbyBlockList, byte[] pbyData, ref byte pbyActualNum, int dwTargetNo, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // byBlockNum is a byte, so that argument is limited to 0 to 255. pbyActualNum
                    // is a single byte written back by reference, and pbyData must be sized by the
                    // caller, since only a pointer to each array crosses over.
                    iRetCode = dllApi.NFCFelicaReadWithEncryption(dwSlotNumber, byBlockNum, pbyBlockList, pbyData, ref pbyActualNum, dwTargetNo, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
            /// <summary>
            /// NFCFelicaWriteWithEncryption
            /// </summary>
            public static int NFCFelicaWriteWithEncryption(int dwSlotNumber, byte byBlockNum, byte[] pbyBlockList, byte[] pbyData, int dwTargetNo, int dwReserved)
            {
                int iRetCode = 0;
                try
                {
                    // The encrypted write takes the same slot, block list and data arguments as
                    // the encrypted read but has no by-reference output, so the return code is its
                    // only result.
                    iRetCode = dllApi.NFCFelicaWriteWithEncryption(dwSlotNumber, byBlockNum, pbyBlockList, pbyData, dwTargetNo, dwReserved);
                }
                catch (Exception)
                {
                    iRetCode = Def.FUNCTION_UNSUPPORT;
                }
                return iRetCode;
            }
        }
        #endregion

        #region dll内関数
        /// <summary>
        /// A nested class is private by default, so dllApi can only be reached inside
        /// NFCFelicaLibNet, and outside callers must go through Api and its exception mapping. No
        /// declaration sets SetLastError, so Marshal.GetLastWin32Error is not filled in by these
        /// calls.
        /// </summary>
        class dllApi
        {
            /// <summary>
            /// Only a file name is given, so Windows locates the DLL through its normal search
            /// order when it is first needed.
            /// </summary>
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaOpen(IntPtr hWnd);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaClose();
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaPolling(int dwTimeout, IntPtr fpCallBack, int dwSystemCode, int dwReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaStopPolling();
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaGetCardResponse(byte[] pIDm, byte[] pPMm, ref int pSystemCode, int dwReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaRadioOff();
            /// <summary>
            /// The parameter names here differ from those in the Api wrapper. Platform Invoke
            /// matches arguments only by type and position, so the difference has no effect on the
            /// call.
            /// </summary>
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaRead(int iServiceCode, int iBlockNumber, byte[] pData, int iReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaWrite(int iServiceCode, int iBlockNumber, byte[] pData, int iReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSetEventNotification(int iMode);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaGetEventNotification(ref int pMode);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSetAutoRadioOff(int dwTimeout);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaGetAutoRadioOff(ref int pTimeout);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSetPollingMode(int dwMode, int dwNum, int dwReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaGetPollingMode(ref int pdwMode, ref int pdwNum, ref int pReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaGetCardResponseEx(byte[] pIDm, byte[] pPMm, ref int pSystemCode, ref int pDiscoverdNum, ref int pReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSamOpen();
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSamClose();
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSamPowerUp(int dwSlotNumber, int dwReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSamPowerDown(int dwSlotNumber, int dwReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaSamAuthentication(int dwSlotNumber, int dwReserved);
            /// <summary>
            /// Platform Invoke builds the native call from this managed signature alone. This
            /// declaration and the Api wrapper must therefore keep the same types in the same
            /// order, including the 16-bit wSystemKeyVer.
            /// </summary>
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaAuthentication(int dwSlotNumber, int dwSystemCode, UInt16 wSystemKeyVer, byte byAreaNum, byte[] pbyAreaCode, byte byServiceNum, byte[] pbyServiceCode, int dwTargetNo, int dwReserved);
            /// <summary>
            /// ref byte passes a pointer to a single byte, so the native side writes exactly one
            /// byte back into pbyActualNum.
            /// </summary>
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaReadWithEncryption(int dwSlotNumber, byte byBlockNum, byte[] pbyBlockList, byte[] pbyData, ref byte pbyActualNum, int dwTargetNo, int dwReserved);
            [DllImport("NFCFelicaLib.dll")]
            public static extern int NFCFelicaWriteWithEncryption(int dwSlotNumber, byte byBlockNum, byte[] pbyBlockList, byte[] pbyData, int dwTargetNo, int dwReserved);
        }
        #endregion
    }
}

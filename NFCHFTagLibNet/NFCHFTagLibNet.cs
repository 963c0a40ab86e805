/*
 * Exposes a native HF tag-reader library to managed code as static methods that return the native
 * int status. Callers use the public Api class, which forwards every argument unchanged to the
 * private extern of the same name in dllApi. Any exception thrown by that call becomes
 * Def.FUNCTION_UNSUPPORT. Def holds the status and mode constants these calls use. No managed
 * state is kept between calls, and byte arrays reach the native code as pointers to their elements
 * with no length, so the caller must size them before each call.
 */
using System;
using System.Runtime.InteropServices;       //Use[DllImport]

namespace Obbetia
{
	public class NFCHFTagLibNet
	{
		/// <summary>
		/// These are const fields, so their values are copied into calling code at compile time;
		/// changing one here takes effect in a caller only after that caller is rebuilt.
		/// </summary>
		public class Def
		{
			public const int NFC_DISABLE				= 0;
			public const int NFC_MESSAGE				= 1;
			public const int NFC_EVENT					= 2;

			public const string NFC_NAME_EVENT			= "NFCEventAutoRadioOff";
			public const int WM_NFC_AUTORADIOOFF		= 0x0980;

			public const int NFC_PL_SAVE				= 0x00000001;

			public const int NFC_PLMODE_NORMAL			= 0;
			public const int NFC_PLMODE_MULTISTEP		= 1;
			public const int NFC_PLMODE_PACKAGE			= 2;
			public const int NFC_PLMODE_MULTISTEP2		= 3;

			public const int NFC_HFTAG_DEFAULT			= 0;
			public const int NFC_HFTAG_SECURITY			= 1;

			/// <summary>
			/// This value is produced by the managed wrappers, not by the native library. It
			/// differs from NFC_ERROR_UNSUPPORTED (-63728), so a caller looking for an unavailable
			/// call has to test both values.
			/// </summary>
			public const int FUNCTION_UNSUPPORT			= -6;

			/// <summary>
			/// NFC_OK is zero and every other status constant below is negative, so comparing a
			/// result with NFC_OK separates success from all listed errors.
			/// </summary>
			public const int NFC_OK						= 0;       //success
			public const int NFC_PON					= -63744;  
			public const int NFC_POF					= -63743;  
			public const int NFC_PRM					= -2;      
			public const int NFC_NOT_DEVICE				= -63741;  
			public const int NFC_ERROR_FILE				= -63738;  
			public const int NFC_ERROR_MEMORY			= -63737;  
			public const int NFC_ERROR_UNSUPPORTED		= -63728;  
			public const int NFC_ERROR_INVALID_ACCESS	= -63727;  
			public const int NFC_ERROR_TIMEOUT			= -63712;  
			public const int NFC_ERROR_CALLBACK			= -63711;	
			public const int NFC_ERROR_MODULE			= -63710;  
			public const int NFC_ERROR_STOP				= -63709;  
			public const int NFC_ERROR_SUSPEND			= -63708;  
			public const int NFC_NOT_ACTIVATION			= -63707;  
			public const int NFC_ERROR_AUTOOFF			= -63706;  
			public const int NFC_ERROR_DUPLICATION		= -63702;  
			public const int NFC_ERROR_RESPONSE			= -63701;  
			public const int NFC_ERROR_NOCARD			= -63700;  
			public const int NFC_ERROR_COUNT			= -63699;  
		}

		/// <summary>
		/// Every method here follows one pattern: call the matching extern with the same arguments
		/// and return its result. The catch names no exception type, so a missing DLL, a missing
		/// entry point and a marshaling fault all produce the same FUNCTION_UNSUPPORT result for
		/// the caller.
		/// </summary>
		public class Api
		{
			/// <summary>
			/// A DllImport extern binds to its library on first use, so a missing NFCHFTagLib.dll
			/// surfaces as DllNotFoundException inside this try block rather than at load time.
			/// hWnd is passed through as a raw handle, and IntPtr.Zero reaches the native side
			/// unchanged.
			/// </summary>
			public static int NFCHFTagOpen(IntPtr hWnd)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagOpen(hWnd);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagClose()
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagClose();
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// If fpCallBack comes from Marshal.GetFunctionPointerForDelegate, the caller must keep
			/// the delegate referenced for as long as the native side may invoke it, because this
			/// wrapper holds no reference that would stop it being collected.
			/// </summary>
			public static int NFCHFTagPolling(int dwTimeout, IntPtr fpCallBack, byte byAFI, int dwParam, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagPolling(dwTimeout, fpCallBack, byAFI, dwParam, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagStopPolling()
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagStopPolling();
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// Both arrays are handed over as bare pointers, so each must be at least as long as
			/// the data the native call writes into it.
			/// </summary>
			public static int NFCHFTagGetCardResponse(byte[] pbyDSFID, byte[] pbyUid, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetCardResponse(pbyDSFID, pbyUid, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagRadioOff()
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagRadioOff();
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// pdwActualSize is passed by reference, so the native call can write a size back into
			/// the caller's variable. The byte array is pinned only for the duration of the call.
			/// </summary>
			public static int NFCHFTagRead(int dwBlockAddress, byte[] pbyData, ref int pdwActualSize, int dwTargetNo, int dwOption)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagRead(dwBlockAddress, pbyData, ref pdwActualSize, dwTargetNo, dwOption);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// dwWriteSize travels separately from pbyData and nothing here checks one against the
			/// other, so the caller must keep dwWriteSize within pbyData.Length.
			/// </summary>
			public static int NFCHFTagWrite(int dwBlockAddress, byte[] pbyData, int dwWriteSize, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagWrite(dwBlockAddress, pbyData, dwWriteSize, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagLock(int dwBlockAddress, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagLock(dwBlockAddress, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// pbyData must have room for every block requested by dwBlockNumber starting at
			/// dwBlockAddress. The native side can report a size back through pdwActualSize.
			/// </summary>
			public static int NFCHFTagReadMulti(int dwBlockAddress, int dwBlockNumber, byte[] pbyData, ref int pdwActualSize, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagReadMulti(dwBlockAddress, dwBlockNumber, pbyData, ref pdwActualSize, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagWriteAFI(byte byAFI, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagWriteAFI(byAFI, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagLockAFI(int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagLockAFI(dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagWriteDSFID(byte byDSFID, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagWriteDSFID(byDSFID, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagLockDSFID(int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagLockDSFID(dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// Six buffers are passed without lengths, and each must be allocated by the caller
			/// before the call. A null array is marshaled as a null pointer, and how the native
			/// side handles that is up to the library.
			/// </summary>
			public static int NFCHFTagGetSystemInfo(byte[] pbyInfo, byte[] pbyUID, byte[] pbyDSFID, byte[] pbyAFI,  byte[] pbyMemSize, byte[] pbyICRef, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetSystemInfo(pbyInfo, pbyUID, pbyDSFID, pbyAFI, pbyMemSize, pbyICRef, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// Same buffer rules as NFCHFTagReadMulti: pbyStatus must cover the requested block
			/// range, and the reported size comes back through pdwActualSize.
			/// </summary>
			public static int NFCHFTagGetSecurityStatus(int dwBlockAddress, int dwBlockNumber, byte[] pbyStatus, ref int pdwActualSize, int dwTargetNo, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetSecurityStatus(dwBlockAddress, dwBlockNumber, pbyStatus, ref pdwActualSize, dwTargetNo, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagSetEventNotification(int dwMode)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagSetEventNotification(dwMode);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// The mode is returned through the ref parameter, and the int result is only the
			/// status. The caller should read pdwMode only after the call returns NFC_OK.
			/// </summary>
			public static int NFCHFTagGetEventNotification(ref int pdwMode)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetEventNotification(ref pdwMode);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagSetAutoRadioOff(int dwTimeout)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagSetAutoRadioOff(dwTimeout);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// When this returns FUNCTION_UNSUPPORT, pdwTimeout keeps whatever value the caller
			/// passed in, because the extern never ran to completion.
			/// </summary>
			public static int NFCHFTagGetAutoRadioOff(ref int pdwTimeout)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetAutoRadioOff(ref pdwTimeout);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			public static int NFCHFTagSetPollingMode(int dwMode, int dwNum, int dwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagSetPollingMode(dwMode, dwNum, dwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// All three values come back by reference. On an exception they keep their prior
			/// values, as with the other getters.
			/// </summary>
			public static int NFCHFTagGetPollingMode(ref int pdwMode, ref int pdwNum, ref int pdwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetPollingMode(ref pdwMode, ref pdwNum, ref pdwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}

			/// <summary>
			/// pdwDiscoveredNum is written back by reference, and both arrays must be large enough
			/// for the responses the native call copies in.
			/// </summary>
			public static int NFCHFTagGetCardResponseEx(byte[] pbyDSFID, byte[] pbyUid, ref int pdwDiscoveredNum, ref int pdwReserved)
			{
				int ret;

				try
				{
					ret = dllApi.NFCHFTagGetCardResponseEx(pbyDSFID, pbyUid, ref pdwDiscoveredNum, ref pdwReserved);
				}
				catch
				{
					ret = Def.FUNCTION_UNSUPPORT;
				}
				return ret;
			}
		}

		/// <summary>
		/// With no access modifier, this nested class is private, so the externs can be reached
		/// only through Api. Each declaration uses the DllImport defaults: the library is located
		/// by file name on first call, the platform's default calling convention applies, and every
		/// int maps to a 32-bit native value.
		/// </summary>
		class dllApi
		{
			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagOpen(IntPtr hWnd);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagClose();

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagPolling(int dwTimeout, IntPtr fpCallBack, byte byAFI, int dwParam, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagStopPolling();

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetCardResponse(byte[] pbyDSFID, byte[] pbyUid, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagRadioOff();

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagRead(int dwBlockAddress, byte[] pbyData, ref int pdwActualSize, int dwTargetNo, int dwOption);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagWrite(int dwBlockAddress, byte[] pbyData, int dwWriteSize, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagLock(int dwBlockAddress, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagReadMulti(int dwBlockAddress, int dwBlockNumber, byte[] pbyData, ref int pdwActualSize, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagWriteAFI(byte byAFI, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagLockAFI(int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagWriteDSFID(byte byDSFID, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagLockDSFID(int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetSystemInfo(byte[] pbyInfo, byte[] pbyUID, byte[] pbyDSFID, byte[] pbyAFI,  byte[] pbyMemSize, byte[] pbyICRef, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetSecurityStatus(int dwBlockAddress, int dwBlockNumber, byte[] pbyStatus, ref int pdwActualSize, int dwTargetNo, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagSetEventNotification(int dwMode);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetEventNotification(ref int pdwMode);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagSetAutoRadioOff(int dwTimeout);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetAutoRadioOff(ref int pdwTimeout);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagSetPollingMode(int dwMode, int dwNum, int dwReserved);

			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetPollingMode(ref int pdwMode, ref int pdwNum, ref int pdwReserved);

			/// <summary>
			/// Nothing checks these signatures against the native exports at compile time. A change
			/// in parameter order or type here has to match the library exactly and be mirrored in
			/// the Api wrapper of the same name.
			/// </summary>
			[DllImport("NFCHFTagLib.dll")]
			public static extern int NFCHFTagGetCardResponseEx(byte[] pbyDSFID, byte[] pbyUid, ref int pdwDiscoveredNum, ref int pdwReserved);
		}
	}
}

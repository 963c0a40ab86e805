/*
 * Exposes the functions of the native NFCMifareLib.dll to managed code as static methods, with its
 * constants kept in the nested Def class. Each public method in Api forwards its arguments
 * unchanged to the matching private extern declaration in dllApi and returns the driver's int
 * result. Any exception from that call is caught and replaced by Def.FUNCTION_UNSUPPORT, so no
 * managed exception leaves these wrappers; a missing DLL or entry point is one example. No state
 * is kept on the managed side: buffers, ref variables and timing are left entirely to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetia
{
    // 
    // NFCMifareクラスライブラリです。
    // NFCMifare.DLLの仕様の操作が可能な機能を提供します。
    // 提供している機能がNFCMifare.DLLと一致しない場合はこのライブラリの不具合です。
    // NFCMifare.DLLの不具合では御座いません。
    // 
    // NFCMifareの仕様に関しては、
    // NFCMifareAPI1.40_100127.pdfを確認してください。
    // 
	
    public class NFCMifareLibNet
    {
        /// <summary>
        /// Does nothing. Every member usable from outside is a static method of Api or a constant
        /// of Def, so no instance is needed to use the wrapper.
        /// </summary>
        public NFCMifareLibNet()
        {

        }

        //  定義
        public class Def
        {
			#region NFCMifareAPI Define

            /// <summary>
            /// Key-set selectors, A as 1 and B as 2. They are plain ints rather than an enum, and
            /// no wrapper checks them, so a wrong value reaches the driver as it is. As const
            /// fields their values are compiled into calling assemblies, which must be rebuilt if
            /// these change.
            /// </summary>
            public const int NFC_MIFARE_KEYA = 1;               //  鍵セットA
            public const int NFC_MIFARE_KEYB = 2;               //  鍵セットB

            /// <summary>
            /// Value-command selectors 1 to 3. Like the key constants, they are forwarded without
            /// any range check.
            /// </summary>
            public const int NFC_MIFARE_INCREMENT = 1;          //  インクリメント
            public const int NFC_MIFARE_DECREMENT = 2;          //  デクリメント
            public const int NFC_MIFARE_RESTORE = 3;            //  リストア

            //  Polling baud rate 
            public const int NFC_BAUD_TYPEA = 1;			//  Polling baud rateTypeA	
            /// <summary>
            /// The four baud constants are distinct powers of two (1, 2, 4, 8), so they can be
            /// OR-ed into one mask and separated again. For example, TYPEA | FELICA1 gives 5, and 5
            /// &amp; NFC_BAUD_FELICA2 is 0.
            /// </summary>
            public const int NFC_BAUD_TYPEB = 2;			//  Polling baud rateTypeB	
            public const int NFC_BAUD_FELICA1 = 4;		    //  Polling baud rateFelica	212kbps
            public const int NFC_BAUD_FELICA2 = 8;		    //  Polling baud rateFelica	424kbps

            //  自動OFF
            public const int NFC_DISABLE = 0;                   //  しない
            /// <summary>
            /// With NFC_DISABLE these modes are 0, 1 and 2, which are sequential values rather than
            /// bits. OR-ing MESSAGE and EVENT gives 3, which no constant here defines.
            /// </summary>
            public const int NFC_MESSAGE = 1;                   //  NFCWindowServerへメッセージを送信
            public const int NFC_EVENT = 2;                     //  指定のイベント名をセットする（発生させたイベントを待つ処理はユーザーが行う必要がある）
            /// <summary>
            /// A fixed name string. Any code that refers to the same name must use exactly this
            /// text.
            /// </summary>
            public const string NFC_NAME_EVENT = "NFCEventAutoRadioOff";	// 自動Radio時の識別名
            /// <summary>
            /// 0x980 is 2432, inside the range that begins at the Windows WM_USER value 0x400. That
            /// keeps it apart from system message numbers.
            /// </summary>
            public const int WM_NFC_AUTORADIOOFF = 0x00000980;	// Windowメッセージ番号


            // 戻り値
            public const int FUNCTION_UNSUPPORT = -6;           // DLLで対応されていない機能を呼ばれました。
            public const int NFC_OK = 0x00000000;
            /// <summary>
            /// These codes are written as unsigned hex and cast with unchecked, because a value
            /// with the top bit set does not fit a signed int otherwise. As ints they are negative:
            /// 0xFFFF0700 becomes -63744.
            /// </summary>
            public const int NFC_PON = unchecked((int)0xFFFF0700);
            public const int NFC_POF = unchecked((int)0xFFFF0701);
            /// <summary>
            /// Unlike its neighbours, NFC_PRM does not follow the 0xFFFF07xx pattern; as an int it
            /// is -2.
            /// </summary>
            public const int NFC_PRM = unchecked((int)0xFFFFFFFE);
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
            /// <summary>
            /// None of these codes equals FUNCTION_UNSUPPORT (-6). All but NFC_PRM lie between
            /// -63744 and -63699, and NFC_PRM is -2, so the wrappers' fallback result cannot be
            /// mistaken for one of these driver errors.
            /// </summary>
            public const int NFC_ERROR_COUNT =  unchecked((int)0xFFFF072D );
            #endregion
        }

        
        // NFCMifareAPI(API1.40.4対応)
        // 戻り値エラー時の返却は上位2ワード:0xffff 下位2ワード:エラーコード 
        public class Api
        {
            // 初期化
            public static int NFCMifareOpen( IntPtr hWnd)
            {
                // The initial 0 is always overwritten, either by the driver's result or by the
                // fallback in the catch, so it is never returned. The same holds in every wrapper
                // below.
                int result = 0;
                try
                {
                    // The runtime loads NFCMifareLib.dll only when a dllApi method is first
                    // called. If loading fails, the exception arrives here and is handled by the
                    // catch, not at construction.
                    result = dllApi.NFCMifareOpen(  hWnd );
                }
                catch
                {
                    // The bare catch takes every exception type, so a missing DLL, a missing entry
                    // point and a DLL of the wrong architecture all collapse into the same -6
                    // code.
                    result =  Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // 後始末
            public static int NFCMifareClose()
            {
                int result = 0;
                try
                {
                   // Close follows the same pattern. Calling it when the DLL never loaded returns
                   // -6 instead of throwing, so cleanup code can call it without first checking
                   // Open's result.
                   result = dllApi.NFCMifareClose();
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // ポーリング開始
            public static int NFCMifarePolling( int dwTimeout, IntPtr fpCallBack, int dwReserved )
            {
                int result = 0;
                try
                {
                    // fpCallBack reaches native code as a raw pointer. If it was made from a
                    // delegate with Marshal.GetFunctionPointerForDelegate, that delegate must stay
                    // referenced for as long as the driver may call it; otherwise the garbage
                    // collector can reclaim it.
                    result = dllApi.NFCMifarePolling(dwTimeout, fpCallBack, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // ポーリング停止
            public static int NFCMifareStopPolling()
            {
                int result = 0;
                try
                {
                    // The driver's code is returned unchanged, and no managed flag records whether
                    // polling was running.
                    result = dllApi.NFCMifareStopPolling();
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // カード情報取得
            public static int NFCMifareGetCardResponse( byte[] pATQ, byte[] pSAK, byte[] pUid , ref byte pUidLen  , int dwReserved )
            {
                int result = 0;
                try
                {
                    // pATQ, pSAK and pUid are caller-allocated byte arrays, passed as the address
                    // of their first element, so the driver writes into them in place. The wrapper
                    // checks neither null nor length. pUidLen is passed by reference, so a length
                    // stored by the driver is visible to the caller after return.
                    result = dllApi.NFCMifareGetCardResponse( pATQ , pSAK, pUid, ref pUidLen   ,dwReserved);
                }
                catch
                {
                    // Check the result before reading the arrays or pUidLen, because on this path
                    // they may not have been filled.
                    result =  Def.FUNCTION_UNSUPPORT ;
                }
                return result;
            }

            // RFOFF	
            public static int NFCMifareRadioOff()
            {
                int result = 0;
                try
                {
                    result = dllApi.NFCMifareRadioOff();
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // カード認証
            public static int NFCMifareAuthentication( int dwMode, byte[] pKey, int dwBlockNumber, int dwReserved)
            {
                int result = 0;
                try
                {
                    // pKey is forwarded with no length check, and dwMode is whatever int the
                    // caller chose, not compared with NFC_MIFARE_KEYA or NFC_MIFARE_KEYB. Any
                    // validation of either happens in the driver.
                    result = dllApi.NFCMifareAuthentication( dwMode, pKey, dwBlockNumber, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // カードリード
            public static int NFCMifareRead( int dwBlockNumber, byte[] pData, int dwReserved)
            {
                int result = 0;
                try
                {
                    // pData receives the block contents in place. Marshaling passes only its
                    // address, not its length, so the caller must allocate an array large enough
                    // for what the driver writes.
                    result = dllApi.NFCMifareRead(dwBlockNumber, pData, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // カードライト(16byte)
            public static int NFCMifareWrite( int dwBlockNumber, byte[] pData, int dwReserved )
            {
                int result = 0;
                try
                {
                    // The 16-byte size named above is not checked here; the array is handed over
                    // exactly as the caller built it.
                    result = dllApi.NFCMifareWrite(dwBlockNumber, pData, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // カードライト(4byte)
            public static int NFCMifareWrite4(int dwBlockNumber, byte[] pData, int dwReserved)
            {
                int result = 0;
                try
                {
                    // This is the same pass-through as the 16-byte write, with only the entry
                    // point differing. The 4-byte size is likewise left unchecked.
                    result = dllApi.NFCMifareWrite4(dwBlockNumber, pData, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // バリューコマンド
            public static int NFCMifareValue(int dwMode, int dwBlockNumber, byte[] pValue, int dwTransBlock, int dwReserved)
            {
                int result = 0;
                try
                {
                    // dwMode, dwBlockNumber and dwTransBlock are all plain ints forwarded without
                    // validation, and pValue is passed as a raw array like the other buffers.
                    // Comparing dwMode with the increment, decrement and restore constants is left
                    // to the caller.
                    result = dllApi.NFCMifareValue(dwMode, dwBlockNumber, pValue, dwTransBlock, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // イベントの指定
            public static int NFCMifareSetEventNotification( int dwMode )
            {
                int result = 0;
                try
                {
                    // The mode is forwarded as an int. Nothing here restricts it to the values
                    // defined in Def.
                    result = dllApi.NFCMifareSetEventNotification(dwMode);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // イベントの指定の取得
            public static int NFCMifareGetEventNotification( ref int pMode)
            {
                int result = 0;
                try
                {
                    // pMode is passed by reference, so the driver's setting comes back in the
                    // caller's variable. Read it only after the result shows success.
                    result = dllApi.NFCMifareGetEventNotification(ref pMode);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // 自動OFF時間（無操作時間）の設定
            public static int NFCMifareSetAutoRadioOff( int dwTimeout )
            {
                int result = 0;
                try
                {
                    // dwTimeout is forwarded as it is. Its unit and the meaning of 0 belong to the
                    // driver.
                    result = dllApi.NFCMifareSetAutoRadioOff(dwTimeout);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // 自動OFF時間（無操作時間）の取得
            public static int NFCMifareGetAutoRadioOff( ref int pTimeout)
            {
                int result = 0;
                try
                {
                    // pTimeout is written back through the reference, following the same rule as
                    // the other getters: check the result before trusting it.
                    result = dllApi.NFCMifareGetAutoRadioOff(ref pTimeout);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // ポーリングモード(シングルかマルチか)の指定
            public static int NFCMifareSetPollingMode( int dwMode , int dwNum, int dwReserved )
            {
                int result = 0;
                try
                {
                    // dwMode and dwNum are forwarded unchecked, and dwReserved, like every
                    // reserved argument here, is simply passed through.
                    result = dllApi.NFCMifareSetPollingMode(dwMode, dwNum, dwReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // ポーリングモード(シングルかマルチか)の取得
            public static int NFCMifareGetPollingMode( ref int pdwMode, ref int pdwNum, ref int pdwReserved )
            {
                int result = 0;
                try
                {
                    // All three arguments are by reference, so a single call can return the mode,
                    // the count and the reserved value together.
                    result = dllApi.NFCMifareGetPollingMode(ref pdwMode, ref pdwNum, ref pdwReserved );
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;
            }

            // マルチタグ状態時のカード情報取得
            public static int NFCMifareGetCardResponseEx( byte[] pATQ, byte[] pSAK, byte[] pUid, ref byte pUidLen , ref int pDiscoveredNum , ref int pReserved )
            {
                int result = 0;
                try
                {
                    // Unlike NFCMifareGetCardResponse, the reserved argument here is by reference
                    // and pDiscoveredNum is added, so the driver can report a card count back. The
                    // arrays are still sized by the caller, with no check here.
                    result = dllApi.NFCMifareGetCardResponseEx(pATQ, pSAK, pUid, ref pUidLen  , ref pDiscoveredNum, ref pReserved);
                }
                catch
                {
                    result = Def.FUNCTION_UNSUPPORT;
                }
                return result;                
            }
        }

        // Dll entryPointClass
        private class dllApi
        {
            // 初期化
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareOpen")]
            public static extern int NFCMifareOpen( IntPtr hWnd);

            // 後始末
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareClose")]
            public static extern int NFCMifareClose();

            // ポーリング開始
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifarePolling")]
            public static extern int NFCMifarePolling(int dwTimeout, IntPtr fpCallBack, int dwReserved);

            // ポーリング停止
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareStopPolling")]
            public static extern int NFCMifareStopPolling();

            // カード情報取得
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareGetCardResponse")]
            public static extern int NFCMifareGetCardResponse( byte[] pATQ, byte[] pSAK, byte[] pUid, ref byte pUidLen, int dwReserved );

            // RFOFF
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareRadioOff")]
            public static extern int NFCMifareRadioOff();

            // カード認証
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareAuthentication")]
            public static extern int NFCMifareAuthentication( int dwMode, byte[] pKey, int dwBlockNumber, int dwReserved);

            // カードリード
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareRead")]
            public static extern int NFCMifareRead(int dwBlockNumber, byte[] pData, int dwReserved );

            // カードライト(16byte)
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareWrite")]
            public static extern int NFCMifareWrite(int dwBlockNumber, byte[] pData, int dwReserved);

            // カードライト(4byte)
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareWrite4")]
            public static extern int NFCMifareWrite4(int dwBlockNumber, byte[] pData, int dwReserved );
            
            // バリューコマンド
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareValue")]
            public static extern int NFCMifareValue(int dwMode, int dwBlockNumber, byte[] pValue, int dwTransBlock, int dwReserved);

            // イベントの指定
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareSetEventNotification")]
            public static extern int NFCMifareSetEventNotification(int dwMode);

            // イベントの指定の取得
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareGetEventNotification")]
            public static extern int NFCMifareGetEventNotification( ref int pMode  );

            // 自動OFF時間（無操作時間）の設定
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareSetAutoRadioOff")]
            public static extern int NFCMifareSetAutoRadioOff( int dwTimeout );

            // 自動OFF時間（無操作時間）の取得
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareGetAutoRadioOff")]
            public static extern int NFCMifareGetAutoRadioOff( ref int pTimeout );

            // ポーリングモード(シングルかマルチか)の指定
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareSetPollingMode")]
            public static extern int NFCMifareSetPollingMode( int dwMode , int dwNum, int dwReserved );

            // ポーリングモード(シングルかマルチか)の取得
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareGetPollingMode")]
            public static extern int NFCMifareGetPollingMode( ref int pdwMode, ref int pdwNum, ref int pdwReserved );

            // マルチタグ状態時のカード情報取得
            [DllImport("NFCMifareLib.dll", EntryPoint = "NFCMifareGetCardResponseEx")]
            public static extern int NFCMifareGetCardResponseEx( byte[] pATQ, byte[] pSAK, byte[] pUid, ref byte pUidLen , ref int pDiscoveredNum, ref int pReserved );
        }
    }
}

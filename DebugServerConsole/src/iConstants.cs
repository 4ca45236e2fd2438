/*
 * Collects the program's status and error codes as public static int fields and maps them to
 * localized text. Message builds a fresh table on every call through InitilizeMessageTable,
 * reading each string from Program.Resource, so Main has to set that resource manager before the
 * first call. A code with no table entry gets the S_UNKNOWN text. The fields are static but
 * neither const nor readonly, so other code can reassign them, and they cannot be used as case
 * labels in a switch.
 */
using System.Collections.Generic;
using System.Resources;
using System.Text;

namespace DebugServerConsole
{
    public class iConstants
    {
        #region ERROR_CODE

        /// <summary>
        /// Zero means success; the negative codes in this group are table keys just like the
        /// positive ones.
        /// </summary>
        public static int S_OK = 0;
        public static int S_FALSE = -1;
        public static int S_NotImplement = -2;
        public static int S_NotSupportedDevice = -4;
        public static int S_NoValidDevice = -3;
        /// <summary>
        /// These two values are not keys in MessageTable, so Message returns the S_UNKNOWN text for
        /// them.
        /// </summary>
        public static int ResetCompleteCall = 0x20000000;
        public static int RunStoppedCall = 0x20000001;
        /// <summary>
        /// The small values 1 to 3 here, together with 4 and 7 to 0x10 further down, must not be
        /// reused by any other table key, because Add throws on a duplicate key.
        /// </summary>
        public static int S_UNKNOWN = 1;
        public static int S_USERCANCEL = 2;
        /// <summary>
        /// 0x30100 lies in the same 0x3xxxx range as the download, timing checksum and read-prom
        /// codes below.
        /// </summary>
        public static int S_UserCancelled = 0x30100;
        public static int S_CONNECTIONCLOSE = 3;
        /// <summary>
        /// The E_ codes sit in the 0x4000 range; 0x4003, 0x4006 and 0x400C are not defined.
        /// </summary>
        public static int E_INITILIZEDEVICEFAILED = 0x4002;
        public static int E_CANNOTGETPROCESSID = 0x4004;
        public static int E_ENGINECREATAFAILED = 0x4005;
        public static int E_UNKNOWNCHIPTYPE = 0x4007;
        public static int E_SEARCHDEVICEFAILED = 0x4008;
        public static int E_OPENDEVICEFAILED = 0x4009;
        public static int E_LAUNCHDEVICEFAILED = 0x400A;
        public static int E_NULLDEBUGOBJECT = 0x400B;
        public static int E_NULLCALLBACKPARAM = 0x400D;
        public static int E_CLOSEDEVICEFAILED = 0x400E;
        public static int E_STEPIN = 0x400F;
        public static int E_STEPOVER = 0x4010;
        public static int E_STEPOUT = 0x4011;
        /// <summary>
        /// S_GetStackError has a table entry, but S_InvalidValue does not and reads as S_UNKNOWN.
        /// </summary>
        public static int S_GetStackError = 0x20100;
        public static int S_InvalidValue = 0x20200;

        //debug error frame:
        //  |     error type    |   error code  |
        //
        //debug error type: 0x5
        public static int SD_CommandError = 0x50000;
        /// <summary>
        /// Following the frame above, each SD_ code is 0x5 shifted left by 16 bits joined with a
        /// 16-bit code. For example, SD_FunctionError 0x50001 splits into type 0x5 and code 0x0001,
        /// and SD_ProgramError 0x50010 into 0x5 and 0x0010.
        /// </summary>
        public static int SD_FunctionError = 0x50001;
        public static int SD_Busy = 0x50002;
        public static int SD_ChipInfoError = 0x50003;
        public static int SD_TimingError = 0x50004;
        public static int SD_HexError = 0x50005;
        public static int SD_UnlockError = 0x50006;
        public static int SD_CheckSpaceError = 0x50007;
        public static int SD_OptionProgramError = 0x50008;
        public static int SD_OptionVerifyError = 0x50009;
        public static int SD_EncryptError = 0x5000A;
        public static int SD_OptionError = 0x5000B;
        public static int SD_DownloadEEPRomError = 0x5000C;
        public static int SD_DeviceError = 0x5000D;
        public static int SD_EraseError = 0x5000E;
        public static int SD_ChipIDError = 0x5000F;
        public static int SD_ProgramError = 0x50010;

        /// <summary>
        /// The D_ codes use their own range from 0xA0 to 0xB9, with 0xA2 and 0xB4 to 0xB8 left
        /// undefined.
        /// </summary>
        public static int D_FrameError = 0x00A0;
        public static int D_DeviceCodeError = 0x00A1;
        public static int D_CMDCheckSumError = 0x00A3;
        public static int D_Busy = 0x00A4;
        public static int D_ChipInfoError = 0x00A5;
        public static int D_TimingCheckSumError = 0x00A6;
        public static int D_HexAddrError = 0x00A7;
        public static int D_HexLengthError = 0x00A8;
        public static int D_UnlockError = 0x00A9;
        public static int D_CheckSpaceError = 0x00AA;
        public static int D_ProgramError = 0x00AB;
        public static int D_OptionProgramError = 0x00AC;
        public static int D_OptionVerifyError = 0x00AD;
        public static int D_EncryptError = 0x00AE;
        public static int D_OptionCheckSumError = 0x00AF;
        public static int D_HexCheckSumError = 0x00B0;
        public static int D_WriteEEPROMError = 0x00B1;
        public static int D_DeviceError = 0x00B2;
        public static int D_ClearError = 0x00B3;
        public static int D_ChipIDError = 0x00B9;

        /// <summary>
        /// Codes 0x600A to 0x600E and 0x6010 each have a table entry; 0x600F is not defined.
        /// S_Debug_S_Metadatainvalid reads the resource named S_Debug_Metadatainvalid.
        /// </summary>
        public static int S_Metadatainvalid = 0x600A;
        public static int S_StartGDBServerFail = 0x600B;
        public static int S_Debug_S_Metadatainvalid = 0x600C;
        public static int S_Debug_StartGDBServerFail = 0x600D;
        public static int S_Debug_StartGDBFail = 0x600E;
        public static int S_Debug_CK_set_async_on = 0x6010;

        /// <summary>
        /// These small codes share the 0 to 0x10 range with S_OK through S_CONNECTIONCLOSE above,
        /// so all of them must stay distinct; 0x5 and 0x6 are not defined and read as S_UNKNOWN.
        /// </summary>
        public static int S_ParseCmdFail = 4;
        public static int S_StatusError = 0x10;
        public static int S_DeviceClosed = 0x7;
        public static int S_StartupTimeout = 0x8;
        public static int S_StartupError = 0x9;
        public static int S_QueryDeviceFailed = 0xA;
        public static int S_QueryStatusFailed = 0xB;
        public static int S_SetDeviceStatusFailed = 0xC;
        public static int S_GetDeviceStatusFailed = 0xD;
        public static int S_GDBServerReplyFail = 0xE;
        public static int S_RemoteFail = 0xF;

        /// <summary>
        /// The S_32 codes pair with S_ codes of similar names but are separate keys;
        /// S_32InvalidFileName and S_InvalidFileName both show the S_InvalidFileName text.
        /// </summary>
        public static int S_32InvalidFileName = -13;
        public static int S_InvalidFileName = 0x30200;
        /// <summary>
        /// 0x3001 sits apart from the 0x30xxx codes, so it does not clash with the download codes.
        /// </summary>
        public static int S_DebugBitCheckFailed = 0x3001;
        public static int S_Download_Notify = 0x30300;
        public static int S_Download_Finish = 0x30301;

        public static int S_TimingCheckSumError = 0x30302;

        /// <summary>
        /// 0x3FFFF is the top of the 0x3xxxx range used by the download and read-prom codes.
        /// </summary>
        public static int S_BeforeProgress = 0x3FFFF;
        /// <summary>
        /// Error which read prom data
        /// </summary>
        public static int S_ReadRomTargetError = 0x30400;
        /// <summary>
        /// Codes 0x30400 to 0x30404 run in order and end with S_ReadRomError; all five are table
        /// keys.
        /// </summary>
        public static int S_ReadRomDataError = 0x30401;
        public static int S_ReadRomAddressError = 0x30402;
        public static int S_ReadRomAddressOutRange = 0x30403;
        /// <summary>
        /// Read Prom data failed.
        /// </summary>
        public static int S_ReadRomError = 0x30404; 


        /// <summary>
        /// The error which open hex file
        /// </summary>
        public static int S_FileNotExist = 0x40100;
        /// <summary>
        /// Each S_ file code in 0x401xx has an S_32 counterpart in 0x200x. S_32FileNotExit and
        /// S_32FileFormatError have table entries, but S_32FileParseError does not and reads as
        /// S_UNKNOWN.
        /// </summary>
        public static int S_32FileNotExit = 0x2000;
        public static int S_FileFormatError = 0x40101;
        public static int S_32FileFormatError = 0x2001;
        public static int S_FileParseError = 0x40102;
        public static int S_32FileParseError = 0x2002;


        /// <summary>
        /// The breakpoint codes run from 0x10100 to 0x10104; S_BreakpointMatched and
        /// S_BreakpointUnmatched have no table entry and read as S_UNKNOWN.
        /// </summary>
        public static int S_DebugDisabled = 0x10300;
        public static int S_BreakpointMatched = 0x10100;
        public static int S_BreakpointUnmatched = 0x10101;
        public static int S_SetBreakpointError = 0x10102;
        public static int S_BreakpointPoolFull = 0x10103;
        public static int S_NoMatchedPC = 0x10104;


        /// <summary>
        /// S_StopError is 0x10201 and S_RunStateError is 0x10202, although they are declared in the
        /// opposite order.
        /// </summary>
        public static int S_ResetError = 0x10200;
        public static int S_32ResetError = -30;
        public static int S_RunStateError = 0x10202;
        public static int S_32RunStateError = -19;
        public static int S_StopError = 0x10201;
        public static int S_32StopError = -31;
        #endregion

        /// <summary>
        /// Null until the first call to Message or InitilizeMessageTable, then replaced by a new
        /// dictionary on every call. It is not locked, so two threads calling at the same time may
        /// each build their own table.
        /// </summary>
        private static Dictionary<int, string> MessageTable = null;
        /// <summary>
        /// Every Add must use a distinct key: Dictionary.Add throws ArgumentException on a repeated
        /// key, so giving a listed constant the value of another listed one makes this method, and
        /// every Message call, throw. GetString returns null for a name the chosen resource set
        /// lacks, and that null is stored like any other text.
        /// </summary>
        public static void InitilizeMessageTable()
        {
            MessageTable = new Dictionary<int, string>();

            // The order of the Add calls does not affect lookups; only the keys and the resource
            // names matter.
            MessageTable.Add(S_Debug_CK_set_async_on, Program.Resource.GetString("S_Debug_CK_set_async_on"));
            MessageTable.Add(S_Debug_StartGDBFail, Program.Resource.GetString("S_Debug_StartGDBFail"));
            MessageTable.Add(S_Debug_StartGDBServerFail, Program.Resource.GetString("S_Debug_StartGDBServerFail"));
            MessageTable.Add(S_Debug_S_Metadatainvalid, Program.Resource.GetString("S_Debug_Metadatainvalid"));

            MessageTable.Add(S_ReadRomError, Program.Resource.GetString("S_ReadRomError"));
            MessageTable.Add(S_ReadRomAddressOutRange, Program.Resource.GetString("S_ReadRomAddressOutRange"));
            MessageTable.Add(S_ReadRomAddressError, Program.Resource.GetString("S_ReadRomAddressError"));
            MessageTable.Add(S_ReadRomDataError, Program.Resource.GetString("S_ReadRomDataError"));
            MessageTable.Add(S_ReadRomTargetError, Program.Resource.GetString("S_ReadRomTargetError"));

            MessageTable.Add(S_BeforeProgress, Program.Resource.GetString("S_BeforeProgress"));
            MessageTable.Add(S_TimingCheckSumError, Program.Resource.GetString("S_TimingCheckSumError"));
            MessageTable.Add(S_Download_Finish, Program.Resource.GetString("S_Download_Finish"));
            MessageTable.Add(S_Download_Notify, Program.Resource.GetString("S_Download_Notify"));

            MessageTable.Add(S_UNKNOWN, Program.Resource.GetString("S_UNKNOWN"));

            MessageTable.Add(E_INITILIZEDEVICEFAILED, Program.Resource.GetString("E_INITILIZEDEVICEFAILED"));
            MessageTable.Add(E_CANNOTGETPROCESSID, Program.Resource.GetString("E_CANNOTGETPROCESSID"));
            MessageTable.Add(E_ENGINECREATAFAILED, Program.Resource.GetString("E_ENGINECREATAFAILED"));
            MessageTable.Add(E_UNKNOWNCHIPTYPE, Program.Resource.GetString("E_UNKNOWNCHIPTYPE"));
            MessageTable.Add(E_SEARCHDEVICEFAILED, Program.Resource.GetString("E_SEARCHDEVICEFAILED"));
            MessageTable.Add(E_OPENDEVICEFAILED, Program.Resource.GetString("E_OPENDEVICEFAILED"));
            MessageTable.Add(E_LAUNCHDEVICEFAILED, Program.Resource.GetString("E_LAUNCHDEVICEFAILED"));
            MessageTable.Add(E_NULLDEBUGOBJECT, Program.Resource.GetString("E_NULLDEBUGOBJECT"));
            
            MessageTable.Add(E_NULLCALLBACKPARAM, Program.Resource.GetString("E_NULLCALLBACKPARAM"));
            MessageTable.Add(S_USERCANCEL, Program.Resource.GetString("S_USERCANCEL"));
            MessageTable.Add(E_CLOSEDEVICEFAILED, Program.Resource.GetString("E_CLOSEDEVICEFAILED"));
            MessageTable.Add(S_CONNECTIONCLOSE, Program.Resource.GetString("S_CONNECTIONCLOSE"));
            MessageTable.Add(E_STEPIN, Program.Resource.GetString("E_STEPIN"));
            MessageTable.Add(E_STEPOVER, Program.Resource.GetString("E_STEPOVER"));
            MessageTable.Add(E_STEPOUT, Program.Resource.GetString("E_STEPOUT"));

            MessageTable.Add(S_DebugDisabled, Program.Resource.GetString("S_DebugDisabled"));
            MessageTable.Add(S_SetBreakpointError, Program.Resource.GetString("S_SetBreakpointError"));
            MessageTable.Add(S_BreakpointPoolFull, Program.Resource.GetString("S_BreakpointPoolFull"));
            MessageTable.Add(S_NoMatchedPC, Program.Resource.GetString("S_NoMatchedPC"));

            MessageTable.Add(S_ResetError, Program.Resource.GetString("S_ResetError"));
            MessageTable.Add(S_RunStateError, Program.Resource.GetString("S_RunStateError"));
            MessageTable.Add(S_StopError, Program.Resource.GetString("S_StopError"));

            MessageTable.Add(S_FileNotExist, Program.Resource.GetString("S_FileNotExist"));
            MessageTable.Add(S_FileFormatError, Program.Resource.GetString("S_FileFormatError"));
            MessageTable.Add(S_FileParseError, Program.Resource.GetString("S_FileParseError"));

            MessageTable.Add(SD_CommandError, Program.Resource.GetString("SD_CommandError"));
            MessageTable.Add(SD_FunctionError, Program.Resource.GetString("SD_FunctionError"));
            MessageTable.Add(SD_Busy, Program.Resource.GetString("SD_Busy"));
            MessageTable.Add(SD_ChipInfoError, Program.Resource.GetString("SD_ChipInfoError"));
            MessageTable.Add(SD_TimingError, Program.Resource.GetString("SD_TimingError"));
            MessageTable.Add(SD_HexError, Program.Resource.GetString("SD_HexError"));
            MessageTable.Add(SD_UnlockError, Program.Resource.GetString("SD_UnlockError"));
            MessageTable.Add(SD_CheckSpaceError, Program.Resource.GetString("SD_CheckSpaceError"));
            MessageTable.Add(SD_OptionProgramError, Program.Resource.GetString("SD_OptionProgramError"));
            MessageTable.Add(SD_OptionVerifyError, Program.Resource.GetString("SD_OptionVerifyError"));
            MessageTable.Add(SD_EncryptError, Program.Resource.GetString("SD_EncryptError"));
            MessageTable.Add(SD_OptionError, Program.Resource.GetString("SD_OptionError"));
            MessageTable.Add(SD_DownloadEEPRomError, Program.Resource.GetString("SD_DownloadEEPRomError"));
            MessageTable.Add(SD_DeviceError, Program.Resource.GetString("SD_DeviceError"));
            MessageTable.Add(SD_EraseError, Program.Resource.GetString("SD_EraseError"));
            MessageTable.Add(SD_ChipIDError, Program.Resource.GetString("SD_ChipIDError"));
            MessageTable.Add(SD_ProgramError, Program.Resource.GetString("SD_ProgramError"));


            // S_OK is itself a table key, so Message(0) returns its own text rather than the
            // S_UNKNOWN fallback.
            MessageTable.Add(S_FALSE, Program.Resource.GetString("S_FALSE"));
            MessageTable.Add(S_OK, Program.Resource.GetString("S_OK"));
            MessageTable.Add(S_NotImplement, Program.Resource.GetString("S_NotImplement"));
            MessageTable.Add(S_NotSupportedDevice, Program.Resource.GetString("S_NotSupportedDevice"));
            MessageTable.Add(S_NoValidDevice, Program.Resource.GetString("S_NoValidDevice"));


            MessageTable.Add(S_32InvalidFileName, Program.Resource.GetString("S_InvalidFileName"));
            MessageTable.Add(S_InvalidFileName, Program.Resource.GetString("S_InvalidFileName"));

           
            MessageTable.Add(S_32RunStateError, Program.Resource.GetString("S_32RunStateError"));
            MessageTable.Add(S_GetStackError, Program.Resource.GetString("S_GetStackError"));

            MessageTable.Add(S_UserCancelled, Program.Resource.GetString("S_UserCancelled"));
            MessageTable.Add(S_32ResetError, Program.Resource.GetString("S_32ResetError"));
            MessageTable.Add(S_32StopError, Program.Resource.GetString("S_32StopError"));
            MessageTable.Add(S_32FileFormatError, Program.Resource.GetString("S_32FileFormatError"));
            MessageTable.Add(S_32FileNotExit, Program.Resource.GetString("S_32FileNotExit"));

            // D_FrameError is 0xA0, which is 160, so it does not collide with S_QueryDeviceFailed
            // at 0xA, which is 10; the two ranges only look alike in hex.
            MessageTable.Add(D_FrameError, Program.Resource.GetString("D_FrameError"));
            MessageTable.Add(D_DeviceCodeError, Program.Resource.GetString("D_DeviceCodeError"));
            MessageTable.Add(D_CMDCheckSumError, Program.Resource.GetString("D_CMDCheckSumError"));
            MessageTable.Add(D_Busy, Program.Resource.GetString("D_Busy"));
            MessageTable.Add(D_ChipInfoError, Program.Resource.GetString("D_ChipInfoError"));
            MessageTable.Add(D_TimingCheckSumError, Program.Resource.GetString("D_TimingCheckSumError"));
            MessageTable.Add(D_HexAddrError, Program.Resource.GetString("D_HexAddrError"));
            MessageTable.Add(D_HexLengthError, Program.Resource.GetString("D_HexLengthError"));
            MessageTable.Add(D_UnlockError, Program.Resource.GetString("D_UnlockError"));
            MessageTable.Add(D_CheckSpaceError, Program.Resource.GetString("D_CheckSpaceError"));
            MessageTable.Add(D_ProgramError, Program.Resource.GetString("D_ProgramError"));
            MessageTable.Add(D_OptionProgramError, Program.Resource.GetString("D_OptionProgramError"));
            MessageTable.Add(D_OptionVerifyError, Program.Resource.GetString("D_OptionVerifyError"));
            MessageTable.Add(D_EncryptError, Program.Resource.GetString("D_EncryptError"));
            MessageTable.Add(D_OptionCheckSumError, Program.Resource.GetString("D_OptionCheckSumError"));
            MessageTable.Add(D_HexCheckSumError, Program.Resource.GetString("D_HexCheckSumError"));
            MessageTable.Add(D_WriteEEPROMError, Program.Resource.GetString("D_WriteEEPROMError"));
            MessageTable.Add(D_DeviceError, Program.Resource.GetString("D_DeviceError"));
            MessageTable.Add(D_ClearError, Program.Resource.GetString("D_ClearError"));
            MessageTable.Add(D_ChipIDError, Program.Resource.GetString("D_ChipIDError"));


            MessageTable.Add(S_DebugBitCheckFailed, Program.Resource.GetString("S_DebugBitCheckFailed"));
            MessageTable.Add(S_Metadatainvalid, Program.Resource.GetString("S_Metadatainvalid"));
            MessageTable.Add(S_StartGDBServerFail, Program.Resource.GetString("S_StartGDBServerFail"));


            MessageTable.Add(S_ParseCmdFail, Program.Resource.GetString("S_ParseCmdFail"));
            MessageTable.Add(S_StatusError, Program.Resource.GetString("S_StatusError"));
            MessageTable.Add(S_DeviceClosed, Program.Resource.GetString("S_DeviceClosed"));
            MessageTable.Add(S_StartupTimeout, Program.Resource.GetString("S_StartupTimeout"));
            MessageTable.Add(S_StartupError, Program.Resource.GetString("S_StartupError"));
            MessageTable.Add(S_QueryDeviceFailed, Program.Resource.GetString("S_QueryDeviceFailed"));
            MessageTable.Add(S_QueryStatusFailed, Program.Resource.GetString("S_QueryStatusFailed"));
            MessageTable.Add(S_SetDeviceStatusFailed, Program.Resource.GetString("S_SetDeviceStatusFailed"));
            MessageTable.Add(S_GetDeviceStatusFailed, Program.Resource.GetString("S_GetDeviceStatusFailed"));
            MessageTable.Add(S_GDBServerReplyFail, Program.Resource.GetString("S_GDBServerReplyFail"));
            MessageTable.Add(S_RemoteFail, Program.Resource.GetString("S_RemoteFail"));
        }
        /// <summary>
        /// Example: Message(0x10103) returns the S_BreakpointPoolFull text, and
        /// Message(0x20000000), which is ResetCompleteCall, returns the S_UNKNOWN text. Because the
        /// table is rebuilt on every call, each call performs a full set of resource lookups.
        /// </summary>
        public static string Message(int iMessageID)
        {
            InitilizeMessageTable();

            string MessageInfo = "";
            // InitilizeMessageTable either assigns a new dictionary or throws, so this early
            // return of "" is not reached while that stays true.
            if (MessageTable == null)
                return MessageInfo;

            if (MessageTable.ContainsKey(iMessageID))
            {
                MessageInfo = MessageTable[iMessageID];
            }
            else
            {
                // This relies on S_UNKNOWN being in the table; without it, the indexer would throw
                // KeyNotFoundException for every unlisted code.
                MessageInfo = MessageTable[S_UNKNOWN];
            }
            return MessageInfo;
        }
    }
}

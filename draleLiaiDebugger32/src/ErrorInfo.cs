/*
 * Keeps a fixed table from ErrorType to a message text and a static queue of reported errors that
 * all callers share. SetLastError appends the message for a nonzero code, plus optional extra
 * text, to the queue. GetLastError either looks up one message by code or drains the queue and
 * returns its oldest entry.
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    internal class ErrorInfo
    {
        static readonly Dictionary<ErrorType, string> err_map = new Dictionary<ErrorType, string>()
        {
            { ErrorType.S_InitFail, "GDB Server初始化失败" },
            { ErrorType.S_CommFail,  "与GDB通讯失败" },
            { ErrorType.S_TimeOut, "与GDB通讯超时" },
            { ErrorType.S_ParseCmdFail, "GDB应答命令解析失败" },
            { ErrorType.S_StatusError, "调试器状态错误" },
            { ErrorType.S_SymbolFail, "" },
            { ErrorType.S_SetBreakpointFail, "设置断点失败" },
            { ErrorType.S_DelBreakpointFail, "删除断点失败" },
            { ErrorType.S_DeviceClosed,  "GDB Server: 设备已关闭" },
            { ErrorType.S_StartupTimeout, "GDB Server: Startup过程超时" },
            { ErrorType.S_StartupError, "GDB Server: Startup过程错误" },
            { ErrorType.S_QueryDeviceFailed, "GDB Server: QueryDevice失败" },
            { ErrorType.S_QueryStatusFailed, "GDB Server: QueryStatus失败" },
            { ErrorType.S_SetDeviceStatusFailed, "GDB Server: SetDeviceStatus失败" },
            { ErrorType.S_GetDeviceStatusFailed, "GDB Server: GetDeviceStatus失败" },
            { ErrorType.S_BreakpointOverflow, "断点数量溢出" },
            { ErrorType.S_InvalidLineNum, "不是有效的代码行" },
            { ErrorType.S_DebugBitCheckFailed,  "Debug配置字检测失败" },
            { ErrorType.S_RunStateError,  "调试状态错误，该操作必须在暂停状态完成" },
            { ErrorType.S_GDBServerReplyFail,  "GDB Server回复错误" },
            { ErrorType.S_RemoteFail,  "远程目标机执行操作失败" },
        };
        static List<string> err_queue = new List<string>();

        internal static void SetLastError(ErrorType num, string ext = "")
        {
            // Code 0 is never queued, and a nonzero code that is absent from err_map makes the
            // lookup throw KeyNotFoundException.
            if ((int)num != 0)
            {
                err_queue.Add(err_map[num] + " " + ext);
            }
        }
        internal static string GetLastError(int num)
        {
            // A known code returns its message and leaves the queue alone, while -1 or an unknown
            // code takes the draining path.
            if (num != -1 && err_map.ContainsKey((ErrorType)num))
            {
                return err_map[(ErrorType)num];
            }
            else
            {
                string info = "";
                string first_info = "";
                foreach (string strInfo in err_queue)
                {
                    info += " -> " + strInfo;
                }
                if (err_queue.Count > 0)
                {
                    first_info = err_queue[0];
                }
                // Each drain empties the queue, so only the first error since the last drain is
                // returned, and an empty queue yields "".
                err_queue.Clear();
                return first_info;
            }
        }
    }
}

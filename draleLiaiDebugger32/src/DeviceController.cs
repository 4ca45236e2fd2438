/*
 * Runs a GDB process in machine-interface mode for one embedded debug session and sits between
 * callers and a GDB server whose manager class depends on the configured debug tool. SynSend
 * writes each command with a numeric token, parks a ReceiveInfo slot in SynInfo under that token
 * and blocks until the OnReceived reader thread parses a reply block ending in "(gdb)" and hands
 * it back by token. Blocks that match no waiting slot are treated as asynchronous: stop records
 * update DeviceStatus, clear the symbol and line caches and fire the debug callback or wake a
 * virtual-break waiter. A second thread waits until GDB traffic has been quiet for a while after a
 * memory write and then raises the memory callback. The usual order of calls is DeviceInitialize,
 * which creates the server manager, then DebugInitialize, which starts the server's debug mode,
 * GDB and the reader, then Reset, which connects to the target, and finally Terminate.
 */
using IESDebugger;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// One instance owns one GDB process, its reader thread, the memory-callback thread and the
    /// server manager. Most public methods return 0 on success and -1, or an ErrorType code cast to
    /// int, after recording the reason with ErrorInfo.SetLastError.
    /// </summary>
    class DeviceController
    {
        /// <summary>
        /// Slot for one pending synchronous command: syn_output stays null until the reader thread
        /// stores the parsed reply, then syn_cmd_event is signalled. A null syn_output is also how
        /// SynInfo.GetSynCount recognises a command that is still waiting.
        /// </summary>
        private class ReceiveInfo
        {
            internal MIOutput syn_output = null;
            internal AutoResetEvent syn_cmd_event = null;

            internal ReceiveInfo(MIOutput output, AutoResetEvent evt)
            {
                this.syn_output = output;
                this.syn_cmd_event = evt;
            }
        }
        /// <summary>
        /// Every SynSend locks this object, so at most one synchronous command is outstanding at a
        /// time. Being static, it is shared by all instances, and each constructor assigns a new
        /// object to it.
        /// </summary>
        static Object syn_send_signal = null;
        /// <summary>
        /// Token-to-slot map shared by SynSend, which adds and removes entries, and the reader
        /// thread, which looks them up; each method locks the dictionary itself.
        /// </summary>
        private class SynInfo
        {
            Dictionary<int, ReceiveInfo> syn_info = null;

            internal SynInfo()
            {
                this.syn_info = new Dictionary<int, ReceiveInfo>();
            }

            internal ReceiveInfo GetData(int id)
            {
                lock (this.syn_info)
                {
                    // A token of -1 yields null, the same as an unknown token, so the reader then
                    // treats that block as asynchronous output.
                    if (id == -1)
                    {
                        return null;
                    }
                    if (this.syn_info.ContainsKey(id))
                    {
                        return this.syn_info[id];
                    }
                    return null;
                }
            }

            /// <summary>
            /// Removing a token that is not present does nothing, so SynSend can remove its slot on
            /// every exit path without checking.
            /// </summary>
            internal void RemoveData(int id)
            {
                lock (this.syn_info)
                {
                    if (this.syn_info.ContainsKey(id))
                    {
                        this.syn_info.Remove(id);
                    }
                }
            }

            /// <summary>
            /// An existing entry with the same token is overwritten, and the slot passed in is
            /// returned so the caller can keep a reference to it.
            /// </summary>
            internal ReceiveInfo SetData(int id, ReceiveInfo rev)
            {
                lock (this.syn_info)
                {
                    this.syn_info[id] = rev;
                    return rev;
                }
            }

            /// <summary>
            /// Counts only slots whose reply has not arrived yet. A slot that is filled but not yet
            /// removed by SynSend is not counted, so the reader sees zero as soon as it delivers
            /// the last reply.
            /// </summary>
            internal int GetSynCount()
            {
                lock (this.syn_info)
                {
                    int count = 0;
                    foreach (KeyValuePair<int, ReceiveInfo> entry in this.syn_info)
                    {
                        if (entry.Value.syn_output == null)
                        {
                            count++;
                        }
                    }
                    return count;
                }
            }
        }
        /// <summary>
        /// Holds the last stop location and the chip run state. Location and run state each have
        /// their own lock, so the reader thread and callers can update and read them at the same
        /// time; pid and the LR value are not locked.
        /// </summary>
        private class DeviceStatus
        {
            private long pc;
            private string file;
            private int line;
            private string function;
            private ChipStatus chip_status;
            private uint pid;
            private uint lr_reset_value;
            private Object line_signal = new Object();
            private Object chip_signal = new Object();

            /// <summary>
            /// Before any stop, the status is CS_Terminated, pc and line are -1 and file and
            /// function are empty.
            /// </summary>
            internal DeviceStatus()
            {
                this.pc = -1L;
                this.file = "";
                this.line = -1;
                this.function = "";
                this.chip_status = ChipStatus.CS_Terminated;
                this.pid = 0;
                this.lr_reset_value = 0;
            }

            /// <summary>
            /// A null frame leaves the previous location as it was, so a stop record without a
            /// frame does not clear the last known position.
            /// </summary>
            internal void SetLineStatus(MIFrame frame)
            {
                lock (this.line_signal)
                {
                    if (frame != null)
                    {
                        this.pc = frame.GetAddress();
                        this.file = frame.GetFile();
                        this.line = frame.GetLine();
                        this.function = frame.GetFunction();
                    }
                }
            }

            internal LineInfo GetLineStatus()
            {
                lock (this.line_signal)
                {
                    // The cast keeps the low 32 bits of pc in the default unchecked context, so an
                    // address such as 0x80000000 comes out negative, and the initial -1 stays -1.
                    return new LineInfo((int)this.pc, this.file, this.line, this.function);
                }
            }

            internal void SetChipStatus(ChipStatus cs)
            {
                lock (this.chip_signal)
                {
                    this.chip_status = cs;
                }
            }

            internal bool CheckChipStatus(ChipStatus cs)
            {
                lock (this.chip_signal)
                {
                    return (this.chip_status == cs);
                }
            }
            internal ChipStatus GetChipStatus()
            {
                lock (this.chip_signal)
                {
                    return this.chip_status;
                }
            }

            /// <summary>
            /// Clears the lowest bit: an odd value such as 0x08000123 becomes 0x08000122, while an
            /// even value is kept as it is.
            /// </summary>
            internal void SetLrResetValue(uint val)
            {
                lr_reset_value = val;
                if ((lr_reset_value % 2) != 0)
                {
                    lr_reset_value--;
                }
            }

            internal uint GetLrResetValue()
            {
                return this.lr_reset_value;
            }

            /// <summary>
            /// Despite its name, this method parses and stores: it scans reply text for pid="..."
            /// and keeps the first value found. Once pid is non-zero, later calls do nothing. For
            /// example, text containing pid="1234" is cut after the first quote and before the next
            /// quote, giving 1234. A quoted value that is not a number makes Convert.ToUInt32 throw
            /// to the caller.
            /// </summary>
            internal void GetPID(string str)
            {
                if (this.pid == 0)
                {
                    if (str.IndexOf("pid=\"") != -1)
                    {
                        string pidstr = str.Substring(str.IndexOf("pid=\""));
                        pidstr = pidstr.Substring(pidstr.IndexOf('"') + 1);
                        pidstr = pidstr.Substring(0, pidstr.IndexOf('"'));

                        this.pid = Convert.ToUInt32(pidstr);
                    }
                }
            }
        }
        private enum ChipStatus
        {
            CS_Null,
            CS_Runing,
            CS_Stopped,
            CS_Terminated
        }
        /// <summary>
        /// StoreMetadata maps the "DebugTool" metadata string to these values. An absent or
        /// unrecognised string gives TeltaLix, and "JLink" becomes JLinkSDK when a JLinkSDK.ini
        /// file sits in the log directory.
        /// </summary>
        private enum DebugToolType
        {
            TeltaLix = 0,
            JLink = 1,
            JLinkSDK = 2,
            Emulator = 3,
            DAPLink = 4,
            CKLink = 5,
            OpenOCD = 6
        }
        private DeviceStatus dev_status;

        /// <summary>
        /// The GDB child process. Its standard input and output are redirected into wt_stream and
        /// rd_stream by StartGDB.
        /// </summary>
        private System.Diagnostics.Process gdb_handle = null;
        private StreamWriter wt_stream = null;
        private StreamReader rd_stream = null;
        private Thread read_thread = null;
        /// <summary>
        /// Serialises writes to GDB, because SynSend callers and the reader thread, through
        /// WriteEnter, both write lines.
        /// </summary>
        private Object wt_signal = new Object();
        private OnDebugCallback de_call_back = null;
        private OnMemoryCallback memory_call_back = null;

        /// <summary>
        /// The reader loop runs while this is true. Terminate clears it, and only the field
        /// initialiser and the constructor set it to true.
        /// </summary>
        private Boolean receive_flag = true;
        /// <summary>
        /// The last token used. StartGDB resets it to 1, and SynSend increments it before use, so
        /// the first command after a GDB start carries token 2.
        /// </summary>
        private int id = 1;

        /// <summary>
        /// Hand-off from the reading mode to the dispatch mode of OnReceived; only the reader
        /// thread reads or writes it.
        /// </summary>
        private MIOutput asyn_output = null;
        private MICmdParser mi_cmd_parser = null;

        private String c_filename = "";
        private String ELF_file = "";
        private String gdb_path = "";
        private SymbolManager sym_manager = null;
        private LineInfoManager line_manager = null;
        private Metadata my_metadata = null;
        private TimeManage time_manage = null;
        private IServer server_manager = null;
        private SynInfo syn_info = null;
        /// <summary>
        /// Line breakpoints queued by PreSetBreakpoint while the chip is terminated. Reset applies
        /// them once GDB is connected and then empties the list.
        /// </summary>
        private List<BreakpointInfo> breakpoint_pool;
        /// <summary>
        /// One entry for each queued breakpoint whose start address is below 0x20000000. Only the
        /// count matters, and it is compared with LineInfoManager.MaxHWBPNumber.
        /// </summary>
        private List<byte> hw_breakpoint_pool;
        private Boolean mem_call_back_flag = true;

        private String[] device_list;
        private String dev_name;
        private DebugToolType debug_tool = DebugToolType.TeltaLix;

        /// <summary>
        /// Records when the last synchronous exchange ended. While a command is in flight it is
        /// marked locked and GetInterval returns -1; it also starts out locked, before any exchange
        /// has finished.
        /// </summary>
        private class IntervalStatus
        {
            private bool locked = true;
            private DateTime last_time;
            private Object interval_signal = new Object();
            /// <summary>
            /// Passing false stamps the current time as the end of the last exchange, while passing
            /// true marks a command as in flight and leaves the old time unchanged.
            /// </summary>
            internal void SetLastTime(bool locked)
            {
                lock (this.interval_signal)
                {
                    this.locked = locked;
                    if (!locked)
                    {
                        this.last_time = System.DateTime.Now;
                    }
                }
            }

            internal long GetInterval()
            {
                lock (this.interval_signal)
                {
                    if (!this.locked)
                    {
                        // The result is in DateTime ticks of 100 ns, so 10,000 ticks make one
                        // millisecond.
                        return System.DateTime.Now.Subtract(this.last_time).Ticks;
                    }
                    return -1;
                }
            }
        }
        private IntervalStatus interval_status = new IntervalStatus();
        private AutoResetEvent mem_call_back_event = new AutoResetEvent(false);

        private String gdb_log_path = "";
        private String gdb_log_file = "";
        private String gdb_server_log_file = "";

        /// <summary>
        /// Memory-callback thread body. It sleeps until WriteMemory signals, then polls
        /// IntervalStatus until more than 2,000,000 ticks (200 ms) have passed since the last
        /// exchange ended, and then calls memory_call_back once. A burst of writes keeps pushing
        /// the quiet period back, so one callback covers the whole burst. While a command is in
        /// flight (-1) it sleeps 200 ms between polls. Within the quiet window it polls again at
        /// once.
        /// </summary>
        private void mem_call_back_process()
        {
            while (this.mem_call_back_flag)
            {
                try
                {
                    this.mem_call_back_event.WaitOne(-1,true);
                    while(true)
                    {
                        long interval = this.interval_status.GetInterval();
                        if (interval > 2000000)
                        {
                            Logger.DebugMessage("MemCallBack: ", "");
                            this.memory_call_back();
                            // Any signals from writes made during the callback are discarded here;
                            // the next write starts a new cycle.
                            this.mem_call_back_event.Reset();
                            break;
                        }
                        else if (interval == -1)
                        {
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one thrown by the callback, is swallowed, and the
                    // thread goes back to waiting as long as mem_call_back_flag is true.
                    continue;
                }
            }
        }

        /// <summary>
        /// Compiles c_filename to an object file and links it into an .exe beside the source, using
        /// a compiler at a fixed install path. The old .exe is deleted first, and -1 is returned if
        /// it cannot be removed. Compiler exit codes are not read: success means only that the .exe
        /// exists afterwards.
        /// </summary>
        private int CompileProject()
        {
            File.Delete(Path.ChangeExtension(this.c_filename, ".exe"));
            if (File.Exists(Path.ChangeExtension(this.c_filename, ".exe")))
            {
                return -1;
            }
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.Arguments = "-Wall -g  -c \"" + this.c_filename + "\" -o \"" + Path.ChangeExtension(this.c_filename, ".o") + "\"";
            process.StartInfo.FileName = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\mingw32-gcc.exe";
            process.StartInfo.WorkingDirectory = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\";
            process.Start();
            process.WaitForExit();
            process.Close();

            process = new System.Diagnostics.Process();
            process.StartInfo.Arguments = " -o \"" + Path.ChangeExtension(this.c_filename, ".exe") + "\"  \"" + Path.ChangeExtension(this.c_filename, ".o") + "\"";
            process.StartInfo.FileName = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\mingw32-g++.exe";
            process.StartInfo.WorkingDirectory = "E:\\Program Files\\CodeBlocks\\MinGW\\bin\\";
            process.Start();
            process.WaitForExit();
            process.Close();

            if (!File.Exists(Path.ChangeExtension(this.c_filename, ".exe")))
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Used only for tools other than TeltaLix. Reset gets the port GDB connects to from it,
        /// and it also carries the virtual-break flag and the first-instruction flag.
        /// </summary>
        private SocketAgent socket_agent = new SocketAgent();

        #region  constructor & destructor

        /// <summary>
        /// Log file names are built from the clock's tick count, so each instance gets distinct
        /// names. StoreMetadata later replaces the default log directory with the directory of
        /// GDBServerPath.
        /// </summary>
        internal DeviceController()
        {
            this.mi_cmd_parser = new MICmdParser();
            DeviceController.syn_send_signal = new Object();
            this.receive_flag = true;
            this.id = 1;
            this.c_filename = "";

            dev_status = new DeviceStatus();

            this.sym_manager = new SymbolManager(this);
            this.line_manager = new LineInfoManager(this);
            this.time_manage = new TimeManage();

            this.breakpoint_pool = new List<BreakpointInfo>();
            this.hw_breakpoint_pool = new List<byte>();
            this.device_list = null;
            this.dev_name = "";
            this.syn_info = new SynInfo();

            this.gdb_log_path = "D:/GDB_LOG/";
            this.gdb_log_file = "GDB_" + DateTime.Now.Hour.ToString()+ "_" + DateTime.Now.Ticks.ToString() + ".log";
            this.gdb_server_log_file = "GDB Server_" + DateTime.Now.Ticks.ToString() + ".log";
        }
        /// <summary>
        /// Deletes both log files and ignores any failure. As a finalizer, it runs on the finalizer
        /// thread at an unpredictable time after the instance becomes unreachable.
        /// </summary>
        ~DeviceController()
        {
            String log_path = System.IO.Path.Combine(this.gdb_log_path, this.gdb_log_file);
            if (File.Exists(log_path))
            {
                try
                {
                    File.Delete(log_path);
                }
                catch
                {
                }
            }

            String server_log_path = System.IO.Path.Combine(this.gdb_log_path, this.gdb_server_log_file);
            if (File.Exists(server_log_path))
            {
                try
                {
                    File.Delete(server_log_path);
                }
                catch
                {
                }
            }
        }
        #endregion

        #region  Start And Stop

        /// <summary>
        /// Reads the metadata keys in a fixed order and returns false at the first missing required
        /// key (ElfFile, GDBPath, MemoryCallback, GDBServerPath, MaxPoint). Fields already read
        /// before that point keep their new values. "DebugTool" is optional. A value of the wrong
        /// type throws InvalidCastException rather than returning false.
        /// </summary>
        internal Boolean StoreMetadata(Metadata metadata)
        {
            Object value =null;

            metadata.GetMetadata("ElfFile", ref value);
            if (value != null)
            {
                this.ELF_file = (String)value;
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("GDBPath", ref value);
            if (value != null)
            {
                this.gdb_path = (String)value;
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("MemoryCallback", ref value);
            if (value != null)
            {
                this.memory_call_back = (OnMemoryCallback)value;
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("GDBServerPath", ref value);
            if (value != null)
            {
                this.gdb_log_path = (String)value;
                // The log directory is the server executable's directory with a trailing "/", so
                // that file names can be appended directly. For example, tools\srv\gdbserver.exe
                // becomes tools\srv/.
                this.gdb_log_path = Path.GetDirectoryName(this.gdb_log_path);
                if(!this.gdb_log_path.EndsWith("/"))
                {
                    this.gdb_log_path += "/";
                }
            }
            else
            {
                return false;
            }

            value = null;
            metadata.GetMetadata("DebugTool", ref value);
            if (value == null)
            {
                this.debug_tool = DebugToolType.TeltaLix;
            }
            else if ((String)value == "JLink")
            {
                if(File.Exists(this.gdb_log_path + "JLinkSDK.ini"))
                {
                    this.debug_tool = DebugToolType.JLinkSDK;
                }
                else
                {
                    this.debug_tool = DebugToolType.JLink;
                }
            }
            else if ((String)value == "Emulator")
            {
                this.debug_tool = DebugToolType.Emulator;
            }
            else if ((String)value == "DAPLink")
            {
                this.debug_tool = DebugToolType.DAPLink;
            }
            else if ((String)value == "CKLink")
            {
                this.debug_tool = DebugToolType.CKLink;
            }
            else if ((String)value == "OpenOCD")
            {
                this.debug_tool = DebugToolType.OpenOCD;
            }
            else
            {
                this.debug_tool = DebugToolType.TeltaLix;
            }

            value = null;
            metadata.GetMetadata("MaxPoint", ref value);
            if (value != null)
            {
                // A static value shared by all instances: MaxPoint minus one. For example,
                // MaxPoint 4 allows three queued hardware breakpoints in PreSetBreakpoint.
                LineInfoManager.MaxHWBPNumber = (int)(value) - 1;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 on success and -1 on failure, and terminates the manager when its startup call
        /// fails. A startup type that matches none of the three branches returns 0 without doing
        /// anything.
        /// </summary>
        internal int StartGDBServer(Metadata metadata, ServerManager.StartupType type)
        {
            Logger.Log("StartGDBServer");
            // Device init picks the server manager by tool, and JLinkSDK, Emulator, CKLink and
            // TeltaLix all use the base ServerManager. Debug init reuses that manager, so
            // DeviceInitialize must run first.
            if (type == ServerManager.StartupType.ST_DeviceInit)
            {
                Logger.Log("ST_DeviceInit");
                if (this.debug_tool == DebugToolType.JLink)
                {
                    this.server_manager = new JLinkServerManager();
                }
                else if (this.debug_tool == DebugToolType.DAPLink)
                {
                    this.server_manager = new DAPLinkServerManager();
                }
                else if (this.debug_tool == DebugToolType.OpenOCD)
                {
                    this.server_manager = new OpenOCDManager();
                }
                else
                {
                    this.server_manager = new ServerManager();
                }
                if (!this.server_manager.DeviceInitialize(metadata))
                {
                    this.server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败[StartGDBServer]");
                    return -1;
                }
            }
            else if (type == ServerManager.StartupType.ST_DebugInit)
            {
                Logger.Log("ST_DebugInit");
                if (this.server_manager == null || !this.server_manager.DebugInitialize(metadata))
                {
                    if (this.server_manager != null)
                    {
                        this.server_manager.Terminate();
                    }
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败[StartGDBServer]");
                    return -1;
                }
            }
            else if (type == ServerManager.StartupType.ST_Reset)
            {
                // A reset always builds a fresh manager of the tool's type and hands it the stored
                // device name, because Reset has just terminated the previous manager.
                if (this.debug_tool == DebugToolType.JLink)
                {
                    this.server_manager = new JLinkServerManager();
                }
                else if (this.debug_tool == DebugToolType.DAPLink)
                {
                    this.server_manager = new DAPLinkServerManager();
                }
                else if (this.debug_tool == DebugToolType.OpenOCD)
                {
                    this.server_manager = new OpenOCDManager();
                }
                else
                {
                    this.server_manager = new ServerManager();
                }
                this.server_manager.SetDeviceName(this.dev_name);
                if (this.server_manager == null || !this.server_manager.Reset(metadata))
                {
                    this.server_manager.Terminate();
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器复位失败[StartGDBServer]");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Kills any GDB that is still running and waits for it to exit, then starts a new GDB
        /// hidden, with redirected input and output, in MI mode. The ELF file is passed unless
        /// no_elf is set or no ELF path is known. The old reader thread is not stopped here; it
        /// leaves its loop when the killed GDB's output stream ends.
        /// </summary>
        private int StartGDB(OnDebugCallback call_back,bool no_elf)
        {
            if (this.gdb_handle != null)
            {
                Logger.Log("gdb_handle存在");
                try
                {
                    this.gdb_handle.Kill();
                    this.gdb_handle.WaitForExit();
                }
                catch (Exception ex)
                {
                }
                this.gdb_handle = null;
            }

            this.gdb_handle = new System.Diagnostics.Process();
            if (this.ELF_file != "" && !no_elf)
            {
                this.gdb_handle.StartInfo.Arguments = "-interpreter=mi -l 300 " + "\"" + this.ELF_file + "\"";
            }
            else
            {
                this.gdb_handle.StartInfo.Arguments = "-interpreter=mi -l 300 ";
            }
            this.gdb_handle.StartInfo.FileName = this.gdb_path;
            this.gdb_handle.StartInfo.UseShellExecute = false;
            this.gdb_handle.StartInfo.RedirectStandardInput = true;
            this.gdb_handle.StartInfo.RedirectStandardOutput = true;
            this.gdb_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            this.gdb_handle.StartInfo.CreateNoWindow = true;

            Logger.Log("gdb_handle FileName：" + this.gdb_path);
            Logger.Log("gdb_handle Arguments：" + this.gdb_handle.StartInfo.Arguments);

            try
            {
                this.gdb_handle.Start();
            }
            catch (Exception ex)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB启动失败[StartGDB]");
                return -1;
            }
            // The token counter restarts before the new reader starts, so tokens sent to this GDB
            // begin at 2 again.
            this.id = 1;
            this.wt_stream = this.gdb_handle.StandardInput;
            this.rd_stream = this.gdb_handle.StandardOutput;
            this.de_call_back = call_back;
            this.read_thread = new Thread(new ThreadStart(this.OnReceived));
            this.read_thread.Name = "OnReceived GDBServer";
            this.read_thread.IsBackground = true;
            this.read_thread.Start();
            return 0;
        }
        #endregion

        #region  External Function

        /// <summary>
        /// Needs server_manager, which DeviceInitialize creates, to be set. The name is also kept
        /// so that a later ST_Reset can pass it to the new manager.
        /// </summary>
        public uint SetDevice(string name)
        {
            this.server_manager.SetDeviceName(name);
            dev_name = name;
            return 0;
        }

        /// <summary>
        /// Alternative start-up that launches GDB directly, without StartGDBServer. GDB must be
        /// running before the logging commands are sent, because those commands go through SynSend.
        /// After async mode is set, it picks the reply decoder from the target charset.
        /// </summary>
        public int JLinkInitialize(OnDebugCallback call_back, Metadata metadata)
        {
            this.my_metadata = metadata;
            if (!this.StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，元数据无效[DeviceInitialize]");
                return -1;
            }
            Logger.Log("StartGDB");
            if (this.StartGDB(call_back, false) != 0)
            {
                Logger.Log("StartGDB failed");
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB失败[DebugInitialize]");
                return -1;
            }

            Logger.Log("GenerateLocalLog");
            if (this.GenerateLocalLog(this.gdb_log_path + this.gdb_log_file) != 0)
            {
                Logger.Log("GenerateLocalLog failed");
                return -1;
            }
            Logger.Log("GenerateRemoteLog");
            if (this.GenerateRemoteLog(this.gdb_log_path + this.gdb_server_log_file) != 0)
            {
                Logger.Log("GenerateRemoteLog failed");
                return -1;
            }

            CmdPara cp = new CmdPara();
            Command cmd = null;

            cmd = CmdGen.Create(CmdKind.CK_set_async_on, null);
            Logger.Log("CK_set_async_on");
            if (this.SynSend(cmd, 10000) != 0)
            {
                Logger.Log("CK_set_async_on failed");
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "发送命令失败CK_set_async_on[DebugInitialize]");
                return -1;
            }

            Logger.Log("show target-charset");
            cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "show target-charset"));
            if (this.SynSend(cmd, -1) != 0)
            {
                Logger.Log("show target-charset failed");
                return -1;
            }
            // The decoder is a static value shared by all parsers. It becomes GBK when the reply
            // mentions CP936 and GB2312 for CP20936, and UTF-8 in every other case; these
            // substrings do not overlap.
            if (cmd.my_mi_info != null)
            {
                if (cmd.my_mi_info.toString().Contains("CP936"))
                {
                    MICmdParser.Decoder = Encoding.GetEncoding("GBK").GetDecoder();
                }
                else if (cmd.my_mi_info.toString().Contains("CP20936"))
                {
                    MICmdParser.Decoder = Encoding.GetEncoding("GB2312").GetDecoder();
                }
                else
                {
                    MICmdParser.Decoder = Encoding.GetEncoding("UTF-8").GetDecoder();
                }
            }

            return 0;
        }

        /// <summary>
        /// First setup stage: it creates and initialises the server manager that DebugInitialize,
        /// SetDevice and Reset rely on, then stores the device list the manager reports.
        /// </summary>
        public int DeviceInitialize(Metadata metadata)
        {
            this.my_metadata = metadata;
            if (!this.StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，元数据无效[DeviceInitialize]");
                return -1;
            }
            if (this.StartGDBServer(metadata, ServerManager.StartupType.ST_DeviceInit) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "设备启动失败，启动GDB Server失败[DeviceInitialize]");
                return -1;
            }

            this.device_list = this.server_manager.GetDeviceList();

            return 0;
        }

        /// <summary>
        /// Second setup stage. It empties both breakpoint queues and starts a new memory-callback
        /// thread on each call. It selects the register layout from "Processor" without regard to
        /// case (RV32I, then RV32E, otherwise the Cortex-M0 set), then starts the server's debug
        /// mode and GDB and sets the charset decoder, as JLinkInitialize does.
        /// </summary>
        public int DebugInitialize(OnDebugCallback call_back, Metadata metadata)
        {
            Logger.Log("DebugInitialize");
            this.breakpoint_pool.Clear();
            this.hw_breakpoint_pool.Clear();
            this.my_metadata = metadata;
            Object value = null;
            if (!this.StoreMetadata(metadata))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，元数据无效[DebugInitialize]");
                return -1;
            }

            Logger.Log("StoreMetadata完成");
            // The memory callback thread serves this session until Terminate clears its flag.
            this.mem_call_back_flag = true;
            Thread mem_thread = new Thread(new ThreadStart(this.mem_call_back_process));
            mem_thread.IsBackground = true;
            mem_thread.Start();
            metadata.GetMetadata("Processor", ref value);
            if (value != null && (value.ToString().ToUpper()).Contains("RV32I"))
            {
                CoreRegInfo.InitRV32IReg();
            }
            else if (value != null && (value.ToString().ToUpper()).Contains("RV32E"))
            {
                CoreRegInfo.InitRV32EReg();
            }
            else
            {
                CoreRegInfo.InitCortexM0Reg();
            }

            metadata.GetMetadata("CSRList", ref value);
            if (value != null)
            {
                // With "as", a value of another type yields null, and ReadCSRs then returns -1.
                this.csr_map = value as Dictionary<string, int>;
            }

            Logger.Log("StartGDBServer前");
            if (this.StartGDBServer(metadata, ServerManager.StartupType.ST_DebugInit) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB Server失败[DebugInitialize]");
                return -1;
            }
            Logger.Log("StartGDB前");
            if (this.StartGDB(call_back, false) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "调试器启动失败，启动GDB失败[DebugInitialize]");
                return -1;
            }

            Logger.Log("CK_set_async_on");
            CmdPara cp = new CmdPara();
            Command cmd = null;

            cmd = CmdGen.Create(CmdKind.CK_set_async_on, null);
            if (this.SynSend(cmd, 10000) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "发送命令失败CK_set_async_on[DebugInitialize]");
                return -1;
            }

            cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "show target-charset"));
            if (this.SynSend(cmd, -1) != 0)
            {
                return -1;
            }
            if (cmd.my_mi_info != null)
            {
                if (cmd.my_mi_info.toString().Contains("CP936"))
                {
                    MICmdParser.Decoder = Encoding.GetEncoding("GBK").GetDecoder();
                }
                else if (cmd.my_mi_info.toString().Contains("CP20936"))
                {
                    MICmdParser.Decoder = Encoding.GetEncoding("GB2312").GetDecoder();
                }
                else
                {
                    MICmdParser.Decoder = Encoding.GetEncoding("UTF-8").GetDecoder();
                }
            }

            Logger.Log("DebugInitialize OK");
            return 0;
        }

        /// <summary>
        /// Null until DeviceInitialize has run.
        /// </summary>
        public String[] GetDeviceList()
        {
            return this.device_list;
        }
        /// <summary>
        /// Set to true by the reader thread the first time a stop event reaches the debug callback;
        /// nothing here sets it back to false.
        /// </summary>
        private bool is_initialized = false;

        public bool IsInitialized()
        {
            return this.is_initialized;
        }

        public bool IsChipRunning()
        {
            return dev_status.CheckChipStatus(ChipStatus.CS_Runing);
        }

        public bool IsChipStopped()
        {
            return dev_status.CheckChipStatus(ChipStatus.CS_Stopped);
        }

        public bool IsChipTerminated()
        {
            return dev_status.CheckChipStatus(ChipStatus.CS_Terminated);
        }

        /// <summary>
        /// Sends the command's generated text and uses its Check method to validate the reply.
        /// Callers read the parsed result from the command object (my_mi_info) afterwards.
        /// </summary>
        public int SynSend(Command cmd, int time_out = -1)
        {
            return this.SynSend(cmd.Generate(), new ProcResult(cmd.Check), time_out);
        }

        /// <summary>
        /// A finite timeout is capped at 20,000 ms, so 30000 becomes 20000, while -1 waits without
        /// limit. The command text must contain a space: the part before it is the timer name, and
        /// without one Substring throws ArgumentOutOfRangeException. Every exit path removes the
        /// slot, so SynInfo only ever holds the command being waited on.
        /// </summary>
        public int SynSend(String cmd, ProcResult check, int time_out = -1)
        {
            if (time_out != -1)
            {
                time_out = Math.Min(time_out, 20000);
            }
            lock (syn_send_signal)
            {
                ReceiveInfo rev = null;
                String cmdname = cmd.Substring(0, cmd.IndexOf(' '));
             this.time_manage.Start(cmdname);

                this.id++;
                int now_id = this.id;
                AutoResetEvent temp_event = new AutoResetEvent(false);
                // The slot is registered before the write, so even an immediate reply finds it.
                // After a timeout the slot is gone, so a late reply falls through to asynchronous
                // handling.
                rev = this.syn_info.SetData(now_id, new ReceiveInfo(null, temp_event));
                if (this.WriteCommand(cmd, now_id) == 0)
                {
                    // Marking the exchange as busy pauses the memory-callback countdown until this
                    // command finishes or times out.
                    this.interval_status.SetLastTime(true);
                    if (temp_event.WaitOne(time_out, true))
                    {
                        this.interval_status.SetLastTime(false);
                        this.time_manage.End(cmdname);
                        MIOutput output = rev.syn_output;
                        if (output != null)
                        {
                            if (check != null)
                            { 
                                // A reply that arrived but fails the command's check still returns
                                // -1.
                                if (!check(output))
                                {
                                    ErrorInfo.SetLastError(ErrorType.S_StatusError, "GDB回复命令状态错误[SynSend]");
                                    this.syn_info.RemoveData(now_id);
                                    return -1;
                                }
                            }
                           
                            this.syn_info.RemoveData(now_id);
                            return 0;
                        }
                        else
                        {
                            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB回复命令解析失败[SynSend]");
                            this.syn_info.RemoveData(now_id);
                            return -1;
                        }
                    }
                    else
                    {
                        this.interval_status.SetLastTime(false);
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯超时[SynSend]");
                        this.syn_info.RemoveData(now_id);
                        return -1;
                    }
                }
                else
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯失败[SynSend]");
                    this.syn_info.RemoveData(now_id);
                    return -1;
                }
            }
        }

        public int WriteCommand(String cmd, int id)
        {
            // The token is prefixed with no separator. For example, id 7 and "-exec-next" give
            // "7-exec-next", and the result record carries the same token back.
            cmd = Convert.ToString(id) + cmd;
            return this.WriteCommand(cmd);
        }

        /// <summary>
        /// When a server manager exists, the command fails at once if its process has died. Without
        /// a manager, as on the JLinkInitialize path, the command is written without that check. A
        /// write that throws, for example on a closed stream, returns -1.
        /// </summary>
        public int WriteCommand(String cmd)
        {
            if (this.server_manager != null && !this.server_manager.IsAlive())
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB Server进程已经异常退出");
                return -1;
            }
            try
            {
                Logger.DebugMessage("DLL Output:", cmd);
                lock (this.wt_signal)
                {
                    this.wt_stream.WriteLine(cmd);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "GDB通讯失败[WriteCommand]");
                return -1;
            }

            return 0;
        }

        public int WriteEnter()
        {
            // WriteLine adds its own line end after "\n", so GDB receives two line ends.
            return this.WriteCommand("\n");
        }

        /// <summary>
        /// Reader thread body with two modes. In mode 0 it reads lines into cache until a "(gdb)"
        /// prompt line, then parses the block: a result record whose token matches a waiting slot
        /// is delivered to SynSend, and anything else is kept in asyn_output with the mode switched
        /// to 1. In mode 1 it handles the out-of-band records of that block before reading again.
        /// Empty lines are skipped.
        /// </summary>
        public void OnReceived()
        {
            Logger.Log("OnReceived线程启动");
            StringBuilder cache = new StringBuilder();
            StringBuilder stop_cache = new StringBuilder();
            string cs = "";
            byte asyn = 0;
            while (this.receive_flag)
            {
                try
                {
                    if (asyn == 0)
                    {
                        String temp_recieve = this.rd_stream.ReadLine();
                        // The stream ends when its GDB exits; a restarted GDB gets its own reader.
                        if (temp_recieve == null)
                        {
                            break;
                        }
                        if ((temp_recieve != null) && (temp_recieve != ""))
                        {
                            // A stopped record always sends an empty line back to GDB. A stop
                            // with a reason (all but the bare "*stopped,frame=" that a connect
                            // prints) that arrives while a synchronous command is still waiting
                            // is held in stop_cache, so it is not parsed as part of that
                            // command's reply.
                            if (temp_recieve.StartsWith("*stopped"))
                            {
                                this.WriteEnter();
                                if (!(temp_recieve.StartsWith("*stopped,frame=")) && (this.syn_info.GetSynCount() > 0))
                                {
                                    Logger.DebugMessage("Restore stopped -- GDB Output:", temp_recieve);
                                    stop_cache.Append("\r\n").Append(temp_recieve);
                                    continue;
                                }
                            }
                            Logger.DebugMessage("GDB Output:", temp_recieve);
                            // Each kept line is joined with a leading "\r\n", so a block is the
                            // text of every line since the previous prompt.
                            cache = cache.Append("\r\n").Append(temp_recieve);
                            if ((temp_recieve.Trim() == "(gdb)"))
                            {
                                MIOutput output = null;
                                cs = cache.ToString();
                                // Every block is scanned for a pid until one is found.
                                this.dev_status.GetPID(cs);
                                try
                                {
                                    output = this.mi_cmd_parser.ParseCmd(cache.ToString());
                                }
                                catch (Exception ex)
                                {
                                }
                                if (output != null)
                                {
                                    MIResultRecord result = output.GetMIResultRecord();
                                    if (result != null)
                                    {
                                        ReceiveInfo rev = this.syn_info.GetData(result.GetToken());
                                        // Requiring an empty slot stops a second block with the
                                        // same token from replacing a reply that was already
                                        // delivered; such a block is handled as asynchronous
                                        // instead.
                                        if (rev != null && rev.syn_output == null)
                                        {
                                            rev.syn_output = output;
                                            rev.syn_cmd_event.Set();
                                            Logger.StatusMessage("SynGDB:"+cs);
                                        }
                                        else
                                        {
                                            this.asyn_output = output;
                                            asyn = 1;
                                        }
                                    }
                                    else
                                    {
                                        this.asyn_output = output;
                                        asyn = 1;
                                    }
                                }

                                // When no command is waiting any more, the stop records held back
                                // move into cache and are parsed together with the next block that
                                // ends in a prompt.
                                cache.Clear();
                                if (this.syn_info.GetSynCount() == 0)
                                {
                                    if (stop_cache.Length > 0)
                                    {
                                        cache.Append(stop_cache);
                                        stop_cache.Clear();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Records are handled in order. A log-stream record with a remote failure
                        // reply sets the error and marks the stop records that follow it in the
                        // same block, whose callback then gets {0, -1} instead of {0, 0}. Each
                        // stop record updates the location and status and clears both caches
                        // before the callback runs, so the callback sees fresh data.
                        if (this.asyn_output != null)
                        {
                            Boolean is_remote_error = false;
                            Logger.StatusMessage("AsynGDB:" + cs);
                            foreach (MIOOBRecord record in this.asyn_output.GetMIOOBRecords())
                            {
                                // Record types are matched by their runtime type name, so only
                                // these exact class names are handled.
                                if (record.GetType().Name == "MILogStreamOutput")
                                {
                                    MILogStreamOutput stream = (MILogStreamOutput)record;
                                    if (stream.GetCString().StartsWith("warning: Remote failure reply: E 00"))
                                    {
                                        ErrorInfo.SetLastError(ErrorType.S_RemoteFail, stream.toString());
                                        is_remote_error = true;
                                    }
                                }
                                else if (record.GetType().Name == "MIExecAsyncOutput")
                                {
                                    MIExecAsyncOutput output = (MIExecAsyncOutput)record;
                                    if (output.IsStopped())
                                    {
                                        this.dev_status.SetLineStatus(new MIStoppedEvent((MIExecAsyncOutput)record).GetFrame());
                                        this.dev_status.SetChipStatus(ChipStatus.CS_Stopped);
                                        this.sym_manager.ClearBuffer();
                                        this.line_manager.ClearBuffer();
                                        // During a virtual break, the stop only wakes CauseBreak,
                                        // and the debug callback is not called.
                                        if (this.is_virtual_break)
                                        {
                                            this.virtual_break_call_back_event.Set();
                                        }
                                        else if (this.de_call_back != null)
                                        {
                                            this.is_initialized = true;
                                            if (is_remote_error)
                                            {
                                                this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, -1 });
                                            }
                                            else
                                            {
                                                this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, 0 });
                                            }
                                        }
                                    }
                                }
                            }
                            asyn = 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in either mode returns the loop to reading and drops the
                    // pending asynchronous output. Lines already collected in cache are kept.
                    asyn = 0;
                    this.asyn_output = null;
                    continue;
                }
            }
        }

        /// <summary>
        /// Set and cleared by EnterVirtualBreak and ExitVirtualBreak, and read by the reader thread
        /// to divert the next stop event to virtual_break_call_back_event.
        /// </summary>
        private bool is_virtual_break = false;
        private AutoResetEvent virtual_break_call_back_event = new AutoResetEvent(false);
        private List<uint> spliters = new List<uint>();

        private Mutex vb_mutex = new Mutex(false, "GDBVirtualBreak");
        /// <summary>
        /// For TeltaLix the virtual break takes a system-wide named mutex. A Mutex belongs to the
        /// thread that took it, so ExitVirtualBreak must run on the same thread, or ReleaseMutex
        /// throws.
        /// </summary>
        public void EnterVirtualBreak()
        {
            // The flag is set and the event reset before anything else, so the stop produced by
            // the coming interrupt is treated as virtual.
            this.is_virtual_break = true;
            this.virtual_break_call_back_event.Reset();
            if (this.debug_tool == DebugToolType.TeltaLix)
            {
                this.vb_mutex.WaitOne();
            }
            else
            {
                this.socket_agent.VirtualBreak = true;
                this.server_manager.SendRemoteCommand("vbreak+");
            }
        }

        /// <summary>
        /// Counterpart of EnterVirtualBreak. It clears the flag so later stops reach the debug
        /// callback again, then releases the mutex or sends "vbreak-" depending on the tool.
        /// </summary>
        public void ExitVirtualBreak()
        {
            this.is_virtual_break = false;
            if (this.debug_tool == DebugToolType.TeltaLix)
            {
                this.vb_mutex.ReleaseMutex();
            }
            else
            {
                this.socket_agent.VirtualBreak = false;
                this.server_manager.SendRemoteCommand("vbreak-");
            }
        }

        /// <summary>
        /// CSR names mapped to ints, taken from the "CSRList" metadata. The keys make up the
        /// register list that ReadCSRs requests.
        /// </summary>
        Dictionary<String, int> csr_map = null;

        /// <summary>
        /// Lists stack frames and labels them counting down, so with three frames the first one
        /// returned is " 2 : name" and the last is " 0 : name". A frame without a function name is
        /// shown by address: 0x1A3 becomes "?? (0x000001A3)". A failed frame query returns an empty
        /// array, not null.
        /// </summary>
        public FrameInfo[] GetFrameInfo()
        {
            Command cmd = CmdGen.Create(CmdKind.CK_stack_list_frames, null);
            if (this.SynSend(cmd, 10000) != 0)
            {
                return new FrameInfo[] { };
            }
            MIStackListFramesInfo stack_list = (MIStackListFramesInfo)cmd.my_mi_info;
            List<FrameInfo> temp_list = new List<FrameInfo>();

            MIFrame[] frames = stack_list.GetMIFrames();
            int frame_num = frames.Length - 1;
            foreach (MIFrame frame in frames)
            {
                FrameInfo f = new FrameInfo();
                f.Address = (int)frame.GetAddress();
                f.Deep = frame.GetLevel();
                f.FileName = frame.GetFile();
                f.LineNo = frame.GetLine();
                f.Name = frame.GetFunction();
                f.Language = frame.GetFunction() != "" ? "C" : "??";
                if (f.Name == "")
                {
                    f.Name = "?? (0x" + Convert.ToString(f.Address, 16).ToUpper().PadLeft(8, '0') + ")";
                }
                f.Name = " " + (frame_num--) + " : " + f.Name;
                temp_list.Add(f);
            }

            // After a successful register read, an extra frame is appended when the LR value
            // masked with 0xF0000003 equals 0xF0000001, meaning the top nibble is F and the low
            // two bits are 01. The word is read from SP + 24; for example, SP 0x20001000 gives
            // 0x20001018.
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (this.SynSend(cmd, -1) == 0)
            {
                MIInfoReg info_reg = (MIInfoReg)cmd.my_mi_info;
                uint lr_reset_value = info_reg.GetLrResetValue();
                if ((lr_reset_value & 0xF0000003) == 0xF0000001)
                {
                    lr_reset_value = info_reg.GetSpValue() + 6 * 4;

                    Dictionary<uint, byte[]> memory = new Dictionary<uint, byte[]>();
                    if (this.ReadMemory(lr_reset_value, 4, ref memory) == 0)
                    {
                        // The memory reply may come in chunks keyed by start address. Only bytes
                        // that fall inside the four-byte window are copied. The frame is added
                        // only if all four bytes were filled, which excludes a failed read, since
                        // that returns an empty dictionary.
                        Nullable<byte>[] buffer = new Nullable<byte>[4];
                        foreach (uint address in memory.Keys)
                        {
                            int i = 0;
                            foreach (byte b in memory[address])
                            {
                                if (address + i >= lr_reset_value && address + i <= lr_reset_value + 3)
                                {
                                    buffer[address + i - lr_reset_value] = b;
                                }
                                i++;
                            }
                        }
                        List<byte> temp = new List<byte>();
                        foreach(Nullable<byte> b in buffer)
                        {
                            if(b != null)
                            {
                                temp.Add((byte)(b));
                            }
                        }
                        if (temp.Count == 4)
                        {
                            // BitConverter uses the host byte order, which is little-endian on
                            // usual Windows hosts, so the first byte read becomes the lowest byte.
                            uint addr = BitConverter.ToUInt32(temp.ToArray(), 0);
                            LineInfo li = this.GetLineInfo((int)addr);
                            FrameInfo fi = new FrameInfo();
                            fi.Address = (int)addr;
                            // Without line information, this frame has only its address and depth,
                            // and its name is not set.
                            if (li != null)
                            {
                                fi.FileName = li.FileName;
                                fi.Language = li.FunctionName != "" ? "C" : "??";
                                fi.LineNo = li.LineNo;
                                fi.Name = "HardFault Address";
                            }
                            fi.Deep = temp_list.Count;
                            temp_list.Add(fi);
                        }
                    }
                }
            }

            return temp_list.ToArray();
        }

        /// <summary>
        /// Waits 50 ms, then reports a stop through the debug callback so callers refresh their
        /// views even though the target did not run.
        /// </summary>
        private void OnVirtualRefreshThread()
        {
            Thread.Sleep(50);
            if (this.de_call_back != null)
            {
                this.de_call_back(iConstants.RunStoppedCall, new int[] { 0, 0 });
            }
        }

        /// <summary>
        /// Starts the refresh on its own thread and returns at once. The thread is not marked as
        /// background, so it keeps the process alive until it finishes.
        /// </summary>
        private int VirtualRefresh()
        {
            Thread temp = new Thread(new ThreadStart(this.OnVirtualRefreshThread));
            temp.Name = "Virtual refresh memory thread";
            temp.Start();
            return 0;
        }

        /// <summary>
        /// The VirtualStep state takes priority: VST_reset performs a full Reset, which clears that
        /// state, and VST_resume clears the state and only fakes a stop. Otherwise the step type is
        /// mapped to an MI command, with both step-out kinds sending finish. An unmapped type
        /// leaves cmd null and returns -1.
        /// </summary>
        public int Step(StepType type)
        {
            if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.VST_reset)
            {
                return this.Reset();
            }
            else if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.VST_resume)
            {
                DebugProcessControl.Instance.VirtualStep = VirtualStepType.VST_none;
                this.VirtualRefresh();
                return 0;
            }

            Command cmd = null;
            switch (type)
            {
                case StepType.ST_StepIn:
                    {
                        LineInfo li = this.dev_status.GetLineStatus();
                        cmd = CmdGen.Create(CmdKind.CK_exec_step, null);
                    }
                    break;
                case StepType.ST_StepOver:
                    cmd = CmdGen.Create(CmdKind.CK_exec_next, null);
                    break;
                case StepType.ST_StepOut:
                    cmd = CmdGen.Create(CmdKind.CK_exec_finish, null);
                    break;
                case StepType.ST_StepInstructionIn:
                    cmd = CmdGen.Create(CmdKind.CK_exec_step_instruction, null);
                    break;
                case StepType.ST_StepInstructionOver:
                    cmd = CmdGen.Create(CmdKind.CK_exec_next_instruction, null);
                    break;
                case StepType.ST_StepInstructionOut:
                    cmd = CmdGen.Create(CmdKind.CK_exec_finish, null);
                    break;
            }
            if (cmd != null)
            {
                // The chip counts as running from the moment the step goes out, so a stop event
                // handled before the reply is taken is not overwritten. The matching stop event
                // sets it back to stopped, and a refused step restores it.
                dev_status.SetChipStatus(ChipStatus.CS_Runing);
                if (this.SynSend(cmd, -1) == 0)
                {
                    return 0;
                }
                dev_status.SetChipStatus(ChipStatus.CS_Stopped);
            }

            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败step[Step]");
            return -1;
        }

        /// <summary>
        /// Deletes the file, then sets it as GDB's log file and turns logging on. Deleting a file
        /// that does not exist does not throw. Any exception is swallowed and 0 is returned, so
        /// only a failed command returns -1.
        /// </summary>
        public int GenerateLocalLog(String filename)
        {
            try
            {
                Command cmd = null;
                CmdPara cp = new CmdPara();

                File.Delete(filename);
                cp.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "set logging file " + filename));
                if (this.SynSend(cmd, 10000) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
                cp.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "set logging on"));
                if (this.SynSend(cmd, 10000) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        /// <summary>
        /// Sets the remote protocol log file for GDB. Like GenerateLocalLog, it swallows exceptions
        /// and returns -1 only when the command fails.
        /// </summary>
        public int GenerateRemoteLog(String filename)
        {
            try
            {
                Command cmd = null;
                CmdPara cp = new CmdPara();

                cp.Clear();
                cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "set remotelogfile " + filename));
                if (this.SynSend(cmd, 10000) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                    return -1;
                }
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        /// <summary>
        /// Connects GDB to the target and puts the chip at its reset point. When a virtual reset is
        /// pending, the session is torn down first: some tools only disconnect GDB and keep their
        /// server, while the rest detach, terminate the server and start a new one in reset mode.
        /// Logging is then turned on again, GDB connects, a tool-specific monitor reset is sent,
        /// queued breakpoints are applied, and a single instruction step makes the target report a
        /// stop.
        /// </summary>
        public int Reset()
        {
            Command cmd = null;
            CmdPara cp = new CmdPara();

            if (DebugProcessControl.Instance.VirtualStep == VirtualStepType.VST_reset)
            {
                DebugProcessControl.Instance.VirtualStep = VirtualStepType.VST_none;
                if (this.debug_tool == DebugToolType.JLink || this.debug_tool == DebugToolType.JLinkSDK || this.debug_tool == DebugToolType.OpenOCD || this.debug_tool == DebugToolType.CKLink)
                {
                    if (this.SynSend(CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "disconnect")), -1) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[Reset]");
                        return -1;
                    }
                    this.sym_manager.Terminate();
                }
                else
                {
                    if (this.SynSend(CmdGen.Create(CmdKind.CK_detach, null), -1) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_detach[Reset]");
                        return -1;
                    }
                    this.server_manager.Terminate();
                    this.sym_manager.Terminate();
                    if (StartGDBServer(this.my_metadata, ServerManager.StartupType.ST_Reset) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_CommFail, "启动GDB Server失败[Reset]");
                        return -1;
                    }
                }

            }
            if (this.GenerateLocalLog(this.gdb_log_path + this.gdb_log_file) != 0)
            {
                return -1;
            }
            if (this.GenerateRemoteLog(this.gdb_log_path + this.gdb_server_log_file) != 0)
            {
                return -1;
            }

            // For TeltaLix, GDB connects straight to this port; for other tools, ResetSocket
            // replaces it with the port it returns.
            String port = this.server_manager.GetTcpPort();
            // For every tool but TeltaLix, GDB connects to the port handed back by the socket agent
            // and not to the server's own port.
            if (this.debug_tool != DebugToolType.TeltaLix)
            {
                cp.Clear();
                // Sent before the connection is made, while GDB is not yet connected to a target.
                cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, "set remote noack-packet off"));
                if (this.SynSend(cmd, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败set remote noack-packet off[Reset]");
                    return -1;
                }
                if (this.socket_agent.ResetSocket(port, out port) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_InitFail, "启动Socket诊听失败");
                    return -1;
                }
            }

            cp.Clear();
            cmd = CmdGen.Create(CmdKind.CK_target_remote, cp.Add(ParaType.PT_instr, port));
            if (this.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Reset]");
                return -1;
            }

            // JLink, JLinkSDK and OpenOCD get "reset", CKLink gets "reset halt", and other tools
            // get no monitor reset.
            if (this.debug_tool == DebugToolType.JLink || this.debug_tool == DebugToolType.JLinkSDK || this.debug_tool == DebugToolType.OpenOCD)
            {//JLink && JLink SDK的复位流程不一样
                cp.Clear();
                cmd = CmdGen.Create(CmdKind.CK_monitor, cp.Add(ParaType.PT_monstr, "reset"));
                if (this.SynSend(cmd, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Reset]");
                    return -1;
                }
            }
            else if (this.debug_tool == DebugToolType.CKLink)
            {
                cp.Clear();
                cmd = CmdGen.Create(CmdKind.CK_monitor, cp.Add(ParaType.PT_monstr, "reset halt"));
                if (this.SynSend(cmd, -1) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Reset]");
                    return -1;
                }
            }
            
                // Breakpoints queued while the chip was terminated are applied now that GDB is
                // connected, and their results are not checked. Both queues are then cleared, so
                // PreSetBreakpoint counts start again from zero.
                if (this.breakpoint_pool.Count != 0)
                {
                    foreach (BreakpointInfo info in this.breakpoint_pool)
                    {
                        this.SetBreakpoint(info);
                    }
                    this.breakpoint_pool.Clear();
                    this.hw_breakpoint_pool.Clear();
                }
            if (DebugToolType.TeltaLix != this.debug_tool)
            {
                this.socket_agent.SetFirstInstFlag();
            }
            // The step reply only confirms that the command was accepted. The stop record that
            // follows updates the chip status and fires the callback, which also sets
            // is_initialized.
            cmd = CmdGen.Create(CmdKind.CK_exec_step_instruction, null);
            if (this.SynSend(cmd, -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_step_instruction[Reset]");
                return -1;
            }
            return 0;
        }

        public int Execute(bool vbreak_flag = false)
        {
            Command cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            // The status becomes running as the continue goes out, so a quick stop is not
            // overwritten; a refused continue restores it. The virtual break is left only after
            // GDB accepts the continue.
            dev_status.SetChipStatus(ChipStatus.CS_Runing);
            if (this.SynSend(cmd, -1) == 0)
            {
                // If the continue is refused, a virtual break that was entered stays active.
                if (vbreak_flag)
                {
                    this.ExitVirtualBreak();
                }
                return 0;
            }
            dev_status.SetChipStatus(ChipStatus.CS_Stopped);
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[Execute]");
            return -1;
        }

        /// <summary>
        /// With vbreak_flag set, the virtual break is entered before the interrupt, so the
        /// resulting stop signals the event instead of calling the callback. After GDB accepts the
        /// interrupt, the call waits for that stop without a timeout. Execute(true) is the
        /// counterpart that leaves the virtual break.
        /// </summary>
        public int CauseBreak(bool vbreak_flag=false)
        {
            if (vbreak_flag)
            {
                EnterVirtualBreak();
            }
            Command cmd = CmdGen.Create(CmdKind.CK_exec_interrupt, null);
            if (this.SynSend(cmd, -1) == 0)
            {
                if (vbreak_flag)
                {
                    this.virtual_break_call_back_event.WaitOne(-1, true);
                }
                return 0;
            }
            if (vbreak_flag)
            {
                this.ExitVirtualBreak();
            }
            ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_interrupt[CauseBreak]");
            return -1;
        }

        /// <summary>
        /// Reads size bytes at a hex address (0x20000010 is sent as "0x20000010") with a 10 s
        /// timeout. The parser fills buffer with chunks keyed by their start address. A failed
        /// command returns 0 with an empty dictionary, so callers detect failure by an empty
        /// buffer. -1 comes only when the parser leaves buffer null.
        /// </summary>
        public int ReadMemory(UInt32 address, int size, ref Dictionary<UInt32, Byte[]> buffer)
        {
            CmdPara cp = new CmdPara();
            cp.Add(ParaType.PT_exp, "0x" + Convert.ToString((long)address, 16)).Add(ParaType.PT_int, size);

            Command cmd = CmdGen.Create(CmdKind.CK_data_read_memory_bytes, cp);
            if (this.SynSend(cmd, 10000) == 0)
            {
                MIMemoryBytes mem_str = (MIMemoryBytes)cmd.my_mi_info;

                mem_str.GetMemorys(ref buffer);
                if (buffer != null)
                {
                    return 0;
                }
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_read_memory_bytes[ReadMemory]");
                return -1;
            }
            else
            {
                buffer = new Dictionary<uint, byte[]>();
                return 0;

            }
        }

        /// <summary>
        /// Sends the bytes as two uppercase hex digits each, so {0x0A, 0xFF} becomes "0AFF". An
        /// empty buffer returns 0 and sends nothing. After a successful write, it clears the symbol
        /// cache and starts the delayed memory callback by stamping the time before signalling the
        /// waiting thread.
        /// </summary>
        public int WriteMemory(uint address, Byte[] buffer)
        {
            String str = "";
            foreach (Byte b in buffer)
            {
                str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
            }

            if (str == "")
            {
                return 0;
            }

            CmdPara cp = new CmdPara();
            cp.Add(ParaType.PT_exp, "0x" + Convert.ToString((long)address, 16)).Add(ParaType.PT_hexstr, str);

            if (SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cp), -1) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }
            this.sym_manager.ClearBuffer();
            if (this.memory_call_back != null)
            {
                this.interval_status.SetLastTime(false);
                this.mem_call_back_event.Set();
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 when the symbol manager finds the symbol. Otherwise it records the symbol name
        /// as the error detail and returns S_SymbolFail as an int.
        /// </summary>
        public int GetSymbolInfo(String SymbolName, out SymbolInfo iSymbolInfo)
        {
            iSymbolInfo = this.sym_manager.GetSymbolInfo(SymbolName, this.my_metadata);
            if (iSymbolInfo == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, SymbolName);
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        public int SetSymbolInfo(String SymbolName, String value, int radix)
        {
            return this.sym_manager.SetSymbolInfo(SymbolName, value, radix);
        }

        /// <summary>
        /// The local symbols come from the symbol manager. A null list means failure and is
        /// reported as S_SymbolFail.
        /// </summary>
        public int GetLocalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = this.sym_manager.GetLocalSymbols();
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        /// <summary>
        /// Same pattern as GetLocalSymbols, applied to global symbols.
        /// </summary>
        public int GetGlobalSymbols(out List<SymbolInfo> symbols)
        {
            symbols = this.sym_manager.GetGlobalSymbols();
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        /// <summary>
        /// File-level static symbols are looked up for the file of the last stop location. Before
        /// any stop, that file name is empty.
        /// </summary>
        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols)
        {
            LineInfo li = this.dev_status.GetLineStatus();
            symbols = this.sym_manager.GetGlobalStaticSymbols(li.FileName);
            if (symbols == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, "Locals");
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        /// <summary>
        /// Stops the server manager's reading and terminates it, then releases the symbol manager
        /// and the virtual-break mutex. Each field is set to null after release, so calling Close
        /// again skips what is already gone.
        /// </summary>
        public void Close()
        {
                if (this.server_manager != null)
                {
                    Logger.Log("close server_manager");
                    this.server_manager.StopReadThread();
                    this.server_manager.Terminate();
                    this.server_manager = null;
                }
            if (this.sym_manager != null)
            {
                Logger.Log("Terminate sym_manager");
                this.sym_manager.Terminate();
                this.sym_manager = null;
            }
            if (this.vb_mutex != null)
            {
                Logger.Log("Close vb_mutex");
                this.vb_mutex.Close();
                this.vb_mutex = null;
            }
        }

        /// <summary>
        /// Tears down in order: detaches while GDB is still alive (skipped for JLink and JLinkSDK,
        /// and failures ignored), stops the socket agent, stops the reader, kills GDB with a 5 s
        /// wait, marks the chip terminated, stops the memory thread and calls Close. It always
        /// returns 0.
        /// </summary>
        public int Terminate()
        {
            Logger.Log("Device Terminate");
            if (this.debug_tool != DebugToolType.JLinkSDK && this.debug_tool != DebugToolType.JLink)//JLinkSDK和JLink不支持这个命令 
            {
                try
                {
                    this.SynSend(CmdGen.Create(CmdKind.CK_detach, null), -1);
                }
                catch (Exception ex)
                {
                }
            }
            if (DebugToolType.TeltaLix != this.debug_tool)
            {
                Logger.Log("socket_agent Terminate");
                this.socket_agent.Terminate();
                Logger.Log("socket_agent Terminate end");
            }

            if (this.read_thread != null)
            {
                // Clearing receive_flag ends the reader loop only after its current ReadLine returns.
                this.receive_flag = false;
                this.read_thread = null;
            }
            Logger.Log("kill gdb_handle");
            if (this.gdb_handle != null)
            {
                try
                {
                    this.gdb_handle.Kill();
                    this.gdb_handle.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                }
                this.gdb_handle = null;
            }
            this.dev_status.SetChipStatus(ChipStatus.CS_Terminated);
            // The flag is cleared before the event is signalled. The woken thread finishes its
            // current wait-and-callback cycle and then leaves its loop.
            this.mem_call_back_flag = false;
            this.mem_call_back_event.Set();
            Logger.Log("close");

            this.Close();
            Logger.Log("close");
            return 0;
        }

        /// <summary>
        /// Returns 0 with the stream from the line manager, or -1 when the line manager returns
        /// null.
        /// </summary>
        public int GetDisassemblyStream(int address, int size, ref DisassemblyInfo[] iDisassemblyInfo)
        {
            iDisassemblyInfo = this.line_manager.GetDisassemblyStream(address, size);
            if (iDisassemblyInfo != null)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Each GetLineInfo overload copies the line manager's Line into a new LineInfo and returns
        /// null when nothing matches.
        /// </summary>
        public LineInfo GetLineInfo(String file, int line)
        {
            Line temp = this.line_manager.GetLineInfo(file, line);
            if (temp != null)
            {
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            }
            return null;
        }

        public LineInfo GetLineInfo(int address)
        {
            Line temp = this.line_manager.GetLineInfo(address);
            if (temp != null)
            {
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            }
            return null;
        }

        public LineInfo GetLineInfo(String function)
        {
            Line temp = this.line_manager.GetLineInfo(function);
            if (temp != null)
            {
                return new LineInfo(temp.StartAddress, temp.FileName, temp.LineNo, temp.FunctionName);
            }
            return null;
        }

        /// <summary>
        /// Queues a line breakpoint for Reset to apply, but only while the chip is terminated; any
        /// other state, and address breakpoints, return -1. A line whose start address is below
        /// 0x20000000 uses a hardware slot. For example, with MaxPoint 3 (limit 2), a third such
        /// line returns S_BreakpointOverflow. The line is checked against the line table first.
        /// </summary>
        public int PreSetBreakpoint(BreakpointInfo breakpoint_info)
        {
            if (this.IsChipTerminated())
            {
                switch (breakpoint_info.Type)
                {
                    case BreakpointInfo.BreakpointType.BT_Address:
                        {
                            return -1;
                        }
	                case BreakpointInfo.BreakpointType.BT_Line:
                        {
                            Line temp = this.line_manager.GetLineInfo(breakpoint_info.FileName, breakpoint_info.LineNo);
                            if(temp == null)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                                return (int)ErrorType.S_InvalidLineNum;
                            }
                            if(((uint)temp.StartAddress < 0x20000000) && (this.hw_breakpoint_pool.Count >= LineInfoManager.MaxHWBPNumber))
                            {
                                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                                return (int)ErrorType.S_BreakpointOverflow;
                            }
                            this.breakpoint_pool.Add(breakpoint_info);
                            if((uint)temp.StartAddress < 0x20000000)
                            {
                                this.hw_breakpoint_pool.Add(1);
                            }
                            return 0;
                        }
                }
            }
            return -1;
        }

        /// <summary>
        /// Drops a line breakpoint queued by PreSetBreakpoint, with its hardware slot. One that is
        /// not queued is not an error.
        /// </summary>
        public int PreRemoveBreakpoint(BreakpointInfo breakpoint_info)
        {
            // Queued breakpoints are matched by file and line only, and the first match is
            // removed. Because slot entries are interchangeable counters, removing any one entry
            // frees the slot.
            BreakpointInfo queued = this.breakpoint_pool.Find(b => b.FileName == breakpoint_info.FileName && b.LineNo == breakpoint_info.LineNo);
            if (queued != null)
            {
                this.breakpoint_pool.Remove(queued);
                Line temp = this.line_manager.GetLineInfo(queued.FileName, queued.LineNo);
                if (temp != null && (uint)temp.StartAddress < 0x20000000)
                {
                    this.hw_breakpoint_pool.RemoveAt(0);
                }
            }
            return 0;
        }

        /// <summary>
        /// Delegates to the line manager by breakpoint kind. Entry breakpoints are accepted without
        /// any action, and an unknown kind records S_SetBreakpointFail and returns -1.
        /// </summary>
        public int SetBreakpoint(BreakpointInfo breakpoint_info)
        {
            switch (breakpoint_info.Type)
            {
                case BreakpointInfo.BreakpointType.BT_Address:
                    return this.line_manager.SetBreakpoint(breakpoint_info.Address, "");
                case BreakpointInfo.BreakpointType.BT_Line:
                    return this.line_manager.SetBreakpoint(breakpoint_info.FileName, breakpoint_info.LineNo);
                case BreakpointInfo.BreakpointType.BT_Entry:
                    return 0;
                default:
                    ErrorInfo.SetLastError(ErrorType.S_SetBreakpointFail, "");
                    return -1;
            }
        }

        /// <summary>
        /// Unlike SetBreakpoint, an entry or unknown kind returns 0 here.
        /// </summary>
        public int RemoveBreakpoint(BreakpointInfo breakpoint_info)
        {
            switch (breakpoint_info.Type)
            {
                case BreakpointInfo.BreakpointType.BT_Line:
                    return this.line_manager.RemoveBreakpoint(breakpoint_info.FileName, breakpoint_info.LineNo);
                case BreakpointInfo.BreakpointType.BT_Address:
                    return this.line_manager.RemoveBreakpoint(breakpoint_info.Address);
                case BreakpointInfo.BreakpointType.BT_Entry:
                    return 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Uses a fixed limit rather than MaxHWBPNumber: once the line manager already holds more
        /// than two breakpoints, any line below 0x20000000 is refused. For example, with 3 set, the
        /// result is -1 and S_BreakpointOverflow is recorded.
        /// </summary>
        public int IsValidBreakpoint(String Filenmae, int LineNo)
        {
            LineInfo li = this.GetLineInfo(Filenmae, LineNo);
            if (li == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                return -1;
            }
            if((uint)li.StartAddress < 0x20000000 && (this.line_manager.GetBreakpointNum() > 2))
            {
                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// value stays null on failure; otherwise it holds the register bytes produced by the
        /// parser.
        /// </summary>
        public int ReadRegisters(out byte[] value)
        {
            value = null;
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (SynSend(cmd, 10000) != 0)
            {
                return -1;
            }
            MIInfoReg mi_info_reg = (MIInfoReg)cmd.my_mi_info;
            value = mi_info_reg.GetRegValues();
            return 0;
        }

        /// <summary>
        /// Requests every CSR named in csr_map in one command; names are joined each with a leading
        /// space, so keys a and b give " a b". The map itself is also passed so the parser can lay
        /// out the values.
        /// </summary>
        public int ReadCSRs(out byte[] value)
        {
            value = null;
            if (this.csr_map == null)
            {
                return -1;
            }
            String str_reg = "";
            foreach (String str in this.csr_map.Keys)
            {
                str_reg += " " + str;
            }
            CmdPara cp = new CmdPara();
            cp.Add(ParaType.PT_regstr, str_reg);
            cp.Add(ParaType.PT_dic, this.csr_map);
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg_ex, cp);
            if (SynSend(cmd, 10000) != 0)
            {
                return -1;
            }
            MIInfoRegEx mi_info_reg = (MIInfoRegEx)cmd.my_mi_info;
            value = mi_info_reg.GetValues();
            return 0;
        }

        public int WriteRegister(int address, Byte[] value)
        {
            String reg = CoreRegInfo.GetRegName(address);

            // Only a known register name with exactly four bytes is accepted.
            if (value == null || value.Length != 4 || reg == "")
            {
                return -1;
            }

            CmdPara cp = new CmdPara();

            // The bytes are read in host byte order and written as a decimal number. For example,
            // {0x10, 0, 0, 0} gives 16, sent as "$" plus the register name plus "=16".
            UInt32 reg_value = BitConverter.ToUInt32(value, 0);

            cp.Add(ParaType.PT_double, "$" + reg + "=" + reg_value.ToString());

            Command cmd = CmdGen.Create(CmdKind.CK_set_reg, cp);
            if (SynSend(cmd, 10000) != 0)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// A size of 0 gives an empty array, which WriteMemory accepts without sending anything. A
        /// negative size makes the array creation throw OverflowException.
        /// </summary>
        public int FillMemory(uint address, int size, byte value)
        {
            Byte[] data = new Byte[size];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = value;
            }

            return WriteMemory(address, data);
        }

        /// <summary>
        /// Returns the result text kept by the TimeManage timer that SynSend starts and stops for
        /// each command.
        /// </summary>
        public String GetTimer()
        {
            return this.time_manage.GetResult();
        }

        public String CommandString(String str)
        {
            CmdPara cp = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_other, cp.Add(ParaType.PT_str, str));

            // The send result is not checked; on a timeout or a failed check, the output object
            // decides what comes back.
            SynSend(cmd, -1);
            // Returns GDB's raw text for the command, or null when no reply was parsed.
            return cmd.my_mi_output?.GetOriTxt();
        }

        /// <summary>
        /// Delegates to the symbol manager, which is set to null by Close, and returns its result.
        /// </summary>
        public int SetVarFormat(VarFormat format)
        {
            return this.sym_manager.SetVarFormat(format);
        }
        #endregion
    }
}

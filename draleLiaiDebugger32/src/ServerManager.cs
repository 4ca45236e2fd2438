/*
 * Drives an external gdb server process through its redirected standard input and output with a
 * line-framed protocol. A request is written as "($send) name", then argument lines, then "($send
 * end)". The reply arrives as "($receive)name", payload lines, "($receive end)". A background
 * reader (OnReceived) collects one reply block into receive_buf and signals syn_cmd_event, while
 * each command method resets the event, writes its block, re-enables reading and waits, then
 * checks the shape of receive_buf. DeviceInitialize has to run first; DebugInitialize or
 * ResetInitialize then send startup and show a modal progress dialog fed by a polling thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using IESDebugger;
using Microsoft.Win32;

namespace draleLia.iDebugger32
{
    internal class ServerManager : IServer
    {
        /// <summary>
        /// Executable path read from the "GDBServerPath" metadata; its directory also becomes the
        /// process working directory.
        /// </summary>
        private string gdbserver_path = "";
        private string target_file = "";
        private Process gdbserver_handle = null;
        private StreamWriter wt_stream = null;
        private StreamReader rd_stream = null;
        /// <summary>
        /// Port handed to the server as "-c :port"; TestTcpPort overwrites this default with the
        /// first free port from 3000 up.
        /// </summary>
        private string port = "2333";
        private Thread read_thread = null;
        /// <summary>
        /// Set by OnReceived once a complete reply block is in receive_buf; command methods reset
        /// it and then block on it.
        /// </summary>
        private AutoResetEvent syn_cmd_event = null;
        /// <summary>
        /// Lines of the latest reply block, header first and "($receive end)" last; filled by the
        /// reader thread and read by the waiting command method only after the event fires.
        /// </summary>
        private List<string> receive_buf = new List<string>();
        /// <summary>
        /// Loop condition of OnReceived; StopReadThread clears it and StartupGDBServer sets it
        /// again.
        /// </summary>
        private bool is_running = true;
        /// <summary>
        /// Gates ReadLine in OnReceived: cleared after each complete reply and set again by every
        /// command after its request is written, so the reader does not consume stdout between
        /// commands.
        /// </summary>
        private bool is_continue_read = true;
        /// <summary>
        /// Id of the last progress line handled by RefreshStatus.
        /// </summary>
        private string prev_id = "$$$$";
        /// <summary>
        /// Dialog created by UpdateStatus and updated from the QueryStatus thread while it is
        /// shown.
        /// </summary>
        private IProgressBar progress_frm = null;
        private OnProgressCallback progress_callback = null;
        /// <summary>
        /// Values of the "device =" lines from the last successful query_device reply.
        /// </summary>
        private List<string> device_list = new List<string>();
        /// <summary>
        /// Chosen device, sent as DeviceName with device commands; empty means no choice, which
        /// QueryDebugDevice accepts.
        /// </summary>
        private string dev_name = "";

        internal enum StartupType
        {
            ST_Reset,
            ST_DebugInit,
            ST_DeviceInit
        };

        public ServerManager()
        {
            syn_cmd_event = new AutoResetEvent(false);
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
        }

        public string[] GetDeviceList()
        {
            return device_list.ToArray();
        }

        public string GetTcpPort()
        {
            return port;
        }

        /// <summary>
        /// Clears is_running and aborts the reader, which may be blocked inside ReadLine and so
        /// would not see the flag. It does nothing when there is no live thread, and any exception
        /// is swallowed. The server process keeps running; Terminate ends that.
        /// </summary>
        public void StopReadThread()
        {
            try
            {
                if (read_thread != null && read_thread.IsAlive)
                {
                    is_running = false;
                    read_thread.Abort();
                    read_thread = null;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Kills the process and waits for its exit; an exception there is ignored and the handle
        /// is cleared in every case. The reader thread is left to StopReadThread.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if (gdbserver_handle != null)
                {
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch (Exception)
            { }
            gdbserver_handle = null;
        }

        /// <summary>
        /// Both paths are required: the first missing one records S_InitFail and returns false, and
        /// the fields after it keep their old values. ProgressCallback is optional; the as cast
        /// leaves it null when absent or of another type.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            Object tmp = null;
            metadata.GetMetadata("GDBServerPath", ref tmp);
            if (tmp != null)
                gdbserver_path = (string)tmp;
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDBServerPath参数无效");
                return false;
            }
            // Cleared before each lookup so a value from the previous key is not taken for this
            // one if GetMetadata leaves the ref argument untouched.
            tmp = null;
            metadata.GetMetadata("TargetFile", ref tmp);
            if (tmp != null)
                target_file = (string)tmp;
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "TargetFile参数无效");
                return false;
            }
            tmp = null;
            metadata.GetMetadata("ProgressCallback", ref tmp);
            progress_callback = tmp as OnProgressCallback;
            return true;
        }

        /// <summary>
        /// Collects the ports of all active TCP listeners and keeps the lowest port from 3000 to
        /// 49151 not among them. For example, with 3000 and 3001 listening, port becomes "3002".
        /// Only listening sockets are considered.
        /// </summary>
        private bool TestTcpPort()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] eps = properties.GetActiveTcpListeners();
            HashSet<int> use_set = new HashSet<int>();
            foreach (IPEndPoint ep in eps)
            {
                use_set.Add(ep.Port);
            }
            for (ushort i = 3000; i < 49152; i++)
            {
                if (use_set.Contains(i) == false)
                {
                    port = Convert.ToString(i);
                    return true;
                }
            }
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "测试通讯端口失败");
            return false;
        }

        public bool IsAlive()
        {
            return true;
        }

        /// <summary>
        /// The port must already be chosen, because it is baked into the command line. After
        /// launch, the stdin and stdout streams are kept, stale reply lines are dropped and the
        /// reader thread is started, so commands can be exchanged.
        /// </summary>
        private bool StartupGDBServer()
        {
            if (File.Exists(gdbserver_path) == false)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "LinkServer.exe不存在");
                return false;
            }
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = gdbserver_path;
            // Arguments are "--remote-debug --multi -c :port" and then the target file in double
            // quotes, so a path with spaces stays one argument.
            gdbserver_handle.StartInfo.Arguments = "--remote-debug --multi -c :" + port + " \"" + target_file + "\"";
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(gdbserver_path);
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            gdbserver_handle.StartInfo.RedirectStandardOutput = true;
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            if (gdbserver_handle.Start() == false)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB Server启动失败");
                return false;
            }
            wt_stream = gdbserver_handle.StandardInput;
            rd_stream = gdbserver_handle.StandardOutput;
            receive_buf.Clear();
            // StopReadThread of an earlier run cleared is_running; the new reader needs it set.
            is_running = true;
            read_thread = new Thread(new ThreadStart(OnReceived));
            read_thread.Start();
            return true;
        }

        private void WriteLine(string str)
        {
            wt_stream.WriteLine(str);
        }

        private string ReadLine()
        {
            return rd_stream.ReadLine();
        }

        /// <summary>
        /// Returns the trimmed text before the first '='; "DeviceName = X" gives "DeviceName". A
        /// line without '=' makes Substring get -1 and throw, so GetDeviceStatus skips such lines
        /// before calling this.
        /// </summary>
        private string GetName(string str)
        {
            int eq_pos = str.IndexOf('=');
            str = str.Substring(0, eq_pos).Trim();
            return str;
        }

        /// <summary>
        /// Returns the trimmed text after the first '=', dropping one leading and one trailing
        /// quote, single or double, each checked on its own. For example, device = "ABC" gives ABC.
        /// Without '=' IndexOf yields -1, so the whole trimmed line is returned.
        /// </summary>
        private string GetValue(string str)
        {
            int eq_pos = str.IndexOf('=');
            str = str.Substring(eq_pos + 1).Trim();
            if (str.StartsWith("\"") || str.StartsWith("'"))
                str = str.Substring(1);
            if (str.EndsWith("\"") || str.EndsWith("'"))
                str = str.Substring(0, str.Length - 1);
            return str;
        }

        private void SetDevice(Metadata metadata)
        {
            metadata.SetMetadata("DeviceName", dev_name);
        }

        private bool InitializeGDBServer(Metadata metadata, bool is_reset)
        {
            // The device name is stored before GetGDBServerMetaArgs builds the argument lines
            // below.
            SetDevice(metadata);// 设置GDBServer的DeviceName
            string[] args = metadata.GetGDBServerMetaArgs();
            // A server that has already exited fails at once with S_InitFail instead of waiting.
            if (gdbserver_handle.HasExited == true)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "GDB Server已退出");
                return false;
            }
            // Reset before writing so a signal left over from an earlier reply cannot end this
            // wait early.
            syn_cmd_event.Reset();
            WriteLine("($send) startup");
            foreach (string tmp in args)
            {
                // On reset, argument lines starting with HexFile, TimingFile, FirmwareFile,
                // ConfigWord or ConfigStartAddr are not sent.
                if (is_reset == true)
                {
                    if (tmp.StartsWith("HexFile") ||
                        tmp.StartsWith("TimingFile") ||
                        tmp.StartsWith("FirmwareFile") ||
                        tmp.StartsWith("ConfigWord") ||
                        tmp.StartsWith("ConfigStartAddr"))
                        continue;
                }
                WriteLine(tmp);
            }
            WriteLine("($send end)");
            // Re-enabled only after the whole request is written, so the reader resumes ReadLine
            // for this reply.
            is_continue_read = true;
            // Waits at most 5 seconds. A timeout, or a reply not made of exactly the startup
            // header, one status line and the end marker, is reported as S_TimeOut. A middle line
            // other than "done" becomes the S_InitFail text.
            if (syn_cmd_event.WaitOne(5000, false))
            {
                if (receive_buf.Count == 3)
                {
                    if (receive_buf[0] == "($receive)startup" &&
                        receive_buf[2] == "($receive end)")
                    {
                        if (receive_buf[1] == "done")
                            return true;
                        ErrorInfo.SetLastError(ErrorType.S_InitFail, receive_buf[1]);
                        return false;
                    }
                }
            }
            ErrorInfo.SetLastError(ErrorType.S_TimeOut, "");
            return false;
        }

        /// <summary>
        /// Splits a progress line on commas and periods and takes name, process and id by prefix
        /// through GetValue. For example, "name = Erase, process = 40, id = 2" leads to
        /// UpdateState("Erase", 40). Because '.' also splits, a value holding a period is cut
        /// there. A non-numeric process value makes Convert.ToInt32 throw.
        /// </summary>
        private bool RefreshStatus(string str, IProgressBar frm)
        {
            string[] sub_items = str.Split(new char[] { ',', '.' });
            string name = "";
            int progress = -1;
            string id = "";
            foreach (string tmp in sub_items)
            {
                string sub = tmp.Trim();
                if (sub.StartsWith("name"))
                {
                    name = GetValue(sub);
                }
                else if (sub.StartsWith("process"))
                {
                    progress = Convert.ToInt32(GetValue(sub));
                }
                else if (sub.StartsWith("id"))
                {
                    id = GetValue(sub);
                }
            }
            // The dialog is updated only when both a name and a progress value were found.
            if (name != "" && progress != -1)
            {
                if (prev_id != id)
                    prev_id = id;
                frm.UpdateState(name, progress);
            }
            return true;
        }

        /// <summary>
        /// Runs on its own thread while UpdateStatus shows the dialog. Each round sends status,
        /// waits up to 100 ms for the reply and then sleeps 100 ms. The loop ends on "done", on a
        /// reply with no payload line, or on a line starting with "error", which is recorded as
        /// S_QueryStatusFailed. Any other payload is a progress line for RefreshStatus.
        /// </summary>
        private void QueryStatus()
        {
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                syn_cmd_event.Reset();
                WriteLine("($send) status");
                WriteLine("($send end)");
                is_continue_read = true;
                if (syn_cmd_event.WaitOne(100, false))
                {
                    if (receive_buf.Count == 3)
                    {
                        if (receive_buf[0] == "($receive)status" &&
                            receive_buf[2] == "($receive end)")
                        {
                            if (receive_buf[1] == "done")
                            {
                                progress_frm.UpdateState("done", 0);
                                break;
                            }
                            else if (receive_buf[1].StartsWith("error"))
                            {
                                progress_frm.UpdateState("error", 0);
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, receive_buf[1]);
                                break;
                            }
                            else if (RefreshStatus(receive_buf[1], progress_frm) == false)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, receive_buf[1]);
                                progress_frm.UpdateState("error", 0);
                                break;
                            }
                        }
                    }
                    else if (receive_buf.Count == 2)
                    {
                        if (receive_buf[0] == "($receive)status" &&
                            receive_buf[1] == "($receive end)")
                        {
                            progress_frm.UpdateState("done", 0);
                            break;
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Success depends only on the dialog returning OK; any other result records S_InitFail.
        /// The polling thread is aborted in both cases. Reset and debug startup differ in title and
        /// in the boolean passed to the dialog.
        /// </summary>
        private bool UpdateStatus(bool is_reset)
        {
            // A new dialog is built for each startup; progress_callback may be null.
            if (is_reset == true)
            {
                progress_frm = new ProgressBar("正在复位GDB及目标机状态", false);
                ((ProgressBar)progress_frm).SetCallback(progress_callback);
            }
            else
            {
                progress_frm = new ProgressBar("GDB Server初始化", true);
                ((ProgressBar)progress_frm).SetCallback(progress_callback);
            }
            // The poller starts before ShowDialog, because ShowDialog blocks this thread until the
            // dialog closes.
            Thread thread = new Thread(new ThreadStart(QueryStatus));
            thread.Start();
            if (progress_frm.ShowDialog() == DialogResult.OK)
            {
                thread.Abort();
                return true;
            }
            else
            {
                thread.Abort();
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                return false;
            }
        }

        /// <summary>
        /// Sends query_device and accepts a reply of at least three lines with the matching header
        /// and end marker. device_list is rebuilt from lines starting exactly "device =". The
        /// result is true when no device was chosen or the chosen one is listed. For example,
        /// dev_name "X" with only "Y" reported gives S_QueryDeviceFailed.
        /// </summary>
        private bool QueryDebugDevice()
        {
            syn_cmd_event.Reset();
            WriteLine("($send) query_device");
            WriteLine("($send end)");
            is_continue_read = true;
            // A timeout of -1 waits without limit, so the caller stays blocked until the server
            // sends a complete reply.
            if (syn_cmd_event.WaitOne(-1, false))
            {
                if (receive_buf.Count >= 3)
                {
                    if (receive_buf[0] == "($receive)query_device" &&
                        receive_buf[receive_buf.Count - 1] == "($receive end)")
                    {
                        // A fresh list, so devices from an earlier query do not remain.
                        device_list = new List<string>();
                        foreach(string tmp in receive_buf)
                        {
                            if(tmp.StartsWith("device ="))
                            {
                                device_list.Add(GetValue(tmp));
                            }
                        }
                        if(dev_name == "")
                        {
                            return true;
                        }
                        else if (device_list.Contains(dev_name) == true)
                        {
                            return true;
                        }
                    }
                }
            }
            ErrorInfo.SetLastError(ErrorType.S_QueryDeviceFailed, "");
            return false;
        }

        /// <summary>
        /// Reader thread. A line starting with "($receive)" clears receive_buf and opens a block,
        /// so the header always lands at index 0. Lines outside a block are dropped. The end marker
        /// closes the block, stops further reads until the next command and wakes the waiting
        /// caller. Empty lines and null are skipped.
        /// </summary>
        private void OnReceived()
        {
            bool is_receiving = false;
            while (is_running == true)
            {
                string line = "";
                // When reading is paused, line stays empty and the loop turns over without
                // touching the stream.
                if(is_continue_read == true)
                    line = ReadLine();
                if (line != null && line != "")
                {
                    if (line.StartsWith("($receive)"))
                    {
                        receive_buf.Clear();
                        is_receiving = true;
                    }
                    if (is_receiving == true)
                    {
                        receive_buf.Add(line);
                        if (line == "($receive end)")
                        {
                            // Drops any text already buffered past the end marker, so the next
                            // reply is read from new output only.
                            rd_stream.DiscardBufferedData();
                            is_receiving = false;
                            is_continue_read = false;
                            syn_cmd_event.Set();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full DeviceInitialize sequence and then the reduced reset startup, stopping at
        /// the first failure.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (DeviceInitialize(metadata) == false)
                return false;
            if (ResetInitialize(metadata) == false)
                return false;
            return true;
        }

        /// <summary>
        /// The order matters: StoreMetadata supplies the paths, TestTcpPort the port,
        /// StartupGDBServer uses both and starts the reader, and QueryDebugDevice needs that
        /// reader. On launch or query failure the reader is stopped, but the process is not killed.
        /// </summary>
        public bool DeviceInitialize(Metadata metadata)
        {
            if (StoreMetadata(metadata) == false)
                return false;
            if (TestTcpPort() == false)
                return false;
            if (StartupGDBServer() == false)
            {
                StopReadThread();
                return false;
            }
            if (QueryDebugDevice() == false)
            {
                StopReadThread();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends startup with every argument line, then shows the "GDB Server初始化" progress dialog.
        /// The reader thread is stopped on every outcome.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            if (InitializeGDBServer(metadata, false) == false)
            {
                StopReadThread();
                return false;
            }
            if (UpdateStatus(false) == false)
            {
                StopReadThread();
                return false;
            }
            StopReadThread();
            return true;
        }


        /// <summary>
        /// Like DebugInitialize, except that startup leaves out the file and config lines and the
        /// dialog uses the reset title.
        /// </summary>
        public bool ResetInitialize(Metadata metadata)
        {
            if (InitializeGDBServer(metadata, true) == false)
            {
                StopReadThread();
                return false;
            }
            if (UpdateStatus(true) == false)
            {
                StopReadThread();
                return false;
            }
            StopReadThread();
            return true;
        }

        /// <summary>
        /// Sends set_device_status with DeviceName as the first argument line, followed by the
        /// metadata lines, and waits without limit. A three-line reply with "done" succeeds and one
        /// with "error…" records S_SetDeviceStatusFailed. A reply of any other shape gives
        /// S_GDBServerReplyFail. A well-formed reply with some other middle line ends at the
        /// S_InitFail message below.
        /// </summary>
        public bool SetDeviceStatus(Metadata metadata)
        {
            string[] args = metadata.GetGDBServerMetaArgs();
            if (gdbserver_handle.HasExited == true)
            {
                ErrorInfo.SetLastError(ErrorType.S_DeviceClosed, "");
                return false;
            }
            WriteLine("($send) set_device_status");
            WriteLine("DeviceName = \"" + dev_name + "\"");
            foreach (string tmp in args)
            {
                WriteLine(tmp);
            }
            WriteLine("($send end)");
            syn_cmd_event.Reset();
            is_continue_read = true;
            if (syn_cmd_event.WaitOne(-1, false))
            {
                if (receive_buf.Count == 3 &&
                    receive_buf[0] == "($receive)set_device_status" &&
                    receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    if (receive_buf[1] == "done")
                    {
                        return true;
                    }
                    else if (receive_buf[1].StartsWith("error"))
                    {
                        ErrorInfo.SetLastError(ErrorType.S_SetDeviceStatusFailed, receive_buf[1]);
                        return false;
                    }
                }
                else
                {
                    ErrorInfo.SetLastError(ErrorType.S_GDBServerReplyFail, "");
                    return false;
                }

            }
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "SetDeviceStatus超时");
            return false;
        }

        /// <summary>
        /// Requests the status of dev_name and copies every "name = value" reply line into
        /// metadata, for example Voltage = "3.3" sets Voltage to 3.3. The header and end marker
        /// contain no '=' and are skipped. A line starting with "error" stops with
        /// S_GetDeviceStatusFailed, possibly after earlier pairs were already stored.
        /// </summary>
        public bool GetDeviceStatus(ref Metadata metadata)
        {
            WriteLine("($send) get_device_status");
            WriteLine("DeviceName = \"" + dev_name + "\"");
            WriteLine("($send end)");
            syn_cmd_event.Reset();
            is_continue_read = true;
            if (syn_cmd_event.WaitOne(-1, false))
            {
                // The reply needs at least the header and end marker; with nothing between them
                // the call succeeds and sets nothing.
                if (receive_buf.Count >= 2 &&
                    receive_buf[0] == "($receive)get_device_status" &&
                    receive_buf[receive_buf.Count - 1] == "($receive end)")
                {
                    foreach (string tmp in receive_buf)
                    {
                        if (tmp.StartsWith("error"))
                        {
                            ErrorInfo.SetLastError(ErrorType.S_GetDeviceStatusFailed, tmp);
                            return false;
                        }
                        else if (tmp.IndexOf('=') == -1)
                            continue;
                        metadata.SetMetadata(GetName(tmp), GetValue(tmp));
                    }
                    return true;
                }
                else
                {
                    ErrorInfo.SetLastError(ErrorType.S_GDBServerReplyFail, "");
                    return false;
                }

            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "SetDeviceStatus超时");
                return false;
            }
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_HRLink;
        }

        /// <summary>
        /// Ignores cmd and returns "OK" without contacting the server.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }
    }
}

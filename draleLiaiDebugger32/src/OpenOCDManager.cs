/*
 * Starts an OpenOCD server process for a debug session, then uses a DeviceController to connect
 * GDB to it and download the hex file. DebugInitialize drives the sequence: StoreMetadata reads
 * the session settings, StartServer launches the executable on a free TCP port, and the controller
 * sends target-remote and, unless erase_type is 2, a download. The controller is then terminated
 * while the server keeps running. The port is kept for GetTcpPort and the process handle for
 * Terminate, and most other IServer members return fixed values.
 */
using draleLia.iDebugger32.MICmd;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using IESDebugger;

namespace draleLia.iDebugger32
{
    class OpenOCDManager : IServer
    {
        public OpenOCDManager()
        {
            // Replaces interface_map with the entries read from devices.ini, so the two entries
            // set in the field initializer do not survive construction.
            LoadDeviceList();
        }

        string dev_name = "";

        DeviceController my_gdb = null;

        /// <summary>
        /// Default executable path beside the running assembly; a ServerPath metadata value
        /// overrides it.
        /// </summary>
        string server_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "openocd\\bin\\openocd.exe");
        string port = "";
        Process server_handle = null;

        AutoResetEvent syn_cmd_event = new AutoResetEvent(false);

        string hex_filename = "";

        IAPInfo iap_info = new IAPInfo();
        ChipMemoryInfo mem_info = new ChipMemoryInfo();
        /// <summary>
        /// Copied from SkipDownloadHex; the value 2 skips the download step in DebugInitialize.
        /// </summary>
        int erase_type = 0;

        string interface_cfg = "interface/ftdi/olimex-arm-usb-tiny-h.cfg";
        string board_cfg = "board/sifive-e31arty.cfg";
        Dictionary<string, string> interface_map = new Dictionary<string, string>()
        {
            {"Olimex ARM-USB-Tiny-H", "interface/ftdi/olimex-arm-usb-tiny-h.cfg"},
            {"JLink", "interface/jlink.cfg"},
        };
        string device_file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "openocd/devices.ini");
        /// <summary>
        /// Example: "JLink = interface/jlink.cfg" yields device "JLink" and cfg
        /// "interface/jlink.cfg". The match is unanchored and \S+ allows no spaces, so "Olimex
        /// ARM-USB-Tiny-H = x.cfg" stores "ARM-USB-Tiny-H".
        /// </summary>
        Regex device_regex = new Regex(@"(?<device>\S+)[ ]*=[ ]*(?<cfg>\S+)", RegexOptions.Compiled);
        string server_args = null;

        Regex hart_regex = new Regex(@"Examined RISC-V core; found (?<count>[0-9]+) harts", RegexOptions.Compiled);
        Regex no_target_regex = new Regex(@"Target not examined yet", RegexOptions.Compiled);
        Regex unsupported_dtm_regex = new Regex(@"Unsupported DTM version", RegexOptions.Compiled);
        Regex no_device_regex = new Regex(@"no device found", RegexOptions.Compiled);

        private void LoadDeviceList()
        {
            interface_map = new Dictionary<string, string>();
            if (!File.Exists(device_file))
            {
                return;
            }

            IEnumerable<string> lines = File.ReadLines(device_file);
            foreach (string line in lines)
            {
                Match m = device_regex.Match(line);
                if (m.Success)
                {
                    // Add throws on a device name that appears twice, which would abort the
                    // constructor.
                    interface_map.Add(m.Result("${device}").Trim(), m.Result("${cfg}").Trim());
                }
            }
        }

        /// <summary>
        /// HexFile and RomSize are required, and a missing one returns false before any later value
        /// is read. RomSize must hold a boxed int, which is unboxed and then converted to uint.
        /// </summary>
        bool StoreMetadata(Metadata metadata)
        {
            Logger.Log("OpenOCD StoreMetadata Start");
            dynamic dyn = null;
            metadata.GetMetadata("HexFile", ref dyn);
            if (dyn != null)
            {
                hex_filename = (string)dyn;
            }
            else
            {
                return false;
            }

            dyn = null;
            metadata.GetMetadata("RomSize", ref dyn);
            if (dyn != null)
            {
                mem_info.rom_size = (uint)(int)dyn;
            }
            else
            {
                return false;
            }

            dyn = null;
            metadata.GetMetadata("SkipDownloadHex", ref dyn);
            // SkipDownloadHex must be present as an int for this cast to succeed.
            erase_type = (int)dyn;

            dyn = null;
            metadata.GetMetadata("ServerPath", ref dyn);

            if (dyn != null)
            {
                server_path = (string)dyn;
            }

            metadata.GetMetadata("ServerArgs", ref dyn);
            if (dyn != null)
            {
                server_args = (string)dyn;
            }
            Logger.Log("OpenOCD StoreMetadata end");
            return true;
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
            // The name must be a key loaded from devices.ini, because the dictionary indexer
            // throws KeyNotFoundException otherwise.
            interface_cfg = interface_map[name];
        }

        public string[] GetDeviceList()
        {
            // Returns the single entry "OpenOCD", whatever devices.ini lists.
            return new string[] { "OpenOCD" };
        }

        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
        }
      

        /// <summary>
        /// Both steps return true unconditionally in this class, so Reset does too.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (!DeviceInitialize(metadata))
                return false;

            if (!ResetInitialize(metadata))
                return false;

            return true;
        }

        public bool DeviceInitialize(Metadata metadata)
        {
            Logger.Log("OpenOCD DeviceInitialize");
            return true;
        }

        /// <summary>
        /// Returns 0 once the process has started, without waiting for OpenOCD to accept
        /// connections. It returns -1 if the executable is missing, no port is found, or Start
        /// throws.
        /// </summary>
        int StartServer()
        {
            Logger.Log("OpenOCD StoreMetadata end");
            if (!File.Exists(server_path))
            {
                Logger.Log("server_path not exist: " + server_path);
                return -1;
            }

            // port is filled here and reused for gdb_port, the target-remote command and
            // GetTcpPort.
            if (!SocketAgent.TestTcpPort(out port))
            {
                Logger.Log("port error");
                return -1;
            }

            server_handle = new Process();
            server_handle.StartInfo.FileName = server_path;
            // Custom ServerArgs replace the interface and board config arguments entirely; only
            // the gdb_port command is prepended in both branches.
            if (server_args != null)
            {
                server_handle.StartInfo.Arguments = String.Format(" -c \"gdb_port {0}\" {1} ", port, server_args);
            }
            else
            {
                // Default launch sets the adapter speed to 5000 kHz and loads interface_cfg,
                // chosen by SetDeviceName, together with the fixed board config.
                server_handle.StartInfo.Arguments = String.Format(" -c \"gdb_port {0}\" -c \"adapter_khz 5000\" -f \"{1}\" -f\"{2}\" ", port, interface_cfg, board_cfg);
            }
            server_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(server_path);

            server_handle.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            server_handle.StartInfo.CreateNoWindow = false;
            try
            {
                Logger.Log("Start process, args:" + server_handle.StartInfo.Arguments);
                server_handle.Start();
            }

            catch (Exception ex)
            {
                Logger.Log("Start process exception:" + ex.Message);
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "OpenOCD启动失败[StartOpenOCD]");
                return -1;
            }

            return 0;
        }

        void stopped_callback(int iMsgID, int[] iParam)
        {
        }

        public bool DebugInitialize(Metadata metadata)
        {
            if (!StoreMetadata(metadata))
            {
                return false;
            }

            if (StartServer() != 0)
            {
                return false;
            }

            Logger.Log("下载HEX");

            my_gdb = new DeviceController();

            Logger.Log("JLinkInitialize");
            // The callback passed in has an empty body, so stop notifications from this controller
            // are discarded.
            if (my_gdb.JLinkInitialize(new OnDebugCallback(stopped_callback), metadata) != 0)
            {
                Logger.Log("JLinkInitialize failed");
                Terminate();
                return false;
            }

            Command cmd = null;
            CmdPara para = new CmdPara();

            Logger.Log("CK_target_remote");
            cmd = CmdGen.Create(CmdKind.CK_target_remote, para.Add(ParaType.PT_PORT, port));
            // -1 is passed as the timeout here and for the download, where LineInfoManager passes
            // 10000.
            if (my_gdb.SynSend(cmd, -1) != (int)ErrorType.S_OK)
            {
                // Every failure after the server starts terminates both the controller and the
                // server before returning false.
                Logger.Log("发送命令失败CK_target_remote[DebugInitialize]");
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[DebugInitialize]");
                my_gdb.Terminate();
                Terminate();
                return false;
            }

            para.Clear();
            if (erase_type != 2)
            {
                Logger.Log("CK_target_download");
                cmd = CmdGen.Create(CmdKind.CK_target_download, para);
                if (my_gdb.SynSend(cmd, -1) != (int)ErrorType.S_OK)
                {
                    Logger.Log("发送命令失败CK_load[DebugInitialize]");
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_load[DebugInitialize]");
                    my_gdb.Terminate();
                    Terminate();
                    return false;
                }
            }

            // The controller is closed after the download, but the server process stays up for the
            // session until Terminate stops it.
            my_gdb.Terminate();

            return true;
        }

        public bool ResetInitialize(Metadata metadata)
        {
            return true;
        }

        public bool SetDeviceStatus(Metadata metadata)
        {
            return true;
        }

        public bool GetDeviceStatus(ref Metadata metadata)
        {
            return true;
        }

        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_OpenOCDDebugger;
        }

        public bool IsAlive()
        {
            return true;
        }    

        /// <summary>
        /// Returns "OK" without forwarding cmd anywhere.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }

        /// <summary>
        /// Kills the process and waits for it to exit, ignoring any exception, for instance from a
        /// process that has already exited; clearing the handle makes a second call do nothing.
        /// </summary>
        public void Terminate()
        {
            try
            {
                if (server_handle != null)
                {
                    server_handle.Kill();
                    server_handle.WaitForExit();
                }
            }
            catch(Exception)
            {
            }

            server_handle?.Dispose();
            server_handle = null;
        }
    }
}

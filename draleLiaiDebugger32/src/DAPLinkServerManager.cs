/*
 * Programs a Cortex-M target through a pyOCD GDB server and then leaves that server running for a
 * later debug session. DebugInitialize reads its settings from Metadata, starts pyOCD under sudo
 * on port 3333, and attaches a DeviceController to it. Unless the settings say to skip it,
 * DownloadHex runs a worker thread behind a modal progress dialog. That worker loads the user hex,
 * copies a RAM-resident IAP image into target RAM, and calls its init, erase, program-page and
 * uninit entry points by setting registers and continuing. The worker and stopped_callback share
 * syn_cmd_event, so each target run blocks until the debugger reports a stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using IESDebugger;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;

namespace draleLia.iDebugger32
{
    /// <summary>
    /// Implements IServer for a DAPLink probe driven by pyOCD. Several interface members are fixed
    /// answers that do no work.
    /// </summary>
    public class DAPLinkServerManager : IServer
    {
        /// <summary>
        /// Winmm's timeBeginPeriod sets the minimum system timer resolution in milliseconds. Each
        /// call has to be matched by a timeEndPeriod call with the same value, which Terminate does
        /// using time_count.
        /// </summary>
        [DllImport("Winmm", EntryPoint = "timeBeginPeriod")]
        private static extern int timeBeginPeriod(uint uPeriod);

        [DllImport("Winmm", EntryPoint = "timeEndPeriod")]
        private static extern int timeEndPeriod(uint uPeriod);
        /// <summary>
        /// Written to the standard input of every sudo process started here, because sudo -S reads
        /// its password from stdin.
        /// </summary>
        private const string sudo_password = "SUDO_PASSWORD";

        /// <summary>
        /// Counts the timeBeginPeriod(1) calls made by successful DebugInitialize runs. Terminate
        /// calls timeEndPeriod(1) that many times and brings the count back to zero.
        /// </summary>
        private int time_count = 0;
        private string dev_name = "";
        private DeviceController my_gdb = null;
        private string hex_filename = "";
        /// <summary>
        /// Auto-reset event that stopped_callback signals when the target halts, which releases one
        /// waiting IAP call. If a stop arrives while nobody is waiting, the event stays signalled
        /// and the next WaitOne returns at once.
        /// </summary>
        private AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        /// <summary>
        /// Holds the IAP file name, the RAM addresses and entry offsets read from its map, and its
        /// sector table. Every register and memory command below is computed from these values.
        /// </summary>
        private IAPInfo iap_info = new IAPInfo();
        private ChipMemoryInfo mem_info = new ChipMemoryInfo();
        private IProgressBar progress_frm = null;
        /// <summary>
        /// Current step of the DownloadHexThread state machine, from 0 (load hex) to 7 (done).
        /// DownloadHex resets it to 0 before each run.
        /// </summary>
        private int programming_state = 0;
        /// <summary>
        /// User hex image built by LoadHexFile. RunDownload takes its frames from it, and sector
        /// erase takes its sector list from it.
        /// </summary>
        private HexFile user_hex = null;
        private string daplink_path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase.Substring(8)) + "\\DAPServer";
        /// <summary>
        /// Empty until StartGDBServer sets it to "3333"; GetTcpPort returns whatever it holds.
        /// </summary>
        private string port = "";
        private Process gdbserver_handle = null;
        /// <summary>
        /// Copied from the "SkipDownloadHex" metadata. A value of 0 selects a full chip erase, any
        /// other value erases only the sectors the hex uses, and 2 makes DebugInitialize skip
        /// programming altogether.
        /// </summary>
        private int erase_type = 0;
        private OnProgressCallback progress_callback = null;

        public DAPLinkServerManager()
        {
            // The path ends up as <assembly dir>\DAPServer\DAPServer.exe.
            daplink_path = Path.Combine(daplink_path, "DAPServer.exe");
        }

        /// <summary>
        /// Copies the IAP program into target RAM, placing it 16 bytes above iap_info.ram_start. It
        /// checks that the file exists, loads addresses from the map, and reads the hex into a 64
        /// KiB image. It then writes each frame, followed by the extra parts from GetGDBCmd, with
        /// data-write-memory-bytes. It returns 0 on success and -1 with the last error set on the
        /// first failure.
        /// </summary>
        private int download_iap()
        {
            if ((iap_info.filename == "") || (!File.Exists(iap_info.filename)))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "IAP program is invalid");
                return -1;
            }
            if (!iap_info.LoadFromMap())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program address failed");
                return -1;
            }

            HexFile iap_file = new HexFile();
            if (!iap_file.load_hex(iap_info.filename, 65536, 0xff, 0x00, 65536, 1024))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program failed");
                return -1;
            }
            iap_file.fill_jlink_buf();
            // Records the sector table from the IAP image. DownloadHexThread later passes it to
            // get_jlink_data_sectors when it erases sector by sector.
            iap_info.LoadSectors(iap_file);

            bool more = true;
            // The loop ends when get_jlink_frame_data clears more. A null frame writes nothing but
            // the loop still continues.
            while (more)
            {
                uint sector_addr = 0;
                byte percent = 0;
                byte[] buf = iap_file.get_jlink_frame_data(ref sector_addr, ref percent, ref more, false);
                if (buf != null)
                {
                    Command cmd = null;

                    //write memory bytes
                    CmdPara para_mem_wr = new CmdPara();
                    string para_wr_str = "";
                    
                    // Each byte becomes two lowercase hex digits, so { 0x0A, 0xFF } is sent as
                    // "0aff".
                    foreach (byte b in buf)
                    {
                        para_wr_str += Convert.ToString(b, 16).PadLeft(2, '0');
                    }

                    // The frame address is relative to the image, so it is offset by the RAM base
                    // plus 16. For example, ram_start 0x20000000 with sector_addr 0x400 writes at
                    // 0x20000410.
                    para_mem_wr.Add(ParaType.PT_address, "0x" + Convert.ToString(iap_info.ram_start + 16 + sector_addr, 16));
                    para_mem_wr.Add(ParaType.PT_content, para_wr_str);

                    cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para_mem_wr);

                    if (my_gdb.SynSend(cmd) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                        return -1;
                    }
                }
            }

            // Writes a second set of blocks, each at its own address, which GetGDBCmd builds from
            // the image base (ram_start + 16) and ram_start itself.
            HexFile.Part[] parts = iap_file.GetGDBCmd(iap_info.ram_start + 16, iap_info.ram_start);
            foreach (HexFile.Part p in parts)
            {
                Command cmd = null;

                //write memory bytes
                CmdPara para_mem_wr = new CmdPara();
                string para_wr_str = "";

                foreach (byte b in p.buf)
                {
                    para_wr_str += Convert.ToString(b, 16).PadLeft(2, '0');
                }

                para_mem_wr.Add(ParaType.PT_address, "0x" + Convert.ToString(p.address, 16));
                para_mem_wr.Add(ParaType.PT_content, para_wr_str);

                cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para_mem_wr);

                if (my_gdb.SynSend(cmd) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                    return -1;
                }
            }
            return 0;

        }


        /// <summary>
        /// Registered with the DeviceController by DebugInitialize. Every stop notification
        /// releases whichever IAP call is waiting on syn_cmd_event, whatever its message ID or
        /// parameters.
        /// </summary>
        private void stopped_callback(int iMsgID, int[] iParam)
        {
            syn_cmd_event.Set();
        }
        private void memory_callback()
        {
        }
        /// <summary>
        /// Copies the download settings out of Metadata into fields. It returns false when HexFile,
        /// RomSize or IAP is missing, or when the IAP file or its .map sibling is absent. Fields
        /// set before a failure keep their new values.
        /// </summary>
        private bool StoreMetadata(Metadata metadata)
        {
            object val = null;

            metadata.GetMetadata("HexFile", ref val);
            if (val != null)
            {
                hex_filename = (string)val;
            }
            else
            {
                return false;
            }

            val = null;
            metadata.GetMetadata("RomSize", ref val);
            if (val != null)
            {
                // The metadata holds RomSize as a boxed int, so it is unboxed as int before the
                // conversion to uint.
                mem_info.rom_size = (uint)(int)val;
            }
            else
            {
                return false;
            }

            val = null;
            metadata.GetMetadata("SkipDownloadHex", ref val);
            erase_type = (int)val;

            val = null;
            metadata.GetMetadata("IAP", ref val);
            if (val != null)
            {
                iap_info.filename = (string)val;
                // ChangeExtension turns "iap.hex" into "iap.map". LoadFromMap later reads the
                // entry addresses from that file.
                if ((!File.Exists(iap_info.filename)) ||
                    (!File.Exists(Path.ChangeExtension(iap_info.filename, ".map"))))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // Optional. When it is absent the callback is cleared, so a value from an earlier call
            // is not reused.
            metadata.GetMetadata("ProgressCallback", ref val);
            if (val != null)
            {
                progress_callback = val as OnProgressCallback;
            }
            else
            {
                progress_callback = null;
            }

            return true;
        }
        /// <summary>
        /// Calls the IAP init routine in target RAM. RunInit, EraseAll, EraseSector and RunUninit
        /// share one calling pattern. They set the argument in r0, put the stack 512 bytes above
        /// the IAP image, set pc to the entry, and set lr to ram_start + 1. They then continue and
        /// wait for the stop. A result of 0 in r0 returns 0; any other r0 value, or any command
        /// failure, returns -1.
        /// </summary>
        private int RunInit()
        {
            Command cmd = null;

            //, r0 = 0x1
            CmdPara para_init = new CmdPara();
            // First argument passed to the init routine.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_init.Add(ParaType.PT_expression, "$r0 = 0x1"));

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para_init.Clear();
            // The stack grows down from 512 bytes past the end of the IAP image. With iap_end_addr
            // 0x20001800, sp becomes 0x20001a00.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_init.Add(ParaType.PT_expression, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para_init.Clear();
            // Entry offsets from the map are relative to the image, which sits 16 bytes above
            // ram_start. With ram_start 0x20000000 and iap_init 0x40, pc becomes 0x20000050.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_init.Add(ParaType.PT_expression, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_init, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para_init.Clear();
            // The return address is ram_start with the low bit set, which marks Thumb state on
            // Cortex-M. The routine therefore returns into the 16 bytes kept below the image.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_init.Add(ParaType.PT_expression, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            para_init.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunInit]");
                return -1;
            }
            // Blocks with no timeout until stopped_callback signals that the target has halted
            // after the routine.
            syn_cmd_event.WaitOne(-1, true);

            //check result
            para_init.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            // Assumes that the info-registers reply is parsed into MIInfoReg. The routine's status
            // is read from r0.
            MIInfoReg miReg = (MIInfoReg)cmd.my_mi_info;
            uint r0 = miReg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Calls the IAP whole-chip erase entry with r0 = 1, using the same register setup and r0
        /// == 0 success check as RunInit.
        /// </summary>
        private int EraseAll()
        {
            Command cmd = null;

            //, r0 = 0x1
            CmdPara para_erase = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$r0 = 0x1"));

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_erase, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunErase]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            //check result
            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunErase]");
                return -1;
            }
            MIInfoReg miReg = (MIInfoReg)cmd.my_mi_info;
            uint r0 = miReg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Calls the IAP sector-erase entry with the sector's flash address in r0.
        /// DownloadHexThread calls it once for each sector when erase_type is nonzero.
        /// </summary>
        private int EraseSector(uint address)
        {
            Command cmd = null;

            CmdPara para_erase = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$r0 = 0x" + Convert.ToString(address, 16)));

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para_erase.Clear();
            uint pc = iap_info.ram_start + 16 + iap_info.iap_erase_sector;
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$pc = 0x" + Convert.ToString(pc, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_erase.Add(ParaType.PT_expression, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[EraseSector]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            //check result
            para_erase.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[EraseSector]");
                return -1;
            }
            MIInfoReg miReg = (MIInfoReg)cmd.my_mi_info;
            uint r0 = miReg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Calls the IAP uninit entry with r0 = 1, after programming and before the final reset.
        /// </summary>
        private int RunUninit()
        {
            Command cmd = null;

            //, r0 = 0x1
            CmdPara para_uninit = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_uninit.Add(ParaType.PT_expression, "$r0 =0x1"));

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para_uninit.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_uninit.Add(ParaType.PT_expression, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para_uninit.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_uninit.Add(ParaType.PT_expression, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_uninit, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para_uninit.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para_uninit.Add(ParaType.PT_expression, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para_uninit.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            //check result
            para_uninit.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunUninit]");
                return -1;
            }
            MIInfoReg miReg = (MIInfoReg)cmd.my_mi_info;
            uint r0 = miReg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Loads the user hex sized to the ROM size from metadata and prepares its frame buffer for
        /// RunDownload. It returns -1 if loading fails.
        /// </summary>
        private int LoadHexFile()
        {
            user_hex = new HexFile();
            if (!user_hex.load_hex(hex_filename, mem_info.rom_size, 0xff, 0x00, mem_info.rom_size, 1024))
            {
                return -1;
            }
            user_hex.fill_jlink_buf();

            return 0;
        }
        /// <summary>
        /// Programs the user image one frame at a time through DownloadFrame and stops at the first
        /// frame that fails. After each frame it passes the frame's percentage to the progress
        /// dialog.
        /// </summary>
        private int RunDownload()
        {
            bool more = true;

            while (more)
            {
                uint sector_addr = 0;
                byte percent = 0;
                byte[] buf = user_hex.get_jlink_frame_data(ref sector_addr, ref percent, ref more, true);
                if (buf != null)
                {
                    if (DownloadFrame(buf, sector_addr) != 0)
                    {
                        return -1;
                    }

                    //update progress
                    progress_frm.UpdateState("正在下载用户程序", percent);
                }
            }

            return 0;
        }
        /// <summary>
        /// Sends "monitor reset" to pyOCD so the target restarts after programming.
        /// </summary>
        private int RunReset()
        {
            Command cmd = null;

            CmdPara para_reset = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_monitor, para_reset.Add(ParaType.PT_MonitorCmd, "reset"));

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Programs one frame through the IAP program-page routine. It copies the data to RAM at
        /// iap_end_addr and sets r0 to the flash address, r1 to the byte count and r2 to the RAM
        /// buffer. It places the stack above the data and runs the routine. It returns 0 only when
        /// the routine leaves 0 in r0.
        /// </summary>
        private int DownloadFrame(byte[] buf, uint start_addr)
        {
            // An empty or null frame counts as success and sends nothing to the target.
            if ((buf == null) || (buf.Length == 0))
            {
                return 0;
            }

            Command cmd = null;
            CmdPara para = new CmdPara();
            string str = "";

            foreach (byte b in buf)
            {
                str += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
            }
            if (str == "")
            {
                return 0;
            }

            //write data to ram
            para.Clear();
            // The data buffer starts right after the IAP image, at the same address that the other
            // routines use as the bottom of their stack area.
            para.Add(ParaType.PT_address, "0x" + Convert.ToString(iap_info.iap_end_addr, 16));
            para.Add(ParaType.PT_content, str);
            if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, para)) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(ParaType.PT_expression, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(ParaType.PT_expression, "$r0 = 0x" + Convert.ToString(start_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // The length is sent in hex, so 1024 bytes becomes "$r1 = 0x400".
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(ParaType.PT_expression, "$r1 = 0x" + Convert.ToString(buf.Length, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(ParaType.PT_expression, "$r2 = 0x" + Convert.ToString(iap_info.iap_end_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            // The stack is moved past the data so it cannot overwrite it. With iap_end_addr
            // 0x20001800 and 1024 bytes, the data spans 0x20001800 to 0x20001bff and sp is
            // 0x20001e00.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(ParaType.PT_expression, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + buf.Length + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, para.Add(ParaType.PT_expression, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_program_page, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);

            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            //check result
            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }
            MIInfoReg miReg = (MIInfoReg)cmd.my_mi_info;
            uint r0 = miReg.GetR0Value();
            if (r0 != 0)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Runs on its own thread and performs the programming steps in order: load hex, load IAP,
        /// init, erase, program, uninit, reset. Each success reports a stage with 100% and moves
        /// programming_state on. Any failure sets the last error, reports "error" and ends the
        /// thread, so later steps are skipped.
        /// </summary>
        private void DownloadHexThread()
        {
            progress_frm.UpdateState("初始化", 0);

            while (true)
            {
                switch (programming_state)
                {
                    case 0: //load hex file
                        if (LoadHexFile() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("加载Hex文件完成", 100);
                        programming_state = 1;
                        break;

                    case 1: //load iap
                        if (download_iap() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载IAP失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("下载IAP完成", 100);
                        programming_state = 2;
                        break;

                    case 2: //init state
                        if (RunInit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("进入编程状态完成", 100);
                        programming_state = 3;
                        break;

                    case 3: //erase all
                        // Erase mode 0 wipes the whole chip. Any other value erases only the
                        // sectors that the user image touches.
                        if (erase_type == 0)
                        {
                            if (EraseAll() != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                progress_frm.UpdateState("error", 0);
                                return;
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            programming_state = 4;
                        }
                        else
                        {
                            // Builds the list from the IAP sector table and the loaded user hex.
                            // Item1 of each tuple is passed as the sector address.
                            List<Tuple<uint, uint>> sector_addr_list = user_hex.get_jlink_data_sectors(iap_info.sectors);
                            foreach (Tuple<uint, uint> it in sector_addr_list)
                            {
                                if (EraseSector(it.Item1) != 0)
                                {
                                    ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                    progress_frm.UpdateState("error", 0);
                                    return;
                                }
                            }
                            progress_frm.UpdateState("芯片擦除完成", 100);
                            programming_state = 4;
                        }
                        break;

                    case 4: //program flash
                        if (RunDownload() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("下载程序完成", 100);
                        programming_state = 5;
                        break;

                    case 5: //uninit
                        if (RunUninit() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("退出编程状态完成", 100);
                        programming_state = 6;
                        break;

                    case 6: //reset
                        if (RunReset() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败");
                            progress_frm.UpdateState("error", 0);
                            return;
                        }
                        progress_frm.UpdateState("芯片复位完成", 100);
                        programming_state = 7;
                        break;

                    // "done" is the final state the dialog receives after the reset step succeeds.
                    case 7: //progress done
                        progress_frm.UpdateState("done", 100);
                        return;

                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Shows a modal progress dialog while DownloadHexThread runs. ShowDialog blocks the caller
        /// until the dialog closes, and only a DialogResult of OK counts as success. Any other
        /// result sets an init error and returns false.
        /// </summary>
        private bool DownloadHex()
        {
            progress_frm = new ProgressBar("DAPLink GDB Server 初始化", false);
            (progress_frm as ProgressBar).SetCallback(progress_callback);

            programming_state = 0;
            Thread downTh = new Thread(new ThreadStart(DownloadHexThread));
            downTh.Start();
            if (progress_frm.ShowDialog() == DialogResult.OK)
            {
                return true;
            }
            else
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
                return false;
            }
        }

        /// <summary>
        /// Starts "pyocd gdbserver" under sudo on port 3333 and feeds the sudo password through
        /// redirected stdin. After 100 ms it requires that a process named "pyocd" exists and that
        /// the sudo process is still running. Otherwise it returns -1.
        /// </summary>
        private int StartGDBServer()
        {
            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = "/usr/bin/sudo";
            // --persist keeps pyOCD listening after a GDB client disconnects. DebugInitialize
            // relies on this: it disconnects and hands the same port out through GetTcpPort.
            gdbserver_handle.StartInfo.Arguments = "-S pyocd gdbserver --persist --target cortex_m --step-into-interrupts --reset-break --port 3333";
            port = "3333";
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.UseShellExecute = false;
            gdbserver_handle.StartInfo.RedirectStandardInput = true;
            try
            {
                gdbserver_handle.Start();
                gdbserver_handle.StandardInput.WriteLine(sudo_password);
                gdbserver_handle.StandardInput.Flush();
            }
            catch (System.Exception ex)
            {
                Logger.Log("pyOCD启动失败[StartGDBServer]" + ex.Message);
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return -1;
            }
            // A short pause so a pyOCD process that fails at once, for example with no probe
            // attached, has exited before the check.
            Thread.Sleep(100);
            if (Process.GetProcessesByName("pyocd").Length == 0 || gdbserver_handle.HasExited == true)
            {
                Logger.Log("Process.GetProcessesByName.Length:" + Process.GetProcessesByName("pyocd").Length.ToString());
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "DapServer关闭，请检查目标板连接[StartGDBServer]");
                return -1;
            }
            return 0;
        }

        public bool IsAlive()
        {
            return true;
        }
        public void SetDeviceName(string name)
        {
            dev_name = name;
        }
        /// <summary>
        /// Lists probes by running "pyocd list" under sudo and reading its stdout to the end. It
        /// returns an empty array if the process cannot start, if reading fails, or if the exact
        /// no-probes message is seen.
        /// </summary>
        public string[] GetDeviceList()
        {
            // A handle of its own, so a running gdbserver's handle is kept for Terminate.
            Process list_process = new Process();
            ProcessStartInfo start_info = new ProcessStartInfo();
            try
            {
                start_info.FileName = "/usr/bin/sudo";
                start_info.Arguments = "-S pyocd list";

                start_info.UseShellExecute = false;
                start_info.RedirectStandardInput = true;
                start_info.RedirectStandardOutput = true;
                start_info.RedirectStandardError = true;
                list_process.StartInfo = start_info;
                list_process.Start();
                list_process.StandardInput.WriteLine(sudo_password);
                list_process.StandardInput.Flush();
            }
            catch (System.Exception ex)
            {
                Logger.Log("pyOCD启动失败[StartGDBServer]" + ex.Message);
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return new string[] { };
            }

            try
            {
                StreamReader standardoutput = list_process.StandardOutput;

                List<String> devlist = new List<string>();
                while (!standardoutput.EndOfStream)
                {
                    string line = standardoutput.ReadLine();
                    if (line != null)
                    {
                        // Only an exact match of the whole line counts as no probes.
                        if (line is "No available debug probes are connected")
                        {
                            return new string[] { };

                        }
                        // Splits on runs of spaces and keeps only lines with more than two fields.
                        // For example, "0  DAPLink CMSIS-DAP  0240ABC" yields "DAPLink0".
                        string[] fields = line.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                        if (fields.Length>2)
                        devlist.Add("DAPLink" + fields[0].Trim());
                    }
                }
                return devlist.ToArray();
            }
            catch (System.Exception ex)
            {
                Logger.Log("pyOCD启动失败[StartGDBServer]" + ex.Message);
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "pyOCD启动失败[StartGDBServer]");
                return new string[] { };
            }
        }
        public string GetTcpPort()
        {
            return port;
        }

        public void StopReadThread()
        {
        }
        /// <summary>
        /// Releases every timer-resolution request made by DebugInitialize, then kills the
        /// gdbserver process and waits for it to exit. Exceptions from the kill are ignored, and
        /// the handle is cleared in every case.
        /// </summary>
        public void Terminate()
        {
            while (time_count > 0)
            {
                timeEndPeriod(1);
                time_count--;
            }

            try
            {
                if (gdbserver_handle != null)
                {
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
            }
            catch
            {
            }

            gdbserver_handle = null;
        }

        /// <summary>
        /// Re-runs DebugInitialize with SkipDownloadHex forced to 2, which restarts pyOCD and
        /// resets the target without programming. The value held in erase_type_bak is written back
        /// on both the success and the failure path.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            object erase_type_bak = null;

            erase_type_bak = metadata.GetMetadata("SkipDownloadHex", ref erase_type_bak);
            metadata.SetMetadata("SkipDownloadHex", 2);
            if (!DebugInitialize(metadata))
            {
                metadata.SetMetadata("SkipDownloadHex", erase_type_bak);
                return false;
            }
            metadata.SetMetadata("SkipDownloadHex", erase_type_bak);

            return true;
        }
        public bool DeviceInitialize(IESDebugger.Metadata metadata)
        {
            return true;
        }
        /// <summary>
        /// Full bring-up. It stores the settings and starts pyOCD, then connects a DeviceController
        /// to port 3333 and resets the target. It programs the hex unless erase_type is 2, then
        /// disconnects and closes the controller. Every failure after the controller is created
        /// terminates it and returns false.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            if (!StoreMetadata(metadata))
            {
                return false;
            }

            if (StartGDBServer() != 0)
            {
                return false;
            }

            my_gdb = new DeviceController();
            // Registers stopped_callback, which the IAP routines depend on to finish their wait.
            if (my_gdb.JLinkInitialize(stopped_callback, metadata) != 0)
            {
                return false;
            }

            Command cmd = null;
            CmdPara para = new CmdPara();
            // The port is fixed here and must match the --port that StartGDBServer passes to
            // pyOCD.
            cmd = CmdGen.Create(CmdKind.CK_target_remote, para.Add(ParaType.PT_tcp_port, "3333"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Initialize]");
                my_gdb.Terminate();
                return false;
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_monitor, para.Add(ParaType.PT_MonitorCmd, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                my_gdb.Terminate();
                return false;
            }

            // Mode 2 is the skip-programming value that Reset uses.
            if (erase_type != 2)
            {
                if (!DownloadHex())
                {
                    my_gdb.Terminate();
                    return false;
                }
            }

            para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_other, para.Add(ParaType.PT_OtherCmd, "disconnect"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_other[disconnect]");
                my_gdb.Terminate();
                return false;
            }

            // The GDB controller used for programming is closed, but pyOCD stays up for a later
            // client.
            my_gdb.Terminate();
            // Raises timer resolution to 1 ms once per successful initialization. Terminate
            // balances it using time_count.
            timeBeginPeriod(1);
            time_count++;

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

        /// <summary>
        /// Identifies this server to callers as a DAPLink emulator.
        /// </summary>
        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_DAPLink;
        }
        /// <summary>
        /// Does not forward the command; the reply is fixed as "OK".
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }
    }
}

/*
 * Flashes a user hex image onto a target through a J-Link GDB server. It finds and launches the
 * server on a free TCP port, connects a GDB controller to it, then runs a staged programming
 * sequence on a worker thread while a modal progress dialog blocks the caller. A helper image is
 * written into target RAM 16 bytes above ram_start, and its entry points are called by setting r0,
 * sp, pc and lr over GDB and continuing; the halt signals syn_cmd_event, and r0 is read back as
 * the status. StoreMetadata must fill the file names, ROM size, erase mode and IAP data before
 * DebugInitialize starts anything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;

using draleLia.iDebugger32.MICmd;
using draleLia.iDebugger32.MI;
using System.Windows.Forms;
using IESDebugger;

namespace draleLia.iDebugger32
{
    class JLinkServerManager : IServer
    {
        string dev_name = "";
        /// <summary>
        /// GDB controller created in DebugInitialize; every SynSend in this class goes through it,
        /// and it is terminated before DebugInitialize returns.
        /// </summary>
        DeviceController my_gdb = null;
        string hex_filename = "";
        /// <summary>
        /// Auto-reset event that stopped_callback sets when the target halts; each helper call
        /// waits on it after exec-continue, and auto-reset means one Set releases exactly one wait.
        /// </summary>
        AutoResetEvent syn_cmd_event = new AutoResetEvent(false);
        /// <summary>
        /// Holds the helper file name from metadata, its RAM addresses and entry offsets from the
        /// matching .map file, and its sector list from the loaded helper image.
        /// </summary>
        IAPInfo iap_info = new IAPInfo();
        HexFile user_hex = null;
        /// <summary>
        /// Only rom_size is used here; it bounds the user hex load in LoadHexFile.
        /// </summary>
        ChipMemoryInfo mem_info = new ChipMemoryInfo();
        /// <summary>
        /// Created in DownloadHex and updated from the worker thread at each programming step.
        /// </summary>
        IProgressBar progress_frm = null;
        /// <summary>
        /// Only DownloadHexThread advances this; a failing step returns without advancing, so the
        /// value stays at the step that failed.
        /// </summary>
        int programming_state = 0; //0-init 1-download_iap  2-enter_prog  3-erase  4-download  5-exit_prog 6-reset 7-finish
        string jlink_path = "";
        /// <summary>
        /// Filled by SocketAgent.TestTcpPort; the same port is passed to the server's command line
        /// and to GDB's target remote.
        /// </summary>
        string port = "";
        /// <summary>
        /// The launched GDB server process; it outlives DebugInitialize and is killed only by
        /// Terminate.
        /// </summary>
        Process gdbserver_handle = null;
        /// <summary>
        /// Taken from the SkipDownloadHex metadata: 0 erases the whole chip, any other value erases
        /// only the sectors the image touches, and 2 also makes DebugInitialize skip the download
        /// entirely.
        /// </summary>
        int erase_type = 0;
        OnProgressCallback progress_callback = null;
        /// <summary>
        /// Resolves the GDB server executable into jlink_path. On Linux it uses a path relative to
        /// the running assembly's directory and always succeeds. Elsewhere it reads InstallPath
        /// from the current user's J-Link registry key, adds a trailing backslash if needed, then
        /// appends the executable name. If the value is absent, jlink_path is cleared and false is
        /// returned.
        /// </summary>
        bool get_Jlink_path()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                jlink_path = Path.Combine(
                       Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../JLink/JLinkGDBServerCLExe");
                return true;
            }
            object val = Registry.GetValue("HKEY_CURRENT_USER\\Software\\SEGGER\\J-Link", "InstallPath", null);
            if (val != null)
            {
                jlink_path = (string)val;
                if (!jlink_path.EndsWith("\\"))
                {
                    jlink_path += "\\";
                }

                jlink_path += "JLinkGDBServerCL.exe";
                return true;
            }
            jlink_path = "";
            return false;
        }

        /// <summary>
        /// Writes the RAM-resident helper into the target. It checks that the helper file exists,
        /// loads its addresses from the map, loads the hex with a fixed 0x10000 bound, and builds
        /// the frame buffers and sector list. It then writes every frame into RAM and afterwards
        /// the extra parts from GetGDBCmd. Returns 0 on success, or -1 with the last error set.
        /// </summary>
        int download_iap()
        {
            if (iap_info.filename == "" || !File.Exists(iap_info.filename))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "IAP program is invalid");
                return -1;
            }

            if (!iap_info.LoadFromMap())
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program address failed");
                return -1;
            }

            HexFile iap_hex = new HexFile();
            // Same argument pattern as LoadHexFile, but bounded by a fixed 0x10000 instead of the
            // chip's ROM size.
            if (!iap_hex.load_hex(iap_info.filename, 0x10000, 0xff, 0, 0x10000, 1024))
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "Load IAP program failed");
                return -1;
            }
            // Must run before get_jlink_frame_data, which reads the buffers prepared here.
            iap_hex.fill_jlink_buf();

            // The sectors collected here are what the per-sector erase path later passes to
            // get_jlink_data_sectors.
            iap_info.LoadSectors(iap_hex);

            bool next_flag = true;
            // get_jlink_frame_data clears next_flag on the last frame; a null buffer is skipped
            // but does not end the loop.
            while (next_flag)
            {
                UInt32 frame_addr = 0;
                byte frame_progress = 0;
                byte[] buf = iap_hex.get_jlink_frame_data(ref frame_addr, ref frame_progress, ref next_flag);
                if (buf != null)
                {
                    Command cmd = null;
                    CmdPara cmd_para = new CmdPara();
                    string data = "";
                    foreach (byte b in buf)
                    {
                        // Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give
                        // "0aff".
                        data += Convert.ToString(b, 16).PadLeft(2, '0');
                    }
                    // Frames are placed 16 bytes above ram_start, the same +16 base used for every
                    // entry point; for example, ram_start 0x20000000 and frame_addr 0x400 give
                    // address 0x20000410.
                    cmd_para.Add(ParaType.PT_address, "0x" + Convert.ToString(iap_info.ram_start + 16 + frame_addr, 16))
                                .Add(ParaType.PT_mem_contents, data);
                    cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);
                    if (my_gdb.SynSend(cmd) != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                        return -1;
                    }
                }
            }


            // Given the load base and ram_start, GetGDBCmd returns additional parts that are
            // written after the frames at the address each part carries.
            HexFile.Part[] iaps = iap_hex.GetGDBCmd(iap_info.ram_start + 16, iap_info.ram_start);
            foreach (HexFile.Part iap in iaps)
            {
                Command cmd = null;
                CmdPara cmd_para = new CmdPara();
                string data = "";
                foreach (byte b in iap.buf)
                {
                    data += Convert.ToString(b, 16).PadLeft(2, '0');
                }
                cmd_para.Add(ParaType.PT_address, "0x" + Convert.ToString(iap.address, 16))
                            .Add(ParaType.PT_mem_contents, data);
                cmd = CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para);
                if (my_gdb.SynSend(cmd) != 0)
                {
                    ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[download_iap]");
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Passed to JLinkInitialize as the halt notification; its parameters are ignored, and it
        /// only releases whichever helper call is waiting.
        /// </summary>
        private void stopped_callback(int iMsgID, int[] iParam)
        {
            syn_cmd_event.Set();
        }

        private void memory_callback()
        {

        }

        /// <summary>
        /// Copies launch settings from metadata into fields and returns false if a required one is
        /// missing. HexFile, RomSize and IAP are required, and the IAP file and the .map file
        /// beside it must both exist. SkipDownloadHex is always read into erase_type.
        /// ProgressCallback is optional and kept only if it is an OnProgressCallback.
        /// </summary>
        bool StoreMetadata(Metadata metadata)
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
                // A boxed int must be unboxed as int before it is converted; unboxing it directly
                // as UInt32 would throw InvalidCastException.
                mem_info.rom_size = (UInt32)(int)val;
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
                // Path.ChangeExtension swaps only the extension, so "iap.hex" is checked together
                // with "iap.map" in the same folder.
                if (!File.Exists(iap_info.filename) || !File.Exists(Path.ChangeExtension(iap_info.filename, ".map")))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            metadata.GetMetadata("ProgressCallback", ref val);
            if (val != null)
            {
                progress_callback = val as OnProgressCallback;
            }
            return true;
        }

        /// <summary>
        /// Calls the helper's init entry and returns 0 only if it leaves r0 at 0. Like the other
        /// helper calls, it sets r0 (argument 1), sp, pc and lr, continues, waits for the halt and
        /// then reads the registers. On a nonzero r0 it returns -1 without setting an error; the
        /// caller sets its own.
        /// </summary>
        int RunInit()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            cmd_para.Clear();
            // The stack starts 512 bytes above the helper's end; iap_end_addr 0x20001000 gives sp
            // 0x20001200.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            cmd_para.Clear();
            // The entry offset is relative to the +16 load base used in download_iap.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_init, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            cmd_para.Clear();
            // The return address is ram_start with bit 0 set, the Thumb bit on Cortex-M, so
            // returning from the helper lands inside the 16 bytes below the loaded image.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunInit]");
                return -1;
            }

            cmd_para.Clear();
            // All registers must be set before this continue, because the helper starts running as
            // soon as the target resumes.
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunInit]");
                return -1;
            }
            // Waits with no timeout until stopped_callback fires; if the target never halts, this
            // thread blocks indefinitely.
            syn_cmd_event.WaitOne(-1, true);

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }

            // The info-reg reply is parsed into an MIInfoReg attached to the command, and r0 holds
            // the helper's return code.
            MIInfoReg miInfoRegister = (MIInfoReg)cmd.my_mi_info;
            UInt32 ret = miInfoRegister.GetR0Value();
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Identical register setup to RunInit, but pc is set to the helper's full-erase entry; r0
        /// = 0 on return means success.
        /// </summary>
        int EraseAll()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r0 = 0x1"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_erase, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunErase]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunErase]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunErase]");
                return -1;
            }

            MIInfoReg miInfoRegister = (MIInfoReg)cmd.my_mi_info;
            UInt32 ret = miInfoRegister.GetR0Value();
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Erases the one sector that contains the given address by passing it in r0 to the
        /// sector-erase entry; for example, 0x400 is sent as "$r0 = 0x400". Success means r0 = 0 on
        /// return.
        /// </summary>
        int EraseSector(UInt32 address)
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r0 = 0x" + Convert.ToString(address, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            cmd_para.Clear();
            UInt32 pc = iap_info.ram_start + 16 + iap_info.iap_erase_sector;
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$pc = 0x" + Convert.ToString(pc, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[EraseSector]");
                return -1;
            }


            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[EraseSector]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[EraseSector]");
                return -1;
            }

            MIInfoReg miInfoRegister = (MIInfoReg)cmd.my_mi_info;
            UInt32 ret = miInfoRegister.GetR0Value();
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Calls the helper's uninit entry with r0 = 1, using the same stack and return setup as
        /// RunInit.
        /// </summary>
        int RunUninit()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r0 =0x1"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }


            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_uninit, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunUninit]");
                return -1;
            }

            MIInfoReg miInfoRegister = (MIInfoReg)cmd.my_mi_info;
            UInt32 ret = miInfoRegister.GetR0Value();
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Loads the user image bounded by rom_size and prepares its frame buffers. It returns -1
        /// on load failure and leaves the error message to DownloadHexThread.
        /// </summary>
        int LoadHexFile()
        {
            user_hex = new HexFile();
            if (!user_hex.load_hex(hex_filename, mem_info.rom_size, 0xff, 0, mem_info.rom_size, 1024))
            {
                return -1;
            }
            user_hex.fill_jlink_buf();
            return 0;
        }

        /// <summary>
        /// Programs the image frame by frame through DownloadFrame, updating the dialog with the
        /// progress value get_jlink_frame_data reports. It stops at the first failing frame.
        /// </summary>
        int RunDownload()
        {
            bool next_flag = true;
            while (next_flag)
            {
                UInt32 frame_address = 0;
                byte progress = 0;
                byte[] buf = user_hex.get_jlink_frame_data(ref frame_address, ref progress, ref next_flag);
                if (buf != null)
                {
                    if (DownloadFrame(buf, frame_address) != 0)
                    {
                        return -1;
                    }
                    progress_frm.UpdateState("正在下载用户程序", progress);
                }
            }

            return 0;
        }

        /// <summary>
        /// Sends "monitor reset", which GDB forwards to the J-Link server to reset the target.
        /// </summary>
        int RunReset()
        {
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_para.Add(ParaType.PT_monitor_cmd, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                return -1;
            }
            return 0;
        }


        /// <summary>
        /// Programs one frame. It stages the bytes in RAM at iap_end_addr, just past the helper,
        /// then calls the program-page entry with r0 as the flash destination, r1 as the length and
        /// r2 as the staged buffer. Empty or null input returns 0 without touching the target.
        /// </summary>
        int DownloadFrame(byte[] buf, UInt32 start_addr)
        {
            if (buf == null || buf.Length == 0)
            {
                return 0;
            }
            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            string data = "";
            foreach (byte b in buf)
            {
                // Unlike download_iap, the hex digits here are uppercase.
                data += Convert.ToString(b, 16).PadLeft(2, '0').ToUpper();
            }

            if (data == "")
            {
                return 0;
            }

            cmd_para.Clear();
            // The staging buffer is written before the registers are set, so the data is in place
            // before the helper can run.
            cmd_para.Add(ParaType.PT_address, "0x" + Convert.ToString(iap_info.iap_end_addr, 16))
                        .Add(ParaType.PT_mem_contents, data);
            if (my_gdb.SynSend(CmdGen.Create(CmdKind.CK_data_write_memory_bytes, cmd_para)) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_data_write_memory_bytes[WriteMemory]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$lr = 0x" + Convert.ToString(iap_info.ram_start + 1, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r0 = 0x" + Convert.ToString(start_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r1 = 0x" + Convert.ToString(buf.Length, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$r2 = 0x" + Convert.ToString(iap_info.iap_end_addr, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            // The stack is placed above the staged data: a 1024-byte frame with iap_end_addr
            // 0x20001000 gives 0x20001000 + 0x400 + 0x200 = 0x20001600.
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$sp = 0x" + Convert.ToString(iap_info.iap_end_addr + buf.Length + 512, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_set_reg, cmd_para.Add(ParaType.PT_reg_kind, "$pc = 0x" + Convert.ToString(iap_info.ram_start + 16 + iap_info.iap_program_page, 16)));
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_set_reg[RunUninit]");
                return -1;
            }

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_exec_continue, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_exec_continue[RunUninit]");
                return -1;
            }
            syn_cmd_event.WaitOne(-1, true);

            cmd_para.Clear();
            cmd = CmdGen.Create(CmdKind.CK_info_reg, null);
            if (my_gdb.SynSend(cmd) != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_info_reg[RunInit]");
                return -1;
            }

            MIInfoReg miInfoRegister = (MIInfoReg)cmd.my_mi_info;
            UInt32 ret = miInfoRegister.GetR0Value();
            if (ret != 0)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Worker-thread state machine. Each loop pass runs one step for the current
        /// programming_state and advances it: load hex, write helper, init, erase, download,
        /// uninit, reset, done. Any failure sets the last error, reports "error" with 0 progress
        /// and ends the thread.
        /// </summary>
        void DownloadHexThread()
        {
            progress_frm.UpdateState("初始化", 0);
            while (true)
            {
                if (programming_state == 0)
                {
                    if (LoadHexFile() != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 加载Hex文件失败");
                        progress_frm.UpdateState("error", 0);
                        return;
                    }
                    progress_frm.UpdateState("加载Hex文件完成", 100);
                    programming_state = 1;
                }
                else if (programming_state == 1)
                {
                    if (download_iap() != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载IAP失败");
                        progress_frm.UpdateState("error", 0);
                        return;
                    }
                    progress_frm.UpdateState("下载IAP完成", 100);
                    programming_state = 2;
                }
                else if (programming_state == 2)
                {
                    if (RunInit() != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 进入编程状态失败");
                        progress_frm.UpdateState("error", 0);
                        return;
                    }
                    progress_frm.UpdateState("进入编程状态完成", 100);
                    programming_state = 3;
                }
                else if (programming_state == 3)
                {
                    if (erase_type == 0)
                    {
                        if (EraseAll() != 0)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                            progress_frm.UpdateState("error", 0);
                            return ;
                        }
                        progress_frm.UpdateState("芯片擦除完成", 100);
                        programming_state = 4;
                    }
                    else
                    {
                        // Only the start address (Item1) of each sector is used to erase. If the
                        // list is empty, nothing is erased and the sequence still moves on to the
                        // download.
                        List<Tuple<UInt32, UInt32>> sectors = user_hex.get_jlink_data_sectors(iap_info.sectors);
                        foreach (Tuple<UInt32, UInt32> sector in sectors)
                        {
                            if (EraseSector(sector.Item1) != 0)
                            {
                                ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片擦除失败");
                                progress_frm.UpdateState("error", 0);
                                return ;
                            }
                        }
                        progress_frm.UpdateState("芯片擦除完成", 100);
                        programming_state = 4;
                    }
                }
                else if (programming_state == 4)
                {
                    if (RunDownload() != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 下载程序失败");
                        progress_frm.UpdateState("error", 0);
                        return;
                    }
                    progress_frm.UpdateState("下载程序完成", 100);
                    programming_state = 5;
                }
                else if (programming_state == 5)
                {
                    if (RunUninit() != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 退出编程状态失败");
                        progress_frm.UpdateState("error", 0);
                        return;
                    }
                    progress_frm.UpdateState("退出编程状态完成", 100);
                    programming_state = 6;
                }
                else if (programming_state == 6)
                {
                    if (RunReset() != 0)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_QueryStatusFailed, "error: 芯片复位失败");
                        progress_frm.UpdateState("error", 0);
                        return;
                    }
                    progress_frm.UpdateState("芯片复位完成", 100);
                    programming_state = 7;
                }
                else if (programming_state == 7)
                {
                    // The final state reports "done" and ends the thread; the loop never runs past
                    // it.
                    progress_frm.UpdateState("done", 100);

                    return;
                }

            }
        }

        /// <summary>
        /// Resets the state machine, starts the worker thread, and blocks the caller in ShowDialog
        /// until the dialog closes. Only a DialogResult.OK counts as success; any other result sets
        /// an init error. The worker thread is not joined.
        /// </summary>
        bool DownloadHex()
        {
            // The dialog is created before the thread starts so that progress_frm is never null
            // when the worker reports its first state.
            progress_frm = new ProgressBar("JLink GDB Server 初始化", false);
            ((ProgressBar)progress_frm).SetCallback(progress_callback);
            programming_state = 0;
            Thread th = new Thread(new ThreadStart(DownloadHexThread));
            th.Start();
            if (progress_frm.ShowDialog() == DialogResult.OK)
            {
                return true;
            }
            ErrorInfo.SetLastError(ErrorType.S_InitFail, "初始化出错");
            return false;
        }

        /// <summary>
        /// Launches the GDB server on a free port with its window hidden and its working directory
        /// set to its own folder. A missing executable is only logged, so Process.Start is still
        /// attempted, and any exception from it becomes an init error.
        /// </summary>
        int StartJLinkServer()
        {
            if (!File.Exists(jlink_path))
                Logger.Log("jlink server不存在:" + jlink_path);
            if (!SocketAgent.TestTcpPort(out port))
            {
                return -1;
            }

            gdbserver_handle = new Process();
            gdbserver_handle.StartInfo.FileName = jlink_path;
            // Targets a Cortex-M0 over SWD with automatic speed, and passes the port chosen by
            // TestTcpPort.
            gdbserver_handle.StartInfo.Arguments = "-device Cortex-M0 -if swd -speed auto -silent -ir -port "+port;
            gdbserver_handle.StartInfo.WorkingDirectory = Path.GetDirectoryName(jlink_path);
            gdbserver_handle.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            gdbserver_handle.StartInfo.CreateNoWindow = true;
            Logger.Log("jlink server参数："+ gdbserver_handle.StartInfo.Arguments);
            try
            {
                gdbserver_handle.Start();
            }
            catch (Exception)
            {
                ErrorInfo.SetLastError(ErrorType.S_InitFail, "JLink Server启动失败[StartJLinkServer]");
                return -1;
            }
            // Gives the server process 100 ms after starting before GDB tries to connect.
            Thread.Sleep(100);
            return 0;
        }

        #region *****************implement of IServer
        /// <summary>
        /// Always reports true; the server process is not checked.
        /// </summary>
        public bool IsAlive()
        {
            return true;
        }

        public void SetDeviceName(string name)
        {
            dev_name = name;
        }

        /// <summary>
        /// Always offers the single fixed entry "JLink Server".
        /// </summary>
        public string[] GetDeviceList()
        {
            return new string[] { "JLink Server" };
        }

        public string GetTcpPort()
        {

            return port;
        }

        public void StopReadThread()
        {

        }

        /// <summary>
        /// Kills the server process and waits for it to exit. Exceptions, such as from a process
        /// that has already exited, are swallowed. The handle is always cleared, so a second call
        /// only logs.
        /// </summary>
        public void Terminate()
        {
            try
            {
                Logger.Log("kill gdbserver_handle");
                if (gdbserver_handle != null)
                {
                    gdbserver_handle.Kill();
                    gdbserver_handle.WaitForExit();
                }
                Logger.Log("kill gdbserver_handle end");
            }
            catch (Exception)
            {
            }
            gdbserver_handle = null;
        }

        /// <summary>
        /// Both steps return true in this class, so Reset always succeeds.
        /// </summary>
        public bool Reset(Metadata metadata)
        {
            if (!DeviceInitialize(metadata)) return false;
            if (!ResetInitialize(metadata)) return false;
            return true;
        }

        public bool DeviceInitialize(Metadata metadata)
        {
            return true;
        }

        /// <summary>
        /// Runs the whole flashing session. It stores metadata, resolves the server path (only when
        /// it is not already known), starts the server, then connects GDB and sends target remote
        /// followed by monitor reset. Unless erase_type is 2, it then runs the programming
        /// sequence. GDB is terminated on every path after the connect fails or succeeds, while the
        /// server process keeps running until Terminate.
        /// </summary>
        public bool DebugInitialize(Metadata metadata)
        {
            Logger.Log("JLinkServerManager DebugInitialize");
            if (!StoreMetadata(metadata))
            {
                return false;
            }

            Logger.Log("get_Jlink_path");
            if (jlink_path == "" && !get_Jlink_path())
            {
                return false;
            }
            Logger.Log(jlink_path);

            if (StartJLinkServer() != 0)
            {
                return false;
            }

            my_gdb = new DeviceController();
            Logger.Log("启动GDB，准备与JLink Server连接");
            // stopped_callback is registered here, which is what lets the helper calls wake up
            // when the target halts.
            if (my_gdb.JLinkInitialize(stopped_callback, metadata) != 0)
            {
                return false;
            }

            Command cmd = null;
            CmdPara cmd_para = new CmdPara();
            Logger.Log("target remote");
            cmd = CmdGen.Create(CmdKind.CK_target_remote, cmd_para.Add(ParaType.PT_tcp_port, port));
            if (my_gdb.SynSend(cmd) != 0)
            {
                Logger.Log("发送命令失败CK_target_remote[Initialize]");
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_target_remote[Initialize]");
                my_gdb.Terminate();
                return false;
            }

            cmd_para.Clear();
            Logger.Log("reset");
            cmd = CmdGen.Create(CmdKind.CK_monitor, cmd_para.Add(ParaType.PT_monitor_cmd, "reset"));
            if (my_gdb.SynSend(cmd) != 0)
            {
                Logger.Log("发送命令失败CK_monitor_reset[Initialize]");
                ErrorInfo.SetLastError(ErrorType.S_ParseCmdFail, "发送命令失败CK_monitor_reset[Initialize]");
                my_gdb.Terminate();
                return false;
            }
            // erase_type 2 skips both the erase and the download; the target is only connected and
            // reset.
            if (!(erase_type == 2))
            {
                Logger.Log("DownloadHex");
                if (!DownloadHex())
                {
                    my_gdb.Terminate();
                    return false;
                }
            }
            Logger.Log("hex下载完成，终止GDB");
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

        /// <summary>
        /// Identifies this server as the J-Link emulator type.
        /// </summary>
        public EmulatorType GetDeviceType()
        {
            return EmulatorType.EMU_JLink;
        }

        /// <summary>
        /// Always returns "OK" without sending the command anywhere.
        /// </summary>
        public string SendRemoteCommand(string cmd)
        {
            return "OK";
        }
        #endregion
    }
}

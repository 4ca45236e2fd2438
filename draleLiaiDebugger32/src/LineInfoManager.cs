/*
 * Translates between target addresses, source lines and disassembly by sending info-line,
 * data-disassemble and break commands through a DeviceController and reading the parsed replies.
 * Line results are cached per byte address in addr_to_line, and disassembled instructions are
 * cached per address in addr_to_asm, so a repeated query needs no device round trip.
 * GetDisassemblyCode fills the instruction cache 80 bytes at a time and calls GetLineInfo(int) for
 * each instruction, which may query the device again. Breakpoints are tracked by string key, and
 * those below 0x20000000 are counted against MaxHWBPNumber.
 */
using System;
using System.Collections.Generic;

using draleLia.iDebugger32.MICmd;
using draleLia.iDebugger32.MI;

using IESDebugger;


namespace draleLia.iDebugger32
{
    /// <summary>
    /// One source line's address range, start included and end excluded, with its file, line number
    /// and function; a single instance is stored under every address in that range.
    /// </summary>
    class Line
    {
        internal int StartAddress = 0;
        internal int EndAddress = 0;
        internal string FileName = "";
        internal int LineNo = 0;
        internal string FunctionName = "";
    }

    class LineInfoManager
    {
        DeviceController my_device = null;

        /// <summary>
        /// Instruction cache keyed by address; ClearBuffer empties only this cache and leaves
        /// addr_to_line intact.
        /// </summary>
        Dictionary<int, DisassemblyInfo> addr_to_asm = null;
        /// <summary>
        /// Per-address line cache; a null value records an address already found to have no source
        /// line.
        /// </summary>
        Dictionary<int, Line> addr_to_line = null;

        /// <summary>
        /// Insert replies keyed by "file:line", by "*0x&lt;hex&gt;" or by a caller key; the stored
        /// reply supplies the breakpoint number needed to delete it.
        /// </summary>
        Dictionary<string, MIBreakInsertInfo> breakpoint_map = null;
        /// <summary>
        /// Keys of breakpoints placed below 0x20000000; only the keys are used, and every value is
        /// an empty string.
        /// </summary>
        Dictionary<string, string> hw_breakpoint_map = null;

        /// <summary>
        /// Cap on the number of entries in hw_breakpoint_map that SetBreakpoint allows; because it
        /// is public and static, changing it affects every instance.
        /// </summary>
        public static int MaxHWBPNumber = 3;

        internal LineInfoManager(DeviceController  device)
        {
            my_device = device;
            addr_to_line = new Dictionary<int, Line>();
            addr_to_asm = new Dictionary<int, DisassemblyInfo>();

            breakpoint_map = new Dictionary<string, MIBreakInsertInfo>();
            hw_breakpoint_map = new Dictionary<string, string>();
        }

        internal void ClearBuffer()
        {
            addr_to_asm.Clear();
        }

        /// <summary>
        /// Counts only breakpoints below 0x20000000, not every entry in breakpoint_map.
        /// </summary>
        internal int GetBreakpointNum()
        {
            return hw_breakpoint_map.Count;
        }

        /// <summary>
        /// Asks the device for the line's address range and caches every address in it; any send
        /// failure sets S_InvalidLineNum and returns null.
        /// </summary>
        internal Line GetLineInfo(string file, int line)
        {
            MIInfoLine info_line = null;
            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_FILE_NAME, file).Add(ParaType.PT_LINE_NUM, line);
            Command  cmd = CmdGen.Create(CmdKind.CK_info_line, para);

            if (my_device.SynSend(cmd, 10000) != (int)ErrorType.S_OK)
            {
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                return null;
            }

            info_line = (MIInfoLine)cmd.my_mi_info;
            Line ret = info_line.GetLineInfo();
            UpdateBuffer(ret);

            return ret;
        }

        void UpdateBuffer(Line ln)
        {
            if (ln == null)
                return;

            // Example: StartAddress 0x100 and EndAddress 0x104 store the same Line under 0x100,
            // 0x101, 0x102 and 0x103; an EndAddress not above StartAddress stores nothing.
            for (int i = ln.StartAddress; i < ln.EndAddress; ++i)
            {
                addr_to_line[i] = ln;
            }
        }

        internal Line GetLineInfo(int address)
        {
            // A hit can be a cached null, which returns null at once without a device query and
            // without setting the last error.
            if (addr_to_line.ContainsKey(address))
            {
                return addr_to_line[address];
            }

            MIInfoLine info_line = null;
            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_CURRENT_ADDRESS, address);
            Command cmd = CmdGen.Create(CmdKind.CK_info_line, para);

            if (my_device.SynSend(cmd, 10000) != (int)ErrorType.S_OK)
            {
                // On failure the reply is still read, and when it reports no line the address is
                // cached as null so later calls skip the query.
                info_line = (MIInfoLine)cmd.my_mi_info;
                if (info_line.IsNoLine())
                {
                    UpdateBuffer(address);
                }
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                return null;
            }

            info_line = (MIInfoLine)cmd.my_mi_info;
            Line ret = info_line.GetLineInfo();
            UpdateBuffer(ret);

            return ret;
        }

        /// <summary>
        /// Unlike the other overloads, this one does not add its result to addr_to_line.
        /// </summary>
        internal Line GetLineInfo(string function)
        {
            MIInfoLine info_line = null;
            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_FUNCTION_NAME, function);
            Command cmd = CmdGen.Create(CmdKind.CK_info_line, para);

            if (my_device.SynSend(cmd, 10000) != (int)ErrorType.S_OK)
            {
                ErrorInfo.SetLastError(ErrorType.S_InvalidLineNum, "");
                return null;
            }

            info_line = (MIInfoLine)cmd.my_mi_info;
            return info_line.GetLineInfo();
        }

        private void UpdateBuffer(int address)
        {
            addr_to_line[address] = null;
        }

        /// <summary>
        /// Tests the high byte of a little-endian halfword: it returns true for 0xE1 through 0xFF,
        /// that is, the top three bits set but not exactly 0xE0.
        /// </summary>
        internal bool IsPartOfThumb32(byte inst_high8)
        {
            if ((inst_high8 & 0xE0) == 0xE0 && inst_high8 != 0xE0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores one instruction under its own address and ignores null.
        /// </summary>
        private void UpdateBuffer(DisassemblyInfo dasm)
        {
            if (dasm == null)
            {
                return;
            }

            addr_to_asm[dasm.Address] = dasm;
        }

        /// <summary>
        /// Reads 128 bytes from address and measures the run of leading halfwords whose high byte
        /// passes IsPartOfThumb32; a failed read returns address unchanged.
        /// </summary>
        internal uint GetRealStartAddress(uint address)
        {
            Dictionary<uint, byte[]> data_map = new Dictionary<uint, byte[]>();
            if (my_device.ReadMemory(address, 128, ref data_map) != (int)ErrorType.S_OK)
            {
                return address;
            }

            byte[] data = new byte[128];
            Array.Clear(data, 0, 128);

            // Each chunk is copied into one buffer at its offset from address; bytes at offset 128
            // or beyond are skipped, and bytes that were not read stay zero, which fails the test.
            foreach(uint chunk_addr in data_map.Keys)
            {
                byte[] arr = data_map[chunk_addr];

                for (int j = 0; j < arr.Length; ++j)
                {
                    if (chunk_addr + j - address >= 128)
                    {
                        continue;
                    }

                    data[chunk_addr + j - address] = arr[j];
                }
            }

            int count = 0;
            // Odd indices hold each halfword's high byte, and the scan stops at the first halfword
            // that fails.
            for (int i = 1; i < 128; i += 2)
            {
                if (IsPartOfThumb32(data[i]))
                {
                    count++;
                }
                else
                {
                    break;
                }
            }

            if (count == 0)
            {
                return address;
            }

            // Example: a run of 2 returns address and a run of 3 returns address - 2, so an odd
            // run makes disassembly start one halfword earlier.
            if (count % 2 == 0)
            {
                return address;
            }

            return address - 2;
        }

        // return null, error
        internal DisassemblyInfo GetDisassemblyCode(int address)
        {
            if (addr_to_asm.ContainsKey(address))
            {
                return addr_to_asm[address];
            }

            uint start_address = (uint)address;
            start_address = GetRealStartAddress(start_address);

            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_ASM_START_ADDRESS, (int)start_address);
            // Each block covers 80 bytes, so one cache miss also fills the cache for the
            // instructions that follow.
            para.Add(ParaType.PT_ASM_END_ADDRESS, (int)(start_address + 80));
            Command cmd = CmdGen.Create(CmdKind.CK_data_disassemble, para);

            if (my_device.SynSend(cmd, 10000) != (int)ErrorType.S_OK)
            {
                return null;
            }

            MIDataDisassembleInfo info = (MIDataDisassembleInfo)cmd.my_mi_info;
            MIAsm[] inst_array = info.GetMIAsms();

            foreach (MIAsm inst in inst_array)
            {
                DisassemblyInfo dasm_info = new DisassemblyInfo();

                dasm_info.Address = (int)inst.GetAddress();
                dasm_info.AddressOffset = (int)inst.GetOffset();
                dasm_info.Opcode = inst.getOpcode();
                dasm_info.Operands = inst.getArgs();
                dasm_info.OpcodeByte = inst.GetRawCodes().ToArray();
                dasm_info.Symbol = dasm_info.Operands;
                dasm_info.FileName = "";
                dasm_info.LineNo = 0;

                // Each instruction's line comes from GetLineInfo(int), either a cache hit or one
                // more device query, and ByteOffset is its distance from the line's first address.
                Line pline = GetLineInfo(dasm_info.Address);

                if (pline != null)
                {
                    dasm_info.FileName = pline.FileName;
                    dasm_info.LineNo = pline.LineNo;
                    dasm_info.ByteOffset = dasm_info.Address - pline.StartAddress;
                    dasm_info.HasSource = true;
                }

                addr_to_asm[dasm_info.Address] = dasm_info;
            }

            // The returned entry is the one at the adjusted start, which may lie two bytes before
            // the requested address.
            return addr_to_asm[(int)start_address];
        }

        /// <summary>
        /// size counts instructions, not bytes. Each next address is the previous one plus its
        /// opcode length, and any failure discards the partial list and returns null.
        /// </summary>
        internal DisassemblyInfo[] GetDisassemblyStream(int address, int size)
        {
            int i = 0;
            int addr = address;
            List<DisassemblyInfo> dasm_info = new List<DisassemblyInfo>();

            while (i < size)
            {
                DisassemblyInfo ret = GetDisassemblyCode(addr);
                if (ret == null)
                {
                    return null;
                }

                dasm_info.Add(ret);
                addr = ret.Address + ret.OpcodeByte.Length;
                ++i;
            }

            return dasm_info.ToArray();
        }

        /// <summary>
        /// An empty key makes the location string the key, and a key that is already present
        /// returns S_OK without a new insert, so setting the same breakpoint twice sends one
        /// command.
        /// </summary>
        internal int SetBreakpoint(String loc, string key, int address)
        {
            if (key == "")
            {
                key = loc;
            }

            if (breakpoint_map.ContainsKey(key))
            {
                return (int)ErrorType.S_OK;
            }

            // Only addresses below 0x20000000, compared unsigned, are capped; once MaxHWBPNumber
            // such keys exist, S_BreakpointOverflow is set and returned.
            if ((uint)address < 0x20000000 && hw_breakpoint_map.Count >= MaxHWBPNumber)
            {
                ErrorInfo.SetLastError(ErrorType.S_BreakpointOverflow, "");
                return (int)ErrorType.S_BreakpointOverflow;
            }

            CmdPara para = new CmdPara();
            // A location with a colon, such as "main.c:10", is sent inside single quotes.
            if (loc.IndexOf(':') != -1)
            {
                para.Add(ParaType.PT_FUNCLINE, "'" + loc + "'");
            }
            else
            {
                para.Add(ParaType.PT_FUNCLINE, loc);
            }
            Command cmd = CmdGen.Create(CmdKind.CK_break_insert, para);

            // A send failure returns -1 and records nothing in either map.
            if (my_device.SynSend(cmd, 10000) != (int)ErrorType.S_OK)
            {
                return -1;
            }

            breakpoint_map[key] = (MIBreakInsertInfo)cmd.my_mi_info;
            if ((uint)address < 0x20000000)
            {
                hw_breakpoint_map[key] = "";
            }

            return (int)ErrorType.S_OK;
        }

        internal int SetBreakpoint(string file, int line)
        {
            Line ln = GetLineInfo(file, line);
            if (ln != null)
            {
                // The line's start address decides the hardware count, while the key is the
                // trimmed "file:line" string that RemoveBreakpoint(file, line) rebuilds.
                return SetBreakpoint(ln.StartAddress, file.Trim() + ":" + Convert.ToString(line));
            }

            return (int)ErrorType.S_InvalidLineNum;
        }

        internal int SetBreakpoint(int address, string key = "")
        {
            // Example: 4096 gives "*0x1000", because Convert.ToString with base 16 writes
            // lower-case hex with no padding.
            string loc = "*0x" + Convert.ToString(address, 16);
            return SetBreakpoint(loc, key, address);
        }

        /// <summary>
        /// loc must equal the key used when the breakpoint was set, and an unknown key returns
        /// S_OK. Only the first breakpoint number in the stored reply is deleted.
        /// </summary>
        internal int RemoveBreakpoint(string loc)
        {
            if (!breakpoint_map.ContainsKey(loc))
            {
                return (int)ErrorType.S_OK;
            }

            MIBreakInsertInfo info = breakpoint_map[loc];
            MIBreakpoint[] bp_list = info.GetMIBreakpoints();

            if (bp_list.Length < 1)
            {
                return -1;
            }

            int number = bp_list[0].GetNumber();

            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_BKPNO, number);
            Command  cmd = CmdGen.Create(CmdKind.CK_break_delete, para);

            if (my_device.SynSend(cmd, 10000) != (int)ErrorType.S_OK)
            {
                return -1;
            }

            // Both maps change only after the delete succeeds, so a failed delete leaves the
            // breakpoint tracked.
            breakpoint_map.Remove(loc);
            if (hw_breakpoint_map.ContainsKey(loc))
            {
                hw_breakpoint_map.Remove(loc);
            }

            return (int)ErrorType.S_OK;
        }

        internal int RemoveBreakpoint(string file, int line)
        {
            string loc = file.Trim() + ":" + Convert.ToString(line);
            return RemoveBreakpoint(loc);
        }

        internal int RemoveBreakpoint(int address)
        {
            // Matches only a breakpoint stored under its default address key, not one set with a
            // caller-supplied key.
            string loc = "*0x" + Convert.ToString(address, 16);
            return RemoveBreakpoint(loc);
        }
    }
}

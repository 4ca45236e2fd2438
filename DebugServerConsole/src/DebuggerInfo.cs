/*
 * Caches state read from an IDebugProcess for a debug-adapter front end: register and CSR values,
 * stack frames, variable references, and disassembly pages that are served as DAP sources.
 * SetDebugger must run first, since Init creates the caches that the disassembly and lookup
 * methods use, and calling it again throws those caches away. GetDisassembly and GetSourceAndLine
 * fetch instructions on demand through UpdateDisassembly. UpdateDisassembly stores each
 * instruction by address and writes the new ones into a text page keyed by its first address.
 * GetSourceContent, GetAddressByDisassemblySource and GetSourceByPath then answer from those page
 * tables without calling the debugger.
 */
using IESDebugger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace DebugServerConsole
{
    class DebuggerInfo
    {
        private IDebugProcess debugger;
        private CoreType core_type;

        private FrameInfo[] frames;
        /// <summary>
        /// Maps variable reference ids to symbols; Clear empties only this table.
        /// </summary>
        private Dictionary<int, SymbolInfo> var_ref_dict;

        private Dictionary<string, uint> register_dict;
        /// <summary>
        /// Register name to the number passed to ReadRegisters; only the HRCC path of
        /// UpdateRegisters reads it.
        /// </summary>
        private Dictionary<string, int> register_addrs;

        private Dictionary<string, uint> csr_dict;
        private Dictionary<string, int> csr_addrs;

        /// <summary>
        /// Every fetched instruction by address, shared by all pages, so an address is written into
        /// at most one page.
        /// </summary>
        private Dictionary<int, DisassemblyInfo> disassembly_dict;
        /// <summary>
        /// Page by its first instruction address, which is also that page's sourceReference.
        /// </summary>
        private Dictionary<int, DAP.Source> source_dict;
        private Dictionary<DAP.Source, string> source_content;
        /// <summary>
        /// Instruction addresses of each page in fetch order; FindSource scans these.
        /// </summary>
        private Dictionary<DAP.Source, List<int>> source_addrs;
        /// <summary>
        /// For each page, instruction address to its 1-based line in the page text; header lines
        /// have no entry.
        /// </summary>
        private Dictionary<DAP.Source, Dictionary<int, int>> addr_lines;

        /// <summary>
        /// Source file lines, read once per path, so later edits to a file are not seen.
        /// </summary>
        private Dictionary<string, string[]> file_contents;

        public FrameInfo[] FrameList { get => frames; set => frames = value; }
        public Dictionary<int, SymbolInfo> VarRefDict { get => var_ref_dict; set => var_ref_dict = value; }

        /// <summary>
        /// Bytes to step back before an address not yet in any page, so the new page shows the
        /// instructions leading up to it.
        /// </summary>
        public readonly int DisOffset = 32;


        /// <summary>
        /// Leaves every field null; SetDebugger must be called before use.
        /// </summary>
        public DebuggerInfo()
        {

        }


        public void SetDebugger(IDebugProcess _debugger, CoreType _core_type, Dictionary<string, int> _core_list, Dictionary<string, int> _csr_list)
        {
            debugger = _debugger;
            core_type = _core_type;

            register_addrs = _core_list;
            csr_addrs = _csr_list;

            Init();
        }

        private void Init()
        {
            // Variables Reference Dictionary
            var_ref_dict = new Dictionary<int, SymbolInfo>();

            // Disassembly Dictionary
            disassembly_dict = new Dictionary<int, DisassemblyInfo>();
            source_dict = new Dictionary<int, DAP.Source>();
            source_addrs = new Dictionary<DAP.Source, List<int>>();
            source_content = new Dictionary<DAP.Source, string>();

            addr_lines = new Dictionary<DAP.Source, Dictionary<int, int>>();

            file_contents = new Dictionary<string, string[]>();
        }

        public void Clear()
        {
            // The null-conditional is needed because the table is null until SetDebugger runs.
            var_ref_dict?.Clear();
        }

        public Dictionary<string, uint> RegisterDict { get => register_dict; set => register_dict = value; }
        public Dictionary<string, uint> CSRDict { get => csr_dict; set => csr_dict = value; }

        public Dictionary<int, uint> UpdateRegisters()
        {
            Dictionary<int, uint> core_regs = new Dictionary<int, uint>();
            byte[] buffer;

            // Cortex_M and RISCV return all core registers in one read as 5-byte records: a
            // one-byte register number, then a 4-byte value. A 15-byte buffer gives three entries,
            // and leftover bytes short of a full record are ignored.
            if (core_type == CoreType.Cortex_M || core_type == CoreType.RISCV)
            {
                if (debugger.ReadRegisters(0, out buffer) == iConstants.S_OK)
                {
                    for (int i = 0; i < buffer.Length / 5; i++)
                    {
                        core_regs.Add(buffer[i * 5], BitConverter.ToUInt32(buffer, i * 5 + 1));
                    }
                }
            }
            else if (core_type == CoreType.HRCC)
            {
                // HRCC reads one register per call at each configured number, and failed reads are
                // left out. Other core types get an empty table.
                foreach (var register in register_addrs)
                {
                    if (debugger.ReadRegisters(register.Value, out buffer) == iConstants.S_OK)
                    {
                        core_regs.Add(register.Value, BitConverter.ToUInt32(buffer, 0));
                    }
                }
            }

            return core_regs;
        }

        public Dictionary<int, uint> UpdateCSR()
        {
            Dictionary<int, uint> csrs = new Dictionary<int, uint>();
            byte[] buffer;

            // Number -1 reads all CSRs as 8-byte records, each a 4-byte id then a 4-byte value, so
            // 16 bytes give two entries.
            if (debugger.ReadRegisters(-1, out buffer) == iConstants.S_OK)
            {
                for (int i = 0; i < buffer.Length / 8; i++)
                {
                    csrs.Add(BitConverter.ToInt32(buffer, i * 8), BitConverter.ToUInt32(buffer, i * 8 + 4));
                }
            }

            return csrs;
        }

        public void UpdateStackFrames()
        {
            if (debugger.GetStackInfo(out frames) != iConstants.S_OK)
            {
                // A failed read yields an empty frame list instead of keeping the old one.
                frames = new FrameInfo[0];
            }
        }

        public Dictionary<int, DisassemblyInfo> DisassemblyDict { get => disassembly_dict; set => disassembly_dict = value; }

        /// <summary>
        /// Fetches count instructions from addr, caches the ones not seen before and writes them as
        /// one page. The page has a ';path' line when the source file changes, a ';Line N: text'
        /// line when the source line changes, and one 'address    opcode operands' line per
        /// instruction. Returns the page's first address, or -1 on a failed fetch.
        /// </summary>
        private int UpdateDisassembly(int addr, int count)
        {
            DisassemblyInfo[] disasms;
            if (debugger.GetDisassemblyStream(addr, count, out disasms) == iConstants.S_OK)
            {
                string content = "";
                List<int> list_addr = new List<int>();
                Dictionary<int, int>addr_line = new Dictionary<int, int>();
                // add new DisassemblyInfo to disassembly dictionary
                string current_file_path = "";
                int current_line = 0;
                int index = 1;
                foreach (var disasm in disasms)
                {
                    if (!disassembly_dict.ContainsKey(disasm.Address))
                    {
                        disassembly_dict.Add(disasm.Address, disasm);

                        if (disasm.HasSource && disasm.FileName != null && disasm.FileName != "")
                        {
                            // Source headers need the file on disk; otherwise only the instruction
                            // line is written.
                            if (File.Exists(disasm.FileName))
                            {
                                if(current_file_path != disasm.FileName)
                                {
                                    current_file_path = disasm.FileName;
                                    content += $";{current_file_path}" + "\r\n";
                                    index++;
                                }
                                if (current_line != disasm.LineNo)
                                {
                                    current_line = disasm.LineNo;
                                    content += $";Line {current_line}:  {ReadFileLineContent(current_file_path, current_line)}" + "\r\n";
                                    index++;
                                }
                            }
                        }

                        // Address as 8 upper-case hex digits, so 4096 gives 0x00001000.
                        content += $"0x{Convert.ToString(disasm.Address, 16).PadLeft(8, '0').ToUpper()}";
                        content += "    ";
                        content += $"{disasm.Opcode} {disasm.Operands}";
                        content += "\r\n";

                        addr_line.Add(disasm.Address, index++);
                        list_addr.Add(disasm.Address);
                    }
                }

                DAP.Source source = new DAP.Source();
                // The first returned address becomes the sourceReference, the source_dict key and
                // the return value.
                source.sourceReference = disasms[0].Address;

                source_content.Add(source, content);
                source_dict.Add(disasms[0].Address, source);
                source_addrs.Add(source, list_addr);
                // GetSourceByPath matches this path.
                source.path = $"Disassembly@{source.sourceReference}.dasm";

                addr_lines.Add(source, addr_line);

                return disasms[0].Address;
            }
            return -1;
        }

        public DisassemblyInfo[] GetDisassembly(int addr, int count)
        {
            List<DisassemblyInfo> disassemblies = new List<DisassemblyInfo>();
            // i counts returned instructions and j is the next address. j advances by each
            // instruction's byte length, so a 4-byte instruction at 0x100 leads to 0x104.
            int i = 0, j = addr;
            while (i < count)
            {
                if (!disassembly_dict.ContainsKey(j))
                {
                    // On a cache miss, a whole batch of count instructions is fetched from j, and
                    // the walk resumes at the first address that batch returned.
                    j = UpdateDisassembly(j, count);
                    if (j == -1)
                    {
                        // A failed fetch also discards the instructions already collected.
                        return new DisassemblyInfo[0];
                    }
                }
                DisassemblyInfo disasm = disassembly_dict[j];
                disassemblies.Add(disasm);
                j = disasm.Address + disasm.OpcodeByte.Length;
                i++;
            }
            return disassemblies.ToArray();
        }

        public string GetSourceContent(int ref_id)
        {
            // Throws KeyNotFoundException when ref_id is not a page's sourceReference.
            return source_content[source_dict[ref_id]];
        }

        public DAP.Source GetSourceAndLine(int addr, out int line)
        {
            line = 0;
            DAP.Source source = FindSource(addr);
            if (source == null)
            {
                // The fetch starts DisOffset bytes before addr, clamped at 0: addr 0x110 fetches
                // from 0xF0 and addr 0x10 from 0.
                int j = addr - DisOffset;
                if (j < 0) j = 0;
                int dis_addr = UpdateDisassembly(j, 80);
                // A fetch that starts inside an instruction can pass over addr; the page then
                // starts at addr itself.
                if (dis_addr != -1 && !addr_lines[source_dict[dis_addr]].ContainsKey(addr))
                    dis_addr = UpdateDisassembly(addr, 80);
                if (dis_addr == -1)
                {
                    // A null source with line -1 means no page could be built for addr.
                    line = -1;
                    return null;
                }
                source = source_dict[dis_addr];
            }
            
            // The 1-based page line of the instruction at addr.
            line = addr_lines[source][addr];

            return source;
        }

        /// <summary>
        /// Linear scan over every page's addresses; returns the first page holding addr, or null.
        /// </summary>
        private DAP.Source FindSource(int addr)
        {
            foreach (var pair in source_addrs)
            {
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    if (pair.Value[i] == addr)
                    {
                        return pair.Key;
                    }
                }
            }
            return null;
        }

        private string ReadFileLineContent(string filename, int line)
        {
            if (!file_contents.ContainsKey(filename))
            {
                file_contents.Add(filename, File.ReadAllLines(filename));
            }
            return file_contents[filename][line - 1];
        }

        /// <summary>
        /// Reverse of addr_lines: finds the instruction on a given page line. Returns -1 for an
        /// unknown page or for a header line, which has no address.
        /// </summary>
        public int GetAddressByDisassemblySource(DAP.Source source, int line)
        {
            if(source_dict.ContainsKey(source.sourceReference))
            {
                Dictionary<int, int> dict = addr_lines[source_dict[source.sourceReference]];
                foreach (var pair in dict)
                {
                    if (pair.Value == line)
                    {
                        return pair.Key;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Linear search over all pages; null if no page has this path.
        /// </summary>
        public DAP.Source GetSourceByPath(string path)
        {
            foreach(DAP.Source source in source_content.Keys)
            {
                if (source.path == path)
                    return source;
            }

            return null;
        }
    }
}

/*
 * Builds one source line of a mixed disassembly from its tuple: it reads the line number and the
 * file, turns each tuple in line_asm_insn into an MIAsm stamped with that file and line, and can
 * print the whole back in MI form.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// One src_and_asm_line tuple of a mixed disassembly: a source line and its instructions.
    /// </summary>
    public class MISrcAsm
    {
        int line;
        String file = "";
        MIAsm[] asm;

        public MISrcAsm(MITuple tuple)
        {
            // A missing or non-numeric line leaves line at 0, because TryParse writes 0 when it
            // fails.
            Int32.TryParse(tuple.GetCString("line"), out line);
            file = tuple.GetCString("fullname");
            // fullname is preferred; the shorter file field is used only when fullname is absent
            // or empty.
            if (file == "")
            {
                file = tuple.GetCString("file");
            }
            List<MIAsm> list = new List<MIAsm>();
            MIList insns = tuple.GetMIValue("line_asm_insn") as MIList;
            // A missing or non-list line_asm_insn leaves the instruction array empty, and entries
            // that are not tuples are skipped.
            if (insns != null)
            {
                foreach (MIValue v in insns.GetMIValues())
                {
                    if (v is MITuple)
                    {
                        MIAsm a = new MIAsm((MITuple)v);
                        a.SetLineInfo(file, line);
                        list.Add(a);
                    }
                }
            }
            asm = list.ToArray();
        }

        public String toString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("src_and_asm_line={line=\"").Append(line).Append('"');
            buf.Append(",file=\"").Append(file).Append('"');
            buf.Append(",line_asm_insn=[");
            for (int i = 0; i < asm.Length; i++)
            {
                if (i != 0)
                {
                    buf.Append(',');
                }
                buf.Append(asm[i].toString());
            }
            buf.Append("]}");
            return buf.ToString();
        }
    }
}

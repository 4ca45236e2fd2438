/*
 * Builds a stack frame from an MI frame tuple, reading level, addr, func, fullname and line by
 * name prefix. A value that is missing, not an MIConst or not parseable leaves its field at 0 or
 * the empty string, because conversion errors are caught and dropped.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIFrame
    {
        private int level;
        private String func = "";
        private String file = "";
        private long addr;
        private int line;
        
        public MIFrame(MITuple tuple)
        {
            Parse(tuple);
        }

        public String GetFile()
        {
            return file;
        }
        
        public String GetFunction()
        {
            return func;
        }
        
        public int GetLine()
        {
            return line;
        }
        
        public long GetAddress()
        {
            return addr;
        }
        
        public int GetLevel()
        {
            return level;
        }
        
        /// <summary>
        /// Prints the address in hex without a 0x prefix, so an address of 0x8000124 appears as
        /// addr="8000124".
        /// </summary>
        public String toString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("level=\"" + level + "\"");
            buf.Append(",addr=\"" + System.Convert.ToString(addr, 16) + "\"");
            buf.Append(",func=\"" + func + "\"");
            buf.Append(",file=\"" + file + "\"");
            buf.Append(",line=\"").Append(line).Append('"');
            return buf.ToString();
        }

        private void Parse(MITuple tuple)
        {
            MIResult[] rs = tuple.GetMIResults();
            for (int i = 0; i < rs.Length; i++)
            {
                String variable = rs[i].GetVariable();
                MIValue v = rs[i].GetMIValue();
                String value = "";
                
                // Non-constant values read as the empty string, which makes the numeric
                // conversions below throw and leave their fields unchanged.
                if (v != null && v.GetType().Name == "MIConst")
                {
                    value = ((MIConst)v).GetCString();
                }

                if (variable.StartsWith("level"))
                {
                    try
                    {
                        level = System.Convert.ToInt32(value.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (variable.StartsWith("addr"))
                {
                    try
                    {
                        // Base 16 parsing accepts an optional 0x prefix, so "0x08000124" and
                        // "08000124" give the same address.
                        addr = System.Convert.ToInt64(value.Trim(), 16);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (variable.StartsWith("func"))
                {
                    // A function name starting with "??" is stored as empty.
                    func = value?.StartsWith("??") == true ? "" : value;
                }
                else if (variable.StartsWith("fullname"))
                {
                    // The file comes from fullname only; a plain file result matches none of these
                    // prefixes and is ignored.
                    file = value;
                }
                else if (variable.StartsWith("line"))
                {
                    try
                    {
                        line = System.Convert.ToInt32(value.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}

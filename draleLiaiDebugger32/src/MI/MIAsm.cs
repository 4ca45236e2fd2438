/*
 * Turns one disassembly line, given as an MI tuple, into an address, function name, offset,
 * mnemonic, operand text and raw instruction bytes. The constructor parses the tuple at once. The
 * tuple carries no source file or line, so those are attached afterwards through SetLineInfo.
 * toString writes the address, function, offset and instruction back out in the same key="value"
 * form.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIAsm
    {
        long address;

        string function = "";

        long offset;

        string opcode = "";

        string args = "";

        List<byte> raw_codes = null;

        string file = "";

        int line = 0;

        public MIAsm(MITuple tuple)
        {
            Parse(tuple);
        }

        public void SetLineInfo(string file, int line)
        {
            this.file = file;
            this.line = line;
        }

        public string GetFile()
        {
            return file;
        }

        public int GetLine()
        {
            return line;
        }

        public long GetAddress()
        {
            return address;
        }

        public string GetFunction()
        {
            return function;
        }

        public long GetOffset()
        {
            return offset;
        }

        /// <summary>
        /// Joins mnemonic and operands with a space, so an instruction without operands ends in a
        /// trailing space, e.g. "ret ".
        /// </summary>
        public string GetInstruction()
        {
            return opcode + " " + args;
        }

        public List<byte> GetRawCodes()
        {
            return raw_codes;
        }

        public string toString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append('{');
            // The address is written in hexadecimal without a 0x prefix, so 4198400 becomes
            // "401000".
            buf.Append("address=\"" + Convert.ToString(address, 16) + "\"");
            buf.Append(",func-name=\"" + function + "\"");
            buf.Append(",offset=\"").Append(offset).Append('"');
            buf.Append(",inst=\"" + GetInstruction() + "\"");
            buf.Append('}');
            return buf.ToString();
        }

        /// <summary>
        /// Keys are matched by prefix and unknown keys are skipped. A failed address or offset
        /// parse is rethrown as a plain Exception carrying the raw text.
        /// </summary>
        void Parse(MITuple tuple)
        {
            MIResult[] result = tuple.GetMIResults();
            for (int i = 0; i < result.Length; i++)
            {
                string var = result[i].GetVariable();
                MIValue val = result[i].GetMIValue();

                string cstr = "";
                // Only constant values yield text here; for any other value cstr stays empty.
                if (val != null && val.GetType().Name == "MIConst")
                {
                    cstr = ((MIConst)val).GetCString();
                }

                if (var.StartsWith("address"))
                {
                    try
                    {
                        address = Convert.ToInt64(cstr.Trim(), 16);
                    }
                    catch (Exception)
                    {
                        throw new Exception("invalid hex format: " + cstr);
                    }
                }
                else if (var.StartsWith("func-name"))
                {
                    function = cstr;
                }
                else if (var.StartsWith("offset"))
                {
                    try
                    {
                        // Unlike the address, the offset is read as decimal.
                        offset = Convert.ToInt64(cstr.Trim());
                    }
                    catch (Exception)
                    {
                        throw new Exception("invalid hex format: " + cstr);
                    }
                }
                else if (var.StartsWith("opcodes"))
                {
                    cstr = ((MIConst)val).GetString();
                    // Each non-blank, space-separated token is one hex byte, so "55 48 89 e5"
                    // yields 0x55, 0x48, 0x89 and 0xe5. The empty tokens that double spaces
                    // produce are skipped.
                    string[] opcodes = cstr.Split(' ');
                    List<byte> codes = new List<byte>();
                    foreach (string code in opcodes)
                    {
                        if (code.Trim() != "")
                        {
                            codes.Add(Convert.ToByte(code, 16));
                        }
                    }
                    raw_codes = codes;
                }
                else if (var.StartsWith("inst"))
                {
                    cstr = ((MIConst)val).GetString();
                    char[] arr = cstr.ToCharArray();
                    // The mnemonic is the first run of characters above space. The following run
                    // of spaces and control characters is skipped, and the rest becomes args. So
                    // "mov %esp,%ebp" gives opcode "mov" and args "%esp,%ebp", while "ret" leaves
                    // args empty.
                    int pos = 0;
                    while (pos < arr.Length && arr[pos] > ' ') pos++;
                    opcode = cstr.Substring(0, pos);
                    while (pos < arr.Length && arr[pos] >= '\0' && arr[pos] <= ' ') pos++;
                    if (pos < arr.Length) args = cstr.Substring(pos);
                }
            }
        }

        public string getArgs()
        {
            return this.args;
        }

        public string getOpcode()
        {
            return this.opcode;
        }
    }
}

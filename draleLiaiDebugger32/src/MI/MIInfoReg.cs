/*
 * Turns the console register lines of a done output into a packed byte array and also keeps the
 * values of three registers. Each record's text loses an optional leading ~" and trailing quote.
 * Its first word is the register name, looked up with CoreRegInfo.MatchRegName, and the next word
 * is read as hex. A record with no space, an unknown name or a value that does not parse adds
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    class MIInfoReg : MIInfo
    {
        /// <summary>
        /// Five bytes per register: the index as one byte, then the 32-bit value in BitConverter's
        /// machine byte order. On a little-endian machine, index 13 with value 0x20001000 becomes
        /// 0D 00 10 00 20.
        /// </summary>
        private byte[] reg_values = null;
        private uint lr_reset_value = 0;
        private uint r0_value = 0;
        private uint sp_value = 0;
        public MIInfoReg(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public byte[] GetRegValues()
        {
            return reg_values;
        }


        public uint GetLrResetValue()
        {
            return lr_reset_value;
        }

        public uint GetR0Value()
        {
            return r0_value;
        }


        public uint GetSpValue()
        {
            return sp_value;
        }

        private void Parse()
        {
            if (IsDone())
            {
                MIOutput mo = GetMIOutput();
                MIOOBRecord[] oobs = mo.GetMIOOBRecords();
                List<Byte> buffer = new List<byte>();
                if (oobs != null)
                {
                    foreach (MIOOBRecord oob in oobs)
                    {
                        string value = oob.toString();
                        if (value.StartsWith("~\""))
                        {
                            value = value.Substring(2);
                        }
                        // A trailing quote followed by a newline is removed first, then a lone
                        // trailing quote, so either ending leaves only the register text.
                        if (value.EndsWith("\"\n"))
                        {
                            value = value.Substring(0, value.Length - 2);
                        }
                        if (value.EndsWith("\""))
                        {
                            value = value.Substring(0, value.Length - 1);
                        }
                        value = value.Trim();
                        int pos = value.IndexOf(' ');
                        if (pos == -1)
                        {
                            continue;
                        }
                        int regIndex = CoreRegInfo.MatchRegName(value.Substring(0, pos));
                        if (regIndex != -1)
                        {
                            UInt32 regValue = 0;
                            value = value.Substring(pos + 1).Trim();
                            pos = value.IndexOf(' ');

                            // Keeps only the first field after the name, so a name followed by
                            // 0x1a and 26 gives 0x1a.
                            if (pos != -1)
                            {
                                value = value.Substring(0, pos);
                            }

                            try
                            {
                                // Both branches parse base 16, and Convert accepts the value with
                                // or without a 0x prefix.
                                if (value.ToUpper().StartsWith("0X"))
                                {
                                    regValue = Convert.ToUInt32(value, 16);
                                }
                                else
                                {
                                    regValue = Convert.ToUInt32(value, 16);
                                }
                                // Added only after the value has parsed, so a failed line leaves
                                // no partial entry.
                                buffer.Add((byte)regIndex);
                                buffer.AddRange(BitConverter.GetBytes(regValue));

                                // Indexes 14, 13 and 0 are copied into lr_reset_value, sp_value
                                // and r0_value; if an index appears twice, the later value wins.
                                if(regIndex == 14)
                                {
                                    lr_reset_value = regValue;
                                }
                                else if (regIndex == 13)
                                {
                                    sp_value = regValue;
                                }
                                else if (regIndex == 0)
                                {
                                    r0_value = regValue;
                                }

                            }
                            catch (Exception)
                            {
                            }

                        }
                    }
                }
                // Stays null when the result is not done; otherwise it is an array, empty if
                // nothing matched.
                reg_values = buffer.ToArray();
                Logger.Log("reg_values：" + BitConverter.ToString(reg_values) + "\n");
            }
        }
    }
}

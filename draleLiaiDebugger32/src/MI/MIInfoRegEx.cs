/*
 * Reads register lines from the console records of a done output and keeps only the names found in
 * the caller's map. Each register is packed as its mapped id and its value, four bytes each in
 * BitConverter's machine byte order. Name lookup scans the map keys and ignores case, so Abc and
 * ABC find the same id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    class MIInfoRegEx : MIInfo
    {
        /// <summary>
        /// Supplied by the caller and only read here; it maps register names to the ids written
        /// into values.
        /// </summary>
        private Dictionary<String, int> csr_map;
        private byte[] values = null;
        public MIInfoRegEx(MIOutput record, Dictionary<String, int> map)
        {
            miOutput = record;
            csr_map = map;
            Parse();
        }

        public byte[] GetValues()
        {
            return values;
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

                        // Records whose text starts with a backslash, such as one made only of an
                        // escaped newline, are skipped.
                        if (value.StartsWith("\\"))
                        {
                            continue;
                        }

                        if (value.EndsWith("\"\n"))
                        {
                            value = value.Substring(0, value.Length - 2);
                        }
                        if (value.EndsWith("\""))
                        {
                            value = value.Substring(0, value.Length - 1);
                        }
                        value = value.Trim();
                        if (value == "")
                        {
                            continue;
                        }
                        int pos = value.IndexOf(' ');
                        if (pos == -1)
                        {
                            continue;
                        }

                        string name_str = value.Substring(0, pos);
                        int name_id = -1;
                        // The first key equal to the name, ignoring case, wins; a name not in the
                        // map skips the record.
                        foreach (String key in csr_map.Keys)
                        {
                            if (String.Equals(key, name_str, StringComparison.OrdinalIgnoreCase))
                            {
                                name_id = csr_map[key];
                                break;
                            }
                        }
                        if (name_id == -1)
                            continue;

                        value = value.Substring(pos).Trim();
                        UInt32 regValue = 0;
                        try
                        {
                            // The parser keeps escapes such as \t as a backslash and a letter, so
                            // cutting at the first backslash drops the tab and everything after
                            // it: 0x00001800\t6144 becomes 0x00001800.
                            pos = value.IndexOf('\\');
                            if (pos >= 0)
                            {
                                value = value.Substring(0, pos);
                            }


                            // Only the first field (the hex form) is kept, and of it only the
                            // first ten characters, enough for "0x" plus eight digits. For example,
                            // "0x1  1" reads as 0x1 and "0x0000000100000002" as 0x00000001.
                            value = value.Split(' ')[0];
                            if (value.Length > 10)
                            {
                                regValue = Convert.ToUInt32(value.Substring(0, 10), 16);
                            }
                            else
                            {
                                regValue = Convert.ToUInt32(value, 16);
                            }

                            
                            // Eight bytes per register, written only after the value has parsed.
                            buffer.AddRange(BitConverter.GetBytes(name_id));
                            buffer.AddRange(BitConverter.GetBytes(regValue));

                        }
                        catch (Exception ex)
                        {
                            // A failed conversion is logged with its message and stack trace, and
                            // the record adds no bytes.
                            Logger.Log("csr解析错误");
                            Logger.Log(ex.Message + ex.StackTrace);
                        }
                    }
                }

                // Null when the output is not done; otherwise an array that may be empty.
                values = buffer.ToArray();

            }
        }
    }
}

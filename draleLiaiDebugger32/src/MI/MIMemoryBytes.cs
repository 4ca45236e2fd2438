/*
 * Parses the memory result of a done output into blocks of bytes keyed by start address. Parsing
 * is lazy: GetMemorys creates memory_list and runs Parse on its first call, and later calls
 * rebuild the dictionary from that cached list. Parse accepts the memory value as a single tuple
 * or as a list of tuples, and each tuple becomes one MemoryInfo through ParseData.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace draleLia.iDebugger32.MI
{
    class MIMemoryBytes : MIInfo
    {
        class MemoryInfo
        {
            public Int64 begin = 0;
            public Int64 end = 0;
            public Int64 offset = 0;
            public List<Byte> memory = new List<Byte>();
        }
        /// <summary>
        /// Null until the first GetMemorys call; ParseData adds to it, so it must exist before
        /// Parse runs.
        /// </summary>
        List<MemoryInfo> memory_list = null;

        public MIMemoryBytes(MIOutput output)
        {
            miOutput = output;
        }

        /// <summary>
        /// Replaces buffer with a new dictionary from each block's begin to its bytes, or with null
        /// when no block was found. Of blocks with the same begin, the last one is kept, and a
        /// begin above the 32-bit range makes Convert.ToUInt32 throw.
        /// </summary>
        public void GetMemorys(ref Dictionary<UInt32, Byte[]> buffer)
        {
            if (memory_list == null)
            {
                memory_list = new List<MemoryInfo>();
                Parse();
            }

            if (memory_list.Count > 0)
            {
                buffer = new Dictionary<uint, byte[]>();
                foreach (MemoryInfo mi in memory_list)
                {
                    buffer[Convert.ToUInt32(mi.begin)]=(mi.memory.ToArray());
                }
            }
            else
            {
                buffer = null;
            }
        }


        private void Parse()
        {
            if (IsDone())
            {
                MIOutput mo = GetMIOutput();
                MIResultRecord rr = mo.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] rs = rr.GetMIResults();
                    for (int i = 0; i < rs.Length; i++)
                    {
                        String variable = rs[i].GetVariable();
                        if (variable.StartsWith("memory"))
                        {
                            MIValue value = rs[i].GetMIValue();
                            if (value.GetType().Name == "MITuple")
                            {
                                ParseData((MITuple)value);
                            }

                            if (value.GetType().Name == "MIList")
                            {
                                ParseData((MIList)value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the tuple entries of the list are read; other values are passed over.
        /// </summary>
        private void ParseData(MIList val)
        {

            MIValue[] values = val.GetMIValues();
            foreach (MIValue value in values)
            {
                if (value.GetType().Name == "MITuple")
                {
                    ParseData((MITuple)value);
                }
            }
        }

        /// <summary>
        /// The hex fields accept a 0x prefix; a value that is not valid hex makes Convert throw,
        /// and that exception is not caught here.
        /// </summary>
        private void ParseData(MITuple val)
        {
            MemoryInfo mi = new MemoryInfo();

            MIResult[] rs = val.GetMIResults();
            for (int i = 0; i < rs.Length; i++)
            {
                String variable = rs[i].GetVariable();
                if (variable.StartsWith("begin"))
                {
                    MIValue value = rs[i].GetMIValue();
                    if (value.GetType().Name == "MIConst")
                    {
                        string s = ((MIConst)value).GetCString();
                        mi.begin = Convert.ToInt64(s, 16);
                    }
                }
                else if (variable.StartsWith("end"))
                {
                    MIValue value = rs[i].GetMIValue();
                    if (value.GetType().Name == "MIConst")
                    {
                        string s = ((MIConst)value).GetCString();
                        mi.end = Convert.ToInt64(s, 16);
                    }
                }
                else if (variable.StartsWith("offset"))
                {
                    MIValue value = rs[i].GetMIValue();
                    if (value.GetType().Name == "MIConst")
                    {
                        string s = ((MIConst)value).GetCString();
                        mi.offset = Convert.ToInt64(s, 16);
                    }
                }
                else if (variable.StartsWith("contents"))
                {
                    MIValue value = rs[i].GetMIValue();
                    if (value.GetType().Name == "MIConst")
                    {
                        string s = ((MIConst)value).GetCString();
                        // Contents are read two hex digits per byte, so "0a1bff" gives 0x0A 0x1B
                        // 0xFF, and an odd last digit is ignored.
                        for(int m=0;m<s.Length/2;m++)
                        {
                            mi.memory.Add(Convert.ToByte(s.Substring(m * 2, 2), 16));
                        }
                    }
                }
            }
            // Every tuple adds a block, even one without begin or contents, which then has begin 0
            // and no bytes.
            memory_list.Add(mi);
        }
    }
}

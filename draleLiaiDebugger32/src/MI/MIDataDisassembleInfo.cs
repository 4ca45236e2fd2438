/*
 * Reads the asm_insns list from a done result record into an array of plain instructions and an
 * array of source-plus-instruction entries, and keeps an address index for the plain instructions.
 * The constructor parses at once, so the getters only return what Parse stored. Both arrays are
 * always set, and are empty when the record is not done, is missing or has no asm_insns list.
 * toString writes the mixed array or the plain array back in an asm_insns=[...] form.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    public class MIDataDisassembleInfo : MIInfo
    {
        private MISrcAsm[] src_asm;
        private MIAsm[] asm;
        private bool mixed;
        /// <summary>
        /// Filled only from plain instruction tuples; a later instruction with the same address
        /// replaces an earlier one.
        /// </summary>
        Dictionary<long, MIAsm> addr_to_asm = null;

        public MIDataDisassembleInfo(MIOutput output)
        {
            addr_to_asm = new Dictionary<long, MIAsm>();
            miOutput = output;
            mixed = false;
            Parse();
        }

        public MIAsm[] GetMIAsms()
        {
            return asm;
        }

        public Boolean IsMixed()
        {
            return mixed;
        }

        public MISrcAsm[] GetMISrcAsms()
        {
            return src_asm;
        }

        /// <summary>
        /// The int argument widens to the long key; an address with no instruction returns null.
        /// </summary>
        public MIAsm GetMIAsm(int address)
        {
            if (addr_to_asm.ContainsKey(address))
            {
                return addr_to_asm[address];
            }
            return null;
        }

        public override string toString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("asm_insns=[");

            if (IsMixed())
            {
                MISrcAsm[] miSrcAsms = GetMISrcAsms();
                for (int i = 0; i < miSrcAsms.Length; i++)
                {
                    if (i != 0)
                    {
                        buf.Append(',');
                    }
                    buf.Append(miSrcAsms[i].toString());
                }
            }
            else
            {
                MIAsm[] miAsms = GetMIAsms();
                for (int i = 0; i < miAsms.Length; i++)
                {
                    if (i != 0)
                    {
                        buf.Append(',');
                    }
                    buf.Append(miAsms[i].toString());
                }
            }
            buf.Append("]");
            return buf.ToString();
        }

        /// <summary>
        /// Matches result names by prefix and only takes an MIList value; each such list goes to
        /// the list overload, which adds to the same two lists.
        /// </summary>
        private void Parse()
        {
            List<MIAsm> miAsmList = new List<MIAsm>();
            List<MISrcAsm> miSrcAsmList = new List<MISrcAsm>();

            if (IsDone())
            {
                MIOutput mo = GetMIOutput();
                MIResultRecord rr = mo.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] rs = rr.GetMIResults();
                    for (int i = 0; i < rs.Length; i++)
                    {
                        string variable = rs[i].GetVariable();
                        if (variable.StartsWith("asm_insns"))
                        {
                            MIValue value = rs[i].GetMIValue();
                            if (value.GetType().Name == "MIList")
                            {
                                Parse((MIList)value, miSrcAsmList, miAsmList);
                            }
                        }
                    }
                }
            }
            src_asm = miSrcAsmList.ToArray();
            asm = miAsmList.ToArray();
        }

        /// <summary>
        /// Named src_and_asm_line tuples become MISrcAsm entries and set mixed. Bare tuple values
        /// become MIAsm entries and set mixed back to false, so a list holding both kinds is
        /// reported as not mixed.
        /// </summary>
        private void Parse(MIList list, List<MISrcAsm> srcList, List<MIAsm> asmList)
        {
            MIResult[] mrs = list.GetMIResults();
            if (mrs != null && mrs.Length > 0)
            {
                for (int i = 0; i < mrs.Length; i++)
                {
                    string variable = mrs[i].GetVariable();
                    if (variable.StartsWith("src_and_asm_line"))
                    {
                        MIValue mi = mrs[i].GetMIValue();
                        if (mi.GetType().Name == "MITuple")
                        {
                            srcList.Add(new MISrcAsm((MITuple)mi));
                        }
                    }
                }
                mixed = true;
            }

            MIValue[] mvs = list.GetMIValues();
            if (mvs != null && mvs.Length > 0)
            {
                for (int i = 0; i < mvs.Length; i++)
                {
                    if (mvs[i].GetType().Name == "MITuple")
                    {
                        asmList.Add(new MIAsm((MITuple)mvs[i]));
                    }
                }
                mixed = false;

                // When more than one instruction has been collected, the last one is dropped: five
                // tuples keep four, while a single tuple is kept.
                if (asmList.Count > 1)
                {
                    asmList.RemoveAt(asmList.Count - 1);
                }

                foreach (MIAsm asm in asmList)
                {
                    addr_to_asm[asm.GetAddress()] = asm;
                }
            }
        }
    }
}

using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// One parsed reply: the out-of-band records in arrival order, the result record (null when
    /// the reply had none) and the text it was parsed from.
    /// </summary>
    public class MIOutput
    {
        static MIOOBRecord[] null_oobs = new MIOOBRecord[] { };
        MIResultRecord result_record = null;
        MIOOBRecord[] oobs = null;
        String ori_txt = "";

        public MIOutput()
        {
        }

        public MIResultRecord GetMIResultRecord()
        {
            return result_record;
        }

        public void SetMIResultRecord(MIResultRecord record)
        {
            result_record = record;
        }

        /// <summary>
        /// Never null: an output without records gives an empty array.
        /// </summary>
        public MIOOBRecord[] GetMIOOBRecords()
        {
            if (oobs == null)
            {
                return null_oobs;
            }
            return oobs;
        }

        public void SetMIOOBRecords(MIOOBRecord[] records)
        {
            oobs = records;
        }

        public String GetOriTxt()
        {
            return ori_txt;
        }

        public void SetOriTxt(String txt)
        {
            ori_txt = txt;
        }

        /// <summary>
        /// Rebuilds the name indexes of every tuple below the result record and the async records.
        /// </summary>
        public void Reindex()
        {
            if (result_record != null)
            {
                MIResult.Reindex(result_record.GetMIResults());
            }
            foreach (MIOOBRecord oob in GetMIOOBRecords())
            {
                if (oob is MIAsyncRecord)
                {
                    MIResult.Reindex(((MIAsyncRecord)oob).GetMIResults());
                }
            }
        }

        /// <summary>
        /// One line per record, out-of-band records first, so the text of console streams (for
        /// example the reply to "show target-charset") can be searched.
        /// </summary>
        public String toString()
        {
            StringBuilder buf = new StringBuilder();
            foreach (MIOOBRecord oob in GetMIOOBRecords())
            {
                String s = oob.toString();
                buf.Append(s);
                if (!s.EndsWith("\n"))
                {
                    buf.Append('\n');
                }
            }
            if (result_record != null)
            {
                buf.Append(result_record.toString()).Append('\n');
            }
            return buf.ToString();
        }
    }
}

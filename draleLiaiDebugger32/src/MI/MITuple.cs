using System;
using System.Collections.Generic;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// A "{name=value,...}" value. Reindex builds the lookup by name that GetMIValue uses.
    /// </summary>
    public class MITuple : MIValue
    {
        static MIResult[] null_results = new MIResult[] { };
        MIResult[] results = null;
        Dictionary<String, MIValue> index = null;

        public MITuple()
        {
        }

        public MIResult[] GetMIResults()
        {
            if (results == null)
            {
                return null_results;
            }
            return results;
        }

        public void SetMIResults(MIResult[] res)
        {
            results = res;
            index = null;
        }

        /// <summary>
        /// The value of the first result with exactly this name, or null.
        /// </summary>
        public MIValue GetMIValue(String variable)
        {
            if (index == null)
            {
                Reindex();
            }
            MIValue value = null;
            index.TryGetValue(variable, out value);
            return value;
        }

        /// <summary>
        /// The text of the named string constant, or "" when it is missing or not a constant.
        /// </summary>
        public String GetCString(String variable)
        {
            MIConst c = GetMIValue(variable) as MIConst;
            return c != null ? c.GetCString() : "";
        }

        public void Reindex()
        {
            index = new Dictionary<String, MIValue>();
            foreach (MIResult r in GetMIResults())
            {
                if (!index.ContainsKey(r.GetVariable()))
                {
                    index[r.GetVariable()] = r.GetMIValue();
                }
            }
            MIResult.Reindex(results);
        }

        public String toString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append('{');
            MIResult[] rs = GetMIResults();
            for (int i = 0; i < rs.Length; i++)
            {
                if (i != 0)
                {
                    buf.Append(',');
                }
                buf.Append(rs[i].toString());
            }
            buf.Append('}');
            return buf.ToString();
        }
    }
}

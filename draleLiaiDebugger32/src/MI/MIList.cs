/*
 * Holds a bracketed MI list as two separate arrays, bare values and named results, each set by the
 * parser and read back as a shared empty array when unset. Reindex passes down to every child so
 * nested tuples rebuild their name lookups, and toString prints the values before the results
 * inside one pair of brackets.
 */
using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// A "[...]" value. Bare values and "name=value" items are kept apart, as the parser gives
    /// them.
    /// </summary>
    public class MIList : MIValue
    {
        static MIValue[] null_values = new MIValue[] { };
        static MIResult[] null_results = new MIResult[] { };
        MIValue[] values = null;
        MIResult[] results = null;

        public MIList()
        {
        }

        public MIValue[] GetMIValues()
        {
            if (values == null)
            {
                return null_values;
            }
            return values;
        }

        public void SetMIValues(MIValue[] vals)
        {
            values = vals;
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
        }

        public void Reindex()
        {
            foreach (MIValue v in GetMIValues())
            {
                v.Reindex();
            }
            // The raw results field goes to MIResult.Reindex, which accepts null and skips results
            // without a value.
            MIResult.Reindex(results);
        }

        public String toString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append('[');
            bool first = true;
            foreach (MIValue v in GetMIValues())
            {
                if (!first)
                {
                    buf.Append(',');
                }
                buf.Append(v.toString());
                first = false;
            }
            // Values are printed first and results after them, so values a and b with result x=c
            // give [a,b,x=c], whatever order they had when read.
            foreach (MIResult r in GetMIResults())
            {
                if (!first)
                {
                    buf.Append(',');
                }
                buf.Append(r.toString());
                first = false;
            }
            buf.Append(']');
            return buf.ToString();
        }
    }
}

/*
 * Pairs a variable name with an MIValue. toString prints name=value, or the bare name when no
 * value is set, and the static Reindex walks an array of pairs so each value rebuilds its own
 * indexes.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// One "variable=value" pair.
    /// </summary>
    public class MIResult
    {
        String variable = "";
        MIValue value = null;

        public MIResult()
        {
        }

        public String GetVariable()
        {
            return variable;
        }

        public void SetVariable(String var)
        {
            variable = var;
        }

        public MIValue GetMIValue()
        {
            return value;
        }

        public void SetMIValue(MIValue val)
        {
            value = val;
        }

        public String toString()
        {
            if (value == null)
            {
                // A result without a value prints as its bare variable name, with no = sign.
                return variable;
            }
            return variable + "=" + value.toString();
        }

        /// <summary>
        /// Reindexes the values of a result array; null values are skipped.
        /// </summary>
        internal static void Reindex(MIResult[] results)
        {
            // MITuple and MIList hand their raw result fields here, and those may still be null.
            if (results == null)
            {
                return;
            }
            foreach (MIResult r in results)
            {
                if (r.value != null)
                {
                    r.value.Reindex();
                }
            }
        }
    }
}

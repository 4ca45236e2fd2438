/*
 * Holds an asynchronous out-of-band record: an optional numeric token, an async class and its
 * results. The three subclasses differ only by type. toString picks the leading sign from the
 * runtime type name: * for exec, + for status and = for notify.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public abstract class MIAsyncRecord : MIOOBRecord
    {
        static MIResult[] null_results = new MIResult[] { };
        MIResult[] results = null;
        string asyn_class = "";
        bool is_stopped = false;
        int token = 0;

        protected MIAsyncRecord()
        {
        }

        public int GetToken()
        {
            return token;
        }

        public void SetToken(int id)
        {
            token = id;
        }

        public string GetAsyncClass()
        {
            return asyn_class;
        }

        public void SetAsyncClass(string cls)
        {
            asyn_class = cls;
            // is_stopped is only set here and never cleared, so once a class starting with
            // "stopped" is set, it stays true after later calls.
            if (cls.StartsWith("stopped"))
            {
                is_stopped = true;
            }
        }

        public bool IsStopped()
        {
            return is_stopped;
        }

        public MIResult[] GetMIResults()
        {
            // Returns a shared empty array when no results were set, so callers can loop without a
            // null check.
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

        public string toString()
        {
            string buf = "";
            // A token of 0 is treated as absent and not printed. For example, token 7 on an exec
            // record with class "running" and no results gives "7*running\n".
            if (token != 0)
            {
                buf += token.ToString();
            }
            if (GetType().Name == "MIExecAsyncOutput")
            {
                buf += "*";
            }
            else if (GetType().Name == "MIStatusAsyncOutput")
            {
                buf += "+";
            }
            else if (GetType().Name == "MINotifyAsyncOutput")
            {
                buf += "=";
            }
            buf += asyn_class;

            if (results != null)
            {
                for (int i = 0; i < results.Length; i++)
                {
                    buf += ",";
                    buf += results[i].toString();
                }
            }

            buf += "\n";

            return buf;
        }
    }

    /*
     * ExecAsync output
     */
    public class MIExecAsyncOutput : MIAsyncRecord
    {
        public MIExecAsyncOutput() : base()
        {
        }
    }

    /*
     * Status async output
     */
    public class MIStatusAsyncOutput : MIAsyncRecord
    {
        public MIStatusAsyncOutput() : base()
        {
        }
    }

    public class MINotifyAsyncOutput : MIAsyncRecord
    {
        public MINotifyAsyncOutput() : base()
        {
        }
    }
}

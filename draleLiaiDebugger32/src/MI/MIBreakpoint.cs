/*
 * Holds one breakpoint or watchpoint as reported in an MI tuple: number, type, disposition,
 * enabled state, address, location, hit count, expression, ignore count, condition and thread. The
 * constructor parses the tuple, reading each field by key prefix. Fields missing from the tuple
 * keep their defaults of 0, false or the empty string. The watchpoint kind is kept in separate
 * flags that both the type field and the public setters write, with isWpt as the summary flag read
 * by IsWatchpoint.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class MIBreakpoint
    {
        int number;

        string type = "";

        string disp = "";

        bool enabled;

        long address;

        string func = "";

        string file = "";

        int line;

        int times;

        string what = "";

        int ignore;

        string cond = "";
        string threadId = "";

        /*
         * write-watchpoint, read-watchpoint and access-watchpoint
         */
        bool isWpt = false;
        /// <summary>
        /// The flags are independent, except that every kind setter below also writes isWpt. So
        /// SetReadWatchpoint(false) clears the general watchpoint flag too.
        /// </summary>
        bool isAWpt = false;
        bool isRWpt = false;
        bool isWWpt = false;
        bool isHdw = false;
        bool isStw = false;

        public MIBreakpoint(MITuple tuple)
        {
            Parse(tuple);
        }

        public int GetNumber()
        {
            return number;
        }

        public bool IsTemporary()
        {
            // A disposition starting with "del" counts as temporary; any other, including an empty
            // one, does not.
            return GetDisposition().StartsWith("del");
        }

        public bool IsWatchpoint()
        {
            return isWpt;
        }

        /// <summary>
        /// Sets only the general flag, unlike the kind setters, which write it together with their
        /// own flag.
        /// </summary>
        public void SetWatcpoint(bool w)
        {
            isWpt = w;
        }

        public bool IsHardware()
        {
            return isHdw;
        }

        public void SetHardware(bool hd)
        {
            isWpt = hd;
            isHdw = hd;
        }

        public bool IsSoftware()
        {
            return isStw;
        }

        public void SetSoftware(bool st)
        {
            isWpt = st;
            isStw = st;
        }

        public bool IsAccessWatchpoint()
        {
            return isAWpt;
        }

        public void SetAccessWatchpoint(bool a)
        {
            isWpt = a;
            isAWpt = a;
        }

        public bool IsReadWatchpoint()
        {
            return isRWpt;
        }

        public void SetReadWatchpoint(bool r)
        {
            isWpt = r;
            isRWpt = r;
        }

        public bool IsWriteWatchpoint()
        {
            return isWWpt;
        }

        public void SetWriteWatchpoint(bool w)
        {
            isWpt = w;
            isWWpt = w;
        }

        public string GetDisposition()
        {
            return disp;
        }

        public bool IsEnabled()
        {
            return enabled;
        }

        public void SetEnabled(bool e)
        {
            enabled = e;
        }

        public long GetAddress()
        {
            return address;
        }

        public string GetFunction()
        {
            return func;
        }

        public string GetFile()
        {
            return file;
        }

        public int GetLine()
        {
            return line;
        }

        public int GetTimes()
        {
            return times;
        }

        public string GetWhat()
        {
            return what;
        }

        public int GetIgnoreCount()
        {
            return ignore;
        }

        public string GetCondition()
        {
            return cond;
        }

        public string GetThreadId()
        {
            return threadId;
        }

        private void Parse(MITuple tuple)
        {
            // The if/else chain tests keys by prefix in this order, so a key matching several
            // prefixes reaches only the first matching branch. Numeric fields that fail to parse
            // keep their current value.
            MIResult[] res = tuple.GetMIResults();
            for (int i = 0; i < res.Length; i++)
            {
                string var = res[i].GetVariable();
                MIValue val = res[i].GetMIValue();

                string cstr = "";
                // Non-constant values leave cstr empty, so a text field then becomes the empty
                // string.
                if (val != null && val.GetType().Name == "MIConst")
                {
                    cstr = ((MIConst)val).GetCString();
                }

                if (var.StartsWith("number"))
                {
                    try
                    {
                        number = Convert.ToInt32(cstr.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (var.StartsWith("type"))
                {
                    // The four prefix tests are separate ifs. "hw..." marks a hardware write
                    // watchpoint, "acc..." marks both read and write, "read..." marks read, and
                    // "watchpoint" sets only the general flag. isAWpt is never set here.
                    type = cstr;
                    if (type.StartsWith("hw"))
                    {
                        isHdw = true;
                        isWWpt = true;
                        isWpt = true;
                    }
                    if (type.StartsWith("acc"))
                    {
                        isWWpt = true;
                        isRWpt = true;
                        isWpt = true;
                    }
                    if (type.StartsWith("read"))
                    {
                        isRWpt = true;
                        isWpt = true;
                    }
                    if (type.StartsWith("watchpoint"))
                    {
                        isWpt = true;
                    }
                }
                else if (var.StartsWith("disp"))
                {
                    disp = cstr;
                }
                else if (var.StartsWith("enabled"))
                {
                    // Any value starting with "y" means enabled, so "y" gives true and "n" gives
                    // false.
                    enabled = cstr.StartsWith("y");
                }
                else if (var.StartsWith("addr"))
                {
                    try
                    {
                        // Base-16 conversion accepts an optional 0x prefix, so "0x401000" gives
                        // 4198400. Text that is not hex keeps the previous value, which is 0 at
                        // first.
                        address = Convert.ToInt64(cstr.Trim(), 16);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (var.StartsWith("func"))
                {
                    // A "fullname" key starts with neither "func" nor "file" and is skipped.
                    func = cstr;
                }
                else if (var.StartsWith("file"))
                {
                    file = cstr;
                }
                else if (var.StartsWith("thread"))
                {
                    // Every key starting with "thread" lands here, so a later such key overwrites
                    // threadId.
                    threadId = cstr;
                }
                else if (var.StartsWith("line"))
                {
                    try
                    {
                        line = Convert.ToInt32(cstr.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (var.StartsWith("times"))
                {
                    try
                    {
                        times = Convert.ToInt32(cstr.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (var.StartsWith("what") || var.StartsWith("exp"))
                {
                    // Both "what" and "exp" keys fill the same field.
                    what = cstr;
                }
                else if (var.StartsWith("ignore"))
                {
                    try
                    {
                        ignore = Convert.ToInt32(cstr.Trim());
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (var.StartsWith("cond"))
                {
                    cond = cstr;
                }
            }
        }
    }
}

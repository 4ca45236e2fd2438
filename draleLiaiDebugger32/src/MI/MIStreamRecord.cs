using System;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// Base for console (~), target (@) and log (&amp;) stream records. toString gives the prefix
    /// character, a quote, the text and a quote, e.g. ~"29\t{\n" with the escapes kept as two
    /// characters each.
    /// </summary>
    public abstract class MIStreamRecord : MIOOBRecord
    {
        String cstring = "";
        String prefix = "";

        protected MIStreamRecord(String prefix)
        {
            this.prefix = prefix;
        }

        public String GetCString()
        {
            return cstring;
        }

        public void SetCString(String str)
        {
            cstring = str;
        }

        /// <summary>
        /// The text as a string constant, e.g. for GetString.
        /// </summary>
        public MIConst GetConst()
        {
            MIConst c = new MIConst();
            c.SetCString(cstring);
            return c;
        }

        public String toString()
        {
            return prefix + "\"" + cstring + "\"";
        }
    }

    public class MIConsoleStreamOutput : MIStreamRecord
    {
        public MIConsoleStreamOutput() : base("~")
        {
        }
    }

    public class MITargetStreamOutput : MIStreamRecord
    {
        public MITargetStreamOutput() : base("@")
        {
        }
    }

    public class MILogStreamOutput : MIStreamRecord
    {
        public MILogStreamOutput() : base("&")
        {
        }
    }
}

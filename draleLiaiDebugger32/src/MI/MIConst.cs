using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// A quoted string value. The parser stores it with quotes and octal escapes decoded, while
    /// escapes such as \n and \t stay as backslash plus letter.
    /// </summary>
    public class MIConst : MIValue
    {
        String cstring = "";

        public MIConst()
        {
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
        /// The text with \t, \n, \\ and \" turned into the characters they stand for, e.g.
        /// "push\t{r7}" written with a backslash and a t gives "push", a tab, "{r7}". Any other
        /// backslash is kept as it is.
        /// </summary>
        public String GetString()
        {
            StringBuilder buf = new StringBuilder();
            for (int i = 0; i < cstring.Length; i++)
            {
                char c = cstring[i];
                if (c == '\\' && i + 1 < cstring.Length)
                {
                    char n = cstring[i + 1];
                    if (n == 't')
                    {
                        buf.Append('\t');
                        i++;
                        continue;
                    }
                    if (n == 'n')
                    {
                        buf.Append('\n');
                        i++;
                        continue;
                    }
                    if (n == '\\' || n == '"')
                    {
                        buf.Append(n);
                        i++;
                        continue;
                    }
                }
                buf.Append(c);
            }
            return buf.ToString();
        }

        public void Reindex()
        {
        }

        public String toString()
        {
            return "\"" + cstring + "\"";
        }
    }
}

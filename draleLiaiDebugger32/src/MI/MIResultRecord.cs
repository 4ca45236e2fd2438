using System;
using System.Text;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// The "^class,results" line of a reply, with the token that prefixed it.
    /// </summary>
    public class MIResultRecord
    {
        public enum ResultClass
        {
            RC_Done,
            RC_Running,
            RC_Connected,
            RC_Error,
            RC_Exit
        }

        static MIResult[] null_results = new MIResult[] { };
        int token = -1;
        String result_class = "";
        ResultClass result_class_id = ResultClass.RC_Error;
        MIResult[] results = null;

        public MIResultRecord()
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

        public ResultClass GetResultClassID()
        {
            return result_class_id;
        }

        /// <summary>
        /// Takes the class as GDB writes it ("done", "running", "connected", "error" or "exit").
        /// Any other text counts as an error.
        /// </summary>
        public void SetResultClass(String cls)
        {
            result_class = cls;
            switch (cls)
            {
                case "done":
                    result_class_id = ResultClass.RC_Done;
                    break;
                case "running":
                    result_class_id = ResultClass.RC_Running;
                    break;
                case "connected":
                    result_class_id = ResultClass.RC_Connected;
                    break;
                case "exit":
                    result_class_id = ResultClass.RC_Exit;
                    break;
                default:
                    result_class_id = ResultClass.RC_Error;
                    break;
            }
        }

        /// <summary>
        /// Never null: a bare "^done" gives an empty array.
        /// </summary>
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

        public String toString()
        {
            StringBuilder buf = new StringBuilder();
            // A record without a token (-1) is printed without one.
            if (token != -1)
            {
                buf.Append(token);
            }
            buf.Append('^').Append(result_class);
            foreach (MIResult r in GetMIResults())
            {
                buf.Append(',').Append(r.toString());
            }
            return buf.ToString();
        }
    }
}

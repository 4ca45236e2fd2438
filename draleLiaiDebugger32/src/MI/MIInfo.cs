/*
 * Base for the parsed views of one MIOutput: it keeps the output and answers status questions from
 * its result record. Each status query compares the result record's class and returns false when
 * there is no output or no result record. Subclasses use the protected constructor, set miOutput
 * themselves and then parse; MIInfoLine overrides IsDone with its own meaning.
 */
using System;

namespace draleLia.iDebugger32.MI
{
    public class MIInfo
    {
        protected MIOutput miOutput = null;

        protected MIInfo()
        {
        }

        public MIInfo(MIOutput record)
        {
            miOutput = record;
        }

        public MIOutput GetMIOutput()
        {
            return miOutput;
        }

        public virtual bool IsDone()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Done);
        }

        public bool IsRunning()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Running);
        }

        public bool IsConnected()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Connected);
        }

        public bool IsError()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Error);
        }

        public bool IsExit()
        {
            return IsResultClass(MIResultRecord.ResultClass.RC_Exit);
        }

        public virtual String toString()
        {
            if (miOutput != null)
            {
                return miOutput.toString();
            }
            return "";
        }
        private bool IsResultClass(MIResultRecord.ResultClass rc)
        {
            if (miOutput != null)
            {
                MIResultRecord rr = miOutput.GetMIResultRecord();
                if (rr!=null)
                {
                    return rr.GetResultClassID()==rc;
                }
            }
            return false;

        }

        /// <summary>
        /// Returns the text of the first result whose name starts with msg and whose value is a
        /// constant, or the empty string.
        /// </summary>
        public String GetErrorMsg()
        {
            if (miOutput != null)
            {
                MIResultRecord rr = miOutput.GetMIResultRecord();
                if (rr != null)
                {
                    MIResult[] rs = rr.GetMIResults();
                    for (int i = 0; i < rs.Length; i++)
                    {
                        String variable = rs[i].GetVariable();
                        if (variable.StartsWith("msg"))
                        {
                            MIValue value = rs[i].GetMIValue();
                            if (value.GetType().Name == "MIConst")
                            {
                                return ((MIConst)value).GetCString();
                            }
                        }
                    }
                }
            }

            return "";
        }



    }
}

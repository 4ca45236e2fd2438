/*
 * Extracts the line number, file name and address range of a source line from console text in the
 * output, and records when no line information exists. The constructor calls Parse, which checks
 * the real result class through base.IsDone. For a done record it looks for a record containing
 * Line, a quote and starts at address, and hands it to ParseFile, which fills line_info with the
 * help of GetNumber. IsDone is overridden to mean that a usable answer was found, not that the
 * command finished.
 */
namespace draleLia.iDebugger32.MI
{
    class MIInfoLine : MIInfo
    {

        /// <summary>
        /// Stays null until ParseFile succeeds, and is explicitly null when an error reports the
        /// function as not defined.
        /// </summary>
        private Line line_info = null;
        private bool has_return = false;
        private bool no_line = false;

        public MIInfoLine(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public Line GetLineInfo()
        {
            return line_info;
        }

        /// <summary>
        /// True after a successful ParseFile or after the not-defined error, so callers can treat
        /// that error as an answer with no line.
        /// </summary>
        public override bool IsDone()
        {
            return has_return;
        }

        public bool IsNoLine()
        {
            return no_line;
        }


        /// <summary>
        /// Scans records in order and stops at the first one that yields a line or reports no line
        /// number information; a matching record that ParseFile rejects does not stop the scan.
        /// </summary>
        public void Parse()
        {
            if (base.IsDone())
            {
                MIOutput mo = GetMIOutput();
                MIOOBRecord[] oobs = mo.GetMIOOBRecords();
                Line line = new Line();
                if (oobs != null)
                {
                    for (int i = 0; i < oobs.Length; i++)
                    {
                        MIOOBRecord oob = oobs[i];
                        string value = oob.toString();
                        if (value.IndexOf("Line") != -1 && value.IndexOf('"') != -1 && value.IndexOf("starts at address") != -1)
                        {
                            if (this.ParseFile(value))
                            {
                                has_return = true;
                                return;
                            }
                        }
                        else if (value.IndexOf("No line number information available for address") != -1)
                        {
                            this.no_line = true;
                            return;
                        }
                    }
                }
            }
            else if (IsError())
            {
                MIOutput mo = GetMIOutput();
                MIOOBRecord[] oobs = mo.GetMIOOBRecords();
                if (oobs != null)
                {
                    for (int i = 0; i < oobs.Length; i++)
                    {
                        MIOOBRecord oob = oobs[i];
                        string value = oob.toString();
                        if (value.IndexOf("function") !=-1 && value.IndexOf("not defined") != -1)
                        {
                            has_return = true;
                            line_info = null;
                            return;
                        }
                    }
                }
            }

        }

        public bool ParseFile(string value)
        {
            Line line = new Line();
            string str = "";

            int pos = value.IndexOf("Line ");
            if (pos!=-1)
            {
                value = value.Substring(pos + 5);
                str = GetNumber(value, ref pos);
                try
                {
                    line.LineNo=(System.Convert.ToInt32(str));
                }
                catch (System.Exception)
                {
                    return false;
                }
                value = value.Substring(pos);
            }
            else
            {
                return false;
            }

            pos = value.IndexOf('"');
            if (pos != -1)
            {
                value = value.Substring(pos + 1);
                pos = value.IndexOf('"');
                if (pos != -1)
                {
                    line.FileName = value.Substring(0, pos).Trim();
                    value = value.Substring(pos);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            pos = value.IndexOf("starts at address ");
            if (pos != -1)
            {
                value = value.Substring(pos + 18);
                str = GetNumber(value, ref pos);
                try
                {
                    // GetNumber keeps the x of 0x because it is a letter, and base 16 conversion
                    // accepts that prefix.
                    line.StartAddress=(System.Convert.ToInt32(str, 16));
                }
                catch (System.Exception)
                {
                    return false;
                }
                value = value.Substring(pos);
            }

            pos = value.IndexOf("ends at ");
            if (pos != -1)
            {
                value = value.Substring(pos + 8);
                str = GetNumber(value, ref pos);
                try
                {
                    line.EndAddress=(System.Convert.ToInt32(str, 16));
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
       

            line_info = line;
            return true;
        }

        /// <summary>
        /// Collects letters and digits from the start of str and stops at the first other
        /// character. pos returns how many were taken so the caller can cut them off: "42 of" gives
        /// "42" and pos 2.
        /// </summary>
        public string GetNumber(string str, ref int pos)
        {
            string number = "";
            pos = 0;
            foreach (char c in str)
            {
                if (char.IsLetterOrDigit(c))
                {
                    number += c;
                }
                else
                {
                    break;
                }
                pos++;
            }
            return number;
        }
    }
}

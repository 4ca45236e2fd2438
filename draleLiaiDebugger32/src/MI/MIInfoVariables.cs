/*
 * Builds, for each source file, the list of global variable declarations found in the console text
 * of a done output. MIInfoVariables.Parse walks the records as a small state machine: a File
 * header makes the next record the file name, assembly files are skipped, and in a C file each
 * declaration line is handed to MIGlobalVariable. Its regular expression splits out static, type,
 * name and array size. Declarations the expression cannot read, and lines still inside braces, are
 * not stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace draleLia.iDebugger32.MI
{
    internal class MIGlobalVariable
    {
        /// <summary>
        /// The declaration must end in a semicolon and a literal backslash-n, as the parser leaves
        /// escapes. For static int counter[4];\n this gives static, type "int " with its trailing
        /// space, name counter and array [4]. For char *p;\n the type is "char *" and the name is
        /// p.
        /// </summary>
        static Regex regex = new Regex(@"(?<static>(static )?)(?<volatile>(volatile )?)(?<type>.+[ ( *)]{1})((?<name>[_a-zA-Z]+\w*)(?<array>(\[\d+\])?)){1};\\n");
        string type = null;
        bool is_static = false;
        string name = "";
        string file = null;
        public MIGlobalVariable(string str)
        {
            parse(str);
        }

        public string GetName()
        {
            return name;
        }

        public string GetVarType()
        {
            return type;
        }

        public bool IsStatic()
        {
            return is_static;
        }

        public string GetFile()
        {
            return file;
        }

        public void SetFile(string file)
        {
            this.file = file;
        }

        /// <summary>
        /// With no match, name stays empty and type stays null, which MIInfoVariables uses to drop
        /// the line.
        /// </summary>
        private void parse(string str)
        {
            Match match = regex.Match(str);

            if (match.Success)
            {
                var static_str = match.Result("${static}");
                if (static_str == "static ")
                {
                    is_static = true;
                }
                else
                {
                    is_static = false;
                }
                name = match.Result("${name}");
                var type_str= match.Result("${type}");
                var array_str = match.Result("${array}");
                if(array_str != "")
                {
                    // The type keeps its trailing separator, so the counter example becomes "int
                    // [4]" with two spaces.
                    this.type = type_str + " " + array_str;
                }
                else
                {
                    this.type = type_str;
                }
            }
        }

    }




    class MIInfoVariables : MIInfo
    {
        /// <summary>
        /// Keyed by the file text before the last colon; a file named by more than one header
        /// shares one list.
        /// </summary>
        Dictionary<String, List<MIGlobalVariable>> globals;
        public MIInfoVariables(MIOutput record)
        {
            miOutput = record;
            Parse();
        }

        public Dictionary<String, List<MIGlobalVariable>> GetVariables()
        {
            return globals;
        }

        private void Parse()
        {
            globals = new Dictionary<string, List<MIGlobalVariable>>(); 
            if (IsDone())
            {
                MIOutput mo = GetMIOutput();
                MIOOBRecord[] oobs = mo.GetMIOOBRecords();
                if (oobs != null)
                {
                    // 0 before the first header, 1 when a file name is expected, 2 inside a C
                    // file, and 3 inside an assembly file, whose lines are ignored until the next
                    // header.
                    int state = 0;
                    string file = "";
                    int count = 0;
                    foreach (MIOOBRecord oob in oobs)
                    {
                        string value = oob.toString();

                        if (value.StartsWith("~\""))
                        {
                            value = value.Substring(2);
                        }
                        if (value.EndsWith("\"\n"))
                        {
                            value = value.Substring(0, value.Length - 2);
                        }
                        if (value.EndsWith("\""))
                        {
                            value = value.Substring(0, value.Length - 1);
                        }

                        // A record starting with an escaped newline and Non ends the whole scan,
                        // so nothing after it is stored.
                        if (value.StartsWith("\\nNon"))
                        {
                            state = 0;
                            break;
                        }

                        // Both a real newline and the two-character escape are accepted before
                        // File.
                        if(value.StartsWith("\nFile") || value.StartsWith("\\nFile"))
                        {
                            state = 1;
                        }
                        else if(state == 1)
                        {
                            // The file name is the text before the last colon. The extension test
                            // ignores case, so both .s and .S files go to state 3.
                            file = value.Substring(0, value.LastIndexOf(':'));
                            if(Path.GetExtension(file).ToUpper() == ".S")
                            {
                                state = 3;
                            }
                            else
                            {
                                if (!globals.ContainsKey(file))
                                {
                                    List<MIGlobalVariable> list = new List<MIGlobalVariable>();
                                    globals.Add(file, list);
                                }
                                state = 2;
                            }
                            
                        }else if(state == 2)
                        {
                            // Brace depth is summed across records, so lines inside a brace body
                            // are skipped, and the record that brings the depth back to 0 is
                            // parsed.
                            count += GetBracketCount(value);

                            if(count == 0)
                            {
                                // GDB 13 starts each declaration with its line number, as in
                                // "4:\tstatic int s;\n" with the escapes as two characters.
                                MIGlobalVariable gv = new MIGlobalVariable(Regex.Replace(value, @"^\d+:\\t", ""));
                                if(gv.GetName() != "")
                                {
                                    gv.SetFile(file);
                                    globals[file].Add(gv);
                                }
                            }
                        }


                    }
                }
            }

        }

        /// <summary>
        /// Returns opening braces minus closing braces in one string; "} s;" gives -1.
        /// </summary>
        private int GetBracketCount(string s)
        {
            int count = 0;
            foreach(var c in s)
            {
                if (c == '{')
                {
                    count++;
                }else if(c == '}')
                {
                    count--;
                }
            }
            return count;
        }
    }
}

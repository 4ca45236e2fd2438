/*
 * Extracts the breakpoints and watchpoints from the result record of an insert command. The
 * constructor only stores the output; it is parsed on the first GetMIBreakpoints call, and the
 * array is then cached. Each result whose key names a breakpoint or a watchpoint kind and whose
 * value is a tuple becomes one MIBreakpoint, in output order.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    public class MIBreakInsertInfo : MIInfo
    {
        MIBreakpoint[] breakpoints;

        private void Parse()
        {
            List<MIBreakpoint> bkpts = new List<MIBreakpoint>();

            // When the command is not done, the result is an empty array. Because it is non-null,
            // later calls return it without parsing again.
            if (this.IsDone())
            {
                MIOutput output = this.GetMIOutput();
                MIResultRecord record = output.GetMIResultRecord();
                if (record != null)
                {
                    MIResult[] results = record.GetMIResults();
                    for (int rc = 0; rc < results.Length; rc++)
                    {
                        string var = results[rc].GetVariable();
                        MIValue val = results[rc].GetMIValue();
                        MIBreakpoint brpt = null;

                        // Keys are tested by prefix in this order: "wpt", "bkpt", "hw-awpt",
                        // "hw-rwpt".
                        if (var.StartsWith("wpt"))
                        {
                            //write watchpoint
                            if (val.GetType().Name == "MITuple")
                            {
                                brpt = new MIBreakpoint((MITuple)val);
                                // Every entry is marked enabled after construction, overriding
                                // whatever the tuple's enabled field set.
                                brpt.SetEnabled(true);
                                brpt.SetWriteWatchpoint(true);
                            }
                        }
                        else if (var.StartsWith("bkpt"))
                        {
                            //breakpoint
                            if (val.GetType().Name == "MITuple")
                            {
                                brpt = new MIBreakpoint((MITuple)val);
                                brpt.SetEnabled(true);
                            }
                        }
                        else if (var.StartsWith("hw-awpt"))
                        {
                            //access watchpoint
                            if (val.GetType().Name == "MITuple")
                            {
                                brpt = new MIBreakpoint((MITuple)val);
                                // SetAccessWatchpoint also sets the general watchpoint flag. The
                                // parsed type alone never sets the access flag.
                                brpt.SetAccessWatchpoint(true);
                                brpt.SetEnabled(true);
                            }
                        }
                        else if (var.StartsWith("hw-rwpt"))
                        {
                            //read watchpoint
                            if (val.GetType().Name == "MITuple")
                            {
                                brpt = new MIBreakpoint((MITuple)val);
                                brpt.SetReadWatchpoint(true);
                                brpt.SetEnabled(true);
                            }
                        }

                        // Other keys, and values that are not tuples, leave brpt null and are
                        // dropped.
                        if (brpt != null)
                        {
                            bkpts.Add(brpt);
                        }
                    }
                }
            }
            breakpoints = bkpts.ToArray();
        }

        public MIBreakInsertInfo(MIOutput record)
        {
            miOutput = record;
        }

        public MIBreakpoint[] GetMIBreakpoints()
        {
            if (breakpoints == null)
            {
                Parse();
            }
            return breakpoints;
        }
    }
}

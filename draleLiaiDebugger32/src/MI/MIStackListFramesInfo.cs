/*
 * Pulls the frames out of a stack listing reply. The constructor stores the output in the MIInfo
 * field, and only when IsDone holds does it walk the stack results and wrap each frame tuple in an
 * MIFrame.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// The frames of a "^done,stack=[frame={...},...]" reply, innermost first. Empty when the
    /// reply is not done.
    /// </summary>
    public class MIStackListFramesInfo : MIInfo
    {
        MIFrame[] frames;

        public MIStackListFramesInfo(MIOutput output)
        {
            miOutput = output;
            List<MIFrame> list = new List<MIFrame>();
            if (IsDone())
            {
                foreach (MIResult r in output.GetMIResultRecord().GetMIResults())
                {
                    if (r.GetVariable() == "stack" && r.GetMIValue() is MIList)
                    {
                        // Only the list's named results are read, not its bare values. Entries not
                        // named frame, or whose value is not a tuple, are skipped.
                        foreach (MIResult f in ((MIList)r.GetMIValue()).GetMIResults())
                        {
                            if (f.GetVariable() == "frame" && f.GetMIValue() is MITuple)
                            {
                                list.Add(new MIFrame((MITuple)f.GetMIValue()));
                            }
                        }
                    }
                }
            }
            frames = list.ToArray();
        }

        public MIFrame[] GetMIFrames()
        {
            return frames;
        }
    }
}

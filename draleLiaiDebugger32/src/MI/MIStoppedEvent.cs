using System;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// Reads the frame of a "*stopped" exec record.
    /// </summary>
    public class MIStoppedEvent
    {
        MIFrame frame = null;

        public MIStoppedEvent(MIExecAsyncOutput record)
        {
            foreach (MIResult r in record.GetMIResults())
            {
                if (r.GetVariable() == "frame" && r.GetMIValue() is MITuple)
                {
                    frame = new MIFrame((MITuple)r.GetMIValue());
                    break;
                }
            }
        }

        /// <summary>
        /// Null when the record carries no frame, e.g. a stop reported with only a reason.
        /// </summary>
        public MIFrame GetFrame()
        {
            return frame;
        }
    }
}

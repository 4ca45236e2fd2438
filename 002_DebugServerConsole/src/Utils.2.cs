using IESDebugger;
using DebugServerConsole.DebugVisualizer;

namespace DebugServerConsole
{
    /// <summary>
    /// Values skip 0, 5 and 6.
    /// </summary>
    internal enum HRCCCore
    {
        AReg=1,
        BReg=2,
        CurrentPC=3,
        LastPC=4,
        Cycle=7
    }

    public enum CoreType
    {
        HRCC = 0,
        Cortex_M = 5,
        RISCV = 10
    }
}

/*
 * Groups three public integer address fields, with no behavior of its own.
 */
namespace DebugServerConsole
{
    public class DWT
    {
        public int compAddress;
        public int maskAddr;
        public int funcAddr;
    }
}

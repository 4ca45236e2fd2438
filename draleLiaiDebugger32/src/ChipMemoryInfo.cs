/*
 * Describes a chip's memory: default ROM and RAM sizes and a table of sections keyed by start
 * address; the constructor adds one ROM section at 0 spanning 0x10000 bytes with 0x100-byte pages.
 */
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    class ChipMemoryInfo
    {
        internal class SectionInfo
        {
            public uint start_addr;
            public uint size;
            public uint page_size;
        }

        internal uint rom_size = 0x00010000;
        internal uint ram_size = 0x00001000;
        internal Dictionary<uint, SectionInfo> sec_infos = new Dictionary<uint, SectionInfo>();
        internal ChipMemoryInfo()
        {
            SectionInfo rom_0 = new SectionInfo();
            rom_0.start_addr = 0x00000000;
            rom_0.page_size = 0x100;
            rom_0.size = 0x00010000;
            sec_infos.Add(rom_0.start_addr, rom_0);
        }
    }
}

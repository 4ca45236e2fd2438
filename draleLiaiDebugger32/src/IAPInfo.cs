/*
 * Holds the entry offsets and RAM window of a flash routine (init, erase, program, uninit) and the
 * sector layout that routine declares. LoadFromMap replaces the default entry offsets with
 * addresses read from the .map file next to filename. LoadSectors then reads a device descriptor
 * at offset iap_flash_device from a HexFile whose fill_jlink_buf has already run. It expands that
 * descriptor into inclusive (first, last) address ranges in sectors.
 */
using System;
using System.IO;
using System.Collections.Generic;
namespace draleLia.iDebugger32
{
    class IAPInfo
    {
        public string filename = "";
        public uint iap_init = 0x1;
        public uint iap_erase = 0x41;
        public uint iap_erase_sector = 0x87;
        public uint iap_program_page = 0xD5;
        public uint iap_uninit = 0x21;
        public uint iap_verify = 0x3;
        public uint iap_flash_device = 0x1B0;
        public uint ram_start = 0x20000000;
        public uint iap_end_addr = 0x20000800;

        /// <summary>
        /// Byte offsets from iap_flash_device into the descriptor: the flash base address, the
        /// flash size, and the start of the sector table.
        /// </summary>
        public const uint flash_address_offset = 0x84;
        public const uint flash_size_offset = 0x88;
        public const uint sector_offset = 0xA0;
        public List<Tuple<uint, uint>> sectors;

        /// <summary>
        /// Returns the hex number that starts at the first "0x" in the line and ends at the next
        /// space, so "Init 0x00000001 Code" gives 1. It returns 0 when there is no "0x", no later
        /// space, or the digits do not parse.
        /// </summary>
        private uint get_address(string str)
        {
            string temp;
            uint ret;
            try
            {
                temp = str.Substring(str.IndexOf("0x"));
                temp = temp.Substring(0, temp.IndexOf(' '));
                ret = Convert.ToUInt32(temp, 16);
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }

        /// <summary>
        /// Scans the map file with a state machine. State 0 looks for the "Image Symbol Table"
        /// heading, state 1 reads symbol lines, state 2 follows the first line of '=' signs, and
        /// state 3 follows a symbol whose address read as 0. States 2 and 3 ignore the rest of the
        /// file. Returns true only if state 2 was reached; fields updated before a failure keep
        /// their new values.
        /// </summary>
        public bool LoadFromMap()
        {
            if (filename == "")
            {
                return false;
            }
            string map_file = Path.ChangeExtension(filename, ".map");
            if (!File.Exists(map_file))
            {
                return false;
            }
            StreamReader reader = new StreamReader(map_file);
            int state = 0;
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                switch (state)
                {
                    case 0:
                        if (line.Trim() == "Image Symbol Table")
                        {
                            state = 1;
                        }
                        break;
                    case 1:
                        // Each name is matched at the start of the trimmed line together with its
                        // trailing spaces, so a longer symbol such as InitX does not match.
                        if (line.Trim().StartsWith("Init  "))
                        {
                            iap_init = get_address(line);
                            if (iap_init == 0)
                            {
                                state = 3;
                            }
                            // continue skips the separator check for a line already taken as a
                            // symbol.
                            continue;
                        }
                        if (line.Trim().StartsWith("EraseSector   "))
                        {
                            iap_erase_sector = get_address(line);
                            if (iap_erase_sector == 0)
                            {
                                state = 3;
                            }
                            continue;
                        }
                        if (line.Trim().StartsWith("UnInit "))
                        {
                            iap_uninit = get_address(line);
                            if (iap_uninit == 0)
                            {
                                state = 3;
                            }
                            continue;
                        }
                        if (line.Trim().StartsWith("EraseChip   "))
                        {
                            iap_erase = get_address(line);
                            if (iap_erase == 0)
                            {
                                state = 3;
                            }
                            continue;
                        }
                        if (line.Trim().StartsWith("ProgramPage  "))
                        {
                            iap_program_page = get_address(line);
                            if (iap_program_page == 0)
                            {
                                state = 3;
                            }
                            continue;
                        }
                        if (line.Trim().StartsWith("FlashDevice  "))
                        {
                            iap_flash_device = get_address(line);
                            if (iap_flash_device == 0)
                            {
                                state = 3;
                            }
                            continue;
                        }
                        if (line.StartsWith("================================="))
                        {
                            state = 2;
                        }
                        break;
                    case 2:
                        break;
                    case 3:
                        break;
                }
            }
            reader.Close();
            if (state != 2)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads through iap_file.get_jlink_data_u32 at buffer index iap_flash_device plus the
        /// descriptor offsets. The sector table is a run of (size, address) word pairs ended by a
        /// pair in which both words are 0xFFFFFFFF.
        /// </summary>
        public bool LoadSectors(HexFile iap_file)
        {
            sectors = new List<Tuple<uint, uint>>();
            List<Tuple<uint, uint>> sector_info = new List<Tuple<uint, uint>>();
            uint flash_address = iap_file.get_jlink_data_u32(flash_address_offset + iap_flash_device);
            uint flash_size = iap_file.get_jlink_data_u32(flash_size_offset + iap_flash_device);
            uint flash_end_addr = flash_address + flash_size - 1;
            uint sector_pos = iap_flash_device + sector_offset;
            uint cur_size;
            uint cur_address;
            while (true)
            {
                cur_size = iap_file.get_jlink_data_u32(sector_pos);
                sector_pos += 4;
                cur_address = iap_file.get_jlink_data_u32(sector_pos);
                sector_pos += 4;
                if (cur_size == 0xFFFFFFFF && cur_address == 0xFFFFFFFF)
                {
                    break;
                }
                sector_info.Add(new Tuple<uint, uint>(cur_size, cur_address));
            }
            var it = sector_info.GetEnumerator();
            Tuple<uint, uint> one_info;
            Tuple<uint, uint> one_sector;
            uint n;
            // Each table entry repeats in steps of its size until the next entry's address is
            // reached. The last entry repeats until a sector ends at or past flash_end_addr, and
            // every entry yields at least one sector. For example, entries (0x400, 0x0) and
            // (0x1000, 0x2000) with flash 0 to 0x3FFF give eight 0x400-byte sectors up to 0x1FFF,
            // then 0x2000-0x2FFF and 0x3000-0x3FFF. An empty table leaves sectors empty.
            if (it.MoveNext() == true)
            {
                one_info = it.Current;
                while (it.MoveNext() == true)
                {
                    n = 0;
                    do
                    {
                        uint start_addr = one_info.Item2 + n * one_info.Item1;
                        uint end_addr = start_addr + one_info.Item1 - 1;
                        one_sector = new Tuple<uint, uint>(start_addr, end_addr);
                        sectors.Add(one_sector);
                        n++;
                    } while (one_sector.Item2 + 1 < it.Current.Item2);
                    one_info = it.Current;
                }
                n = 0;
                do
                {
                    uint start_addr = one_info.Item2 + n * one_info.Item1;
                    uint end_addr = start_addr + one_info.Item1 - 1;
                    one_sector = new Tuple<uint, uint>(start_addr, end_addr);
                    sectors.Add(one_sector);
                    n++;
                } while (one_sector.Item2 < flash_end_addr);
            }
            return true;
        }
    }
}

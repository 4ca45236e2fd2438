/*
 * Loads an Intel HEX file into address-sorted data records and serves them back in pieces for
 * flash programming. load_hex reads each ':' line into raw bytes, parse_hex validates the records
 * and stores the data records in address order, and check_sum totals them. There are two read-out
 * paths. get_frame_data merges contiguous records into frames of up to m_frame_size bytes.
 * Otherwise fill_jlink_buf must run first to build a flat image, which get_jlink_frame_data,
 * get_jlink_data_sectors and get_jlink_data_u32 then read. m_position and m_jlink_cur_pos carry
 * progress from one call to the next.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace draleLia.iDebugger32
{
    public class HexFile
    {
        /// <summary>
        /// One data record: its absolute address, its payload, and the byte count from the record
        /// header. Compare orders parts by address alone, so two parts at the same address compare
        /// as 0.
        /// </summary>
        public class Part
        {
            public uint address = 0;
            public byte[] buf = null; // at most 255 bytes
            public uint length = 0;

            public Part() { }
            public static int Compare(Part a, Part b)
            {
                if (a.address < b.address)
                    return -1;
                else if (a.address == b.address)
                    return 0;
                else
                    return 1;
            }

        }
        public string m_filename = "";
        protected List<byte[]> m_src_buf; // hex file raw data without ':'
        protected byte m_fill;
        protected uint m_position;
        /// <summary>
        /// Keyed by sort index 0, 1, 2... rather than by address, so walking the keys in order
        /// visits the records in ascending address order.
        /// </summary>
        protected Dictionary<uint, Part> m_program_data;
        protected Dictionary<uint, Part> m_eeprom_data;
        protected uint m_check_sum;
        protected uint m_rom_size;
        /// <summary>
        /// Flat image built by fill_data: it is prefilled with m_fill and indexed by address minus
        /// the first record's address.
        /// </summary>
        protected byte[] m_full_data;
        /// <summary>
        /// After parse_hex, one past the end of the highest-addressed record.
        /// </summary>
        protected uint m_max_valid_addr;
        protected uint m_start_addr;
        protected uint m_end_addr;
        /// <summary>
        /// short is used so that -1 can mark a gap that no byte value from 0 to 255 can be confused
        /// with.
        /// </summary>
        protected short[] m_jlink_buf; // -1表示不需要烧写
        protected uint m_jlink_start_addr;
        protected uint m_jlink_end_addr;
        /// <summary>
        /// Next address that get_jlink_frame_data reads from; fill_jlink_buf resets it to
        /// m_jlink_start_addr.
        /// </summary>
        protected uint m_jlink_cur_pos;
        /// <summary>
        /// Upper bound in bytes on a frame for both frame readers; load_hex sets it.
        /// </summary>
        protected uint m_frame_size;

        public HexFile()
        {
            m_filename = "";
            m_src_buf = new List<byte[]>();
            m_program_data = new Dictionary<uint, Part>();
            m_eeprom_data = new Dictionary<uint, Part>();
            m_position = 0;
            m_fill = 0;
            m_check_sum = 0;
            m_start_addr = 0;
            m_end_addr = 0;
            m_full_data = null;
            m_max_valid_addr = 0;
            m_frame_size = 0; // IAP only
            m_jlink_buf = null; // JLink only
            m_jlink_start_addr = 0;
        }
        /// <summary>
        /// Returns a single Part that places the two bytes 0x00, 0xBE at break_addr, with length 2
        /// to match the buffer.
        /// </summary>
        public Part[] GetGDBCmd(uint start_addr, uint break_addr)
        {
            List<Part> gdb_cmds = new List<Part>();
            Part cmd = null;
            cmd = new Part();
            cmd.address = break_addr;
            cmd.buf = new byte[2] { 0x00, 0xBE };
            cmd.length = 2;
            gdb_cmds.Add(cmd);
            return gdb_cmds.ToArray();
        }
        /// <summary>
        /// Writes each raw record back as ':' followed by two uppercase hex digits per byte, one
        /// record per line. The checksum byte is part of the stored bytes, so it is written out
        /// unchanged.
        /// </summary>
        private void save_to_file(string filename)
        {
            string content = "";
            foreach (byte[] part_buf in m_src_buf)
            {
                content += ":";
                foreach (byte b in part_buf)
                {
                    string str = Convert.ToString(b, 16).ToUpper();
                    // Prefixing "00" and keeping the last two characters pads single digits, so
                    // 0xA becomes "0A".
                    str = ("00" + str);
                    str = str.Substring(str.Length - 2);
                    content += str;
                }
                content += "\n";
            }
            StreamWriter sw = new StreamWriter(filename);
            sw.Write(content);
            sw.Close();
        }
        /// <summary>
        /// Stores the settings, then collects every line that starts with ':' after trimming; other
        /// lines are skipped. Returns true only if the file exists, parse_hex accepts every record,
        /// and m_program_data or m_eeprom_data ends up non-empty; only in that case does check_sum
        /// run.
        /// </summary>
        public bool load_hex(string filename, uint rom_size, byte fill, uint start, uint end, uint frame_size)
        {
            m_start_addr = start;
            m_end_addr = end;
            m_filename = filename;
            m_frame_size = frame_size;
            if (File.Exists(filename))
            {
                StreamReader reader = new StreamReader(m_filename);
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        break;
                    line = line.Trim();
                    if (line.Length <= 0 || line[0] != ':')
                    {
                        continue;
                    }
                    // The hex text after ':' is converted to bytes, with the trailing checksum
                    // byte included.
                    m_src_buf.Add(get_data(line.Substring(1)));
                }
                reader.Close();
                m_position = 0;
                m_rom_size = rom_size;
                m_fill = fill;
                if (parse_hex() && (m_program_data.Count != 0 || m_eeprom_data.Count != 0))
                {
                    check_sum();
                    return true;
                }
                else
                    return false;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Needs at least one data record, because key 0 must exist. Buffer index = address minus
        /// the lowest record address aligned down to 4, and -1 marks bytes not to program. Bytes at
        /// index m_rom_size or beyond are dropped.
        /// </summary>
        public void fill_jlink_buf()
        {
            m_jlink_buf = new short[m_rom_size];
            for (int i = 0; i < m_rom_size; i++)
            {
                m_jlink_buf[i] = -1; // no need to update
            }
            // Key 0 holds the lowest address, because parse_hex stored the records in sorted
            // order.
            m_jlink_start_addr = m_program_data[0].address;
            // The start is aligned down to 4 before the buffer is indexed from it, e.g. 0x1002
            // gives 0x1000.
            while (m_jlink_start_addr % 4 != 0)
            {
                m_jlink_start_addr--;
            }
            m_jlink_end_addr = m_jlink_start_addr;
            foreach (Part part in m_program_data.Values)
            {
                for (uint i = 0; i < part.buf.Length; i++)
                {
                    if (i + part.address - m_jlink_start_addr < m_rom_size)
                    {
                        m_jlink_buf[part.address + i - m_jlink_start_addr] = part.buf[i];
                        // After the loop, this holds the address of the last byte written in
                        // enumeration order.
                        m_jlink_end_addr = part.address + i;
                    }
                }
            }
            // End becomes one past the last stored byte, then aligned up to 4, e.g. last byte
            // 0x1005 gives 0x1008.
            m_jlink_end_addr += 1;
            while (m_jlink_end_addr % 4 != 0)
            {
                m_jlink_end_addr++;
            }
            // Reading restarts at the aligned start, so the next get_jlink_frame_data call returns
            // the first frame.
            m_jlink_cur_pos = m_jlink_start_addr;
        }
        /// <summary>
        /// Returns the next slice of the flat image, starting at m_jlink_cur_pos. A slice holds at
        /// most m_frame_size bytes and never goes past m_jlink_end_addr, and gap entries (-1) are
        /// sent as 0xFF. start_addr receives the slice's address, and the position moves past the
        /// slice. When skip_empty is true, a slice made only of gap entries is discarded and the
        /// following slice is read instead.
        /// </summary>
        public byte[] get_jlink_frame_data(ref uint start_addr, ref byte percent, ref bool is_continue, bool skip_empty = false)
        {
            List<byte> ret_data = new List<byte>();
            while (true)
            {
                ret_data.Clear();
                start_addr = m_jlink_cur_pos;
                // has_data stays true only when every entry in the slice is -1; a single byte to
                // program sets it false.
                bool has_data = true;
                uint end_pos = Math.Min(m_jlink_cur_pos + m_frame_size, m_jlink_end_addr);
                for (uint l = start_addr - m_jlink_start_addr; l < end_pos - m_jlink_start_addr; l++)
                {
                    if (m_jlink_buf[l] == -1)
                    {
                        ret_data.Add(0xFF);
                    }
                    else
                    {
                        has_data = false;
                        ret_data.Add((byte)m_jlink_buf[l]);
                    }
                }
                m_jlink_cur_pos = end_pos;
                if (!skip_empty || !has_data)
                {
                    break;
                }
            }
            if (m_jlink_cur_pos < m_jlink_end_addr)
            {
                is_continue = true;
                // Percent is the share of the image already passed. For example, start 0x1000, end
                // 0x1400 and position 0x1100 give 25.
                percent = (byte)((float)(m_jlink_cur_pos - m_jlink_start_addr) / (m_jlink_end_addr - m_jlink_start_addr) * 100);
            }
            else
            {
                is_continue = false;
                percent = 100;
            }
            return ret_data.ToArray();
        }
        /// <summary>
        /// Keeps, in input order, each sector whose inclusive index range holds at least one byte
        /// to program. Sector bounds are used directly as m_jlink_buf indices, so they must stay
        /// below m_rom_size.
        /// </summary>
        public List<Tuple<uint, uint>> get_jlink_data_sectors(List<Tuple<uint, uint>> all_sectors)
        {
            List<Tuple<uint, uint>> required_sectors = new List<Tuple<uint, uint>>();
            foreach (var one_sector in all_sectors) // 从头到尾扫描sector
            {
                bool has_data = false;
                for (uint i = one_sector.Item1; i <= one_sector.Item2; i++)
                {
                    if (m_jlink_buf[i] != -1)
                    {
                        // 要烧写的数据落到这个扇区里了
                        has_data = true;
                        break;
                    }
                }
                if (has_data)
                {
                    required_sectors.Add(one_sector);
                }
            }
            return required_sectors;
        }
        /// <summary>
        /// Reads the four buffer entries starting at index address, turning gaps into 0xFF, and
        /// combines them in the machine's byte order through BitConverter. All four indices must be
        /// below m_rom_size.
        /// </summary>
        public uint get_jlink_data_u32(uint address)
        {
            byte[] buf = new byte[4];
            for (uint i = 0; i < 4; i++)
            {
                if (m_jlink_buf[i + address] == -1)
                {
                    buf[i] = 0xFF;
                }
                else
                {
                    buf[i] = (byte)m_jlink_buf[i + address];
                }
            }
            return BitConverter.ToUInt32(buf, 0);
        }
        /// <summary>
        /// Builds m_full_data. Every byte starts as m_fill, then each record is copied to its
        /// address minus the first record's address, and bytes at offset m_rom_size or beyond are
        /// dropped. Finally m_position is set to m_start_addr. Any exception ends the method early
        /// and is not passed on to the caller.
        /// </summary>
        protected void fill_data()
        {
            try
            {
                m_full_data = new byte[m_rom_size];
                for (int i = 0; i < m_rom_size; i++)
                {
                    m_full_data[i] = m_fill;
                }
                uint base_addr = m_program_data[0].address;
                foreach (Part part in m_program_data.Values)
                {
                    for (int i = 0; i < part.buf.Length; i++)
                    {
                        if (i + part.address < m_rom_size + base_addr)
                        {
                            m_full_data[part.address - base_addr + i] = part.buf[i];
                        }
                    }
                }
                m_position = m_start_addr;
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Converts hex text to bytes two digits at a time, high digit first, so "1A" gives 0x1A. A
        /// character that is not a hex digit counts as 0, and an odd final digit is dropped.
        /// </summary>
        private byte[] get_data(string str)
        {
            List<byte> ret = new List<byte>();
            bool is_high = true;
            byte total = 0;
            foreach (byte b in str)
            {
                byte cur_byte;
                if (b >= '0' && b <= '9')
                {
                    cur_byte = (byte)(b - '0');
                }
                else if (b >= 'A' && b <= 'F')
                {
                    cur_byte = (byte)(b - 'A' + 10);
                }
                else if (b >= 'a' && b <= 'f')
                {
                    cur_byte = (byte)(b - 'a' + 10);
                }
                else
                {
                    cur_byte = 0;
                }
                if (is_high)
                {
                    total = (byte)((cur_byte << 4) & 0xF0);
                }
                else
                {
                    total = (byte)(total | (cur_byte & 0x0F));
                    ret.Add(total);
                    total = 0;
                }
                is_high = !is_high;
            }
            return ret.ToArray();
        }
        /// <summary>
        /// Returns a new array of len bytes copied from buf, starting at offset.
        /// </summary>
        private byte[] copy_data(byte[] buf, uint offset, uint len)
        {
            byte[] ret_buf = new byte[len];
            for (int i = 0; i < len; i++)
            {
                ret_buf[i] = buf[offset + i];
            }
            return ret_buf;
        }
        public uint get_check_sum()
        {
            return m_check_sum;
        }
        /// <summary>
        /// Starts at record m_position and merges the records that follow, as long as each one
        /// begins exactly where the previous one ends and the total stays within m_frame_size. For
        /// example, 16-byte records at 0x00, 0x10 and 0x20 with m_frame_size 32 give one 32-byte
        /// frame at 0x00, and the third record is left for the next call. The first record is taken
        /// even if it is larger than the frame size. m_position must be below the record count, or
        /// the lookup throws.
        /// </summary>
        public virtual byte[] get_frame_data(ref uint start_addr, ref byte percent, ref bool is_continue)
        {
            uint length = 0;
            uint pos = m_position;
            uint addr = 0;
            is_continue = true;
            addr = m_program_data[m_position].address;
            start_addr = addr;
            length = m_program_data[m_position].length;
            pos = m_position + 1; // pos当前指向的数据还没有加入进去
            for (; pos < m_program_data.Count; pos++)
            {
                if (addr + length == m_program_data[pos].address && (length + m_program_data[pos].length <= m_frame_size))
                {
                    length += m_program_data[pos].length;
                }
                else
                {
                    break;
                }
            }
            byte[] ret = new byte[length];
            length = 0;
            for (uint i = m_position; i < pos; i++)
            {
                m_program_data[i].buf.CopyTo(ret, length);
                length += (uint)m_program_data[i].buf.Length;
            }
            m_position = pos;
            if (m_position >= m_program_data.Count)
            {
                is_continue = false;
            }
            // Percent counts records, not bytes: with 3 of 4 records consumed it is 75.
            percent = (byte)((float)m_position / (float)m_program_data.Count * 100.0);
            return ret;
        }
        /// <summary>
        /// Adds every data byte to m_check_sum, which is not reset first. It then adds m_fill once
        /// for each byte in the range from m_start_addr to m_end_addr that no data covers. For
        /// example, bytes 1, 2 and 3 in an 8-byte range with fill 0xFF give 6 + 5 * 0xFF = 1281.
        /// The uint sums wrap on overflow.
        /// </summary>
        protected virtual void check_sum()
        {
            uint valid_bytes = 0;
            foreach (uint addr in m_program_data.Keys)
            {
                foreach (byte b in m_program_data[addr].buf)
                {
                    m_check_sum += b;
                    valid_bytes++;
                }
            }
            m_check_sum += (m_end_addr - m_start_addr - valid_bytes) * m_fill;
        }
        /// <summary>
        /// Decodes each raw record: byte 0 is the data count, bytes 1-2 are the big-endian address,
        /// byte 3 is the type, and then come the data and a checksum byte. A record shorter than 4
        /// bytes, a count that does not match the record size, or a bad checksum returns false
        /// before anything is stored. Data records land at offset plus address, where offset comes
        /// from the latest type 04 or 02 record, and all other types are ignored.
        /// </summary>
        public bool parse_hex()
        {
            uint offset = 0;
            List<Part> program_data = new List<Part>();
            List<Part> eeprom_data = new List<Part>();
            Part part = new Part();
            foreach (byte[] part_data in m_src_buf)
            {
                if (part_data.Length < 4)
                {
                    return false;
                }
                uint length = part_data[0];
                uint addr = (uint)(part_data[1] << 8) + part_data[2];
                uint record_type = part_data[3];
                if (length + 5 != part_data.Length)
                {
                    return false;
                }
                uint sum = 0;
                for (int i = 0; i < part_data.Length - 1; i++)
                {
                    sum += part_data[i];
                }
                // The low byte must equal the two's complement of the sum of all preceding bytes.
                // For example, bytes 02 00 00 04 08 00 sum to 0x0E, so the checksum must be 0xF2.
                sum = (~sum) + 1;
                if ((byte)sum != part_data[part_data.Length - 1])
                {
                    return false;
                }
                if (record_type == 0x00)
                {
                    Part one_part = new Part();
                    one_part.address = offset + addr;
                    one_part.length = length;
                    one_part.buf = copy_data(part_data, 4, one_part.length);
                    program_data.Add(one_part);
                }
                else if (record_type == 0x04) // extended linear address record
                {
                    // Sets the upper 16 address bits, so data 08 00 gives an offset of 0x08000000.
                    offset = ((uint)part_data[4] << 24) + ((uint)part_data[5] << 16);
                }
                else if (record_type == 0x01)
                {
                    // An end-of-file record must carry no data.
                    if (length != 0)
                    {
                        return false;
                    }
                }
                else if (record_type == 0x02)
                {
                    // Segment base times 16, so data 10 00 gives an offset of 0x10000.
                    offset = (((uint)part_data[4]) << 12) + (((uint)(part_data[5])) << 4);
                }
            }
            // After sorting, records are stored under keys 0, 1, 2..., so key order equals address
            // order.
            program_data.Sort(Part.Compare);
            eeprom_data.Sort(Part.Compare);
            uint pos = 0;
            foreach (Part one_part in program_data)
            {
                m_program_data[pos] = one_part;
                pos++;
                m_max_valid_addr = one_part.address + one_part.length;
            }
            pos = 0;
            foreach (Part one_part in eeprom_data)
            {
                m_eeprom_data[pos] = one_part;
                pos++;
            }
            return true;
        }
    }
}

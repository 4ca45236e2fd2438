using System;
using System.Collections.Generic;
using System.IO;

namespace Configuration
{
    /// <summary>
    /// Reads the chip table chips.tsv beside the program: a header line naming the columns, then
    /// one tab-separated row per chip, column 0 holding the chip name. A row is handed out by
    /// column index, so index 3 is the hardware breakpoint count and 8 the processor. The file is
    /// read on every call. An unknown chip name throws KeyNotFoundException.
    /// </summary>
    public class ChipConfig
    {
        public const int RomStartColumn = 4;
        public const int RomSizeColumn = 5;
        public const int RamStartColumn = 6;
        public const int RamSizeColumn = 7;
        public const int ISPTimingColumn = 16;
        public const int IAPColumn = 36;
        /// <summary>
        /// Column 41 is the timing key (1538) and columns 42 to 46 its timing row.
        /// </summary>
        public const int TimingKeyColumn = 41;
        public const int TimingFirstColumn = 42;
        public const int TimingCount = 5;
        public const int TimingFileColumn = 47;
        public const int ChipInfoColumn = 48;
        public const int FirmwareVerColumn = 49;

        public static string StartUpPath
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            }
        }

        public static string DataFile
        {
            get
            {
                return Path.Combine(StartUpPath, "chips.tsv");
            }
        }

        /// <summary>
        /// Returns the chip's row. Rows shorter than the header are padded with "".
        /// </summary>
        public string[] GetChipInfo(string name)
        {
            string[] lines = File.ReadAllLines(DataFile);
            int count = lines[0].Split('\t').Length;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] row = lines[i].Split('\t');
                if (row[0] == name)
                {
                    string[] info = new string[Math.Max(count, row.Length)];
                    for (int j = 0; j < info.Length; j++)
                    {
                        info[j] = j < row.Length ? row[j] : "";
                    }
                    return info;
                }
            }
            throw new KeyNotFoundException("Unknown chip: " + name);
        }

        public Dictionary<int, string[]> GetChipTimingInfo(string name)
        {
            string[] info = GetChipInfo(name);
            string[] timing = new string[TimingCount];
            Array.Copy(info, TimingFirstColumn, timing, 0, TimingCount);
            Dictionary<int, string[]> dic = new Dictionary<int, string[]>();
            dic.Add(Int32.Parse(info[TimingKeyColumn]), timing);
            return dic;
        }

        public string GetISPTiming(string name)
        {
            return GetChipInfo(name)[ISPTimingColumn];
        }

        /// <summary>
        /// name is the full path of the chip's flash helper hex in the iap folder beside the
        /// program, or "" when the chip has none.
        /// </summary>
        public IapInfo GetIapInfo(string name)
        {
            string file = GetChipInfo(name)[IAPColumn];
            IapInfo iap = new IapInfo();
            iap.name = file == "" ? "" : Path.Combine(StartUpPath, "iap", file);
            return iap;
        }
    }

    public class IapInfo
    {
        public string name;
    }

    public class EEPRomInfo
    {
        public uint startaddr;
        public uint size;
        public int wordtype;
    }

    /// <summary>
    /// The current chip's memory layout and probe files, filled by SetChipInfo from the chip
    /// table. TargetFile, the chip description handed to the probe server, is the table itself
    /// and is valid before SetChipInfo.
    /// </summary>
    public class DebugConfig
    {
        public string TargetFile
        {
            get
            {
                return ChipConfig.DataFile;
            }
        }

        public string StartUpPath
        {
            get
            {
                return ChipConfig.StartUpPath;
            }
        }

        public uint RomStartAddress { get; private set; }
        public int RomSize { get; private set; }
        public uint RamStartAddress { get; private set; }
        public uint RamSize { get; private set; }
        /// <summary>
        /// The hardware breakpoint count of column 3.
        /// </summary>
        public int MaxBreakpoints { get; private set; }
        public Dictionary<int, string> TimingFile { get; private set; } = new Dictionary<int, string>();
        public Dictionary<int, string> ChipInfo { get; private set; } = new Dictionary<int, string>();
        public Dictionary<int, string> FirmVersionDict { get; private set; } = new Dictionary<int, string>();

        // Read only for DebuggerType 8, which is not served; they keep their defaults.
        public EEPRomInfo EEPInfo { get; private set; } = new EEPRomInfo();
        public int PtrLenth { get; private set; }
        public List<Tuple<uint, uint>> SFRRanges { get; private set; } = new List<Tuple<uint, uint>>();

        public void SetChipInfo(string name)
        {
            string[] info = new ChipConfig().GetChipInfo(name);
            RomStartAddress = Convert.ToUInt32(info[ChipConfig.RomStartColumn], 16);
            RomSize = Convert.ToInt32(info[ChipConfig.RomSizeColumn], 16);
            RamStartAddress = Convert.ToUInt32(info[ChipConfig.RamStartColumn], 16);
            RamSize = Convert.ToUInt32(info[ChipConfig.RamSizeColumn], 16);
            MaxBreakpoints = Int32.Parse(info[3]);

            int key = Int32.Parse(info[ChipConfig.TimingKeyColumn]);
            TimingFile = new Dictionary<int, string> { { key, info[ChipConfig.TimingFileColumn] } };
            ChipInfo = new Dictionary<int, string> { { key, info[ChipConfig.ChipInfoColumn] } };
            FirmVersionDict = new Dictionary<int, string> { { key, info[ChipConfig.FirmwareVerColumn] } };
        }
    }
}

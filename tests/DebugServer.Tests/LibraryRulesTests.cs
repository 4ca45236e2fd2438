using System;
using System.IO;
using draleLia.iDebugger32;
using IESDebugger;
using Xunit;

namespace DebugServerConsole.Tests
{
    public class LibraryRulesTests
    {
        /// <summary>
        /// SepcialDebugEnable "w,b;w,b|values" combines the picked bits, first pair highest, and
        /// accepts only the listed values; DebugBit "word;bit" needs the bit clear. The last word
        /// of ConfigWord can be picked; a missing or too short ConfigWord fails.
        /// </summary>
        [Theory]
        [InlineData("01000000", "1,0;1,1|2", null, true)]
        [InlineData("03000000", "1,0;1,1|2", null, false)]
        [InlineData("0100", "1,0;1,1|2", null, true)]
        [InlineData("01", "1,0;1,1|2", null, false)]
        [InlineData("01000000", "1,0;1,1", null, false)]
        [InlineData(null, null, "", false)]
        [InlineData("00000000", null, "1", false)]
        [InlineData("00000100", null, "2;0", false)]
        [InlineData("00000000", null, "2;0", true)]
        public void DebugBitRules(string config_word, string special, string debug_bit, bool allowed)
        {
            Metadata metadata = new Metadata();
            if (config_word != null) metadata.SetMetadata("ConfigWord", config_word);
            if (special != null) metadata.SetMetadata("SepcialDebugEnable", special);
            if (debug_bit != null) metadata.SetMetadata("DebugBit", debug_bit);
            Assert.Equal(allowed, new DebugProcessControl().Initialize(metadata) == 0);
        }

        /// <summary>
        /// Records are placed by the extended linear address, merged into one frame while they
        /// follow each other and fit the frame size; a bad checksum refuses the file.
        /// </summary>
        [Fact]
        public void HexFileFramesFollowContiguousRecords()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                ":020000040001F9",
                ":0400000001020304F2",
                ":0400040005060708DE",
                ":04001000090A0B0CC2",
                ":00000001FF",
            });
            HexFile hex = new HexFile();
            Assert.True(hex.load_hex(path, 0x20000, 0xFF, 0, 0x20000, 64));
            uint address = 0;
            byte percent = 0;
            bool more = false;
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, hex.get_frame_data(ref address, ref percent, ref more));
            Assert.Equal(0x10000u, address);
            Assert.True(more);
            Assert.Equal(new byte[] { 9, 10, 11, 12 }, hex.get_frame_data(ref address, ref percent, ref more));
            Assert.Equal(0x10010u, address);
            Assert.False(more);
            Assert.Equal(100, percent);

            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, ":0400000001020304F3\n");
            Assert.False(new HexFile().load_hex(bad, 0x20000, 0xFF, 0, 0x20000, 64));
        }

        [Fact]
        public void ErrorInfoGivesFixedTextOrDrainsTheQueueOnce()
        {
            ErrorInfo.GetLastError(-1);
            ErrorInfo.SetLastError(ErrorType.S_TimeOut, "first");
            ErrorInfo.SetLastError(ErrorType.S_CommFail, "second");
            Assert.Equal(ErrorInfo.GetLastError((int)ErrorType.S_InitFail), ErrorInfo.GetLastError((int)ErrorType.S_InitFail));
            Assert.EndsWith(" first", ErrorInfo.GetLastError(-1));
            Assert.Equal("", ErrorInfo.GetLastError(-1));
        }

        /// <summary>
        /// The emulated chip's flash helper: its map gives the entry points, its FlashDevice
        /// record the sectors, each region's sectors up to the next region's start; a map whose
        /// entry has no address fails.
        /// </summary>
        [Fact]
        public void FlashHelperMapAndSectorsLoad()
        {
            string iap = Path.Combine(DapClient.RepoDir, "stubs", "iap", "an385_iap.hex");
            IAPInfo info = new IAPInfo { filename = iap };
            Assert.True(info.LoadFromMap());
            Assert.Equal(0x1u, info.iap_init);
            Assert.Equal(0x43u, info.iap_program_page);

            HexFile hex = new HexFile();
            hex.load_hex(iap, 0x10000, 0xff, 0, 0x10000, 1024);
            hex.fill_jlink_buf();
            info.LoadSectors(hex);
            Assert.Equal(Tuple.Create(0u, 0xFFFu), info.sectors[0]);
            Assert.Equal(0x3FFFFFu, info.sectors[info.sectors.Count - 1].Item2);

            // Flash 0..0x2FFF: 0x1000 sectors from 0, then 0x800 sectors from 0x2000.
            string table = Path.GetTempFileName();
            File.WriteAllLines(table, new[]
            {
                ProbeRuleTests.Record(0x00, 0),
                ProbeRuleTests.Record(0x84, 0, 0, 0, 0, 0, 0x30, 0, 0),
                ProbeRuleTests.Record(0xA0, 0, 0x10, 0, 0, 0, 0, 0, 0, 0, 0x08, 0, 0, 0, 0x20, 0, 0),
                ":00000001FF",
            });
            hex = new HexFile();
            hex.load_hex(table, 0x10000, 0xff, 0, 0x10000, 1024);
            hex.fill_jlink_buf();
            info = new IAPInfo { iap_flash_device = 0 };
            info.LoadSectors(hex);
            Assert.Equal(new[] { Tuple.Create(0u, 0xFFFu), Tuple.Create(0x1000u, 0x1FFFu), Tuple.Create(0x2000u, 0x27FFu), Tuple.Create(0x2800u, 0x2FFFu) }, info.sectors);
            File.Delete(table);

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "bad.map"), new[] { "Image Symbol Table", "    Init       none   Thumb Code", "=================================" });
            Assert.False(new IAPInfo { filename = Path.Combine(dir, "bad.hex") }.LoadFromMap());
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Before a session the chip is terminated: breakpoints are queued then, and removed
        /// without a run-state error.
        /// </summary>
        [Fact]
        public void ABreakpointIsRemovedBeforeASession()
        {
            BreakpointInfo breakpoint = new BreakpointInfo { Type = BreakpointInfo.BreakpointType.BT_Line, FileName = "main.c", LineNo = 1 };
            Assert.Equal(0, new DebugProcessControl().RemoveBreakpoint(breakpoint));
        }
    }
}

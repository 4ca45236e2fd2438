/*
 * Checks the chip table entry of the emulated chip against the values the launch path reads, both
 * as raw string columns from ChipConfig and as typed ranges, breakpoint count and timing table
 * after DebugConfig.SetChipInfo. It also checks that an unknown chip throws KeyNotFoundException
 * from both classes. Finally, it checks that the chip's column 10 decides whether
 * DebugProcessControl.Initialize accepts a given ConfigWord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Configuration;
using draleLia.iDebugger32;
using IESDebugger;
using Xunit;

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// The chip table chips.tsv shipped beside the server, as ApplyChipInfo reads it.
    /// </summary>
    public class ConfigurationTests
    {
        [Fact]
        public void EmulatedChipGivesWhatLaunchReads()
        {
            var chip_config = new ChipConfig();
            string[] info = chip_config.GetChipInfo("MPS2-AN385");
            // Column 3 is the breakpoint count; the same 6 comes back as MaxBreakpoints below.
            Assert.Equal(6, Int32.Parse(info[3]));
            Assert.Contains("Cortex", info[8]);
            // Column 10 is the DebugBit that the theory below feeds to Initialize.
            Assert.Equal("", info[10]);
            Assert.Equal("", info[39]);
            Assert.Equal("", info[40]);
            // These columns have no assert: Convert.ToUInt32 throws FormatException on text that
            // is not hex, and that fails the test.
            foreach (int i in new[] { 29, 30, 32, 33, 34, 35 })
                Convert.ToUInt32(info[i], 16);
            Assert.Equal(5, chip_config.GetChipTimingInfo("MPS2-AN385")[1538].Length);
            Assert.Equal(Path.Combine(ChipConfig.StartUpPath, "iap", "an385_iap.hex"), chip_config.GetIapInfo("MPS2-AN385").name);

            var debug_config = new DebugConfig();
            Assert.True(File.Exists(debug_config.TargetFile));
            debug_config.SetChipInfo("MPS2-AN385");
            Assert.Equal(0u, debug_config.RomStartAddress);
            // RomSize is compared as an int, while the other three sizes and addresses are
            // compared as uint.
            Assert.Equal(0x400000, debug_config.RomSize);
            Assert.Equal(0x20000000u, debug_config.RamStartAddress);
            Assert.Equal(0x400000u, debug_config.RamSize);
            Assert.Equal(6, debug_config.MaxBreakpoints);
            Assert.True(debug_config.TimingFile.ContainsKey(1538));
        }

        [Fact]
        public void UnknownChipThrows()
        {
            Assert.Throws<KeyNotFoundException>(() => new ChipConfig().GetChipInfo("NO-SUCH-CHIP"));
            Assert.Throws<KeyNotFoundException>(() => new DebugConfig().SetChipInfo("NO-SUCH-CHIP"));
        }

        /// <summary>
        /// Initialize returning 0 means debugging is allowed. For the locked chip, its DebugBit
        /// refuses an all-ones word and accepts an all-zero one.
        /// </summary>
        [Theory]
        [InlineData("MPS2-AN385", "FFFFFFFF", true)]
        [InlineData("AN385-LOCKED", "00000000", true)]
        [InlineData("AN385-LOCKED", "FFFFFFFF", false)]
        public void ChipDebugBitDecidesWhetherConfigWordAllowsDebugging(string chip, string config_word, bool allowed)
        {
            var metadata = new Metadata();
            metadata.SetMetadata("ConfigWord", config_word);
            metadata.SetMetadata("DebugBit", new ChipConfig().GetChipInfo(chip)[10]);
            Assert.Equal(allowed, new DebugProcessControl().Initialize(metadata) == 0);
        }
    }
}

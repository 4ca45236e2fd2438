using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using draleLia.iDebugger32;
using draleLia.iDebugger32.MI;
using IESDebugger;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// Registers, memory, the disassembly (.dasm) view and data watchpoints: on the emulated chip
    /// through the running server, and the rules they rest on through the project's own classes.
    /// </summary>
    public class RegisterMemoryViewTests
    {
        /// <summary>
        /// The library's debugger with the target calls these tests need answered from fields;
        /// every other member is the real one.
        /// </summary>
        class FakeTarget : DebugProcessControl, IDebugProcess
        {
            public byte[] Core, Csrs;
            public DisassemblyInfo[] Code;
            public Dictionary<uint, byte[]> Writes = new Dictionary<uint, byte[]>();

            public new int ReadRegisters(int address, out byte[] value)
            {
                value = address < 0 ? Csrs : Core;
                return 0;
            }

            public new int GetDisassemblyStream(int address, int size, out DisassemblyInfo[] info)
            {
                info = Code;
                return 0;
            }

            public new int ReadMemory(uint address, int size, out Dictionary<uint, byte[]> buffer)
            {
                buffer = new Dictionary<uint, byte[]> { [address] = new byte[size] };
                return 0;
            }

            public new int WriteMemory(uint address, byte[] buffer)
            {
                Writes[address] = buffer;
                return 0;
            }
        }

        static JObject Registers(DapClient dap, string type)
        {
            return (JObject)dap.Request("registers", new { type })["body"]["registers"];
        }

        static string ReadMemory(DapClient dap, uint address, int count)
        {
            return (string)dap.Request("readMemory", new { memoryReference = "", offset = address, count })["body"]["data"];
        }

        /// <summary>
        /// GDB's register listing becomes 5-byte records (number, value) and its listing of named
        /// registers 8-byte records (CSRList id, value); DebuggerInfo reads both back by number.
        /// </summary>
        [Fact]
        public void RegisterListingsBecomeRecordsReadBackByNumber()
        {
            CoreRegInfo.InitCortexM0Reg();
            MIOutput core = global::DebugServer.Tests.MIParserTests.Parse(
                "~\"r0             0x0                 0\\n\"",
                "~\"sp             0x2000fff8          0x2000fff8\\n\"",
                "~\"pc             0x116               0x116 <main+22>\\n\"",
                "~\"primask        0x1                 1\\n\"",
                "5^done");
            MIOutput named = global::DebugServer.Tests.MIParserTests.Parse(
                "~\"msp            0x2000fff8          0x2000fff8\\n\"",
                "~\"primask        0x1                 1\\n\"",
                "6^done");
            FakeTarget target = new FakeTarget();
            target.Core = new MIInfoReg(core).GetRegValues();
            target.Csrs = new MIInfoRegEx(named, new Dictionary<string, int> { ["msp"] = 1, ["primask"] = 3 }).GetValues();
            Assert.Equal(4 * 5, target.Core.Length);
            Assert.Equal(new byte[] { 15, 0x16, 0x01, 0, 0 }, target.Core.Skip(10).Take(5));

            DebuggerInfo info = new DebuggerInfo();
            info.SetDebugger(target, CoreType.Cortex_M, null, null);
            Assert.Equal(new Dictionary<int, uint> { [0] = 0, [13] = 0x2000fff8, [15] = 0x116, [19] = 1 }, info.UpdateRegisters());
            Assert.Equal(new Dictionary<int, uint> { [1] = 0x2000fff8, [3] = 1 }, info.UpdateCSR());
        }

        /// <summary>
        /// A .dasm page numbers its lines with the file and source lines counted in, and maps an
        /// instruction's line back to its address; a source line has none.
        /// </summary>
        [Fact]
        public void DasmLinesMapToAddressesPastTheSourceLines()
        {
            int line = DapClient.Line("LINE_COUNTER");
            FakeTarget target = new FakeTarget();
            target.Code = new[]
            {
                new DisassemblyInfo { Address = 0x114, Opcode = "strb", Operands = "r2, [r3, #0]", OpcodeByte = new byte[2], FileName = DapClient.MainC, LineNo = line - 3, HasSource = true },
                new DisassemblyInfo { Address = 0x116, Opcode = "ldr", Operands = "r3, [pc, #48]", OpcodeByte = new byte[2], FileName = DapClient.MainC, LineNo = line, HasSource = true },
                new DisassemblyInfo { Address = 0x118, Opcode = "bl", Operands = "0x94 <a>", OpcodeByte = new byte[4], FileName = DapClient.MainC, LineNo = line, HasSource = true },
                new DisassemblyInfo { Address = 0x11c, Opcode = "lsls", Operands = "r0, r6, #1", OpcodeByte = new byte[2] },
            };
            DebuggerInfo info = new DebuggerInfo();
            info.SetDebugger(target, CoreType.Cortex_M, null, null);

            DAP.Source source = info.GetSourceAndLine(0x118, out int at);
            string[] lines = info.GetSourceContent(source.sourceReference).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("Disassembly@276.dasm", source.path);
            Assert.Equal(";" + DapClient.MainC, lines[0]);
            Assert.StartsWith(";Line " + line + ":  " + File.ReadAllLines(DapClient.MainC)[line - 1], lines[3]);
            Assert.Equal(6, at);
            Assert.Equal("0x00000118    bl 0x94 <a>", lines[at - 1]);
            Assert.Equal("0x0000011C    lsls r0, r6, #1", lines[6]);
            Assert.Equal(0x118, info.GetAddressByDisassemblySource(source, at));
            Assert.Equal(-1, info.GetAddressByDisassemblySource(source, 4));
            Assert.Same(source, info.GetSourceAndLine(0x116, out at));
            Assert.Equal(5, at);
        }

        /// <summary>
        /// A comparator's mask is the count of low address bits that differ between the first and
        /// the last watched byte: 4 bytes at 0x20000010 give 2, 32 bytes at 0x20000014 give 6.
        /// DEMCR gets TRCENA.
        /// </summary>
        [Fact]
        public void WatchpointMaskCountsTheLowAddressBitsThatDiffer()
        {
            FakeTarget target = new FakeTarget();
            DebugServer server = new DebugServer();
            typeof(DebugServer).GetField("debugger", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, target);
            server.MessageProc(new DAP.DataWatchPointRequest
            {
                arguments = new[]
                {
                    new DAP.DataWatchPointArguments { compAddress = "20000010", size = 4, func = 5 },
                    new DAP.DataWatchPointArguments { compAddress = "20000014", size = 32, func = 6 },
                }
            });

            Assert.Equal(0x01000000u, BitConverter.ToUInt32(target.Writes[0xE000EDFC], 0));
            Assert.Equal(0x20000010u, BitConverter.ToUInt32(target.Writes[0xE0001020], 0));
            Assert.Equal(2, BitConverter.ToInt32(target.Writes[0xE0001024], 0));
            Assert.Equal(5u, BitConverter.ToUInt32(target.Writes[0xE0001028], 0));
            Assert.Equal(0x20000014u, BitConverter.ToUInt32(target.Writes[0xE0001030], 0));
            Assert.Equal(6, BitConverter.ToInt32(target.Writes[0xE0001034], 0));
            Assert.Equal(6u, BitConverter.ToUInt32(target.Writes[0xE0001038], 0));
        }

        /// <summary>
        /// From the program's start: core registers and the CSRList ones, a register write, memory
        /// reads and writes, and DWT comparators programmed and turned off (QEMU reads the DWT as
        /// zero, so the writes are checked where they reach the probe). While the target runs, a
        /// memory read answers empty and the watchpoint's register read goes through the library's
        /// virtual break: the client sees no stop and the target still runs.
        /// </summary>
        [Fact]
        public void RegistersMemoryAndWatchpointsOnTheEmulatedChip()
        {
            string log = Path.GetTempFileName();
            try
            {
                using (DapClient dap = new DapClient("-en", new Dictionary<string, string> { ["PROBESERVER_LOG"] = log }))
                {
                    dap.Launch(new Dictionary<string, object> { ["CSRList"] = new Dictionary<string, int> { ["msp"] = 1, ["psp"] = 2, ["primask"] = 3, ["control"] = 4 } });

                    JObject core = Registers(dap, "core");
                    Assert.Equal(Enumerable.Range(0, 21).Select(i => i.ToString()), core.Properties().Select(p => p.Name));
                    JObject csr = Registers(dap, "csr");
                    Assert.Equal(new[] { "1", "2", "3", "4" }, csr.Properties().Select(p => p.Name));
                    // In thread mode the stack pointer is msp.
                    Assert.Equal((uint)core["13"], (uint)csr["1"]);

                    Assert.True((bool)dap.Request("setRegister", new { address = 0, value = "1234" })["body"]["flag"]);
                    Assert.Equal(0x1234u, (uint)Registers(dap, "core")["0"]);

                    // The vector table opens with the initial stack pointer, 0x20010000.
                    Assert.StartsWith("00000120", ReadMemory(dap, 0, 8));
                    Assert.True((bool)dap.Request("writeMemory", new { address = 0x20000000, data = "0a0b0c0d", count = 4 })["body"]);
                    Assert.Equal("0a0b0c0d", ReadMemory(dap, 0x20000000, 4));
                    // Only the low byte of the value is written.
                    Assert.True((bool)dap.Request("setPeriRegister", new { address = 0x20000004, data = "1A3" })["body"]["flag"]);
                    Assert.Equal("a3", ReadMemory(dap, 0x20000004, 1));

                    Assert.True((bool)dap.Request("dataWatchPoint", new[] { new { compAddress = "200000a4", size = 4, func = 6 } })["success"]);
                    Assert.True((bool)dap.Request("dataWatchPoint")["success"]);
                    string[] writes = File.ReadAllLines(log).Where(l => l.Contains("client-> Me000")).Select(l => l.Substring(l.IndexOf("-> ") + 3)).ToArray();
                    Assert.Equal(new[] { "Me000edfc,4:00000000", "Me000edfc,4:00000001", "Me0001020,4:a4000020", "Me0001024,4:02000000", "Me0001028,4:06000000", "Me000edfc,4:00000000" }, writes);

                    int mark = dap.Count;
                    Assert.True((bool)dap.Request("continue", new { threadId = 1 })["success"]);
                    Assert.Equal("", ReadMemory(dap, 0x20000000, 4));
                    int reads = File.ReadAllLines(log).Count(l => l.Contains("client-> me000edfc,4"));
                    Assert.True((bool)dap.Request("dataWatchPoint", new[] { new { compAddress = "200000a4", size = 4, func = 6 } })["success"]);
                    Assert.Equal(reads + 1, File.ReadAllLines(log).Count(l => l.Contains("client-> me000edfc,4")));
                    Assert.DoesNotContain(dap.Messages.Skip(mark), m => (string)m["event"] == "stopped");
                    Assert.True((bool)dap.Request("pause", new { threadId = 1 })["success"]);
                    dap.WaitEvent("stopped", after: mark);
                }
            }
            finally
            {
                File.Delete(log);
                File.Delete(log + ".qemu");
            }
        }

        /// <summary>
        /// disassemble on a source line gives the .dasm page around it with that line's number, the
        /// source lines shown where GDB names the file by a path the server can open (the firmware
        /// is built again naming its sources by full path, as IDE builds do); the page is also the
        /// source of its reference, and a breakpoint on that .dasm line stops at the line's code.
        /// </summary>
        [Fact]
        public void DisassemblyViewOfASourceLineTakesBreakpoints()
        {
            string dir = Path.Combine(Path.GetTempPath(), "firmware" + DapClient.FreePort());
            try
            {
                Directory.CreateDirectory(dir);
                foreach (string file in Directory.GetFiles(DapClient.FirmwareDir).Where(f => !f.EndsWith(".elf") && !f.EndsWith(".hex")))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                Process make = Process.Start(new ProcessStartInfo("make", "-s -C " + dir + " SRCS=\"" + string.Join(" ", Directory.GetFiles(dir, "*.c")) + "\"") { UseShellExecute = false });
                make.WaitForExit();
                Assert.Equal(0, make.ExitCode);

                using (DapClient dap = new DapClient())
                {
                    dap.Launch(new Dictionary<string, object> { ["HexFile"] = Path.Combine(dir, "firmware.hex") });
                    int line = DapClient.Line("LINE_CALL_A");
                    JObject view = (JObject)dap.Request("disassemble", new { memoryReference = DapClient.MainC, offset = line - 1 })["body"];
                    string content = (string)view["content"];
                    string[] lines = content.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    int at = (int)view["line"];
                    Assert.Contains(";" + Path.Combine(dir, "main.c"), lines);
                    Assert.Equal(";Line " + line + ":  " + File.ReadAllLines(DapClient.MainC)[line - 1], lines[at - 2]);
                    uint address = Convert.ToUInt32(lines[at - 1].Substring(0, 10), 16);
                    int reference = Convert.ToInt32(lines.First(l => l.StartsWith("0x")).Substring(0, 10), 16);
                    var source = new { path = "Disassembly@" + reference + ".dasm", sourceReference = reference };
                    Assert.Equal(content, (string)dap.Request("source", new { source, sourceReference = reference })["body"]["content"]);

                    JObject set = dap.Request("setBreakpoints", new { source, breakpoints = new[] { new { line = at } } });
                    Assert.True((bool)set["body"]["breakpoints"][0]["verified"]);
                    int mark = dap.Count;
                    dap.Request("continue", new { threadId = 1 });
                    dap.WaitEvent("stopped", after: mark);
                    Assert.Equal(address, (uint)Registers(dap, "core")["15"]);
                    Assert.Equal(line, (int)dap.Request("stackTrace", new { threadId = 1 })["body"]["stackFrames"][0]["line"]);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}

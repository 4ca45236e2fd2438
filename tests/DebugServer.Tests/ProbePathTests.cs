using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using draleLia.iDebugger32;
using IESDebugger;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// Each probe server path (DebugTool) launches the emulated chip from its reset handler and
    /// debugs it: a breakpoint is hit after continue and a step moves on one line.
    /// </summary>
    public class ProbePathTests
    {
        [Theory]
        [InlineData("JLink", true)]
        [InlineData("DAPLink", true)]
        [InlineData("OpenOCD", false)]
        [InlineData("Emulator", false)]
        [InlineData("CKLink", false)]
        public void LaunchesFromTheStartAndStopsAtABreakpoint(string tool, bool programsThroughTheHelper)
        {
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                ["DebugTool"] = tool,
                ["SkipDownloadHex"] = 0,
                ["ServerPath"] = Path.Combine(DapClient.ServerDir, "openocd", "bin", "openocd"),
            };
            using (DapClient dap = new DapClient())
            {
                // The breakpoint goes out as soon as initialized arrives.
                int line = DapClient.Line("LINE_C_BODY");
                JObject set = null;
                dap.Launch(extra, initialized: () => set = dap.Request("setBreakpoints", new { source = new { path = DapClient.MainC }, breakpoints = new[] { new { line } } }));
                Assert.True((bool)set["body"]["breakpoints"][0]["verified"], set.ToString());
                if (programsThroughTheHelper)
                {
                    Assert.Contains(dap.Messages, m => (string)m["event"] == "progressUpdated" && ((string)m["body"]["title"]).Contains("IAP"));
                    Assert.Contains(dap.Messages, m => (string)m["event"] == "progressUpdated" && (string)m["body"]["title"] == "done");
                }
                Assert.Contains("Reset_Handler", (string)Top(dap)["name"]);

                int count = dap.Count;
                dap.Request("continue", new { threadId = 1 });
                dap.WaitEvent("stopped", 60, count);
                Assert.Equal(line, (int)Top(dap)["line"]);

                count = dap.Count;
                dap.Request("next", new { threadId = 1 });
                dap.WaitEvent("stopped", 30, count);
                Assert.Equal(line + 1, (int)Top(dap)["line"]);
            }
        }

        static JObject Top(DapClient dap)
        {
            JObject stack = dap.Request("stackTrace", new { threadId = 1 });
            return (JObject)stack["body"]["stackFrames"][0];
        }
    }

    /// <summary>
    /// The rules the probe paths rest on: SocketAgent answers some packets itself, and HexFile
    /// cuts the image into the frames the flash helper programs.
    /// </summary>
    public class ProbeRuleTests
    {
        /// <summary>
        /// The step that ends a reset, and an interrupt or continue during a virtual break, are
        /// answered to GDB without reaching the probe server; everything else is relayed, also
        /// for a GDB that connects after the first one left. Terminate closes the probe server
        /// connection and the listener, whether or not GDB ever connected.
        /// </summary>
        [Fact]
        public void SocketAgentAnswersTheFirstStepAndTheVirtualBreakItself()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            SocketAgent idle = new SocketAgent();
            Assert.Equal(0, idle.ResetSocket(((IPEndPoint)probe.LocalEndpoint).Port.ToString(), out string _));
            using (Socket server = probe.AcceptSocket())
            {
                Assert.Equal("+", Read(server, 1));
                idle.Terminate();
                Assert.Equal(0, server.Receive(new byte[1]));
            }

            SocketAgent agent = new SocketAgent();
            Assert.Equal(0, agent.ResetSocket(((IPEndPoint)probe.LocalEndpoint).Port.ToString(), out string port));
            using (Socket server = probe.AcceptSocket())
            using (Socket gdb = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true })
            {
                gdb.Connect(IPAddress.Loopback, int.Parse(port));
                Assert.Equal("+", Read(server, 1));

                agent.SetFirstInstFlag();
                Assert.Equal("+$T05thread:01;#07", Exchange(gdb, "$vCont;s:1#23", 18));
                Assert.Equal("$s#73", Exchange(gdb, "$s#73", 5, server));

                agent.VirtualBreak = true;
                Assert.Equal("$T05#b9", Exchange(gdb, "\x03", 7));
                Assert.Equal("+", Exchange(gdb, "$c#63", 1));
                Assert.Equal("$m0,4#fd", Exchange(gdb, "$m0,4#fd", 8, server));
                agent.VirtualBreak = false;
                Assert.Equal("\x03", Exchange(gdb, "\x03", 1, server));

                gdb.Close();
                using (Socket next = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true })
                {
                    next.Connect(IPAddress.Loopback, int.Parse(port));
                    Assert.Equal("$m0,4#fd", Exchange(next, "$m0,4#fd", 8, server));
                    agent.Terminate();
                    Assert.Equal(0, server.Receive(new byte[1]));
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", int.Parse(port)));
                }
            }
            probe.Stop();
        }

        /// <summary>
        /// The image is cut into frames of the frame size from its 4-aligned start to its 4-aligned
        /// end, gaps read 0xFF, empty frames can be skipped, only sectors holding data are erased,
        /// and the helper returns into a BKPT (00 be) at the break address.
        /// </summary>
        [Fact]
        public void HexFileCutsTheImageIntoFrames()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { Record(0x0000, 1, 2, 3, 4), Record(0x0011, 0xAA, 0xBB), ":00000001FF" });
            try
            {
                HexFile hex = Load(file);
                uint address = 0;
                byte percent = 0;
                bool more = false;
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF }, hex.get_jlink_frame_data(ref address, ref percent, ref more));
                Assert.Equal((0u, (byte)40, true), (address, percent, more));
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 8), hex.get_jlink_frame_data(ref address, ref percent, ref more));
                Assert.Equal((8u, (byte)80, true), (address, percent, more));
                Assert.Equal(new byte[] { 0xFF, 0xAA, 0xBB, 0xFF }, hex.get_jlink_frame_data(ref address, ref percent, ref more));
                Assert.Equal((0x10u, (byte)100, false), (address, percent, more));

                hex = Load(file);
                hex.get_jlink_frame_data(ref address, ref percent, ref more, true);
                Assert.Equal(new byte[] { 0xFF, 0xAA, 0xBB, 0xFF }, hex.get_jlink_frame_data(ref address, ref percent, ref more, true));
                Assert.Equal((0x10u, false), (address, more));

                List<Tuple<uint, uint>> sectors = new List<Tuple<uint, uint>> { Tuple.Create(0u, 7u), Tuple.Create(8u, 15u), Tuple.Create(16u, 23u) };
                Assert.Equal(new[] { sectors[0], sectors[2] }, hex.get_jlink_data_sectors(sectors));

                HexFile.Part bkpt = hex.GetGDBCmd(0x20000010, 0x20000000).Single();
                Assert.Equal(0x20000000u, bkpt.address);
                Assert.Equal(new byte[] { 0x00, 0xBE }, bkpt.buf);

                // An image starting at 2 is placed from the aligned start 0.
                File.WriteAllLines(file, new[] { Record(0x0002, 1, 2), ":00000001FF" });
                Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 2 }, Load(file).get_jlink_frame_data(ref address, ref percent, ref more));
                Assert.Equal(0u, address);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The default probe server's manager starts the target with no progress callback; after
        /// its reader was stopped, a second start on it queries the probe again. A final state
        /// reported before the progress dialog is shown releases it.
        /// </summary>
        [Fact]
        public void ServerManagerStartsWithoutAProgressCallbackAndStartsAgain()
        {
            Metadata metadata = new Metadata();
            metadata.SetMetadata("GDBServerPath", Path.Combine(DapClient.ServerDir, "BlocksReady.exe"));
            metadata.SetMetadata("TargetFile", Path.ChangeExtension(DapClient.FirmwareHex, ".elf"));
            metadata.SetMetadata("HexFile", DapClient.FirmwareHex);
            ServerManager server = new ServerManager();
            try
            {
                Assert.True(server.DeviceInitialize(metadata));
                Task<bool> start = Task.Run(() => server.DebugInitialize(metadata));
                Assert.True(start.Wait(60000) && start.Result);
                server.Terminate();
                Task<bool> again = Task.Run(() => server.DeviceInitialize(metadata));
                Assert.True(again.Wait(10000) && again.Result);
            }
            finally
            {
                server.Terminate();
            }

            ProgressBar bar = new ProgressBar("", false);
            bar.SetCallback((message, value) => { });
            bar.UpdateState("done", 100);
            Assert.True(Task.Run(() => bar.ShowDialog()).Wait(5000));
        }

        /// <summary>
        /// A DAPLink reset connects without programming, and SkipDownloadHex is put back even
        /// when the reset fails.
        /// </summary>
        [Fact]
        public void DAPLinkResetPutsSkipDownloadHexBackWhenItFails()
        {
            Metadata metadata = new Metadata();
            metadata.SetMetadata("SkipDownloadHex", 0);
            Assert.False(new DAPLinkServerManager().Reset(metadata));
            object skip = null;
            Assert.Equal(0, metadata.GetMetadata("SkipDownloadHex", ref skip));
        }

        static HexFile Load(string file)
        {
            HexFile hex = new HexFile();
            Assert.True(hex.load_hex(file, 0x40, 0xFF, 0, 0x40, 8));
            hex.fill_jlink_buf();
            return hex;
        }

        /// <summary>
        /// An Intel HEX data record with its checksum.
        /// </summary>
        internal static string Record(int address, params byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 }.Concat(data).ToArray();
            byte sum = (byte)-bytes.Sum(b => (int)b);
            return ":" + string.Concat(bytes.Concat(new[] { sum }).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Sends what GDB sends and returns the first length bytes that come back to GDB, or that
        /// reach the probe server when one is given.
        /// </summary>
        static string Exchange(Socket gdb, string packet, int length, Socket server = null)
        {
            gdb.Send(Encoding.ASCII.GetBytes(packet));
            return Read(server ?? gdb, length);
        }

        static string Read(Socket socket, int length)
        {
            socket.ReceiveTimeout = 5000;
            byte[] buf = new byte[length];
            int got = 0;
            while (got < length)
            {
                got += socket.Receive(buf, got, length - got, SocketFlags.None);
            }
            return Encoding.ASCII.GetString(buf);
        }
    }
}

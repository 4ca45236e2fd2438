/*
 * Tests how a session ends: fixed replies on a launched session, disconnect with and without
 * restart, and which log files get written. To prove that GDB, the probe server and QEMU have
 * exited, Descendants walks /proc to find every process below the server. WaitGone then polls
 * until each of them is gone, so these tests depend on a Linux /proc. The child list has to be
 * taken while the server is still alive. Once a process's parent exits, it is reparented and can
 * no longer be found by the server's pid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    public class SessionEndTests
    {
        /// <summary>
        /// The requests answered by design, walked on a launched session; then disconnect ends
        /// the program with GDB, the probe server and QEMU.
        /// </summary>
        [Fact]
        public void FixedRepliesThenDisconnectEndsEverything()
        {
            using (DapClient dap = new DapClient())
            {
                dap.Launch();
                // Each of these requests needs no arguments; the command name is passed as the
                // assertion message so a failure shows which one it was.
                foreach (string command in new[] { "configurationDone", "cancel", "attach", "restart", "setExceptionBreakpoints" })
                    Assert.True((bool)dap.Request(command)["success"], command);
                foreach (string command in new[] { "setFunctionBreakpoints", "setDataBreakpoints" })
                {
                    // An empty breakpoint list must be answered with an empty list, not a missing
                    // body.
                    JObject reply = dap.Request(command, new { breakpoints = new object[0] });
                    Assert.True((bool)reply["success"], command);
                    Assert.Empty(reply["body"]["breakpoints"]);
                }
                // A break mode, an access type and a checksum algorithm come as strings.
                Assert.True((bool)dap.Request("setExceptionBreakpoints", new { filters = new string[0], exceptionOptions = new[] { new { breakMode = "always" } } })["success"]);
                Assert.True((bool)dap.Request("setDataBreakpoints", new { breakpoints = new[] { new { dataId = "g_int", accessType = "write" } } })["success"]);
                // gotoTargets is expected to fail, both with and without a checksum. The checksum
                // case only checks that a string algorithm name is accepted and the request is
                // answered.
                Assert.False((bool)dap.Request("gotoTargets", new { source = new { path = DapClient.MainC, checksums = new[] { new { algorithm = "MD5", checksum = "0" } } }, line = 1 })["success"]);
                Assert.False((bool)dap.Request("goto", new { threadId = 1, targetId = 1 })["success"]);
                Assert.False((bool)dap.Request("gotoTargets", new { source = new { path = DapClient.MainC }, line = 1 })["success"]);
                Assert.True((bool)dap.Request("stepInTargets", new { frameId = 0 })["success"]);
                // A conditional breakpoint request is answered with a failure whose message is the
                // resource's SetConditionBreakpointFailed text.
                JObject condition = dap.Request("conditionbreakpoint", new { conditionbksConfig = "counter == 3", interruptState = "SkipInterrupt" });
                Assert.False((bool)condition["success"]);
                Assert.Equal(LaunchTests.Resource("SetConditionBreakpointFailed"), (string)condition["message"]);

                // The list must be taken before disconnect, and NotEmpty confirms that the launch
                // really started child processes.
                List<int> children = Descendants(dap.Server.Id);
                Assert.NotEmpty(children);
                Assert.True((bool)dap.Request("disconnect", new { restart = false })["success"]);
                // The server itself has 15000 ms to exit before its children are checked.
                Assert.True(dap.Server.WaitForExit(15000));
                WaitGone(children);
            }
        }

        /// <summary>
        /// With restart the server drops the client and serves a new one, which launches again.
        /// </summary>
        [Fact]
        public void DisconnectWithRestartServesANewClient()
        {
            using (DapClient dap = new DapClient())
            {
                dap.Launch();
                List<int> children = Descendants(dap.Server.Id);
                // restart true keeps the server process alive; only the client and its session's
                // children go away.
                Assert.True((bool)dap.Request("disconnect", new { restart = true })["success"]);
                // The client side closes too, because the server drops it and waits for a new
                // client.
                dap.Close();
                WaitGone(children);

                dap.Connect();
                dap.Launch();
                // The second launch runs on the same server process, which must still be running.
                Assert.False(dap.Server.HasExited);
            }
        }

        /// <summary>
        /// Each log is written only when its own file already exists under Documents.
        /// </summary>
        [Fact]
        public void LogsAreWrittenOnlyWhenTheirFileExists()
        {
            // Each pass uses its own fresh home, so a log written in one pass cannot satisfy the
            // other.
            foreach (string existing in new[] { "ds_stdin.log", "ds_stdout.log" })
            {
                string home = Path.Combine(Path.GetTempPath(), "dap-home-" + Guid.NewGuid().ToString("N"));
                // The log folder is created under the overridden HOME, and the pass passes HOME
                // into the server's environment.
                string log_dir = Path.Combine(home, "QUAVONIX", "Log");
                Directory.CreateDirectory(log_dir);
                // An empty file is enough to switch that log on.
                File.WriteAllText(Path.Combine(log_dir, existing), "");
                using (DapClient dap = new DapClient("-en", new Dictionary<string, string> { ["HOME"] = home }))
                {
                    // The client is disposed before the files are read, so the server has written
                    // the log lines by then.
                    dap.Initialize();
                }
                string other = existing == "ds_stdin.log" ? "ds_stdout.log" : "ds_stdin.log";
                Assert.Contains("initialize", File.ReadAllText(Path.Combine(log_dir, existing)));
                // The log whose file was not created must still not exist afterwards.
                Assert.False(File.Exists(Path.Combine(log_dir, other)), other);
                Directory.Delete(home, true);
            }
        }

        /// <summary>
        /// Recursively collects the pids of every descendant, depth first. Each process's stat line
        /// has the form "pid (name) state ppid ...". LastIndexOf(')') handles names that contain
        /// spaces or parentheses, and skipping 2 characters lands on the state field, which makes
        /// index 1 the parent pid. For example, "123 (gdb) S 100" gives "S 100", and so parent 100.
        /// </summary>
        static List<int> Descendants(int pid)
        {
            List<int> found = new List<int>();
            // Only numeric directory names under /proc are processes.
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
            {
                try
                {
                    // A process can exit between the directory listing and this read; the
                    // resulting exception is swallowed and that entry skipped.
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                    if (parent == pid)
                    {
                        int child = int.Parse(Path.GetFileName(dir));
                        found.Add(child);
                        found.AddRange(Descendants(child));
                    }
                }
                catch (Exception)
                { }
            }
            return found;
        }

        /// <summary>
        /// Polls every 100 ms for at most 15 seconds while any pid still has a /proc entry, then
        /// asserts that none is left.
        /// </summary>
        static void WaitGone(List<int> pids)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (pids.Any(p => Directory.Exists("/proc/" + p)) && DateTime.Now < end)
                System.Threading.Thread.Sleep(100);
            Assert.DoesNotContain(pids, p => Directory.Exists("/proc/" + p));
        }
    }
}

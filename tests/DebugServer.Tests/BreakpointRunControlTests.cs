/*
 * Drives a launched debug server through DapClient, then checks BreakpointManager's rules
 * directly. The server tests set breakpoints by source line, continue and step, then read the
 * stack and the program counter. Lines are located with DapClient.Line, by marker strings in the
 * firmware sources. RunTo notes the message count before each request, so the wait for "stopped"
 * ignores halts already received. The two BreakpointManager tests need no server, and the pool
 * test changes a static limit that it restores in finally.
 */
using System.Linq;
using System.Resources;
using System.Threading;
using DebugServerConsole.Language;
using IESDebugger;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// Breakpoints, run control and the call stack on a launched session of the emulated chip,
    /// and the BreakpointManager rules the breakpoint replies rest on.
    /// </summary>
    public class BreakpointRunControlTests
    {
        /// <summary>
        /// Reads the English resource strings, under the base name "&lt;ResourceEn's
        /// namespace&gt;.ResourceEn", so that expected messages match a server started with -en.
        /// </summary>
        static readonly ResourceManager En = new ResourceManager(typeof(ResourceEn).Namespace + ".ResourceEn", typeof(ResourceEn).Assembly);

        static JArray SetBreakpoints(DapClient dap, JObject source, params int[] lines)
        {
            // Each line becomes one {line} entry, and the tests index the reply in the same order
            // as the lines passed. Passing no lines sends an empty list, which the tests use to
            // clear a source's breakpoints.
            JObject response = dap.Request("setBreakpoints", new { source, breakpoints = lines.Select(l => new { line = l }).ToArray() });
            // The whole response is the assertion message, so a failed reply shows what the server
            // said.
            Assert.True((bool)response["success"], response.ToString());
            return (JArray)response["body"]["breakpoints"];
        }

        static JArray SetBreakpoints(DapClient dap, params int[] lines)
        {
            // Targets the firmware's main.c by absolute path.
            return SetBreakpoints(dap, new JObject { ["path"] = DapClient.MainC }, lines);
        }

        static JArray StackTrace(DapClient dap)
        {
            // The server reports one thread, with id 1, and frames come back with the innermost
            // first.
            return (JArray)dap.Request("stackTrace", new { threadId = 1 })["body"]["stackFrames"];
        }

        /// <summary>
        /// Sends a run or step request, waits for the halt it ends in and returns the new stack.
        /// </summary>
        static JArray RunTo(DapClient dap, string command)
        {
            // Counting before the request means WaitEvent skips every message already held. An
            // earlier "stopped" event in the list cannot end this wait.
            int after = dap.Count;
            JObject response = dap.Request(command, new { threadId = 1 });
            Assert.True((bool)response["success"], response.ToString());
            // Throws TimeoutException after 30 seconds, listing every message received.
            dap.WaitEvent("stopped", 30, after);
            return StackTrace(dap);
        }

        static int Pc(DapClient dap)
        {
            // Evaluates the core's pc register as an integer. The tests compare it with a
            // breakpoint's id, which the server sets to the breakpoint's address.
            return (int)dap.Request("evaluate", new { expression = "(int)$pc", context = "watch" })["body"]["result"];
        }

        static void AssertFrame(JToken frame, string function, int line, string file = "main.c")
        {
            // Frame names carry a prefix before ": function", so only the suffix is compared.
            Assert.EndsWith(": " + function, (string)frame["name"]);
            Assert.Equal(line, (int)frame["line"]);
            Assert.EndsWith("/" + file, (string)frame["source"]["path"]);
        }

        [Fact]
        public void BreakpointsStopTheTargetAndTheStackShowsTheCalls()
        {
            // noCode is the line just below LINE_A_BODY, which this test expects to hold no code.
            int cBody = DapClient.Line("LINE_C_BODY"), noCode = DapClient.Line("LINE_A_BODY") + 1, counter = DapClient.Line("LINE_COUNTER");
            using (DapClient dap = new DapClient())
            {
                // The breakpoints go out as soon as initialized arrives. Each line resolves to its
                // address; a line with no code is not set.
                JArray bps = null;
                // Runs inside Launch after the initialized event and before configurationDone, so
                // the breakpoints are in place before the target first runs.
                dap.Launch(initialized: () => bps = SetBreakpoints(dap, cBody, noCode, counter));
                Assert.True((bool)bps[0]["verified"]);
                Assert.False((bool)bps[1]["verified"]);
                // A line that is not set gets the id -1.
                Assert.Equal(-1, (int)bps[1]["id"]);
                Assert.Equal(En.GetString("S_NoMatchedPC"), (string)bps[1]["message"]);
                Assert.True((bool)bps[2]["verified"]);

                // From the start the loop reaches LINE_COUNTER first, then c's body.
                int after = dap.Count;
                // From the halt after launch, the first continue stops at LINE_COUNTER.
                AssertFrame(RunTo(dap, "continue")[0], "main", counter);
                // Waits for the memory refresh that follows the halt before reading pc, and uses
                // the same start index as the stop.
                dap.WaitEvent("memoryUpdated", 30, after);
                // The stop is at the exact address the breakpoint resolved to.
                Assert.Equal((int)bps[2]["id"], Pc(dap));

                after = dap.Count;
                JArray frames = RunTo(dap, "continue");
                // Stopping in c shows four frames, one for each call level: c, b, a and main.
                Assert.Equal(4, frames.Count);
                AssertFrame(frames[0], "c", cBody);
                AssertFrame(frames[1], "b", DapClient.Line("LINE_CALL_C"));
                AssertFrame(frames[2], "a", DapClient.Line("LINE_CALL_B"));
                AssertFrame(frames[3], "main", DapClient.Line("LINE_CALL_A"));
                dap.WaitEvent("registersUpdated", 30, after);
                Assert.Equal((int)bps[0]["id"], Pc(dap));

                JArray threads = (JArray)dap.Request("threads")["body"]["threads"];
                Assert.Equal(1, (int)threads.Single()["id"]);
                JArray scopes = (JArray)dap.Request("scopes", new { frameId = 0 })["body"]["scopes"];
                Assert.Equal(new[] { "Locals", "Globals", "Global Statics" }, scopes.Select(s => (string)s["name"]));
                // The three scopes of the top frame get the references 1, 2 and 3, in order.
                Assert.Equal(new[] { 1, 2, 3 }, scopes.Select(s => (int)s["variablesReference"]));

                // A request without c's body removes that breakpoint: the loop comes round to
                // LINE_COUNTER twice.
                SetBreakpoints(dap, counter);
                // Two continues in a row both land at LINE_COUNTER, so c's body no longer halts
                // the target.
                AssertFrame(RunTo(dap, "continue")[0], "main", counter);
                AssertFrame(RunTo(dap, "continue")[0], "main", counter);

                // The chip lists 6 hardware breakpoints and a Cortex core gets one fewer: the
                // sixth line is refused.
                bps = SetBreakpoints(dap, counter, DapClient.Line("LINE_A_BODY"), DapClient.Line("LINE_CALL_B"),
                    DapClient.Line("LINE_AFTER_B"), DapClient.Line("LINE_B_BODY"), cBody);
                // Five lines fit the pool: 6 listed breakpoints minus one for the core.
                Assert.All(bps.Take(5), bp => Assert.True((bool)bp["verified"]));
                Assert.False((bool)bps[5]["verified"]);
                Assert.Equal(En.GetString("S_BreakpointPoolFull"), (string)bps[5]["message"]);
            }
        }

        [Fact]
        public void StepsByLineAndByInstructionResetAndPause()
        {
            int callB = DapClient.Line("LINE_CALL_B");
            using (DapClient dap = new DapClient())
            {
                // Launches with no breakpoints, so the target stays halted where launch leaves it
                // until the continue below.
                dap.Launch();
                SetBreakpoints(dap, callB);
                AssertFrame(RunTo(dap, "continue")[0], "a", callB);
                // Clears the breakpoint so that it cannot cut the steps below short.
                SetBreakpoints(dap);

                // stepIn enters b, next steps over a line, stepOut returns to the call in a.
                JArray frames = RunTo(dap, "stepIn");
                AssertFrame(frames[0], "b", DapClient.Line("LINE_B_BODY"));
                AssertFrame(frames[1], "a", callB);
                AssertFrame(RunTo(dap, "next")[0], "b", DapClient.Line("LINE_CALL_C"));
                frames = RunTo(dap, "stepOut");
                Assert.Equal(2, frames.Count);
                AssertFrame(frames[0], "a", callB);
                AssertFrame(RunTo(dap, "next")[0], "a", DapClient.Line("LINE_AFTER_B"));

                // By instruction the top frame points into a disassembly view.
                Assert.True((bool)dap.Request("setCommonInfo", new { instructionStep = true })["body"]);
                int pc = Pc(dap);
                JToken top = RunTo(dap, "next")[0];
                string view = (string)top["source"]["path"];
                int viewRef = (int)top["source"]["sourceReference"];
                Assert.EndsWith(".dasm", view);
                // One instruction step moves pc by 2 or 4 bytes, the size of a 16-bit or 32-bit
                // instruction.
                Assert.InRange(Pc(dap) - pc, 2, 4);
                int line = (int)top["line"];
                top = RunTo(dap, "stepIn")[0];
                Assert.Equal(view, (string)top["source"]["path"]);
                // A stepIn by instruction also stays in the view and moves further down it.
                Assert.True((int)top["line"] > line);

                // A breakpoint on a later instruction line of that view is set at its address.
                string[] content = ((string)dap.Request("source", new { source = new { path = view, sourceReference = viewRef }, sourceReference = viewRef })["body"]["content"]).Split('\n');
                int target = Enumerable.Range((int)top["line"] + 2, content.Length).First(l => content[l - 1].StartsWith("0x"));
                JObject viewSource = new JObject { ["path"] = view, ["sourceReference"] = viewRef };
                JArray bps = SetBreakpoints(dap, viewSource, target);
                Assert.True((bool)bps[0]["verified"]);
                top = RunTo(dap, "continue")[0];
                Assert.Equal(view, (string)top["source"]["path"]);
                Assert.Equal(target, (int)top["line"]);
                // The continue stops at the address that the view line resolved to.
                Assert.Equal((int)bps[0]["id"], Pc(dap));
                SetBreakpoints(dap, viewSource);
                // Later requests return to line stepping.
                dap.Request("setCommonInfo", new { instructionStep = false });

                // reset puts the core back at its reset handler.
                int after = dap.Count;
                // Reset gets 90 seconds, longer than other requests.
                Assert.True((bool)dap.Request("reset", new { }, 90)["success"]);
                dap.WaitEvent("stopped", 30, after);
                // The expected line is the one just below the line in startup.c that holds
                // "Reset_Handler".
                AssertFrame(StackTrace(dap)[0], "Reset_Handler", DapClient.Line("Reset_Handler", DapClient.FirmwareDir + "/startup.c") + 1, "startup.c");

                // pause halts the running loop.
                Assert.True((bool)dap.Request("continue", new { threadId = 1 })["success"]);
                // Lets the target run for a while, so pause interrupts a running core rather than
                // one that is already halted.
                Thread.Sleep(500);
                after = dap.Count;
                Assert.True((bool)dap.Request("pause", new { threadId = 1 })["success"]);
                dap.WaitEvent("stopped", 30, after);
                // The halt may fall in either main.c or data.c, depending on where the loop is.
                Assert.Matches("/(main|data)\\.c$", (string)StackTrace(dap)[0]["source"]["path"]);
            }
        }

        static BreakpointInfo Bp(string file, int line, int address)
        {
            // A line breakpoint at a given file, line and address, with no other fields set.
            return new BreakpointInfo { Type = BreakpointInfo.BreakpointType.BT_Line, FileName = file, LineNo = line, Address = address };
        }

        [Fact]
        public void BreakpointsMatchByFileNameLineAndAddress()
        {
            const string file = "/src/fw/main.c";
            BreakpointManager manager = new BreakpointManager();
            // Each manager test calls GetBreakpointsByFile on a file before adding breakpoints to
            // it.
            manager.GetBreakpointsByFile(file);
            BreakpointInfo set = Bp(file, 25, 0x48);
            manager.AddBreakpoint(file, set);

            // The file name is compared without its folder and case.
            Assert.Equal(iConstants.S_BreakpointMatched, manager.MatchBreakpoint(file, Bp("C:\\other/MAIN.C", 25, 0x48), false, out BreakpointInfo found));
            Assert.Same(set, found);
            Assert.Equal(iConstants.S_BreakpointMatched, manager.FindBreakpoint(file, Bp(file, 25, 0x48)));

            // Another line or address is a new breakpoint, handed back as a copy when asked.
            BreakpointInfo request = Bp(file, 26, 0x48);
            // With the flag true, an unmatched request comes back as a new object carrying the
            // requested line. With the flag false, as on the next call, found is null.
            Assert.Equal(iConstants.S_BreakpointUnmatched, manager.MatchBreakpoint(file, request, true, out found));
            Assert.NotSame(request, found);
            Assert.Equal(26, found.LineNo);
            Assert.Equal(iConstants.S_BreakpointUnmatched, manager.MatchBreakpoint(file, Bp(file, 25, 0x4a), false, out found));
            Assert.Null(found);
            // S_OK means the breakpoint is new and there is room to add it.
            Assert.Equal(iConstants.S_OK, manager.FindBreakpoint(file, Bp(file, 25, 0x4a)));

            // A line that resolved to no address has no code.
            Assert.Equal(iConstants.S_NoMatchedPC, manager.FindBreakpoint(file, Bp(file, 23, -1)));
        }

        [Fact]
        public void PoolFullCountsHardwareBreakpointsBelowSram()
        {
            // MaxHWBPNumber is static and shared by every manager, so it is restored in finally.
            // The assembly runs its tests one at a time, so no other test sees the changed value.
            int saved = BreakpointManager.MaxHWBPNumber;
            try
            {
                // With a limit of 2, the 0x48 breakpoint counts as one and the SRAM one at
                // 0x20000010 does not. A new breakpoint at 0x74 therefore still fits.
                BreakpointManager.MaxHWBPNumber = 2;
                BreakpointManager manager = new BreakpointManager();
                manager.GetBreakpointsByFile("main.c");
                manager.GetBreakpointsByFile("data.c");
                manager.AddBreakpoint("main.c", Bp("main.c", 25, 0x48));
                // Code in SRAM takes a software breakpoint and is not counted.
                manager.AddBreakpoint("main.c", Bp("main.c", 30, 0x20000010));
                Assert.Equal(iConstants.S_OK, manager.FindBreakpoint("main.c", Bp("main.c", 32, 0x74)));

                // Every file's breakpoints share the one pool.
                BreakpointInfo data = Bp("data.c", 11, 0x150);
                manager.AddBreakpoint("data.c", data);
                // The data.c breakpoint makes two counted, so a new flash address is refused even
                // though it is in main.c.
                Assert.Equal(iConstants.S_BreakpointPoolFull, manager.FindBreakpoint("main.c", Bp("main.c", 32, 0x74)));
                // An existing breakpoint is still reported as matched when the pool is full.
                Assert.Equal(iConstants.S_BreakpointMatched, manager.FindBreakpoint("main.c", Bp("main.c", 25, 0x48)));
                // A new SRAM address is accepted while the pool is full, since it is not counted.
                Assert.Equal(iConstants.S_OK, manager.FindBreakpoint("main.c", Bp("main.c", 34, 0x20000020)));

                manager.RemoveBreakpoint("data.c", data);
                // Removing the data.c breakpoint brings the count back to one, so 0x74 fits again.
                Assert.Equal(iConstants.S_OK, manager.FindBreakpoint("main.c", Bp("main.c", 32, 0x74)));
            }
            finally
            {
                // Restores the limit even when an assertion above fails.
                BreakpointManager.MaxHWBPNumber = saved;
            }
        }
    }
}

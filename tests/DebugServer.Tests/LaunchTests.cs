/*
 * End-to-end tests that start the built server through DapClient and drive it over DAP. They cover
 * a full launch to the first halt, a probe choice asked through a querySelection event when
 * PROBE_DEVICES lists two probes, and launches refused for a locked chip, an unknown DebuggerType
 * or an unlisted chip. Failure messages are matched against the English resource strings, since
 * DapClient starts the server with -en. One test calls DeviceCompare directly, without a server.
 */
using System.Collections.Generic;
using System.Linq;
using IESDebugger;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void LaunchProgramsTheEmulatedChipAndHaltsAtTheStart()
        {
            using (DapClient dap = new DapClient())
            {
                dap.Launch();
                // Kept messages include the progress events sent while the firmware is written.
                Assert.Contains(dap.Messages, m => (string)m["event"] == "progressUpdated");

                JObject stack = dap.Request("stackTrace", new { threadId = 1 });
                Assert.True((bool)stack["success"], stack.ToString());
            }
        }

        /// <summary>
        /// With two probes the client is asked to choose: a name opens that probe, UserCancel
        /// fails the launch.
        /// </summary>
        [Fact]
        public void TwoProbesAskTheClientToChoose()
        {
            // The variable goes only into the started server process's environment.
            Dictionary<string, string> env = new Dictionary<string, string> { ["PROBE_DEVICES"] = "probeA,probeB" };
            using (DapClient dap = new DapClient("-en", env))
            {
                dap.Initialize();
                // Send rather than Request: the launch response only arrives after the selection
                // answer, so waiting on it here would time out.
                int launch = dap.Send("launch", new { metadatas = DapClient.Metadata() });
                JObject query = dap.WaitEvent("querySelection");
                Assert.Equal(new[] { "probeA", "probeB" }, query["body"]["options"].Select(o => (string)o));
                dap.Request("selection", "UserCancel");
                JObject cancelled = dap.WaitFor(m => (string)m["type"] == "response" && (int)m["request_seq"] == launch);
                Assert.False((bool)cancelled["success"]);

                // Messages from the first attempt stay in the list. Starting at this count keeps
                // the old querySelection from matching at once.
                int count = dap.Count;
                launch = dap.Send("launch", new { metadatas = DapClient.Metadata() });
                dap.WaitEvent("querySelection", after: count);
                dap.Request("selection", "probeB");
                // The launch is matched by its new seq, so the earlier refused response cannot
                // match here.
                JObject opened = dap.WaitFor(m => (string)m["type"] == "response" && (int)m["request_seq"] == launch, 90);
                Assert.True((bool)opened["success"], opened.ToString());
                dap.WaitEvent("stopped", 60, count);
            }
        }

        /// <summary>
        /// A ConfigWord whose debug bit is set, and an unknown DebuggerType, fail the launch with
        /// their resource messages; after a refused launch disconnect still answers.
        /// </summary>
        [Fact]
        public void LaunchIsRefusedForALockedChipOrAnUnknownDebugger()
        {
            using (DapClient dap = new DapClient())
            {
                dap.Initialize();
                // Both refused launches below run on one connection, one after the other, so a
                // refusal leaves the server still answering requests.
                JObject locked = dap.Request("launch", new
                {
                    metadatas = DapClient.Metadata(new Dictionary<string, object> { ["ChipName"] = "AN385-LOCKED", ["ConfigWord"] = "FFFFFFFF" })
                }, 90);
                Assert.False((bool)locked["success"]);
                Assert.Contains(Resource("S_DebugBitCheckFailed"), (string)locked["message"]);

                // DebuggerType 8 replaces the default 32; the chip and ConfigWord stay those of
                // the emulated chip.
                JObject unknown = dap.Request("launch", new { metadatas = DapClient.Metadata(new Dictionary<string, object> { ["DebuggerType"] = 8 }) });
                Assert.False((bool)unknown["success"]);
                Assert.Contains(Resource("E_UNKNOWNCHIPTYPE"), (string)unknown["message"]);
            }
            // A launch refused for a chip not listed still lets the client restart.
            using (DapClient dap = new DapClient())
            {
                dap.Initialize();
                Assert.False((bool)dap.Request("launch", new { metadatas = DapClient.Metadata(new Dictionary<string, object> { ["ChipName"] = "NO-SUCH-CHIP" }) })["success"]);
                // A restart request after a refused launch is still answered with success.
                Assert.True((bool)dap.Request("disconnect", new { restart = true })["success"]);
            }
        }

        /// <summary>
        /// A probe listed twice, as two objects of one name and index, is one probe.
        /// </summary>
        [Fact]
        public void ProbesOfOneNameAndIndexAreOne()
        {
            DeviceInfo[] probes = { new DeviceInfo { Name = "probeA", Index = 1 }, new DeviceInfo { Name = "probeA", Index = 1 } };
            // DeviceCompare treats two objects with the same name and index as equal, so Distinct
            // keeps one.
            Assert.Single(probes.Distinct(new DeviceCompare()));
        }

        internal static string Resource(string key)
        {
            // The resource name is built from the namespace of Language.ResourceEn plus
            // ".ResourceEn" and read from that class's assembly.
            return new System.Resources.ResourceManager(typeof(Language.ResourceEn).Namespace + ".ResourceEn", typeof(Language.ResourceEn).Assembly).GetString(key);
        }
    }
}

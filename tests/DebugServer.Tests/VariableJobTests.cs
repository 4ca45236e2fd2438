/*
 * Exercises variables, evaluate, the repl visualizer, setVariable and hex display against firmware
 * halted at a breakpoint inside c(). StopAtCReturn launches, sets the breakpoint on LINE_C_RETURN,
 * continues, and waits for the stop. Variables, Named and Evaluate wrap single requests and fail
 * with the whole reply in the message. Variable references 1, 2 and 3 are used as the locals,
 * globals and main.c statics scopes. Each test has its own client and launch, so values changed by
 * setVariable do not carry over to the other test.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// Variables, evaluate, the data visualizer, set value and hex display through the running
    /// server, halted in c() of the test firmware on its first pass (c_local is 13).
    /// </summary>
    public class VariableJobTests
    {
        static void StopAtCReturn(DapClient dap)
        {
            dap.Launch();
            JObject set = dap.Request("setBreakpoints", new
            {
                source = new { path = DapClient.MainC },
                breakpoints = new[] { new { line = DapClient.Line("LINE_C_RETURN") } }
            });
            Assert.True((bool)set["success"], set.ToString());
            // The message count is taken before continue, so WaitEvent only accepts a stopped
            // event that arrives after it, not one from the launch.
            int after = dap.Count;
            dap.Request("continue", new { threadId = 1 });
            dap.WaitEvent("stopped", 30, after);
        }

        static JArray Variables(DapClient dap, int reference)
        {
            JObject res = dap.Request("variables", new { variablesReference = reference });
            Assert.True((bool)res["success"], res.ToString());
            return (JArray)res["body"]["variables"];
        }

        /// <summary>
        /// The first entry with that name is returned. A missing name fails with the whole list in
        /// the message.
        /// </summary>
        static JToken Named(JArray variables, string name)
        {
            JToken found = variables.FirstOrDefault(v => (string)v["name"] == name);
            Assert.True(found != null, name + " not in " + variables.ToString());
            return found;
        }

        /// <summary>
        /// frameId 0 evaluates in the halted top frame, which is c().
        /// </summary>
        static JObject Evaluate(DapClient dap, string expression, string context)
        {
            return dap.Request("evaluate", new { expression = expression, context = context, frameId = 0 }, 60);
        }

        [Fact]
        public void VariablesEvaluateAndVisualizerShowTheHaltedProgram()
        {
            using (DapClient dap = new DapClient())
            {
                StopAtCReturn(dap);

                // variables: locals, globals and the statics of main.c; aggregates expand twice.
                JToken c_local = Named(Variables(dap, 1), "c_local");
                Assert.Equal("13", (string)c_local["value"]);
                Assert.Equal("int", (string)c_local["type"]);
                JArray globals = Variables(dap, 2);
                Assert.Equal("42", (string)Named(globals, "g_int")["value"]);
                // File statics such as s_main_static come only from reference 3, never mixed into
                // the globals.
                Assert.DoesNotContain(globals, v => ((string)v["name"]).StartsWith("s_"));
                JToken config = Named(globals, "g_config");
                Assert.Equal("{...}", (string)config["value"]);
                Assert.Equal("struct config", (string)config["type"]);
                // An aggregate shows "{...}" and is opened through its own variablesReference;
                // g_config.origin.x takes two such hops.
                JToken origin = Named(Variables(dap, (int)config["variablesReference"]), "origin");
                Assert.Equal("{...}", (string)origin["value"]);
                Assert.Equal("10", (string)Named(Variables(dap, (int)origin["variablesReference"]), "x")["value"]);
                JToken list_head = Named(globals, "list_head");
                Assert.Equal("{...}", (string)list_head["value"]);
                // list_head to next to value is also two hops, and the value there is 200.
                Assert.Equal("200", (string)Named(Variables(dap, (int)Named(Variables(dap, (int)list_head["variablesReference"]), "next")["variablesReference"]), "value")["value"]);
                JArray statics = Variables(dap, 3);
                // The names are sorted before comparing, so the server's order does not matter.
                Assert.Equal(new[] { "s_main_name", "s_main_static", "s_nodes" }, statics.Select(v => (string)v["name"]).OrderBy(n => n));
                Assert.Equal("5", (string)Named(statics, "s_main_static")["value"]);

                // evaluate: a value and type, a reference for an aggregate, E_CannotEvaluate text.
                JObject hover = Evaluate(dap, "g_int", "hover");
                Assert.Equal("42", (string)hover["body"]["result"]);
                Assert.Equal("int", (string)hover["body"]["type"]);
                JObject watch = Evaluate(dap, "g_config.origin", "watch");
                Assert.Equal("{...}", (string)watch["body"]["result"]);
                // The type shown here is point_t, while the variables view named g_config's type
                // as struct config.
                Assert.Equal("point_t", (string)watch["body"]["type"]);
                Assert.Equal("20", (string)Named(Variables(dap, (int)watch["body"]["variablesReference"]), "y")["value"]);
                JObject unknown = Evaluate(dap, "no_such_name", "watch");
                Assert.False((bool)unknown["success"]);
                Assert.Equal("Cannot evaluate", (string)unknown["message"]);

                // repl: the linked list as a graph following next into s_nodes, an array as a
                // grid, who points at g_int, a typedef's real type; a blank expression fails.
                JObject graph = JObject.Parse((string)Evaluate(dap, "list_head", "repl")["body"]["result"]);
                Assert.True((bool)graph["kind"]["graph"]);
                string[] ids = graph["nodes"].Select(n => (string)n["id"]).ToArray();
                Assert.Contains("s_nodes.$1", ids);
                Assert.Contains("s_nodes.$2", ids);
                // The edge out of list_head.next is dashed. The edge between array elements is
                // checked only for its ends.
                Assert.Contains(graph["edges"], e => (string)e["from"] == "list_head.next" && (string)e["to"] == "s_nodes.$1" && (bool)e["dashes"]);
                Assert.Contains(graph["edges"], e => (string)e["from"] == "s_nodes.$1.next" && (string)e["to"] == "s_nodes.$2");
                JObject grid = JObject.Parse((string)Evaluate(dap, "g_array", "repl")["body"]["result"]);
                // Row 0 of the grid holds the array's eight elements in order.
                Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8" }, grid["rows"][0]["columns"].Select(c => (string)c["content"]));
                JObject refs = JObject.Parse((string)Evaluate(dap, "ref(g_int)", "repl")["body"]["result"]);
                Assert.Contains(refs["edges"], e => (string)e["from"] == "g_int_ptr" && (string)e["to"] == "g_int");
                JObject text = JObject.Parse((string)Evaluate(dap, "g_u32", "repl")["body"]["result"]);
                Assert.Equal("g_u32 (unsigned int): 305419896", (string)text["text"]);
                // A whitespace-only expression is refused instead of being sent to GDB.
                Assert.False((bool)Evaluate(dap, "  ", "repl")["success"]);
            }
        }

        [Fact]
        public void SetVariableAndHexDisplayChangeWhatIsShown()
        {
            using (DapClient dap = new DapClient())
            {
                StopAtCReturn(dap);

                // setVariable: a local, a global, a file static and a nested member, each answered
                // as read back.
                JObject local = dap.Request("setVariable", new { variablesReference = 1, name = "c_local", value = "77" });
                Assert.Equal("77", (string)local["body"]["value"]);
                JObject global = dap.Request("setVariable", new { variablesReference = 2, name = "g_int", value = "-5" });
                Assert.Equal("-5", (string)global["body"]["value"]);
                JObject file_static = dap.Request("setVariable", new { variablesReference = 3, name = "s_main_static", value = "7" });
                Assert.True((bool)file_static["success"], file_static.ToString());
                Assert.Equal("7", (string)file_static["body"]["value"]);
                // The new static value is checked again through a fresh variables request, not
                // just the setVariable reply.
                Assert.Equal("7", (string)Named(Variables(dap, 3), "s_main_static")["value"]);
                int config = (int)Named(Variables(dap, 2), "g_config")["variablesReference"];
                int origin = (int)Named(Variables(dap, config), "origin")["variablesReference"];
                // A nested member is set through origin's own reference, which comes from two
                // variables requests.
                JObject member = dap.Request("setVariable", new { variablesReference = origin, name = "x", value = "11" });
                Assert.True((bool)member["success"], member.ToString());
                Assert.Equal("11", (string)member["body"]["value"]);
                Assert.Equal("11", (string)Evaluate(dap, "g_config.origin.x", "watch")["body"]["result"]);

                // hex display: the client is told to refresh, values come in hex, the visualizer
                // still draws, and any other format goes back.
                int after = dap.Count;
                // Switching the format makes the server emit stopped and memoryUpdated so the
                // client refreshes; the count taken before the request limits the waits to these
                // new events.
                Assert.True((bool)dap.Request("setCommonInfo", new { varFormat = "hex" })["body"]);
                dap.WaitEvent("stopped", 10, after);
                dap.WaitEvent("memoryUpdated", 10, after);
                // 77 is 0x4d, and -5 as a 32-bit two's complement value is 0xfffffffb, so both are
                // printed unpadded and in lowercase.
                Assert.Equal("0x4d", (string)Named(Variables(dap, 1), "c_local")["value"]);
                Assert.Equal("0xfffffffb", (string)Named(Variables(dap, 2), "g_int")["value"]);
                // Evaluate follows the format too: the member set to 11 reads 0xb.
                Assert.Equal("0xb", (string)Evaluate(dap, "g_config.origin.x", "watch")["body"]["result"]);
                JObject graph = JObject.Parse((string)Evaluate(dap, "list_head", "repl")["body"]["result"]);
                // The graph ids and edges stay the same in hex mode.
                Assert.Contains(graph["edges"], e => (string)e["to"] == "s_nodes.$1");
                // Setting any other format, such as "normal", brings back decimal, so g_int again
                // reads -5.
                Assert.True((bool)dap.Request("setCommonInfo", new { varFormat = "normal" })["body"]);
                Assert.Equal("-5", (string)Named(Variables(dap, 2), "g_int")["value"]);
            }
        }
    }
}

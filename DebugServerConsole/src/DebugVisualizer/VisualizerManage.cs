/*
 * Turns a debugger expression into JSON describing its visualizer data. Input of the form
 * ref(name) is looked up through FindReference with the inner name, and any other input through
 * FindSymbol with the whole text. The result is serialized with Newtonsoft.Json, and properties
 * whose values are "", false or null are then removed. Utils.nodes_map is cleared before each
 * lookup.
 */
using System;
using IESDebugger;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace DebugServerConsole.DebugVisualizer
{
    class VisualizerManage
    {
        public static IDebugProcess debugger = null;
        public static string GetVisualizerJSONByName(string input)
        {
            try
            {
                Utils.nodes_map.Clear();
                VisualizerData vd;
                // The pattern is unanchored and greedy, so "ref(a.b)" yields "a.b" and "ref(a)(b)"
                // yields "a)(b".
                Match match = ref_regex.Match(input);
                if (match.Success)
                {
                    vd = FindReference.FindVisualizerData(match.Result("${name}"));
                }
                else
                {
                    vd = FindSymbol.FindVisualizerData(input);
                }
                if (vd == null)
                {
                    return "";
                }
                else
                {
                    return GetJSON(vd);
                }
            }
            catch(Exception ex)
            {
                // Failures are returned as text rather than thrown.
                return "Visualizer Failed:\r\n" + ex.Message + "\r\n" + ex.StackTrace;
            }
            
        }

        private static string GetJSON(Object data)
        {
            JObject json = JObject.FromObject(data);
            // Pruning starts at the root's first property, so the root object itself is never
            // removed.
            RemoveAttributes(json.First);
            return json.ToString();
        }
        private static void RemoveAttributes(JToken token)
        {
            if (token.Next != null)
            {
                // Siblings are handled first, because removing this token would detach it and
                // leave Next null.
                RemoveAttributes(token.Next);
            }
            if (token.First != null)
            {
                if (token.First.Type == JTokenType.Object || token.First.Type == JTokenType.Property || token.First.Type == JTokenType.Array)
                {
                    RemoveAttributes(token.First);
                }
                else
                {
                    if (IsEmptyToken(token.First))
                    {
                        // For a property, First is its value, so "x": "" drops the whole property.
                        token.Remove();
                    }
                }
            }
        }
        private static bool IsEmptyToken(JToken token)
        {
            // Zero is not treated as empty.
            if ((token.Type == JTokenType.String && token.Value<string>() == "") ||
                (token.Type == JTokenType.Boolean && token.Value<bool>() == false) ||
                token.Type == JTokenType.Null)
            {
                return true;
            }
            return false;
        }
        public VisualizerManage() { }

        static Regex ref_regex = new Regex(@"ref\((?<name>[\s\S]*)\)");
    }
}

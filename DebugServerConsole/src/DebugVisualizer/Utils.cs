/*
 * Helpers shared by the graph builders: parsing a symbol's value and address, reducing type
 * strings, normalizing member names, and checks against the shared registry of drawn nodes.
 * nodes_map links each drawn symbol to its node. Duplicate checks compare standard names rather
 * than SymbolInfo objects. When the current core type is HRCC, address and type are read from the
 * type text; otherwise the debugger is asked to evaluate & and sizeof expressions.
 */
using IESDebugger;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DebugServerConsole.DebugVisualizer
{
    class Utils
    {
        /// <summary>
        /// Parse value of symbol, ex : 0x12abc
        /// </summary>
        internal static uint GetSymbolValue(SymbolInfo pointer)
        {
            
            // Takes the first run of up to 8 hex digits. It is read as hex only after a 0x or 0X
            // prefix, and as decimal otherwise. "0x12abc" gives 0x12ABC, which is 76476. Null,
            // empty or unmatched text, or a run without the prefix that is not decimal, gives
            // 0xFFFFFFFF.
            if (pointer.Value != null && pointer.Value != "")
            {
                Match result = value_reg.Match(pointer.Value);
                if (result.Success)
                {
                    string prefix = result.Result("${prefix}");
                    string value = result.Result("${value}");
                    if (prefix == "0x" || prefix == "0X") return Convert.ToUInt32(value, 16);
                    uint number;
                    if (uint.TryParse(value, out number)) return number;
                }
            }
            
            return 0xFFFFFFFF;
        }

        /// <summary>
        /// Start address and byte length pairs. IsPointerValueValid accepts a value only inside one
        /// of them, so with an empty list no pointer is followed.
        /// </summary>
        internal static List<Tuple<uint, int>> valid_addrs = new List<Tuple<uint, int>>();
        /// <summary>
        /// Dictionary.Add throws when an equal key is already present.
        /// </summary>
        internal static Dictionary<SymbolInfo, NodeGraphData> nodes_map = new Dictionary<SymbolInfo, NodeGraphData>();
        static Regex value_reg = new Regex("(?<prefix>0[xX])?(?<value>[0-9a-fA-F]{1,8})");
        static Regex address_regex = new Regex(@"(?<type>[\w\[\]* ]+)\(@(?<address>\w+)\)");
        internal static string GetType(SymbolInfo symbol)
        {
            string realType;
            if (DebugServer.CurrentCoreType == CoreType.HRCC)
            {
                Match result = address_regex.Match(symbol.Type);
                if (result.Success)
                {
                    realType = result.Result("${type}");
                }
                else realType = symbol.Type;
            }
            else
            {
                if (symbol.RealType == null || symbol.RealType == "") return symbol.Type;
                realType = symbol.RealType;
            }
            return realType;
        }

        /// <summary>
        /// Takes the text before one or more spaces and an asterisk, so "struct node *" gives
        /// "struct node". A type with no space before the asterisk does not match.
        /// </summary>
        static Regex ptr_type_regex = new Regex(@"(?<type>[\w ]+) +\*");
        /// <summary>
        /// True when the type that ptr points to, trimmed, equals the target's type exactly. False
        /// when ptr's type does not parse as a pointer.
        /// </summary>
        internal static bool IsPtrTypeMatch(SymbolInfo target, SymbolInfo ptr)
        {
            string ptr_type = GetType(ptr);
            Match ptr_type_match = ptr_type_regex.Match(ptr_type);
            if (ptr_type_match.Success)
            {
                string type_string = ptr_type_match.Result("${type}").Trim();
                if (type_string == GetType(target)) return true;
            }
            return false;
        }
        /// <summary>
        /// General symbol name, ex a.$3.b will be turned to a[3].b
        /// </summary>
        internal static string GetStandardSymbolName(string name)
        {
            string left = "";
            string temp = "";
            int index = 0;
            int number;
            // Trace for "a.$3.b": "a" then "." gives "a."; "$" is skipped. "3" then "." is
            // numeric, so the trailing dot is dropped and left becomes "a[3].". The final "b"
            // gives "a[3].b".
            while (index < name.Length)
            {
                // skip $
                if (name[index] == '$')
                {
                    index++;
                    continue;
                }
                if (name[index] == '.')
                {
                    if (int.TryParse(temp, out number))
                    {
                        left = left.Substring(0, left.Length - 1) + "[" + temp + "].";
                    }
                    else left = left + temp + ".";
                    temp = "";
                }
                else temp += name[index];
                index++;
            }
            // The last segment gets the same treatment, so "a.$3" gives "a[3]".
            if (int.TryParse(temp, out number))
            {
                left = left.Substring(0, left.Length - 1) + "[" + temp + "]";
            }
            else left += temp;
            return left;
        }
        /// <summary>
        /// Get the struct/array/variage address and length
        /// </summary>
        internal static bool GetSymbolAddress(SymbolInfo symbol, out uint address,out int length)
        {
            length = 0;
            address = 0xFFFFFFFF;
            // HRCC reads the address from the type text and the length from the byte value. The
            // address stays 0xFFFFFFFF when the type lacks "(@address)".
            if (DebugServer.CurrentCoreType == CoreType.HRCC)
            {
                Match result = address_regex.Match(symbol.Type);
                if (result.Success)
                {
                    address = Convert.ToUInt32(result.Result("${address}"), 16);
                }
                length = symbol.ByteValue.Length;
            }
            else
            {
                SymbolInfo address_info;
                string full_name = GetStandardSymbolName(symbol.FullName);
                // Other cores have the debugger evaluate "&name" and "sizeof(name)" using the
                // standard name.
                if (VisualizerManage.debugger.GetSymbolInfo("&" + full_name, out address_info) == iConstants.S_OK)
                {
                    address = GetSymbolValue(address_info);
                }
                if (VisualizerManage.debugger.GetSymbolInfo("sizeof(" + full_name + ")", out address_info) == iConstants.S_OK)
                {
                    string size = address_info.Value;
                    // remove additional text
                    if (size.Contains(" "))
                    {
                        // Keeps only the first word of the size text, so a "0x18" result parses as
                        // 24.
                        size = size.Split(' ')[0];
                    }
                    // In hexadecimal display the size comes as "0x18".
                    length = Convert.ToInt32(size, size.StartsWith("0x") ? 16 : 10);
                }
            }
            // Returns true in every case; a failed lookup shows only as address 0xFFFFFFFF and
            // length 0.
            return true;
        }
        internal static bool IsPointerValueValid(SymbolInfo symbol)
        {
            // A value that fails to parse becomes 0xFFFFFFFF and counts as valid only if a range
            // covers it. The end bound is computed as long, so it does not wrap.
            uint value = GetSymbolValue(symbol);
            foreach (Tuple<uint, int> range in valid_addrs)
            {
                if (value >= range.Item1 && value < range.Item1 + range.Item2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds an existing node for the address ptr holds. A match is either a registered symbol
        /// of ptr's type with the same value, meaning another pointer to the same place, or one
        /// whose address equals that value and whose type ptr points to. The first hit in
        /// dictionary order wins; null when none is found.
        /// </summary>
        public static NodeGraphData IsTargetNodeExist(SymbolInfo ptr)
        {
            uint ptr_value = GetSymbolValue(ptr);
            foreach (SymbolInfo node in nodes_map.Keys)
            {
                uint address_value;
                if (GetType(ptr) == GetType(node))
                {
                    address_value = GetSymbolValue(node);
                    if (address_value == ptr_value)
                    {
                        return nodes_map[node];
                    }
                }
                else
                {
                    int length;
                    if (GetSymbolAddress(node, out address_value, out length))
                    {
                        if (ptr_value == address_value)
                        {
                            if (IsPtrTypeMatch(node, ptr))
                            {
                                return nodes_map[node];
                            }
                        }
                    }
                }
                
            }

            return null;
        }
        /// <summary>
        /// return the registered symbol with the same standard name if it exists
        /// </summary>
        public static SymbolInfo IsSymbolExist(SymbolInfo symbol)
        {
            
            // Linear scan that normalizes both names at each step. Callers index nodes_map with
            // the returned key.
            foreach (SymbolInfo node in nodes_map.Keys)
            {
                if (GetStandardSymbolName(symbol.FullName) == GetStandardSymbolName(node.FullName)) return node;
            }

            return null;
        }
    }
}

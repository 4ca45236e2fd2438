/*
 * Builds a graph of everything in the current scope that points into one named symbol.
 * FindVisualizerData looks up the symbol and its byte range. GenGraphRoot then starts fresh node
 * and edge lists holding the symbol's own members. FindAllPointers walks locals, globals and
 * static globals, adding a node for each pointer whose value lands inside that range, plus
 * container nodes that link down to such pointers. The root, range, graph, nodes and edges are
 * static fields shared by these methods, so the steps must run in this order within one call.
 */
using IESDebugger;
using System.Collections.Generic;

namespace DebugServerConsole.DebugVisualizer
{
    class FindReference
    {
        /// <summary>
        /// The target and its half-open byte range [target_address, target_address +
        /// target_length), set once per FindVisualizerData call and read by FindPointer.
        /// </summary>
        static SymbolInfo root_target;
        static uint target_address;
        static int target_length;
        static Graph graph;
        static List<NodeGraphData> nodes = null;
        static List<EdgeGraphData> edges = null;
        public static VisualizerData FindVisualizerData(string name)
        {
            // Returns null when the debugger cannot resolve the name, and no graph is built.
            if (VisualizerManage.debugger.GetSymbolInfo(name, out root_target) == iConstants.S_OK)
            {
                
                // The range must be known before the pointer scan. When GetSymbolAddress cannot
                // find it, the address stays 0xFFFFFFFF and the length 0, so no pointer value
                // falls in the empty range.
                Utils.GetSymbolAddress(root_target, out target_address, out target_length);
                GenGraphRoot(root_target, name);
                FindAllPointers();
                graph.nodes = nodes.ToArray();
                graph.edges = edges.ToArray();
                return graph;
            }
            return null;
        }

        /// <summary>
        /// Scans locals first, then globals, then static globals, so referrer nodes are appended in
        /// that order.
        /// </summary>
        private static void FindAllPointers()
        {
            List<SymbolInfo> locals;
            int rc = VisualizerManage.debugger.GetLocalSymbols(out locals);
            foreach (SymbolInfo symbol in locals)
            {
                FindPointer(symbol);
            }
            List<SymbolInfo> globals;
            rc = VisualizerManage.debugger.GetGlobalSymbols(out globals);
            foreach (SymbolInfo symbol in globals)
            {
                FindPointer(symbol);
            }
            List<SymbolInfo> static_globals;
            rc = VisualizerManage.debugger.GetGlobalStaticSymbols(out static_globals);
            foreach (SymbolInfo symbol in static_globals)
            {
                FindPointer(symbol);
            }
        }

        /// <summary>
        /// Returns the node made for this symbol, or null when neither it nor anything under it
        /// points into the target. A pointer becomes a leaf with an edge to the member it reaches.
        /// A struct, union or array gets a node only if some child produced one, with one edge per
        /// such child, and the returned node lets the caller link it in turn.
        /// </summary>
        private static NodeGraphData FindPointer(SymbolInfo symbol)
        {
            SymbolInfo new_symbol;
            NodeGraphData symbolNode = null;
            // Symbols already in the graph are not visited again. This includes the target and the
            // parts GenGraphRoot drew, which keeps the target's own members from being listed as
            // referrers.
            if (Utils.IsSymbolExist(symbol) != null) return symbolNode;
            if (VisualizerManage.debugger.GetSymbolInfo(symbol.FullName, out new_symbol) == iConstants.S_OK)
            {
                if (DebugServer.IsPointerSymbol(new_symbol))
                {
                    uint value = Utils.GetSymbolValue(new_symbol);
                    // uint plus int is evaluated as long in C#, so the end bound does not wrap.
                    // With target 0x1000 and length 16, values 0x1000 to 0x100F match and 0x1010
                    // does not.
                    if (value >= target_address && value < target_address + target_length)
                    {
                        SymbolInfo realRef = FindRealPointTo(root_target, value, new_symbol);
                        // Falls back to the root so the edge always ends at a node that exists.
                        if (realRef == null) realRef = root_target;
                        symbolNode = GenNode(new_symbol, realRef.FullName);
                    }
                }
                else if (DebugServer.IsStructUnionSymbol(new_symbol))
                {
                    foreach (SymbolInfo child in new_symbol.Children)
                    {
                        NodeGraphData node = FindPointer(child);
                        if (node != null)
                        {
                            // The first matching child creates the container node together with
                            // its edge; later matches only add edges from that node.
                            if (symbolNode == null)
                            {
                                symbolNode = GenNode(new_symbol, node.id);
                            }
                            else GenEdge(symbolNode, node.id);
                        }
                    }
                }
                else if (DebugServer.IsArraySymbol(new_symbol))
                {
                    foreach (SymbolInfo child in new_symbol.Children)
                    {
                        NodeGraphData node = FindPointer(child);
                        if (node != null)
                        {
                            if (symbolNode == null)
                            {
                                symbolNode = GenNode(new_symbol, node.id);
                            }
                            else GenEdge(symbolNode, node.id);
                        }
                    }
                }
            }
            return symbolNode;
        }

        /// <summary>
        /// Finds the innermost member of symbol whose range holds address and that already has a
        /// node. For struct S with int members a at 0x1000 and b at 0x1004, an int pointer holding
        /// 0x1004 gives b if b is registered, and S otherwise. When a deeper search finds nothing,
        /// the current symbol is returned, so the result backs off to the nearest enclosing level.
        /// The result is null only when no child covers the address.
        /// </summary>
        private static SymbolInfo FindRealPointTo(SymbolInfo symbol, uint address, SymbolInfo ptr)
        {
            SymbolInfo target = null;
            if (symbol.Children != null)
            {
                foreach (SymbolInfo child in symbol.Children)
                {
                    SymbolInfo child_full;
                    uint child_address;
                    int child_length;
                    if (VisualizerManage.debugger.GetSymbolInfo(child.FullName, out child_full) == iConstants.S_OK &&
                        Utils.GetSymbolAddress(child_full, out child_address, out child_length))
                    {
                        if (address >= child_address && address < child_address + child_length)
                        {
                            if (address == child_address && Utils.IsPtrTypeMatch(child_full, ptr) && Utils.IsSymbolExist(child_full) != null)
                            {
                                target = child_full;
                            }
                            else target = FindRealPointTo(child_full, address, ptr);
                            if (target == null) target = symbol;
                            // The first child whose range holds the address decides the result;
                            // later children are not checked.
                            return target;
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Returns the first symbol, searching locals, then globals, then static globals, whose
        /// storage holds the pointer's value with a matching type, or null.
        /// </summary>
        internal static SymbolInfo FindSymbolPointTo(SymbolInfo pointer)
        {
            List<SymbolInfo> locals;
            SymbolInfo result = null;
            int rc = VisualizerManage.debugger.GetLocalSymbols(out locals);
            foreach (SymbolInfo symbol in locals)
            {
                result = FindSymbolMatch(pointer, symbol);
                if (result != null) return result;
            }
            List<SymbolInfo> globals;
            rc = VisualizerManage.debugger.GetGlobalSymbols(out globals);
            foreach (SymbolInfo symbol in globals)
            {
                result = FindSymbolMatch(pointer, symbol);
                if (result != null) return result;
            }
            List<SymbolInfo> static_globals;
            rc = VisualizerManage.debugger.GetGlobalStaticSymbols(out static_globals);
            foreach (SymbolInfo symbol in static_globals)
            {
                result = FindSymbolMatch(pointer, symbol);
                if (result != null) return result;
            }
            return null;
        }
        /// <summary>
        /// Matches only at an exact start address whose type equals the pointee type; an address
        /// inside the range that is not matched there is searched for among the children. When a
        /// struct's first member shares its address, the struct wins if its own type matches,
        /// otherwise the member is tried.
        /// </summary>
        private static SymbolInfo FindSymbolMatch(SymbolInfo pointer, SymbolInfo symbol)
        {
            uint address = Utils.GetSymbolValue(pointer);
            uint symbol_address;
            int symbol_length;
            if (VisualizerManage.debugger.GetSymbolInfo(symbol.FullName, out symbol) == iConstants.S_OK &&
                Utils.GetSymbolAddress(symbol, out symbol_address, out symbol_length))
            {
                if (address >= symbol_address && address < symbol_address + symbol_length)
                {
                    if (address == symbol_address && Utils.IsPtrTypeMatch(symbol, pointer))
                    {
                        return symbol;
                    }
                    if (symbol.Children != null)
                    {
                        foreach (SymbolInfo child in symbol.Children)
                        {
                            SymbolInfo target = FindSymbolMatch(pointer, child);
                            if (target != null) return target;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resets the shared graph state, then adds the target as an orange box labeled with the
        /// name exactly as given.
        /// </summary>
        private static void GenGraphRoot(SymbolInfo symbol, string root_name)
        {
            graph = new Graph();
            nodes = new List<NodeGraphData>();
            edges = new List<EdgeGraphData>();
            NodeGraphData root = new NodeGraphData();
            Utils.nodes_map.Add(symbol, root);
            root.id = symbol.FullName;
            root.label = root_name;
            root.color = "orange";
            root.shape = "box";
            nodes.Add(root);
            if (DebugServer.IsPointerSymbol(symbol) || DebugServer.IsStructUnionSymbol(symbol))
            {
                // Passing false draws the target's members without following its pointers, so the
                // graph holds only the target and what points into it.
                FindSymbol.GenSubGraph(symbol, root, nodes, edges, false);
            }
            // Everything drawn so far belongs to the target and is colored orange. Nodes added
            // later by the pointer scan keep the default light blue.
            foreach (NodeGraphData node in nodes)
            {
                node.color = "orange";
            }

        }

        /// <summary>
        /// Adds a node labeled with the short name and one edge to point_to. Registering it in
        /// nodes_map makes later FindPointer calls skip this symbol.
        /// </summary>
        private static NodeGraphData GenNode(SymbolInfo symbol, string point_to)
        {
            NodeGraphData node = new NodeGraphData();
            Utils.nodes_map.Add(symbol, node);
            node.id = symbol.FullName;
            node.label = symbol.Name;
            nodes.Add(node);
            GenEdge(node, point_to);
            return node;
        }

        private static void GenEdge(NodeGraphData from, string point_to)
        {
            EdgeGraphData edge = new EdgeGraphData();
            edge.from = from.id;
            edge.to = point_to;
            edges.Add(edge);
        }
    }
}

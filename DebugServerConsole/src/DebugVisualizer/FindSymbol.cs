/*
 * Builds the view for a single named symbol: a one-row grid for arrays, a node graph for structs,
 * unions and pointers, and a line of text otherwise. GenGraph draws the symbol as an orange box,
 * and GenSubGraph recursively adds a node per member with an edge from its parent. It follows
 * pointers whose values fall in Utils.valid_addrs, using FindReference.FindSymbolPointTo to find
 * the symbol at that address. Every node is registered in Utils.nodes_map, and a member whose
 * standard name is already registered is skipped, so shared targets and cycles are not drawn
 * twice.
 */
using IESDebugger;
using System.Collections.Generic;

namespace DebugServerConsole.DebugVisualizer
{
    class FindSymbol
    {
        /// <summary>
        /// Returns null when the debugger cannot resolve the name. The array test comes first, so
        /// an array is always shown as a grid.
        /// </summary>
        public static VisualizerData FindVisualizerData(string name)
        {
            VisualizerData visualizerData = null;
            SymbolInfo symbol;
            if (VisualizerManage.debugger.GetSymbolInfo(name, out symbol) == iConstants.S_OK)
            {
                if (DebugServer.IsArraySymbol(symbol))
                {
                    visualizerData = GenGrid(symbol);
                }
                else if (DebugServer.IsStructUnionSymbol(symbol))
                {
                    visualizerData = GenGraph(symbol);
                }else if (DebugServer.IsPointerSymbol(symbol))
                {
                    visualizerData = GenGraph(symbol);
                }
                else visualizerData = GenText(symbol);
                
            }
            return visualizerData;
        }

        private static Graph GenGraph(SymbolInfo symbol)
        {
            Graph graph = new Graph();
            List<NodeGraphData> nodes = new List<NodeGraphData>();
            List<EdgeGraphData> edges = new List<EdgeGraphData>();

            NodeGraphData node = new NodeGraphData();
            Utils.nodes_map.Add(symbol, node);
            node.id = symbol.FullName;
            // The label uses the standard name, so "a.$3.b" shows as "a[3].b", while the id keeps
            // the full name that edges refer to.
            node.label = Utils.GetStandardSymbolName(symbol.FullName);
            node.color = "orange";
            node.shape = "box";
            nodes.Add(node);
            GenSubGraph(symbol,node,nodes, edges);
            
            graph.nodes = nodes.ToArray();
            graph.edges = edges.ToArray();
            return graph;
        }


        /// <summary>
        /// Adds nodes and edges for each child of symbol below node, appending to the caller's
        /// lists. With expand_ptr false, pointers are drawn as plain leaves and never followed. The
        /// flag is passed on only into nested structs and unions; pointer targets are always
        /// expanded with it on.
        /// </summary>
        internal static void GenSubGraph(SymbolInfo symbol, NodeGraphData node, List<NodeGraphData> nodes, List<EdgeGraphData> edges,bool expand_ptr = true)
        {
            // Re-reading the full info by name supplies the children; if the lookup fails, nothing
            // is added.
            if (VisualizerManage.debugger.GetSymbolInfo(symbol.FullName, out symbol) == iConstants.S_OK)
            {
                foreach (SymbolInfo child in symbol.Children)
                {
                    // An already-drawn member gets neither a new node nor an edge from this
                    // parent.
                    if (Utils.IsSymbolExist(child) != null) continue;
                    NodeGraphData child_node = new NodeGraphData();
                    child_node.id = child.FullName;
                    //GetSymbolInfo will get real pointer type instead of uint
                    SymbolInfo child_full;
                    if (VisualizerManage.debugger.GetSymbolInfo(child.FullName, out child_full) == iConstants.S_OK)
                    {
                        if (DebugServer.IsPointerSymbol(child_full))
                        {
                            child_node.label = child_full.Name + ": " + Utils.GetType(child_full);
                            if (expand_ptr)
                            {
                                // Only values inside a known valid range are followed; anything
                                // else is drawn gray as an invalid value.
                                if (Utils.IsPointerValueValid(child_full))
                                {
                                    // When some variable's storage holds the address, a dashed
                                    // edge goes from the pointer node to that variable's node,
                                    // reusing the node if it is already drawn.
                                    SymbolInfo target = FindReference.FindSymbolPointTo(child_full);
                                    if (target != null)
                                    {
                                        NodeGraphData target_node;
                                        SymbolInfo exist_symbol = Utils.IsSymbolExist(target);
                                        if (exist_symbol != null)
                                        {
                                            target_node = Utils.nodes_map[exist_symbol];
                                        }
                                        else
                                        {
                                            // The new target node is registered before the
                                            // recursion, so a pointer cycle back to it hits the
                                            // duplicate check instead of recursing forever.
                                            target_node = new NodeGraphData();
                                            target_node.id = target.FullName;
                                            target_node.label = Utils.GetStandardSymbolName(target.FullName);
                                            Utils.nodes_map.Add(target, target_node);
                                            nodes.Add(target_node); 
                                            GenSubGraph(target, target_node, nodes, edges);
                                        }
                                        // The pointer node is added after the target's subtree, so
                                        // in nodes the target comes before the pointer that
                                        // reaches it.
                                        Utils.nodes_map.Add(child_full, child_node);
                                        nodes.Add(child_node);
                                        EdgeGraphData target_edge = new EdgeGraphData();
                                        target_edge.from = child_node.id;
                                        target_edge.to = target_node.id;
                                        target_edge.dashes = true;
                                        edges.Add(target_edge);
                                    }
                                    else
                                    {
                                        // No variable starts at the address, but an existing node
                                        // for it may. If one is found, a dashed edge goes straight
                                        // from the parent to it, and continue skips both the
                                        // pointer node and the parent edge below.
                                        NodeGraphData target_node = Utils.IsTargetNodeExist(child_full);
                                        if (target_node != null)
                                        {
                                            EdgeGraphData target_edge = new EdgeGraphData();
                                            target_edge.from = node.id;
                                            target_edge.to = target_node.id;
                                            target_edge.dashes = true;
                                            edges.Add(target_edge);
                                            continue;
                                        }
                                        Utils.nodes_map.Add(child_full, child_node);
                                        nodes.Add(child_node);
                                        // Otherwise the pointer itself is drawn, and its own
                                        // children, as the debugger reports them, are expanded
                                        // with pointer following on.
                                        GenSubGraph(child_full, child_node, nodes, edges);
                                    }
                                }
                                else
                                {
                                    child_node.label = child_full.Name + " : Invalid Value";
                                    child_node.color = "lightgray";
                                    Utils.nodes_map.Add(child_full, child_node);
                                    nodes.Add(child_node);
                                }
                                
                            }
                            else
                            {
                                Utils.nodes_map.Add(child_full, child_node);
                                nodes.Add(child_node);
                            }
                        }
                        else if (DebugServer.IsArraySymbol(child_full))
                        {
                            // Arrays are leaves here, labeled with their type; their elements are
                            // not expanded.
                            child_node.label = child_full.Name + ": " + Utils.GetType(child_full);
                            Utils.nodes_map.Add(child_full, child_node);
                            nodes.Add(child_node);
                        }
                        else if (DebugServer.IsStructUnionSymbol(child_full))
                        {
                            Utils.nodes_map.Add(child_full, child_node);
                            nodes.Add(child_node);
                            child_node.label = child_full.Name;
                            GenSubGraph(child_full, child_node, nodes, edges, expand_ptr);
                        }
                        else
                        {
                            // Scalars show as "name (type): value".
                            child_node.label = child_full.Name + " (" + Utils.GetType(child_full) + "): " + child_full.Value;
                            Utils.nodes_map.Add(child_full, child_node);
                            nodes.Add(child_node);
                        }
                    }
                    else
                    {
                        // A child the debugger cannot resolve is still shown, in gray, and is
                        // registered under the short child info.
                        child_node.label = child.Name + ": unknown";
                        child_node.color = "lightgray";
                        Utils.nodes_map.Add(child, child_node);
                        nodes.Add(child_node);
                    }
                    EdgeGraphData edge = new EdgeGraphData();
                    edge.from = node.id;
                    edge.to = child_node.id;
                    // Edges leaving a pointer node are dashed, marking a pointed-to relation
                    // rather than membership.
                    if (DebugServer.IsPointerSymbol(symbol)) edge.dashes = true;
                    edges.Add(edge);
                }
            }
        }

        private static Text GenText(SymbolInfo symbol)
        {
            Text text = new Text();
            text.text = symbol.Name + " (" + Utils.GetType(symbol) + "): " + symbol.Value;
            return text;
        }

        /// <summary>
        /// Builds one row with one column per element. A simple element shows its value, a complex
        /// one its type name, and a failed lookup shows "unknown". If the array itself cannot be
        /// looked up, rows stays null.
        /// </summary>
        private static Grid GenGrid(SymbolInfo symbol)
        {
            Grid grid = new Grid();
            if (VisualizerManage.debugger.GetSymbolInfo(symbol.FullName, out symbol) == iConstants.S_OK)
            {
                Grid.Row row = new Grid.Row();
                row.columns = new Grid.Column[symbol.Children.Length];
                int index = 0;
                foreach (SymbolInfo element in symbol.Children)
                {
                    SymbolInfo element_full;
                    Grid.Column column = new Grid.Column();
                    if (VisualizerManage.debugger.GetSymbolInfo(element.FullName, out element_full) == iConstants.S_OK)
                    {
                        if (!DebugServer.IsComplexSymbol(element_full))
                        {
                            column.content = element_full.Value;
                        }
                        else column.content = Utils.GetType(element_full);
                    }
                    else column.content = "unknown";
                    // index runs over the same Children array that sized columns, so every slot
                    // gets filled.
                    row.columns[index++] = column;
                }
                grid.rows = new Grid.Row[1];
                grid.rows[0] = row;
            }
            return grid;
        }
    }
}

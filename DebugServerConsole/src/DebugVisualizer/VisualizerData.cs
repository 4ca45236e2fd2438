/*
 * Data objects returned to the visualizer: a Graph of nodes and edges, a Grid of rows and columns,
 * or a Text block. Each subclass constructor sets exactly one flag in kind, so a reader can tell
 * the payload's shape from kind alone.
 */
namespace DebugServerConsole.DebugVisualizer
{
    public class VisualKind
    {
        public bool graph = false;
        public bool grid = false;
        public bool text = false;
    }
    public class VisualizerData
    {
        public VisualKind kind;
    }

    public class Graph : VisualizerData
    {
        public NodeGraphData[] nodes;
        public EdgeGraphData[] edges;

        public Graph()
        {
            kind = new VisualKind();
            kind.graph = true;
        }
    }

    /// <summary>
    /// New nodes start as light blue ellipses. The builders override color and shape for the root
    /// and turn invalid or unknown members gray.
    /// </summary>
    public class NodeGraphData
    {
        public string id;
        public string label;
        public string color;
        public string shape;

        public NodeGraphData()
        {
            shape = "ellipse";
            color = "lightblue";
        }
    }

    public class EdgeGraphData
    {
        /// <summary>
        /// from and to hold node ids, which the builders set to symbol full names.
        /// </summary>
        public string from;
        public string to;
        public string label;
        public string id;
        public string color;
        /// <summary>
        /// Set true for pointer relations; membership edges stay solid.
        /// </summary>
        public bool dashes;
        public EdgeGraphData()
        {
            dashes = false;
        }
    }

    public class Grid : VisualizerData
    {
        public ColumnLabel[] columnLabels;
        public Row[] rows;
        public Marker[] markers;
        public Grid()
        {
            kind = new VisualKind();
            kind.grid = true;
        }

        public class ColumnLabel
        {
            public string label;
        }

        public class Column
        {
            public string content;
            public string tag;
            public string color;
        }

        public class Row
        {
            public string label;
            public Column[] columns;
        }

        public class Marker
        {
            public string id;
            public int row;
            public int column;
            public int rows;
            public int columns;
            public string label;
            public string color;
        }
    }

    public class Text : VisualizerData
    {
        public string text;
        public string mimeType;
        public string fileName;
        /// <summary>
        /// fileName and mimeType start as empty strings rather than null.
        /// </summary>
        public Text()
        {
            kind = new VisualKind();
            kind.text = true;
            fileName = "";
            mimeType = "";
        }
    }
}

// Stand-in for the graph layout and viewer library (Microsoft.Msagl.Drawing,
// Microsoft.Msagl.GraphViewerGdi): a real graph of named nodes and edges, and a Windows Forms
// control that draws them plainly, in layers from the nodes that no edge enters.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Msagl.Drawing
{
    /// <summary>
    /// A class holding one of four fixed System.Drawing colors, with no public constructor; in
    /// MSAGL, Color is a struct built from byte A, R, G and B values, with many more named colors.
    /// </summary>
    public sealed class Color
    {
        public static readonly Color Black = new Color(System.Drawing.Color.Black);
        public static readonly Color Magenta = new Color(System.Drawing.Color.Magenta);
        public static readonly Color Red = new Color(System.Drawing.Color.Red);
        public static readonly Color White = new Color(System.Drawing.Color.White);

        internal Color(System.Drawing.Color value) { Value = value; }
        internal System.Drawing.Color Value { get; }
    }

    public sealed class NodeAttr
    {
        public Color Color { get; set; } = Color.Black;
        public Color FillColor { get; set; } = Color.White;
    }

    public sealed class Node
    {
        internal Node(string id) { Id = id; LabelText = id; }
        public string Id { get; }
        public string LabelText { get; set; }
        public NodeAttr Attr { get; } = new NodeAttr();
        public override string ToString() { return Id; }
    }

    public sealed class Edge
    {
        internal Edge(Node source, Node target) { SourceNode = source; TargetNode = target; }
        public Node SourceNode { get; }
        public Node TargetNode { get; }
    }

    public sealed class Graph
    {
        private readonly List<Node> nodes = new List<Node>();
        private readonly List<Edge> edges = new List<Edge>();

        public Graph() { }
        /// <summary>The viewer shows no title, so the id is not kept.</summary>
        public Graph(string id) { }

        public IEnumerable<Node> Nodes { get { return nodes; } }
        public IEnumerable<Edge> Edges { get { return edges; } }
        public int NodeCount { get { return nodes.Count; } }

        public Node FindNode(string id) { return nodes.FirstOrDefault(n => n.Id == id); }

        public Node AddNode(string id)
        {
            Node node = FindNode(id);
            if (node == null)
                nodes.Add(node = new Node(id));
            return node;
        }

        public Edge AddEdge(string source, string target)
        {
            var edge = new Edge(AddNode(source), AddNode(target));
            edges.Add(edge);
            return edge;
        }
    }
}

namespace Microsoft.Msagl.GraphViewerGdi
{
    using Microsoft.Msagl.Drawing;

    /// <summary>Draws a graph's nodes as labelled boxes, layer by layer, with lines for its edges.</summary>
    public class GViewer : Control
    {
        private Graph graph;

        public GViewer()
        {
            DoubleBuffered = true;
            BackColor = System.Drawing.Color.White;
            Size = new Size(600, 400);
        }

        public Graph Graph
        {
            get { return graph; }
            set { graph = value; Invalidate(); }
        }

        /// <summary>Each node's layer: one more than the deepest of the nodes with an edge into it, cycles aside.</summary>
        internal static Dictionary<Node, int> Layers(Graph graph)
        {
            var layers = new Dictionary<Node, int>();
            var queue = new Queue<Node>(graph.Nodes.Where(n => !graph.Edges.Any(e => e.TargetNode == n)));
            if (queue.Count == 0 && graph.NodeCount > 0)
                queue.Enqueue(graph.Nodes.First());
            foreach (Node n in queue)
                layers[n] = 0;
            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();
                foreach (Edge edge in graph.Edges.Where(e => e.SourceNode == node && !layers.ContainsKey(e.TargetNode)))
                {
                    layers[edge.TargetNode] = layers[node] + 1;
                    queue.Enqueue(edge.TargetNode);
                }
            }
            int last = layers.Count == 0 ? 0 : layers.Values.Max() + 1;
            foreach (Node node in graph.Nodes.Where(n => !layers.ContainsKey(n)))
                layers[node] = last;
            return layers;
        }

        /// <summary>
        /// The layers are recomputed on every paint and drawn as evenly spaced rows of boxes joined
        /// by straight arrows; the MSAGL viewer instead lays the graph out with its own layout
        /// engine, routes curved edges and adds a toolbar with zoom and pan, none of which happens
        /// here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (graph == null || graph.NodeCount == 0)
                return;
            var layers = Layers(graph);
            var boxes = new Dictionary<Node, Rectangle>();
            int rowHeight = Math.Max(22, Math.Min(50, (Height - 20) / (layers.Values.Max() + 1)));
            foreach (var row in layers.GroupBy(l => l.Value).OrderBy(g => g.Key))
            {
                int column = 0, count = row.Count();
                foreach (var entry in row)
                {
                    Size text = TextRenderer.MeasureText(entry.Key.LabelText, Font);
                    int center = (column++ * 2 + 1) * Width / (2 * count);
                    boxes[entry.Key] = new Rectangle(center - text.Width / 2 - 4, 10 + row.Key * rowHeight, text.Width + 8, text.Height + 6);
                }
            }
            foreach (Edge edge in graph.Edges)
            {
                Rectangle from = boxes[edge.SourceNode], to = boxes[edge.TargetNode];
                using (var pen = new Pen(System.Drawing.Color.Black) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
                    e.Graphics.DrawLine(pen, from.X + from.Width / 2, from.Bottom, to.X + to.Width / 2, to.Top);
            }
            foreach (var box in boxes)
            {
                using (var fill = new SolidBrush(box.Key.Attr.FillColor.Value))
                    e.Graphics.FillRectangle(fill, box.Value);
                using (var pen = new Pen(box.Key.Attr.Color.Value, 2))
                    e.Graphics.DrawRectangle(pen, box.Value);
                TextRenderer.DrawText(e.Graphics, box.Key.LabelText, Font, new Point(box.Value.X + 4, box.Value.Y + 3), System.Drawing.Color.Black);
            }
        }
    }
}

using Microsoft.Msagl.Drawing;
using Microsoft.Msagl.GraphViewerGdi;
using System.Windows.Forms;


namespace MethodSeqGenerator
{
    class GraphViewer
    {
        /// <summary>
        /// Demonstration only: shows a fixed three-node chain with A highlighted.
        /// </summary>
        public static void Main()
        {
            Form form = new Form();
            GViewer viewer = new GViewer();
            //create a graph object 
            Graph graph = new Graph("graph");
            //create the graph content 
            graph.AddEdge("A", "B");
            graph.AddEdge("B", "C");
            // FindNode succeeds because AddEdge created node A.
            graph.FindNode("A").Attr.Color = Color.Magenta;
            //bind the graph to the viewer 
            viewer.Graph = graph;
            //associate the viewer with the form 
            form.SuspendLayout();
            // Fill makes the viewer resize with the form.
            viewer.Dock = System.Windows.Forms.DockStyle.Fill;
            form.Controls.Add(viewer);
            form.ResumeLayout();
            //show the form 
            form.ShowDialog();
        }
    }
}

/*
 * Declares an empty Viewer class that imports graph drawing libraries.
 */
using Microsoft.Msagl.Drawing;
using Microsoft.Msagl.GraphViewerGdi;
using QuickGraph;
using QuickGraph.Algorithms;


namespace RegressionTestingFramework.ui
{
    class Viewer
    {
        public Viewer() { }
    }
}

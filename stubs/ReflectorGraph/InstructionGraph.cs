// Working replacement for the decompiler add-ins' instruction graphs (Reflector.Graph.Graphs): a
// method's IL control-flow graph, a vertex per instruction, with the vertices at changed offsets
// marked and a drawing of the graph.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using QuickGraph;
using QuickGraph.Collections;
using QuickGraph.Concepts;
using Reflector.CodeModel;

namespace Reflector.Graph.Graphs
{
    /// <summary>The flow control of an IL opcode, by the opcode's value as IInstruction.Code gives it.</summary>
    public class FlowToCodeConverter
    {
        static readonly Dictionary<int, OpCode> opCodes = typeof(OpCodes).GetFields()
            .Select(f => (OpCode)f.GetValue(null)).GroupBy(o => (int)(ushort)o.Value).ToDictionary(g => g.Key, g => g.First());

        public FlowControl Convert(int code) { return opCodes[code].FlowControl; }
    }

    public class InstructionVertex : Vertex
    {
        public InstructionVertex(int id, IInstruction instruction, IMethodDeclaration method, InstructionGraphPopulator populator) : base(id)
        {
            Instruction = instruction;
            ContainingMethod = method;
            ContainingType = method.DeclaringType as ITypeDeclaration;
            Populator = populator;
        }

        public IInstruction Instruction { get; }
        public IMethodDeclaration ContainingMethod { get; }
        public ITypeDeclaration ContainingType { get; }
        public InstructionGraphPopulator Populator { get; set; }
        public bool IsChanged { get; set; }

        public override string ToString() { return ContainingMethod.Name + ":" + Instruction.Offset.ToString("x4") + " " + Instruction; }
    }

    public class InstructionGraph : BidirectionalGraph
    {
        public InstructionGraph(IMethodDeclaration method, InstructionGraphPopulator populator)
        {
            Method = method;
            Populator = populator;
        }

        public IMethodDeclaration Method { get; }
        public InstructionGraphPopulator Populator { get; }
        public InstructionVertex Root { get; internal set; }
        public HashSet<InstructionVertex> ChangedVertices { get; } = new HashSet<InstructionVertex>();
        public HashSet<InstructionVertex> Branches { get; } = new HashSet<InstructionVertex>();
        public Microsoft.Msagl.Drawing.Graph GraphDrawing { get; internal set; }
    }

    /// <summary>Builds the IL control-flow graph of a method.</summary>
    public class InstructionGraphPopulator
    {
        private readonly List<int> changedOffsets;
        private readonly Dictionary<int, InstructionVertex> byOffset = new Dictionary<int, InstructionVertex>();
        private readonly FlowToCodeConverter converter = new FlowToCodeConverter();
        private Microsoft.Msagl.Drawing.Graph drawing;

        public InstructionGraphPopulator() : this(null, null, new List<int>()) { }

        public InstructionGraphPopulator(Microsoft.Msagl.Drawing.Graph drawing, string methodName, List<int> changedOffsets)
        {
            this.drawing = drawing;
            this.changedOffsets = changedOffsets ?? new List<int>();
        }

        public InstructionGraph Graph { get; private set; }

        public FlowControl flow(int code) { return converter.Convert(code); }

        public InstructionVertex vertexFromOffset(int offset)
        {
            InstructionVertex vertex;
            byOffset.TryGetValue(offset, out vertex);
            return vertex;
        }

        /// <summary>
        /// A vertex per instruction; an edge to the next instruction unless control cannot fall
        /// through, and to each branch target. The vertices at the changed offsets are marked.
        /// </summary>
        public InstructionGraph BuildGraphFromMethod(IMethodDeclaration method)
        {
            Graph = new InstructionGraph(method, this);
            byOffset.Clear();
            var instructions = ((IMethodBody)method.Body).Instructions;
            foreach (IInstruction instruction in instructions)
            {
                var vertex = new InstructionVertex(instruction.Offset, instruction, method, this);
                byOffset[instruction.Offset] = vertex;
                Graph.AddVertex(vertex);
                if (changedOffsets.Contains(instruction.Offset))
                {
                    vertex.IsChanged = true;
                    Graph.ChangedVertices.Add(vertex);
                }
                if (flow(instruction.Code) == FlowControl.Cond_Branch)
                    Graph.Branches.Add(vertex);
            }
            Graph.Root = instructions.Count == 0 ? null : byOffset[instructions[0].Offset];
            for (int i = 0; i < instructions.Count; i++)
            {
                IInstruction instruction = instructions[i];
                InstructionVertex vertex = byOffset[instruction.Offset];
                FlowControl control = flow(instruction.Code);
                bool fallsThrough = control != FlowControl.Branch && control != FlowControl.Return && control != FlowControl.Throw;
                if (fallsThrough && i + 1 < instructions.Count)
                    Graph.AddEdge(vertex, byOffset[instructions[i + 1].Offset]);
                var targets = instruction.Value as int[] ?? (control == FlowControl.Branch || control == FlowControl.Cond_Branch ? new[] { (int)instruction.Value } : new int[0]);
                foreach (int target in targets)
                    if (byOffset.ContainsKey(target) && !Graph.ContainsEdge(vertex, byOffset[target]))
                        Graph.AddEdge(vertex, byOffset[target]);
            }
            if (drawing != null)
            {
                foreach (InstructionVertex vertex in Graph.Vertices)
                {
                    var node = drawing.AddNode(vertex.ToString());
                    if (vertex.IsChanged)
                        node.Attr.FillColor = Microsoft.Msagl.Drawing.Color.Red;
                }
                foreach (IEdge edge in Graph.Edges)
                    drawing.AddEdge(edge.Source.ToString(), edge.Target.ToString());
            }
            Graph.GraphDrawing = drawing;
            return Graph;
        }

        /// <summary>
        /// The root-to-leaf edge paths of a depth-first tree of the graph: one path per leaf, so
        /// there are no more paths than vertices.
        /// </summary>
        public EdgeCollectionCollection GetAllEdgePaths()
        {
            var paths = new EdgeCollectionCollection();
            if (Graph == null || Graph.Root == null)
                return paths;
            var visited = new HashSet<IVertex> { Graph.Root };
            Walk(Graph.Root, new List<IEdge>(), visited, paths);
            return paths;
        }

        void Walk(IVertex vertex, List<IEdge> path, HashSet<IVertex> visited, EdgeCollectionCollection paths)
        {
            bool leaf = true;
            foreach (IEdge edge in Graph.OutEdges(vertex))
            {
                if (!visited.Add(edge.Target))
                    continue;
                leaf = false;
                path.Add(edge);
                Walk(edge.Target, path, visited, paths);
                path.RemoveAt(path.Count - 1);
            }
            if (leaf && path.Count > 0)
                paths.Add(new EdgeCollection(path));
        }
    }
}

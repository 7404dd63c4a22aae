// Working replacement for the old non-generic graph library that the graph add-ins use
// (QuickGraph, QuickGraph.Concepts, QuickGraph.Concepts.Collections, QuickGraph.Collections): vertices,
// edges and a bidirectional graph that keeps the in- and out-edges of each vertex in the order added.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuickGraph.Collections;
using QuickGraph.Concepts;
using QuickGraph.Concepts.Collections;

namespace QuickGraph.Concepts
{
    public interface IVertex { int ID { get; } }

    public interface IEdge
    {
        int ID { get; }
        IVertex Source { get; }
        IVertex Target { get; }
    }
}

namespace QuickGraph.Concepts.Collections
{
    public interface IEdgeCollection : IEnumerable
    {
        int Count { get; }
        IEdge this[int index] { get; }
        bool Contains(IEdge edge);
    }
}

namespace QuickGraph.Collections
{
    public class EdgeCollection : IEdgeCollection
    {
        private readonly List<IEdge> edges = new List<IEdge>();

        public EdgeCollection() { }
        public EdgeCollection(IEnumerable<IEdge> edges) { this.edges.AddRange(edges); }

        public int Count { get { return edges.Count; } }
        public IEdge this[int index] { get { return edges[index]; } }
        public bool Contains(IEdge edge) { return edges.Contains(edge); }
        public void Add(IEdge edge) { edges.Add(edge); }
        public void Remove(IEdge edge) { edges.Remove(edge); }
        public IEnumerator GetEnumerator() { return edges.ToList().GetEnumerator(); }
    }

    /// <summary>A list of edge collections, such as the edge paths of a graph.</summary>
    public class EdgeCollectionCollection : CollectionBase
    {
        public EdgeCollection this[int index] { get { return (EdgeCollection)List[index]; } }
        public int Add(EdgeCollection edges) { return List.Add(edges); }
        public bool Contains(EdgeCollection edges) { return List.Contains(edges); }
    }
}

namespace QuickGraph
{
    public class Vertex : IVertex
    {
        public Vertex(int id) { ID = id; }
        public int ID { get; }
        public override string ToString() { return ID.ToString(); }
    }

    public class Edge : IEdge
    {
        public Edge(int id, IVertex source, IVertex target) { ID = id; Source = source; Target = target; }
        public int ID { get; }
        public IVertex Source { get; }
        public IVertex Target { get; }
        public override string ToString() { return Source + "->" + Target; }
    }

    /// <summary>A directed graph that knows both the in- and the out-edges of every vertex.</summary>
    public class BidirectionalGraph
    {
        private readonly List<IVertex> vertices = new List<IVertex>();
        private readonly List<IEdge> edges = new List<IEdge>();
        private readonly Dictionary<IVertex, EdgeCollection> outEdges = new Dictionary<IVertex, EdgeCollection>();
        private readonly Dictionary<IVertex, EdgeCollection> inEdges = new Dictionary<IVertex, EdgeCollection>();
        private int nextId;

        protected int NextId() { return nextId++; }

        public IEnumerable Vertices { get { return vertices.ToList(); } }
        public IEdgeCollection Edges { get { return new EdgeCollection(edges); } }
        public int VerticesCount { get { return vertices.Count; } }
        public int EdgesCount { get { return edges.Count; } }

        public virtual IVertex AddVertex(IVertex vertex)
        {
            if (!outEdges.ContainsKey(vertex))
            {
                vertices.Add(vertex);
                outEdges[vertex] = new EdgeCollection();
                inEdges[vertex] = new EdgeCollection();
            }
            return vertex;
        }

        public virtual IEdge AddEdge(IEdge edge)
        {
            AddVertex(edge.Source);
            AddVertex(edge.Target);
            edges.Add(edge);
            outEdges[edge.Source].Add(edge);
            inEdges[edge.Target].Add(edge);
            return edge;
        }

        public virtual IEdge AddEdge(IVertex source, IVertex target) { return AddEdge(new Edge(NextId(), source, target)); }

        public void RemoveEdge(IEdge edge)
        {
            if (edges.Remove(edge))
            {
                outEdges[edge.Source].Remove(edge);
                inEdges[edge.Target].Remove(edge);
            }
        }

        public void RemoveVertex(IVertex vertex)
        {
            if (!outEdges.ContainsKey(vertex))
                return;
            foreach (IEdge edge in outEdges[vertex].Cast<IEdge>().Concat(inEdges[vertex].Cast<IEdge>()).ToList())
                RemoveEdge(edge);
            vertices.Remove(vertex);
            outEdges.Remove(vertex);
            inEdges.Remove(vertex);
        }

        public bool ContainsVertex(IVertex vertex) { return vertex != null && outEdges.ContainsKey(vertex); }
        public bool ContainsEdge(IEdge edge) { return edges.Contains(edge); }
        public bool ContainsEdge(IVertex source, IVertex target) { return ContainsVertex(source) && outEdges[source].Cast<IEdge>().Any(e => e.Target == target); }
        public IEdgeCollection OutEdges(IVertex vertex) { return outEdges[vertex]; }
        public IEdgeCollection InEdges(IVertex vertex) { return inEdges[vertex]; }
        public int OutDegree(IVertex vertex) { return outEdges[vertex].Count; }
        public int InDegree(IVertex vertex) { return inEdges[vertex].Count; }
        public IEnumerable AdjacentVertices(IVertex vertex) { return outEdges[vertex].Cast<IEdge>().Select(e => e.Target).Distinct().ToList(); }
    }
}

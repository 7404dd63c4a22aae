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
    public interface IVertex { }

    public interface IEdge
    {
        IVertex Source { get; }
        IVertex Target { get; }
    }
}

namespace QuickGraph.Concepts.Collections
{
    public interface IEdgeEnumerator : IEnumerator { new IEdge Current { get; } }
    public interface IVertexEnumerator : IEnumerator { new IVertex Current { get; } }
    public interface IVertexEnumerable : IEnumerable { new IVertexEnumerator GetEnumerator(); }

    public interface IEdgeCollection : IEnumerable
    {
        int Count { get; }
        IEdge this[int index] { get; }
        new IEdgeEnumerator GetEnumerator();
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
        public void Add(IEdge edge) { edges.Add(edge); }
        public void Remove(IEdge edge) { edges.Remove(edge); }

        /// <summary>Walks a copy, so the collection may change meanwhile.</summary>
        public Enumerator GetEnumerator() { return new Enumerator(edges.ToList()); }
        IEdgeEnumerator IEdgeCollection.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public sealed class Enumerator : IEdgeEnumerator
        {
            private readonly List<IEdge> edges;
            private int index = -1;
            internal Enumerator(List<IEdge> edges) { this.edges = edges; }
            public IEdge Current { get { return edges[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < edges.Count; }
            public void Reset() { index = -1; }
        }
    }

    /// <summary>A list of edge collections, such as the edge paths of a graph.</summary>
    public class EdgeCollectionCollection : CollectionBase
    {
        public int Add(EdgeCollection edges) { return List.Add(edges); }
        public new Enumerator GetEnumerator() { return new Enumerator(List.Cast<EdgeCollection>().ToList()); }

        public sealed class Enumerator : IEnumerator
        {
            private readonly List<EdgeCollection> paths;
            private int index = -1;
            internal Enumerator(List<EdgeCollection> paths) { this.paths = paths; }
            public EdgeCollection Current { get { return paths[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < paths.Count; }
            public void Reset() { index = -1; }
        }
    }

    /// <summary>Vertices, walked from a copy.</summary>
    public class VertexCollection : IVertexEnumerable
    {
        private readonly List<IVertex> vertices;
        public VertexCollection(IEnumerable<IVertex> vertices) { this.vertices = vertices.ToList(); }
        public IVertexEnumerator GetEnumerator() { return new Enumerator(vertices); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        sealed class Enumerator : IVertexEnumerator
        {
            private readonly List<IVertex> vertices;
            private int index = -1;
            internal Enumerator(List<IVertex> vertices) { this.vertices = vertices; }
            public IVertex Current { get { return vertices[index]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++index < vertices.Count; }
            public void Reset() { index = -1; }
        }
    }

    public class EdgeDoubleDictionary : Dictionary<IEdge, double> { }

    /// <summary>A distance per vertex; a vertex without one is infinitely far.</summary>
    public class VertexDoubleDictionary : Dictionary<IVertex, double>
    {
        public new double this[IVertex vertex]
        {
            get { double value; return TryGetValue(vertex, out value) ? value : double.PositiveInfinity; }
            set { base[vertex] = value; }
        }
    }
}

namespace QuickGraph.Algorithms.ShortestPath
{
    /// <summary>Shortest distances from one vertex, over edges of non-negative weight.</summary>
    public class DijkstraShortestPathAlgorithm
    {
        private readonly BidirectionalGraph graph;
        private readonly EdgeDoubleDictionary weights;

        public DijkstraShortestPathAlgorithm(BidirectionalGraph graph, EdgeDoubleDictionary weights)
        {
            this.graph = graph;
            this.weights = weights;
        }

        public VertexDoubleDictionary Distances { get; private set; } = new VertexDoubleDictionary();

        /// <summary>
        /// This stub raises none of the vertex and edge events that QuickGraph's Dijkstra algorithm
        /// fires while it runs, and it picks the nearest open vertex by scanning every distance
        /// found so far. Only vertices reachable from the source get an entry in Distances. Any
        /// other vertex reads as positive infinity through the indexer.
        /// </summary>
        public void Compute(IVertex source)
        {
            var distances = new VertexDoubleDictionary();
            var done = new HashSet<IVertex>();
            distances[source] = 0;
            while (true)
            {
                IVertex nearest = null;
                foreach (var entry in distances)
                    if (!done.Contains(entry.Key) && (nearest == null || entry.Value < distances[nearest]))
                        nearest = entry.Key;
                if (nearest == null)
                    break;
                done.Add(nearest);
                foreach (IEdge edge in graph.OutEdges(nearest))
                {
                    double candidate = distances[nearest] + weights[edge];
                    if (candidate < distances[edge.Target])
                        distances[edge.Target] = candidate;
                }
            }
            Distances = distances;
        }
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
        public Edge(IVertex source, IVertex target) { Source = source; Target = target; }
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

        public IVertexEnumerable Vertices { get { return new VertexCollection(vertices); } }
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

        /// <summary>
        /// QuickGraph's graphs reject an edge whose source or target is not already a vertex, and
        /// can be built to refuse parallel edges. This stub does neither: it adds any missing end
        /// vertex, and it always appends the edge, even when one with the same source and target
        /// already exists.
        /// </summary>
        public virtual IEdge AddEdge(IEdge edge)
        {
            AddVertex(edge.Source);
            AddVertex(edge.Target);
            edges.Add(edge);
            outEdges[edge.Source].Add(edge);
            inEdges[edge.Target].Add(edge);
            return edge;
        }

        public Edge AddEdge(IVertex source, IVertex target) { return (Edge)AddEdge(new Edge(source, target)); }

        public void RemoveEdge(IEdge edge)
        {
            if (edges.Remove(edge))
            {
                outEdges[edge.Source].Remove(edge);
                inEdges[edge.Target].Remove(edge);
            }
        }

        /// <summary>Removes the first edge from source to target.</summary>
        public void RemoveEdge(IVertex source, IVertex target)
        {
            IEdge edge = outEdges[source].Cast<IEdge>().FirstOrDefault(e => e.Target == target);
            if (edge != null)
                RemoveEdge(edge);
        }

        public bool ContainsVertex(IVertex vertex) { return vertex != null && outEdges.ContainsKey(vertex); }
        public bool ContainsEdge(IVertex source, IVertex target) { return ContainsVertex(source) && outEdges[source].Cast<IEdge>().Any(e => e.Target == target); }
        public IEdgeCollection OutEdges(IVertex vertex) { return outEdges[vertex]; }
        public IEdgeCollection InEdges(IVertex vertex) { return inEdges[vertex]; }
        public int OutDegree(IVertex vertex) { return outEdges[vertex].Count; }
        public IVertexEnumerable AdjacentVertices(IVertex vertex) { return new VertexCollection(outEdges[vertex].Cast<IEdge>().Select(e => e.Target).Distinct()); }
    }
}

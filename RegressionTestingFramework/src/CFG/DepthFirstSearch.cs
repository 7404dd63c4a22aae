using System;
using System.Collections.Generic;
using System.Linq;
using Reflector.Graph.Graphs;
using QuickGraph;
using QuickGraph.Algorithms;

namespace RegressionTestingFramework.CFG
{
    /// <summary>
    /// Keeps state across searches in one instruction graph, so a single instance should serve only
    /// one search at a time.
    /// </summary>
    class DepthFirstSearch
    {

        // graph is given to you and it will remain unchanged
        private InstructionGraph graph;

        // visited set that you need to update
        private HashSet<InstructionVertex> visited;

        public HashSet<InstructionVertex> Visited
        {
            get { return visited; }
            set { visited = value; }
        }
        // method to reset visited set, pathExists and firstInvocation
        public void resetDFS()
        {
            // Call this between searches, because visited and the flags otherwise carry over. The
            // reachability sets are kept, so what was learned is reused by the next search.
            visited = new HashSet<InstructionVertex>();
            pathExists = false;
            firstInvocation = true;
        }

        public HashSet<InstructionVertex> atLeastOneSideReachable = new HashSet<InstructionVertex>();
        public HashSet<InstructionVertex> bothSidesUnreachableTemp = new HashSet<InstructionVertex>();
        public HashSet<InstructionVertex> bothSidesUnreachable = new HashSet<InstructionVertex>();
        public bool pathExists = false;
        public bool firstInvocation = true;

        /// <summary>
        /// Initializes DFS with the graph to search
        /// </summary>
        /// <param name="g">Instruction graph</param>
        public DepthFirstSearch(InstructionGraph g)
        {
            graph = g;
            visited = new HashSet<InstructionVertex>();
        }

        /// <summary>
        /// Finds a path in the graph from vertex u to vertex v. Implements the
        /// DFS algorithm. The run time is $O(n+m)$, where $n$ is the number of
        /// vertices in the graph and $m$ is the number of edges.
        /// </summary>
        /// <param name="u">Vertex u</param>
        /// <param name="v">Vertex v</param>
        public List<InstructionVertex> findPath(InstructionVertex u, InstructionVertex v, List<InstructionVertex> currentPath)
        {
            // Either endpoint missing from the graph is an error, not an empty result.
            if (!(graph.ContainsVertex(u) && graph.ContainsVertex(v)))
                throw new Exception("Graph does not contain vertex");

            // Mark vertex u as visited
            visited.Add(u);
            currentPath.Add(u);

            // On the first call the start vertex is never taken as already reachable, so a search
            // always leaves its own start instead of ending on a cached result.
            if (u.Equals(v) || (atLeastOneSideReachable.Contains(u) && !firstInvocation))
            {
                pathExists = true;
                // Only branching vertices on the found path are recorded as leading somewhere, and
                // later searches can end when they meet one of them.
                foreach (InstructionVertex vertex in currentPath)
                {
                    // if the vertex has exactly one neighbor, it must be returned correctly.
                    // hence, we don't want to include it in the list of reachable vertices
                    if (graph.OutDegree(vertex) > 1)
                    {
                        atLeastOneSideReachable.Add(vertex);
                    }
                }
                return currentPath;
            }

            // A vertex known to reach nothing on either branch ends the search at once, with an
            // empty list and no path.
            if (bothSidesUnreachable.Contains(u))
            {
                pathExists = false;
                return new List<InstructionVertex>();
            }

            foreach (Edge edge in graph.OutEdges(u))
            {
                InstructionVertex w = (InstructionVertex)edge.Target;

                bool isVisited = visited.Contains(w);
                if (!isVisited)
                {
                    // Cleared before descending so that deeper calls may stop early at any vertex
                    // already known to reach somewhere.
                    firstInvocation = false;
                    List<InstructionVertex> path = findPath(w, v, currentPath);

                    // pathExists is shared with the deeper call, which sets it. The first success
                    // is passed straight up without trying the other edges.
                    if (pathExists)
                        return path;
                }
            }

            // Backtrack so currentPath holds only the chain from the start to the vertex now being
            // explored. With no path the caller gets this trimmed list, so it must check
            // pathExists rather than the list.
            currentPath.Remove(u);

            return currentPath;
        }

        public Stack<InstructionVertex> findPathNonRecursive(InstructionVertex u, InstructionVertex v, Stack<InstructionVertex> currentPath)
        {
            Stack<InstructionVertex> myStack = new Stack<InstructionVertex>();
            myStack.Push((InstructionVertex)u);

            while (myStack.Count != 0)
            {
                u = myStack.Pop();
                // A null marks that every successor of the vertex on top of the path is done.
                if (u == null) { currentPath.Pop(); continue; }

                currentPath.Push(u);
                if (!(graph.ContainsVertex(u) && graph.ContainsVertex(v)))
                    throw new Exception("Graph does not contain vertex");

                // Mark vertex u as visited
                visited.Add(u);

                if (u.Equals(v) || (atLeastOneSideReachable.Contains(u) && !firstInvocation))
                {
                    pathExists = true;
                    foreach (InstructionVertex vertex in currentPath)
                    {
                        // if the vertex has exactly one neighbor, it must be returned correctly.
                        // hence, we don't want to include it in the list of reachable vertices
                        if (graph.OutDegree(vertex) > 1)
                        {
                            atLeastOneSideReachable.Add(vertex);
                        }
                    }
                    return currentPath;
                }

                if (bothSidesUnreachable.Contains(u))
                {
                    currentPath.Pop();
                    continue;
                }

                myStack.Push(null);
                foreach (Edge edge in graph.OutEdges(u))
                {
                    InstructionVertex w = (InstructionVertex)edge.Target;

                    bool isVisited = visited.Contains(w);
                    if (!isVisited)
                    {
                        firstInvocation = false;

                        // Neighbours are popped in the reverse of OutEdges order, so this explores
                        // edges in the opposite order to findPath.
                        myStack.Push(w);
                    }
                }
            }

            return currentPath;
        }
    }
}

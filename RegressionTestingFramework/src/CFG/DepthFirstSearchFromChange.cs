/*
 * Searches an InstructionGraph depth first for a path from one instruction vertex to another, in a
 * recursive form and in a stack-based form. Both forms share the visited set, the pathExists flag
 * and the Reachable and Unreachable sets. Vertices on a found path join Reachable, and later
 * searches stop early when they meet Reachable vertices, while a vertex in Unreachable is not
 * expanded. resetDFS clears visited and the flags but keeps Reachable and Unreachable.
 */
using System;

using System.Collections.Generic;



using QuickGraph;

using Reflector.Graph.Graphs;



namespace RegressionTestingFramework.CFG

{
    class DepthFirstSearchFromChange

    {

        InstructionGraph graph;

        HashSet<InstructionVertex> visited;

        public HashSet<InstructionVertex> Visited

        {

            get { return visited; }

            set { visited = value; }

        }

        /// <summary>
        /// Call before each new search. Without it, a pathExists left true by the last search makes
        /// the next search return after its first descent, and the old visited set hides vertices.
        /// </summary>
        public void resetDFS()

        {

            this.visited = new HashSet<InstructionVertex>();

            pathExists = false;

            firstInvocation = true;

        }



        public HashSet<InstructionVertex> Reachable = new HashSet<InstructionVertex>();

        public HashSet<InstructionVertex> UnreachableTemp = new HashSet<InstructionVertex>();

        public HashSet<InstructionVertex> Unreachable = new HashSet<InstructionVertex>();

        public bool pathExists = false;

        public bool firstInvocation = true;

        public DepthFirstSearchFromChange(InstructionGraph g)

        {

            this.graph = g;

            visited = new HashSet<InstructionVertex>();

        }



        /// <summary>
        /// Grows currentPath as it descends and takes off each vertex whose successors all fail. On
        /// success the list runs from the start vertex to where the match was seen and pathExists
        /// is true. A vertex in Unreachable returns a new empty list and sets pathExists false.
        /// </summary>
        public List<InstructionVertex> findPath(InstructionVertex u, InstructionVertex v, List<InstructionVertex> currentPath)

        {
            // u is current vertex, v is destination vertex

            if (!graph.ContainsVertex(u) || !graph.ContainsVertex(v))

                throw new Exception("Graph does not contain vertex");



            visited.Add(u);

            currentPath.Add(u);

            // The match also fires when v is already in Reachable, whatever u is. Then every path
            // vertex with at least one outgoing edge joins Reachable, so a final vertex with no
            // successors is left out.
            if (u.Equals(v) || Reachable.Contains(v))

            {

                pathExists = true;



                foreach (InstructionVertex vertex in currentPath)

                {

                    if (graph.OutDegree(vertex) >= 1)

                    {

                        Reachable.Add(vertex);

                    }

                }



                return currentPath;

            }





            // Checked after the match test, so a vertex in Unreachable still counts when it is the
            // target itself.
            if (Unreachable.Contains(u))

            {

                pathExists = false;

                return new List<InstructionVertex>();

            }



            foreach (Edge edge in graph.OutEdges(u))

            {

                InstructionVertex targ = (InstructionVertex)edge.Target;



                if (!visited.Contains(targ))

                {

                    //DFS subroutine



                    firstInvocation = false;

                    List<InstructionVertex> tempPath = findPath(targ, v, currentPath);

                    if (pathExists)

                    {

                        return tempPath;

                    }

                }

            }

            // Reached only when no successor led to v; removing u leaves the caller's list as a
            // valid prefix of the search path.
            currentPath.Remove(u);

            return currentPath;



        }



        /// <summary>
        /// Uses toVisit as the work stack, and successors are pushed in edge order, so the last
        /// out-edge is explored first. If the stack empties, every vertex pushed on currentPath has
        /// been popped again and the stack comes back as it was passed in.
        /// </summary>
        public Stack<InstructionVertex> findPathNonRecursive(InstructionVertex u, InstructionVertex v, Stack<InstructionVertex> currentPath)

        {

            // must stack all outging edges until destination is reached.

            Stack<InstructionVertex> toVisit = new Stack<InstructionVertex>();

            toVisit.Push(u);

            

            while (toVisit.Count != 0)

            {

                u = toVisit.Pop();
                // A null marks that every successor of the vertex on top of the path is done.
                if (u == null) { currentPath.Pop(); continue; }

                // The vertex is pushed before the checks, so a returned stack holds the path with
                // the current vertex on top.
                currentPath.Push(u);


                // u is current vertex, v is destination vertex

                if (!graph.ContainsVertex(u) || !graph.ContainsVertex(v))

                    throw new Exception("Graph does not contain vertex");



                visited.Add(u);

                // firstInvocation is still true while the start vertex is checked, so a start
                // vertex already in Reachable does not by itself end the search.
                if (u.Equals(v) || (Reachable.Contains(u) && !firstInvocation))

                {

                    pathExists = true;



                    foreach (InstructionVertex vertex in currentPath)

                    {

                        // Unlike the recursive form, only vertices with more than one outgoing
                        // edge are added to Reachable here.
                        if (graph.OutDegree(vertex) > 1)

                        {

                            Reachable.Add(vertex);

                        }

                    }



                    return currentPath;

                }





                // The vertex was pushed on the path above, so it is popped again here, and no null
                // marker is pushed for it.
                if (Unreachable.Contains(u))

                {

                    currentPath.Pop();

                    continue;

                }



                toVisit.Push(null);

                foreach (Edge edge in graph.OutEdges(u))

                {

                    InstructionVertex targ = (InstructionVertex)edge.Target;



                    if (!visited.Contains(targ))

                    {

                        //DFS subroutine



                        firstInvocation = false;

                        toVisit.Push(targ);
                                                

                    }

                }

            }



            return currentPath;



        }



    }

}

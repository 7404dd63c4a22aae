/*
 * Extracts call sequences for a searched type from a statement-level control-flow graph.
 * ExtractSequence finds the vertex for a statement and walks forward with GetForwardPath,
 * collecting method invocations from the first one whose return type contains the search string.
 * CaptureMinimalSequenceForward then keeps only the calls made on that returned value and queues
 * the types they reference in SeqGenerator.newSearchStrings. The trimmed sequence is stored in the
 * SequenceGroup that SeqGenerator.centralSequenceStore keeps for the search string. Backward
 * counterparts walk in-edges toward the root instead. DepthFirstTraversal dumps the graph to a
 * text file through the shared writer field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Msagl.Drawing;
using Microsoft.Msagl.GraphViewerGdi;
using Reflector;
using Reflector.CodeModel;
using Reflector.Graph.Graphs;
using QuickGraph.Concepts.Collections;
using System.Windows.Forms;
using System.IO;

namespace MethodSeqGenerator
{
    class GraphAnalyzer
    {
        /// <summary>
        /// Set only by DepthFirstTraversal and used by DepthFirstTraversalLocal, so the recursive
        /// helper must not run before the public entry point opens it.
        /// </summary>
        StreamWriter sw = null;
        /// <summary>
        /// Every walk reads in-edges, out-edges and vertices from this one graph, so an analyzer is
        /// tied to a single method's graph.
        /// </summary>
        StatementGraph graph = null;

        public GraphAnalyzer(StatementGraph graph)
        {
            this.graph = graph;
        }

        ~GraphAnalyzer()
        {
        }

        /// <summary>
        /// Follows one chain of predecessors from svObj toward root, appending invocations
        /// latest-first. At the first vertex that has invocations, only the matching call and those
        /// before it are taken. From then on, every vertex's invocations are taken whole, even if
        /// that first vertex had no match. The walk stops at root, on a revisited vertex, with no
        /// usable in-edge, or once the path passes 100 entries.
        /// </summary>
        public void GetBackwardPath(List<MethodInvocationHolder> linearPath, StatementVertex svObj, StatementVertex root, string searchString)
        {
            bool bAdd = true;
            HashSet<StatementVertex> visitedVertices = new HashSet<StatementVertex>();

            while (svObj != root)
            {
                if (visitedVertices.Contains(svObj))
                {
                    return;
                }

                visitedVertices.Add(svObj);

                //check node has a non-null non-empty associatedMIlist
                if (svObj.associatedMIList != null && svObj.associatedMIList.Count > 0)
                {
                    // Reversed in place so calls are read last-to-first to match the backward
                    // walk. The list belongs to the vertex, so it is restored below.
                    svObj.associatedMIList.Reverse();
                    if (!bAdd)
                    {
                        foreach (MethodInvocationHolder mih in svObj.associatedMIList)
                        {
                            linearPath.Add(mih);
                        }
                    }
                    else
                    {
                        bool isRequired = false;
                        foreach (MethodInvocationHolder mih in svObj.associatedMIList)
                        {
                            // isRequired stays true once set, so the matching call and every call
                            // after it in reversed order are kept. Example: for calls [a,
                            // b(match), c], the reversed order is [c, b, a] and b, a are added.
                            if (mih.returnType.getTypeName().Contains(searchString))
                                isRequired = true;

                            if (isRequired)
                                linearPath.Add(mih);
                        }
                        //No more adds
                        bAdd = false;
                    }
                    svObj.associatedMIList.Reverse();

                    // The limit is checked only after a whole vertex is added, so the list can
                    // exceed 100 by up to one vertex's worth of calls.
                    if (linearPath.Count > 100)
                        return;
                }

                IEdgeCollection inEdges = graph.InEdges(svObj);
                //No Pred
                int inEdgeIndex = 0;
                int totalInEdges = inEdges.Count;
                if (totalInEdges == 0)
                {
                    break;
                }

                //check the InEdges of this vertex and pick an edge which is not a special edge (e.g. iterate or break)
                //since InEdges are not ordered in the list, we are easily led into a loop construct by picking the
                //iterate edge
                while (true)
                {
                    if (inEdgeIndex == totalInEdges)
                    {
                        break;
                    }

                    StatementEdge edgeObj = inEdges[inEdgeIndex] as StatementEdge;
                    if (edgeObj.Name.Equals("iterate") || edgeObj.Name.Equals("break") || edgeObj.Name.Equals("continue"))
                    {
                        inEdgeIndex++;
                        continue;
                    }
                    else
                        break;
                }
                // Only special in-edges: the walk ends here.
                if (inEdgeIndex == totalInEdges)
                    break;

                // The source of the chosen ordinary edge becomes the next vertex, so only one
                // predecessor chain is followed even at merge points.
                svObj = inEdges[inEdgeIndex].Source as StatementVertex;
            }
        }

        /// <summary>
        /// Walks successors from svObj, always taking the first out-edge, and appends invocations
        /// in order. The first vertex with invocations contributes from the first call whose return
        /// type contains searchString. Every later vertex contributes all its calls. The visited
        /// set is only checked on iterate/continue edges, which is how loops are left.
        /// </summary>
        public void GetForwardPath(List<MethodInvocationHolder> linearPath, StatementVertex svObj, string searchString)
        {
            bool bAdd = true;
            
            HashSet<StatementVertex> visitedVertices = new HashSet<StatementVertex>();

            while (svObj != null)
            {
                visitedVertices.Add(svObj);

                //check node has a non-null non-empty associatedMIlist
                if(svObj.associatedMIList != null && svObj.associatedMIList.Count > 0)
                {
                    if (!bAdd)
                    {
                        foreach (MethodInvocationHolder mih in svObj.associatedMIList)
                        {
                            linearPath.Add(mih);
                        }
                    }
                    else
                    {
                        bool isRequired = false;
                        foreach (MethodInvocationHolder mih in svObj.associatedMIList)
                        {
                            if (mih.returnType.getTypeName().Contains(searchString))
                                isRequired = true;

                            if (isRequired)
                                linearPath.Add(mih);
                        }
                        
                        //No more adds
                        bAdd = false;
                    }

                    // Same cap as the backward walk: checked per vertex, so the final count may be
                    // somewhat above 100.
                    if (linearPath.Count > 100)
                        return;
                }

                IEdgeCollection outEdges = graph.OutEdges(svObj);
                if (outEdges.Count == 0)
                {
                    break;
                }

                // Only the first out-edge is followed, so at a branch the other arms are never
                // visited.
                StatementEdge edgeObj = outEdges[0] as StatementEdge;
                StatementVertex newNextNode = null;
                bool isBreakOut = false;
                if (edgeObj.Name.Equals("iterate") || edgeObj.Name.Equals("continue"))
                {
                    //break the loop by breaking backedge iterate or continue
                    StatementVertex nextNode = edgeObj.Target;
                    // An unvisited back-edge target is taken normally. If it was already visited,
                    // the loop has been done once, and the walk jumps to any unvisited successor
                    // of the loop head, such as the loop exit.
                    if (!visitedVertices.Contains(nextNode))
                        newNextNode = nextNode;
                    else
                    {
                        IEdgeCollection tNodeEdges = graph.OutEdges(nextNode);
                        foreach (StatementEdge sedgeObj in tNodeEdges)
                        {
                            if (!visitedVertices.Contains(sedgeObj.Target))
                            {
                                newNextNode = sedgeObj.Target;
                                break;
                            }
                        }

                        if (newNextNode == null)
                        {
                            isBreakOut = true;
                            // This break leaves the outer while loop: when every successor of the
                            // loop head is already visited, the forward walk ends here.
                            break;
                        }
                    }
                }

                if (newNextNode != null)
                {
                    svObj = newNextNode;
                }
                else{
                    svObj = edgeObj.Target;
                }
            }
        }

        /// <summary>
        /// Builds a sequence starting at graphNode's vertex and records it under searchString.
        /// Nothing is stored when the trimmed sequence is empty, which happens only when the
        /// forward walk found no calls.
        /// </summary>
        public void ExtractSequence(IStatement graphNode, string searchString)
        {
            StatementVertex svObj = graph.GetVertex(graphNode);
            StatementVertex root = graph.Root;
            
            List<MethodInvocationHolder> forwardPath = new List<MethodInvocationHolder>();  // use lists to preserve ordering
            GetForwardPath(forwardPath, svObj, searchString);

            forwardPath = CaptureMinimalSequenceForward(forwardPath, searchString);
            if (forwardPath.Count() == 0)  //if minimal sequence is actually empty
                return;

            // A missing group is created and registered on first use, so later calls for the same
            // search string add to that group.
            SequenceGroup seqGroup = (SequenceGroup)SeqGenerator.centralSequenceStore[searchString];
            if (seqGroup == null)
            {
                seqGroup = new SequenceGroup();
                SeqGenerator.centralSequenceStore.Add(searchString, seqGroup);
            }

            // The sequence counts as static unless the first call's receiver type contains UNKNOWN
            // or equals self.
            bool isStatic = true;
            string referenceClsName = forwardPath[0].referenceClsName.getTypeName();
            if (referenceClsName.Contains("UNKNOWN") || referenceClsName.Equals("self"))
                isStatic = false;

            //Hack to filter out one lenght sequences. Need to fix the underlying logic to take care of the following cases:
            //1. DataType is return type of a static call eg ClassA ca = ClassA.getInstance()
            //2. All one length sequences having static as caller e.g. Files.createTempFile() or Files.isNullorEmpty()
            if (isStatic || forwardPath.Count() != 1)
                seqGroup.AddToSequenceGroup(forwardPath, isStatic);
        }

        /// <summary>
        /// Records non-primitive types that the call depends on. The receiver type is recorded only
        /// for non-static, non-constructor calls with a known receiver. Every argument type is
        /// recorded unless it is UNKNOWN, self or primitive.
        /// </summary>
        void addToTypeSet(MethodInvocationHolder mihObj, HashSet<string> typeSet)
        {
            if (!mihObj.methodName.Equals("CONSTRUCTOR") && !mihObj.referenceClsName.getTypeName().Equals("UNKNOWN") && !mihObj.referenceClsName.getTypeName().Equals("self") && !mihObj.bStatic)
            {
                typeSet.Add(mihObj.referenceClsName.getTypeName());
            }

            foreach (TypeHolder aArg in mihObj.argStringAr)
            {
                if (!aArg.getTypeName().Equals("UNKNOWN") && !aArg.getTypeName().Equals("self") && !SeqGenUtil.IsPrimitiveType(aArg.getTypeName()))
                {
                    typeSet.Add(aArg.getTypeName());
                }
            }
        }

        /// <summary>
        /// Keeps the first call and then each later call made on the value it returned. Receivers
        /// are matched by variable name when one is usable, otherwise by type name. Scanning stops
        /// at the first later call that returns into the same variable or type, since the value is
        /// overwritten there.
        /// </summary>
        public List<MethodInvocationHolder> CaptureMinimalSequenceForward(List<MethodInvocationHolder> linearPath, string searchString)
        {
            List<MethodInvocationHolder> minimalPath = new List<MethodInvocationHolder>();
            if (linearPath.Count == 0)
                return minimalPath;

            MethodInvocationHolder mihLook = linearPath[0];
            minimalPath.Add(mihLook);   //initialize minimalist path

            HashSet<string> referenceTypeSet = new HashSet<string>();

            addToTypeSet(mihLook, referenceTypeSet);    //initialize referenceTypeSet

            string mihLookReturnStr = mihLook.returnType.getTypeName();
            // An exact comparison, unlike the Contains test used in the walk. For example, with
            // search "File", a first call returning "FileReader" yields a one-call sequence and no
            // new search strings are queued.
            if (!mihLookReturnStr.Equals(searchString))
                return minimalPath;

            string mihLookReturnVar = mihLook.returnType.getVarName();
            bool matchWithVarName = false;
            if (!mihLookReturnVar.Equals("") && !mihLookReturnVar.Contains("Contains"))
                matchWithVarName = true;

            for (int i = 1, total = linearPath.Count; i < total; i++)
            {
                MethodInvocationHolder mihCurr = linearPath[i];
                bool hasCaller = false;

                //First check VarName match and then type info
                if (matchWithVarName)
                {
                    if (mihLookReturnVar.Equals(mihCurr.referenceClsName.getVarName()))
                        hasCaller = true;

                    if (mihLookReturnVar.Equals(mihCurr.returnType.getVarName()))
                        break;
                }
                else
                {
                    if (mihLookReturnStr.Equals(mihCurr.referenceClsName.getTypeName()))
                        hasCaller = true;

                    if (mihLookReturnStr.Equals(mihCurr.returnType.getTypeName()))
                        break;
                }

                if (hasCaller)
                {
                    minimalPath.Add(mihCurr);
                    addToTypeSet(mihCurr, referenceTypeSet);
                }
            }

            // Referenced types not already searched are queued so that sequences producing them
            // can be looked up later.
            foreach (string refType in referenceTypeSet)
            {
                if (!refType.Contains("UNKNOWN") && !refType.Equals("self") && !SeqGenerator.alreadySearchedStringList.Contains(refType))
                {
                    SeqGenerator.newSearchStrings.Add(refType);
                }
            }

            return minimalPath;
        }

        /// <summary>
        /// Expects linearPath in latest-first order and non-empty, since index 0 is read without a
        /// check. The set holds types still needed. A call is kept if it returns a needed type or
        /// is invoked on one, and a kept call adds its own dependencies.
        /// </summary>
        public List<MethodInvocationHolder> CaptureMinimalSequenceBackward(List<MethodInvocationHolder> linearPath)
        {
            List<MethodInvocationHolder> minimalPath = new List<MethodInvocationHolder>();

            HashSet<string> referenceTypeSet = new HashSet<string>();
            MethodInvocationHolder mihFirst = linearPath[0];
            minimalPath.Add(mihFirst);
            addToTypeSet(mihFirst, referenceTypeSet);

            if (referenceTypeSet.Contains(mihFirst.returnType.getTypeName()))
            {   //Remove looping calls of the kind foo.equals(varClassInstance)
                referenceTypeSet.Remove(mihFirst.returnType.getTypeName());
            }

            for (int i = 1, total = linearPath.Count; i < total; i++)
            {
                bool hasCaller = false;
                MethodInvocationHolder mihCurr = linearPath[i];

                // Once a call supplies a needed type, the need is removed so earlier producers of
                // the same type are not also kept.
                if (referenceTypeSet.Contains(mihCurr.returnType.getTypeName()))
                {
                    hasCaller = true;
                    referenceTypeSet.Remove(mihCurr.returnType.getTypeName());
                }

                if (referenceTypeSet.Contains(mihCurr.referenceClsName.getTypeName()))
                {
                    hasCaller = true;
                }

                if (hasCaller)
                {
                    minimalPath.Add(mihCurr);
                    addToTypeSet(mihCurr, referenceTypeSet);
                }
            }

            // Restores execution order, since calls were gathered latest-first.
            minimalPath.Reverse();

            foreach (string refType in referenceTypeSet)
            {
                if(!refType.Contains("UNKNOWN") && !refType.Equals("self") && !SeqGenerator.alreadySearchedStringList.Contains(refType))
                {
                    SeqGenerator.newSearchStrings.Add(refType);
                }
            }

            return minimalPath;
        }

        /// <summary>
        /// Writes each vertex reachable from vertexNode, in depth-first preorder, one ToString per
        /// line, to a file named after the method in the working directory. FileMode.Create
        /// replaces any earlier dump with the same name.
        /// </summary>
        public void DepthFirstTraversal(StatementVertex vertexNode, IMethodDeclaration methodDeclaration)
        {
            FileStream fs = new FileStream(methodDeclaration.Name + ".txt", FileMode.Create, FileAccess.Write);
            sw = new StreamWriter(fs);

            HashSet<StatementVertex> visitedVertices = new HashSet<StatementVertex>();
            DepthFirstTraversalLocal(vertexNode, visitedVertices);
            // Closing the StreamWriter also closes the FileStream it wraps.
            sw.Close();
        }

        private void DepthFirstTraversalLocal(StatementVertex vertexNode, HashSet<StatementVertex> visitedVertices)
        {
            // The visited check comes before writing, so cycles in the graph end the recursion and
            // each vertex is printed once.
            if (visitedVertices.Contains(vertexNode))
                return;
            visitedVertices.Add(vertexNode); //mark current node visited
            sw.WriteLine(vertexNode.ToString());
            IEdgeCollection outEdges = graph.OutEdges(vertexNode);
            if (outEdges != null && outEdges.Count > 0)
            {
                foreach (StatementEdge edgeObj in outEdges)
                {
                    StatementVertex currVertex = edgeObj.Target;
                    // Recursion goes one level deeper per edge followed, so stack depth grows with
                    // the longest unvisited chain in the graph.
                    DepthFirstTraversalLocal(currVertex, visitedVertices);
                }
            }
        }
    }
}

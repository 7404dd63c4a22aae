/*
 * Builds one inter-procedural control flow graph of IL instructions and sorts the sides of its
 * two-way conditional branches by whether they can still lead to a changed instruction. The graph
 * starts from the first graph in methodGraphs whose method is named Main. The constructor runs the
 * whole pipeline. getStartMethodGraph finds the entry graph, generateInterProCeduralGraph
 * recursively builds each resolvable callee's graph and splices it into the caller through
 * UnionGraph, and getIrrelevantBranchesInGraphUsingDFS cuts each branch edge in turn to test
 * reachability. Changed instructions come from the NewDifferenceFinder, and branch sides are named
 * by BranchingNode strings written to two files and summarised in a modal message box. Fields such
 * as currentMethod, isExternalType, the call stack and the reachability caches are shared between
 * these steps, and several counters are static and so shared across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuickGraph;
using Reflector.Graph.Graphs;
using Reflector.CodeModel;
using Reflector;
using Reflector.Graph;
using System.Reflection.Emit;
using RegressionTestingFramework.Diff;
using System.Collections;
using System.IO;
using QuickGraph.Algorithms;
using QuickGraph.Algorithms.ShortestPath;
using QuickGraph.Collections;
using QuickGraph.Concepts.Collections;
using System.Windows.Forms;
namespace RegressionTestingFramework.CFG
{
    /// <summary>
    /// Holds the state of one analysis run. The work is done by the four-argument constructor, so
    /// when a method named startMethod exists, an instance built that way has already written its
    /// output files by the time it is returned.
    /// </summary>
    public class AssemblyGraphTraversal
    {
         /// <summary>
         /// Per-method graphs supplied by the caller. Only the entry method's graph is taken from
         /// here; callee graphs are rebuilt from their declarations during splicing.
         /// </summary>
         Dictionary<IMethodDeclaration, InstructionGraph> methodGraphs;
         InstructionGraph startMethodGraph;
         /// <summary>
         /// Compared with Equals against the method's simple Name, so a method of any type with
         /// this name qualifies, and the first one met in methodGraphs' key order is used.
         /// </summary>
         string startMethod="Main";
         /// <summary>
         /// Types of the analysed code. GetType searches these before the referenced assemblies,
         /// and only calls into a type found in one of the two places are spliced.
         /// </summary>
         List<ITypeDeclaration> declaredTypes;
         Dictionary<Edge, Edge> callReturnEdgeMap = new Dictionary<Edge, Edge>();
        /// <summary>
        /// Keys are BranchingNode strings for one side of a branch. Because this is a field, it
        /// accumulates over every call to getIrrelevantBranchesInGraphUsingDFS and
        /// getIrrelevantBranchesInGraphUsigDijkstra on this instance, and any key in it is stripped
        /// from the irrelevant sets.
        /// </summary>
        HashSet<String> relevantBranches = new HashSet<string>();
        /// <summary>
        /// Sides whose branch vertex cannot be reached from any changed vertex, filled by
        /// CheckIrrelevantforPropagation and written to the second output file.
        /// </summary>
        HashSet<String> irrelevantBranchesForPropagation = new HashSet<string>();
         /// <summary>
         /// Source of change information: Differences holds difference spans per method, and
         /// getMod2Orig pairs each analysed method with the method those spans are keyed by.
         /// </summary>
         NewDifferenceFinder diff;
         /// <summary>
         /// currentMethod and currentType are overwritten at every resolved call;
         /// FindIrrelevantBranchesInPath uses them to tag the BranchingNode objects it creates.
         /// </summary>
         IMethodDeclaration currentMethod;
         ITypeDeclaration currentType;
         /// <summary>
         /// depth, callNo, numCalls and i are static, so their values carry over between instances.
         /// depth is incremented on entry to generateInterProCeduralGraph and decremented on exit.
         /// </summary>
         static int depth=0;
         static int callNo=0;
        static int numCalls = 0;
        static int i = 0;
         InstructionGraphPopulator currentGraphPopulator;
         /// <summary>
         /// Target of the one-argument writeIrrelevantBranchesToFile overload; File.CreateText
         /// overwrites it on each run.
         /// </summary>
         string fileName = "c:\\IrrelavanrBranches.diff";
        /// <summary>
        /// Set to the analysed graph by getIrrelevantBranchesInGraphUsingDFS. FindNextBranchingNode
        /// reads it, so it depends on that search having run first.
        /// </summary>
        public InstructionGraph graph;
         /// <summary>
         /// Keys are the string form of methods known to lead, through calls, to a method with
         /// changed offsets; each value is the method through which that was found. Entries are
         /// only added, never replaced, so the first value recorded for a key stays.
         /// </summary>
         Dictionary<string, IMethodDeclaration> methodsReachableToAChangedMethod = new Dictionary<string, IMethodDeclaration>();
         HashSet<IMethodDeclaration> visitedMethods = new HashSet<IMethodDeclaration>();
         HashSet<IAssembly> referencedAssemblies = new HashSet<IAssembly>();
         FlowToCodeConverter flowConverter = new FlowToCodeConverter();
         /// <summary>
         /// String forms of the methods whose graphs are being expanded, outermost first. It is
         /// used to mark every caller when a change is found and to stop recursion into a method
         /// already being expanded.
         /// </summary>
         List<String> callStack = new List<string>();
        /// <summary>
        /// Becomes false once an expanded callee returns after a change has been seen.
        /// isChangedMethodEncountered becomes true at the first callee with changed offsets.
        /// </summary>
        private bool isChangedMethodEncounteredFirstTime = true;
        private bool isChangedMethodEncountered = false;
        public HashSet<String> IrrelevantBranchesWithNextBranch = new HashSet<string>();
        /// <summary>
        /// Reset by every GetType call and set only when the type came from a referenced assembly.
        /// generateInterProCeduralGraph reads it right after its last GetType call to skip the diff
        /// lookup for such types.
        /// </summary>
        private bool isExternalType = false;
        
        /// <summary>
        /// Runs no analysis. Collections from field initializers exist, but methodGraphs,
        /// declaredTypes and diff stay null.
        /// </summary>
        public AssemblyGraphTraversal() { }
        /// <summary>
        /// Stores the inputs before calling getStartMethodGraph, because the analysis reads
        /// methodGraphs, declaredTypes, diff and referencedAssemblies. The call builds the merged
        /// graph, writes both result files and blocks on a message box.
        /// </summary>
        public AssemblyGraphTraversal(Dictionary<IMethodDeclaration, InstructionGraph> graphs, List<ITypeDeclaration> declaredTypes, NewDifferenceFinder diff, HashSet<IAssembly> referencedAss)
        {
            methodGraphs = graphs;
            this.declaredTypes = declaredTypes;
            this.diff = diff;
            referencedAssemblies = referencedAss;
            getStartMethodGraph();
        }
        /// <summary>
        /// Scans methodGraphs for the first method named startMethod, records it as currentMethod
        /// and its populator as currentGraphPopulator, then runs FindIrrelevantBranches on its
        /// graph. If no method has that name, nothing is analysed.
        /// </summary>
        public InstructionGraph getStartMethodGraph()
        {
            
            foreach (IMethodDeclaration m in methodGraphs.Keys)
            {
                
                if (m.Name.Equals(startMethod))
                {
                    InstructionGraph entryGraph;
                    InstructionGraph wholeGraph;
                    currentMethod = m;
                    // The key comes from methodGraphs.Keys, so the lookup finds a graph.
                    methodGraphs.TryGetValue(m,out entryGraph);
                    InstructionGraphPopulator startGraphPopulator = entryGraph.Populator;
                    currentGraphPopulator = startGraphPopulator;
                    FindIrrelevantBranches(entryGraph, out wholeGraph);
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Grows entryGraph in place into the whole-program graph, classifies its branch sides and
        /// reports the results. wholeGraph is assigned the same object as entryGraph, not a copy.
        /// </summary>
        private void FindIrrelevantBranches(InstructionGraph entryGraph, out InstructionGraph wholeGraph)
        {
            // Doing the depth first search 
            
            InstructionGraphPopulator startGraphPopulator = entryGraph.Populator;
            EdgeCollectionCollection paths = startGraphPopulator.GetAllEdgePaths();
            EdgeCollectionCollection.Enumerator enumer = paths.GetEnumerator();
            wholeGraph = entryGraph;

            //generate inter-procedural graph
            DateTime start = DateTime.Now;
            // Splices callees into entryGraph itself, so the counts read below describe the merged
            // graph rather than the Main method alone.
            generateInterProCeduralGraph(entryGraph, startGraphPopulator);
            DateTime end = DateTime.Now;
            TimeSpan total = end - start;
            int totalMilliSec = end.Millisecond - start.Millisecond;
            // Vertex and edge counts of the merged graph, taken before branch analysis and shown
            // in the message box.
            int vertices = entryGraph.VerticesCount;
            int edges = entryGraph.EdgesCount;
            HashSet<InstructionVertex> changes = entryGraph.ChangedVertices;
            HashSet<InstructionVertex> branches = entryGraph.Branches;




            // Also fills relevantBranches and irrelevantBranchesForPropagation, which the next
            // write and the statistics depend on.
            HashSet<String> irrelevantBranches = getIrrelevantBranchesInGraphUsingDFS(entryGraph);





            // Writes the irrelevant sides, one BranchingNode string per line, in HashSet
            // enumeration order, which follows no sort.
            writeIrrelevantBranchesToFile(irrelevantBranches);
            writeIrrelevantBranchesToFile(irrelevantBranchesForPropagation,"c:\\irrelavantBranchesForPropagation.diff");
             // total covers splicing, the branch analysis and both file writes, measured from
             // start.
             end = DateTime.Now;
             total = end - start;
             totalMilliSec = end.Millisecond - start.Millisecond;



             // MessageBox.Show blocks until the user closes it. Relevant and irrelevant counts are
             // per branch side, so one two-way branch can add up to two to either count.
             MessageBox.Show("Stats: \n Graph size = " + vertices + "," + edges + "\n#Changed Vertices = " + entryGraph.ChangedVertices.Count + "\n #Relevant Branches = " + relevantBranches.Count+ "\n #Irrelevant Branches = " + irrelevantBranches.Count + "\nTotal Time Taken: " + total);
        }

        /// <summary>
        /// Expands graph in place. Each call instruction whose target resolves to a method with a
        /// body is replaced by the callee's graph, and that graph is expanded first by a recursive
        /// call, so splicing happens bottom-up. Along the way it records which methods lead to
        /// changed code in methodsReachableToAChangedMethod, using callStack to name every method
        /// on the current call chain.
        /// </summary>
        private void generateInterProCeduralGraph(InstructionGraph graph, InstructionGraphPopulator populator)
        {
            depth++;
            

                
                // Pushed before the calls are examined, so a call back into this method, direct or
                // through other methods, is caught by the callStack check and not expanded again.
                callStack.Add(graph.Method + "");

                callNo++;
                Dictionary<InstructionVertex, String> methodInvocationsInCurrentMethod = new Dictionary<InstructionVertex, string>();
                Dictionary<InstructionVertex, IMethodDeclaration> reachableMethodsInCurrentMethod = new Dictionary<InstructionVertex, IMethodDeclaration>();

                // Works on a snapshot of the vertices. UnionGraph adds callee vertices to graph
                // during the loop, and those are not scanned here; their calls are handled by the
                // recursive call on the callee graph when it runs.
                List<InstructionVertex> vertices = new List<InstructionVertex>();
                foreach (InstructionVertex v in graph.Vertices)
                {
                    vertices.Add(v);
                }
                foreach (InstructionVertex v in vertices)
                {
                    // Only instructions whose opcode FlowToCodeConverter maps to a call are
                    // expanded; every other vertex keeps its edges.
                    if (flowConverter.Convert(v.Instruction.Code) == FlowControl.Call)
                    {
                        bool isChangedMethodInCurrentPath = false;
                        string calledMethodName = v.Instruction.Value + "";

                        // The Utils helpers parse the string form of the instruction operand into
                        // the declaring type name, the method name and a list of argument type
                        // names.
                        string methodName = Utils.GetTypeFromCallInstruction(v.Instruction.Value + "");
                        ITypeDeclaration methodIn;
                    
                        // Also resets isExternalType. A call into a type found in neither
                        // declaredTypes nor the referenced assemblies stays an ordinary vertex.
                        bool isTypeDeclared = GetType(methodName, out methodIn);
                        if (!isTypeDeclared)
                            continue;
                    
                        string calledMethod = Utils.GetMethofFromCallInstruction(v.Instruction.Value + "");
                        List<String> args = Utils.GetMethodArgsFromCallInstruction(v.Instruction.Value + "");
                      
                        IMethodDeclaration calledMethodD;
                       
                        // Matches by name and argument type strings; GetMethodInType also handles
                        // constructors and generic types.
                        bool isMethodinType = GetMethodInType(calledMethod, methodIn, args, out calledMethodD);
                        if (!isMethodinType)
                        {
                            // An unresolved constructor is left alone. Any other unresolved method
                            // is looked up once in the direct base type only; deeper ancestors are
                            // not searched. That second GetType call sets isExternalType again,
                            // now for the base type.
                            if (calledMethod.Equals("ctor"))
                                continue;
                            ITypeReference typeReference = methodIn.BaseType;
                            ITypeDeclaration baseTypeDeclared;
                            GetType(typeReference.Name, out baseTypeDeclared);
                            if (baseTypeDeclared == null)
                                continue;
                            isMethodinType = GetMethodInType(calledMethod, baseTypeDeclared, args, out calledMethodD);                          
                            if (!isMethodinType)
                                continue;
                        }
                        if (calledMethodD == null)
                            throw new Exception("Null Method Not Expected here");
                        // Methods without a body, such as abstract or extern ones, have no
                        // instructions to splice and are skipped.
                        if (calledMethodD.Body == null)
                            continue;
                        IMethodDeclaration reachedMethod;
                        // Sorts this call site into one of two maps: calls to methods already
                        // known to lead to a change, and all others. getReachableMethods later
                        // uses both to mark the others when they can flow into a known one.
                        if (methodsReachableToAChangedMethod.TryGetValue(calledMethodD + "", out reachedMethod))
                        {
                            reachableMethodsInCurrentMethod.Add(v, reachedMethod);
                        }
                        else
                         methodInvocationsInCurrentMethod.Add(v, calledMethodD + "");


                        currentMethod = calledMethodD;
                        currentType = methodIn;
                        List<int> changedOffsets = new List<int>();
                        // Types from referenced assemblies skip the diff lookup, so their graphs
                        // carry no changed offsets.
                        if(!isExternalType)
                          changedOffsets = getChangedOffsetsInCalledMethod(calledMethodD);
                        // The callee itself has changed offsets, so every method on the current
                        // call chain, this one included, is recorded as leading to that callee.
                        // Keys already present keep their earlier value.
                        if (changedOffsets.Count > 0)
                        {
                            isChangedMethodInCurrentPath = true;
                            isChangedMethodEncountered = true;
                            foreach(String m in callStack)
                              
                            {
                                if (!methodsReachableToAChangedMethod.TryGetValue(m, out reachedMethod))
                                    methodsReachableToAChangedMethod.Add(m, currentMethod);
                            }
                        }
                        // A new populator builds the callee graph for each call site, with the
                        // changed offsets marked and a new Msagl graph passed as its drawing
                        // graph.
                        InstructionGraphPopulator calledGraphPopulator = new InstructionGraphPopulator(new Microsoft.Msagl.Drawing.Graph(), calledMethodD.Name, changedOffsets);
                        InstructionGraph calledGraph = calledGraphPopulator.BuildGraphFromMethod(calledMethodD);

                        // A callee already known to lead to a change is spliced as its
                        // single-method graph without recursing, after the current call chain is
                        // marked. Calls inside it are therefore not expanded at this call site.
                        if (methodsReachableToAChangedMethod.Keys.Contains(calledMethodD + ""))
                        {
                            foreach (String m in callStack)
                            {
                                if (!methodsReachableToAChangedMethod.TryGetValue(m, out reachedMethod))
                                    methodsReachableToAChangedMethod.Add(m, currentMethod);
                            }
                          
                            methodsReachableToAChangedMethod.TryGetValue(calledMethodD + "",out calledMethodD);
                            isChangedMethodInCurrentPath = true;
                            UnionGraph(graph, calledGraph, v);
                            continue;
                        }
                        // Recursion guard: a callee already on callStack, through direct or mutual
                        // recursion, is spliced unexpanded. This bounds the recursion depth by the
                        // number of distinct method strings.
                        if (!callStack.Contains(calledGraph.Method+""))
                        {
                            // Expands the callee's own calls first, so the graph spliced below
                            // already contains its call tree, apart from the cases the guards
                            // above leave unexpanded.
                            generateInterProCeduralGraph(calledGraph, calledGraph.Populator);
                            string tempM = calledGraph.Method + "";
                                visitedMethods.Add(calledGraph.Method);
                                
                                    if (isChangedMethodEncountered)
                                        isChangedMethodEncounteredFirstTime = false;

                        }
                        // Splices the callee graph, expanded or not, into graph at call vertex v.
                        UnionGraph(graph, calledGraph, v);
                    }
                   
                }

                // Runs only when this method has both kinds of call site. Its intra-procedural
                // graph is rebuilt from the declaration, because graph now holds spliced callees.
                // getReachableMethods then finds the ordinary calls from which a call to a known
                // change-reaching method can be reached, and those callees are recorded too. For
                // example, if offset 10 calls B and offset 20 calls C, which already leads to a
                // change, a path from 10 to 20 records B with the value stored for C.
                if (methodInvocationsInCurrentMethod.Count != 0)
                {
                    if (reachableMethodsInCurrentMethod.Count != 0)
                    {

                        InstructionGraphPopulator graphBuilder = new InstructionGraphPopulator();
                        Dictionary<string, IMethodDeclaration> tempMethods = getReachableMethods(methodInvocationsInCurrentMethod, reachableMethodsInCurrentMethod, graphBuilder.BuildGraphFromMethod(graph.Method));
                        IMethodDeclaration calledMethodD;
                        foreach (String m in tempMethods.Keys)
                        {
                            tempMethods.TryGetValue(m, out calledMethodD);
                            
                            if (!methodsReachableToAChangedMethod.ContainsKey(m))
                                methodsReachableToAChangedMethod.Add(m, calledMethodD);

                        }
                    }
                }
            // Restores depth and pops this method. List.Remove drops the first equal string, which
            // is this entry, because the guard above keeps each method string on the stack at most
            // once.
            depth--;
            callStack.Remove(graph.Method + "");
        }


        /// <summary>
        /// Only the first call site met for each distinct invoked method string is tried. That
        /// vertex and each change-reaching call vertex are located in methodGraph by instruction
        /// offset, because methodGraph is a separately built graph. A depth-first search decides
        /// whether the first can reach the second, and the first hit maps the method string to the
        /// value stored for the reached callee.
        /// </summary>
        private Dictionary<string, IMethodDeclaration> getReachableMethods(Dictionary<InstructionVertex, String> methodInvocationsInCurrentMethod, Dictionary<InstructionVertex, IMethodDeclaration> reachableMethodsInCurrentMethod,InstructionGraph methodGraph)
        {
            Dictionary<string, IMethodDeclaration> reachableMethods = new Dictionary<string,IMethodDeclaration>();
            HashSet<string> methodUsed = new HashSet<string>();
            foreach (InstructionVertex v in methodInvocationsInCurrentMethod.Keys)
            {
                String method;
                methodInvocationsInCurrentMethod.TryGetValue(v, out method);
                if (methodUsed.Contains(method))
                    continue;
                else
                    methodUsed.Add(method);
                InstructionVertex sourceVertex = methodGraph.Populator.vertexFromOffset(v.Instruction.Offset);
                //find the path from methodInvocation to methodReachedtoAChangedRegion

                foreach (InstructionVertex r in reachableMethodsInCurrentMethod.Keys)
                {
                    InstructionVertex targetVertex = methodGraph.Populator.vertexFromOffset(r.Instruction.Offset);

                    // A new search object for each pair keeps visited state from one target out of
                    // the next.
                    DepthFirstSearch dfs = new DepthFirstSearch(methodGraph);
                    dfs.findPath(sourceVertex, targetVertex, new List<InstructionVertex>());
                    if (dfs.pathExists)
                    {
                        IMethodDeclaration calledM ;
                        reachableMethodsInCurrentMethod.TryGetValue(r, out calledM);
                        if (!reachableMethods.ContainsKey(method))
                            reachableMethods.Add(method, calledM);
                        // Stops at the first reachable target, so later change-reaching calls are
                        // not consulted for this method.
                        break;

                    }
                    else
                        continue;

                }


            }
            return reachableMethods;
        }

        /// <summary>
        /// Splices calledGraph into graph at callVertex. The callee's vertices and edges are copied
        /// in and their populators switched to graph's. The call vertex's edge to its same-method
        /// successor is replaced by an edge into the callee root plus edges from each callee return
        /// back to that successor. For example, a call at offset 5 with successor 10 and callee
        /// returns R1 and R2 becomes 5 to root, R1 to 10 and R2 to 10, and the edge from 5 to 10 is
        /// removed.
        /// </summary>
        private void UnionGraph(InstructionGraph graph, InstructionGraph calledGraph, InstructionVertex callVertex)
        {
            // Static, so it counts splices across all instances.
            numCalls++;
            List<InstructionVertex> returnVertices = new List<InstructionVertex>();
            foreach (InstructionVertex v in calledGraph.Vertices)
            {
                // The method check keeps only the callee's own returns. Returns of methods
                // already spliced into calledGraph, overloads of the same name too, are left
                // alone, so control does not jump back to the wrong caller.
                if (flowConverter.Convert(v.Instruction.Code) == FlowControl.Return && calledGraph.Method.Equals(v.ContainingMethod))
                    returnVertices.Add(v);
            }
            // Changed vertices move upward with each splice, so the entry graph ends up holding
            // every change in its expanded call tree, which the reachability tests rely on.
            graph.ChangedVertices.UnionWith(calledGraph.ChangedVertices);
            foreach (InstructionVertex v in calledGraph.Vertices)
            {
                if (!graph.ContainsVertex(v))
                {
                    // Later code reads out-degrees and successors through v.Populator.Graph, so
                    // switching the populator makes spliced vertices answer from the caller's
                    // populator. Conditional branches join graph.Branches here.
                    v.Populator = graph.Populator;
                    graph.AddVertex(v);
                    // Conditional branches collected here become the candidates in
                    // getIrrelevantBranchesInGraphUsingDFS.
                    if(v.Populator.flow(v.Instruction.Code) == FlowControl.Cond_Branch)
                        graph.Branches.Add(v);
                }
            }
            // Vertices are normally added by the loop above, so the endpoint checks only add any
            // not yet present. The ContainsEdge check keeps edges from being duplicated.
            foreach (Edge e in calledGraph.Edges)
            {
                string graphc = graph.Method+"";
                string calledGraphc = calledGraph.Method+"";
                bool containsSourceVertex = graph.ContainsVertex((InstructionVertex)e.Source);
                bool containsTargetVertex = graph.ContainsVertex((InstructionVertex)e.Target);

                if (!containsSourceVertex)
                {
                    graph.AddVertex((InstructionVertex)e.Source);
                    ((InstructionVertex)e.Source).Populator = graph.Populator;
                    if (graph.Populator.flow(((InstructionVertex)e.Source).Instruction.Code) == FlowControl.Cond_Branch)
                        graph.Branches.Add((InstructionVertex)e.Source);
                }
                
                    if (!containsTargetVertex)
                    {
                        graph.AddVertex((InstructionVertex)e.Target);
                        ((InstructionVertex)e.Target).Populator = graph.Populator;
                        if (graph.Populator.flow(((InstructionVertex)e.Target).Instruction.Code) == FlowControl.Cond_Branch)
                            graph.Branches.Add((InstructionVertex)e.Target);
                    }
                
                if (!graph.ContainsEdge((InstructionVertex)e.Source, (InstructionVertex)e.Target))
                    graph.AddEdge((InstructionVertex)e.Source, (InstructionVertex)e.Target);
                
            }

            //replace callvertex with the called graph
            IVertexEnumerator callingVertexSuccessors = callVertex.Populator.Graph.AdjacentVertices(callVertex).GetEnumerator();
            // removeMap holds the call-to-successor edge to drop, and insertMap holds each
            // return's new successor. Successors are enumerated before callVertex is linked to the
            // callee root below, so the root is not taken as a continuation.
            Dictionary<InstructionVertex, InstructionVertex> removeMap = new Dictionary<InstructionVertex, InstructionVertex>();
            Dictionary<InstructionVertex, InstructionVertex> insertMap = new Dictionary<InstructionVertex, InstructionVertex>();
            while (callingVertexSuccessors.MoveNext() && returnVertices!=null)
            {
                InstructionVertex callingMethodNext = (InstructionVertex)callingVertexSuccessors.Current;
                // Methods are compared by Name only, so a successor in an overload with the same
                // name is treated as part of the caller.
                if (!callingMethodNext.ContainingMethod.Name.Equals(callVertex.ContainingMethod.Name))//exit point, so this should not be changed
                {
                  
                    continue;
                }
                    foreach (InstructionVertex r in returnVertices)
                    {
                        InstructionVertex insertedNext;
                        // Existing keys are kept, so when the call vertex has several same-method
                        // successors, each return is linked to the first one only, and only the
                        // edge to that first successor is removed.
                        if (!insertMap.TryGetValue(r, out insertedNext))
                            insertMap.Add(r, callingMethodNext);
                    }
                    InstructionVertex insertCallingVertex;
                    if (!removeMap.TryGetValue(callVertex, out insertCallingVertex))
                        removeMap.Add(callVertex, callingMethodNext);
               

            }
                    // Entry edge into the callee. The old fall-through edge is then removed, and
                    // each callee return is linked to the caller's continuation.
                    graph.AddEdge(callVertex, calledGraph.Root);
                foreach (InstructionVertex v in removeMap.Keys)
                {
                    graph.RemoveEdge(v, removeMap[v]);
                }
                foreach (InstructionVertex v in insertMap.Keys)
                {
                    graph.AddEdge(v, insertMap[v]);
                }
              

            int edgeCount = graph.EdgesCount;
            int vertexCount = graph.VerticesCount;

           
        }
        /// <summary>
        /// Classifies each side of every two-way conditional branch in g. A branch already cached
        /// as unable to reach any change gets both sides irrelevant. Otherwise each out-edge is cut
        /// in turn and the branch is tested for reaching a change through the other edge alone: if
        /// it cannot, the kept side is irrelevant, else relevant. The cut edge is then added back.
        /// Also fills irrelevantBranchesForPropagation and stores g in the graph field.
        /// </summary>
        public HashSet<String> getIrrelevantBranchesInGraphUsingDFS(InstructionGraph g)
        {
            graph = g;
            HashSet<InstructionVertex> branchingNodes = g.Branches;
            HashSet<InstructionVertex> changedVertices = g.ChangedVertices;
            HashSet<String> irrelevantBranches = new HashSet<string>();
            DepthFirstSearch depthFirstSearch = new DepthFirstSearch(g);
            DepthFirstSearchFromChange depthFirstSearchFromChange = new DepthFirstSearchFromChange(g);
            HashSet<String> relevantBranch = new HashSet<string>();
            float perc = 0;
            foreach (InstructionVertex v in branchingNodes)
            {
                perc = i++ / branchingNodes.Count;
                // Switch-style branches with more than two successors are left out of both result
                // sets, while fewer than two throws.
                if (v.Populator.Graph.OutDegree(v) > 2)
                    continue;
                if (v.Populator.Graph.OutDegree(v) < 2)
                    throw new NotImplementedException("Unexpected Error: Branching node has less than 2 branches");
                //both branches are not reachable from a changed vertex, both edges are removable
                if (depthFirstSearch.bothSidesUnreachable.Contains(v))
                {
                    // Fast path from the cache that isReachableToChangedRegion fills. The first
                    // out-edge target becomes nextOffset and the second notNextOffset, and both
                    // orderings are added so each side gets its own key. For a branch at 12 with
                    // targets 14 and 30, the keys are (12, next 14, not-next 30) and (12, next 30,
                    // not-next 14).
                    int nextOffset = 0;
                    int notNextOffset = 0;
                    int count = 0; 

                    foreach (Edge e in g.OutEdges(v))
                    {
                        InstructionVertex target = (InstructionVertex)e.Target;
                        if (count++ == 0)
                            nextOffset = target.Instruction.Offset;
                        else
                            notNextOffset = target.Instruction.Offset;
                    }
                    AddIrrelevantBranch(irrelevantBranches, v, nextOffset, notNextOffset);
                    AddIrrelevantBranch(irrelevantBranches, v, notNextOffset, nextOffset);
                    // The propagation check looks only at whether a change can reach v, so both
                    // orderings get the same verdict.
                    CheckIrrelevantforPropagation(g, depthFirstSearchFromChange, v, nextOffset, notNextOffset);
                    CheckIrrelevantforPropagation(g, depthFirstSearchFromChange, v, notNextOffset, nextOffset);
                    continue;
                }


                //remove edges and check to see if the edges are relevant, if not relevant then insert back the edges
                {

                    // Records the two out-edges in enumeration order as edge1 and edge2.
                    IEnumerator edges = g.OutEdges(v).GetEnumerator();
                    Edge edge1 = null, edge2 = null;
                    int count = 0;
                    while (edges.MoveNext())
                    {
                        Edge e = (Edge)edges.Current;
                        if (count++ == 0)
                            edge1 = e;
                        else
                            edge2 = e;
                    }

                    //first remove edge1 and check if the child node faces the changed vertex

                  


                    InstructionVertex nextVertexAfterBranch = (InstructionVertex)edge1.Target;
                    // Cuts the edge1 side for now, so the search can leave v only through edge2;
                    // the degree check confirms the cut took effect.
                    g.RemoveEdge(edge1);
                    if (g.OutDegree(v) != 1)
                        throw new Exception("Degree of v expected to Be 1");
                    // Clears search state before the query; isReachableToChangedRegion also resets
                    // before each target.
                    depthFirstSearch.resetDFS();
                    // A key naming edge2's target as next means that taking that side cannot reach
                    // a change. With edge1 to 14 and edge2 to 30, if v reaches no change through
                    // 30 alone, (v, next 30, not-next 14) is irrelevant.
                    if(!isReachableToChangedRegion(g, v,depthFirstSearch))
                    {
                        AddIrrelevantBranch(irrelevantBranches, v, ((InstructionVertex)edge2.Target).Instruction.Offset, ((InstructionVertex)edge1.Target).Instruction.Offset);
                        CheckIrrelevantforPropagation(g, depthFirstSearchFromChange, v, ((InstructionVertex)edge2.Target).Instruction.Offset, ((InstructionVertex)edge1.Target).Instruction.Offset);
                        // Restores the cut side. AddEdge creates a new edge object, so edge1 still
                        // refers to the removed edge and is used afterwards only for its target
                        // offset.
                        Edge e = g.AddEdge(v, nextVertexAfterBranch);

                        if (v.Populator.Graph.OutDegree(v) != 2)
                            throw new Exception("Degree of v expected to Be 2");
                    }
                    else
                    {
                            AddRelevantBranch(relevantBranches, v, ((InstructionVertex)edge2.Target).Instruction.Offset, ((InstructionVertex)edge1.Target).Instruction.Offset);
                        Edge e = g.AddEdge(v, nextVertexAfterBranch);

                        if (v.Populator.Graph.OutDegree(v) != 2)
                            throw new Exception("Degree of v expected to Be 2");
                    }

                    //now remove edge2 and check 

                    g.RemoveEdge(edge2);
                    // The same test for the other side: edge2 is cut and edge1's target is v's
                    // only exit.
                    nextVertexAfterBranch = (InstructionVertex)edge2.Target;
                    if (g.OutDegree(v) != 1)
                        throw new Exception("Degree of v expected to Be 1");
                    depthFirstSearch.resetDFS();
                    if (!isReachableToChangedRegion(g, v,depthFirstSearch))
                    {
                            AddIrrelevantBranch(irrelevantBranches, v, ((InstructionVertex)edge1.Target).Instruction.Offset, ((InstructionVertex)edge2.Target).Instruction.Offset);
                            CheckIrrelevantforPropagation(g, depthFirstSearchFromChange, v, ((InstructionVertex)edge1.Target).Instruction.Offset, ((InstructionVertex)edge2.Target).Instruction.Offset);
                            Edge e = g.AddEdge(v, nextVertexAfterBranch);

                            if (g.OutDegree(v) != 2)
                                throw new Exception("Degree of v expected to Be 2");
                    }
                    else
                    {
                        relevantBranch.Add(v + "");
                        AddRelevantBranch(relevantBranches, v, ((InstructionVertex)edge1.Target).Instruction.Offset, ((InstructionVertex)edge2.Target).Instruction.Offset);
                        Edge e = g.AddEdge(v, nextVertexAfterBranch);

                    }
                }
            }

            // A key found relevant anywhere wins. relevantBranches is a field, so the keys it
            // removes include those added by earlier calls.
            IEnumerator t = relevantBranches.GetEnumerator();
            while (t.MoveNext())
            {
                string s = (string)t.Current;
                if (irrelevantBranches.Contains(s))
                    irrelevantBranches.Remove(s);
                if (irrelevantBranchesForPropagation.Contains(s))
                    irrelevantBranchesForPropagation.Remove(s);
            }
            return irrelevantBranches;
        }
        /// <summary>
        /// The key is built the same way as in AddRelevantBranch, so the same branch side produces
        /// an equal string.
        /// </summary>
        private bool isRelevant(HashSet<string> relevantBranches, InstructionVertex v, int nextOffset, int notNextOffset)
        {
            BranchingNode b = new BranchingNode(v.ContainingType, v.ContainingMethod, v.Instruction.Offset);

            b.NextOffset = nextOffset;
            b.NotNextOffset = notNextOffset;
            return relevantBranches.Contains(b.ToString());

        }
        /// <summary>
        /// Creates or overwrites fileName and writes one key per line.
        /// </summary>
        private void writeIrrelevantBranchesToFile(HashSet<string> branches)
        {
               StreamWriter writer = File.CreateText(fileName);
               IEnumerator i = branches.GetEnumerator();
               while (i.MoveNext())
                   writer.WriteLine(i.Current);
               writer.Close();

        }
        /// <summary>
        /// Works like the overload above but writes to the given path instead of fileName.
        /// </summary>
        private void writeIrrelevantBranchesToFile(HashSet<string> branches,string file)
        {
            StreamWriter writer = File.CreateText(file);
            IEnumerator i = branches.GetEnumerator();
            while (i.MoveNext())
                writer.WriteLine(i.Current);
            writer.Close();

        }
        /// <summary>
        /// The key format shared with isRelevant, containsBranch, AddIrrelevantBranch and
        /// AddIrrelevantForPropagationBranch is the branch vertex's type, method and offset plus
        /// the next and not-next offsets, as rendered by BranchingNode.ToString. The parameter
        /// hides the field of the same name, and callers pass that field.
        /// </summary>
        private void AddRelevantBranch(HashSet<string> relevantBranches, InstructionVertex v, int nextOffset, int notNextOffset)
        {
            BranchingNode b = new BranchingNode(v.ContainingType, v.ContainingMethod, v.Instruction.Offset);

            b.NextOffset = nextOffset;
            b.NotNextOffset = notNextOffset;
            relevantBranches.Add(b.ToString());
        }

        /// <summary>
        /// Same test as isRelevant, against whichever set is passed.
        /// </summary>
        private bool containsBranch(HashSet<string> relevantBranches, InstructionVertex v, int nextOffset, int notNextOffset)
        {
            BranchingNode b = new BranchingNode(v.ContainingType, v.ContainingMethod, v.Instruction.Offset);

            b.NextOffset = nextOffset;
            b.NotNextOffset = notNextOffset;
            if (relevantBranches.Contains(b.ToString()))
                return true;
            else
                return false;

        }
        /// <summary>
        /// nextOffset is the side taken and notNextOffset the other, so swapping them names the
        /// other side of the same branch. Adding an existing key has no effect.
        /// </summary>
        private void AddIrrelevantBranch(HashSet<string> branches, InstructionVertex v, int nextOffset, int notNextOffset)
        {
            BranchingNode b = new BranchingNode(v.ContainingType, v.ContainingMethod, v.Instruction.Offset);

            b.NextOffset = nextOffset;
            b.NotNextOffset = notNextOffset;
            branches.Add(b.ToString());

        }

        /// <summary>
        /// Reads the graph field, so getIrrelevantBranchesInGraphUsingDFS must have set it. Starts
        /// at the successor of v whose offset equals nextOffset, or at the last successor when none
        /// matches. It then keeps moving to the last successor while the current vertex has exactly
        /// two, and returns the first vertex whose out-degree is not two.
        /// </summary>
        private InstructionVertex FindNextBranchingNode(InstructionVertex v, int nextOffset, int notNextOffset)
        {
            IEnumerator i = graph.OutEdges(v).GetEnumerator();
            InstructionVertex nextVertex = null;
            while (i.MoveNext())
            {
                Edge nextEdge = (Edge)i.Current;
                nextVertex = (InstructionVertex)nextEdge.Target;
                if (nextVertex.Instruction.Offset == nextOffset)
                    break;

            }
            while (graph.OutEdges(nextVertex).Count == 2)
            {
                IEnumerator j = graph.OutEdges(nextVertex).GetEnumerator();
                while (j.MoveNext())
                {
                    Edge nextEdge = (Edge)j.Current;
                    nextVertex = (InstructionVertex)nextEdge.Target;

                }

            }
            return nextVertex;

        }
        /// <summary>
        /// Adds the given side to irrelevantBranchesForPropagation when no changed vertex can reach
        /// v, checking the Unreachable cache before falling back to a search. The verdict depends
        /// only on v, not on which side is passed.
        /// </summary>
        private void CheckIrrelevantforPropagation(InstructionGraph g, DepthFirstSearchFromChange DFS, InstructionVertex v, int offset1, int offset2)
        {
            DFS.resetDFS();
            if (DFS.Unreachable.Contains(v))
                AddIrrelevantForPropagationBranch(irrelevantBranchesForPropagation, v, offset1, offset2);
            else {
                // A search that fails for every change also adds v to Unreachable, so a later call
                // for the other side of v takes the cached path.
                if (!isChangedRegionReachable(g, v, DFS))
                    AddIrrelevantForPropagationBranch(irrelevantBranchesForPropagation, v, offset1, offset2);
            }
        }
        private static void AddIrrelevantForPropagationBranch(HashSet<string> branches, InstructionVertex v, int nextOffset, int notNextOffset)
        {
            BranchingNode b = new BranchingNode(v.ContainingType, v.ContainingMethod, v.Instruction.Offset);

            b.NextOffset = nextOffset;
            b.NotNextOffset = notNextOffset;
            branches.Add(b.ToString());

        }
       /// <summary>
       /// Tries each changed vertex as a target, resetting the search each time. Vertices visited
       /// in failed tries cannot reach that target unless they lead back to v. They move into
       /// bothSidesUnreachable only when no change at all was reached.
       /// </summary>
       private bool isReachableToChangedRegion(InstructionGraph g, InstructionVertex v , DepthFirstSearch dfs)
        {
            // Each changed vertex is tried as a separate target. With no changed vertices, the
            // method returns false and caches nothing.
            bool isReachable = false;
            
               foreach (InstructionVertex changed in g.ChangedVertices)
                {
                   
                    dfs.resetDFS();
                    dfs.findPath(v, (InstructionVertex)changed, new List<InstructionVertex>());
                    if (dfs.pathExists)
                    {
                        isReachable = true;
                        break;
                    }
                    else
                    {
                        // v itself is excluded, because its other out-edge is removed only for now
                        // and it may still reach a change once the edge is restored. So may every
                        // visited vertex when one of them leads back to v; then none is cached.
                        dfs.Visited.Remove(v);
                        if (!g.InEdges(v).Cast<Edge>().Any(e => dfs.Visited.Contains((InstructionVertex)e.Source)))
                            dfs.bothSidesUnreachableTemp.UnionWith(dfs.Visited);
                    }
                }
                if (!isReachable)
               dfs.bothSidesUnreachable.UnionWith(dfs.bothSidesUnreachableTemp);

                // The temporary set is replaced after every call, whether or not it was merged.
                dfs.bothSidesUnreachableTemp = new HashSet<InstructionVertex>();
            
            

            return isReachable;
        }
        /// <summary>
        /// Searches from each changed vertex toward v. When no change reaches v, v goes into
        /// Unreachable; the vertices a failed search visits are reachable from a change, so they
        /// are not added.
        /// </summary>
        private bool isChangedRegionReachable(InstructionGraph g, InstructionVertex v, DepthFirstSearchFromChange dfs)
        {
            bool isReachable = false;

            foreach (InstructionVertex changed in g.ChangedVertices)
            {

                dfs.resetDFS();
                // Searches from the change toward v, the reverse direction of
                // isReachableToChangedRegion.
                dfs.findPath( (InstructionVertex)changed,v, new List<InstructionVertex>());
                if (dfs.pathExists)
                {
                    isReachable = true;
                    break;
                }
                else
                {
                    // With no changed vertices this line never runs, so v is not cached, yet the
                    // method still returns false.
                    dfs.UnreachableTemp.Add(v);
                }
            }
            if (!isReachable)
                dfs.Unreachable.UnionWith(dfs.UnreachableTemp);

            dfs.UnreachableTemp = new HashSet<InstructionVertex>();
    


            return isReachable;
        }
        /// <summary>
        /// Looks up the method that getMod2Orig pairs with calledMethod and throws when there is
        /// none. The difference spans stored for that method are then turned into changed
        /// instruction offsets by diff.getModifiedOffsets. generateInterProCeduralGraph skips this
        /// for external types, while FindIrrelevantBranchesInPath calls it for every resolved
        /// callee.
        /// </summary>
        private List<int> getChangedOffsetsInCalledMethod(IMethodDeclaration calledMethod)
        {
            String methodName = calledMethod.Name;
            Dictionary<IMethodDeclaration, List<DifferenceEngine.DiffResultSpan>> differenceInCurrentMethod = diff.Differences;
            Dictionary<IMethodDeclaration, IMethodDeclaration> mod2orig = diff.getMod2Orig;
            IMethodDeclaration orignalCalledMethod;
            mod2orig.TryGetValue(calledMethod, out orignalCalledMethod);
            if (orignalCalledMethod == null)
                throw new Exception("Unexpected: No Original Method found for: " + calledMethod.DeclaringType + ":" + calledMethod.Name);
            List<DifferenceEngine.DiffResultSpan> changedSpans;

            differenceInCurrentMethod.TryGetValue(orignalCalledMethod, out changedSpans);
            List<int> changedOffsets = diff.getModifiedOffsets(changedSpans);

            return changedOffsets;


        }

        /// <summary>
        /// Finds the first method in methodIn.Methods with the given name whose parameters match. A
        /// ctor name is replaced by the type's Name. For a type whose string form contains '&lt;',
        /// the first same-named method with the same parameter count is taken. Otherwise each
        /// parameter type string must consume one equal entry from a copy of args, with none left
        /// over, so order is ignored but counts must match: args [int, string] match (string, int),
        /// but (int, int) fails on its second int.
        /// </summary>
        private bool GetMethodInType(String methodName, ITypeDeclaration methodIn, List<String> args, out IMethodDeclaration calledMethod)
        {
            string methodInName = methodIn+"";
            calledMethod = null;

            if (methodName.Equals("ctor"))
                methodName = methodIn.Name;
            foreach (IMethodDeclaration m in methodIn.Methods)
            {
                
                if (m.Name.Equals(methodName))
                {
                    if (methodInName.Contains("<") && args.Count == m.Parameters.Count)
                    {
                        calledMethod = m;
                        return true;
                    }
                    bool found = true;
                    // A copy, so removals during matching leave the caller's list and the next
                    // candidate's check untouched.
                    List<String> remainingArgs = new List<string>(args);
                    foreach (IParameterDeclaration param in m.Parameters)
                    {
                        IType type = param.ParameterType;
                        String typeName = type + "";
                        if (remainingArgs.Contains(typeName))
                        {
                            remainingArgs.Remove(typeName);
                            continue;
                        }
                        else
                        {
                            found = false;
                            break;
                        }
                    }
                    if (remainingArgs.Count != 0 || !found)
                        continue;
                    calledMethod = m;
                    return true;
                }
            }

            calledMethod = null;
            return false;
        }
        /// <summary>
        /// Looks for a type by name, first in declaredTypes, then in the modules of each referenced
        /// assembly, and returns the first match. A declared type also matches on the part of the
        /// name before '&lt;', so "Node&lt;T&gt;" matches a type named "Node". Referenced types
        /// match only on the exact name and set isExternalType, and null assemblies are skipped.
        /// With no match, methodIn is null and the result is false.
        /// </summary>
        private bool GetType(String type, out ITypeDeclaration methodIn)
        {
            // Cleared first so the flag describes the latest lookup.
            isExternalType = false;
            foreach (ITypeDeclaration t in declaredTypes)
            {
                if (t.Name.Equals(type))
                {
                    methodIn = t;
                    return true;
                }
                if (type.Contains("<"))
                {
                    string s = type.Substring(0, type.IndexOf('<'));
                    if (s.Equals(t.Name))
                    {
                        methodIn = t;
                        return true;
                    }
                }
            }


            //also search through external libraries
            IEnumerator<IAssembly> i = referencedAssemblies.GetEnumerator();
            while (i.MoveNext())
            {
                
                IAssembly assembly = i.Current;
                if (assembly == null)
                { 
                    continue;
                }
                foreach (IModule module in assembly.Modules)
                {
                    foreach (ITypeDeclaration typeDeclaration in module.Types)
                    {
                        if (typeDeclaration.Name.Equals(type))
                        {
                            methodIn = typeDeclaration;
                            isExternalType = true;
                            return true;
                        }
                    }
                }
            }
            methodIn = null;
            return false;

        }
        /// <summary>
        /// Irrelevant branches are the branches which do not affect the flow in the modified part interprocedurally.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, BranchingNode> getIrrelevantBranches(InstructionGraph graph)
        {


            //1.. Do a graph search to get all the paths.
            EdgeCollectionCollection paths = graph.Populator.GetAllEdgePaths();

            //      2.. For each path;
            //              2.1 For each node in path;
            //                      if node is branching node and is not reachable to change   
            //                          If another side of the branching node is reached
            //                              Add another side to the irrelevants

            EdgeCollectionCollection.Enumerator i = paths.GetEnumerator();
            // branches collects sides followed later on the same path by a changed vertex.
            // nextBranches holds sides seen since the last change on the current path, and
            // possibleNextBranches collects sides left at the end of a path with no later change.
            Dictionary<string, BranchingNode> branches = new Dictionary<string, BranchingNode>();
            Dictionary<string, BranchingNode> nextBranches = new Dictionary<string, BranchingNode>();
            Dictionary<string, BranchingNode> possibleNextBranches = new Dictionary<string, BranchingNode>();
            while (i.MoveNext())
            {
                //for each path
                EdgeCollection path = i.Current;
                var j = path.GetEnumerator();
                while (j.MoveNext())
                {
                       

                //for each edge in the path
                Edge edge = (Edge)j.Current;
                InstructionVertex source = (InstructionVertex)edge.Source;
                InstructionVertex target = (InstructionVertex)edge.Target;
                FlowToCodeConverter converter = new FlowToCodeConverter();
                
                //if edge->source is a branch
                    if (converter.Convert(source.Instruction.Code) == FlowControl.Cond_Branch)
                    {
                        BranchingNode currentBranchingNode = new BranchingNode(source.ContainingType, source.ContainingMethod, source.Instruction.Offset);
                        // The instruction operand is read as the jump target's offset and mapped
                        // to its vertex; BranchSide later records whether this path took the jump.
                        InstructionVertex gotoBranch = source.Populator.vertexFromOffset((int)source.Instruction.Value);
                        IVertexEnumerable adjacentVertices = source.Populator.Graph.AdjacentVertices(source);
                        IVertexEnumerator adjacentVertexEnumerator = adjacentVertices.GetEnumerator();
                        while (adjacentVertexEnumerator.MoveNext())
                        {
                            InstructionVertex adjacent = (InstructionVertex)adjacentVertexEnumerator.Current;
                            bool sameAsGoto = adjacent.Equals(gotoBranch);
                            bool sameAsTarget = adjacent.Equals(target);

                        }
                        // NextOffset is the side this path takes; the loop below sets
                        // NotNextOffset to the other successor's offset.
                        currentBranchingNode.NextOffset = target.Instruction.Offset;

                        // A branch with more than two successors stops the whole walk with an
                        // exception.
                        if (source.Populator.Graph.OutDegree(source) > 2)
                            throw new NotImplementedException("Not Implemented for switch type branching nodes");
                        IEdgeCollection branchEdges = source.Populator.Graph.OutEdges(source);
                        IEdgeEnumerator branchEdgeEnumerator = branchEdges.GetEnumerator();
                        while (branchEdgeEnumerator.MoveNext())
                        {
                            Edge branchEdge = (Edge)branchEdgeEnumerator.Current;
                            //         set the side that is not next as notnext by checking branch instruction of the given edge
                            if (((InstructionVertex)branchEdge.Target).Instruction.Offset != currentBranchingNode.NextOffset)
                            {
                                currentBranchingNode.NotNextOffset = ((InstructionVertex)branchEdge.Target).Instruction.Offset;

                            }
                        }
                        //         setBranchside by checking if goto offset == target.Instruction
                        if (gotoBranch.Equals(target))
                        {
                            currentBranchingNode.BranchSide = true;

                        }
                        else
                            currentBranchingNode.BranchSide = false;

                        // Within one path each branch side is queued once, even inside loops.
                        if (!nextBranches.ContainsKey(currentBranchingNode.ToString()))
                            nextBranches.Add(currentBranchingNode.ToString(), currentBranchingNode);

                    }
                    // A changed source vertex, including a changed branch vertex itself, promotes
                    // every side queued since the previous change into branches.
                    if (source.IsChanged)
                    {
                        foreach (BranchingNode b in nextBranches.Values)
                        {
                            if (!branches.ContainsKey(b.ToString()))
                                branches.Add(b.ToString(), b);
                        }
                       

                        nextBranches = new Dictionary<string, BranchingNode>();
                    }

                }
                // At the end of a path, sides still queued had no later change on that path.
                foreach (BranchingNode b in nextBranches.Values)
                {
                    if (!branches.ContainsKey(b.ToString()) && !possibleNextBranches.ContainsKey(b.ToString()))
                        possibleNextBranches.Add(b.ToString(), b);
                }
             
                nextBranches = new Dictionary<string, BranchingNode>();

            }

            // A side seen without a following change on one path but with one on a later path is
            // dropped. The result holds only sides never followed by a change on any enumerated
            // path.
            List<BranchingNode> tobeRemovedfrompossibleNextBranches = new List<BranchingNode>();
            foreach (BranchingNode b in possibleNextBranches.Values)
            {
                if (branches.ContainsKey(b.ToString()))
                    tobeRemovedfrompossibleNextBranches.Add(b);
            }
            foreach (BranchingNode b in tobeRemovedfrompossibleNextBranches)
            {
                possibleNextBranches.Remove(b.ToString());
            }
            return possibleNextBranches;

           

            


        }

        /// <summary>
        /// Unit weights make any finite Dijkstra distance mean the vertex is reachable. A branch
        /// with infinite distance to every changed vertex goes into irrelevantNodes.
        /// </summary>
        private void doesPathExist(InstructionGraph g,Reflector.Graph.Graphs.InstructionVertex u, Reflector.Graph.Graphs.InstructionVertex t)
        {
            HashSet<Reflector.Graph.Graphs.InstructionVertex> branchingNodes = g.Branches;
            HashSet<Reflector.Graph.Graphs.InstructionVertex> changedVertices = g.ChangedVertices;
            // Every edge gets weight one, so distances count edges and only finiteness matters.
            QuickGraph.Collections.EdgeDoubleDictionary weights = new EdgeDoubleDictionary();


            foreach (QuickGraph.Edge e in g.Edges)
            {
                weights.Add(e, 1);
            }


            List<InstructionVertex> irrelevantNodes = new List<InstructionVertex>();

            //Find out all the branch inctructions for which the distance from the changes nodes is infinity
            foreach (InstructionVertex v in branchingNodes)
            {
                DijkstraShortestPathAlgorithm shortestPathD;
                VertexDoubleDictionary distancesD;

                // A new algorithm object for each branch, computed from that branch.
                shortestPathD = new DijkstraShortestPathAlgorithm(g, weights);


                shortestPathD.Compute(v);

                distancesD = shortestPathD.Distances;

                bool isChanged = false;
                foreach (InstructionVertex ch in changedVertices)
                {
                    if (!double.IsInfinity(distancesD[ch]))
                    {
                        isChanged = true;

                        break;
                    }
                }

                if (!isChanged)
                    irrelevantNodes.Add(v);

            }
        }
        /// <summary>
        /// The same test as doesPathExist, using depth-first searches instead. For each branch
        /// vertex, every changed vertex is tried as a target with a reset search, and branches that
        /// reach none are collected in irrelevantNodes.
        /// </summary>
        private void findPathUsingDFS(InstructionGraph g, InstructionVertex u, InstructionVertex t)
        {
            HashSet<Reflector.Graph.Graphs.InstructionVertex> branchingNodes = g.Branches;
            HashSet<Reflector.Graph.Graphs.InstructionVertex> changedVertices = g.ChangedVertices;

            List<InstructionVertex> irrelevantNodes = new List<InstructionVertex>();
            DepthFirstSearch depthFirstSearch = new DepthFirstSearch(g);

            //Find out all the branch inctructions from which no changed node can be reached
            foreach (InstructionVertex v in branchingNodes)
            {
                bool isPathExist = false;
                foreach (InstructionVertex ch in changedVertices)
                {
                    List<InstructionVertex> path = new List<InstructionVertex>();
                    depthFirstSearch.resetDFS();
                    depthFirstSearch.findPath(v, ch, path);
                    if (depthFirstSearch.pathExists)
                    {
                        isPathExist = true;
                        break;
                    }



                }
                
                if (!isPathExist)
                    irrelevantNodes.Add(v);

            }
        }

        /// <summary>
        /// Dijkstra form of the reachability test: distances are computed from v over the weights
        /// the algorithm was built with, and any finite distance to a changed vertex means
        /// reachable. With no changed vertices it returns false.
        /// </summary>
        private bool isReachableToChangedRegion(InstructionGraph g, InstructionVertex v, DijkstraShortestPathAlgorithm dijkstra)
        {
            dijkstra.Compute(v);
            VertexDoubleDictionary distances = dijkstra.Distances;
            bool isReachable = false;
            foreach (InstructionVertex changed in g.ChangedVertices)
            {
                if (!double.IsInfinity(distances[changed]))
                {
                    isReachable = true;
                    break;
                }
            }
            return isReachable;
        }

        /// <summary>
        /// Dijkstra-based counterpart of getIrrelevantBranchesInGraphUsingDFS. A branch that
        /// reaches no change gets both sides irrelevant. Otherwise edge1 is cut; if the change
        /// becomes unreachable, the edge1 side is relevant, the edge2 side irrelevant, and edge2 is
        /// not tested. If not, edge1 is restored and edge2 cut, with the mirror outcome, or both
        /// sides relevant when a change is still reachable. Branches whose degree is not two throw.
        /// </summary>
        private HashSet<String> getIrrelevantBranchesInGraphUsigDijkstra(InstructionGraph g)
        {
            HashSet<Reflector.Graph.Graphs.InstructionVertex> branchingNodes = g.Branches;
            HashSet<Reflector.Graph.Graphs.InstructionVertex> changedVertices = g.ChangedVertices;
            HashSet<String> irrelevantBranches = new HashSet<string>();
            // Kept in step with g: each cut edge leaves the map, and each re-added edge enters it
            // with weight one.
            QuickGraph.Collections.EdgeDoubleDictionary weights = new EdgeDoubleDictionary();


            foreach (QuickGraph.Edge e in g.Edges)
            {
                weights.Add(e, 1);
            }
                    DijkstraShortestPathAlgorithm shortestPathD;

                    // One algorithm object is reused; isReachableToChangedRegion recomputes
                    // distances from v on every call.
                    shortestPathD = new DijkstraShortestPathAlgorithm(g, weights);
                    foreach (InstructionVertex v in branchingNodes)
                    {
                        if (v.Populator.Graph.OutDegree(v) > 2)
                            throw new NotImplementedException("Not implemented for graph with max degree more than 2");
                        if (v.Populator.Graph.OutDegree(v) < 2)
                            throw new NotImplementedException("Unexpected Error: Branching node has less than 2 branches");

                    //no changed node is reachable from the branch, both sides are irrelevant
                    if (!isReachableToChangedRegion(g,v,shortestPathD))
                    {
                        int nextOffset = 0;
                        int notNextOffset = 0;
                        int count = 0;
                        foreach (Edge e in g.OutEdges(v))
                        {
                            InstructionVertex target = (InstructionVertex)e.Target;
                            if (count++ == 0)
                                nextOffset = target.Instruction.Offset;
                            else
                                notNextOffset = target.Instruction.Offset;
                        }
                        AddIrrelevantBranch(irrelevantBranches, v, nextOffset, notNextOffset);
                        AddIrrelevantBranch(irrelevantBranches, v, notNextOffset, nextOffset);
                    }
                    else
                    {

                        IEdgeEnumerator outEdges = g.OutEdges(v).GetEnumerator();
                        Edge edge1 = null;
                        Edge edge2 = null;
                        int count = 0; ;
                        while (outEdges.MoveNext())
                        {
                            if (count++ == 0)
                                edge1 = (Edge)outEdges.Current;
                            else
                                edge2 = (Edge)outEdges.Current;
                        }

                        //Node that will be reached before the branch is removed
                        InstructionVertex nextVertexAfterBranch = (InstructionVertex) edge1.Target;
                        
                        //now remove edge1                      
                        weights.Remove(edge1);
                        // Cutting edge1 leaves edge2 as v's only exit for the test that follows.
                        g.RemoveEdge(edge1);
                        if (g.OutDegree(v) != 1)
                            throw new Exception("Degree of v expected to Be 1");
                        shortestPathD.Compute(v);
                        if (!isReachableToChangedRegion(g, v, shortestPathD))
                        {
                            AddRelevantBranch(relevantBranches, v, ((InstructionVertex)edge1.Target).Instruction.Offset, ((InstructionVertex)edge2.Target).Instruction.Offset);
                            AddIrrelevantBranch(irrelevantBranches, v, ((InstructionVertex)edge2.Target).Instruction.Offset, ((InstructionVertex) edge1.Target).Instruction.Offset);
                            // AddEdge returns a new edge object, and that object is what receives
                            // a weight entry.
                            Edge e = g.AddEdge(v, nextVertexAfterBranch); 
                            weights.Add(e, 1);
                            if (v.Populator.Graph.OutDegree(v) != 2)
                                throw new Exception("Degree of v expected to Be 2");
                        }
                        else
                        {
                            Edge e = g.AddEdge(v, nextVertexAfterBranch);
                            weights.Add(e, 1);


                            //now remove edge2
                            weights.Remove(edge2);
                            g.RemoveEdge(edge2);
                            nextVertexAfterBranch = (InstructionVertex) edge2.Target;
                            if (g.OutDegree(v) != 1)
                                throw new Exception("Degree of v expected to Be 1");
                            if (!isReachableToChangedRegion(g, v, shortestPathD))
                            {
                                AddRelevantBranch(relevantBranches, v, ((InstructionVertex)edge2.Target).Instruction.Offset, ((InstructionVertex)edge1.Target).Instruction.Offset);
                                AddIrrelevantBranch(irrelevantBranches, v, ((InstructionVertex)edge1.Target).Instruction.Offset, ((InstructionVertex) edge2.Target).Instruction.Offset);
                                e = g.AddEdge(v, nextVertexAfterBranch);
                                weights.Add(e, 1);
                                if (g.OutDegree(v) != 2)
                                    throw new Exception("Degree of v expected to Be 2");
                            }
                            else
                            {
                                AddRelevantBranch(relevantBranches, v, ((InstructionVertex)edge1.Target).Instruction.Offset, ((InstructionVertex)edge2.Target).Instruction.Offset);
                                AddRelevantBranch(relevantBranches, v, ((InstructionVertex)edge2.Target).Instruction.Offset, ((InstructionVertex) edge1.Target).Instruction.Offset);
                                e = g.AddEdge(v, nextVertexAfterBranch);
                                weights.Add(e, 1);

                            }
                        }
                    }
                }
            
            return irrelevantBranches;
        }

        /// <summary>
        /// Walks one edge path and appends a BranchingNode for each conditional branch on it. Each
        /// node is tagged with currentType and currentMethod, with the side taken as NextOffset,
        /// the other successor as NotNextOffset, and BranchSide true when the taken side is the
        /// jump target. A call into a resolvable type is resolved, and every edge path of the
        /// callee's newly built graph is walked recursively into the same list. Repeated branches
        /// are appended again.
        /// </summary>
        private void FindIrrelevantBranchesInPath(EdgeCollection currentPath, List<BranchingNode> branchesInCurrentPath)
        {
            EdgeCollection.Enumerator i = currentPath.GetEnumerator();
            while (i.MoveNext())
            {
                Edge edge = (Edge)i.Current;
                InstructionVertex source = ((InstructionVertex)edge.Source);
                InstructionVertex target = ((InstructionVertex)edge.Target);
                FlowToCodeConverter converter = new FlowToCodeConverter();
                //branching node check
                if (converter.Convert((source.Instruction.Code)) == FlowControl.Cond_Branch)
                {

                    BranchingNode currentBranchingNode = new BranchingNode(currentType, currentMethod, source.Instruction.Offset);
                    InstructionVertex gotoBranch = source.Populator.vertexFromOffset((int)source.Instruction.Value);
                    currentBranchingNode.NextOffset = target.Instruction.Offset;

                    if (source.Populator.Graph.OutDegree(source) > 2)
                        throw new NotImplementedException("Not Implemented for switch type branching nodes");
                    IEdgeCollection branchEdges = source.Populator.Graph.OutEdges(source);
                    IEdgeEnumerator branchEdgeEnumerator = branchEdges.GetEnumerator();
                    while (branchEdgeEnumerator.MoveNext())
                    {
                        Edge branchEdge = (Edge)branchEdgeEnumerator.Current;
                        //         set the side that is not next as notnext by checking branch instruction of the given edge
                        if (((InstructionVertex)branchEdge.Target).Instruction.Offset != currentBranchingNode.NextOffset)
                        {
                            currentBranchingNode.NotNextOffset = ((InstructionVertex)branchEdge.Target).Instruction.Offset;
                        }
                    }
                    //         setBranchside by checking if goto offset == target.Instruction
                    if (gotoBranch.Equals(target))
                    {
                        currentBranchingNode.BranchSide = true;

                    }
                    else
                        currentBranchingNode.BranchSide = false;

                    branchesInCurrentPath.Add(currentBranchingNode);


                }
                //method handling
                else
                {
                    if (converter.Convert((source.Instruction.Code)) == FlowControl.Call)
                    {
                        string methodName = source.Instruction.Value + "";
                        // Resolves the callee like generateInterProCeduralGraph does, but a
                        // non-constructor method missing from its type throws instead of being
                        // looked up in the base type.
                        string calledMethod = Utils.GetTypeFromCallInstruction(source.Instruction.Value + "");

                        ITypeDeclaration methodIn;

                        bool isTypeDeclared = GetType(calledMethod, out methodIn);
                        if (!isTypeDeclared)
                            continue;
                        String method = Utils.GetMethofFromCallInstruction(source.Instruction.Value + "");
                        List<String> args = Utils.GetMethodArgsFromCallInstruction(source.Instruction.Value + "");
                        IMethodDeclaration calledMethodD;
                        bool isMethodinType = GetMethodInType(method, methodIn, args, out calledMethodD);
                        if (!isMethodinType)
                        {
                            if (method.Equals("ctor"))
                                continue;
                            throw new Exception("Method " + method + " not in Class" + methodIn.Name + " To Be implemented: Search in Base Class");
                        }
                        if (calledMethodD == null)
                            throw new Exception("Null Method Not Expected here");
                        currentMethod = calledMethodD;
                        currentType = methodIn;
                        // The diff lookup runs for every resolved callee here, including types
                        // from referenced assemblies.
                        List<int> changedOffsets = getChangedOffsetsInCalledMethod(calledMethodD);
                        InstructionGraphPopulator pop = new InstructionGraphPopulator(null, calledMethodD.Name, changedOffsets);
                        InstructionGraph tempG = pop.BuildGraphFromMethod(calledMethodD);
                        EdgeCollectionCollection tempEsges = pop.GetAllEdgePaths();
                        EdgeCollectionCollection.Enumerator calleraEdges = tempEsges.GetEnumerator();
                        // currentGraphPopulator, currentMethod and currentType now refer to the
                        // callee.
                        currentGraphPopulator = pop;
                        while (calleraEdges.MoveNext())
                        {
                            EdgeCollection current = (EdgeCollection)calleraEdges.Current;
                            FindIrrelevantBranchesInPath(current, branchesInCurrentPath);
                        }
                    }
                }
            }
        }
    }
}

// Stand-in for the exploration engine itself (Microsoft.ExtendedReflection.Reasoning.ExecutionNodes,
// .Coverage, Microsoft.Pex.Engine.*, Microsoft.Pex.Graphs): execution nodes, built-in search
// frontiers as plain queues, the frontier manager, the search graph, and PexExplorationEngine,
// which loads packages and runs the paths that its caller describes.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ExtendedReflection.Collections;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Coverage;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Interpretation.Interpreter.Monitoring;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.ExtendedReflection.Utilities;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Engine.SearchFrontiers;

namespace Microsoft.ExtendedReflection.Coverage
{
    public interface IMethodBranchCoverage
    {
        int GetHits(int offset);
    }

    public interface IBranchCoverage
    {
        IFiniteMap<Method, IMethodBranchCoverage> CoveredMethods { get; }
        int GetHits(CodeLocation location);
    }

    /// <summary>Hits per code location, grouped by method.</summary>
    public sealed class BranchCoverage : IBranchCoverage
    {
        sealed class MethodCoverage : IMethodBranchCoverage
        {
            public readonly Dictionary<int, int> Hits = new Dictionary<int, int>();
            public int GetHits(int offset) { int hits; Hits.TryGetValue(offset, out hits); return hits; }
        }

        private readonly SafeDictionary<Method, IMethodBranchCoverage> methods = new SafeDictionary<Method, IMethodBranchCoverage>();
        private readonly Dictionary<MethodDefinition, Method> byDefinition = new Dictionary<MethodDefinition, Method>();

        public void Hit(Method method, int offset)
        {
            Method key;
            if (!byDefinition.TryGetValue(method.Definition, out key))
            {
                byDefinition[method.Definition] = key = method;
                methods.Add(key, new MethodCoverage());
            }
            var coverage = (MethodCoverage)methods[key];
            coverage.Hits[offset] = coverage.GetHits(offset) + 1;
        }

        public IFiniteMap<Method, IMethodBranchCoverage> CoveredMethods { get { return methods; } }

        public int GetHits(CodeLocation location)
        {
            Method method;
            return location.Method != null && byDefinition.TryGetValue(location.Method, out method) ? methods[method].GetHits(location.Offset) : 0;
        }
    }
}

namespace Microsoft.ExtendedReflection.Reasoning.ExecutionNodes
{
    public interface IExecutionNode
    {
        int UniqueIndex { get; }
        CodeLocation CodeLocation { get; }
        ICallStackTrace CallStackTrace { get; }
        CodeBranch InCodeBranch { get; }
        IFiniteSet<CodeBranch> OutCodeBranches { get; }
        IFiniteMap<Term, IExecutionNode> Successors { get; }
        IBranchCoverage BranchCoverage { get; }
    }
}

namespace Microsoft.Pex.Engine.ExecutionNodes
{
    public sealed class CallStackTrace : ICallStackTrace
    {
        public CallStackTrace(params Method[] frames) { Frames = frames; }
        public IEnumerable<Method> Frames { get; }
        public override string ToString() { return string.Join(" > ", Frames); }
    }

    /// <summary>A node of the execution tree, with its successors by branch condition.</summary>
    public sealed class ExecutionNode : IExecutionNode
    {
        private static int nextIndex;
        private readonly SafeDictionary<Term, IExecutionNode> successors = new SafeDictionary<Term, IExecutionNode>();
        private readonly SafeSet<CodeBranch> outCodeBranches = new SafeSet<CodeBranch>();

        public ExecutionNode(CodeLocation location, ICallStackTrace callStackTrace, CodeBranch inCodeBranch)
        {
            UniqueIndex = ++nextIndex;
            CodeLocation = location;
            CallStackTrace = callStackTrace;
            InCodeBranch = inCodeBranch;
            BranchCoverage = new BranchCoverage();
        }

        public int UniqueIndex { get; }
        public CodeLocation CodeLocation { get; }
        public ICallStackTrace CallStackTrace { get; }
        public CodeBranch InCodeBranch { get; }
        public IFiniteSet<CodeBranch> OutCodeBranches { get { return outCodeBranches; } }
        public IFiniteMap<Term, IExecutionNode> Successors { get { return successors; } }
        public IBranchCoverage BranchCoverage { get; set; }

        /// <summary>The successor reached when the condition holds.</summary>
        public void AddSuccessor(Term condition, ExecutionNode successor)
        {
            successors.Add(condition, successor);
            outCodeBranches.Add(successor.InCodeBranch);
        }

        public override string ToString() { return "n" + UniqueIndex + "@" + CodeLocation; }
    }

    public interface IPexCurrentExecutionNodeProvider
    {
        IExecutionNode Current { get; }
        IEnumerable<IExecutionNode> ReversedNodes { get; }
    }

    public sealed class PexInputModel
    {
        public IExecutionNode ParentOfTarget { get; set; }
        public Model Model { get; set; }
    }

    public interface IPexInputModelProvider
    {
        PexInputModel InputModel { get; }
    }

    public interface IVisualExecutionGraph
    {
        IEnumerable<IExecutionNode> Nodes { get; }
    }
}

namespace Microsoft.Pex.Engine.SearchFrontiers
{
    public delegate IPexSearchFrontier PexLocatedInnerFrontierFactory<T>(T location);

    public interface IPexSearchFrontier
    {
        void Add(IExecutionNode node);
        void Remove(IExecutionNode node, bool used);
        bool TryRemove(out IExecutionNode node);
        void LocationUpdated(IExecutionNode node);
        bool Contains(IExecutionNode node);
        int SkipMany();
        bool HasContent { get; }
        bool IsProgressing { get; }
        void DumpStatistics(DumpTreeWriter writer, int depth);
    }

    public interface IPexSearchFrontierManager
    {
        bool DontUseFittestFrontier { set; }
        void SetMainSearchFrontier(Factory<IPexSearchFrontier> factory);
        void AddRoundRobinSearchFrontier(Factory<IPexSearchFrontier> factory);
    }

    public interface IPexBuiltinSearchFrontiers
    {
        IPexSearchFrontier Default(Random random);
        IPexSearchFrontier DefaultRoundRobin(Random random, IEnumerable<IPexSearchFrontier> others, bool includeFittest);
        IPexSearchFrontier Alternate(IPexSearchFrontier[] frontiers);
        IPexSearchFrontier CallStackTracePrioritized(Random random, PexLocatedInnerFrontierFactory<ICallStackTrace> innerFactory);
        IPexSearchFrontier CodeLocationPrioritized(Random random, object filter, PexLocatedInnerFrontierFactory<CodeLocation> innerFactory);
        IPexSearchFrontier IterativeDeepening(Random random);
    }

    /// <summary>First in, first out: every built-in frontier of this stand-in is one of these.</summary>
    public sealed class QueueSearchFrontier : IPexSearchFrontier
    {
        private readonly List<IExecutionNode> nodes = new List<IExecutionNode>();

        public void Add(IExecutionNode node) { if (!nodes.Contains(node)) nodes.Add(node); }
        public void Remove(IExecutionNode node, bool used) { nodes.Remove(node); }
        public bool TryRemove(out IExecutionNode node)
        {
            node = nodes.FirstOrDefault();
            if (node == null)
                return false;
            nodes.RemoveAt(0);
            return true;
        }
        public void LocationUpdated(IExecutionNode node) { }
        public bool Contains(IExecutionNode node) { return nodes.Contains(node); }
        public int SkipMany() { return 0; }
        public bool HasContent { get { return nodes.Count > 0; } }
        public bool IsProgressing { get { return false; } }
        public void DumpStatistics(DumpTreeWriter writer, int depth) { writer.EndNode(writer.StartNode("queue of " + nodes.Count)); }
    }

    /// <summary>Holds each node in every inner frontier and takes turns handing one out.</summary>
    public sealed class RoundRobinSearchFrontier : IPexSearchFrontier
    {
        private readonly IPexSearchFrontier[] frontiers;
        private int turn;

        public RoundRobinSearchFrontier(IPexSearchFrontier[] frontiers) { this.frontiers = frontiers; }

        public void Add(IExecutionNode node) { foreach (var f in frontiers) f.Add(node); }
        public void Remove(IExecutionNode node, bool used) { foreach (var f in frontiers) if (f.Contains(node)) f.Remove(node, used); }
        public bool TryRemove(out IExecutionNode node)
        {
            for (int i = 0; i < frontiers.Length; i++)
            {
                var frontier = frontiers[turn++ % frontiers.Length];
                if (frontier.TryRemove(out node))
                {
                    Remove(node, true);
                    return true;
                }
            }
            node = null;
            return false;
        }
        public void LocationUpdated(IExecutionNode node) { foreach (var f in frontiers) if (f.Contains(node)) f.LocationUpdated(node); }
        public bool Contains(IExecutionNode node) { return frontiers.Any(f => f.Contains(node)); }
        public int SkipMany() { return 0; }
        public bool HasContent { get { return frontiers.Any(f => f.HasContent); } }
        public bool IsProgressing { get { return false; } }
        public void DumpStatistics(DumpTreeWriter writer, int depth) { foreach (var f in frontiers) f.DumpStatistics(writer, depth + 1); }
    }

    /// <summary>
    /// In this stub every method ignores all of its arguments, including the random source, the
    /// other and inner frontiers, the factories and the filter, and returns a new empty first-in,
    /// first-out queue. In Pex, by contrast, the built-in frontiers are built from the frontiers
    /// and factories passed to them.
    /// </summary>
    public sealed class PexBuiltinSearchFrontiers : IPexBuiltinSearchFrontiers
    {
        public IPexSearchFrontier Default(Random random) { return new QueueSearchFrontier(); }
        public IPexSearchFrontier DefaultRoundRobin(Random random, IEnumerable<IPexSearchFrontier> others, bool includeFittest) { return new QueueSearchFrontier(); }
        public IPexSearchFrontier Alternate(IPexSearchFrontier[] frontiers) { return new QueueSearchFrontier(); }
        public IPexSearchFrontier CallStackTracePrioritized(Random random, PexLocatedInnerFrontierFactory<ICallStackTrace> innerFactory) { return new QueueSearchFrontier(); }
        public IPexSearchFrontier CodeLocationPrioritized(Random random, object filter, PexLocatedInnerFrontierFactory<CodeLocation> innerFactory) { return new QueueSearchFrontier(); }
        public IPexSearchFrontier IterativeDeepening(Random random) { return new QueueSearchFrontier(); }
    }

    /// <summary>
    /// Makes the exploration's frontier: the main one where a package set it, else a round robin
    /// of the built-in fittest frontier (unless switched off) and the ones packages added.
    /// </summary>
    public sealed class PexSearchFrontierManager : IPexSearchFrontierManager
    {
        private Factory<IPexSearchFrontier> main;
        private readonly List<Factory<IPexSearchFrontier>> roundRobin = new List<Factory<IPexSearchFrontier>>();

        public bool DontUseFittestFrontier { get; set; }
        public void SetMainSearchFrontier(Factory<IPexSearchFrontier> factory) { main = factory; }
        public void AddRoundRobinSearchFrontier(Factory<IPexSearchFrontier> factory) { roundRobin.Add(factory); }

        public IPexSearchFrontier CreateFrontier()
        {
            if (main != null)
                return main();
            var frontiers = roundRobin.Select(f => f()).ToList();
            if (!DontUseFittestFrontier)
                frontiers.Insert(0, new QueueSearchFrontier());
            return frontiers.Count == 1 ? frontiers[0] : new RoundRobinSearchFrontier(frontiers.ToArray());
        }
    }
}

namespace Microsoft.Pex.Graphs
{
    /// <summary>Gives each node of the search graph its label.</summary>
    public class SearchGraphBuilder
    {
        private readonly IVisualExecutionGraph graph;

        public SearchGraphBuilder(SearchGraphAttribute owner, IPexExplorationComponent host, IVisualExecutionGraph graph)
        {
            this.graph = graph;
        }

        public IList<KeyValuePair<IExecutionNode, string>> BuildLabels()
        {
            return graph.Nodes.Select(n => new KeyValuePair<IExecutionNode, string>(n, UpdateLabel(n, n.ToString()))).ToList();
        }

        protected virtual string UpdateLabel(IExecutionNode node, string label) { return label; }
    }

    /// <summary>An exploration package that labels the search graph when the exploration ends.</summary>
    public class SearchGraphAttribute : Attribute, IPexExplorationPackage
    {
        public IList<KeyValuePair<IExecutionNode, string>> Labels { get; private set; }

        protected virtual SearchGraphBuilder CreateGraphBuilder(IPexExplorationComponent host, IVisualExecutionGraph visualExecutionGraph)
        {
            return new SearchGraphBuilder(this, host, visualExecutionGraph);
        }

        public string Name { get { return "SearchGraph"; } }
        public void Load(IContainer explorationContainer) { }
        public void Initialize(IPexExplorationEngine host) { }
        public object BeforeExploration(IPexExplorationComponent host) { return null; }
        public void AfterExploration(IPexExplorationComponent host, object data)
        {
            Labels = CreateGraphBuilder(host, host.GetService<IVisualExecutionGraph>()).BuildLabels();
        }
    }
}

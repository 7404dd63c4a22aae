// Working replacement for the decompiler add-ins' statement graphs (Reflector.Graph,
// Reflector.Graph.Graphs): a vertex per statement of a decompiled method and an edge for each way
// control passes between them. Loop back edges are named "iterate", break and continue edges
// "break" and "continue"; the others "next", "true", "false", "case", "try" and "catch".
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using QuickGraph;
using QuickGraph.Concepts;
using Reflector.CodeModel;
using Reflector.Graph.Graphs;

namespace Reflector.CodeModel
{
    public interface IHasIlOffset
    {
        int IlOffset { get; set; }
        int StartIlOffset { get; }
    }
}

namespace Reflector.Graph.Graphs
{
    public class StatementVertex : Vertex
    {
        public StatementVertex(int id, IStatement statement) : base(id) { Statement = statement; }

        public IStatement Statement { get; }

        /// <summary>The invocations of the statement, in the order they run.</summary>
        public List<IStatement> associatedMIList = new List<IStatement>();

        public override string ToString() { return Statement.ToString(); }
    }

    public class StatementEdge : Edge
    {
        public StatementEdge(StatementVertex source, StatementVertex target, string name) : base(source, target) { Name = name; }

        public string Name { get; }
        public new StatementVertex Target { get { return (StatementVertex)base.Target; } }
        public override string ToString() { return Name; }
    }

    public class StatementGraph : BidirectionalGraph
    {
        sealed class Identity : IEqualityComparer<IStatement>
        {
            public bool Equals(IStatement x, IStatement y) { return ReferenceEquals(x, y); }
            public int GetHashCode(IStatement statement) { return RuntimeHelpers.GetHashCode(statement); }
        }

        private readonly Dictionary<IStatement, StatementVertex> vertices = new Dictionary<IStatement, StatementVertex>(new Identity());

        public StatementGraph(IMethodDeclaration method)
        {
            var body = method.Body as IBlockStatement;
            if (body != null)
                Root = AddVertex(body);
        }

        /// <summary>The vertex of the method's body, where control enters.</summary>
        public StatementVertex Root { get; }

        public StatementVertex GetVertex(IStatement statement)
        {
            StatementVertex vertex;
            vertices.TryGetValue(statement, out vertex);
            return vertex;
        }

        public StatementVertex AddVertex(IStatement statement)
        {
            StatementVertex vertex = GetVertex(statement);
            if (vertex == null)
            {
                vertices[statement] = vertex = new StatementVertex(NextId(), statement);
                base.AddVertex(vertex);
            }
            return vertex;
        }

        public StatementEdge AddEdge(StatementVertex source, StatementVertex target, string name)
        {
            return (StatementEdge)AddEdge(new StatementEdge(source, target, name));
        }
    }
}

namespace Reflector.Graph
{
    /// <summary>Adds a vertex for each statement of the method, blocks aside.</summary>
    public class StatementGraphVertexPopulatorVisitor : Visitor
    {
        private readonly StatementGraph graph;

        public StatementGraphVertexPopulatorVisitor(StatementGraph graph) { this.graph = graph; }

        public override void VisitStatement(IStatement value)
        {
            if (value == null)
                return;
            if (!(value is IBlockStatement))
                graph.AddVertex(value);
            base.VisitStatement(value);
        }
    }

    /// <summary>Adds the edges of the method's control flow between the statements' vertices.</summary>
    public class StatementGraphEdgePopulatorVisitor : Visitor
    {
        struct Exit
        {
            public StatementVertex From;
            public string Name;
            public Exit(StatementVertex from, string name) { From = from; Name = name; }
        }

        sealed class Loop
        {
            public StatementVertex Continue;
            public readonly List<Exit> Breaks = new List<Exit>();
        }

        private readonly StatementGraph graph;
        private readonly Stack<Loop> loops = new Stack<Loop>();

        public StatementGraphEdgePopulatorVisitor(StatementGraph graph) { this.graph = graph; }

        public override void VisitMethodDeclaration(IMethodDeclaration value)
        {
            var body = value.Body as IBlockStatement;
            if (body != null && graph.Root != null)
                Flow(body, new List<Exit> { new Exit(graph.Root, "next") });
            base.VisitMethodDeclaration(value);
        }

        void Connect(IEnumerable<Exit> exits, StatementVertex target, string name = null)
        {
            foreach (Exit exit in exits)
                graph.AddEdge(exit.From, target, name ?? exit.Name);
        }

        List<Exit> Flow(IStatement statement, List<Exit> incoming)
        {
            if (statement == null)
                return incoming;
            var block = statement as IBlockStatement;
            if (block != null)
            {
                foreach (IStatement inner in block.Statements)
                    incoming = Flow(inner, incoming);
                return incoming;
            }

            var forStatement = statement as IForStatement;
            if (forStatement != null)
                incoming = Flow(forStatement.Initializer, incoming);
            StatementVertex vertex = graph.AddVertex(statement);
            Connect(incoming, vertex);

            if (statement is IMethodReturnStatement || statement is IThrowExceptionStatement || statement is IGotoStatement)
                return new List<Exit>();
            if (statement is IBreakStatement)
            {
                if (loops.Count > 0) loops.Peek().Breaks.Add(new Exit(vertex, "break"));
                return new List<Exit>();
            }
            if (statement is IContinueStatement)
            {
                Loop loop = loops.FirstOrDefault(l => l.Continue != null);
                if (loop != null) graph.AddEdge(vertex, loop.Continue, "continue");
                return new List<Exit>();
            }
            var condition = statement as IConditionStatement;
            if (condition != null)
                return Flow(condition.Then, new List<Exit> { new Exit(vertex, "true") })
                    .Concat(Flow(condition.Else, new List<Exit> { new Exit(vertex, "false") })).ToList();
            if (statement is IWhileStatement || statement is IDoStatement || statement is IForEachStatement || forStatement != null)
            {
                IBlockStatement body = statement is IWhileStatement ? ((IWhileStatement)statement).Body
                    : statement is IDoStatement ? ((IDoStatement)statement).Body
                    : statement is IForEachStatement ? ((IForEachStatement)statement).Body : forStatement.Body;
                var loop = new Loop();
                StatementVertex increment = forStatement != null && forStatement.Increment != null ? graph.AddVertex(forStatement.Increment) : null;
                loop.Continue = increment ?? vertex;
                loops.Push(loop);
                List<Exit> end = Flow(body, new List<Exit> { new Exit(vertex, "true") });
                loops.Pop();
                if (increment != null)
                {
                    Connect(end, increment);
                    end = new List<Exit> { new Exit(increment, "next") };
                }
                Connect(end, vertex, "iterate");
                return new List<Exit> { new Exit(vertex, "false") }.Concat(loop.Breaks).ToList();
            }
            var switchStatement = statement as ISwitchStatement;
            if (switchStatement != null)
            {
                var loop = new Loop();
                loops.Push(loop);
                var exits = new List<Exit>();
                foreach (ISwitchCase switchCase in switchStatement.Cases)
                    exits.AddRange(Flow(switchCase.Body, new List<Exit> { new Exit(vertex, "case") }));
                loops.Pop();
                if (!switchStatement.Cases.OfType<IDefaultCase>().Any())
                    exits.Add(new Exit(vertex, "default"));
                return exits.Concat(loop.Breaks).ToList();
            }
            var tryStatement = statement as ITryCatchFinallyStatement;
            if (tryStatement != null)
            {
                var exits = Flow(tryStatement.Try, new List<Exit> { new Exit(vertex, "try") });
                foreach (ICatchClause clause in tryStatement.CatchClauses)
                    exits.AddRange(Flow(clause.Body, new List<Exit> { new Exit(vertex, "catch") }));
                return tryStatement.Finally == null ? exits : Flow(tryStatement.Finally, exits);
            }
            if (statement is IUsingStatement)
                return Flow(((IUsingStatement)statement).Body, new List<Exit> { new Exit(vertex, "next") });
            if (statement is ILockStatement)
                return Flow(((ILockStatement)statement).Body, new List<Exit> { new Exit(vertex, "next") });
            return new List<Exit> { new Exit(vertex, "next") };
        }
    }
}

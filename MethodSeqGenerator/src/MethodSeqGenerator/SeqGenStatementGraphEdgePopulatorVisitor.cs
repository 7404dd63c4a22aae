/*
 * Extends Reflector's statement graph edge populator. When visiting method calls and object
 * creations, it first looks up the MethodInvocationHolder stored in SeqGenerator.methodNodes for
 * that expression, then that holder's vertex in the graph, before continuing with the base visit.
 * VisitStatement records the statement being visited before descending.
 */
using Reflector;
using Reflector.CodeModel;

using System.Windows.Forms;

using Reflector.Graph;
using Reflector.Graph.Graphs;


namespace MethodSeqGenerator
{
    class SeqGenStatementGraphEdgePopulatorVisitor: StatementGraphEdgePopulatorVisitor
    {
        private StatementGraph graph = null;

        private IStatement currentStatement = null;

        public SeqGenStatementGraphEdgePopulatorVisitor(StatementGraph graph)
            : base(graph)
        {
            this.graph = graph;
        }

        public override void VisitStatement(IStatement value)
        {
            currentStatement = value;
            base.VisitStatement(value);
        }

        public override void VisitMethodInvokeExpression(IMethodInvokeExpression value)
        {
            // The as cast yields null if the stored entry is not a holder.
            MethodInvocationHolder miTmpObj = SeqGenerator.methodNodes[value] as MethodInvocationHolder;
            StatementVertex sTmpHolder = graph.GetVertex(miTmpObj);

            base.VisitMethodInvokeExpression(value);
        }

        public override void VisitObjectCreateExpression(IObjectCreateExpression value)
        {
            MethodInvocationHolder miTmpObj = SeqGenerator.methodNodes[value] as MethodInvocationHolder;
            StatementVertex sTmpHolder = graph.GetVertex(miTmpObj);

            base.VisitObjectCreateExpression(value);
        }
    }
}

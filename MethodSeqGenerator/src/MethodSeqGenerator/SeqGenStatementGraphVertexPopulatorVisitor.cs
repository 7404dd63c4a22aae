/*
 * Walks a method body, keeping a stack of the enclosing non-block statements and a count of
 * enclosing loops. Each recorded call, object creation or assigned property adds its holder to the
 * graph vertex of its innermost statement, and to SeqGenerator.methodNodes keyed by the expression
 * object. VisitAssignExpression reads those holders back to name a call's returned variable or to
 * store a property's assigned value, so the nested visits must record before it looks them up.
 * Statements whose recorded return type matches a search string are gathered in the static
 * SeqGenerator.searchStringToNodes.
 */
using System.Collections.Generic;
using Reflector.CodeModel;
using Reflector.Graph;
using Reflector.Graph.Graphs;

namespace MethodSeqGenerator
{
    /// <summary>
    /// Populates the statement graph and records, for each method invocation, object creation and
    /// property assignment, a MethodInvocationHolder on the vertex of its statement, in the order
    /// they run, with the loop nesting depth. A statement whose call returns a searched type is
    /// filed under that search string.
    /// </summary>
    class SeqGenStatementGraphVertexPopulatorVisitor : StatementGraphVertexPopulatorVisitor
    {
        private readonly StatementGraph graph;
        private readonly List<string> searchStrings;
        /// <summary>
        /// The innermost non-block statement is on top, and Record attaches holders to it: a call
        /// inside the condition of an if statement goes to that if statement.
        /// </summary>
        private readonly Stack<IStatement> statements = new Stack<IStatement>();
        /// <summary>
        /// Counts the while, do, for and foreach statements around the current visit; a call in a
        /// for loop inside a while loop is recorded with depth 2.
        /// </summary>
        private int nestingDepth = 0;
        /// <summary>
        /// Compared by reference, so only this exact property expression is recorded as assigned;
        /// it is overwritten by the next assignment rather than cleared.
        /// </summary>
        private IExpression assignTarget;

        public SeqGenStatementGraphVertexPopulatorVisitor(StatementGraph graph, List<string> searchStrings)
            : base(graph)
        {
            this.graph = graph;
            this.searchStrings = searchStrings;
        }

        public override void VisitStatement(IStatement value)
        {
            // Blocks and null are not pushed, so holders land on the statement itself and not on
            // the braces around it.
            if (value == null || value is IBlockStatement)
            {
                base.VisitStatement(value);
                return;
            }
            statements.Push(value);
            base.VisitStatement(value);
            statements.Pop();
        }

        public override void VisitWhileStatement(IWhileStatement value)
        {
            // Incremented before and decremented after the base visit so the count stays balanced
            // on return; the other loop visitors keep the same pattern.
            nestingDepth++;
            base.VisitWhileStatement(value);
            nestingDepth--;
        }

        public override void VisitDoStatement(IDoStatement value)
        {
            nestingDepth++;
            base.VisitDoStatement(value);
            nestingDepth--;
        }

        public override void VisitForStatement(IForStatement value)
        {
            nestingDepth++;
            base.VisitForStatement(value);
            nestingDepth--;
        }

        public override void VisitForEachStatement(IForEachStatement value)
        {
            nestingDepth++;
            base.VisitForEachStatement(value);
            nestingDepth--;
        }

        /// <summary>
        /// The value is visited before the target, as it runs first. A call's result assigned to a
        /// variable takes that variable's name; a property assignment records the value assigned.
        /// </summary>
        public override void VisitAssignExpression(IAssignExpression value)
        {
            VisitExpression(value.Expression);
            // Set between the two visits, so a property read inside the assigned value is not
            // taken for the target.
            assignTarget = value.Target;
            VisitExpression(value.Target);

            // A holder is found only if the visit above recorded the value: for x = Foo(), Foo's
            // return value takes the name x, with a declaration giving its own name and a
            // reference resolved to the declared variable's name.
            MethodInvocationHolder produced = SeqGenerator.methodNodes[value.Expression] as MethodInvocationHolder;
            if (produced != null)
            {
                IVariableDeclarationExpression declaration = value.Target as IVariableDeclarationExpression;
                IVariableReferenceExpression reference = value.Target as IVariableReferenceExpression;
                if (declaration != null)
                    produced.returnType.setVarName(declaration.Variable.Name);
                else if (reference != null)
                    produced.returnType.setVarName(reference.Variable.Resolve().Name);
            }

            MethodInvocationHolder property = SeqGenerator.methodNodes[value.Target] as MethodInvocationHolder;
            if (property != null && property.bPropertyReference)
                property.propertyReferenceValue = value.Expression.ToString();
        }

        public override void VisitMethodInvokeExpression(IMethodInvokeExpression value)
        {
            // The base runs first, so calls in the receiver or arguments are recorded before this
            // one: for a(b()) the list gets b, then a.
            base.VisitMethodInvokeExpression(value);
            if (value.Method is IMethodReferenceExpression)
                Record(value, new MethodInvocationHolder(value));
        }

        public override void VisitObjectCreateExpression(IObjectCreateExpression value)
        {
            base.VisitObjectCreateExpression(value);
            if (value.Constructor != null)
                Record(value, new MethodInvocationHolder(value));
        }

        /// <summary>Only the property an assignment sets is recorded; reads are left out.</summary>
        public override void VisitPropertyReferenceExpression(IPropertyReferenceExpression value)
        {
            base.VisitPropertyReferenceExpression(value);
            if (value == assignTarget)
                Record(value, new MethodInvocationHolder(value));
        }

        private void Record(IExpression expression, MethodInvocationHolder holder)
        {
            // Expressions met outside any pushed statement are not recorded at all.
            if (statements.Count == 0)
                return;
            IStatement statement = statements.Peek();
            holder.nestingDepth = nestingDepth;
            // The expression object is the key that VisitAssignExpression looks up after visiting
            // its parts.
            SeqGenerator.methodNodes[expression] = holder;
            graph.AddVertex(statement).associatedMIList.Add(holder);

            // Only an exact match of the returned type name counts. The set is created on the
            // first match and, being a HashSet, holds a statement once however many of its calls
            // match.
            string returned = holder.returnType.getTypeName();
            if (searchStrings.Contains(returned))
            {
                HashSet<IStatement> nodes = SeqGenerator.searchStringToNodes[returned] as HashSet<IStatement>;
                if (nodes == null)
                {
                    nodes = new HashSet<IStatement>();
                    SeqGenerator.searchStringToNodes[returned] = nodes;
                }
                nodes.Add(statement);
            }
        }
    }
}

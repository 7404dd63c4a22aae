// Working replacement for the compiler infrastructure's mutators (Microsoft.Cci.MutableCodeModel):
// they walk the code model of a module and call a virtual Visit overload for each node, which
// derived mutators override to rewrite it.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Cci.MutableCodeModel
{
    public class CodeMutator
    {
        protected readonly IMetadataHost host;
        protected readonly ISourceLocationProvider sourceLocationProvider;
        /// <summary>While set, the children of the node being visited are not visited.</summary>
        protected bool stopTraversal;
        private ITypeDefinition currentType;
        private IMethodDefinition currentMethod;
        private IUnitNamespace currentNamespace;

        public CodeMutator(IMetadataHost host) : this(host, null) { }

        public CodeMutator(IMetadataHost host, ISourceLocationProvider sourceLocationProvider)
        {
            this.host = host;
            this.sourceLocationProvider = sourceLocationProvider;
        }

        public ITypeDefinition GetCurrentType() { return currentType; }
        public IMethodDefinition GetCurrentMethod() { return currentMethod; }
        public IUnitNamespace GetCurrentNamespace() { return currentNamespace; }

        /// <summary>Visits the types of the module: of each, its fields, then its methods and their bodies.</summary>
        public virtual IModule Visit(IModule module)
        {
            var mutable = module as Module;
            if (mutable == null)
                return module;
            currentNamespace = mutable.UnitNamespaceRoot;
            mutable.UnitNamespaceRoot.Members = Visit(mutable.UnitNamespaceRoot.Members);
            return module;
        }

        public virtual List<INamespaceMember> Visit(List<INamespaceMember> namespaceMembers)
        {
            for (int i = 0; i < namespaceMembers.Count; i++)
                namespaceMembers[i] = Visit(namespaceMembers[i]);
            return namespaceMembers;
        }

        public virtual INamespaceMember Visit(INamespaceMember namespaceMember)
        {
            var type = namespaceMember as TypeDefinition;
            // Only a TypeDefinition at the top of the root namespace is visited; nested namespaces
            // and nested types are not entered, unlike the library's mutator, which walks them.
            if (type == null || stopTraversal)
                return namespaceMember;
            currentType = type;
            type.Fields = Visit(type.Fields);
            type.Methods = Visit(type.Methods);
            return namespaceMember;
        }

        public virtual List<IFieldDefinition> Visit(List<IFieldDefinition> fieldDefinitions)
        {
            for (int i = 0; i < fieldDefinitions.Count; i++)
                fieldDefinitions[i] = Visit(fieldDefinitions[i]);
            return fieldDefinitions;
        }

        public virtual IFieldDefinition Visit(IFieldDefinition fieldDefinition) { return fieldDefinition; }

        public virtual List<IMethodDefinition> Visit(List<IMethodDefinition> methodDefinitions)
        {
            for (int i = 0; i < methodDefinitions.Count; i++)
                methodDefinitions[i] = Visit(methodDefinitions[i]);
            return methodDefinitions;
        }

        /// <summary>
        /// Only the body is visited here; the parameters and return type are left alone, while the
        /// library's mutator visits those too.
        /// </summary>
        public virtual IMethodDefinition Visit(IMethodDefinition methodDefinition)
        {
            var method = methodDefinition as MethodDefinition;
            if (method == null || stopTraversal)
                return methodDefinition;
            currentMethod = method;
            method.Body = Visit(method.Body);
            return method;
        }

        /// <summary>Visits the block of a body translated into code; a body kept as IL is left alone.</summary>
        public virtual IMethodBody Visit(IMethodBody methodBody)
        {
            var body = methodBody as SourceMethodBody;
            var block = body == null ? null : body.Block as BlockStatement;
            if (block != null)
                body.Block = Visit(block);
            return methodBody;
        }

        public virtual IBlockStatement Visit(BlockStatement blockStatement)
        {
            blockStatement.Statements = Visit(blockStatement.Statements);
            return blockStatement;
        }

        public virtual List<IStatement> Visit(List<IStatement> statements)
        {
            for (int i = 0; i < statements.Count; i++)
                statements[i] = Visit(statements[i]);
            return statements;
        }

        /// <summary>
        /// Statements of any kind other than these eight come back unvisited, with their children
        /// untouched; the library's mutator visits every kind of statement.
        /// </summary>
        public virtual IStatement Visit(IStatement statement)
        {
            if (statement == null || stopTraversal) return statement;
            if (statement is BlockStatement) return Visit((BlockStatement)statement);
            if (statement is ExpressionStatement) return Visit((ExpressionStatement)statement);
            if (statement is ConditionalStatement) return Visit((ConditionalStatement)statement);
            if (statement is ReturnStatement) return Visit((ReturnStatement)statement);
            if (statement is LocalDeclarationStatement) return Visit((LocalDeclarationStatement)statement);
            if (statement is WhileDoStatement) return Visit((WhileDoStatement)statement);
            if (statement is ForStatement) return Visit((ForStatement)statement);
            if (statement is ThrowStatement) return Visit((ThrowStatement)statement);
            return statement;
        }

        public virtual IStatement Visit(ExpressionStatement expressionStatement)
        {
            expressionStatement.Expression = Visit(expressionStatement.Expression);
            return expressionStatement;
        }

        public virtual IStatement Visit(ConditionalStatement conditionalStatement)
        {
            conditionalStatement.Condition = Visit(conditionalStatement.Condition);
            conditionalStatement.TrueBranch = Visit(conditionalStatement.TrueBranch);
            conditionalStatement.FalseBranch = Visit(conditionalStatement.FalseBranch);
            return conditionalStatement;
        }

        public virtual IStatement Visit(ReturnStatement returnStatement)
        {
            if (returnStatement.Expression != null)
                returnStatement.Expression = Visit(returnStatement.Expression);
            return returnStatement;
        }

        public virtual IStatement Visit(LocalDeclarationStatement localDeclarationStatement)
        {
            if (localDeclarationStatement.InitialValue != null)
                localDeclarationStatement.InitialValue = Visit(localDeclarationStatement.InitialValue);
            return localDeclarationStatement;
        }

        public virtual IStatement Visit(WhileDoStatement whileDoStatement)
        {
            whileDoStatement.Condition = Visit(whileDoStatement.Condition);
            whileDoStatement.Body = Visit(whileDoStatement.Body);
            return whileDoStatement;
        }

        public virtual IStatement Visit(ForStatement forStatement)
        {
            forStatement.InitStatements = Visit(forStatement.InitStatements);
            forStatement.Condition = Visit(forStatement.Condition);
            forStatement.Body = Visit(forStatement.Body);
            forStatement.IncrementStatements = Visit(forStatement.IncrementStatements);
            return forStatement;
        }

        public virtual IStatement Visit(ThrowStatement throwStatement)
        {
            throwStatement.Exception = Visit(throwStatement.Exception);
            return throwStatement;
        }

        /// <summary>
        /// Expressions of any kind not listed here come back unvisited, with their operands
        /// untouched; the library's mutator visits every kind of expression.
        /// </summary>
        public virtual IExpression Visit(IExpression expression)
        {
            if (expression == null || stopTraversal) return expression;
            if (expression is Assignment) return Visit((Assignment)expression);
            if (expression is TargetExpression) return Visit((TargetExpression)expression);
            if (expression is BoundExpression) return Visit((BoundExpression)expression);
            if (expression is CompileTimeConstant) return Visit((CompileTimeConstant)expression);
            if (expression is Addition) return Visit((Addition)expression);
            if (expression is Subtraction) return Visit((Subtraction)expression);
            if (expression is Multiplication) return Visit((Multiplication)expression);
            if (expression is Division) return Visit((Division)expression);
            if (expression is Modulus) return Visit((Modulus)expression);
            if (expression is BitwiseAnd) return Visit((BitwiseAnd)expression);
            if (expression is BitwiseOr) return Visit((BitwiseOr)expression);
            if (expression is ExclusiveOr) return Visit((ExclusiveOr)expression);
            if (expression is LeftShift) return Visit((LeftShift)expression);
            if (expression is RightShift) return Visit((RightShift)expression);
            if (expression is Equality) return Visit((Equality)expression);
            if (expression is NotEquality) return Visit((NotEquality)expression);
            if (expression is LessThan) return Visit((LessThan)expression);
            if (expression is LessThanOrEqual) return Visit((LessThanOrEqual)expression);
            if (expression is GreaterThan) return Visit((GreaterThan)expression);
            if (expression is GreaterThanOrEqual) return Visit((GreaterThanOrEqual)expression);
            if (expression is LogicalNot) return Visit((LogicalNot)expression);
            if (expression is UnaryNegation) return Visit((UnaryNegation)expression);
            if (expression is UnaryPlus) return Visit((UnaryPlus)expression);
            if (expression is OnesComplement) return Visit((OnesComplement)expression);
            if (expression is Conditional) return Visit((Conditional)expression);
            if (expression is MethodCall) return Visit((MethodCall)expression);
            if (expression is CreateObjectInstance) return Visit((CreateObjectInstance)expression);
            if (expression is Conversion) return Visit((Conversion)expression);
            return expression;
        }

        public virtual List<IExpression> Visit(List<IExpression> expressions)
        {
            for (int i = 0; i < expressions.Count; i++)
                expressions[i] = Visit(expressions[i]);
            return expressions;
        }

        public virtual IExpression Visit(Assignment assignment)
        {
            assignment.Target = (TargetExpression)Visit(assignment.Target);
            assignment.Source = Visit(assignment.Source);
            return assignment;
        }

        public virtual IExpression Visit(TargetExpression targetExpression)
        {
            if (targetExpression.Instance != null)
                targetExpression.Instance = Visit(targetExpression.Instance);
            return targetExpression;
        }

        public virtual IExpression Visit(BoundExpression boundExpression)
        {
            if (boundExpression.Instance != null)
                boundExpression.Instance = Visit(boundExpression.Instance);
            return boundExpression;
        }

        public virtual IExpression Visit(CompileTimeConstant constant) { return constant; }

        public virtual IExpression Visit(BinaryOperation binaryOperation)
        {
            binaryOperation.LeftOperand = Visit(binaryOperation.LeftOperand);
            binaryOperation.RightOperand = Visit(binaryOperation.RightOperand);
            return binaryOperation;
        }

        public virtual IExpression Visit(Addition addition) { return Visit((BinaryOperation)addition); }
        public virtual IExpression Visit(Subtraction subtraction) { return Visit((BinaryOperation)subtraction); }
        public virtual IExpression Visit(Multiplication multiplication) { return Visit((BinaryOperation)multiplication); }
        public virtual IExpression Visit(Division division) { return Visit((BinaryOperation)division); }
        public virtual IExpression Visit(Modulus modulus) { return Visit((BinaryOperation)modulus); }
        public virtual IExpression Visit(BitwiseAnd bitwiseAnd) { return Visit((BinaryOperation)bitwiseAnd); }
        public virtual IExpression Visit(BitwiseOr bitwiseOr) { return Visit((BinaryOperation)bitwiseOr); }
        public virtual IExpression Visit(ExclusiveOr exclusiveOr) { return Visit((BinaryOperation)exclusiveOr); }
        public virtual IExpression Visit(LeftShift leftShift) { return Visit((BinaryOperation)leftShift); }
        public virtual IExpression Visit(RightShift rightShift) { return Visit((BinaryOperation)rightShift); }
        public virtual IExpression Visit(Equality equality) { return Visit((BinaryOperation)equality); }
        public virtual IExpression Visit(NotEquality notEquality) { return Visit((BinaryOperation)notEquality); }
        public virtual IExpression Visit(LessThan lessThan) { return Visit((BinaryOperation)lessThan); }
        public virtual IExpression Visit(LessThanOrEqual lessThanOrEqual) { return Visit((BinaryOperation)lessThanOrEqual); }
        public virtual IExpression Visit(GreaterThan greaterThan) { return Visit((BinaryOperation)greaterThan); }
        public virtual IExpression Visit(GreaterThanOrEqual greaterThanOrEqual) { return Visit((BinaryOperation)greaterThanOrEqual); }

        public virtual IExpression Visit(UnaryOperation unaryOperation)
        {
            unaryOperation.Operand = Visit(unaryOperation.Operand);
            return unaryOperation;
        }

        public virtual IExpression Visit(LogicalNot logicalNot) { return Visit((UnaryOperation)logicalNot); }
        public virtual IExpression Visit(UnaryNegation unaryNegation) { return Visit((UnaryOperation)unaryNegation); }
        public virtual IExpression Visit(UnaryPlus unaryPlus) { return Visit((UnaryOperation)unaryPlus); }
        public virtual IExpression Visit(OnesComplement onesComplement) { return Visit((UnaryOperation)onesComplement); }

        public virtual IExpression Visit(Conditional conditional)
        {
            conditional.Condition = Visit(conditional.Condition);
            conditional.ResultIfTrue = Visit(conditional.ResultIfTrue);
            conditional.ResultIfFalse = Visit(conditional.ResultIfFalse);
            return conditional;
        }

        public virtual IExpression Visit(MethodCall methodCall)
        {
            if (methodCall.ThisArgument != null)
                methodCall.ThisArgument = Visit(methodCall.ThisArgument);
            methodCall.Arguments = Visit(methodCall.Arguments);
            return methodCall;
        }

        public virtual IExpression Visit(CreateObjectInstance createObjectInstance)
        {
            createObjectInstance.Arguments = Visit(createObjectInstance.Arguments);
            return createObjectInstance;
        }

        public virtual IExpression Visit(Conversion conversion)
        {
            conversion.ValueToConvert = Visit(conversion.ValueToConvert);
            return conversion;
        }
    }

    /// <summary>A mutator of the code in method bodies.</summary>
    public class MethodBodyCodeMutator : CodeMutator
    {
        public MethodBodyCodeMutator(IMetadataHost host) : base(host) { }
        public MethodBodyCodeMutator(IMetadataHost host, ISourceLocationProvider sourceLocationProvider) : base(host, sourceLocationProvider) { }
    }
}

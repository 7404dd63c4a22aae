// Stand-in for the decompiler program's statement and expression model (Reflector.CodeModel,
// Reflector.CodeModel.Memory) and its Visitor, which walks all of them.
using System.Collections.Generic;
using System.Linq;

namespace Reflector.CodeModel
{
    /// <summary>
    /// Declares the statement and expression interfaces, plain Memory classes that implement them,
    /// and a Visitor that walks a method's parameters and then its body depth-first. The walk goes
    /// statement by statement and into every sub-expression the interfaces expose; a for loop is
    /// visited as initializer, condition, body and then increment. Each Memory node's ToString
    /// gives the text the converter stored in its internal Text field, or its type name when none
    /// was stored.
    /// </summary>
    public interface IStatement { }
    public interface IExpression { }
    public interface IStatementCollection : IList<IStatement> { }
    public interface IExpressionCollection : IList<IExpression> { }

    public interface IBlockStatement : IStatement { IStatementCollection Statements { get; } }
    public interface IExpressionStatement : IStatement { IExpression Expression { get; } }
    public interface IConditionStatement : IStatement { IExpression Condition { get; } IBlockStatement Then { get; } IBlockStatement Else { get; } }
    public interface IWhileStatement : IStatement { IExpression Condition { get; } IBlockStatement Body { get; } }
    public interface IDoStatement : IStatement { IExpression Condition { get; } IBlockStatement Body { get; } }
    public interface IForStatement : IStatement { IStatement Initializer { get; } IExpression Condition { get; } IStatement Increment { get; } IBlockStatement Body { get; } }
    public interface IForEachStatement : IStatement { IVariableDeclaration Variable { get; } IExpression Expression { get; } IBlockStatement Body { get; } }
    public interface ISwitchCase { IBlockStatement Body { get; } }
    public interface IConditionCase : ISwitchCase { IExpression Condition { get; } }
    public interface IDefaultCase : ISwitchCase { }
    public interface ISwitchStatement : IStatement { IExpression Expression { get; } IList<ISwitchCase> Cases { get; } }
    public interface ICatchClause { IBlockStatement Body { get; } }
    public interface ITryCatchFinallyStatement : IStatement { IBlockStatement Try { get; } IList<ICatchClause> CatchClauses { get; } IBlockStatement Finally { get; } }
    public interface IMethodReturnStatement : IStatement { IExpression Expression { get; } }
    public interface IThrowExceptionStatement : IStatement { IExpression Expression { get; } }
    public interface IBreakStatement : IStatement { }
    public interface IContinueStatement : IStatement { }
    public interface IGotoStatement : IStatement { }
    public interface IUsingStatement : IStatement { IExpression Expression { get; } IBlockStatement Body { get; } }
    public interface ILockStatement : IStatement { IExpression Expression { get; } IBlockStatement Body { get; } }
    public interface ICommentStatement : IStatement { }

    public interface IVariableReference { IVariableDeclaration Resolve(); }
    public interface IVariableDeclaration : IVariableReference { string Name { get; } IType VariableType { get; } }

    public enum BinaryOperator
    {
        Add, Subtract, Multiply, Divide, Modulus, ShiftLeft, ShiftRight, IdentityEquality, IdentityInequality,
        ValueEquality, ValueInequality, BitwiseOr, BitwiseAnd, BitwiseExclusiveOr, BooleanOr, BooleanAnd,
        LessThan, LessThanOrEqual, GreaterThan, GreaterThanOrEqual
    }

    public interface IAssignExpression : IExpression { IExpression Target { get; } IExpression Expression { get; } }
    public interface IMethodReferenceExpression : IExpression { IExpression Target { get; } IMethodReference Method { get; } }
    public interface IMethodInvokeExpression : IExpression { IExpression Method { get; } IExpressionCollection Arguments { get; } }
    public interface IObjectCreateExpression : IExpression { IMethodReference Constructor { get; } IExpressionCollection Arguments { get; } }
    public interface IVariableDeclarationExpression : IExpression { IVariableDeclaration Variable { get; } }
    public interface IVariableReferenceExpression : IExpression { IVariableReference Variable { get; } }
    public interface IArgumentReferenceExpression : IExpression { IParameterReference Parameter { get; } }
    public interface IFieldReferenceExpression : IExpression { IExpression Target { get; } IFieldReference Field { get; } }
    public interface IPropertyReferenceExpression : IExpression { IExpression Target { get; } IPropertyReference Property { get; } }
    public interface IPropertyIndexerExpression : IExpression { IPropertyReferenceExpression Target { get; } IExpressionCollection Indices { get; } }
    public interface IArrayIndexerExpression : IExpression { IExpression Target { get; } IExpressionCollection Indices { get; } }
    public interface IArrayCreateExpression : IExpression { IExpressionCollection Dimensions { get; } IExpressionCollection Initializer { get; } }
    public interface IThisReferenceExpression : IExpression { }
    public interface IBaseReferenceExpression : IExpression { }
    public interface ILiteralExpression : IExpression { object Value { get; } }
    public interface ITypeOfExpression : IExpression { IType Type { get; } }
    public interface ITypeReferenceExpression : IExpression { ITypeReference Type { get; } }
    public interface ICastExpression : IExpression { IExpression Expression { get; } }
    public interface ITryCastExpression : IExpression { IExpression Expression { get; } }
    public interface ICanCastExpression : IExpression { IExpression Expression { get; } }
    public interface IBinaryExpression : IExpression { IExpression Left { get; } BinaryOperator Operator { get; } IExpression Right { get; } }
    public interface IUnaryExpression : IExpression { IExpression Expression { get; } }
    public interface IConditionExpression : IExpression { IExpression Condition { get; } IExpression Then { get; } IExpression Else { get; } }
    public interface ISnippetExpression : IExpression { }

    /// <summary>Walks a method and every statement and expression in its body.</summary>
    public class Visitor
    {
        public virtual void VisitMethodDeclaration(IMethodDeclaration value)
        {
            foreach (IParameterDeclaration parameter in value.Parameters)
                VisitParameterDeclaration(parameter);
            var body = value.Body as IBlockStatement;
            if (body != null)
                VisitStatement(body);
        }

        public virtual void VisitFieldDeclaration(IFieldDeclaration value) { }
        public virtual void VisitPropertyDeclaration(IPropertyDeclaration value) { }
        public virtual void VisitParameterDeclaration(IParameterDeclaration value) { }
        public virtual void VisitVariableDeclaration(IVariableDeclaration value) { }

        /// <summary>
        /// In this stub, break, continue, goto and comment statements, and null, match no branch
        /// and are skipped without a call of their own, unlike Reflector's Visitor, which has a
        /// Visit method for each statement kind.
        /// </summary>
        public virtual void VisitStatement(IStatement value)
        {
            if (value is IBlockStatement) VisitBlockStatement((IBlockStatement)value);
            else if (value is IExpressionStatement) VisitExpressionStatement((IExpressionStatement)value);
            else if (value is IConditionStatement) VisitConditionStatement((IConditionStatement)value);
            else if (value is IWhileStatement) VisitWhileStatement((IWhileStatement)value);
            else if (value is IDoStatement) VisitDoStatement((IDoStatement)value);
            else if (value is IForStatement) VisitForStatement((IForStatement)value);
            else if (value is IForEachStatement) VisitForEachStatement((IForEachStatement)value);
            else if (value is ISwitchStatement) VisitSwitchStatement((ISwitchStatement)value);
            else if (value is ITryCatchFinallyStatement) VisitTryCatchFinallyStatement((ITryCatchFinallyStatement)value);
            else if (value is IMethodReturnStatement) VisitExpression(((IMethodReturnStatement)value).Expression);
            else if (value is IThrowExceptionStatement) VisitExpression(((IThrowExceptionStatement)value).Expression);
            else if (value is IUsingStatement) { VisitExpression(((IUsingStatement)value).Expression); VisitStatement(((IUsingStatement)value).Body); }
            else if (value is ILockStatement) { VisitExpression(((ILockStatement)value).Expression); VisitStatement(((ILockStatement)value).Body); }
        }

        public virtual void VisitBlockStatement(IBlockStatement value)
        {
            foreach (IStatement statement in value.Statements.ToList())
                VisitStatement(statement);
        }

        public virtual void VisitExpressionStatement(IExpressionStatement value) { VisitExpression(value.Expression); }

        public virtual void VisitConditionStatement(IConditionStatement value)
        {
            VisitExpression(value.Condition);
            VisitStatement(value.Then);
            VisitStatement(value.Else);
        }

        public virtual void VisitWhileStatement(IWhileStatement value) { VisitExpression(value.Condition); VisitStatement(value.Body); }
        public virtual void VisitDoStatement(IDoStatement value) { VisitStatement(value.Body); VisitExpression(value.Condition); }

        public virtual void VisitForStatement(IForStatement value)
        {
            VisitStatement(value.Initializer);
            VisitExpression(value.Condition);
            VisitStatement(value.Body);
            VisitStatement(value.Increment);
        }

        public virtual void VisitForEachStatement(IForEachStatement value)
        {
            VisitVariableDeclaration(value.Variable);
            VisitExpression(value.Expression);
            VisitStatement(value.Body);
        }

        public virtual void VisitSwitchStatement(ISwitchStatement value)
        {
            VisitExpression(value.Expression);
            foreach (ISwitchCase switchCase in value.Cases)
            {
                if (switchCase is IConditionCase)
                    VisitExpression(((IConditionCase)switchCase).Condition);
                VisitStatement(switchCase.Body);
            }
        }

        public virtual void VisitTryCatchFinallyStatement(ITryCatchFinallyStatement value)
        {
            VisitStatement(value.Try);
            foreach (ICatchClause clause in value.CatchClauses)
                VisitStatement(clause.Body);
            VisitStatement(value.Finally);
        }

        /// <summary>
        /// In this stub, variable, argument, literal, this, base, typeof, type and snippet
        /// expressions, and null, match no branch and get no Visit method of their own, unlike
        /// Reflector's Visitor, which has one per expression kind. A subclass can reach them only
        /// by overriding VisitExpression.
        /// </summary>
        public virtual void VisitExpression(IExpression value)
        {
            if (value is IAssignExpression) VisitAssignExpression((IAssignExpression)value);
            else if (value is IMethodInvokeExpression) VisitMethodInvokeExpression((IMethodInvokeExpression)value);
            else if (value is IMethodReferenceExpression) VisitMethodReferenceExpression((IMethodReferenceExpression)value);
            else if (value is IObjectCreateExpression) VisitObjectCreateExpression((IObjectCreateExpression)value);
            else if (value is IVariableDeclarationExpression) VisitVariableDeclarationExpression((IVariableDeclarationExpression)value);
            else if (value is IPropertyReferenceExpression) VisitPropertyReferenceExpression((IPropertyReferenceExpression)value);
            else if (value is IFieldReferenceExpression) VisitFieldReferenceExpression((IFieldReferenceExpression)value);
            else if (value is IPropertyIndexerExpression) { VisitExpression(((IPropertyIndexerExpression)value).Target); VisitExpressionCollection(((IPropertyIndexerExpression)value).Indices); }
            else if (value is IArrayIndexerExpression) { VisitExpression(((IArrayIndexerExpression)value).Target); VisitExpressionCollection(((IArrayIndexerExpression)value).Indices); }
            else if (value is IArrayCreateExpression) { VisitExpressionCollection(((IArrayCreateExpression)value).Dimensions); VisitExpressionCollection(((IArrayCreateExpression)value).Initializer); }
            else if (value is ICastExpression) VisitExpression(((ICastExpression)value).Expression);
            else if (value is ITryCastExpression) VisitExpression(((ITryCastExpression)value).Expression);
            else if (value is ICanCastExpression) VisitExpression(((ICanCastExpression)value).Expression);
            else if (value is IBinaryExpression) VisitBinaryExpression((IBinaryExpression)value);
            else if (value is IUnaryExpression) VisitExpression(((IUnaryExpression)value).Expression);
            else if (value is IConditionExpression) { var c = (IConditionExpression)value; VisitExpression(c.Condition); VisitExpression(c.Then); VisitExpression(c.Else); }
        }

        public virtual void VisitExpressionCollection(IExpressionCollection value)
        {
            if (value != null)
                foreach (IExpression expression in value.ToList())
                    VisitExpression(expression);
        }

        public virtual void VisitAssignExpression(IAssignExpression value) { VisitExpression(value.Target); VisitExpression(value.Expression); }
        public virtual void VisitMethodInvokeExpression(IMethodInvokeExpression value) { VisitExpression(value.Method); VisitExpressionCollection(value.Arguments); }
        public virtual void VisitMethodReferenceExpression(IMethodReferenceExpression value) { VisitExpression(value.Target); }
        public virtual void VisitObjectCreateExpression(IObjectCreateExpression value) { VisitExpressionCollection(value.Arguments); }
        public virtual void VisitVariableDeclarationExpression(IVariableDeclarationExpression value) { VisitVariableDeclaration(value.Variable); }
        public virtual void VisitPropertyReferenceExpression(IPropertyReferenceExpression value) { VisitExpression(value.Target); }
        public virtual void VisitFieldReferenceExpression(IFieldReferenceExpression value) { VisitExpression(value.Target); }
        public virtual void VisitBinaryExpression(IBinaryExpression value) { VisitExpression(value.Left); VisitExpression(value.Right); }
    }
}

namespace Reflector.CodeModel.Memory
{
    public sealed class StatementCollection : List<IStatement>, IStatementCollection { }
    public sealed class ExpressionCollection : List<IExpression>, IExpressionCollection { }

    /// <summary>A statement; prints as its C# text.</summary>
    public abstract class Statement : IStatement
    {
        internal string Text;
        public override string ToString() { return Text ?? GetType().Name; }
    }

    public abstract class Expression : IExpression
    {
        internal string Text;
        public override string ToString() { return Text ?? GetType().Name; }
    }

    public sealed class BlockStatement : Statement, IBlockStatement { public IStatementCollection Statements { get; } = new StatementCollection(); }
    public sealed class ExpressionStatement : Statement, IExpressionStatement { public IExpression Expression { get; set; } }
    public sealed class ConditionStatement : Statement, IConditionStatement { public IExpression Condition { get; set; } public IBlockStatement Then { get; set; } public IBlockStatement Else { get; set; } }
    public sealed class WhileStatement : Statement, IWhileStatement { public IExpression Condition { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class DoStatement : Statement, IDoStatement { public IExpression Condition { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class ForStatement : Statement, IForStatement { public IStatement Initializer { get; set; } public IExpression Condition { get; set; } public IStatement Increment { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class ForEachStatement : Statement, IForEachStatement { public IVariableDeclaration Variable { get; set; } public IExpression Expression { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class ConditionCase : IConditionCase { public IExpression Condition { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class DefaultCase : IDefaultCase { public IBlockStatement Body { get; set; } }
    public sealed class SwitchStatement : Statement, ISwitchStatement { public IExpression Expression { get; set; } public IList<ISwitchCase> Cases { get; } = new List<ISwitchCase>(); }
    public sealed class CatchClause : ICatchClause { public IBlockStatement Body { get; set; } }
    public sealed class TryCatchFinallyStatement : Statement, ITryCatchFinallyStatement { public IBlockStatement Try { get; set; } public IList<ICatchClause> CatchClauses { get; } = new List<ICatchClause>(); public IBlockStatement Finally { get; set; } }
    public sealed class MethodReturnStatement : Statement, IMethodReturnStatement { public IExpression Expression { get; set; } }
    public sealed class ThrowExceptionStatement : Statement, IThrowExceptionStatement { public IExpression Expression { get; set; } }
    public sealed class BreakStatement : Statement, IBreakStatement { }
    public sealed class ContinueStatement : Statement, IContinueStatement { }
    public sealed class GotoStatement : Statement, IGotoStatement { }
    public sealed class UsingStatement : Statement, IUsingStatement { public IExpression Expression { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class LockStatement : Statement, ILockStatement { public IExpression Expression { get; set; } public IBlockStatement Body { get; set; } }
    public sealed class CommentStatement : Statement, ICommentStatement { }

    public sealed class VariableDeclaration : IVariableDeclaration
    {
        public VariableDeclaration(string name, IType variableType) { Name = name; VariableType = variableType; }
        public string Name { get; }
        public IType VariableType { get; }
        public IVariableDeclaration Resolve() { return this; }
        public override string ToString() { return Name; }
    }

    public sealed class AssignExpression : Expression, IAssignExpression { public IExpression Target { get; set; } public IExpression Expression { get; set; } }
    public sealed class MethodReferenceExpression : Expression, IMethodReferenceExpression { public IExpression Target { get; set; } public IMethodReference Method { get; set; } }
    public sealed class MethodInvokeExpression : Expression, IMethodInvokeExpression { public IExpression Method { get; set; } public IExpressionCollection Arguments { get; } = new ExpressionCollection(); }
    public class ObjectCreateExpression : Expression, IObjectCreateExpression { public IMethodReference Constructor { get; set; } public IExpressionCollection Arguments { get; } = new ExpressionCollection(); }
    public sealed class VariableDeclarationExpression : Expression, IVariableDeclarationExpression { public IVariableDeclaration Variable { get; set; } }
    public sealed class VariableReferenceExpression : Expression, IVariableReferenceExpression { public IVariableReference Variable { get; set; } }
    public sealed class ArgumentReferenceExpression : Expression, IArgumentReferenceExpression { public IParameterReference Parameter { get; set; } }
    public sealed class FieldReferenceExpression : Expression, IFieldReferenceExpression { public IExpression Target { get; set; } public IFieldReference Field { get; set; } }
    public sealed class PropertyReferenceExpression : Expression, IPropertyReferenceExpression { public IExpression Target { get; set; } public IPropertyReference Property { get; set; } }
    public sealed class PropertyIndexerExpression : Expression, IPropertyIndexerExpression { public IPropertyReferenceExpression Target { get; set; } public IExpressionCollection Indices { get; } = new ExpressionCollection(); }
    public sealed class ArrayIndexerExpression : Expression, IArrayIndexerExpression { public IExpression Target { get; set; } public IExpressionCollection Indices { get; } = new ExpressionCollection(); }
    public sealed class ArrayCreateExpression : Expression, IArrayCreateExpression { public IExpressionCollection Dimensions { get; } = new ExpressionCollection(); public IExpressionCollection Initializer { get; } = new ExpressionCollection(); }
    public sealed class ThisReferenceExpression : Expression, IThisReferenceExpression { }
    public sealed class BaseReferenceExpression : Expression, IBaseReferenceExpression { }
    public sealed class LiteralExpression : Expression, ILiteralExpression { public object Value { get; set; } }
    public sealed class TypeOfExpression : Expression, ITypeOfExpression { public IType Type { get; set; } }
    public sealed class TypeReferenceExpression : Expression, ITypeReferenceExpression { public ITypeReference Type { get; set; } }
    public sealed class CastExpression : Expression, ICastExpression { public IExpression Expression { get; set; } }
    public sealed class TryCastExpression : Expression, ITryCastExpression { public IExpression Expression { get; set; } }
    public sealed class CanCastExpression : Expression, ICanCastExpression { public IExpression Expression { get; set; } }
    public sealed class BinaryExpression : Expression, IBinaryExpression { public IExpression Left { get; set; } public BinaryOperator Operator { get; set; } public IExpression Right { get; set; } }
    public sealed class UnaryExpression : Expression, IUnaryExpression { public IExpression Expression { get; set; } }
    public sealed class ConditionExpression : Expression, IConditionExpression { public IExpression Condition { get; set; } public IExpression Then { get; set; } public IExpression Else { get; set; } }
    public sealed class SnippetExpression : Expression, ISnippetExpression { }
}

// Working replacement for the compiler infrastructure's code model (Microsoft.Cci,
// Microsoft.Cci.MutableCodeModel): statements and expressions of method bodies that the mutators
// read and rewrite, and the module, types and methods that hold them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Cci.MutableCodeModel;

namespace Microsoft.Cci
{
    public interface IExpression { ITypeReference Type { get; } }
    public interface IStatement { }
    public interface IBlockStatement : IStatement { IEnumerable<IStatement> Statements { get; } }
    public interface IExpressionStatement : IStatement { IExpression Expression { get; } }
    public interface ITargetExpression : IExpression { object Definition { get; } IExpression Instance { get; } }
    public interface IAssignment : IExpression { ITargetExpression Target { get; } IExpression Source { get; } }
    public interface IConditionalStatement : IStatement { IExpression Condition { get; } IStatement TrueBranch { get; } IStatement FalseBranch { get; } }
    public interface IReturnStatement : IStatement { IExpression Expression { get; } }
    public interface IWhileDoStatement : IStatement { IExpression Condition { get; } }
    public interface IForStatement : IStatement { IExpression Condition { get; } }
}

namespace Microsoft.Cci.MutableCodeModel
{
    public abstract class Expression : IExpression
    {
        private ITypeReference type;
        public virtual ITypeReference Type { get { return type ?? InferredType; } set { type = value; } }
        internal virtual ITypeReference InferredType { get { return null; } }
    }

    public abstract class Statement : IStatement { }

    public class BlockStatement : Statement, IBlockStatement
    {
        public List<IStatement> Statements { get; set; } = new List<IStatement>();
        IEnumerable<IStatement> IBlockStatement.Statements { get { return Statements; } }
    }

    public class ExpressionStatement : Statement, IExpressionStatement { public IExpression Expression { get; set; } }
    public class EmptyStatement : Statement { }

    /// <summary>A statement that states a condition; it runs no code.</summary>
    public class AssumeStatement : Statement { }

    public class ConditionalStatement : Statement, IConditionalStatement
    {
        public IExpression Condition { get; set; }
        public IStatement TrueBranch { get; set; } = new EmptyStatement();
        public IStatement FalseBranch { get; set; } = new EmptyStatement();
    }

    public class ReturnStatement : Statement, IReturnStatement { public IExpression Expression { get; set; } }
    public class ThrowStatement : Statement { public IExpression Exception { get; set; } }
    public class BreakStatement : Statement { }
    public class ContinueStatement : Statement { }
    public class WhileDoStatement : Statement, IWhileDoStatement { public IExpression Condition { get; set; } public IStatement Body { get; set; } }

    public class ForStatement : Statement, IForStatement
    {
        public List<IStatement> InitStatements { get; set; } = new List<IStatement>();
        public IExpression Condition { get; set; }
        public List<IStatement> IncrementStatements { get; set; } = new List<IStatement>();
        public IStatement Body { get; set; }
    }

    public class LocalDefinition : ILocalDefinition
    {
        public IName Name { get; set; }
        public ITypeReference Type { get; set; }
        public override string ToString() { return Name == null ? "local" : Name.Value; }
    }

    public class LocalDeclarationStatement : Statement
    {
        public ILocalDefinition LocalVariable { get; set; }
        public IExpression InitialValue { get; set; }
    }

    public class CompileTimeConstant : Expression
    {
        public CompileTimeConstant() { }
        public CompileTimeConstant(CompileTimeConstant other) { Value = other.Value; Type = other.Type; }
        public object Value { get; set; }
        internal override ITypeReference InferredType { get { return Value == null ? null : TypeReference.Of(Value.GetType()); } }
        public override string ToString() { return Value == null ? "null" : Value is bool ? Value.ToString().ToLowerInvariant() : Value.ToString(); }
    }

    /// <summary>A local, a parameter or a field, as read.</summary>
    public class BoundExpression : Expression
    {
        public BoundExpression() { }
        public BoundExpression(BoundExpression other) { Definition = other.Definition; Instance = other.Instance; Type = other.Type; }
        public object Definition { get; set; }
        public IExpression Instance { get; set; }
        public override string ToString() { return (Instance == null ? "" : Instance + ".") + Definition; }
    }

    /// <summary>A local, a parameter or a field, as assigned.</summary>
    public class TargetExpression : Expression, ITargetExpression
    {
        public TargetExpression() { }
        public object Definition { get; set; }
        public IExpression Instance { get; set; }
        public override string ToString() { return (Instance == null ? "" : Instance + ".") + Definition; }
    }

    public class ThisReference : Expression { public override string ToString() { return "this"; } }

    public class Assignment : Expression, IAssignment
    {
        public TargetExpression Target { get; set; }
        ITargetExpression IAssignment.Target { get { return Target; } }
        public IExpression Source { get; set; }
        internal override ITypeReference InferredType { get { return Target == null ? null : Target.Type; } }
        public override string ToString() { return Target + " = " + Source; }
    }

    public abstract class BinaryOperation : Expression
    {
        public IExpression LeftOperand { get; set; }
        public IExpression RightOperand { get; set; }
        internal virtual string Symbol { get { return "?"; } }
        internal virtual bool IsComparison { get { return false; } }
        internal override ITypeReference InferredType { get { return IsComparison ? TypeReference.Of(typeof(bool)) : LeftOperand == null ? null : LeftOperand.Type; } }
        public override string ToString() { return "(" + LeftOperand + " " + Symbol + " " + RightOperand + ")"; }
    }

    public class Addition : BinaryOperation { internal override string Symbol { get { return "+"; } } }
    public class Subtraction : BinaryOperation { internal override string Symbol { get { return "-"; } } }
    public class Multiplication : BinaryOperation { internal override string Symbol { get { return "*"; } } }
    public class Division : BinaryOperation { internal override string Symbol { get { return "/"; } } }
    public class Modulus : BinaryOperation { internal override string Symbol { get { return "%"; } } }
    public class BitwiseAnd : BinaryOperation { internal override string Symbol { get { return "&"; } } }
    public class BitwiseOr : BinaryOperation { internal override string Symbol { get { return "|"; } } }
    public class ExclusiveOr : BinaryOperation { internal override string Symbol { get { return "^"; } } }
    public class LeftShift : BinaryOperation { internal override string Symbol { get { return "<<"; } } }
    public class RightShift : BinaryOperation { internal override string Symbol { get { return ">>"; } } }
    public class Equality : BinaryOperation { internal override string Symbol { get { return "=="; } } internal override bool IsComparison { get { return true; } } }
    public class NotEquality : BinaryOperation { internal override string Symbol { get { return "!="; } } internal override bool IsComparison { get { return true; } } }
    public class LessThan : BinaryOperation { internal override string Symbol { get { return "<"; } } internal override bool IsComparison { get { return true; } } }
    public class LessThanOrEqual : BinaryOperation { internal override string Symbol { get { return "<="; } } internal override bool IsComparison { get { return true; } } }
    public class GreaterThan : BinaryOperation { internal override string Symbol { get { return ">"; } } internal override bool IsComparison { get { return true; } } }
    public class GreaterThanOrEqual : BinaryOperation { internal override string Symbol { get { return ">="; } } internal override bool IsComparison { get { return true; } } }

    public abstract class UnaryOperation : Expression
    {
        public IExpression Operand { get; set; }
        internal virtual string Symbol { get { return "?"; } }
        internal override ITypeReference InferredType { get { return Operand == null ? null : Operand.Type; } }
        public override string ToString() { return Symbol + Operand; }
    }

    public class LogicalNot : UnaryOperation
    {
        internal override string Symbol { get { return "!"; } }
        internal override ITypeReference InferredType { get { return TypeReference.Of(typeof(bool)); } }
    }

    public class UnaryNegation : UnaryOperation { internal override string Symbol { get { return "-"; } } }
    public class UnaryPlus : UnaryOperation { internal override string Symbol { get { return "+"; } } }
    public class OnesComplement : UnaryOperation { internal override string Symbol { get { return "~"; } } }

    /// <summary>condition ? ResultIfTrue : ResultIfFalse; a &amp;&amp; b is a ? b : false, a || b is a ? true : b.</summary>
    public class Conditional : Expression
    {
        public Conditional() { }
        public Conditional(Conditional other) { Condition = other.Condition; ResultIfTrue = other.ResultIfTrue; ResultIfFalse = other.ResultIfFalse; Type = other.Type; }
        public IExpression Condition { get; set; }
        public IExpression ResultIfTrue { get; set; }
        public IExpression ResultIfFalse { get; set; }
        internal override ITypeReference InferredType { get { return ResultIfTrue == null ? null : ResultIfTrue.Type; } }
        public override string ToString() { return "(" + Condition + " ? " + ResultIfTrue + " : " + ResultIfFalse + ")"; }
    }

    public class Conversion : Expression
    {
        public IExpression ValueToConvert { get; set; }
        public ITypeReference TypeAfterConversion { get; set; }
        internal override ITypeReference InferredType { get { return TypeAfterConversion; } }
    }

    public class MethodCall : Expression
    {
        public IMethodReference MethodToCall { get; set; }
        public IExpression ThisArgument { get; set; }
        public List<IExpression> Arguments { get; set; } = new List<IExpression>();
        public bool IsStaticCall { get; set; }
        public bool IsVirtualCall { get; set; }
        internal override ITypeReference InferredType { get { return MethodToCall == null ? null : MethodToCall.Type; } }
        public override string ToString() { return (ThisArgument == null ? "" : ThisArgument + ".") + MethodToCall + "(" + string.Join(", ", Arguments) + ")"; }
    }

    public class CreateObjectInstance : Expression
    {
        public IMethodReference MethodToCall { get; set; }
        public List<IExpression> Arguments { get; set; } = new List<IExpression>();
        public override string ToString() { return "new " + Type + "(" + string.Join(", ", Arguments) + ")"; }
    }

    public static class CodeDummy
    {
        public static readonly BlockStatement Block = new BlockStatement();
    }

    /// <summary>A method body as code.</summary>
    public class SourceMethodBody : ISourceMethodBody
    {
        public SourceMethodBody() { }
        /// <summary>
        /// Both constructors ignore their arguments in this stub, whereas CCI's SourceMethodBody
        /// keeps the host and providers it is given.
        /// </summary>
        public SourceMethodBody(IMetadataHost host, ISourceLocationProvider sourceLocationProvider) { }
        public SourceMethodBody(IMetadataHost host, ISourceLocationProvider sourceLocationProvider, object contractProvider) { }
        public IBlockStatement Block { get; set; }
        public IMethodDefinition MethodDefinition { get; set; }
        public bool LocalsAreZeroed { get; set; } = true;
    }

    /// <summary>A method body kept as the IL it was read with.</summary>
    sealed class ILMethodBody : IMethodBody
    {
        /// <summary>
        /// Always true in this stub, whereas the IL body from CCI's PE reader reports the
        /// init-locals flag of the method header, which can be false.
        /// </summary>
        public bool LocalsAreZeroed { get { return true; } }
    }

    public class MethodDefinition : IMethodDefinition
    {
        /// <summary>The method as read; null for a method a mutator added.</summary>
        internal Mono.Cecil.MethodDefinition Definition;

        public MethodDefinition() { }

        internal MethodDefinition(Mono.Cecil.MethodDefinition definition, ITypeDefinition containingType, IMetadataHost host)
        {
            Definition = definition;
            ContainingTypeDefinition = containingType;
            Name = host.NameTable.GetNameFor(definition.Name);
            Type = TypeReference.Of(definition.ReturnType);
            IsStatic = definition.IsStatic;
            // Protected internal and private protected methods come out as Assembly here, whereas
            // CCI reports them as FamilyOrAssembly and FamilyAndAssembly.
            Visibility = definition.IsPublic ? TypeMemberVisibility.Public : definition.IsPrivate ? TypeMemberVisibility.Private : definition.IsFamily ? TypeMemberVisibility.Family : TypeMemberVisibility.Assembly;
            Parameters = definition.Parameters.Select(p => (IParameterDefinition)new ParameterDefinition(host.NameTable.GetNameFor(p.Name), TypeReference.Of(p.ParameterType), p.Index)).ToList();
            GenericParameters = definition.GenericParameters.Select(g => (IGenericMethodParameter)new GenericParameter(host.NameTable.GetNameFor(g.Name))).ToList();
            IsVirtual = definition.IsVirtual;
            IsAbstract = definition.IsAbstract;
            // This body holds none of the method's IL, whereas CCI's reader gives a body with the
            // method's operations and locals.
            Body = new ILMethodBody();
        }

        sealed class GenericParameter : IGenericMethodParameter
        {
            public GenericParameter(IName name) { Name = name; }
            public IName Name { get; }
        }

        public IName Name { get; set; }
        public ITypeReference Type { get; set; }
        public bool IsStatic { get; set; }
        public bool IsVirtual { get; set; }
        public bool IsAbstract { get; set; }
        public bool IsGeneric { get { return GenericParameters.Any(); } }
        public bool IsRuntimeSpecial { get; set; }
        public bool IsSpecialName { get; set; }
        public bool IsCil { get; set; }
        public TypeMemberVisibility Visibility { get; set; }
        public IEnumerable<IGenericMethodParameter> GenericParameters { get; set; } = new List<IGenericMethodParameter>();
        public IEnumerable<IParameterDefinition> Parameters { get; set; } = new List<IParameterDefinition>();
        public ITypeDefinition ContainingTypeDefinition { get; set; }
        public IMethodBody Body { get; set; }
        public override string ToString() { return Name == null ? "method" : Name.Value; }
    }

    public class FieldDefinition : IFieldDefinition
    {
        /// <summary>The field as read; null for a field a mutator added.</summary>
        internal Mono.Cecil.FieldDefinition Definition;

        public FieldDefinition() { }

        internal FieldDefinition(Mono.Cecil.FieldDefinition definition, IMetadataHost host)
        {
            Definition = definition;
            Name = host.NameTable.GetNameFor(definition.Name);
            Type = TypeReference.Of(definition.FieldType);
            IsStatic = definition.IsStatic;
            // Any field that is not public comes out as Private here, internal and protected ones
            // included, whereas CCI reports each field's own visibility.
            Visibility = definition.IsPublic ? TypeMemberVisibility.Public : TypeMemberVisibility.Private;
        }

        public IName Name { get; set; }
        public ITypeReference Type { get; set; }
        public bool IsStatic { get; set; }
        public TypeMemberVisibility Visibility { get; set; }
        public override string ToString() { return Name == null ? "field" : Name.Value; }
    }

    public abstract class TypeDefinition : ITypeDefinition
    {
        /// <summary>The type as read; null for a type a mutator added.</summary>
        internal Mono.Cecil.TypeDefinition Definition;

        public IName Name { get; set; }
        public List<IFieldDefinition> Fields { get; set; } = new List<IFieldDefinition>();
        public List<IMethodDefinition> Methods { get; set; } = new List<IMethodDefinition>();
        public List<ITypeReference> BaseClasses { get; } = new List<ITypeReference>();
        public IInternFactory InternFactory { get; set; }
        public bool IsClass { get; set; }
        public bool IsPublic { get; set; }
        public bool IsStatic { get; set; }
        IEnumerable<IFieldDefinition> ITypeDefinition.Fields { get { return Fields; } }
        public override string ToString() { return Definition != null ? Definition.FullName : Name == null ? "type" : Name.Value; }
    }

    public class NamespaceTypeDefinition : TypeDefinition, INamespaceMember
    {
        public NamespaceTypeDefinition() { }

        internal NamespaceTypeDefinition(Mono.Cecil.TypeDefinition definition, IMetadataHost host)
        {
            Definition = definition;
            Name = host.NameTable.GetNameFor(definition.Name);
            Fields.AddRange(definition.Fields.Select(f => (IFieldDefinition)new FieldDefinition(f, host)));
            Methods.AddRange(definition.Methods.Select(m => (IMethodDefinition)new MethodDefinition(m, this, host)));
        }

        public IUnitNamespace ContainingUnitNamespace { get; set; }
    }

    public class RootUnitNamespace : IUnitNamespace
    {
        public List<INamespaceMember> Members { get; set; } = new List<INamespaceMember>();
    }

    /// <summary>A module read from a PE, with its types and methods.</summary>
    public class Module : IModule
    {
        internal readonly Mono.Cecil.ModuleDefinition Definition;

        internal Module(Mono.Cecil.ModuleDefinition definition, string location, IMetadataHost host)
        {
            Definition = definition;
            Location = location;
            UnitNamespaceRoot.Members.AddRange(definition.Types.Select(t => (INamespaceMember)new NamespaceTypeDefinition(t, host)));
        }

        public string Location { get; }
        public RootUnitNamespace UnitNamespaceRoot { get; } = new RootUnitNamespace();

        /// <summary>The types of the module, those mutators added included.</summary>
        internal IEnumerable<TypeDefinition> AllTypes { get { return UnitNamespaceRoot.Members.OfType<TypeDefinition>(); } }
    }
}

// Working replacement for the compiler infrastructure's IL-to-code translation
// (Microsoft.Cci.ILToCodeModel): each method body becomes a block of statements and expressions.
// The decompiling is handed on to ICSharpCode.Decompiler; a body that uses what this model does not
// hold keeps its IL, and the mutators leave it alone. Constructors keep their IL too, so that their base or sibling
// constructor call and field initializers stay however the decompiler shows them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using Microsoft.Cci.MutableCodeModel;
using Cecil = Mono.Cecil;
using M = Microsoft.Cci.MutableCodeModel;
using Ast = ICSharpCode.Decompiler.CSharp.Syntax;

namespace Microsoft.Cci.ILToCodeModel
{
    public static class Decompiler
    {
        public static IModule GetCodeModelFromMetadataModel(IMetadataHost host, IModule module, PdbReader pdbReader)
        {
            // The module is changed in place and the same object is returned, so the argument must
            // already be this program's mutable Module or the cast throws; Microsoft CCI's version
            // accepts any IModule, deep-copies it into a new mutable module, and replaces the
            // method bodies only in that copy, leaving the input unchanged.
            var mutable = (Module)module;
            if (pdbReader != null)
                pdbReader.ReadSymbols(mutable.Definition);
            var settings = new DecompilerSettings
            {
                ObjectOrCollectionInitializers = false, ExtensionMethods = false, QueryExpressions = false, UsingDeclarations = false,
                SwitchExpressions = false, ThrowExpressions = false, NullPropagation = false, StringInterpolation = false,
                OutVariables = false, Discards = false, ShowXmlDocumentation = false, AnonymousMethods = false, LiftNullables = false,
                ForEachStatement = false, UsingStatement = false, LockStatement = false, SwitchStatementOnString = false,
                SparseIntegerSwitch = false, MakeAssignmentExpressions = false, AlwaysQualifyMemberReferences = true,
            };
            var decompiler = new CSharpDecompiler(System.IO.Path.GetFullPath(mutable.Location), settings);
            foreach (TypeDefinition type in mutable.AllTypes.ToList())
            {
                foreach (M.MethodDefinition method in type.Methods.OfType<M.MethodDefinition>())
                {
                    if (method.Definition == null || !method.Definition.HasBody)
                        continue;
                    try
                    {
                        SyntaxTree tree = decompiler.Decompile(MetadataTokens.EntityHandle((int)method.Definition.MetadataToken.ToUInt32()));
                        var body = tree.Descendants.OfType<Ast.BlockStatement>().FirstOrDefault(b => b.Parent is EntityDeclaration || b.Parent is Accessor);
                        if (body == null || method.Definition.IsConstructor)
                            continue;
                        var block = new Translation(host, mutable.Definition, method.Definition).Block(body);
                        method.Body = new SourceMethodBody { Block = block, MethodDefinition = method };
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
            }
            return module;
        }
    }

    /// <summary>Turns one decompiled method body into the code model, resolving what it names in the Cecil module.</summary>
    sealed class Translation
    {
        private readonly IMetadataHost host;
        private readonly Cecil.ModuleDefinition module;
        private readonly Cecil.MethodDefinition method;
        private readonly Dictionary<ILVariable, LocalDefinition> locals = new Dictionary<ILVariable, LocalDefinition>();
        private readonly Dictionary<int, Microsoft.Cci.ParameterDefinition> parameters = new Dictionary<int, Microsoft.Cci.ParameterDefinition>();

        public Translation(IMetadataHost host, Cecil.ModuleDefinition module, Cecil.MethodDefinition method)
        {
            this.host = host;
            this.module = module;
            this.method = method;
        }

        static NotSupportedException Unsupported(object what) { return new NotSupportedException("not translated: " + what); }

        // Names and types

        Cecil.TypeReference CecilType(ICSharpCode.Decompiler.TypeSystem.IType type)
        {
            if (type == null || type.Kind == TypeKind.Unknown || type.TypeArguments.Count > 0 || type is ByReferenceType || type is PointerType)
                throw Unsupported(type);
            var array = type as ICSharpCode.Decompiler.TypeSystem.ArrayType;
            if (array != null)
            {
                if (array.Dimensions != 1) throw Unsupported(type);
                return new Cecil.ArrayType(CecilType(array.ElementType));
            }
            string name = type.ReflectionName.Replace('+', '/');
            var primitive = new Cecil.TypeReference[]
            {
                module.TypeSystem.Boolean, module.TypeSystem.Char, module.TypeSystem.SByte, module.TypeSystem.Byte, module.TypeSystem.Int16,
                module.TypeSystem.UInt16, module.TypeSystem.Int32, module.TypeSystem.UInt32, module.TypeSystem.Int64, module.TypeSystem.UInt64,
                module.TypeSystem.Single, module.TypeSystem.Double, module.TypeSystem.String, module.TypeSystem.Object, module.TypeSystem.Void,
            }.FirstOrDefault(t => t.FullName == name);
            if (primitive != null)
                return primitive;
            Cecil.TypeReference found = module.GetType(name) ?? module.GetTypeReferences().FirstOrDefault(t => t.FullName == name);
            if (found != null)
                return found;
            System.Type runtime = System.Type.GetType(type.ReflectionName + ", " + (type.GetDefinition() == null ? "mscorlib" : type.GetDefinition().ParentModule.AssemblyName), false);
            if (runtime == null)
                throw Unsupported(type);
            return module.ImportReference(runtime);
        }

        ITypeReference Type(ICSharpCode.Decompiler.TypeSystem.IType type) { return TypeReference.Of(CecilType(type)); }

        static string Key(string declaringType, string name, IEnumerable<string> parameterTypes)
        {
            return declaringType + "::" + name + "(" + string.Join(",", parameterTypes) + ")";
        }

        Microsoft.Cci.MethodReference Method(IMethod target)
        {
            if (target == null || target.TypeArguments.Count > 0 || target.DeclaringType.TypeArguments.Count > 0)
                throw Unsupported(target);
            Cecil.TypeReference declaringType = CecilType(target.DeclaringType);
            string key = Key(declaringType.FullName, target.Name, target.Parameters.Select(p => CecilType(p.Type).FullName));
            Cecil.MethodReference found = module.GetTypes().SelectMany(t => t.Methods).Cast<Cecil.MethodReference>()
                .Concat(module.GetMemberReferences().OfType<Cecil.MethodReference>())
                .FirstOrDefault(m => Key(m.DeclaringType.FullName, m.Name, m.Parameters.Select(p => p.ParameterType.FullName)) == key);
            if (found == null)
            {
                Cecil.TypeDefinition definition = declaringType.Resolve();
                Cecil.MethodDefinition resolved = definition == null ? null : definition.Methods
                    .FirstOrDefault(m => Key(declaringType.FullName, m.Name, m.Parameters.Select(p => p.ParameterType.FullName)) == key);
                if (resolved == null)
                    throw Unsupported(target);
                found = module.ImportReference(resolved);
            }
            return new Microsoft.Cci.MethodReference(found);
        }

        Microsoft.Cci.FieldReference Field(IField field)
        {
            if (field == null || field.DeclaringType.TypeArguments.Count > 0)
                throw Unsupported(field);
            Cecil.TypeReference declaringType = CecilType(field.DeclaringType);
            Cecil.FieldReference found = module.GetTypes().SelectMany(t => t.Fields).Cast<Cecil.FieldReference>()
                .Concat(module.GetMemberReferences().OfType<Cecil.FieldReference>())
                .FirstOrDefault(f => f.DeclaringType.FullName == declaringType.FullName && f.Name == field.Name);
            if (found == null)
            {
                Cecil.TypeDefinition definition = declaringType.Resolve();
                Cecil.FieldDefinition resolved = definition == null ? null : definition.Fields.FirstOrDefault(f => f.Name == field.Name);
                if (resolved == null)
                    throw Unsupported(field);
                found = module.ImportReference(resolved);
            }
            return new Microsoft.Cci.FieldReference(found, field.IsStatic);
        }

        object Variable(ILVariable variable)
        {
            if (variable.Kind == VariableKind.Parameter)
            {
                if (variable.Index == null || variable.Index < 0)
                    throw Unsupported(variable);
                Microsoft.Cci.ParameterDefinition parameter;
                if (!parameters.TryGetValue(variable.Index.Value, out parameter))
                {
                    var definition = method.Parameters[variable.Index.Value];
                    parameters[variable.Index.Value] = parameter = new Microsoft.Cci.ParameterDefinition(host.NameTable.GetNameFor(definition.Name), TypeReference.Of(definition.ParameterType), variable.Index.Value);
                }
                return parameter;
            }
            if (variable.Kind != VariableKind.Local && variable.Kind != VariableKind.StackSlot)
                throw Unsupported(variable);
            LocalDefinition local;
            if (!locals.TryGetValue(variable, out local))
                locals[variable] = local = new LocalDefinition { Name = host.NameTable.GetNameFor(variable.Name), Type = Type(variable.Type) };
            return local;
        }

        // Statements

        public M.BlockStatement Block(Ast.Statement statement)
        {
            var block = new M.BlockStatement();
            var astBlock = statement as Ast.BlockStatement;
            foreach (Ast.Statement child in astBlock != null ? astBlock.Statements.ToList() : new List<Ast.Statement> { statement })
                block.Statements.AddRange(Statements(child));
            return block;
        }

        IStatement Branch(Ast.Statement statement)
        {
            return statement == null ? (IStatement)new M.EmptyStatement() : Block(statement);
        }

        IEnumerable<IStatement> Statements(Ast.Statement s)
        {
            if (s is Ast.BlockStatement)
                return new[] { Block(s) };
            var declaration = s as VariableDeclarationStatement;
            if (declaration != null)
                return declaration.Variables.Select(v =>
                {
                    var rr = v.GetResolveResult() as ILVariableResolveResult;
                    if (rr == null) throw Unsupported(v);
                    return (IStatement)new LocalDeclarationStatement { LocalVariable = (LocalDefinition)Variable(rr.Variable), InitialValue = v.Initializer == null ? null : Expr(v.Initializer) };
                }).ToList();
            if (s is Ast.ExpressionStatement)
                return new[] { new M.ExpressionStatement { Expression = StatementExpression(((Ast.ExpressionStatement)s).Expression) } };
            if (s is IfElseStatement)
            {
                var i = (IfElseStatement)s;
                return new[] { new ConditionalStatement { Condition = Expr(i.Condition), TrueBranch = Branch(i.TrueStatement), FalseBranch = Branch(i.FalseStatement) } };
            }
            if (s is Ast.WhileStatement)
                return new[] { new WhileDoStatement { Condition = Expr(((Ast.WhileStatement)s).Condition), Body = Block(((Ast.WhileStatement)s).EmbeddedStatement) } };
            if (s is Ast.ForStatement)
            {
                var f = (Ast.ForStatement)s;
                return new[] { new M.ForStatement
                {
                    InitStatements = f.Initializers.SelectMany(Statements).ToList(), Condition = f.Condition == null ? null : Expr(f.Condition),
                    IncrementStatements = f.Iterators.SelectMany(Statements).ToList(), Body = Block(f.EmbeddedStatement)
                } };
            }
            if (s is Ast.ReturnStatement)
                return new[] { new M.ReturnStatement { Expression = ((Ast.ReturnStatement)s).Expression == null ? null : Expr(((Ast.ReturnStatement)s).Expression) } };
            if (s is Ast.ThrowStatement && ((Ast.ThrowStatement)s).Expression != null)
                return new[] { new M.ThrowStatement { Exception = Expr(((Ast.ThrowStatement)s).Expression) } };
            if (s is Ast.BreakStatement)
                return new[] { new M.BreakStatement() };
            if (s is Ast.ContinueStatement)
                return new[] { new M.ContinueStatement() };
            throw Unsupported(s);
        }

        // Expressions

        /// <summary>An expression run for its effect: assignments and increments become assignments.</summary>
        IExpression StatementExpression(Ast.Expression e)
        {
            var unary = e as UnaryOperatorExpression;
            if (unary != null && (unary.Operator == UnaryOperatorType.Increment || unary.Operator == UnaryOperatorType.PostIncrement
                || unary.Operator == UnaryOperatorType.Decrement || unary.Operator == UnaryOperatorType.PostDecrement))
            {
                IExpression target = Expr(unary.Expression);
                var one = new CompileTimeConstant { Value = System.Convert.ChangeType(1, System.Type.GetType(target.Type.ToString())), Type = target.Type };
                BinaryOperation step = unary.Operator == UnaryOperatorType.Increment || unary.Operator == UnaryOperatorType.PostIncrement ? (BinaryOperation)new Addition() : new Subtraction();
                step.LeftOperand = target;
                step.RightOperand = one;
                step.Type = target.Type;
                return new Assignment { Target = Target(target), Source = step };
            }
            var assignment = e as AssignmentExpression;
            if (assignment != null)
            {
                IExpression target = Expr(assignment.Left);
                IExpression source = Expr(assignment.Right);
                if (assignment.Operator != AssignmentOperatorType.Assign)
                {
                    BinaryOperatorType? op = AssignmentExpression.GetCorrespondingBinaryOperator(assignment.Operator);
                    if (op == null) throw Unsupported(e);
                    BinaryOperation combined = Binary(op.Value);
                    combined.LeftOperand = target;
                    combined.RightOperand = source;
                    combined.Type = target.Type;
                    source = combined;
                }
                return new Assignment { Target = Target(target), Source = source };
            }
            return Expr(e);
        }

        static TargetExpression Target(IExpression expression)
        {
            var bound = expression as BoundExpression;
            if (bound == null)
                throw Unsupported(expression);
            return new TargetExpression { Definition = bound.Definition, Instance = bound.Instance, Type = bound.Type };
        }

        IExpression Expr(Ast.Expression e)
        {
            if (e is ParenthesizedExpression) return Expr(((ParenthesizedExpression)e).Expression);
            if (e is CheckedExpression || e is UncheckedExpression || e is AssignmentExpression) throw Unsupported(e);
            if (e is PrimitiveExpression)
            {
                object value = ((PrimitiveExpression)e).Value;
                if (value is decimal) throw Unsupported(e);
                return new CompileTimeConstant { Value = value, Type = Type(e.GetResolveResult().Type) };
            }
            if (e is NullReferenceExpression)
                return new CompileTimeConstant { Value = null, Type = TypeReference.Of(module.TypeSystem.Object) };
            if (e is Ast.ThisReferenceExpression)
                return new ThisReference { Type = TypeReference.Of(method.DeclaringType) };
            if (e is IdentifierExpression)
            {
                var rr = e.GetResolveResult() as ILVariableResolveResult;
                if (rr == null) throw Unsupported(e);
                return new BoundExpression { Definition = Variable(rr.Variable), Type = Type(rr.Variable.Type) };
            }
            if (e is MemberReferenceExpression)
            {
                var m = (MemberReferenceExpression)e;
                var field = m.GetSymbol() as IField;
                if (field == null) throw Unsupported(e);
                return new BoundExpression { Definition = Field(field), Instance = field.IsStatic ? null : Expr(m.Target), Type = Type(field.Type) };
            }
            if (e is InvocationExpression)
            {
                var invocation = (InvocationExpression)e;
                var target = invocation.GetSymbol() as IMethod;
                var member = invocation.Target as MemberReferenceExpression;
                if (target == null || target.IsAccessor && member == null) throw Unsupported(e);
                var call = new MethodCall
                {
                    MethodToCall = Method(target), IsStaticCall = target.IsStatic,
                    IsVirtualCall = !target.IsStatic && !(member != null && member.Target is Ast.BaseReferenceExpression) && target.DeclaringType.IsReferenceType == true,
                    ThisArgument = target.IsStatic ? null : member == null ? new ThisReference { Type = TypeReference.Of(method.DeclaringType) } : Expr(member.Target),
                    Type = Type(target.ReturnType),
                };
                call.Arguments.AddRange(invocation.Arguments.Select(Expr));
                return call;
            }
            if (e is ObjectCreateExpression)
            {
                var create = (ObjectCreateExpression)e;
                var constructor = create.GetSymbol() as IMethod;
                if (constructor == null || create.Initializer != null && create.Initializer.Elements.Count > 0) throw Unsupported(e);
                var result = new CreateObjectInstance { MethodToCall = Method(constructor), Type = Type(constructor.DeclaringType) };
                result.Arguments.AddRange(create.Arguments.Select(Expr));
                return result;
            }
            if (e is Ast.CastExpression)
                return new M.Conversion { ValueToConvert = Expr(((Ast.CastExpression)e).Expression), TypeAfterConversion = Type(e.GetResolveResult().Type) };
            if (e is UnaryOperatorExpression)
            {
                var u = (UnaryOperatorExpression)e;
                UnaryOperation result;
                switch (u.Operator)
                {
                    case UnaryOperatorType.Not: result = new LogicalNot(); break;
                    case UnaryOperatorType.Minus: result = new UnaryNegation(); break;
                    case UnaryOperatorType.Plus: result = new UnaryPlus(); break;
                    case UnaryOperatorType.BitNot: result = new OnesComplement(); break;
                    default: throw Unsupported(e);
                }
                result.Operand = Expr(u.Expression);
                result.Type = Type(e.GetResolveResult().Type);
                return result;
            }
            if (e is BinaryOperatorExpression)
            {
                var b = (BinaryOperatorExpression)e;
                IExpression left = Expr(b.Left), right = Expr(b.Right);
                if (b.Operator == BinaryOperatorType.ConditionalAnd)
                    return new Conditional { Condition = left, ResultIfTrue = right, ResultIfFalse = Bool(false), Type = left.Type };
                if (b.Operator == BinaryOperatorType.ConditionalOr)
                    return new Conditional { Condition = left, ResultIfTrue = Bool(true), ResultIfFalse = right, Type = left.Type };
                if (left.Type.ToString() == "System.String" || right.Type.ToString() == "System.String")
                    throw Unsupported(e);
                BinaryOperation result = Binary(b.Operator);
                result.LeftOperand = left;
                result.RightOperand = right;
                result.Type = Type(e.GetResolveResult().Type);
                return result;
            }
            if (e is ConditionalExpression)
            {
                var c = (ConditionalExpression)e;
                return new Conditional { Condition = Expr(c.Condition), ResultIfTrue = Expr(c.TrueExpression), ResultIfFalse = Expr(c.FalseExpression), Type = Type(e.GetResolveResult().Type) };
            }
            throw Unsupported(e);
        }


        CompileTimeConstant Bool(bool value) { return new CompileTimeConstant { Value = value, Type = host.PlatformType.SystemBoolean }; }

        static BinaryOperation Binary(BinaryOperatorType op)
        {
            switch (op)
            {
                case BinaryOperatorType.Add: return new Addition();
                case BinaryOperatorType.Subtract: return new Subtraction();
                case BinaryOperatorType.Multiply: return new Multiplication();
                case BinaryOperatorType.Divide: return new Division();
                case BinaryOperatorType.Modulus: return new Modulus();
                case BinaryOperatorType.BitwiseAnd: return new BitwiseAnd();
                case BinaryOperatorType.BitwiseOr: return new BitwiseOr();
                case BinaryOperatorType.ExclusiveOr: return new ExclusiveOr();
                case BinaryOperatorType.ShiftLeft: return new LeftShift();
                case BinaryOperatorType.ShiftRight: return new RightShift();
                case BinaryOperatorType.Equality: return new Equality();
                case BinaryOperatorType.InEquality: return new NotEquality();
                case BinaryOperatorType.LessThan: return new LessThan();
                case BinaryOperatorType.LessThanOrEqual: return new LessThanOrEqual();
                case BinaryOperatorType.GreaterThan: return new GreaterThan();
                case BinaryOperatorType.GreaterThanOrEqual: return new GreaterThanOrEqual();
                default: throw Unsupported(op);
            }
        }
    }
}

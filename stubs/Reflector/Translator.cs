// Stand-in for the decompiler program's translators (Reflector.ITranslatorManager): the
// disassembler gives a method with its body decompiled into the code model. The decompiling is
// handed on to ICSharpCode.Decompiler; its syntax tree is turned into Reflector.CodeModel.Memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.OutputVisitor;
using ICSharpCode.Decompiler.CSharp.Resolver;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Ast = ICSharpCode.Decompiler.CSharp.Syntax;
using CM = Reflector.CodeModel.Memory;

namespace Reflector
{
    sealed class TranslatorManager : ITranslatorManager, ITranslator
    {
        private readonly Dictionary<string, CSharpDecompiler> decompilers = new Dictionary<string, CSharpDecompiler>();

        /// <summary>
        /// Both arguments are ignored and the same object comes back for every call, so any
        /// optimization or language choice gets this one C# translation, unlike Reflector, where
        /// these arguments pick the disassembler.
        /// </summary>
        public ITranslator CreateDisassembler(string optimization, string language) { return this; }

        public IMethodDeclaration TranslateMethodDeclaration(IMethodDeclaration value)
        {
            var method = (CM.MethodDeclaration)value;
            if (method.Body == null)
                return method;
            CSharpDecompiler decompiler;
            if (!decompilers.TryGetValue(method.FileLocation, out decompiler))
            {
                var settings = new DecompilerSettings
                {
                    AlwaysQualifyMemberReferences = true, ObjectOrCollectionInitializers = false, ExtensionMethods = false,
                    QueryExpressions = false, UsingDeclarations = false, SwitchExpressions = false, ThrowExpressions = false,
                    NullPropagation = false, StringInterpolation = false, OutVariables = false, Discards = false, ShowXmlDocumentation = false,
                };
                decompilers[method.FileLocation] = decompiler = new CSharpDecompiler(method.FileLocation, settings);
            }
            int token = (int)method.Definition.MetadataToken.ToUInt32();
            SyntaxTree tree = decompiler.Decompile(MetadataTokens.EntityHandle(token));
            AstNode body = tree.Descendants.OfType<Ast.BlockStatement>()
                .FirstOrDefault(b => b.Parent is EntityDeclaration || b.Parent is Accessor);
            if (body == null)
                throw new InvalidOperationException("no body decompiled for " + method.Name);
            return method.WithBody(new Converter().Block((Ast.Statement)body));
        }
    }

    /// <summary>Turns the decompiler's C# syntax into the code model.</summary>
    sealed class Converter
    {
        private readonly Dictionary<ILVariable, VariableDeclaration> variables = new Dictionary<ILVariable, VariableDeclaration>();

        static string Display(ICSharpCode.Decompiler.TypeSystem.IType type)
        {
            string keyword;
            if (CSharpNames.Keywords.TryGetValue(type.FullName, out keyword) && type.TypeArguments.Count == 0)
                return keyword;
            var array = type as ICSharpCode.Decompiler.TypeSystem.ArrayType;
            if (array != null)
                return Display(array.ElementType) + "[" + new string(',', array.Dimensions - 1) + "]";
            if (type is ByReferenceType)
                return Display(((ByReferenceType)type).ElementType) + "&";
            return type.TypeArguments.Count == 0 ? type.Name : type.Name + "<" + string.Join(", ", type.TypeArguments.Select(Display)) + ">";
        }

        public static Reflector.CodeModel.IType Type(ICSharpCode.Decompiler.TypeSystem.IType type)
        {
            if (type == null)
                return null;
            if (type is ByReferenceType)
                return Type(((ByReferenceType)type).ElementType);
            var array = type as ICSharpCode.Decompiler.TypeSystem.ArrayType;
            if (array != null)
                return new CM.ArrayType(Display(type));
            return new CM.TypeReference(type.Namespace, type.Name, Display(type));
        }

        static CM.MethodReference Method(IMethod method)
        {
            var parameters = new CM.ParameterDeclarationCollection();
            foreach (IParameter p in method.Parameters)
                parameters.Add(new CM.ParameterDeclaration(p.Name, Type(p.Type)));
            return new CM.MethodReference(method.Name, Type(method.DeclaringType), Type(method.ReturnType), parameters,
                Display(method.DeclaringType) + "." + method.Name + "(" + string.Join(", ", method.Parameters.Select(p => Display(p.Type))) + ")");
        }

        static CM.PropertyDeclaration Property(IProperty property)
        {
            return new CM.PropertyDeclaration(property.Name, Type(property.DeclaringType), Type(property.ReturnType));
        }

        static CM.FieldReference Field(IField field)
        {
            return new CM.FieldReference(field.Name, Type(field.DeclaringType), Type(field.Type), Display(field.DeclaringType) + "." + field.Name);
        }

        VariableDeclaration Variable(ILVariable variable, string name, ICSharpCode.Decompiler.TypeSystem.IType type)
        {
            VariableDeclaration declaration;
            if (variable == null)
                return new VariableDeclaration(name, Type(type));
            if (!variables.TryGetValue(variable, out declaration))
                variables[variable] = declaration = new VariableDeclaration(variable.Name, Type(variable.Type));
            return declaration;
        }

        static T Text<T>(T item, AstNode node) where T : class
        {
            var statement = item as CM.Statement;
            if (statement != null) statement.Text = node.ToString().Trim();
            var expression = item as CM.Expression;
            if (expression != null) expression.Text = node.ToString().Trim();
            return item;
        }

        public IBlockStatement Block(Ast.Statement statement)
        {
            var block = new CM.BlockStatement();
            if (statement == null)
                return block;
            var astBlock = statement as Ast.BlockStatement;
            foreach (Ast.Statement child in astBlock != null ? astBlock.Statements.ToList() : new List<Ast.Statement> { statement })
                foreach (IStatement converted in Statements(child))
                    block.Statements.Add(converted);
            return Text(block, statement);
        }

        IStatement One(IEnumerable<Ast.Statement> statements)
        {
            var list = statements.SelectMany(Statements).ToList();
            if (list.Count == 1)
                return list[0];
            var block = new CM.BlockStatement();
            list.ForEach(block.Statements.Add);
            return list.Count == 0 ? null : block;
        }

        IEnumerable<IStatement> Statements(Ast.Statement s)
        {
            var declaration = s as VariableDeclarationStatement;
            if (declaration != null)
            {
                foreach (VariableInitializer v in declaration.Variables)
                {
                    var rr = v.GetResolveResult() as ILVariableResolveResult;
                    IExpression declared = Text(new VariableDeclarationExpression { Variable = Variable(rr == null ? null : rr.Variable, v.Name, rr == null ? null : rr.Type) }, v);
                    if (v.Initializer != null)
                        declared = Text(new AssignExpression { Target = declared, Expression = Expr(v.Initializer) }, v);
                    yield return Text(new CM.ExpressionStatement { Expression = declared }, s);
                }
                yield break;
            }
            var block = s as Ast.BlockStatement;
            if (block != null)
            {
                yield return Block(block);
                yield break;
            }
            yield return Text(Statement(s), s);
        }

        IStatement Statement(Ast.Statement s)
        {
            if (s is Ast.ExpressionStatement) return new CM.ExpressionStatement { Expression = Expr(((Ast.ExpressionStatement)s).Expression) };
            if (s is IfElseStatement)
            {
                var i = (IfElseStatement)s;
                return new ConditionStatement { Condition = Expr(i.Condition), Then = Block(i.TrueStatement), Else = Block(i.FalseStatement) };
            }
            if (s is Ast.WhileStatement) return new CM.WhileStatement { Condition = Expr(((Ast.WhileStatement)s).Condition), Body = Block(((Ast.WhileStatement)s).EmbeddedStatement) };
            if (s is DoWhileStatement) return new DoStatement { Condition = Expr(((DoWhileStatement)s).Condition), Body = Block(((DoWhileStatement)s).EmbeddedStatement) };
            if (s is Ast.ForStatement)
            {
                var f = (Ast.ForStatement)s;
                return new CM.ForStatement { Initializer = One(f.Initializers), Condition = Expr(f.Condition), Increment = One(f.Iterators), Body = Block(f.EmbeddedStatement) };
            }
            if (s is ForeachStatement)
            {
                var f = (ForeachStatement)s;
                var designation = f.VariableDesignation as SingleVariableDesignation;
                var rr = designation == null ? null : designation.GetResolveResult() as ILVariableResolveResult;
                return new ForEachStatement
                {
                    Variable = Variable(rr == null ? null : rr.Variable, f.VariableDesignation.ToString(), null),
                    Expression = Expr(f.InExpression), Body = Block(f.EmbeddedStatement)
                };
            }
            if (s is Ast.SwitchStatement)
            {
                var sw = (Ast.SwitchStatement)s;
                var result = new CM.SwitchStatement { Expression = Expr(sw.Expression) };
                foreach (Ast.SwitchSection section in sw.SwitchSections)
                {
                    var body = new CM.BlockStatement();
                    foreach (IStatement converted in section.Statements.SelectMany(Statements))
                        body.Statements.Add(converted);
                    CaseLabel label = section.CaseLabels.FirstOrDefault(l => l.Expression != null);
                    if (label == null)
                        result.Cases.Add(new DefaultCase { Body = body });
                    else
                        result.Cases.Add(new ConditionCase { Condition = Expr(label.Expression), Body = body });
                }
                return result;
            }
            if (s is TryCatchStatement)
            {
                var t = (TryCatchStatement)s;
                var result = new TryCatchFinallyStatement { Try = Block(t.TryBlock), Finally = t.FinallyBlock == null ? null : Block(t.FinallyBlock) };
                foreach (Ast.CatchClause c in t.CatchClauses)
                    result.CatchClauses.Add(new CM.CatchClause { Body = Block(c.Body) });
                return result;
            }
            if (s is ReturnStatement) return new MethodReturnStatement { Expression = Expr(((ReturnStatement)s).Expression) };
            if (s is YieldReturnStatement) return new MethodReturnStatement { Expression = Expr(((YieldReturnStatement)s).Expression) };
            if (s is ThrowStatement) return new ThrowExceptionStatement { Expression = Expr(((ThrowStatement)s).Expression) };
            if (s is Ast.BreakStatement || s is YieldBreakStatement) return new CM.BreakStatement();
            if (s is Ast.ContinueStatement) return new CM.ContinueStatement();
            if (s is Ast.GotoStatement) return new CM.GotoStatement();
            if (s is Ast.UsingStatement)
            {
                var u = (Ast.UsingStatement)s;
                var resource = u.ResourceAcquisition as Ast.Expression;
                return new CM.UsingStatement { Expression = resource == null ? null : Expr(resource), Body = Block(u.EmbeddedStatement) };
            }
            if (s is Ast.LockStatement) return new CM.LockStatement { Expression = Expr(((Ast.LockStatement)s).Expression), Body = Block(((Ast.LockStatement)s).EmbeddedStatement) };
            return new CommentStatement();
        }

        IExpressionCollection Arguments(IEnumerable<Ast.Expression> arguments, IExpressionCollection into)
        {
            foreach (Ast.Expression argument in arguments)
                into.Add(Expr(argument));
            return into;
        }

        IExpression TargetOf(ISymbol member)
        {
            var entity = member as IEntity;
            if (entity != null && entity.IsStatic)
                return new CM.TypeReferenceExpression { Type = (ITypeReference)Type(entity.DeclaringType) };
            return new CM.ThisReferenceExpression();
        }

        IExpression Expr(Ast.Expression e)
        {
            if (e == null)
                return null;
            return Text(Convert(e), e);
        }

        IExpression Convert(Ast.Expression e)
        {
            if (e is ParenthesizedExpression) return Convert(((ParenthesizedExpression)e).Expression);
            if (e is DirectionExpression) return Convert(((DirectionExpression)e).Expression);
            if (e is NamedArgumentExpression) return Convert(((NamedArgumentExpression)e).Expression);
            if (e is CheckedExpression) return Convert(((CheckedExpression)e).Expression);
            if (e is UncheckedExpression) return Convert(((UncheckedExpression)e).Expression);
            if (e is AssignmentExpression)
            {
                var a = (AssignmentExpression)e;
                IExpression value = Expr(a.Right);
                BinaryOperatorType? op = AssignmentExpression.GetCorrespondingBinaryOperator(a.Operator);
                if (a.Operator != AssignmentOperatorType.Assign && op.HasValue)
                {
                    if (Binary(op.Value) == null)
                        return new SnippetExpression();
                    var text = new BinaryOperatorExpression(a.Left.Clone(), op.Value, a.Right.Clone());
                    text.AcceptVisitor(new InsertParenthesesVisitor());
                    value = Text(new CM.BinaryExpression { Left = Expr(a.Left), Operator = Binary(op.Value).Value, Right = value }, text);
                }
                return new CM.AssignExpression { Target = Expr(a.Left), Expression = value };
            }
            if (e is InvocationExpression)
            {
                var i = (InvocationExpression)e;
                var method = i.GetSymbol() as IMethod;
                if (method == null)
                    return new SnippetExpression();
                var member = i.Target as MemberReferenceExpression;
                var result = new CM.MethodInvokeExpression
                {
                    Method = Text(new CM.MethodReferenceExpression { Target = member != null ? Expr(member.Target) : TargetOf(method), Method = Method(method) }, i.Target)
                };
                Arguments(i.Arguments, result.Arguments);
                return result;
            }
            if (e is Ast.ObjectCreateExpression)
            {
                var o = (Ast.ObjectCreateExpression)e;
                var constructor = o.GetSymbol() as IMethod;
                var result = new CM.ObjectCreateExpression { Constructor = constructor == null ? null : Method(constructor) };
                Arguments(o.Arguments, result.Arguments);
                return result;
            }
            if (e is IdentifierExpression)
            {
                var rr = e.GetResolveResult();
                var local = rr as ILVariableResolveResult;
                if (local != null && local.Variable.Kind == VariableKind.Parameter)
                    return new CM.ArgumentReferenceExpression { Parameter = new CM.ParameterDeclaration(local.Variable.Name, Type(local.Variable.Type)) };
                if (local != null)
                    return new CM.VariableReferenceExpression { Variable = Variable(local.Variable, local.Variable.Name, local.Type) };
                return Member(e, rr as MemberResolveResult, null);
            }
            if (e is MemberReferenceExpression)
            {
                var m = (MemberReferenceExpression)e;
                var symbol = m.GetSymbol();
                if (symbol is IMethod)
                    return new CM.MethodReferenceExpression { Target = Expr(m.Target), Method = Method((IMethod)symbol) };
                return Member(e, m.GetResolveResult() as MemberResolveResult, Expr(m.Target));
            }
            if (e is IndexerExpression)
            {
                var x = (IndexerExpression)e;
                var property = x.GetSymbol() as IProperty;
                if (property != null)
                {
                    var indexer = new PropertyIndexerExpression { Target = new CM.PropertyReferenceExpression { Target = Expr(x.Target), Property = Property(property) } };
                    Arguments(x.Arguments, indexer.Indices);
                    return indexer;
                }
                var array = new ArrayIndexerExpression { Target = Expr(x.Target) };
                Arguments(x.Arguments, array.Indices);
                return array;
            }
            if (e is Ast.ThisReferenceExpression) return new CM.ThisReferenceExpression();
            if (e is Ast.BaseReferenceExpression) return new CM.BaseReferenceExpression();
            if (e is PrimitiveExpression) return new LiteralExpression { Value = ((PrimitiveExpression)e).Value };
            if (e is NullReferenceExpression) return new LiteralExpression { Value = null };
            if (e is Ast.TypeOfExpression)
            {
                var rr = e.GetResolveResult() as TypeOfResolveResult;
                return new CM.TypeOfExpression { Type = rr == null ? null : Type(rr.ReferencedType) };
            }
            if (e is Ast.TypeReferenceExpression) return new CM.TypeReferenceExpression { Type = Type(e.GetResolveResult().Type) as ITypeReference };
            if (e is Ast.CastExpression) return new CM.CastExpression { Expression = Expr(((Ast.CastExpression)e).Expression) };
            if (e is AsExpression) return new TryCastExpression { Expression = Expr(((AsExpression)e).Expression) };
            if (e is IsExpression) return new CanCastExpression { Expression = Expr(((IsExpression)e).Expression) };
            if (e is BinaryOperatorExpression && Binary(((BinaryOperatorExpression)e).Operator) != null)
            {
                var b = (BinaryOperatorExpression)e;
                return new CM.BinaryExpression { Left = Expr(b.Left), Operator = Binary(b.Operator).Value, Right = Expr(b.Right) };
            }
            if (e is UnaryOperatorExpression) return new CM.UnaryExpression { Expression = Expr(((UnaryOperatorExpression)e).Expression) };
            if (e is ConditionalExpression)
            {
                var c = (ConditionalExpression)e;
                return new ConditionExpression { Condition = Expr(c.Condition), Then = Expr(c.TrueExpression), Else = Expr(c.FalseExpression) };
            }
            if (e is Ast.ArrayCreateExpression)
            {
                var a = (Ast.ArrayCreateExpression)e;
                var result = new CM.ArrayCreateExpression();
                Arguments(a.Arguments, result.Dimensions);
                if (a.Initializer != null)
                    Arguments(a.Initializer.Elements, result.Initializer);
                return result;
            }
            return new SnippetExpression();
        }

        IExpression Member(Ast.Expression e, MemberResolveResult rr, IExpression target)
        {
            if (rr != null && rr.Member is IField)
                return new CM.FieldReferenceExpression { Target = target ?? TargetOf(rr.Member), Field = Field((IField)rr.Member) };
            if (rr != null && rr.Member is IProperty)
                return new CM.PropertyReferenceExpression { Target = target ?? TargetOf(rr.Member), Property = Property((IProperty)rr.Member) };
            return new SnippetExpression();
        }

        /// <summary>The code model's operator; null for one it has no name for.</summary>
        static Reflector.CodeModel.BinaryOperator? Binary(BinaryOperatorType op)
        {
            switch (op)
            {
                case BinaryOperatorType.Add: return Reflector.CodeModel.BinaryOperator.Add;
                case BinaryOperatorType.Subtract: return Reflector.CodeModel.BinaryOperator.Subtract;
                case BinaryOperatorType.Multiply: return Reflector.CodeModel.BinaryOperator.Multiply;
                case BinaryOperatorType.Divide: return Reflector.CodeModel.BinaryOperator.Divide;
                case BinaryOperatorType.Modulus: return Reflector.CodeModel.BinaryOperator.Modulus;
                case BinaryOperatorType.ShiftLeft: return Reflector.CodeModel.BinaryOperator.ShiftLeft;
                case BinaryOperatorType.ShiftRight: return Reflector.CodeModel.BinaryOperator.ShiftRight;
                case BinaryOperatorType.Equality: return Reflector.CodeModel.BinaryOperator.ValueEquality;
                case BinaryOperatorType.InEquality: return Reflector.CodeModel.BinaryOperator.ValueInequality;
                case BinaryOperatorType.BitwiseOr: return Reflector.CodeModel.BinaryOperator.BitwiseOr;
                case BinaryOperatorType.BitwiseAnd: return Reflector.CodeModel.BinaryOperator.BitwiseAnd;
                case BinaryOperatorType.ExclusiveOr: return Reflector.CodeModel.BinaryOperator.BitwiseExclusiveOr;
                case BinaryOperatorType.ConditionalOr: return Reflector.CodeModel.BinaryOperator.BooleanOr;
                case BinaryOperatorType.ConditionalAnd: return Reflector.CodeModel.BinaryOperator.BooleanAnd;
                case BinaryOperatorType.LessThan: return Reflector.CodeModel.BinaryOperator.LessThan;
                case BinaryOperatorType.LessThanOrEqual: return Reflector.CodeModel.BinaryOperator.LessThanOrEqual;
                case BinaryOperatorType.GreaterThan: return Reflector.CodeModel.BinaryOperator.GreaterThan;
                case BinaryOperatorType.GreaterThanOrEqual: return Reflector.CodeModel.BinaryOperator.GreaterThanOrEqual;
                default: return null;
            }
        }
    }
}

// Working replacement for the compiler infrastructure's PE writer (Microsoft.Cci.PeWriter): the
// module is written back through Mono.Cecil, each translated method body compiled anew from its
// statements and expressions into IL; the other bodies keep their IL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Cci.MutableCodeModel;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Cecil = Mono.Cecil;
using M = Microsoft.Cci.MutableCodeModel;

namespace Microsoft.Cci
{
    public static class PeWriter
    {
        public static void WritePeToStream(IModule module, IMetadataHost host, Stream stream)
        {
            // The host goes unused, and the module must be a mutable Module, so any other IModule
            // fails the cast; the library's writer takes any IModule and works through the host.
            Write((Module)module, stream, null);
        }

        public static void WritePeToStream(IModule module, IMetadataHost host, Stream stream, ISourceLocationProvider sourceLocationProvider,
            ILocalScopeProvider localScopeProvider, PdbWriter pdbWriter)
        {
            // The source location and local scope providers are ignored, so recompiled bodies get
            // no sequence points or local scopes, which the library's writer takes from them.
            Write((Module)module, stream, pdbWriter);
        }

        /// <summary>Adds the types, fields and methods that mutators added, then compiles the translated bodies.</summary>
        static void Write(Module module, Stream stream, PdbWriter pdbWriter)
        {
            ModuleDefinition cecil = module.Definition;
            var fields = new Dictionary<IFieldDefinition, Cecil.FieldDefinition>();
            var bodies = new List<Tuple<Cecil.MethodDefinition, IBlockStatement>>();
            foreach (M.TypeDefinition type in module.AllTypes)
            {
                if (type.Definition == null)
                {
                    var attributes = Cecil.TypeAttributes.Class | (type.IsPublic ? Cecil.TypeAttributes.Public : Cecil.TypeAttributes.NotPublic)
                        | (type.IsStatic ? Cecil.TypeAttributes.Abstract | Cecil.TypeAttributes.Sealed : 0);
                    // Only the first base class is taken, and interfaces, generic parameters and
                    // nesting are not written; the type goes into the global namespace whatever
                    // namespace the model gives it.
                    Cecil.TypeReference baseType = type.BaseClasses.Count == 0 ? cecil.TypeSystem.Object : ((TypeReference)type.BaseClasses[0]).Import(cecil);
                    type.Definition = new Cecil.TypeDefinition("", type.Name.Value, attributes, baseType);
                    cecil.Types.Add(type.Definition);
                }
                foreach (M.FieldDefinition field in type.Fields.OfType<M.FieldDefinition>())
                {
                    if (field.Definition == null)
                    {
                        // A new field gets only the static flag and public or private; any other
                        // visibility turns private, and flags such as readonly are dropped.
                        field.Definition = new Cecil.FieldDefinition(field.Name.Value, (field.IsStatic ? Cecil.FieldAttributes.Static : 0)
                            | (field.Visibility == TypeMemberVisibility.Public ? Cecil.FieldAttributes.Public : Cecil.FieldAttributes.Private), ((TypeReference)field.Type).Import(cecil));
                        type.Definition.Fields.Add(field.Definition);
                    }
                    fields[field] = field.Definition;
                }
                foreach (M.MethodDefinition method in type.Methods.OfType<M.MethodDefinition>())
                {
                    if (method.Definition == null)
                    {
                        // A new method gets only these flags, any visibility but public turns
                        // private, and neither the model's parameters nor its generic parameters
                        // are copied onto it.
                        var attributes = Cecil.MethodAttributes.HideBySig | (method.IsStatic ? Cecil.MethodAttributes.Static : 0)
                            | (method.Visibility == TypeMemberVisibility.Public ? Cecil.MethodAttributes.Public : Cecil.MethodAttributes.Private)
                            | (method.IsSpecialName ? Cecil.MethodAttributes.SpecialName : 0) | (method.IsRuntimeSpecial ? Cecil.MethodAttributes.RTSpecialName : 0);
                        method.Definition = new Cecil.MethodDefinition(method.Name.Value, attributes, ((TypeReference)method.Type).Import(cecil));
                        type.Definition.Methods.Add(method.Definition);
                    }
                    var body = method.Body as ISourceMethodBody;
                    if (body != null && body.Block != null)
                        bodies.Add(Tuple.Create(method.Definition, body.Block));
                }
            }
            foreach (var body in bodies)
                new BodyWriter(cecil, body.Item1, fields).Write(body.Item2);
            var parameters = new WriterParameters();
            if (pdbWriter != null)
            {
                parameters.WriteSymbols = true;
                // The PdbWriter writes nothing itself: only its file name is used, Cecil writes a
                // portable PDB there, and that file is closed only after the module is written.
                parameters.SymbolStream = File.Create(pdbWriter.FileName);
                parameters.SymbolWriterProvider = new Mono.Cecil.Cil.PortablePdbWriterProvider();
            }
            cecil.Write(stream, parameters);
            stream.Flush();
            if (parameters.SymbolStream != null)
                parameters.SymbolStream.Dispose();
        }
    }

    /// <summary>Compiles a block of the code model into a method's IL.</summary>
    sealed class BodyWriter
    {
        private readonly ModuleDefinition module;
        private readonly Cecil.MethodDefinition method;
        private readonly ILProcessor il;
        private readonly Dictionary<object, VariableDefinition> locals = new Dictionary<object, VariableDefinition>();
        private readonly Stack<Tuple<Instruction, Instruction>> loops = new Stack<Tuple<Instruction, Instruction>>();
        private readonly Dictionary<IFieldDefinition, Cecil.FieldDefinition> fields;

        public BodyWriter(ModuleDefinition module, Cecil.MethodDefinition method, Dictionary<IFieldDefinition, Cecil.FieldDefinition> fields)
        {
            this.module = module;
            this.method = method;
            this.fields = fields;
            if (!method.HasBody)
                method.Body = new Mono.Cecil.Cil.MethodBody(method);
            method.Body.Instructions.Clear();
            method.Body.Variables.Clear();
            method.Body.ExceptionHandlers.Clear();
            method.Body.InitLocals = true;
            // The symbols of the old body name instructions and locals that are gone.
            method.DebugInformation.SequencePoints.Clear();
            method.DebugInformation.Scope = null;
            il = method.Body.GetILProcessor();
        }

        public void Write(IBlockStatement block)
        {
            Statement(block);
            if (method.ReturnType.FullName == "System.Void")
                il.Emit(OpCodes.Ret);
            else
            {
                // Unreachable, but gives every branch to the end a target that leaves the stack right.
                var result = new VariableDefinition(method.ReturnType);
                method.Body.Variables.Add(result);
                il.Emit(OpCodes.Ldloc, result);
                il.Emit(OpCodes.Ret);
            }
        }

        Cecil.TypeReference Import(ITypeReference type)
        {
            var reference = type as TypeReference;
            if (reference == null)
                throw new InvalidOperationException("no type to write for " + type);
            return reference.Import(module);
        }

        VariableDefinition Local(object definition)
        {
            VariableDefinition variable;
            if (!locals.TryGetValue(definition, out variable))
            {
                variable = new VariableDefinition(Import(((ILocalDefinition)definition).Type));
                method.Body.Variables.Add(variable);
                locals[definition] = variable;
            }
            return variable;
        }

        // Statements

        void Statement(IStatement statement)
        {
            if (statement == null || statement is M.EmptyStatement || statement is AssumeStatement)
                return;
            var block = statement as IBlockStatement;
            if (block != null)
            {
                foreach (IStatement inner in block.Statements.ToList())
                    Statement(inner);
                return;
            }
            var expressionStatement = statement as IExpressionStatement;
            if (expressionStatement != null)
            {
                Effect(expressionStatement.Expression);
                return;
            }
            var declaration = statement as LocalDeclarationStatement;
            if (declaration != null)
            {
                VariableDefinition variable = Local(declaration.LocalVariable);
                if (declaration.InitialValue != null)
                {
                    Value(declaration.InitialValue, variable.VariableType);
                    il.Emit(OpCodes.Stloc, variable);
                }
                return;
            }
            var conditional = statement as IConditionalStatement;
            if (conditional != null)
            {
                Instruction otherwise = il.Create(OpCodes.Nop), end = il.Create(OpCodes.Nop);
                Value(conditional.Condition, null);
                il.Emit(OpCodes.Brfalse, otherwise);
                Statement(conditional.TrueBranch);
                il.Emit(OpCodes.Br, end);
                il.Append(otherwise);
                Statement(conditional.FalseBranch);
                il.Append(end);
                return;
            }
            var returnStatement = statement as IReturnStatement;
            if (returnStatement != null)
            {
                if (returnStatement.Expression != null)
                    Value(returnStatement.Expression, method.ReturnType);
                il.Emit(OpCodes.Ret);
                return;
            }
            var throwStatement = statement as M.ThrowStatement;
            if (throwStatement != null)
            {
                Value(throwStatement.Exception, null);
                il.Emit(OpCodes.Throw);
                return;
            }
            var whileDo = statement as WhileDoStatement;
            if (whileDo != null)
            {
                Loop(null, whileDo.Condition, whileDo.Body, null);
                return;
            }
            var forStatement = statement as M.ForStatement;
            if (forStatement != null)
            {
                Loop(forStatement.InitStatements, forStatement.Condition, forStatement.Body, forStatement.IncrementStatements);
                return;
            }
            if (statement is M.BreakStatement)
            {
                il.Emit(OpCodes.Br, loops.Peek().Item2);
                return;
            }
            if (statement is M.ContinueStatement)
            {
                il.Emit(OpCodes.Br, loops.Peek().Item1);
                return;
            }
            // Statements not handled above, such as try, switch, goto or labeled statements, throw
            // here, where the library writes any body the code model can hold.
            throw new InvalidOperationException("cannot write " + statement.GetType().Name);
        }

        void Loop(List<IStatement> init, IExpression condition, IStatement body, List<IStatement> increment)
        {
            if (init != null)
                init.ForEach(Statement);
            Instruction test = il.Create(OpCodes.Nop), next = il.Create(OpCodes.Nop), end = il.Create(OpCodes.Nop);
            il.Append(test);
            if (condition != null)
            {
                Value(condition, null);
                il.Emit(OpCodes.Brfalse, end);
            }
            loops.Push(Tuple.Create(next, end));
            Statement(body);
            loops.Pop();
            il.Append(next);
            if (increment != null)
                increment.ForEach(Statement);
            il.Emit(OpCodes.Br, test);
            il.Append(end);
        }

        // Expressions

        /// <summary>Runs the expression for its effect, leaving nothing on the stack.</summary>
        void Effect(IExpression expression)
        {
            var assignment = expression as IAssignment;
            if (assignment != null)
            {
                Store(assignment.Target, assignment.Source);
                return;
            }
            Cecil.TypeReference type = Value(expression, null);
            if (type != null && type.FullName != "System.Void")
                il.Emit(OpCodes.Pop);
        }

        void Store(ITargetExpression target, IExpression source)
        {
            // Only locals, parameters and fields are assigned here; any other target, such as an
            // array element or a dereferenced address, reaches the final throw.
            object definition = target.Definition;
            if (definition is ILocalDefinition)
            {
                VariableDefinition variable = Local(definition);
                Value(source, variable.VariableType);
                il.Emit(OpCodes.Stloc, variable);
            }
            else if (definition is ParameterDefinition)
            {
                var parameter = method.Parameters[((ParameterDefinition)definition).Index];
                Value(source, parameter.ParameterType);
                il.Emit(OpCodes.Starg, parameter);
            }
            else if (definition is IFieldDefinition)
            {
                var field = (IFieldDefinition)definition;
                if (!field.IsStatic)
                    Value(target.Instance, null);
                Value(source, fields[field].FieldType);
                il.Emit(field.IsStatic ? OpCodes.Stsfld : OpCodes.Stfld, fields[field]);
            }
            else if (definition is FieldReference)
            {
                var field = (FieldReference)definition;
                Cecil.FieldReference imported = field.Import(module);
                if (!field.IsStatic)
                    Value(target.Instance, null);
                Value(source, imported.FieldType);
                il.Emit(field.IsStatic ? OpCodes.Stsfld : OpCodes.Stfld, imported);
            }
            else
                throw new InvalidOperationException("cannot assign to " + definition);
        }

        static bool IsValueType(Cecil.TypeReference type)
        {
            if (type == null) return false;
            if (type.IsValueType || type.IsPrimitive) return true;
            var definition = type.Resolve();
            return definition != null && definition.IsValueType;
        }

        static int Rank(Cecil.TypeReference type)
        {
            switch (type == null ? "" : type.FullName)
            {
                case "System.Int64": case "System.UInt64": return 2;
                case "System.Single": return 3;
                case "System.Double": return 4;
                default: return 1;
            }
        }

        static bool IsUnsigned(Cecil.TypeReference type)
        {
            string name = type == null ? "" : type.FullName;
            return name == "System.UInt32" || name == "System.UInt64" || name == "System.UInt16" || name == "System.Byte" || name == "System.Char";
        }

        /// <summary>Converts the value on the stack, of type from, to type to.</summary>
        void Convert(Cecil.TypeReference from, Cecil.TypeReference to)
        {
            // Conversions here and the arithmetic in Binary are always unchecked, so an
            // overflowing value wraps rather than throwing, even where the model asks for a
            // checked operation.
            if (to == null || from == null || from.FullName == to.FullName)
                return;
            bool fromValue = IsValueType(from), toValue = IsValueType(to);
            if (fromValue && !toValue)
            {
                il.Emit(OpCodes.Box, from);
                return;
            }
            if (!fromValue && toValue)
            {
                il.Emit(OpCodes.Unbox_Any, to);
                return;
            }
            if (!fromValue)
                return;
            switch (to.FullName)
            {
                case "System.Int64": il.Emit(IsUnsigned(from) ? OpCodes.Conv_U8 : OpCodes.Conv_I8); break;
                case "System.UInt64": il.Emit(OpCodes.Conv_U8); break;
                case "System.Double": il.Emit(OpCodes.Conv_R8); break;
                case "System.Single": il.Emit(OpCodes.Conv_R4); break;
                case "System.Int32": if (Rank(from) > 1) il.Emit(OpCodes.Conv_I4); break;
                case "System.UInt32": if (Rank(from) > 1) il.Emit(OpCodes.Conv_U4); break;
                case "System.Int16": il.Emit(OpCodes.Conv_I2); break;
                case "System.UInt16": case "System.Char": il.Emit(OpCodes.Conv_U2); break;
                case "System.SByte": il.Emit(OpCodes.Conv_I1); break;
                case "System.Byte": il.Emit(OpCodes.Conv_U1); break;
            }
        }

        Cecil.TypeReference TypeOf(IExpression expression)
        {
            return expression.Type == null ? null : Import(expression.Type);
        }

        /// <summary>Pushes the expression's value, converted to the wanted type where one is given; returns the type pushed.</summary>
        Cecil.TypeReference Value(IExpression expression, Cecil.TypeReference wanted)
        {
            Cecil.TypeReference type = Push(expression, wanted);
            Convert(type, wanted);
            return wanted ?? type;
        }

        Cecil.TypeReference Push(IExpression expression, Cecil.TypeReference wanted)
        {
            var constant = expression as CompileTimeConstant;
            if (constant != null)
                return Constant(constant.Value, wanted);
            if (expression is ThisReference)
            {
                il.Emit(OpCodes.Ldarg_0);
                return method.DeclaringType;
            }
            var bound = expression as BoundExpression;
            if (bound != null)
                return Load(bound.Definition, bound.Instance);
            var target = expression as TargetExpression;
            if (target != null)
                return Load(target.Definition, target.Instance);
            var binary = expression as BinaryOperation;
            if (binary != null)
                return Binary(binary);
            var unary = expression as UnaryOperation;
            if (unary != null)
            {
                Cecil.TypeReference operand = Value(unary.Operand, null);
                if (unary is LogicalNot) { il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); return module.TypeSystem.Boolean; }
                if (unary is UnaryNegation) il.Emit(OpCodes.Neg);
                if (unary is OnesComplement) il.Emit(OpCodes.Not);
                return operand;
            }
            var conditional = expression as M.Conditional;
            if (conditional != null)
            {
                Instruction otherwise = il.Create(OpCodes.Nop), end = il.Create(OpCodes.Nop);
                Cecil.TypeReference type = wanted ?? TypeOf(conditional.ResultIfTrue) ?? TypeOf(conditional.ResultIfFalse) ?? module.TypeSystem.Boolean;
                Value(conditional.Condition, null);
                il.Emit(OpCodes.Brfalse, otherwise);
                Value(conditional.ResultIfTrue, type);
                il.Emit(OpCodes.Br, end);
                il.Append(otherwise);
                Value(conditional.ResultIfFalse, type);
                il.Append(end);
                return type;
            }
            var call = expression as MethodCall;
            if (call != null)
            {
                Cecil.MethodReference callee = ((MethodReference)call.MethodToCall).Import(module);
                if (!call.IsStaticCall)
                {
                    Cecil.TypeReference self = Push(call.ThisArgument, null);
                    // A call on a value-typed receiver whose method that same type declares
                    // throws, since the value is pushed rather than its address; a value whose
                    // method comes from a base type is boxed by Convert.
                    if (IsValueType(self) && callee.DeclaringType.FullName == self.FullName)
                        throw new InvalidOperationException("cannot call a method of a value on the stack");
                    Convert(self, callee.DeclaringType);
                }
                for (int i = 0; i < call.Arguments.Count; i++)
                    Value(call.Arguments[i], callee.Parameters[i].ParameterType);
                il.Emit(call.IsVirtualCall ? OpCodes.Callvirt : OpCodes.Call, callee);
                return callee.ReturnType;
            }
            var create = expression as CreateObjectInstance;
            if (create != null)
            {
                Cecil.MethodReference constructor = ((MethodReference)create.MethodToCall).Import(module);
                for (int i = 0; i < create.Arguments.Count; i++)
                    Value(create.Arguments[i], constructor.Parameters[i].ParameterType);
                il.Emit(OpCodes.Newobj, constructor);
                return constructor.DeclaringType;
            }
            var conversion = expression as M.Conversion;
            if (conversion != null)
            {
                Cecil.TypeReference to = Import(conversion.TypeAfterConversion);
                Cecil.TypeReference from = Value(conversion.ValueToConvert, null);
                if (!IsValueType(from) && !IsValueType(to))
                    il.Emit(OpCodes.Castclass, to);
                else
                    Convert(from, to);
                return to;
            }
            var assignment = expression as IAssignment;
            if (assignment != null)
            {
                Store(assignment.Target, assignment.Source);
                return Load(assignment.Target.Definition, assignment.Target.Instance);
            }
            // Other expressions, such as array indexing, address-of, typeof or default values,
            // throw here.
            throw new InvalidOperationException("cannot write " + expression.GetType().Name);
        }

        Cecil.TypeReference Constant(object value, Cecil.TypeReference wanted)
        {
            if (value == null) { il.Emit(OpCodes.Ldnull); return module.TypeSystem.Object; }
            if (value is string) { il.Emit(OpCodes.Ldstr, (string)value); return module.TypeSystem.String; }
            if (value is long || value is ulong) { il.Emit(OpCodes.Ldc_I8, System.Convert.ToInt64(value)); return module.TypeSystem.Int64; }
            if (value is double) { il.Emit(OpCodes.Ldc_R8, (double)value); return module.TypeSystem.Double; }
            if (value is float) { il.Emit(OpCodes.Ldc_R4, (float)value); return module.TypeSystem.Single; }
            if (value is bool) { il.Emit((bool)value ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0); return module.TypeSystem.Boolean; }
            if (value is char) { il.Emit(OpCodes.Ldc_I4, (int)(char)value); return module.TypeSystem.Char; }
            // Any other integral constant is truncated to 32 bits: a uint 4294967295 goes through
            // Int64 4294967295 and is pushed as the int -1, the same bits.
            il.Emit(OpCodes.Ldc_I4, unchecked((int)System.Convert.ToInt64(value)));
            return module.TypeSystem.Int32;
        }

        Cecil.TypeReference Load(object definition, IExpression instance)
        {
            if (definition is ILocalDefinition)
            {
                VariableDefinition variable = Local(definition);
                il.Emit(OpCodes.Ldloc, variable);
                return variable.VariableType;
            }
            if (definition is ParameterDefinition)
            {
                var parameter = method.Parameters[((ParameterDefinition)definition).Index];
                il.Emit(OpCodes.Ldarg, parameter);
                return parameter.ParameterType;
            }
            var added = definition as IFieldDefinition;
            if (added != null)
            {
                if (!added.IsStatic)
                    Value(instance, null);
                il.Emit(added.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, fields[added]);
                return fields[added].FieldType;
            }
            var field = definition as FieldReference;
            if (field != null)
            {
                Cecil.FieldReference imported = field.Import(module);
                if (!field.IsStatic)
                    Value(instance, null);
                il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, imported);
                return imported.FieldType;
            }
            throw new InvalidOperationException("cannot read " + definition);
        }

        /// <summary>Both operands are brought to the wider of their types before the operation.</summary>
        Cecil.TypeReference Binary(BinaryOperation binary)
        {
            Cecil.TypeReference left = TypeOf(binary.LeftOperand) ?? module.TypeSystem.Int32;
            Cecil.TypeReference right = TypeOf(binary.RightOperand) ?? left;
            bool shift = binary is LeftShift || binary is RightShift;
            Cecil.TypeReference operand = shift || Rank(left) >= Rank(right) ? left : right;
            if (!IsValueType(left) || !IsValueType(right))
                operand = null;
            Value(binary.LeftOperand, operand);
            Value(binary.RightOperand, shift ? module.TypeSystem.Int32 : operand);
            bool unsigned = IsUnsigned(operand), real = Rank(operand) > 2;
            Cecil.TypeReference result = operand ?? left;
            if (binary is Addition) il.Emit(OpCodes.Add);
            else if (binary is Subtraction) il.Emit(OpCodes.Sub);
            else if (binary is Multiplication) il.Emit(OpCodes.Mul);
            else if (binary is Division) il.Emit(unsigned ? OpCodes.Div_Un : OpCodes.Div);
            else if (binary is Modulus) il.Emit(unsigned ? OpCodes.Rem_Un : OpCodes.Rem);
            else if (binary is BitwiseAnd) il.Emit(OpCodes.And);
            else if (binary is BitwiseOr) il.Emit(OpCodes.Or);
            else if (binary is ExclusiveOr) il.Emit(OpCodes.Xor);
            else if (binary is LeftShift) il.Emit(OpCodes.Shl);
            else if (binary is RightShift) il.Emit(unsigned ? OpCodes.Shr_Un : OpCodes.Shr);
            else
            {
                result = module.TypeSystem.Boolean;
                if (binary is Equality) il.Emit(OpCodes.Ceq);
                else if (binary is NotEquality) { il.Emit(OpCodes.Ceq); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); }
                else if (binary is LessThan) il.Emit(unsigned ? OpCodes.Clt_Un : OpCodes.Clt);
                else if (binary is GreaterThan) il.Emit(unsigned ? OpCodes.Cgt_Un : OpCodes.Cgt);
                else if (binary is LessThanOrEqual) { il.Emit(unsigned || real ? OpCodes.Cgt_Un : OpCodes.Cgt); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); }
                else if (binary is GreaterThanOrEqual) { il.Emit(unsigned || real ? OpCodes.Clt_Un : OpCodes.Clt); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Ceq); }
                else throw new InvalidOperationException("cannot write " + binary.GetType().Name);
            }
            return result;
        }
    }
}

// Stand-in for the exploration engine's terms (Microsoft.ExtendedReflection.Interpretation): a term
// manager over concrete int and bool values and symbolic input variables; the input model gives
// the variables their values.
using System;
using System.Collections.Generic;
using Microsoft.ExtendedReflection.Metadata;

namespace Microsoft.ExtendedReflection.Interpretation
{
    public enum LayoutKind { I1, I2, I4, I8, R4, R8, Ref }

    public enum BinaryOperator
    {
        Add, Sub, Multiply, Divide, Remainder, And, Or, Xor, ShiftLeft, ShiftRightSigned, ShiftRightUnsigned,
        CompareEqual, CompareGreaterThan, CompareGreaterThanOrEqual
    }

    public sealed class Term
    {
        internal enum Kinds { Constant, Variable, Binary, Not }

        internal Kinds Kind;
        internal LayoutKind Layout;
        internal bool IsBoolean;
        internal long Value;
        internal string Name;
        internal BinaryOperator Operator;
        internal Term Left, Right;

        public override string ToString()
        {
            switch (Kind)
            {
                case Kinds.Constant: return IsBoolean ? (Value != 0 ? "true" : "false") : Value.ToString();
                case Kinds.Variable: return Name;
                case Kinds.Not: return "!(" + Left + ")";
                default: return "(" + Left + " " + Operator + " " + Right + ")";
            }
        }
    }

    public sealed class TermManager
    {
        public Term I4(int value) { return new Term { Kind = Term.Kinds.Constant, Layout = LayoutKind.I4, Value = value }; }
        public Term I8(long value) { return new Term { Kind = Term.Kinds.Constant, Layout = LayoutKind.I8, Value = value }; }
        public Term Bool(bool value) { return new Term { Kind = Term.Kinds.Constant, Layout = LayoutKind.I4, IsBoolean = true, Value = value ? 1 : 0 }; }

        /// <summary>A symbolic input variable; the input model gives its value.</summary>
        public Term Symbol(string name, LayoutKind layout) { return new Term { Kind = Term.Kinds.Variable, Layout = layout, Name = name }; }

        public bool IsValue(Term term) { return term.Kind == Term.Kinds.Constant; }
        public LayoutKind GetLayoutKind(Term term) { return term.Layout; }
        public bool IsProperStackBoolean(Term term) { return term.IsBoolean; }
        public bool IsNotDefaultValue(Term term) { return IsValue(term) && term.Value != 0; }

        public bool TryGetI4Constant(Term term, out int value)
        {
            value = (int)term.Value;
            return IsValue(term) && term.Layout != LayoutKind.I8 && term.Value == value;
        }

        public Term Sub(Term left, Term right) { return Binary(BinaryOperator.Sub, left, right); }

        public Term LogicalNot(Term term)
        {
            if (IsValue(term))
                return Bool(term.Value == 0);
            return new Term { Kind = Term.Kinds.Not, Layout = LayoutKind.I4, IsBoolean = true, Left = term };
        }

        public bool TryGetInnerLogicallyNegatedValue(Term term, out Term inner)
        {
            inner = term.Kind == Term.Kinds.Not ? term.Left : null;
            return inner != null;
        }

        public bool TryGetBinary(Term term, out BinaryOperator op, out Term left, out Term right)
        {
            bool binary = term.Kind == Term.Kinds.Binary;
            op = term.Operator;
            left = binary ? term.Left : null;
            right = binary ? term.Right : null;
            return binary;
        }

        /// <summary>The operation's term; folded to a value when both operands are values.</summary>
        public Term Binary(BinaryOperator op, Term left, Term right)
        {
            bool comparison = op == BinaryOperator.CompareEqual || op == BinaryOperator.CompareGreaterThan || op == BinaryOperator.CompareGreaterThanOrEqual;
            LayoutKind layout = left.Layout == LayoutKind.I8 || right.Layout == LayoutKind.I8 ? LayoutKind.I8 : LayoutKind.I4;
            if (!IsValue(left) || !IsValue(right))
                return new Term { Kind = Term.Kinds.Binary, Operator = op, Left = left, Right = right, IsBoolean = comparison, Layout = comparison ? LayoutKind.I4 : layout };
            long a = left.Value, b = right.Value, r;
            switch (op)
            {
                case BinaryOperator.CompareEqual: return Bool(a == b);
                case BinaryOperator.CompareGreaterThan: return Bool(a > b);
                case BinaryOperator.CompareGreaterThanOrEqual: return Bool(a >= b);
                case BinaryOperator.Add: r = a + b; break;
                case BinaryOperator.Sub: r = a - b; break;
                case BinaryOperator.Multiply: r = a * b; break;
                case BinaryOperator.Divide: r = a / b; break;
                case BinaryOperator.Remainder: r = a % b; break;
                case BinaryOperator.And: r = a & b; break;
                case BinaryOperator.Or: r = a | b; break;
                case BinaryOperator.Xor: r = a ^ b; break;
                case BinaryOperator.ShiftLeft: r = a << (int)b; break;
                case BinaryOperator.ShiftRightSigned: r = a >> (int)b; break;
                default: r = (long)((ulong)a >> (int)b); break;
            }
            return layout == LayoutKind.I8 ? I8(r) : I4(unchecked((int)r));
        }
    }

    /// <summary>Values of the symbolic input variables for one path.</summary>
    public sealed class Model
    {
        private readonly TermManager termManager;
        private readonly Dictionary<string, long> values = new Dictionary<string, long>();

        public Model(TermManager termManager) { this.termManager = termManager; }

        public void SetValue(string variable, long value) { values[variable] = value; }

        public Term GetValue(Term term)
        {
            switch (term.Kind)
            {
                case Term.Kinds.Constant: return term;
                case Term.Kinds.Variable:
                    long value;
                    values.TryGetValue(term.Name, out value);
                    return term.Layout == LayoutKind.I8 ? termManager.I8(value) : termManager.I4((int)value);
                case Term.Kinds.Not: return termManager.LogicalNot(GetValue(term.Left));
                default: return termManager.Binary(term.Operator, GetValue(term.Left), GetValue(term.Right));
            }
        }
    }
}

namespace Microsoft.ExtendedReflection.Interpretation.Interpreter.Monitoring
{
    public sealed class InterpreterFrame
    {
        public InterpreterFrame(Method method, int programCounter) { Method = method; ProgramCounter = programCounter; }
        public Method Method { get; }
        public int ProgramCounter { get; }
    }

    public sealed class Interpreter
    {
        public Interpreter(InterpreterFrame currentFrame, ICallStackTrace callStackTrace) { CurrentFrame = currentFrame; CallStackTrace = callStackTrace; }
        public InterpreterFrame CurrentFrame { get; }
        public ICallStackTrace CallStackTrace { get; }
    }

    public sealed class InstructionInterpreterBinaryOperationEventArgs : EventArgs
    {
        public InstructionInterpreterBinaryOperationEventArgs(Interpreter interpreter, BinaryOperator op, Term left, Term right)
        {
            Interpreter = interpreter; Operator = op; Left = left; Right = right;
        }
        public Interpreter Interpreter { get; }
        public BinaryOperator Operator { get; }
        public Term Left { get; }
        public Term Right { get; }
    }

    public interface IInstructionInterpreterEventSource
    {
        event EventHandler<InstructionInterpreterBinaryOperationEventArgs> BinaryOperationHandler;
    }
}

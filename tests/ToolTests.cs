/*
 * Tests the branch-adding Tool and its CCI helpers. The first test compiles Library, runs Tool.exe
 * under Mono, loads the rewritten module beside the original, checks that both return the same
 * values on sample inputs, and counts conditional-branch instructions with Cecil to show checks
 * were added. The other tests build expression trees by hand with one shared metadata host and the
 * Local and Int helpers, then check Tool.Utility's copy and Equals and the statements
 * AssumptionAdder puts before a return, read back through Added and Chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Cci;
using Microsoft.Cci.MutableCodeModel;
using Xunit;

namespace Tests
{
    public class ToolTests
    {
        /// <summary>
        /// Between and Outside hold compound conditions, Classify an else-if with a negation, Sum a
        /// loop and an arithmetic assignment, Set a comparison stored in a field, and Derived a
        /// constructor that must keep calling Base's.
        /// </summary>
        const string Library = @"public class Logic {
            public int field = 3;
            public static bool Between(int x, int lo, int hi) { return x > lo && x < hi; }
            public static bool Outside(int x, int lo, int hi) { return x <= lo || x >= hi; }
            public int Classify(int x) {
                int result = 0;
                if (x == 5) { result = 1; } else if (x > 10 && !(x > 100)) { result = 2; }
                return result;
            }
            public int Sum(int n) { int total = 0; for (int i = 0; i < n; i++) { total += i * field; } return total; }
            public bool flag;
            public void Set(int a, int b) { flag = a > b; }
        }
        public class Base { public int baseSet; public Base() { baseSet = 42; } }
        public class Derived : Base { public int x; public Derived() { x = 1; } }";

        /// <summary>
        /// Counts the instructions of one Logic method whose flow control is a conditional branch,
        /// so before and after counts can be compared.
        /// </summary>
        static int ConditionalBranches(string path, string method)
        {
            var module = Mono.Cecil.ModuleDefinition.ReadModule(path);
            return module.GetType("Logic").Methods.Single(m => m.Name == method).Body.Instructions
                .Count(i => i.OpCode.FlowControl == Mono.Cecil.Cil.FlowControl.Cond_Branch);
        }

        [Fact]
        public void ToolWritesAModuleThatBehavesTheSameWithMoreBranches()
        {
            string path = Compiler.Compile(Library, "Logic.dll");
            // Tool takes the DLL path and writes path plus ".pe"; its printed text is the
            // assertion message, so a failure shows what it said.
            string output = Programs.Run("Tool.exe", "\"" + path + "\"", Path.GetDirectoryName(path));
            Assert.True(output.Contains("Logic.dll.pe created"), output);
            string rewritten = Path.Combine(Path.GetDirectoryName(path), "Rewritten.dll");
            // The rewritten module gets its own .dll path so both versions can be loaded and
            // compared side by side.
            File.Copy(path + ".pe", rewritten);
            Type before = Assembly.LoadFile(path).GetType("Logic"), after = Assembly.LoadFile(rewritten).GetType("Logic");
            object first = Activator.CreateInstance(before), second = Activator.CreateInstance(after);
            // The inputs straddle each bound: 0 and 100 for Between and Outside, 5, 10 and 100 for
            // Classify; for 101 Between gives false, Outside true, Classify 0 because !(101 > 100)
            // fails, and Sum gives 3 × 5050 = 15150.
            foreach (int x in new[] { -1, 0, 4, 5, 6, 11, 100, 101 })
            {
                foreach (string name in new[] { "Between", "Outside" })
                    Assert.Equal(before.GetMethod(name).Invoke(null, new object[] { x, 0, 100 }), after.GetMethod(name).Invoke(null, new object[] { x, 0, 100 }));
                foreach (string name in new[] { "Classify", "Sum" })
                    Assert.Equal(before.GetMethod(name).Invoke(first, new object[] { x }), after.GetMethod(name).Invoke(second, new object[] { x }));
            }
            // Constructors keep their base constructor call.
            object derived = Activator.CreateInstance(after.Assembly.GetType("Derived"));
            // 42 is set only in Base's constructor, so it is seen only if the rewritten Derived
            // constructor still calls it.
            Assert.Equal(42, derived.GetType().GetField("baseSet").GetValue(derived));
            // Strictly more branches in every method with a comparison, Set included even though
            // its comparison is stored rather than branched on.
            foreach (string name in new[] { "Between", "Outside", "Classify", "Set" })
                Assert.True(ConditionalBranches(rewritten, name) > ConditionalBranches(path, name), name);
            // A loop's condition and an assignment of arithmetic get no checks.
            Assert.Equal(ConditionalBranches(path, "Sum"), ConditionalBranches(rewritten, "Sum"));
        }

        /// <summary>
        /// One shared host gives the name table and platform types every hand-built node uses.
        /// </summary>
        static readonly IMetadataHost host = new PeReader.DefaultHost();

        static BoundExpression Local(string name)
        {
            // Each call makes a new LocalDefinition, so two locals of the same name are different
            // definitions; the test at 438 relies on this.
            return new BoundExpression { Definition = new LocalDefinition { Name = host.NameTable.GetNameFor(name), Type = host.PlatformType.SystemInt32 }, Type = host.PlatformType.SystemInt32 };
        }

        static CompileTimeConstant Int(int value) { return new CompileTimeConstant { Value = value, Type = host.PlatformType.SystemInt32 }; }

        [Fact]
        public void UtilityCopiesComparisonsAndComparesThemByStructure()
        {
            var x = Local("x");
            // x > 5 ? !(x == 7) : false, the conditional form a compound && takes.
            var original = new Conditional { Condition = new GreaterThan { LeftOperand = x, RightOperand = Int(5) }, ResultIfTrue = new LogicalNot { Operand = new Equality { LeftOperand = x, RightOperand = Int(7) } }, ResultIfFalse = new CompileTimeConstant { Value = false, Type = host.PlatformType.SystemBoolean } };
            var copy = (Conditional)Tool.Utility.copy(original);
            Assert.NotSame(original, copy);
            Assert.NotSame(original.Condition, copy.Condition);
            Assert.True(Tool.Utility.Equals(original, copy));

            ((CompileTimeConstant)((GreaterThan)copy.Condition).RightOperand).Value = 6;
            Assert.False(Tool.Utility.Equals(original, copy));
            // Other kinds, and swapped comparisons, are not equal.
            Assert.False(Tool.Utility.Equals(new LessThan { LeftOperand = Int(5), RightOperand = x }, new GreaterThan { LeftOperand = x, RightOperand = Int(5) }));
            // Same value 1 but int against long, so not equal.
            Assert.False(Tool.Utility.Equals(Int(1), new CompileTimeConstant { Value = 1L, Type = host.PlatformType.SystemInt64 }));
            // Bound expressions are equal by their definition.
            Assert.True(Tool.Utility.Equals(x, new BoundExpression(x)));
            Assert.False(Tool.Utility.Equals(x, Local("x")));
            // A kind it does not copy is shared.
            var call = new MethodCall();
            Assert.Same(call, Tool.Utility.copy(call));
        }

        /// <summary>The statements AssumptionAdder puts before a return of the expression.</summary>
        static List<IStatement> Added(IExpression returned)
        {
            // AssumptionAdder is reached by name from the assembly of Tool.Utility and built with
            // the host and null.
            var adder = (CodeMutator)Activator.CreateInstance(typeof(Tool.Utility).Assembly.GetType("Tool.AssumptionAdder"), host, null);
            var block = new BlockStatement();
            var ret = new ReturnStatement { Expression = returned };
            block.Statements.Add(ret);
            // The original return must stay last; everything before it is what the adder inserted.
            var result = (BlockStatement)adder.Visit(block);
            Assert.Same(ret, result.Statements.Last());
            return result.Statements.Take(result.Statements.Count - 1).ToList();
        }

        /// <summary>The conditions of an else-if chain.</summary>
        static IEnumerable<string> Chain(IStatement statement)
        {
            // Follows each FalseBranch while it is a ConditionalStatement; a statement of another
            // kind gives an empty list.
            var conditional = statement as ConditionalStatement;
            while (conditional != null)
            {
                yield return conditional.Condition.ToString();
                conditional = conditional.FalseBranch as ConditionalStatement;
            }
        }

        [Fact]
        public void AssumptionAdderAddsBoundaryChecksForEachConditionKind()
        {
            var x = Local("x");
            // For x > 5 the chain checks x == 6, x == 5, x > 6 and x < 5: the bound, the value
            // just past it, and each side beyond.
            Assert.Equal(new[] { "(x == (5 + 1))", "(x == 5)", "(x > (5 + 1))", "(x < 5)" }, Chain(Added(new GreaterThan { LeftOperand = x, RightOperand = Int(5) }).Single()));
            Assert.Equal(new[] { "(x == (5 - 1))", "(x < (5 - 1))", "(x == 5)", "(x > 5)" }, Chain(Added(new LessThan { LeftOperand = x, RightOperand = Int(5) }).Single()));
            // <= is checked as >, >= as <, and ! as its operand.
            Assert.Equal(Chain(Added(new GreaterThan { LeftOperand = x, RightOperand = Int(5) }).Single()), Chain(Added(new LessThanOrEqual { LeftOperand = x, RightOperand = Int(5) }).Single()));
            Assert.Equal(Chain(Added(new LessThan { LeftOperand = x, RightOperand = Int(5) }).Single()), Chain(Added(new GreaterThanOrEqual { LeftOperand = x, RightOperand = Int(5) }).Single()));
            // The negated equality is checked at 6, 4 and 5, both neighbours of the value and the
            // value itself.
            Assert.Equal(new[] { "(x == (5 + 1))", "(x == (5 - 1))", "(x == 5)" }, Chain(Added(new LogicalNot { Operand = new Equality { LeftOperand = x, RightOperand = Int(5) } }).Single()));
            // An equality of other than int adds nothing; an expression it does not handle adds an assume statement.
            Assert.Empty(Added(new Equality { LeftOperand = x, RightOperand = new CompileTimeConstant { Value = 5L, Type = host.PlatformType.SystemInt64 } }));
            // A bare local is a condition kind it does not split, so one assume statement is
            // added.
            Assert.IsType<AssumeStatement>(Added(x).Single());
        }

        [Fact]
        public void AssumptionAdderAddsAnMcdcPairForEachClauseOfACompoundCondition()
        {
            var x = Local("x");
            var a = new GreaterThan { LeftOperand = x, RightOperand = Int(0) };
            var b = new LessThan { LeftOperand = x, RightOperand = Int(9) };
            // a ? b : false is the form x > 0 && x < 9 takes.
            var and = new Conditional { Condition = a, ResultIfTrue = b, ResultIfFalse = new CompileTimeConstant { Value = false, Type = host.PlatformType.SystemBoolean } };
            List<IStatement> added = Added(and);
            // One MCDC check per clause, then the boundary chain of each clause.
            Assert.Equal(4, added.Count);
            var first = (ConditionalStatement)added[0];
            // The check for clause a: the whole condition with a set to false differs from it with
            // a set to true, which holds only when b is true; for x = 5, false differs from true,
            // so a decides the result.
            Assert.Equal("((false ? (x < 9) : false) != (true ? (x < 9) : false))", first.Condition.ToString());
            Assert.Equal("(x > 0)", ((ConditionalStatement)first.TrueBranch).Condition.ToString());
            // The second check is for clause b, with its own inner test of x < 9.
            Assert.Equal("(x < 9)", ((ConditionalStatement)((ConditionalStatement)added[1]).TrueBranch).Condition.ToString());
            // The last two statements are the four-condition boundary chains of a and b, as for a
            // single comparison at 471 and 472.
            Assert.Equal(4, Chain(added[2]).Count());
            Assert.Equal(4, Chain(added[3]).Count());
        }
    }
}

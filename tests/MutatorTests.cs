/*
 * Runs Mutator.exe on a compiled Calc library, loads the Mutated_Calc.dll meta-program it writes,
 * and checks the comma-separated mutant ids logged as Calc's methods run. The other tests build
 * CCI mutable code model nodes by hand and pass them to the Mutator assembly's
 * ConditionMutantGenerator and ExpressionMutantRetriever, created by reflection. They then read
 * the public fields list, visitedHash, counter and mutated. A retriever is built with the slot
 * numbers it should mutate, and each visit numbers slots across the whole tree.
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
    [Collection("Serial")]
    public class MutatorTests
    {
        /// <summary>
        /// There is one method per construct to mutate: arithmetic, bitwise operators, a while
        /// loop, an if and a for loop.
        /// </summary>
        const string Library = @"public class Calc {
            public static int Arith(int a, int b) { return a * b + 3; }
            public static int Bits(int a, int b) { int r = a & b; r = r | 4; return r; }
            public static int Loop(int n) { int total = 0; int i = 0; while (i < n) { total = total + i; i = i + 1; } return total; }
            public static int Branch(int x) { if (x > 10) { return x - 10; } return x; }
            public static int For(int n) { int total = 0; for (int i = 0; i < n; i++) { total = total + i; } return total; }
        }";

        static string Read(string path)
        {
            // FileShare.ReadWrite lets the log be read while another handle may still hold it open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void MutatorWritesAMetaProgramThatLogsExecutedAndWeaklyKilledMutants()
        {
            string dir = WorkFolder.Enter();
            File.Copy(Compiler.Compile(Library, "Calc.dll"), Path.Combine(dir, "Calc.dll"));
            string output = Programs.Run("Mutator.exe", "Calc.dll", dir);
            // The count follows the colon, and Single throws if that line is missing or printed
            // twice.
            int mutants = int.Parse(output.Split('\n').Single(l => l.StartsWith("****** Generated Mutant Number: ")).Split(':')[1]);
            Assert.True(mutants > 20, output);

            Type calc = Assembly.LoadFile(Path.Combine(dir, "Mutated_Calc.dll")).GetType("Calc");
            // The meta-program computes what the original does.
            Assert.Equal(15, calc.GetMethod("Arith").Invoke(null, new object[] { 3, 4 }));
            // Each id in a log is followed by a comma, so the final comma is trimmed before
            // splitting to avoid an empty last entry.
            string[] executed = Read(Path.Combine(dir, "c:", "MutantExecuted")).TrimEnd(',').Split(',');
            string[] killed = Read(Path.Combine(dir, "c:", "MutantWeakKilled")).TrimEnd(',').Split(',');
            // Arith's mutants run in order; a mutant is weakly killed only when its value differs.
            Assert.Equal(Enumerable.Range(1, executed.Length).Select(i => i.ToString()), executed);
            Assert.NotEmpty(killed);
            Assert.True(killed.Length < executed.Length);
            Assert.Subset(new HashSet<string>(executed), new HashSet<string>(killed));

            // 15 > 10 gives 15 - 10 = 5. Loop(3) sums 0 + 1 + 2 = 3. Bits(3, 4) gives (3 & 4) | 4
            // = 0 | 4 = 4.
            Assert.Equal(5, calc.GetMethod("Branch").Invoke(null, new object[] { 15 }));
            Assert.Equal(3, calc.GetMethod("Loop").Invoke(null, new object[] { 3 }));
            Assert.Equal(4, calc.GetMethod("Bits").Invoke(null, new object[] { 3, 4 }));
            Assert.True(Read(Path.Combine(dir, "c:", "MutantExecuted")).TrimEnd(',').Split(',').Length > executed.Length);
            // The body of a for loop has mutants of its own, logged on each of the three turns.
            int logged = Read(Path.Combine(dir, "c:", "MutantExecuted")).Length;
            Assert.Equal(3, calc.GetMethod("For").Invoke(null, new object[] { 3 }));
            // With n = 3 the loop body runs three times, so at least one id shows up exactly three
            // times.
            Assert.Contains(Read(Path.Combine(dir, "c:", "MutantExecuted")).Substring(logged).TrimEnd(',').Split(',').GroupBy(n => n), g => g.Count() == 3);

            // A module named by a path with folders gets its meta-program beside it.
            string other = Path.Combine(dir, "other");
            Directory.CreateDirectory(other);
            File.Copy(Path.Combine(dir, "Calc.dll"), Path.Combine(other, "Calc.dll"));
            // The path is quoted so it stays a single argument even if the temp path holds spaces.
            Assert.Contains("Successfully Finished", Programs.Run("Mutator.exe", "\"" + Path.Combine(other, "Calc.dll") + "\"", dir));
            Assert.True(File.Exists(Path.Combine(other, "Mutated_Calc.dll")));
        }

        /// <summary>
        /// This one host is shared by every hand-built node and mutator here, and it supplies the
        /// Int32 platform type.
        /// </summary>
        static readonly IMetadataHost host = new PeReader.DefaultHost();

        /// <summary>
        /// The wanted slots go into visitedHash, which the retriever empties as it applies them.
        /// </summary>
        static CodeMutator Retriever(params int[] slots)
        {
            var retriever = (CodeMutator)Activator.CreateInstance(Assembly.Load("Mutator").GetType("Mutator.ExpressionMutantRetriever"), host);
            // GetField with no binding flags finds only public fields.
            retriever.GetType().GetField("visitedHash").SetValue(retriever, new HashSet<int>(slots));
            return retriever;
        }

        static T Field<T>(CodeMutator retriever, string name) { return (T)retriever.GetType().GetField(name).GetValue(retriever); }

        /// <summary>
        /// A new tree is built for each call because visiting may replace or rewrite nodes, as the
        /// nested case below shows.
        /// </summary>
        static Multiplication Product()
        {
            return new Multiplication
            {
                LeftOperand = new CompileTimeConstant { Value = 6, Type = host.PlatformType.SystemInt32 },
                RightOperand = new CompileTimeConstant { Value = 7, Type = host.PlatformType.SystemInt32 },
            };
        }

        [Fact]
        public void ConditionMutantsOfAComparisonLeaveItsArithmeticOperandAlone()
        {
            var generator = (CodeMutator)Activator.CreateInstance(Assembly.Load("Mutator").GetType("Mutator.ConditionMutantGenerator"), host);
            // The comparison's left operand is the product 6 * 7, so any change to the arithmetic
            // would show up as an original that is not a GreaterThan.
            generator.Visit(new GreaterThan { LeftOperand = Product(), RightOperand = new CompileTimeConstant { Value = 10, Type = host.PlatformType.SystemInt32 } });
            var originals = ((System.Collections.IEnumerable)generator.GetType().GetField("list").GetValue(generator)).Cast<object>()
                .Select(pair => pair.GetType().GetField("original").GetValue(pair)).ToList();
            Assert.NotEmpty(originals);
            Assert.All(originals, original => Assert.IsType<GreaterThan>(original));
        }

        [Fact]
        public void RetrieverNumbersSlotsPerNodeKindAndAppliesOneMutantAPass()
        {
            // A product takes slots 1 to 4 for the other operators and 5 to 11 for the shared ones;
            // slot 6 is the zero replacement.
            CodeMutator retriever = Retriever(6);
            var zero = retriever.Visit(Product()) as CompileTimeConstant;
            Assert.Equal(0, zero.Value);
            // The slot that was used is removed, so the set left over is what later passes still
            // have to apply.
            Assert.True(Field<bool>(retriever, "mutated"));
            Assert.Empty(Field<HashSet<int>>(retriever, "visitedHash"));

            // Slot 1 makes an addition; the later wanted slot 6 is passed over in this pass.
            retriever = Retriever(1, 6);
            Assert.IsType<Addition>(retriever.Visit(Product()));
            Assert.Equal(8, Field<int>(retriever, "counter"));
            // Slot 6 stays wanted, to be taken on a later pass.
            Assert.Equal(new[] { 6 }, Field<HashSet<int>>(retriever, "visitedHash"));

            // With no slot wanted, a product takes all eleven and stays as it is.
            retriever = Retriever();
            var product = Product();
            // A visit that applies nothing returns the very same node, and its counter shows 4 + 7
            // = 11 slots.
            Assert.Same(product, retriever.Visit(product));
            Assert.Equal(11, Field<int>(retriever, "counter"));

            // A product inside a product takes slots of its own after the outer one's.
            retriever = Retriever(17);
            var outer = new Multiplication { LeftOperand = Product(), RightOperand = Product().RightOperand };
            retriever.Visit(outer);
            // The inner product is replaced in place within the outer node, so the result is read
            // from outer itself.
            Assert.Equal(0, ((CompileTimeConstant)outer.LeftOperand).Value);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Reflector;
using RegressionTestingFramework;
using RegressionTestingFramework.Diff;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class RegressionTestingTests
    {
        // Changed and Helper differ between the versions; Main's early return comes before every
        // change, its next branch reaches a change on both sides, Other's only on one, and Main's last on neither.
        const string Program = @"public class Calc {
            public static void Main(string[] args) {
                int x = args.Length;
                if (x == 3) return;
                Calc c = new Calc();
                if (x > 2) { c.Changed(x); } else { c.Same(x); }
                c.Other(x);
                if (x == 7) { c.Same(1); } else { c.Same(2); }
            }
            public int Changed(int a) { return a + 1; }
            public int Same(int a) { return a; }
            public int Other(int a) { if (a > 0) return Helper(a); return 0; }
            public int Helper(int a) { return a * 2; }
            public int Grow(int a) { return a; }
            public int Shrink(int a) { a = a + 1; return a; }
            public int Over(int a) { return a; }
            public int Over(string a) { return 0; }
            public int Cut(bool a) { if (a) return 1; throw new System.InvalidOperationException(); }
        }";

        static string Modified
        {
            get
            {
                return Program.Replace("return a + 1;", "return a + 2;").Replace("return a * 2;", "return a * 3;")
                    .Replace("public int Grow(int a) { return a; }", "public int Grow(int a) { a = a * 5; return a; }")
                    .Replace("a = a + 1; return a;", "return a;")
                    .Replace("{ if (a) return 1; throw new System.InvalidOperationException(); }", "{ return 1; }");
            }
        }

        /// <summary>Fills the add-in's window with the two versions of the program and clicks Run, the given number of times.</summary>
        static void RunFromTheWindow(string program, string modified, int runs = 1)
        {
            string dir = WorkFolder.Enter();
            var addin = new RegTestingAddin();
            var window = new Form();
            addin.Load(new ApplicationManager(window));
            var ui = new RegressionTestingFramework.ui.expressUI(new ApplicationManager(window), addin);
            var boxes = ui.Controls[0].Controls.OfType<TextBox>().ToList();
            new[] { Compiler.Compile(program, "Calc.exe"), Compiler.Compile(modified, "Calc.exe"), "Calc", "TestMain", Path.Combine(dir, "out.txt") }.Select((text, i) => boxes[i].Text = text).ToList();
            using (ReflectorHostTests.CloseDialogs(window))
                for (int run = 0; run < runs; run++)
                    ui.Controls[0].Controls.OfType<Button>().Single().PerformClick();
            window.Dispose();
        }

        [Fact]
        public void RunFromTheWindowReportsChangesAndWritesTheBranchLists()
        {
            RunFromTheWindow(Program, Modified);
            string dir = Environment.CurrentDirectory;
            string[] irrelevant = File.ReadAllLines(Path.Combine(dir, "c:", "IrrelavanrBranches.diff"));
            // Other's branch at 2: the side at 15 (return 0) cannot reach a change, the side at 7 can.
            Assert.Contains("Calc-Other(int)2-15;7", irrelevant);
            Assert.DoesNotContain(irrelevant, l => l.StartsWith("Calc-Other(int)2-7;"));
            // Main's last branch reaches no change on either side: both sides are listed; so is
            // the side of its early return.
            Assert.Equal(3, irrelevant.Count(l => l.StartsWith("Calc-Main(string[])")));
            // Only the early return comes before every change. Main's last branch runs after the
            // changes, so their effects can reach it; Other's branch too, since Changed runs before Other.
            Assert.Equal(new[] { "Calc-Main(string[])6-11;12" }, File.ReadAllLines(Path.Combine(dir, "c:", "irrelavantBranchesForPropagation.diff")));
        }

        [Fact]
        public void BranchesInALoopAndInAnOverloadCalledByItsNamesakeAreJudgedByTheirRealFlowAgainAndAgain()
        {
            const string loop = @"public class Calc {
                public static void Main(string[] args) {
                    int i = args.Length;
                    while (true) {
                        if (i >= 10) break;
                        if (i == 5) { i = i + 2; }
                        i = i + 1;
                    }
                    Calc c = new Calc();
                    if (i > 100) { c.Over(i); }
                    c.Changed(i);
                }
                public int Changed(int a) { return a + 1; }
                public int Over(int a) { Over(""s""); throw new System.InvalidOperationException(); }
                public int Over(string s) { if (s.Length > 3) { return 1; } return 0; }
            }";
            RunFromTheWindow(loop, loop.Replace("return a + 1;", "return a + 2;"), 2);
            // The branch inside the loop reaches the change through the loop's exit, so it is not
            // listed. Over(string) returns only into Over(int), which throws, so neither its
            // branch nor Main's side that calls Over(int) reaches the change.
            Assert.Equal(new[] { "Calc-Main(string[])46-51;59", "Calc-Main(string[])7-17;12", "Calc-Over(string)7-12;14", "Calc-Over(string)7-14;12" },
                File.ReadAllLines(Path.Combine("c:", "IrrelavanrBranches.diff")).OrderBy(l => l, StringComparer.Ordinal));
        }

        [Fact]
        public void DifferenceFinderPairsMethodsByNameAndParametersAndMapsSpansToOffsets()
        {
            string original = Compiler.Compile(Program, "Calc.exe"), modified = Compiler.Compile(Modified, "Calc.exe");
            NewDifferenceFinder finder;
            using (ReflectorHostTests.CloseDialogs())
                finder = new NewDifferenceFinder(original, modified, "Calc", null);
            var isModified = typeof(NewDifferenceFinder).GetMethod("isModified", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.Equal(new[] { "Changed", "Cut", "Grow", "Helper", "Shrink" }, finder.Differences.Keys.Where(m => (bool)isModified.Invoke(finder, new object[] { m })).Select(m => m.Name).OrderBy(m => m));

            var pairs = finder.getMod2Orig;
            var overloads = pairs.Where(p => p.Key.Name == "Over").ToList();
            Assert.Equal(2, overloads.Count);
            Assert.All(overloads, p => Assert.Equal(p.Key.Parameters.Single().ParameterType.ToString(), p.Value.Parameters.Single().ParameterType.ToString()));

            var getModifiedOffsets = typeof(NewDifferenceFinder).GetMethod("getModifiedOffsets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Func<string, List<int>> offsets = name => (List<int>)getModifiedOffsets.Invoke(finder, new object[] { finder.Differences[pairs.Single(p => p.Key.Name == name).Value] });
            // ldarg.1 at 0, ldc.i4.1 at 1 replaced by ldc.i4.2.
            Assert.Equal(new[] { 1 }, offsets("Changed"));
            // Instructions added after ldarg.1: the offset of the first one added.
            Assert.Equal(new[] { 1 }, offsets("Grow"));
            // Instructions deleted: the offset is where the modified method goes on.
            Assert.Equal(new[] { 1 }, offsets("Shrink"));
            // Instructions deleted at the very end: the offset of the last instruction.
            Assert.Equal(new[] { 0, 1 }, offsets("Cut"));
            Assert.Empty(offsets("Same"));
        }
    }
}

/*
 * Checks how lists of irrelevant branches shape the search frontier. Each test first writes the
 * two list files and then either runs a small exploration through PexHost.Exclude or reaches into
 * SearchFrontierExcludeAttribute by reflection. The first test compares the printed node decisions
 * for a path before and after the state is infected. The second checks how one list line is parsed
 * and how the lines of a list are merged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Pex.CS.Tests.Parameterized;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class AvoidBranchesTests
    {
        /// <summary>
        /// Public and non-public instance members, so reflection can reach the attribute's private
        /// parser, field and properties.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // foo's branches at 0x12 (sides 0x14 and 0x18) and 0x35 (sides 0x37 and 0x3f).
        static void WriteLists(string irrelevant, string forPropagation)
        {
            // Both files go under the folder returned here, and are written before anything reads
            // them.
            string dir = WorkFolder.Enter();
            File.WriteAllText(Path.Combine(dir, "c:", "IrrelavanrBranches.diff"), irrelevant);
            File.WriteAllText(Path.Combine(dir, "c:", "irrelavantBranchesForPropagation.diff"), forPropagation);
        }

        [Fact]
        public void FrontierKeepsOutIrrelevantBranchesUntilTheStateIsInfected()
        {
            // Each line reads class-method(parameters)branch-next;notNext in decimal, so 18-20;24
            // and 18-24;20 together mark both sides of foo's branch 0x12. The propagation list
            // keeps only side 55 of branch 53.
            WriteLists("SearchStrategyTest-foo(System.Int32[])18-20;24\nSearchStrategyTest-foo(System.Int32[])18-24;20\nSearchStrategyTest-foo(System.Int32[])53-55;63\n",
                "SearchStrategyTest-foo(System.Int32[])53-55;63\n");
            var output = new StringWriter();
            // There are six strings in two groups of three, one group per expected path. Only the
            // second group names Dummy.Check, which the expected output ties to the infected
            // state.
            PexHost.Exclude.Explore(new[]
            {
                "TestExclude,foo,bar", "foo:63", "foo:18,foo:53,bar:18",
                "TestExclude,Dummy.Check,foo,bar", "foo:55,foo:63", "foo:18,foo:53",
            }, output);
            // Carriage returns are dropped so the split works with either line ending, and only
            // the node and path lines are compared.
            string[] lines = output.ToString().Replace("\r", "").Split('\n').Where(l => l.StartsWith("node") || l.StartsWith("path")).ToArray();
            // Node ids vary between runs, so the regex turns each one into n# before the
            // comparison.
            Assert.Equal(new[]
            {
                "path 1: state infected: False",
                "node n#@foo:0012 left out", // both sides irrelevant
                "node n#@foo:0035 left out", // the side reached is irrelevant, the other not covered
                "node n#@bar:0012 kept",
                "path 2: state infected: True", // went through Dummy.Check: the propagation list applies
                "node n#@foo:0012 kept",
                "node n#@foo:0035 kept",
            }, lines.Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^node n\d+", "node n#")));
        }

        /// <summary>
        /// This throws if the property does not exist, because GetProperty then returns null.
        /// </summary>
        static object Property(object o, string name) { return o.GetType().GetProperty(name, Any).GetValue(o); }

        [Fact]
        public void BranchLinesAreParsedAndBothSidesMerge()
        {
            // m's two lines name opposite sides of branch 18, while n's identical line is written
            // twice on purpose.
            WriteLists("T-m(System.Int32[], System.String)18-20;24\nT-m(System.Int32[], System.String)18-24;20\nT-n()7-9;11\nT-n()7-9;11\n", "");
            // The lists are written before the attribute is built, because its irrelevantBranches
            // field, read below, is expected to hold them once it exists.
            var attribute = new SearchFrontierExcludeAttribute("x");
            // Example: "Ns.Type-Run(int, string)42-44;50" splits into the class before the dash,
            // the method before the parenthesis, and the parameters split at commas with the space
            // trimmed.
            object parsed = typeof(SearchFrontierExcludeAttribute).GetMethod("getBranchInfo", Any).Invoke(attribute, new object[] { "Ns.Type-Run(int, string)42-44;50" });
            Assert.Equal("Ns.Type", Property(parsed, "ClassName"));
            Assert.Equal("Run", Property(parsed, "MethodName"));
            Assert.Equal(new[] { 42, 44, 50 }, new[] { "BranchOffset", "NextOffset", "NotNextOffset" }.Select(p => (int)Property(parsed, p)));
            Assert.Equal(new[] { "int", "string" }, (List<string>)Property(parsed, "Parameters"));
            // A next offset of -1 marks both sides.
            object both = typeof(SearchFrontierExcludeAttribute).GetMethod("getBranchInfo", Any).Invoke(attribute, new object[] { "Ns.Type-Run()42--1;50" });
            Assert.Equal(new[] { 42, -1, 50 }, new[] { "BranchOffset", "NextOffset", "NotNextOffset" }.Select(p => (int)Property(both, p)));

            // The private field is read by reflection, then its public getAllBranches is invoked
            // on whatever type it holds.
            object branches = typeof(SearchFrontierExcludeAttribute).GetField("irrelevantBranches", Any).GetValue(attribute);
            var all = ((IEnumerable)branches.GetType().GetMethod("getAllBranches").Invoke(branches, null)).Cast<object>().ToList();
            // The two sides of m's branch merge into one entry for both; n's repeated line stays twice.
            Assert.Equal(new[] { -1, 9, 9 }, all.Select(b => (int)Property(b, "NextOffset")));
            // Only m's merged entry counts as having both sides irrelevant, because n names just
            // side 9.
            Assert.Single((IEnumerable)Property(branches, "BranchesWithBothSidesIrrelevant"));
        }
    }
}

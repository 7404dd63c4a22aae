/*
 * Calls PexTestsFormatter's private static Main by reflection with console output captured. One
 * test builds a folder holding a generated .g.cs file two levels down and a plain .cs file, then
 * checks the Consolidated.cs that Main writes into it. The other runs Main with no arguments.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class PexTestsFormatterTests
    {
        static string Run(params string[] args)
        {
            // Main is non-public, so it is found with NonPublic | Static and invoked with the
            // argument array as its single parameter.
            var main = System.Reflection.Assembly.Load("PexTestsFormatter").GetType("PexTestsFormatter.Program")
                .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            return Output.Of(() => main.Invoke(null, new object[] { args }));
        }

        [Fact]
        public void ConsolidatesGeneratedTestsOfNestedFolders()
        {
            // Each run gets a unique folder, so no Consolidated.cs from an earlier run is read.
            string dir = Path.Combine(Path.GetTempPath(), "fmt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
            // The generated file holds a using directive, a namespace, a partial test class and
            // one test method whose body opens a using statement.
            File.WriteAllText(Path.Combine(dir, "a", "b", "StackTest.g.cs"),
                "using System;\nnamespace Bench\n{\npublic partial class StackTest\n{\npublic void Push01()\n{\nusing (var s = new System.IO.StringWriter())\n{\n}\n}\n}\n}\n");
            // The top-level Other.cs looks like a method but is not a generated .g.cs file, and it
            // must not show up in the result.
            File.WriteAllText(Path.Combine(dir, "Other.cs"), "public void NotATest()\n");
            Run(dir);
            string text = File.ReadAllText(Path.Combine(dir, "Consolidated.cs"));
            Assert.Contains("using System;", text);
            Assert.Contains("using Bench;", text);
            Assert.Contains("public class ConsolidatedPexTest", text);
            Assert.Contains("try {", text);
            Assert.Contains("new StackTest().Push01();", text);
            Assert.DoesNotContain("NotATest", text);
            // A using statement of a test's body is no directive.
            Assert.DoesNotContain("using (", text);
        }

        [Fact]
        public void NoArgumentPrintsTheError()
        {
            // With no arguments, the message of the out-of-range access on the empty array shows
            // up in the captured output.
            Assert.Contains("Index was outside the bounds", Run());
        }
    }
}

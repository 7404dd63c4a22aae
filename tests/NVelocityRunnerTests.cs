using System;
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class NVelocityRunnerTests
    {
        [Fact]
        public void RunnerRunsTheSuiteOfItsAssemblyAndWaitsForAKey()
        {
            var output = new StringWriter();
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader("\n"));
            try { NVelocity.Test.NUnitRunner.Main(new string[0]); }
            finally { Console.SetOut(oldOut); Console.SetIn(oldIn); }
            // The repository holds none of NVelocity's own fixtures, so the suite is empty.
            Assert.Contains("Tests run: 0, Failed: 0, Passed: 0", output.ToString());
            Assert.EndsWith("press any key to close" + Environment.NewLine, output.ToString());
        }
    }
}

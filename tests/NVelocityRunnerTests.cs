/*
 * Feeds a single newline through Console.In so the runner's final key wait returns, runs its Main,
 * and restores the old reader even if Main throws.
 */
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
            TextReader oldIn = Console.In;
            // Without some input here, the wait for a key would block the test.
            Console.SetIn(new StringReader("\n"));
            string output;
            try { output = Output.Of(() => NVelocity.Test.NUnitRunner.Main(new string[0])); }
            finally { Console.SetIn(oldIn); }
            // The repository holds none of NVelocity's own fixtures, so the suite is empty.
            Assert.Contains("Tests run: 0, Failed: 0, Passed: 0", output);
            Assert.EndsWith("press any key to close" + Environment.NewLine, output);
        }
    }
}

/*
 * Runs the benchmark fixtures' parameterized tests through PexHost.Program.Run with values given
 * as strings, and returns the verdict followed by whatever the test printed.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    // The parameterized tests of 001, called the way examples/PexHost calls them.
    [Collection("Serial")]
    public class ParameterizedTestRunTests
    {
        static string Run(Type fixture, string method, params string[] values)
        {
            string result = null;
            // The lambda stores the verdict while Output.Of captures the console output of the
            // same call.
            string printed = Output.Of(() => result = PexHost.Program.Run(fixture.Assembly, fixture.Name, method, values));
            // The verdict comes first so the tests can match its start with StartsWith.
            return result + "\n" + printed;
        }

        [Fact]
        public void PrintPathPassesForARelativePathAndFailsForAnEmptyOne()
        {
            Assert.StartsWith("passed", Run(typeof(Benchmarks.ExceptionThrownbyExternalMethodsTest), "TestPrintPath", "dir\\a.txt"));
            // An empty path string makes the test fail with ArgumentNullException, and the
            // assertion checks that the verdict names it.
            Assert.StartsWith("failed: System.ArgumentNullException", Run(typeof(Benchmarks.ExceptionThrownbyExternalMethodsTest), "TestPrintPath", ""));
        }

        [Fact]
        public void ExternalReturnValueTakesTheBranchOnlyAboveFive()
        {
            // The inputs 3 and 4 sit on either side of the branch that prints the message.
            Assert.DoesNotContain("value > 5!", Run(typeof(Benchmarks.ExternalMethodsReturnValueTest), "ExternalMethodReturnValueTest", "3"));
            Assert.Contains("value > 5!", Run(typeof(Benchmarks.ExternalMethodsReturnValueTest), "ExternalMethodReturnValueTest", "4"));
        }

        [Fact]
        public void PushOntoAFactoryStackFailsOnlyWhenFull()
        {
            // Three, ten and fifteen pushed values give the three verdicts: passed, failed with
            // InvalidOperationException, and discarded.
            Assert.StartsWith("passed", Run(typeof(Benchmarks.FixedSizeStackTest), "TestPush", "1,2,3", "x"));
            Assert.StartsWith("failed: System.InvalidOperationException", Run(typeof(Benchmarks.FixedSizeStackTest), "TestPush", "1,2,3,4,5,6,7,8,9,10", "x"));
            Assert.StartsWith("discarded", Run(typeof(Benchmarks.FixedSizeStackTest), "TestPush", "1,2,3,4,5,6,7,8,9,10,11,12,13,14,15", "x"));
        }
    }
}

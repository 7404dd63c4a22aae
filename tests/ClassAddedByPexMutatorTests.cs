/*
 * Checks that ClassAddedByPexMutator's two static log writers append to MutantExecuted, keeping
 * what was already there, and that they create MutantWeakKilled.
 */
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Serial")]
    public class ClassAddedByPexMutatorTests
    {
        [Fact]
        public void FirstUseOpensBothLogsForAppending()
        {
            string dir = WorkFolder.Enter();
            // The earlier content shows whether the writer appends or overwrites.
            File.WriteAllText(Path.Combine(dir, "c:", "MutantExecuted"), "earlier\n");
            ClassAddedByPexMutator.pexExecutedMutants.WriteLine("1");
            // The flush makes the written line reach the file before it is read back.
            ClassAddedByPexMutator.pexExecutedMutants.Flush();
            ClassAddedByPexMutator.pexWeakKilledMutants.WriteLine("2");
            ClassAddedByPexMutator.pexWeakKilledMutants.Flush();
            Assert.Equal("earlier\n1\n", File.ReadAllText(Path.Combine(dir, "c:", "MutantExecuted")).Replace("\r", ""));
            Assert.Equal("2\n", File.ReadAllText(Path.Combine(dir, "c:", "MutantWeakKilled")).Replace("\r", ""));
        }
    }
}

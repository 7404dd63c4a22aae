using Microsoft.Pex.Framework;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using PexAvoidBranches;
namespace Microsoft.Pex.CS.Tests.Parameterized
{    
    /// <summary>
    /// Pex only explores this class because of this attribute, and the search frontier exclusions
    /// apply through the attribute on TestExclude.
    /// </summary>
    [PexClass(typeof(SearchStrategyTest))]
    [PexAssertReachEventually]
    [TestClass]
    public class SearchStrategyTest 
    {
        
        private void foo(int[] a)
        {
            // negative example
            int matches = 0;
            int count = 0;
            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i] == i)
                    matches++;
                count++;
            }
            // Reaching this needs at least three elements equal to their own index, so the solver
            // has to grow the array and pick values.
            if (matches == 3)
            {
                PexAssert.ReachEventually();
            }
        }
        
        [PexAssertReachEventually]
        private void bar(int[] b)
        {
            // positive examples
            int matches = 0;
            int count = 0;
            for (int i = 0; i < b.Length; ++i)
            {
                if (b[i] == i)
                    matches++;
                count++;
            }
            if (matches == 3)
            PexAssert.ReachEventually();
        }
        [PexMethod]
        [SearchFrontierExclude(@"c:\IrrelavanrBranches.diff")]
                public void TestExclude(int[] a, int[] b)
        {
            PexAssume.IsTrue(a != null);
            PexAssume.IsTrue(b != null);


            // Calling Check is what the infection tracker watches for, so every run of this test
            // takes the propagation list of irrelevant branches.
            Dummy.Check(true);
            foo(a);
            bar(b);
        }
    }
    

}

/*
 * Pex varies y to see how the value returned by ExternalLib.ExternalObj.Compute steers the branch,
 * which prints only when the result exceeds 5.
 */
using System;
using Microsoft.Pex.Framework;


namespace Benchmarks
{
    [PexClass(typeof(ExternalMethodsReturnValueTest))]
    public class ExternalMethodsReturnValueTest
    {


        [PexMethod]
        public void ExternalMethodReturnValueTest(int y)
        {
            int res = ExternalLib.ExternalObj.Compute(y);
            Console.Out.WriteLine("after computation, value is: " + res);
            if (res > 5)
            {
                Console.WriteLine("value > 5!");
            }
        }
    }

}

using System;
using System.Linq;
using NUnit.Framework;
using NUnit.TextUI;

namespace NVelocity.Test
{
    /// <summary>
    /// The suite of the test fixtures in the NVelocity.Test namespace of this assembly.
    /// </summary>
    public class AllTests
    {
        public static TestSuite Suite
        {
            get
            {
                TestSuite suite = new TestSuite("NVelocity.Test");
                foreach (Type type in typeof(AllTests).Assembly.GetTypes()
                    .Where(t => t.Namespace == "NVelocity.Test" && t.IsDefined(typeof(TestFixtureAttribute), true))
                    .OrderBy(t => t.FullName))
                {
                    suite.Add(type);
                }
                return suite;
            }
        }
    }
}

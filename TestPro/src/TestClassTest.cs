/*
 * Parameterized Pex tests that pass generated inputs straight to the static TestClass.Main and
 * sampleLogical, accepting InvalidOperationException, and ArgumentException or its subtypes, when
 * TestClass throws them.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.Pex.Framework;
using Microsoft.Pex.Framework.Validation;

namespace TestPro
{
    [PexClass(typeof(TestClass))]
    [PexAllowedExceptionFromTypeUnderTest(typeof(InvalidOperationException))]
    [PexAllowedExceptionFromTypeUnderTest(typeof(ArgumentException), AcceptExceptionSubtypes = true)]
    [TestClass]
    public class TestClassTest
    {
        [PexMethod]
        internal void Main(string[] args)
        {
            TestClass.Main(args);
        }
        /// <summary>
        /// Pex chooses the three flag values to exercise the paths through sampleLogical.
        /// </summary>
        [PexMethod]
        internal void sampleLogical(bool x, bool y, bool z)
        {
            TestClass.sampleLogical(x, y, z);
        }
    }
}

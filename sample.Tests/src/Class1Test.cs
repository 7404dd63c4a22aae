/*
 * Pex parameterized tests for Class1.sum: a PexMethod wrapper forwards its two inputs to
 * Class1.sum, and generated test methods call that wrapper with fixed inputs and assert the
 * returned value.
 */
using Microsoft.Pex.Framework;
using Microsoft.Pex.Framework.Generated;
using Microsoft.Pex.Framework.Validation;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System;

namespace sample
{
    [PexClass(typeof(Class1))]
    [PexAllowedExceptionFromTypeUnderTest(typeof(InvalidOperationException))]
    [PexAllowedExceptionFromTypeUnderTest(typeof(ArgumentException), AcceptExceptionSubtypes = true)]
    [TestClass]
    public class Class1Test
    {
        /// <summary>
        /// Pex explores inputs through this method, and the generated tests below call it instead
        /// of Class1.sum directly.
        /// </summary>
        [PexMethod]
        public int sum(int a, int b)
        {
            return Class1.sum(a, b);
        }

        [PexGeneratedBy(typeof(Class1Test))]
        [TestMethod]
        public void sum866()
        {
            int a = sum(0, 0);
            Assert.AreEqual<int>(0, a);
        }

        [PexGeneratedBy(typeof(Class1Test))]
        [TestMethod]
        public void sum728()
        {
            int a = sum(11, 0);
            Assert.AreEqual<int>(0, a);
        }
    }
}

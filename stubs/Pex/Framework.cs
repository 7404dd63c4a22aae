// Stand-in for the test generator's framework: the attributes that parameterized tests carry,
// assumptions and assertions. The generator itself is not rebuilt; examples/PexHost does its part.
using System;

namespace Microsoft.Pex.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PexClassAttribute : Attribute
    {
        public PexClassAttribute(Type typeUnderTest) { TypeUnderTest = typeUnderTest; }
        public Type TypeUnderTest { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PexMethodAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PexFactoryMethodAttribute : Attribute
    {
        public PexFactoryMethodAttribute(Type factoredType) { FactoredType = factoredType; }
        public Type FactoredType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class PexAssertReachEventuallyAttribute : Attribute { }

    /// <summary>Thrown by a false assumption: the run is discarded, not failed.</summary>
    public sealed class PexAssumeFailedException : Exception
    {
        public PexAssumeFailedException() : base("assumption violated") { }
    }

    public static class PexAssume
    {
        public static void IsTrue(bool condition)
        {
            if (!condition)
                throw new PexAssumeFailedException();
        }
    }

    public static class PexAssert
    {
        /// <summary>Marks a place the exploration should reach; a run passes through it.</summary>
        public static void ReachEventually() { }
    }
}

namespace Microsoft.Pex.Framework.Validation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PexAllowedExceptionFromTypeUnderTestAttribute : Attribute
    {
        public PexAllowedExceptionFromTypeUnderTestAttribute(Type exceptionType) { ExceptionType = exceptionType; }
        public Type ExceptionType { get; private set; }
        public bool AcceptExceptionSubtypes { get; set; }
    }
}

namespace Microsoft.Pex.Framework.Generated
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PexGeneratedByAttribute : Attribute
    {
        public PexGeneratedByAttribute(Type explorationType) { }
    }
}

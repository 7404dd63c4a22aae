// Stand-in for the exploration engine's small utilities (Microsoft.ExtendedReflection.Utilities.*).
using System;
using System.Text;

namespace Microsoft.ExtendedReflection.Utilities
{
    public delegate T Factory<T>();

    public static class HashCodeHelper
    {
        public static int Combine(params int[] values)
        {
            unchecked
            {
                int hash = 17;
                foreach (int value in values)
                    hash = hash * 31 + value;
                return hash;
            }
        }
    }

    public static class RandomHelper
    {
        public static Random CreateRandom() { return new Random(); }
    }
}

namespace Microsoft.ExtendedReflection.Utilities.Safe
{
    public static class SafeString
    {
        public static string Format(string format, params object[] args) { return string.Format(format, args); }
    }
}

namespace Microsoft.ExtendedReflection.Utilities.Safe.Text
{
    public sealed class SafeStringBuilder
    {
        private readonly StringBuilder builder = new StringBuilder();
        public SafeStringBuilder Append(string text) { builder.Append(text); return this; }
        public override string ToString() { return builder.ToString(); }
    }
}

namespace Microsoft.ExtendedReflection.Utilities.Safe.Diagnostics
{
    public static class SafeDebug
    {
        public static Exception FatalFailOnUnexpectedValue(object value)
        {
            return new InvalidOperationException("unexpected value: " + value);
        }
    }
}

/*
 * Pex tests Push on a generated FixedSizeStack with a generated item.
 */
using System;
using Microsoft.Pex.Framework;

namespace Benchmarks
{
    [PexClass(typeof(FixedSizeStack))]
    public class FixedSizeStackTest
    {
        [PexMethod]
        public void TestPush(FixedSizeStack stack, Object item)
        {
            stack.Push(item);
        }
    }
}

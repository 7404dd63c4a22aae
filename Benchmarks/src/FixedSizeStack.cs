using System;

namespace Benchmarks
{
    /// <summary>
    /// A stack of objects with room for a fixed number of them.
    /// </summary>
    public class FixedSizeStack
    {
        public const int Capacity = 10;

        private readonly Object[] items = new Object[Capacity];
        private int count;

        public void Push(Object item)
        {
            if (count == Capacity)
            {
                throw new InvalidOperationException("The stack is full.");
            }
            items[count++] = item;
        }
    }
}

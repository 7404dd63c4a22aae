/*
 * Builds FixedSizeStack inputs for Pex by pushing each array element in order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Pex.Framework;

namespace Benchmarks {
    public static class StackFactory {
      [PexFactoryMethod(typeof(FixedSizeStack))]
      public static FixedSizeStack Create(Object[] objs) {
        // Pex discards arrays of 15 or more elements, so at most 14 pushes happen here.
        PexAssume.IsTrue(objs.Length < 15);
        FixedSizeStack stack = new FixedSizeStack();
        for (int i = 0; i < objs.Length; i++) {
          stack.Push(objs[i]);
        }
        return stack;
      }
    }
}

/*
 * Holds one distinct call sequence, its source DLL, method and type, its recurrence count and the
 * constructor flag.
 */
using System;
using System.Collections.Generic;
using MethodSeqGenerator;

namespace MethodSeqGenerator
{
  internal class SequenceStore
    {
        public List<MethodInvocationHolder> sequence;
        public String methodName;

        public String dllName;

        public String typedeclName;

        public int frequency = 0;

        public bool includeConstructor;
    }
}

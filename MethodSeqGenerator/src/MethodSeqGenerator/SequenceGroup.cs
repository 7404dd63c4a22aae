/*
 * Keeps a list of distinct method-call sequences, each wrapped in a SequenceStore with a count of
 * how often it recurred. AddToSequenceGroup asks checkForDuplicate for an element-wise equal
 * sequence already held, and that search raises the match's frequency as a side effect. A new
 * sequence is stored with the DLL, method and type names read from SeqGenerator's static current
 * fields, so those must be set before the call. On a repeat, AdaptLoopingInfo may copy nesting
 * depths from the new sequence onto the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MethodSeqGenerator;

namespace MethodSeqGenerator
{
  internal class SequenceGroup
    {
        public List<SequenceStore> sequenceGrpList;

        public SequenceGroup()
        {
            sequenceGrpList = new List<SequenceStore>();
        }


        /// <summary>
        /// Returns true if the seuqnce was new in the sequence group 
        /// and was successfully added,
        /// returns false if the sequence was a duplicate.
        /// </summary>
        /// <param name="methodSequence"></param>
        /// <returns></returns>
        public bool AddToSequenceGroup(List<MethodInvocationHolder> methodSequence, bool includeConstructor)
        {
            List<MethodInvocationHolder> methodSeq = checkForDuplicate(methodSequence);
            if(methodSeq==null)  //no duplicate was found
            {
            SequenceStore store = new SequenceStore();
            store.sequence = methodSequence;
                    // Frequency starts at 1 for this first occurrence, and later duplicates raise
                    // it inside checkForDuplicate.
                    store.frequency = 1;
            store.dllName = SeqGenerator.currentDLL;
            store.methodName = SeqGenerator.currentMethodName;
            store.typedeclName = SeqGenerator.currentTypeDeclarationName;
            store.includeConstructor = includeConstructor;

            
            
                sequenceGrpList.Add(store);
                return true;
 }
            else
            {
                AdaptLoopingInfo(methodSeq, methodSequence);
                return false;
            }

        }

        private List<MethodInvocationHolder> checkForDuplicate(List<MethodInvocationHolder> methodSequence)
        {
            foreach (SequenceStore ss in sequenceGrpList)
            {

                List<MethodInvocationHolder> oldSequence = ss.sequence;
                {
                    //the sequences can't be the same if they are not of the same length
                    if (!(oldSequence.Count == methodSequence.Count))
                        continue;

                    int n = oldSequence.Count;
                    bool isDuplicate = true;
                    for (int i = 0; i < n; i++)
                    {
                        // Equality at each index is decided by MethodInvocationHolder.Equals, and
                        // the first mismatch rules this stored sequence out.
                        if (!oldSequence[i].Equals(methodSequence[i]))
                        {
                            isDuplicate = false;
                            break;
                        }
                    }
                    if (isDuplicate)
                    {
                        ss.frequency++;
                        return oldSequence;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs only after a length match, so indexing both lists by i stays in range. Depths are
        /// copied only when the new sequence shows a loop and the stored one does not.
        /// </summary>
        private void AdaptLoopingInfo(List<MethodInvocationHolder> oldSequence, List<MethodInvocationHolder> newSequence)
        {
           bool newSequenceHasLoopConstructs = hasLoopConstructs(newSequence);
           if(newSequenceHasLoopConstructs)
           {
               bool oldSequenceHadLoopConstructs = hasLoopConstructs(oldSequence);
               if (oldSequenceHadLoopConstructs)
                   return;  //loop information is alredy there.
               for (int i = 0; i < oldSequence.Count; i++)
               {
                   oldSequence[i].nestingDepth=newSequence[i].nestingDepth;
               }
           }
        }

        /// <summary>
        /// Reports a loop when any later call sits deeper than the first, e.g. depths [0,1,1] give
        /// true while [2,2,1] give false. Reads sequence[0], so an empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private bool hasLoopConstructs(List<MethodInvocationHolder> sequence)
        {
            
            int firstMethodNestingDepth = sequence[0].nestingDepth;
            for (int i = 1; i < sequence.Count; i++)
            {
                if (sequence[i].nestingDepth > firstMethodNestingDepth)
                    return true;
            }
            return false;
        }
 }
}

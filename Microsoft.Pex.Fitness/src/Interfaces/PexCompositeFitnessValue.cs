/*
 * Pairs a fitness value with a branch fitness gain as an immutable value; ToString prints values 3
 * and 1 as "fit:3;gain:1".
 */
using Microsoft.ExtendedReflection.Utilities;

namespace Microsoft.Pex.Fitness.Interfaces
{
    internal struct PexCompositeFitnessValue
    {
        public readonly int FitnessValue;
        public readonly int BranchFitnessGain;

        public PexCompositeFitnessValue(int fitnessValue, int branchFitnessGain)
        {
            FitnessValue = fitnessValue;
            BranchFitnessGain = branchFitnessGain;
        }

        public override string ToString()
        {
            return "fit:" + FitnessValue + ";" + "gain:" + BranchFitnessGain;
        }
    }
}

using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.Pex.Fitness.Implementation;
using Microsoft.Pex.Framework.Packages;

namespace Microsoft.Pex.Fitness
{
    /// <summary>
    /// Assembly-level attribute to turn on fitness component
    /// </summary>
    public sealed class PexFitnessPackageAttribute : PexPackageAssemblyAttribute
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PexFitnessPackageAttribute()
            : base(typeof(PexFitnessPackageAttribute))
        {
        }
    }
}

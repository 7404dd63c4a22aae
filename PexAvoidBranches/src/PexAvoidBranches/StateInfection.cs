using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Metadata;

namespace PexAvoidBranches
{
    public class StateInfection: PexComponentBase, IService
    {
        
        bool isStateInfected;
        /// <summary>
        /// Stays false until a tracking run sets it, so before that the frontier always uses the
        /// plain list.
        /// </summary>
        public bool IsStateInfected
        {
            get { return isStateInfected; }
            set { isStateInfected = value; }

        }
    }
}

using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Framework.Strategies;
using Microsoft.Pex.Framework.Packages;
using Microsoft.ExtendedReflection.ComponentModel;

namespace PexAvoidBranches
{
    // The attribute class needs to extend base class for search strategy descriptions.
    public class AvoidBranchesSearchAttribute : PexPackageAttributeBase, IPexExecutionPackage
    {
        /// <summary>
        /// This package registers the StateInfection service that the frontier and the tracker read
        /// from.
        /// </summary>
        StateInfection stateInfection =null;
        /// <summary>
        /// Initializes a new <see cref="AvoidBranchesSearchAttribute"/>.
        /// </summary>
        public AvoidBranchesSearchAttribute()
        {
        }
        protected override void Load(IContainer container)
        {
            
            stateInfection = new StateInfection();
            // The component is added before base.Load so that the service is already in the
            // container when the rest of the package loads.
            container.AddComponent(null, stateInfection);
            base.Load(container);

            
        }

        IPexComponent host;
        protected override void Initialize(IEngine engine)
        {
            base.Initialize(engine);
        }

        public object BeforeExecution(IPexComponent host)
        {
            this.host = host;
            return null;
        }

        public void AfterExecution(IPexComponent host, object data)
        {
        }
        
    }
}

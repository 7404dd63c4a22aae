using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.Drivers;
using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Framework.Packages;
using PexAvoidBranches;

namespace Microsoft.Pex.CS.Tests.Parameterized
{
    /// <summary>
    /// After each path run, replays it with a tracking engine and records whether the marker method
    /// was seen.
    /// </summary>
    public sealed class InfectionTrackAttribute: PexPathPackageAttributeBase
    {

        /// <summary>
        /// This static counter appears only in log messages and is shared by every instance.
        /// </summary>
        static int i = 0;
        protected override void AfterRun(IPexPathComponent host, object data)
        {
            StateInfection stateInfection = host.GetService<StateInfection>();
            InfectionTrackingController vcontroller = new InfectionTrackingController();
            host.Log.LogMessage("Tracker ......", "tracker begins");
            //start tracking
            using (IEngine engine = host.PathServices.TrackingEngineFactory.CreateTrackingEngine(vcontroller))
            {
                engine.GetService<IPexTrackingDriver>().Run();
                // Verify, what happens
                host.Log.LogMessage("Tracker ......", "tracker begins" + (i++));

                //get the tracking result , if any infected methods are present
                stateInfection.IsStateInfected = vcontroller.isInfected;
                if (stateInfection.IsStateInfected)
                    host.Log.LogMessage("Tracker ......", "State Infected" + (i));
                else
                    host.Log.LogMessage("Tracker ......", "State NOT Infected" + (i));

            }
        }

        protected override object BeforeRun(IPexPathComponent host)
        {
            return null;
        }

    }
}

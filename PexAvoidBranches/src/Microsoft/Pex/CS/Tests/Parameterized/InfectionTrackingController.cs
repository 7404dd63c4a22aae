using System;
using System.Collections.Generic;
using Microsoft.Pex.Engine.PostAnalysis;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.Pex.Engine.SearchFrontiers;
using PexAvoidBranches;

namespace Microsoft.Pex.CS.Tests.Parameterized
{
    /// <summary>
    /// Marks isInfected when any tracking callback reports the marker method Dummy.Check(bool).
    /// </summary>
    internal sealed class InfectionTrackingController : PexTrackingControllerBase
    {
        static TypeEx markerType;
        
        const int TopLevelMethodFrameId = 1;
        const int OtherMethodFrameId = 0;


        public bool isInfected = false;
        
        //Check for the presence of the Dummy method inside the current stack frame
        public override void DerivedArguments(int frameId, Method method, Term[] arguments)
        {
           
           if (method.FullName.Equals(dummyMethod.FullName))
           {
               isInfected = true;   
           }
           
        }

        public override PexArgumentTracking GetArgumentTreatment(PexTrackingThread thread, int frameId, Method method)
        {
            //check for the presence of the current method
            if (method.FullName.Equals(dummyMethod.FullName))
            {
                isInfected = true;
            }
                return PexArgumentTracking.TrackByStorage;
        }

        static Method dummyMethod;
        int depth;

        /// <summary>
        /// The marker is resolved once per process by reflection; a missing Check(bool) makes the
        /// type initializer fail.
        /// </summary>
        static InfectionTrackingController()
        {
            markerType = MetadataFromReflection.GetType(typeof(Dummy));
            dummyMethod = markerType.GetMethod("Check", SystemTypes.Bool);
        }

        /// <summary>
        /// The first frame gets id 1 and nested frames get 0, which relies on each frame's disposal
        /// bringing depth back down.
        /// </summary>
        public override int GetNextFrameId(int threadId, Method method)
        {
            return (depth++) == 0 ? TopLevelMethodFrameId : OtherMethodFrameId;
        }

        public override void FrameDisposed(int frameId, PexTrackingFrame frame)
        {
            --depth;
        }

        public override void FrameHasExceptions(int frameId, Method method)
        {
            //check also if some exceptions were not caught
            if (method.FullName.Equals(dummyMethod.FullName))
            {
                isInfected = true;
            }
        }

        //check for Explicit failures
        public override void FrameHasExplicitFailures(int frameId, Method method, IEnumerable<object> exceptionObjects)
        {
            if (method.FullName.Equals(dummyMethod.FullName))
            {
                isInfected = true;
            }
        }
    }
}

using Microsoft.Pex.CS.Tests.Parameterized;
using PexAvoidBranches;

// The engine-level packages of this assembly: the StateInfection service and the tracker that
// sets it after each path.
[assembly: AvoidBranchesSearch]
[assembly: InfectionTrack]

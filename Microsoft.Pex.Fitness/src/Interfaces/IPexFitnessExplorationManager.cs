/*
 * Declares the exploration-wide fitness service, whose targets are int hashes that GetTargetHash
 * builds from a call stack, a method, a program counter and a branch direction. The coverage and
 * fitness members take those ints as target or targetID; some coverage members also take the
 * flipped node. The fitness members attach values per target to execution nodes, with the targets
 * improved so far on the path passed as a SafeSet. They read the values back per node as an int, a
 * per-target map or a string.
 */
using System.Collections.Generic;
using Microsoft.ExtendedReflection.Collections;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;

namespace Microsoft.Pex.Fitness.Interfaces
{
    /// <summary>
    /// Exploration level service that keeps the fitness of the nodes for each target (branch side).
    /// </summary>
    internal interface IPexFitnessExplorationManager
    {
        bool IsLoggingEnabled { get; }
        bool UseBranchFitnessGain { get; }

        int GetTargetHash(ICallStackTrace callStackTrace, MethodDefinition method, int programCounter, bool taken);
        IFiniteSet<MethodDefinition> GetMethodsOfTargetHash(int target);

        bool HasCoveredTarget(int target);
        void AddCoveredTarget(int target);
        void SetCoveredTarget(IExecutionNode flippedNode, int targetID);
        void RemoveFitnessAfterTargetCoverage(int targetID);
        void RemoveFitnessGainAfterTargetCoverage(int targetID);
        void SendEventOnTargetCoverage(IExecutionNode flippedNode, int targetID);

        /// <summary>
        /// User priority is kept per method, not per target; TryGetUserPriority reports whether one
        /// was set.
        /// </summary>
        void SetUserPriority(MethodDefinition method, int priority);
        bool TryGetUserPriority(MethodDefinition method, out int priority);

        void SetFitness(SafeSet<int> targetsImprovedInThisPath, IExecutionNode flippedNode, IEnumerable<IExecutionNode> reversePath, int targetID, int pathFitnessValue);
        bool SetFitnessValueToNode(SafeSet<int> targetsImprovedInThisPath, IExecutionNode flippedNode, IExecutionNode node, int targetID, int pathFitnessValue, int targetFitnessGain, int branchID);
        int GetComputedFitness(IExecutionNode node);
        IFiniteMap<int, PexCompositeFitnessValue> GetTargetFitnessInfo(IExecutionNode node);
        string GetCompositeFitnessRepresentation(IExecutionNode node);

        /// <summary>
        /// Non-boolean comparisons are marked by method and program counter alone, with no call
        /// stack or direction.
        /// </summary>
        void ReachedNonBooleanComparison(MethodDefinition method, int programCounter);
        bool IsReachedNonBooleanComparison(MethodDefinition method, int programCounter);

        event RemoteEventHandler<PexFitnessEventArgs> OnFitness;
        event RemoteEventHandler<PexFitnessEventArgs> OnTargetCoverage;
        event RemoteEventHandler<PexFitnessEventArgs> OnTargetFitnessImprovement;
    }
}

/*
 * Orders the execution nodes Pex may flip next by their fitness toward coverage targets, as
 * reported by the fitness exploration manager service. The abstract base exposes the
 * search-frontier interface and logs each call when the manager's fitness logging is on. It hands
 * storage to the Internal* hooks and subscribes to the manager's fitness, coverage and
 * fitness-improvement events, so a held node whose fitness changes is removed and added again. One
 * subclass keeps a single sorted map from a node's overall computed fitness to inner frontiers.
 * The other keeps sorted fitness buckets per target and picks a target by an adjustable priority.
 * It routes nodes with no uncovered target to an optional default frontier under a virtual target
 * id.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.ExtendedReflection.Collections;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.Pex.Engine.Logging;
using Microsoft.Pex.Engine.SearchFrontiers;
using Microsoft.Pex.Fitness.Interfaces;
using Microsoft.Pex.Engine.ComponentModel;
using System;
using Microsoft.ExtendedReflection.Metadata;
namespace Microsoft.Pex.Fitness.Implementation
{
    /// <summary>
    /// Base frontier that forwards the public search-frontier calls to abstract storage hooks and
    /// turns the manager's events into re-adds and target callbacks. Nested subclasses share its
    /// private constants and state: the random generator, the inner frontier factory, the removal
    /// counter and the flip-feedback fields used by the target-alternating variant.
    /// </summary>
    abstract class PexFitnessFrontierBase : IPexSearchFrontier
    {
        /// <summary>
        /// Value for the virtual target id
        /// </summary>
        private const int VirtualTargetID = int.MaxValue;

        /// <summary>
        /// Fitness value for virtual target. (For normal target it is 0)
        /// </summary>
        private const int FitnessValueOfNodeForVirtualTarget = 1;

        /// <summary>
        /// This priority is for a condition on which we reward the priority of target upon fitness improvement
        /// </summary>
        private const int RewardPriorityAfterTargetFitnessImprovement = 1;

        /// <summary>
        /// The priority multiplier for a condition on which we reward the priority of target upon fitness improvement
        /// </summary>
        private const int RewardPriorityMeritMultiplier = 2;

        /// <summary>
        /// This priority loss is for target after one time use of it.
        /// </summary>
        private const int PriorityLossAfterOneTimeUseOfTarget = 1;

        /// <summary>
        /// For real target, I use threshold to flip for virtual target even if there is some unfruitful flipping(That means flipped nodes does not help to increase fitness value)
        /// </summary>
        private const int ThresholdForUnfruitfulFlipsForRealTargetsBeforeFlippingForVirtualTarget = 2;

        /// <summary>
        /// Random number generator
        /// </summary>
        private readonly Random random;

        /// <summary>
        /// Counter for the flips without leading of any fitness improvement
        /// </summary>
        private int CounterForUnfruitfulFlipsForRealTargets;
        
        /// <summary>
        /// Any preceding flip lead to fitness improvement ?
        /// </summary>
        private bool precedingFlipLeadToFitnessImprovement = false;

        /// <summary>
        /// Last flipped node
        /// </summary>
        private IExecutionNode ourLastFlippedNode = null;


        /// <summary>
        /// The frontier factory to create inner frontiers
        /// </summary>
        private readonly PexLocatedInnerFrontierFactory<int> frontierFactory;
        /// <summary>
        /// The logger
        /// </summary>
        private readonly IPexLog log;

        /// <summary>
        /// A manager object to store fitness info of nodes
        /// </summary>
        private readonly IPexFitnessExplorationManager fitnessExplorationManager;

        /// <summary>
        /// Total number of removed nodes
        /// </summary>
        private int removed;

        /// <summary>
        /// Storage hooks. The public Add, Remove, TryRemove, LocationUpdated, Contains, SkipMany
        /// and HasContent members call these directly, so every placement decision lives in the
        /// subclass.
        /// </summary>
        protected abstract void InternalAdd(IExecutionNode node);
        protected abstract void InternalRemove(IExecutionNode node, bool used);
        protected abstract bool InternalTryRemove(out IExecutionNode node);
        protected abstract void InternalLocationUpdated(IExecutionNode node);
        protected abstract bool InternalContains(IExecutionNode node);
        protected abstract int InternalSkipMany();
        protected abstract bool InternalHasContent { get; }

        /// <summary>
        /// Called when the manager reports that a target has been covered; a subclass may drop that
        /// target's bookkeeping and move its nodes elsewhere.
        /// </summary>
        protected abstract void OnTargetCoverage(int target);

        /// <summary>
        /// Called when the manager reports a fitness gain on a target, with the node whose flip
        /// preceded it, so a subclass can compare it with its own last choice.
        /// </summary>
        protected abstract void OnTargetFitnessImprovement(IExecutionNode flippedNode, int target);

        /// <summary>
        /// A constructor
        /// </summary>
        /// <param name="host">Pex host</param>
        /// <param name="random">Random number generator</param>
        /// <param name="frontierFactory">Frontier factory to create inner frontier per target</param>
        protected PexFitnessFrontierBase(IPexExplorationEngine host, Random random, PexLocatedInnerFrontierFactory<int> frontierFactory)
        {
            // The host must be present because its log and its fitness manager service are read
            // right away.
            Debug.Assert(host != null);

            this.log = (IPexLog)host.Log;
            this.random = random;
            this.frontierFactory = frontierFactory;


            // The manager comes from the host's services and the three handlers are attached here,
            // so each instance reacts to fitness events from construction on without further
            // setup.
            this.fitnessExplorationManager = host.GetService<IPexFitnessExplorationManager>();
            fitnessExplorationManager.OnFitness += fm_OnFitness;
            fitnessExplorationManager.OnTargetCoverage += fm_OnTargetCoverage;
            fitnessExplorationManager.OnTargetFitnessImprovement += fm_OnTargetFitnessImprovement;
        }

        /// <summary>
        /// The node goes through the subclass hook; the messages before and after are written only
        /// when the manager has logging enabled.
        /// </summary>
        public void Add(IExecutionNode node)
        {
            if (fitnessExplorationManager.IsLoggingEnabled)
            {
                log.LogMessage("fitness", "Add node {0}", node);
            }

            InternalAdd(node);

            if (fitnessExplorationManager.IsLoggingEnabled)
            {
                log.LogMessage("fitness", "after Add node {0}", node);
            }

            toLogString();
        }

        /// <summary>
        /// The used flag is passed through unchanged to the subclass, which forwards it to the
        /// inner frontier that held the node.
        /// </summary>
        public void Remove(IExecutionNode node, bool used)
        {
            if (fitnessExplorationManager.IsLoggingEnabled)
            {
                log.LogMessage("fitness", "Remove node {0}, {1}", node, used);
                
            }

            InternalRemove(node, used);
        }

        /// <summary>
        /// Only the log message is added here; the choice of node is made entirely by the subclass
        /// hook.
        /// </summary>
        public bool TryRemove(out IExecutionNode node)
        {
            if (fitnessExplorationManager.IsLoggingEnabled)
            {
                log.LogMessage("fitness", "TryRemove node");
            }
            return InternalTryRemove(out node);
        }

        /// <summary>
        /// The subclass hook runs first. The node is then removed with used set to false and added
        /// again, so its placement is rebuilt from the manager's current fitness data.
        /// </summary>
        public void LocationUpdated(IExecutionNode node)
        {
            InternalLocationUpdated(node);
            // some property has been updated in this node
            Remove(node, false);
            Add(node);
        }

        public bool Contains(IExecutionNode node)
        {
            return InternalContains(node);
        }

        public int SkipMany()
        {
            return InternalSkipMany();
        }

        public bool HasContent
        {
            get { return InternalHasContent; }
        }

        /// <summary>
        /// Always reports no progress, whatever the frontier holds.
        /// </summary>
        public bool IsProgressing
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the user priority of the first method of the target that has one, in the set's
        /// iteration order, and 0 when none do. For example, a target tied to two methods where
        /// only the second has priority 5 gets 5.
        /// </summary>
        private int GetUserDefinedPriority(int target)
        {
            IFiniteSet<MethodDefinition> methodsForTarget = fitnessExplorationManager.GetMethodsOfTargetHash(target);
            foreach (MethodDefinition m in methodsForTarget)
            {
                int userPriority;
                if (fitnessExplorationManager.TryGetUserPriority(m, out userPriority))
                {
                    return userPriority;
                }
            }
            return 0;
        }

        /// <summary>
        /// Only nodes this frontier already holds are moved. Removing with used set to false and
        /// adding again lets the subclass read the new fitness and put the node in the matching
        /// bucket. Nodes not held are ignored.
        /// </summary>
        private void fm_OnFitness(PexFitnessEventArgs e)
        {
            IExecutionNode node = e.Node;
            bool containsNode = InternalContains(node);

            if (containsNode)
            {
                if (fitnessExplorationManager.IsLoggingEnabled)
                {
                    log.LogMessage("fitness", "fm_OnFitness node {0}", node);
                }

                Remove(node, false);
                Add(node);
            }
        }

        /// <summary>
        /// Passes only the target id on to the subclass callback.
        /// </summary>
        void fm_OnTargetCoverage(PexFitnessEventArgs e)
        {
            int target = e.TargetID;

            OnTargetCoverage(target);
        }

        /// <summary>
        /// Passes the flipped node and the target id on to the subclass callback.
        /// </summary>
        void fm_OnTargetFitnessImprovement(PexFitnessEventArgs e)
        {
            int target = e.TargetID;
            OnTargetFitnessImprovement(e.FlippedNode, target);
        }

        #region IPexSearchFrontier Members

        /// <summary>
        /// Writes the number of nodes taken out through TryRemove under a tree node named after the
        /// runtime type.
        /// </summary>
        public void DumpStatistics(DumpTreeWriter writer, int depth)
        {
            object i = writer.StartNode(GetType().Name);
            using (TextWriter w = writer.CreateTextWriter())
            {
                w.WriteLine("{0} nodes removed", removed);
                writer.CloseTextWriter(w);
            }

            writer.EndNode(i);
        }

        #endregion

        #region private methods for debug purpose
        private void toLogString()
        {
        }
        #endregion


        #region private classes to store some data

        /// <summary>
        /// Per-target store that groups nodes into inner frontiers by fitness value. It also keeps
        /// a map from each node back to its fitness, so the node's bucket can be found again for
        /// removal.
        /// </summary>
        private class FitnessFrontierWrapper
        {
            private readonly PexLocatedInnerFrontierFactory<int> frontierFactory;

            /// <summary>
            /// Keyed by fitness in sorted order. TryRemove walks the buckets in this key order and
            /// takes from the first one that yields a node.
            /// </summary>
            private readonly SafeSortedDictionary<int, IPexSearchFrontier> frontiers
                = new SafeSortedDictionary<int, IPexSearchFrontier>();

            /// <summary>
            /// Remember the node vs its fitness value
            /// </summary>
            private readonly SafeDictionary<IExecutionNode, int> nodes
                = new SafeDictionary<IExecutionNode, int>();

            public IFiniteMap<int, IPexSearchFrontier> FitnessFrontier
            {
                get { return frontiers; }
            }

            public IFiniteSet<IExecutionNode> StoredNodes
            {
                get
                {
                    return nodes.Keys;
                }
            }

            public FitnessFrontierWrapper(PexLocatedInnerFrontierFactory<int> frontierFactory)
            {
                this.frontierFactory = frontierFactory;
            }

            /// <summary>
            /// Returns a copy of the node keys so a caller can remove nodes from this wrapper while
            /// iterating over them.
            /// </summary>
            public SafeSet<IExecutionNode> CloneNodes()
            {
                return new SafeSet<IExecutionNode>(nodes.Keys);
            }

            /// <summary>
            /// The inner frontier for a fitness value is created through the factory on first use.
            /// Recording the fitness lets Remove find the node's bucket later.
            /// </summary>
            public void Add(IExecutionNode node, int fitness)
            {
                IPexSearchFrontier fitnessFrontier;
                if (!frontiers.TryGetValue(fitness, out fitnessFrontier))
                {
                    fitnessFrontier = frontierFactory(fitness);
                    frontiers[fitness] = fitnessFrontier;
                }
                fitnessFrontier.Add(node);

                // remember about the node
                nodes.Add(node, fitness);
            }

            /// <summary>
            /// Get fitness for the node.
            /// </summary>
            /// <param name="node">node</param>
            /// <param name="fitness">Fitness value to get if the node is there.</param>
            /// <returns>true if node is there. false otherwise</returns>
            public bool TryGetNodeFitness(IExecutionNode node, out int fitness)
            {
                return nodes.TryGetValue(node, out fitness);
            }

            /// <summary>
            /// Remove the node from the inner frontier of its fitness value.
            /// </summary>
            /// <param name="innerFrontierExcluded">we excludes removing it because we
            /// remove nodes from inner frontier after TryRemove.</param>
            public void Remove(IExecutionNode node, bool used, IPexSearchFrontier innerFrontierExcluded)
            {
                // A node not stored for this target is ignored.
                int fitness;
                if (!nodes.TryGetValue(node, out fitness))
                {
                    return;
                }
                IPexSearchFrontier fitnessFrontier;
                if (frontiers.TryGetValue(fitness, out fitnessFrontier))
                {
                    // When the node's bucket is the inner frontier TryRemove already took it from,
                    // neither that frontier nor the node map is touched again. The emptiness check
                    // below still runs, so a drained bucket is dropped either way.
                    if (innerFrontierExcluded == null || innerFrontierExcluded != fitnessFrontier)
                    {
                        fitnessFrontier.Remove(node, used);
                        nodes.Remove(node);
                    }
                    if (!fitnessFrontier.HasContent)
                    {
                        frontiers.Remove(fitness);
                    }
                }
            }

            /// <summary>
            /// Walks the fitness buckets in key order. The first bucket whose own TryRemove
            /// succeeds supplies the node, and that fitness and bucket are returned, so the caller
            /// can skip this bucket when it removes the node from the other frontiers. Empty
            /// buckets are not dropped here.
            /// </summary>
            public bool TryRemove(out IExecutionNode node, out int fitness, out IPexSearchFrontier innerFrontierChosen)
            {
                foreach (SafeKeyValuePair<int, IPexSearchFrontier> kv in frontiers)
                {
                    fitness = kv.Key;
                    innerFrontierChosen = kv.Value;
                    if (innerFrontierChosen.TryRemove(out node))
                    {
                        nodes.Remove(node);
                        return true;
                    }
                }
                // All outputs are reset when no bucket yields a node.
                node = null;
                fitness = 0;
                innerFrontierChosen = null;
                return false;
            }

        } // FitnessFrontierWrapper
        #endregion

        #region private classes for OverallMinFitnessValueForAllTargets
        /// <summary>
        /// Frontier variant that ignores individual targets. Each node sits in exactly one inner
        /// frontier keyed by the overall fitness the manager computes for it, and nodes are taken
        /// from the first key in sorted order.
        /// </summary>
        public class OverallMinFitnessValueForAllTargets : PexFitnessFrontierBase
        {



            /// <summary>
            /// Sorted (fitness -> inner frontiers) dictionary
            /// </summary>
            private readonly SafeSortedDictionary<int, IPexSearchFrontier> fitnessIndexedInnerFrontiers = new SafeSortedDictionary<int, IPexSearchFrontier>();

            /// <summary>
            /// Dictionary to store the fitness info for the node
            /// </summary>
            private readonly SafeDictionary<IExecutionNode, int> nodesFitness = new SafeDictionary<IExecutionNode, int>();
            /// <summary>
            /// The default frontier argument is accepted but not stored by this variant.
            /// </summary>
            public OverallMinFitnessValueForAllTargets(IPexExplorationEngine host, Random random, PexLocatedInnerFrontierFactory<int> frontierFactory, IPexSearchFrontier defaultFrontier)
                : base(host, random, frontierFactory)
            {
            }

            /// <summary>
            /// Fitness is read once, at add time. Later changes reach this class only through the
            /// base class's remove-and-add on fitness events.
            /// </summary>
            protected override void InternalAdd(IExecutionNode node)
            {
                int overallFitness = fitnessExplorationManager.GetComputedFitness(node);
                this.nodesFitness.Add(node, overallFitness);

                IPexSearchFrontier fitnessSpecificFrontier;
                if (!fitnessIndexedInnerFrontiers.TryGetValue(overallFitness, out fitnessSpecificFrontier))
                {
                    fitnessSpecificFrontier = frontierFactory(overallFitness);
                    this.fitnessIndexedInnerFrontiers[overallFitness] = fitnessSpecificFrontier;
                }
                fitnessSpecificFrontier.Add(node);
            }

            /// <summary>
            /// Uses the fitness recorded at add time, not a fresh one, so the node is looked up in
            /// the bucket it was actually put into even if its computed fitness has changed since.
            /// </summary>
            protected override void InternalRemove(IExecutionNode node, bool used)
            {
                int overallFitness = this.nodesFitness[node];
                IPexSearchFrontier s = this.fitnessIndexedInnerFrontiers[overallFitness];

                s.Remove(node, used);

                if (!s.HasContent)
                {
                    fitnessIndexedInnerFrontiers.Remove(overallFitness);
                }

                nodesFitness.Remove(node);
            }

     

            /// <summary>
            /// Takes the first node from the first bucket, in sorted key order, that yields one. It
            /// then counts the removal, forgets the node's fitness and drops the bucket if it is
            /// now empty.
            /// </summary>
            protected override bool InternalTryRemove(out IExecutionNode node)
            {
                foreach (SafeKeyValuePair<int, IPexSearchFrontier> kv in fitnessIndexedInnerFrontiers)
                {
                    int fitness = kv.Key;
                    IPexSearchFrontier innerFrontierChosen = kv.Value;
                    if (innerFrontierChosen.TryRemove(out node))
                    {
                        removed++;

                        nodesFitness.Remove(node);

                        if (!innerFrontierChosen.HasContent)
                        {
                            fitnessIndexedInnerFrontiers.Remove(fitness);
                        }

                        return true;
                    }
                }

                if (fitnessExplorationManager.IsLoggingEnabled)
                {
                    log.LogMessage("fitness", "no node available");
                }

                node = null;
                return false;
            }

            /// <summary>
            /// We don't need to handle it currently
            /// </summary>
            /// <param name="node"></param>
            protected override void InternalLocationUpdated(IExecutionNode node)
            {
            }

            /// <summary>
            /// Membership is judged by the fitness map, not by the inner frontiers.
            /// </summary>
            protected override bool InternalContains(IExecutionNode node)
            {
                return nodesFitness.ContainsKey(node);
            }

            /// <summary>
            /// Content is judged by the node map rather than by asking the inner frontiers.
            /// </summary>
            protected override bool InternalHasContent
            {
                get { return nodesFitness.Count > 0; }
            }

            /// <summary>
            /// This variant keeps no per-target state, so coverage needs no handling.
            /// </summary>
            protected override void OnTargetCoverage(int target)
            {

            }

            /// <summary>
            /// No target priorities exist in this variant, so there is nothing to reward.
            /// </summary>
            protected override void OnTargetFitnessImprovement(IExecutionNode flippedNode, int target)
            {

            }



            /// <summary>
            /// Reports that no nodes were skipped.
            /// </summary>
            protected override int InternalSkipMany()
            {
                return 0;
            }
        }
        #endregion

        #region private classes for Default Frontier Wrapper
        /// <summary>
        /// Wraps the optional default frontier and mirrors, in a separate set, the nodes added
        /// through it. The target-alternating frontier compares that set's count with its own total
        /// when deciding whether to use the default frontier.
        /// </summary>
        private class DefaultFrontierWrapper
        {
            /// <summary>
            /// The wrapped frontier is public so the caller can pass it as the frontier to exclude
            /// after a TryRemove from it.
            /// </summary>
            public readonly IPexSearchFrontier DefaultFrontier;
            private readonly SafeSet<IExecutionNode> nodes = new SafeSet<IExecutionNode>();
            public DefaultFrontierWrapper(IPexSearchFrontier frontier)
            {
                this.DefaultFrontier = frontier;
            }

            /// <summary>
            /// Get node for default fitness only.
            /// </summary>
            public IFiniteSet<IExecutionNode> Nodes
            {
                get
                {
                    return nodes;
                }
            }

            /// <summary>
            /// Asks the inner frontier, not the mirror set.
            /// </summary>
            public bool Contains(IExecutionNode node)
            {
                return this.DefaultFrontier.Contains(node);
            }

            /// <summary>
            /// The Contains check on the inner frontier keeps a node from being added twice, for
            /// example when a covered target moves a node that already sits there.
            /// </summary>
            public void Add(IExecutionNode node)
            {
                if (!this.DefaultFrontier.Contains(node))
                {
                    this.DefaultFrontier.Add(node);

                    nodes.Add(node);
                }
            }
            /// <summary>
            /// Same exclusion rule as in FitnessFrontierWrapper: if TryRemove already took the node
            /// from this frontier, both the frontier and the mirror set are left alone.
            /// </summary>
            public void Remove(IExecutionNode node, bool used, IPexSearchFrontier innerFrontierExcluded)
            {
                if (innerFrontierExcluded == null || innerFrontierExcluded != DefaultFrontier)
                {
                    this.DefaultFrontier.Remove(node, used);

                    nodes.Remove(node);
                }
            }

            /// <summary>
            /// The mirror set is updated only when the inner frontier actually gave a node, which
            /// keeps the two in step.
            /// </summary>
            public bool TryRemove(out IExecutionNode node)
            {
                bool res = this.DefaultFrontier.TryRemove(out node);
                if (res)
                {
                    nodes.Remove(node);
                }
                return res;
            }



            /// <summary>
            /// SkipMany
            /// </summary>
            /// <returns></returns>
            public int SkipMany()
            {
                return DefaultFrontier.SkipMany();
            }
        }
        #endregion


        #region AlternateForTargets
        /// <summary>
        /// Frontier that alternates among uncovered targets. Each node is recorded, with its
        /// fitness, in the wrapper of every uncovered target it has fitness info for. A node with
        /// none goes to the virtual target and the default frontier. TryRemove picks targets by
        /// priority, in random order within a priority, and priorities move with each use and with
        /// fitness gains.
        /// </summary>
        public class AlternateForTargets : PexFitnessFrontierBase
        {
            #region private fields
            /// <summary>
            /// Stays null when no default frontier was given; the virtual target's nodes are then
            /// tracked only in the maps.
            /// </summary>
            private readonly DefaultFrontierWrapper defaultFrontierWrapper;
            /// <summary>
            /// Created on the first coverage event. Targets in this set are skipped whenever nodes
            /// are added later.
            /// </summary>
            private SafeSet<int> _coveredTargets;

            /// <summary>
            /// Sorted set of priority to targets
            /// </summary>
            private readonly SafeSortedDictionary<int, SafeSet<int>> priorityToTargets = new SafeSortedDictionary<int, SafeSet<int>>();

            /// <summary>
            /// Reverse of priorityToTargets. Both maps must change together, so that each target
            /// sits only in the set for its current priority.
            /// </summary>
            private readonly SafeIntDictionary<int> targetsToPriorities = new SafeIntDictionary<int>();

            /// <summary>
            /// Dictionary of target to frontiers
            /// </summary>
            private readonly SafeIntDictionary<FitnessFrontierWrapper> targetToFrontiers = new SafeIntDictionary<FitnessFrontierWrapper>();

            /// <summary>
            /// Dictionary of nodes to targets/fitness value 
            /// </summary>
            private readonly SafeDictionary<IExecutionNode, SafeIntDictionary<int>> nodesTargetFitness = new SafeDictionary<IExecutionNode, SafeIntDictionary<int>>();
            #endregion

            /// <summary>
            /// The default frontier may be null, in which case the virtual target can never yield a
            /// node.
            /// </summary>
            public AlternateForTargets(IPexExplorationEngine host, Random random, PexLocatedInnerFrontierFactory<int> frontierFactory, IPexSearchFrontier defaultFrontier)
                : base(host, random, frontierFactory)
            {
                if (defaultFrontier != null)
                {
                    this.defaultFrontierWrapper = new DefaultFrontierWrapper(defaultFrontier);
                }
            }

            #region private methods for AlternateForTargets
            /// <summary>
            /// Add target to priority list.
            /// If target is already there then no need to do it.
            /// </summary>
            /// <param name="target">New target id</param>
            private void addTargetToPriorityList(int target)
            {
                // A target already known keeps its adjusted priority; only a new target gets its
                // user priority, or 0.
                int priority;
                if (!targetsToPriorities.TryGetValue(target, out priority))
                {
                    priority = GetUserDefinedPriority(target);
                    targetsToPriorities.Add(target, priority);
                }

                SafeSet<int> targets;
                if (!priorityToTargets.TryGetValue(priority, out targets))
                {
                    targets = new SafeSet<int>();
                    priorityToTargets.Add(priority, targets);
                }
                targets.Add(target);
            }

            /// <summary>
            /// The target leaves both maps, and an empty priority set is dropped so TryRemove no
            /// longer iterates it. Unknown targets are ignored.
            /// </summary>
            private void removeTargetFromPriorityList(int target)
            {
                int priority;
                if (targetsToPriorities.TryGetValue(target, out priority))
                {
                    targetsToPriorities.Remove(target);
                    SafeSet<int> targets = priorityToTargets[priority];
                    targets.Remove(target);

                    if (targets.Count == 0)
                    {
                        // Given priority does not have any target
                        priorityToTargets.Remove(priority);
                    }
                }
            }

            /// <summary>
            /// Expects an entry for both the node and the target.
            /// </summary>
            private int getFitnessValue(IExecutionNode node, int targetID)
            {
                return this.nodesTargetFitness[node][targetID];
            }

            private void removeNodeForTarget(IExecutionNode node, int targetID)
            {
                this.nodesTargetFitness[node].Remove(targetID);
            }


            /// <summary>
            /// The virtual id sends the node to the default frontier, if there is one. Any other
            /// target sends it to that target's wrapper, created on first use. In both cases the
            /// target goes on the priority list, so TryRemove will visit it.
            /// </summary>
            private void addNodeForTarget(IExecutionNode node, int target, int fitness)
            {
                if (fitnessExplorationManager.IsLoggingEnabled)
                {
                    log.LogMessage("fitness", "**** ADDING node {0} with fitness value {1} for target {2}",
                        node, fitness, target);
                }

                if (target == VirtualTargetID)
                {
                    if (this.defaultFrontierWrapper != null)
                    {
                        this.defaultFrontierWrapper.Add(node);
                    }
                }
                else
                {
                    FitnessFrontierWrapper fitnessFrontier;
                    if (!targetToFrontiers.TryGetValue(target, out fitnessFrontier))
                    {
                        fitnessFrontier = new FitnessFrontierWrapper(frontierFactory);
                        targetToFrontiers[target] = fitnessFrontier;
                    }
                    fitnessFrontier.Add(node, fitness);
                }
                addTargetToPriorityList(target);
            }

            /// <summary>
            /// Any existing fitness for the target is replaced by removing it first, and the node's
            /// per-target map is created if it is missing.
            /// </summary>
            private void addNodeForTargetFitnessValue(IExecutionNode node, int targetID, int fitnessValue)
            {
                SafeIntDictionary<int> tfv;
                if (!this.nodesTargetFitness.TryGetValue(node, out tfv))
                {
                    tfv = new SafeIntDictionary<int>();
                    nodesTargetFitness.Add(node, tfv);
                }
                if (tfv.ContainsKey(targetID))
                {
                    tfv.Remove(targetID);
                }
                tfv.Add(targetID, fitnessValue);
            }
            #endregion

            #region methods of base classes
            protected override void InternalAdd(IExecutionNode node)
            {


                // Maps each target hash to this node's composite fitness toward that target.
                IFiniteMap<int, PexCompositeFitnessValue> targetFitnessInfo = this.fitnessExplorationManager.GetTargetFitnessInfo(node);

                SafeIntDictionary<int> targetFitness = new SafeIntDictionary<int>();

                bool flippedForRealTargets = false;

                foreach (SafeKeyValuePair<int, PexCompositeFitnessValue> kv in targetFitnessInfo)
                {
                    int targetHashcode = kv.Key;

                    // we gave the capability to remove fitness info
                    // of covered target from the frontiers
                    if (_coveredTargets != null && _coveredTargets.Contains(targetHashcode))
                    {
                        // nothing to do
                        continue;
                    }

                    PexCompositeFitnessValue pfv = kv.Value;
                    // With branch fitness gain enabled, the gain is subtracted before storing. For
                    // example, fitness 10 with gain 3 is stored as 7, which puts the node in a
                    // lower-keyed bucket.
                    int fitnessValue = pfv.FitnessValue;
                    if (fitnessExplorationManager.UseBranchFitnessGain)
                    {
                        // Behavior variation
                        fitnessValue -= pfv.BranchFitnessGain;
                    }
                    addNodeForTarget(node, targetHashcode, fitnessValue);
                    targetFitness.Add(targetHashcode, fitnessValue);

                    // Any uncovered target marks the node as belonging to real targets. If every
                    // target is covered, or there is no info at all, the node falls back to the
                    // virtual target.
                    flippedForRealTargets = true;
                }

                if (!flippedForRealTargets)
                {
                    // Virtual-target nodes are added with fitness 1.
                    addNodeForTarget(node, VirtualTargetID, FitnessValueOfNodeForVirtualTarget);
                    targetFitness.Add(VirtualTargetID, FitnessValueOfNodeForVirtualTarget);
                }

                // The saved per-target fitness lets a later removal visit each wrapper the node
                // was added to.
                nodesTargetFitness.Add(node, targetFitness);
            }

            protected override void InternalRemove(IExecutionNode node, bool used)
            {
                removeNodeExceptSpecifiedInnerFrontier(node, used, null);

            }

            /// <summary>
            /// Moves a target from the set for its old priority to the set for the new one, and a
            /// diff of zero does nothing. For example, priority 0 with diff −2 becomes −2: the
            /// target leaves set 0, which is dropped if now empty, and joins set −2. The target
            /// must already be in targetsToPriorities.
            /// </summary>
            private void updateTargetPriority(int targetID, int diff)
            {
                if (diff == 0)
                {
                    return;
                }
                int targetPriority = this.targetsToPriorities[targetID];
                int newTargetPriority = targetPriority + diff;


                targetsToPriorities.Remove(targetID);
                targetsToPriorities.Add(targetID, newTargetPriority);

                SafeSet<int> targetsForPriority;
                if (priorityToTargets.TryGetValue(targetPriority, out targetsForPriority))
                {
                    targetsForPriority.Remove(targetID);

                    if (targetsForPriority.Count == 0)
                    {
                        priorityToTargets.Remove(targetPriority);
                    }
                }

                SafeSet<int> targetsForNewPriority;
                if (!priorityToTargets.TryGetValue(newTargetPriority, out targetsForNewPriority))
                {
                    targetsForNewPriority = new SafeSet<int>();
                    priorityToTargets[newTargetPriority] = targetsForNewPriority;
                }
                targetsForNewPriority.Add(targetID);

            }

            /// <summary>
            /// Runs after a successful pick. It removes the node from every other target and from
            /// the default frontier, except the inner frontier it came from, and counts the
            /// removal. It then raises the chosen target's priority value by
            /// PriorityLossAfterOneTimeUseOfTarget if the target is still listed, so 0 becomes 1.
            /// </summary>
            private void postHandlingAfterTryRemove(
                IExecutionNode node, IPexSearchFrontier usedFrontier,
                 int fitness, int targetIDChosen, int priority)
            {
                // Remove implementation
                removeNodeExceptSpecifiedInnerFrontier(node, true, usedFrontier);

                removed++;

                if (targetsToPriorities.ContainsKey(targetIDChosen))
                {
                    updateTargetPriority(targetIDChosen, PriorityLossAfterOneTimeUseOfTarget);
                }


            }

            /// <summary>
            /// For each target recorded for the node, the virtual id goes to the default wrapper. A
            /// real target's wrapper is asked only if it still exists and still holds the node, so
            /// targets whose wrapper was discarded on coverage are skipped. The node's record is
            /// dropped at the end, so Contains then reports false.
            /// </summary>
            private void removeNodeExceptSpecifiedInnerFrontier(IExecutionNode node, bool used, IPexSearchFrontier innerFrontierExcluded)
            {
                foreach (SafeKeyValuePair<int, int> kv in this.nodesTargetFitness[node])
                {
                    int currentTargetID = kv.Key;
                    int currentFitness = kv.Value;

                    // Coverage of other target/condition happen after flip
                    // So the targetID is not removed from targetToFrontiers

                    // remove node for target
                    if (currentTargetID == VirtualTargetID)
                    {
                        if (this.defaultFrontierWrapper != null)
                        {
                            this.defaultFrontierWrapper.Remove(node, used, innerFrontierExcluded);
                        }
                    }
                    else
                    {
                        FitnessFrontierWrapper fitnessFrontier;
                        if (targetToFrontiers.TryGetValue(currentTargetID, out fitnessFrontier))
                        {
                            int fitness;
                            if (fitnessFrontier.TryGetNodeFitness(node, out fitness))
                            {
                                fitnessFrontier.Remove(node, used, innerFrontierExcluded);
                            }

                        }
                    }
                }

                nodesTargetFitness.Remove(node);
            }

            /// <summary>
            /// Flip feedback is settled first. The counter resets if the previous pick improved
            /// fitness and grows by one otherwise, and the flag is then cleared for the next pick.
            /// For example, two picks in a row without improvement bring the counter to 2, the
            /// threshold.
            /// </summary>
            protected override bool InternalTryRemove(out IExecutionNode node)
            {
                if (!precedingFlipLeadToFitnessImprovement)
                {
                    // if preceding flip lead to fitness , then
                    // we need to handle it
                    CounterForUnfruitfulFlipsForRealTargets++;
                }
                else
                {
                    CounterForUnfruitfulFlipsForRealTargets = 0;
                }
                precedingFlipLeadToFitnessImprovement = false;

                // Priorities are visited in the sorted dictionary's key order and targets within
                // one priority in a random permutation, so targets with equal priority take turns.
                foreach (SafeKeyValuePair<int, SafeSet<int>> kvp in priorityToTargets)
                {
                    int priority = kvp.Key;
                    SafeSet<int> targetsForPriority = kvp.Value;

                    foreach (int targetIDChosen in targetsForPriority.GetPermutation(random))
                    {

                        if (targetIDChosen == VirtualTargetID)
                        {
                            // Because && binds tighter than ||, the virtual target is skipped
                            // without touching the default frontier when the counter is below 2
                            // and there is either no default wrapper or fewer default nodes than
                            // tracked nodes. Otherwise it is skipped only if there is no wrapper
                            // or its TryRemove fails. For example, counter 1 with 3 of 10 nodes in
                            // the default frontier skips it, while counter 2 tries the default
                            // frontier.
                            if (CounterForUnfruitfulFlipsForRealTargets <
                                ThresholdForUnfruitfulFlipsForRealTargetsBeforeFlippingForVirtualTarget
                                && (this.defaultFrontierWrapper == null
                                       ||
                                       defaultFrontierWrapper.Nodes.Count < nodesTargetFitness.Count)
                                || (this.defaultFrontierWrapper == null || !defaultFrontierWrapper.TryRemove(out node)))
                            {
                                // Criteria of flipping virtual target node are
                                // (1) If there are more than some specified limit of the non-leading-any-fitness-improvement flipping 
                                //     around real targeds.
                                // (2) If newly added node is not reachable from lead for current targets.
                                // (3) Default fitness fringer has some content
                                continue;
                            }

                            // Passing the default frontier as the excluded frontier stops the
                            // wrapper from removing the node from it a second time.
                            postHandlingAfterTryRemove(node, defaultFrontierWrapper.DefaultFrontier, FitnessValueOfNodeForVirtualTarget, VirtualTargetID, priority);

                            if (fitnessExplorationManager.IsLoggingEnabled)
                            {
                                log.LogMessage("fitness", "after TryRemove getting node {0} for virtual target id {1} (priority: {2}) with default fitness value {3}",
                                    node, VirtualTargetID, priority, FitnessValueOfNodeForVirtualTarget);
                            }

                            toLogString();

                            return true;
                        }
                        else
                        {
                            FitnessFrontierWrapper fitnessFrontier;
                            int fitness;
                            IPexSearchFrontier usedFrontier;
                            // A target with no wrapper, or whose buckets all fail to yield a node,
                            // falls through to the next target in the permutation.
                            if (targetToFrontiers.TryGetValue(targetIDChosen, out fitnessFrontier)
                                && fitnessFrontier.TryRemove(out node, out fitness, out usedFrontier))
                            {
                                // Recorded so a later fitness-improvement event can be matched to
                                // this pick. Picks from the default frontier leave it unchanged.
                                ourLastFlippedNode = node;

                                postHandlingAfterTryRemove(node, usedFrontier, fitness, targetIDChosen, priority);
                                if (fitnessExplorationManager.IsLoggingEnabled)
                                {
                                    log.LogMessage("fitness", "after TryRemove getting node {0} at {1} for target id {2} (priority: {3}) with default fitness value {4}",
                                        node, node.CodeLocation.ToString(), targetIDChosen, priority, fitness);
                                }

                                toLogString();

                                log.LogMessage("fitness", "choose {0}", node);

                                return true;
                            }
                        }
                    }

                }



                if (fitnessExplorationManager.IsLoggingEnabled)
                {
                    log.LogMessage("fitness", "no node available after TryRemove");
                }

                // Reached when no priority level yields a node, including when only the virtual
                // target is listed and it is skipped.
                node = null;

                toLogString();
                return false;
            }

            protected override void InternalLocationUpdated(IExecutionNode node)
            {
            }

            protected override bool InternalContains(IExecutionNode node)
            {
                // Membership follows the per-node target map, which is removed only once the node
                // leaves every frontier.
                return nodesTargetFitness.ContainsKey(node);
            }


            protected override bool InternalHasContent
            {
                // Content is judged by the tracked-node map rather than by the inner frontiers.
                get { return nodesTargetFitness.Count > 0; }
            }
            #endregion
            #region notification methods

            /// <summary>
            /// On coverage, the target leaves the priority list. Each node it still tracks is taken
            /// out of the target's wrapper, loses its fitness entry for the target and is added to
            /// the default frontier, recorded under the virtual id with fitness 0. The virtual
            /// target is then put on the priority list. Finally the target's wrapper is discarded
            /// and the target is marked covered, so later adds skip it.
            /// </summary>
            protected override void OnTargetCoverage(int target)
            {
                removeTargetFromPriorityList(target);

                FitnessFrontierWrapper fitnessFrontier;
                if (targetToFrontiers.TryGetValue(target, out fitnessFrontier))
                {
                    // Iterates a copy because the Remove below changes the wrapper's node map.
                    SafeSet<IExecutionNode> nodes = fitnessFrontier.CloneNodes();
                    foreach (IExecutionNode node in nodes)
                    {
                        if (nodesTargetFitness.ContainsKey(node))
                        {
                            int fitnessValue = getFitnessValue(node, target);
                            int f;
                            fitnessFrontier.TryGetNodeFitness(node, out f);
                            fitnessFrontier.Remove(node, false, null);
                            removeNodeForTarget(node, target);
                            if (this.defaultFrontierWrapper != null)
                            {
                                this.defaultFrontierWrapper.Add(node);
                            }
                            addNodeForTargetFitnessValue(node, PexFitnessFrontierBase.VirtualTargetID, 0);
                            addTargetToPriorityList(PexFitnessFrontierBase.VirtualTargetID);
                        }
                    }
                }

                targetToFrontiers.Remove(target);

                if (_coveredTargets == null)
                {
                    _coveredTargets = new SafeSet<int>();
                }

                _coveredTargets.Add(target);

                toLogString();
            }

            /// <summary>
            /// If the flipped node is this frontier's last pick, the flag is set so the next
            /// TryRemove resets the counter, and the reward is RewardPriorityMeritMultiplier.
            /// Otherwise it is RewardPriorityAfterTargetFitnessImprovement. For example, priority 1
            /// becomes −1 after its own pick and 0 otherwise. Only targets still listed are
            /// rewarded.
            /// </summary>
            protected override void OnTargetFitnessImprovement(IExecutionNode flippedNode, int target)
            {
                if (fitnessExplorationManager.IsLoggingEnabled)
                {
                    log.LogMessage("fitness", "target fitness improved after flipping {0}", flippedNode);
                }
                bool ourChoiceImprovedFitness = false;
                if (ourLastFlippedNode == flippedNode)
                {
                    precedingFlipLeadToFitnessImprovement = true;
                    if (fitnessExplorationManager.IsLoggingEnabled)
                    {
                        log.LogMessage("fitness", "our choice improved fitness");
                    }
                    log.LogMessage("fitness", "progress on {0} after flipping {1}", target, flippedNode);
                    ourChoiceImprovedFitness = true;
                }
                else
                {
                    log.LogMessage("fitness", "improvement on {0} after flipping {1}", target, flippedNode);
                }

                if (targetsToPriorities.ContainsKey(target))
                {
                    updateTargetPriority(target, -1 * (ourChoiceImprovedFitness == true ? RewardPriorityMeritMultiplier : RewardPriorityAfterTargetFitnessImprovement));

                    if (fitnessExplorationManager.IsLoggingEnabled)
                    {
                        log.LogMessage("fitness", "rewarded target {0} to {1}", target, targetsToPriorities[target]);
                    }
                }
                toLogString();
            }
            #endregion
            /// <summary>
            /// Delegates to the default frontier and returns 0 when there is none.
            /// </summary>
            protected override int InternalSkipMany()
            {
                if (defaultFrontierWrapper == null)
                {
                    return 0;
                }
                return defaultFrontierWrapper.SkipMany();
            }
        }
        #endregion
    } // PexFitnessFrontierBase
}

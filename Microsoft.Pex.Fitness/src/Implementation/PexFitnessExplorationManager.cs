/*
 * Keeps fitness scores that tell how close explored execution nodes and code branches come to
 * coverage targets, where lower is closer and Int32.MaxValue means no value. A target is a hash of
 * method, program counter and branch direction. SetFitness walks a path, records branch fitness
 * gains at the flipped node against its other successors, and pushes the path fitness onto each
 * node until a node fails to improve. Per-node values live in TargetFitnessInfo objects keyed by
 * node UniqueIndex. targetNodeMap and targetBranchMap map each target back to its nodes and
 * branches, so the two Remove…AfterTargetCoverage methods can drop a covered target's entries.
 * targetBestFitnessMap keeps each target's best value and raises the improvement event.
 */
using System.Collections.Generic;
using Microsoft.ExtendedReflection.Collections;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Logging;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.ExtendedReflection.Utilities.Safe;
using Microsoft.ExtendedReflection.Utilities.Safe.Text;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Fitness.Interfaces;
using System;
using System.Runtime.CompilerServices;
using Microsoft.ExtendedReflection.Interpretation;
using Microsoft.ExtendedReflection.Utilities;

namespace Microsoft.Pex.Fitness.Implementation
{
    /// <summary>
    /// All state is per instance and grows as paths are reported; entries are dropped only for
    /// targets passed to the Remove…AfterTargetCoverage methods.
    /// </summary>
    class PexFitnessExplorationManager : PexExplorationComponentBase, IPexFitnessExplorationManager
    {
        //experiment/safety parameters
        const bool noRepresentationForUnFlippedNodes = true;

        //logging
        public bool IsLoggingEnabled
        {
            get { return isLoggingEnabled; }
        }

        public bool UseBranchFitnessGain
        {
            get { return useBranchFitnessGain; }
        }

        public bool IsLoggingVerboseEnabled
        {
            get { return isLoggingVerboseEnabled; }
        }

        //targets covered in this path without any improvement. these branches should not be considered important ones
        SafeSet<int> _coveredTargets;

        /// <summary>
        /// _coveredTargets is created lazily by AddCoveredTarget, so a query before any add returns
        /// false instead of failing on null.
        /// </summary>
        public bool HasCoveredTarget(int target)
        {
            return _coveredTargets!= null && _coveredTargets.Contains(target);
        }

        public void AddCoveredTarget(int target)
        {
            if (_coveredTargets == null) _coveredTargets = new SafeSet<int>();
            _coveredTargets.Add(target);
        }

        //<target:<nodes having evaluations>>
        readonly SafeIntDictionary<SafeSet<int>> targetNodeMap = new SafeIntDictionary<SafeSet<int>>();

        //<node, <target:fitness of (target, node)>> - per path evaluation of fitness for each target
        readonly SafeIntDictionary<TargetFitnessInfo> nodeFitnessMap = new SafeIntDictionary<TargetFitnessInfo>();

        //<target: <nodes associated with target (appers in the path computing target fitness value)>> - possible important node 
        readonly SafeIntDictionary<SafeSet<int>> targetBranchMap = new SafeIntDictionary<SafeSet<int>>();

        //<target: the minimal recorded fitness value>
        readonly SafeIntDictionary<int> targetBestFitnessMap = new SafeIntDictionary<int>();

        //<node: <<target: fitness gain>>
        //for representing the secondary fitness of inner node while computing fitness of outer node
        readonly SafeIntDictionary<BranchFitnessGain> branchFitnessMap = new SafeIntDictionary<BranchFitnessGain>(); 

        //<target: evaluation of every unique method of a target>>
        SafeIntDictionary<SafeSet<MethodDefinition>> targetHashMethods = new SafeIntDictionary<SafeSet<MethodDefinition>>();

        // user defined heuristics
        SafeIntDictionary<int> methodDefinitionUserPriorities = new SafeIntDictionary<int>();

        private bool isFirstTime = true;

        //nodes with coverable code before its conditional code
        //<hashing of method and pc of the node>
        SafeSet<int> reachedNonBooleanComparisonHashes = new SafeSet<int>();

        /// <summary>
        /// Read by TargetFitnessInfo: only under OverallMinFitnessValueForAllTargets does each node
        /// keep its minimum across targets.
        /// </summary>
        private readonly PexFitnessStrategyKind strategy;
        /// <summary>
        /// Fixed at construction; UseBranchFitnessGain decides whether the stored branch gain is
        /// subtracted when a node's effective fitness is computed.
        /// </summary>
        private readonly bool isLoggingEnabled, useBranchFitnessGain, isLoggingVerboseEnabled;

        public PexFitnessExplorationManager(PexFitnessStrategyKind strategy, bool loggingEnabled, bool isLoggingVerboseEnabled, bool useBranchFitnessGain)
        {
            this.strategy = strategy;
            isLoggingEnabled = loggingEnabled;
            this.isLoggingVerboseEnabled = isLoggingVerboseEnabled;
            this.useBranchFitnessGain = useBranchFitnessGain;
        }

        /// <summary>
        /// The two directions of one branch give two targets, because the last component is 1 for
        /// taken and 0 otherwise. Each call also records the method under the resulting hash, so
        /// GetMethodsOfTargetHash can map a target back to every method that produced it.
        /// </summary>
        public int GetTargetHash(ICallStackTrace callStackTrace, MethodDefinition method, int programCounter, bool taken)
        {
            int target = HashCodeHelper.Combine(method.GlobalIndex, programCounter, taken ? 1 : 0);

            //keep a record of this <taget, method> 
            SafeSet<MethodDefinition> set;
            // The method set for a target is created the first time that target hash is produced.
            if (!targetHashMethods.TryGetValue(target, out set))
            {
                targetHashMethods[target] = set = new SafeSet<MethodDefinition>();
            }
            set.Add(method);

            return target;
        }

        /// <summary>
        /// Returns an empty set for a target that GetTargetHash never produced, so callers need no
        /// null check.
        /// </summary>
        public IFiniteSet<MethodDefinition> GetMethodsOfTargetHash(int target)
        {
            SafeSet<MethodDefinition> methods;
            if (targetHashMethods.TryGetValue(target, out methods))
                return methods;

            return Set.Empty<MethodDefinition>();
        }

        // user defined heuristics (users can specifiy methods to be promising)
        public void SetUserPriority(MethodDefinition method, int priority)
        {
            // Keyed by the method's GlobalIndex, so a later call for the same method overwrites
            // the earlier priority.
            methodDefinitionUserPriorities[method.GlobalIndex] = priority;
        }

        public bool TryGetUserPriority(MethodDefinition method, out int priority)
        {
            // priority is 0 when false is returned, as with any dictionary TryGetValue miss.
            return methodDefinitionUserPriorities.TryGetValue(method.GlobalIndex, out priority);
        }

        //evaluate the best target fitness on the PUT level
        private void updateGlobalFitnessForTarget(SafeSet<int> targetsImprovedInThisPath, IExecutionNode flippedNode,
                                                  int targetID, int fitnessValue)
        {
            // Keeps the best (lowest) value seen for a target across all paths.
            int globalFitnessValue;
            // The first value for a target is stored as the baseline and raises no event, because
            // there is nothing to improve on.
            if (!targetBestFitnessMap.TryGetValue(targetID, out globalFitnessValue))
            {
                targetBestFitnessMap.Add(targetID, fitnessValue);
                return;
            }

            // Only a strictly lower value counts: with a best of 7, a new 7 changes nothing and a
            // 5 replaces it.
            if (fitnessValue < globalFitnessValue)
            {
                // targetsImprovedInThisPath is shared across the SetFitness calls for one path, so
                // its Add returns true only once per target and the event fires at most once per
                // target per path set.
                targetBestFitnessMap[targetID] = fitnessValue;

                // trigger the event
                if (targetsImprovedInThisPath.Add(targetID))
                {
                    if (OnTargetFitnessImprovement != null)
                        OnTargetFitnessImprovement(new PexFitnessEventArgs(flippedNode, null, targetID));
                }

                if(IsLoggingEnabled)
                    Log.LogMessage("fitness", "global fitness of {0} set to {1}", targetID, fitnessValue);
            }
        }

        //clean the old evaluation for this node
        void removeNode(IExecutionNode node)
        {
            // is there a node for the id in the fitness map
            TargetFitnessInfo fitnessInfo;
            // Before dropping the node's entry, its id is removed from the targetNodeMap set of
            // every target it holds a value for, so those sets keep no id without an entry.
            var id = node.UniqueIndex;
            if (nodeFitnessMap.TryGetValue(id, out fitnessInfo))
            {
                //clear node from the targetNodeMap
                var target2FitnessMap = fitnessInfo.TargetCompositeFitnessMap;
                SafeSet<int> nodes;
                foreach (int target in Map.GetKeys(target2FitnessMap))
                {
                    if (targetNodeMap.TryGetValue(target, out nodes))
                    {
                        nodes.Remove(id);
                    }
                }
                nodeFitnessMap.Remove(id);
            }
        }

        /// <summary>
        /// Uses targetNodeMap to visit only the nodes that hold a value for this target. Each node
        /// drops that value and may recompute its minimum, and then the target's index entry is
        /// removed. Ids whose node has no TargetFitnessInfo are skipped.
        /// </summary>
        public void RemoveFitnessAfterTargetCoverage(int targetID)
        {
            SafeSet<int> nodesEvaluateTargets;
            if (targetNodeMap.TryGetValue(targetID, out nodesEvaluateTargets))
            {
                TargetFitnessInfo fitnessInfo;
                foreach(int nodeID in nodesEvaluateTargets)
                {
                    if(nodeFitnessMap.TryGetValue(nodeID, out fitnessInfo))
                    {
                        fitnessInfo.removeFitnessValueAfterTargetCoverage(targetID);
                    }
                }
                targetNodeMap.Remove(targetID);
            }
        }

        /// <summary>
        /// Works like RemoveFitnessAfterTargetCoverage but over branch gains. The value passed to
        /// BranchFitnessGain is the target ID, which is the key under which branch gains are
        /// stored.
        /// </summary>
        public void RemoveFitnessGainAfterTargetCoverage(int targetID)
        {
            SafeSet<int> branches;
            if (targetBranchMap.TryGetValue(targetID, out branches))
            {
                BranchFitnessGain gain;
                foreach (var branchID in branches)
                {
                    if (branchFitnessMap.TryGetValue(branchID, out gain))
                    {
                        gain.RemoveFitnessGainAfterTargetCoverage(targetID);
                    }
                }
                targetBranchMap.Remove(targetID);
            }
        }

        /// <summary>
        /// reversePath must list each node after the node it leads to, because the branch leaving
        /// outerNode is read as previousNode.InCodeBranch. Only the first node, which has no
        /// previous node, uses its first outgoing branch, or the default when it has none.
        /// </summary>
        public void SetFitness(SafeSet<int> targetsImprovedInThisPath, IExecutionNode flippedNode, IEnumerable<IExecutionNode> reversePath, int targetID, int pathFitnessValue)
        {
            IExecutionNode previousNode = null;

            foreach (var outerNode in reversePath)
            {
                CodeBranch outCodeBranch;
                // The branch by which the previously visited node was entered is the branch this
                // outer node took on this path.
                if (previousNode != null)
                    outCodeBranch = previousNode.InCodeBranch;
                else
                    outCodeBranch = outerNode.OutCodeBranches.FirstOrDefault();

                // A branch without a method uses method id 0 in its hash.
                int methodId = 0;
                if (outCodeBranch.Method != null)
                    methodId = outCodeBranch.Method.GlobalIndex;

                // The branch id combines method and branch label, so every node taking the same
                // branch shares one BranchFitnessGain.
                var outerBranchId = HashCodeHelper.Combine(methodId, outCodeBranch.BranchLabel);
                BranchFitnessGain outerBranchFitnessGain;
                if (!branchFitnessMap.TryGetValue(outerBranchId, out outerBranchFitnessGain))
                {
                    branchFitnessMap[outerBranchId] = outerBranchFitnessGain = new BranchFitnessGain(outerBranchId);
                }

                //evaluate the fitness gain only in the case of being the first time being flipped
                if (outerNode == flippedNode)
                {
                    // Gains are computed only at the flipped node, by comparing this path's
                    // fitness with each successor that is not on this path.
                    foreach (
                        var innerNode in
                            outerNode.Successors.GetValues())
                    {
                        // The successor that lies on this path is skipped; the others are the
                        // alternative branches.
                        if (innerNode != previousNode)
                        {

                            var innerCodeBranches = innerNode.InCodeBranch;

                            int innerMethodId = 0;
                            if (innerCodeBranches.Method != null)
                                innerMethodId = innerCodeBranches.Method.GlobalIndex;

                            var innerBranchId = HashCodeHelper.Combine(innerMethodId, innerCodeBranches.BranchLabel);
                            BranchFitnessGain innerBranchFitnessGain;
                            if (!branchFitnessMap.TryGetValue(innerBranchId, out innerBranchFitnessGain))
                            {
                                branchFitnessMap[innerBranchId] = innerBranchFitnessGain = new BranchFitnessGain(innerBranchId);
                            }

                            // The sibling's stored fitness for this target, Int32.MaxValue if it
                            // has none.
                            var innerNodeFitness = GetFitness(innerNode, targetID);
                            // Gain is the sibling fitness minus the path fitness, with
                            // Int32.MaxValue treated specially. With a sibling at MaxValue and a
                            // path of 5 the gain is 5. With a path at MaxValue and a sibling of 7
                            // it is -7. With a sibling of 10 and a path of 4 it is 6, and with
                            // both at MaxValue it is 0.
                            int innerFitnessGain; 
                            //both uncovered
                            if (innerNodeFitness == Int32.MaxValue && pathFitnessValue != Int32.MaxValue)
                                innerFitnessGain = pathFitnessValue;
                            else if (pathFitnessValue == Int32.MaxValue && innerNodeFitness != Int32.MaxValue)
                                innerFitnessGain = -innerNodeFitness;
                            else
                                innerFitnessGain = innerNodeFitness - pathFitnessValue;

                            
                            //flippedNode and innerNode might be same and the gain is 0
                            SetFitnessGainToFlippedNode(outerNode, targetID, pathFitnessValue);

                            if (isLoggingEnabled)
                                Log.LogMessage("fitness",
                                               "================\n            Flipped node {0} (target: {6}) (From Branch {1} to Branch {2})'s improved fitness of {3}: {4}-{5}: real original fitness {7}",
                                               outerNode, innerBranchId, outerBranchId, innerFitnessGain, innerNodeFitness,
                                               pathFitnessValue, targetID, GetFitness(innerNode, targetID));

                            // The outer branch gets the gain and the inner branch its negation,
                            // and AddFitnessGain negates again. For a gain of 6, the outer
                            // branch's sum moves by -6 and the inner branch's by +6.
                            outerBranchFitnessGain.AddFitnessGain(targetID, innerFitnessGain);
                            innerBranchFitnessGain.AddFitnessGain(targetID, -innerFitnessGain);
                            // Both branch ids are indexed under the target so
                            // RemoveFitnessGainAfterTargetCoverage can later clear their gains.
                            SafeSet<int> branches;
                            if (!targetBranchMap.TryGetValue(targetID, out branches))
                                targetBranchMap[targetID] = branches = new SafeSet<int>();
                            branches.Add(outerBranchId);
                            branches.Add(innerBranchId);
                        }
                    }
                }

                //Branch-Level Fitness Gain
                //although the flipped node has new value, other related nodes might be not flipped, compute the relative fitness based on the peer branch fitness gain 
                var fitnessGain = outerBranchFitnessGain.GetAverageFitnessGain(targetID);
                // The outer branch's average gain for this target is stored with the node's value.
                // A false return means this node's stored fitness was already as good, so no
                // further outer node on the path is updated.
                if (!SetFitnessValueToNode(targetsImprovedInThisPath, flippedNode, outerNode, targetID, pathFitnessValue, fitnessGain, outerBranchFitnessGain.BranchID))
                {
                    break;
                }

                // Becomes the reference for the next, outer node's outgoing branch.
                previousNode = outerNode;
            }
        }

        /// <summary>
        /// Set covered target
        /// </summary>
        public void SetCoveredTarget(IExecutionNode flippedNode, int targetID)
        {
            // Adds the target only to the node's CoveredTargets set, creating the node entry if
            // needed. It leaves fitness values and targetNodeMap untouched.
            var nodeID = flippedNode.UniqueIndex;

            TargetFitnessInfo nodeFitnessInfo;
            if (!nodeFitnessMap.TryGetValue(nodeID, out nodeFitnessInfo))
            {
                nodeFitnessInfo = new TargetFitnessInfo(this, nodeID);
                nodeFitnessMap.Add(nodeID, nodeFitnessInfo);
            }

            nodeFitnessInfo.AddCoveratedTargets(targetID);
        }

        /// <summary>
        /// node: fitness gain
        /// </summary>
        public void SetFitnessGainToFlippedNode(IExecutionNode node, int targetID, int pathFitnessValue)
        {
            // Its only effect on state is to create an empty TargetFitnessInfo for the node if it
            // has none. The lookup in the else branch and the targetID and pathFitnessValue
            // arguments change nothing stored.
            TargetFitnessInfo nodeFitnessInfo;
            if (!nodeFitnessMap.TryGetValue(node.UniqueIndex, out nodeFitnessInfo))
            {
                nodeFitnessInfo = new TargetFitnessInfo(this, node.UniqueIndex);
                nodeFitnessMap.Add(node.UniqueIndex, nodeFitnessInfo);
            }
            else
            {
                nodeFitnessInfo.GetFitnessValue(targetID); //for some reason the flipped node already has a target value according to console output
            }
        }

        /// <summary>
        /// Bubble up behavior of node evaluation
        /// 
        /// if we call it first time, node will have a new node fitness map based path, flippednode, pathhash
        /// 
        /// if the pasthash is different with the old one , let's update the node fitness by removing the old node fitness
        /// if the pasthash is same with the old one, let's see if the new fitness could improve the score
        /// </summary>
        public bool SetFitnessValueToNode(SafeSet<int> targetsImprovedInThisPath, IExecutionNode flippedNode, IExecutionNode node, int targetID, int pathFitnessValue, int targetFitnessGain, int branchID)
        {
            // oldFitness is Int32.MaxValue when the node has no entry or no value for this target,
            // so any finite path fitness then counts as an improvement.
            int oldFitness; // the fitness of node that was computed earlier respecting another path

            TargetFitnessInfo nodeFitnessInfo;
            if (!nodeFitnessMap.TryGetValue(node.UniqueIndex, out nodeFitnessInfo))
            { // the node has no fitness information specific to any path
                nodeFitnessInfo = new TargetFitnessInfo(this, node.UniqueIndex); //never fitted for any path
                nodeFitnessMap.Add(node.UniqueIndex, nodeFitnessInfo);
                oldFitness = Int32.MaxValue;
            }
            else
            {
                oldFitness = nodeFitnessInfo.GetFitnessValue(targetID);
            }
           
            // the node is fitnessed for some path, if the new fitness value is closer to goal, use the new fitness value otherwise we keep the old fitness value and dont bubble up.
            // this stop if the covered branch is visited before
            if (pathFitnessValue < oldFitness)//flipped node will iterize this for several times
            {
                //improve fitness for this target of this node based on the path                
                nodeFitnessInfo.SetFitnessValue(targetID, pathFitnessValue, targetNodeMap, targetFitnessGain, branchID);
                // Reached only for a strictly better value: an old 8 with a new 5 stores 5, while
                // a new 8 returns false. The value given to updateGlobalFitnessForTarget below is
                // the one just stored, i.e. pathFitnessValue.
                if (OnFitness != null)
                    OnFitness(new PexFitnessEventArgs(flippedNode, node, targetID));

                //update the global path for this target
                updateGlobalFitnessForTarget(targetsImprovedInThisPath, flippedNode, targetID, nodeFitnessInfo.GetFitnessValue(targetID));

                // True lets SetFitness continue to the next outer node on the path.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the raw stored FitnessValue without subtracting any branch gain. It gives
        /// Int32.MaxValue for an unknown node or target.
        /// </summary>
        public int GetFitness(IExecutionNode node, int targetID)
        {
            TargetFitnessInfo nodeFitnessInfo;
            if(!nodeFitnessMap.TryGetValue(node.UniqueIndex,out nodeFitnessInfo))
            {
                return Int32.MaxValue;// Need Type-Safety here
            }
            return nodeFitnessInfo.GetFitnessValue(targetID);
        }

        /// <summary>
        /// The per-node minimum is updated only under OverallMinFitnessValueForAllTargets. Under
        /// any other strategy a known node still returns Int32.MaxValue here.
        /// </summary>
        public int GetComputedFitness(IExecutionNode node)
        {
            TargetFitnessInfo nodeFitnessInfo;
            if (!nodeFitnessMap.TryGetValue(node.UniqueIndex, out nodeFitnessInfo))
            {
                return Int32.MaxValue;// Need Type-Safety here
            }
            return nodeFitnessInfo.MinPexCompositeFitnessValue;
        } 

        /// <summary>
        /// Unknown nodes yield an empty map rather than null.
        /// </summary>
        public IFiniteMap<int, PexCompositeFitnessValue> GetTargetFitnessInfo(IExecutionNode node)
        {
            TargetFitnessInfo nodeFitnessInfo;
            if (!nodeFitnessMap.TryGetValue(node.UniqueIndex, out nodeFitnessInfo))
            {
                return Map.Empty<int, PexCompositeFitnessValue>();
            }
            return nodeFitnessInfo.TargetCompositeFitnessMap;
        }


        /// <summary>
        /// Builds a text dump of one node for display. "FIT:unfound" means no entry. "FIT:
        /// unflipped" means an entry without target values, for example one created only by
        /// SetCoveredTarget or SetFitnessGainToFlippedNode; its branch and covered targets are then
        /// not shown.
        /// </summary>
        public string GetCompositeFitnessRepresentation(IExecutionNode node)
        {
            var hasValue = false;

            if (nodeFitnessMap.TryGetValue(node.UniqueIndex, out var nodeFitnessInfo))
            {
                var sb = new SafeStringBuilder();

                //inout branch
                sb.Append("Branch:" + nodeFitnessInfo.BranchID + "\n");

                foreach(var target in nodeFitnessInfo.CoveredTargets)
                {
                    sb.Append("Covered target:" + target + "\n");
                }

                foreach (var kv in nodeFitnessInfo.TargetCompositeFitnessMap)
                {
                    var targetID = kv.Key;
                    var fitness = kv.Value;

                    sb.Append("Target:" + targetID + " ");

                    sb.Append(fitness.ToString());
                    sb.Append("\n");
                    hasValue = true;
                }
                
                if (!hasValue)
                {
                    return "FIT: unflipped";
                }
                else
                {
                    return sb.ToString();
                }
            }
            else
                return "FIT:unfound";
        }

        #region Event Handling
        /// <summary>
        /// Raised by SetFitnessValueToNode each time one node's fitness for a target improves; the
        /// args carry both the flipped node and that node.
        /// </summary>
        public event RemoteEventHandler<PexFitnessEventArgs> OnFitness;

        /// <summary>
        /// Raised only through SendEventOnTargetCoverage.
        /// </summary>
        public event RemoteEventHandler<PexFitnessEventArgs> OnTargetCoverage;

        /// <summary>
        /// Raised from updateGlobalFitnessForTarget, with the node argument null.
        /// </summary>
        public event RemoteEventHandler<PexFitnessEventArgs> OnTargetFitnessImprovement;
        #endregion


        public void SendEventOnTargetCoverage(IExecutionNode flippedNode, int targetID)
        {
            if (OnTargetCoverage != null)
                OnTargetCoverage(new PexFitnessEventArgs(flippedNode, null, targetID));
        }

        /// <summary>
        /// The key omits branch direction, unlike target hashes, so both outcomes of one comparison
        /// share one entry.
        /// </summary>
        public void ReachedNonBooleanComparison(MethodDefinition method, int programCounter)
        {
            int hash = HashCodeHelper.Combine(method.GlobalIndex, programCounter);
            reachedNonBooleanComparisonHashes.Add(hash);
        }

        /// <summary>
        /// Must use the same method and counter combination as ReachedNonBooleanComparison for the
        /// lookup to match.
        /// </summary>
        public bool IsReachedNonBooleanComparison(MethodDefinition method, int programCounter)
        {
            int hash = HashCodeHelper.Combine(method.GlobalIndex, programCounter);
            return reachedNonBooleanComparisonHashes.Contains(hash);
        }

        /// <summary>
        /// Evalutation of each target on the node level
        /// </summary>
        private class TargetFitnessInfo
        {
            /// <summary>
            /// Int32.MaxValue doubles as "no value" for fitness and as the initial branch id.
            /// </summary>
            public const int DefaultMinPexCompositeFitnessValue = Int32.MaxValue;

            /// <summary>
            /// Used to read the owner's strategy and UseBranchFitnessGain setting.
            /// </summary>
            private PexFitnessExplorationManager owner;
            
            //<target:fitness>
            private readonly SafeIntDictionary<PexCompositeFitnessValue> targetCompositeFitnessMap = new SafeIntDictionary<PexCompositeFitnessValue>();
            /// <summary>
            /// Exposes the node's own per-target map; it is changed only through SetFitnessValue
            /// and removeFitnessValueAfterTargetCoverage.
            /// </summary>
            public IFiniteMap<int, PexCompositeFitnessValue> TargetCompositeFitnessMap
            {
                get { return targetCompositeFitnessMap; }
            }

            /// <summary>
            /// The lowest effective value across targets (FitnessValue minus BranchFitnessGain when
            /// gains are used), kept only under OverallMinFitnessValueForAllTargets.
            /// </summary>
            int minPexCompositeFitnessValue = DefaultMinPexCompositeFitnessValue;
            public int MinPexCompositeFitnessValue
            {
                get { return minPexCompositeFitnessValue; }
            }

            /// <summary>
            /// The id this node adds to targetNodeMap sets when it first gets a value for a target.
            /// </summary>
            private readonly int nodeID;

            /// <summary>
            /// The branch id from the latest SetFitnessValue call; Int32.MaxValue until one is
            /// made.
            /// </summary>
            int branchID;
            public int BranchID { get { return branchID; } }

             SafeSet<int> _coveredTargets;
            /// <summary>
            /// Returns an empty set while no target has been added, so callers can enumerate
            /// without a null check.
            /// </summary>
            public IFiniteSet<int> CoveredTargets
            {
                get
                {
                    if (_coveredTargets == null)
                        return Set.Empty<int>();
                    return _coveredTargets;
                }
            }

            public TargetFitnessInfo(PexFitnessExplorationManager owner, int nodeID)
            {
                this.nodeID = nodeID;
                this.branchID = DefaultMinPexCompositeFitnessValue;
                this.owner = owner;
            }

            /// <summary>
            /// Duplicates are absorbed by the set.
            /// </summary>
            public void AddCoveratedTargets(int targetID)
            {
                //FlippedNode == Node
                if (_coveredTargets == null) _coveredTargets = new SafeSet<int>();
                _coveredTargets.Add(targetID);
            }

            //clear the fitness value of a node evaluated for a target after the target has been covered
            public void removeFitnessValueAfterTargetCoverage(int targetID)
            {
                PexCompositeFitnessValue fitnessValue;
                // Nothing happens if the node has no value for the target.
                if (targetCompositeFitnessMap.TryGetValue(targetID, out fitnessValue))
                {
                    targetCompositeFitnessMap.Remove(targetID);

                    if (owner.strategy == PexFitnessStrategyKind.OverallMinFitnessValueForAllTargets)
                    {
                        //update the mininum value for the node
                        int fitnessValueOfTarget = fitnessValue.FitnessValue;
                        if (owner.UseBranchFitnessGain)
                        {
                            fitnessValueOfTarget -= fitnessValue.BranchFitnessGain;
                        }
                        
                        // The minimum is rescanned only when the removed value equalled it. With
                        // effective values 3 and 9, removing 3 leaves a minimum of 9, and removing
                        // the last value resets it to Int32.MaxValue.
                        if (fitnessValueOfTarget == minPexCompositeFitnessValue)
                        {
                            var fitnessValues = targetCompositeFitnessMap.Values;

                            minPexCompositeFitnessValue = DefaultMinPexCompositeFitnessValue;
                            foreach (var value in fitnessValues)
                            {
                                var realFitnessValue = value.FitnessValue;
                                if (owner.UseBranchFitnessGain)
                                {
                                    realFitnessValue -= value.BranchFitnessGain;
                                }

                                if (realFitnessValue < minPexCompositeFitnessValue)
                                {
                                    minPexCompositeFitnessValue = realFitnessValue;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Effective fitness for one target: with FitnessValue 10 and BranchFitnessGain 4 and
            /// gains enabled, it returns 6. A missing target returns Int32.MaxValue.
            /// </summary>
            public int GetComputedFitness(int targetID)
            {
                PexCompositeFitnessValue fitnessValue;
                if (!TargetCompositeFitnessMap.TryGetValue(targetID, out fitnessValue))
                {
                    return DefaultMinPexCompositeFitnessValue; // Need Type-Safety here
                }

                var fitnessValueofTarget = fitnessValue.FitnessValue;
                if(owner.UseBranchFitnessGain)
                {   // use real fitness value if the branch gain is already added to the original fitness value
                    fitnessValueofTarget -= fitnessValue.BranchFitnessGain;
                }
                return fitnessValueofTarget;
            }

            /// <summary>
            /// Raw stored value with no gain adjustment, as used for the improvement comparisons.
            /// </summary>
            public int GetFitnessValue(int targetID)
            {
                PexCompositeFitnessValue fitnessValue;
                if (!TargetCompositeFitnessMap.TryGetValue(targetID, out fitnessValue))
                {
                    return DefaultMinPexCompositeFitnessValue; // Need Type-Safety here
                }

                return fitnessValue.FitnessValue;
            }

            /// <summary>
            /// Replacing an existing value skips the index step, because the node was already added
            /// to targetNodeMap when the value was first added, and
            /// RemoveFitnessAfterTargetCoverage removes both together.
            /// </summary>
            public void SetFitnessValue(int targetID, int fitnessValue, SafeIntDictionary<SafeSet<int>> targetNodeMap, int branchFitnessGain, int branchID)
            {
                if(targetCompositeFitnessMap.ContainsKey(targetID))
                {
                    targetCompositeFitnessMap[targetID] = new PexCompositeFitnessValue(fitnessValue, branchFitnessGain);
                }
                else
                {
                    //set fitnessvalue to node
                    var compositeFitness = new PexCompositeFitnessValue(fitnessValue, branchFitnessGain);
                    targetCompositeFitnessMap.Add(targetID, compositeFitness);

                    //set node to target:nodeIDs
                    //set node to all the targets of this node. this node has to be dropped in case the new path covers the target
                    SafeSet<int> nodeIDs;
                    if (!targetNodeMap.TryGetValue(targetID, out nodeIDs))
                    {
                        targetNodeMap[targetID] = nodeIDs = new SafeSet<int>();
                    }
                    nodeIDs.Add(nodeID);
                }

                // Overwritten on every call, so it reflects the last target set, not any
                // particular one.
                this.branchID = branchID;

                if (owner.strategy == PexFitnessStrategyKind.OverallMinFitnessValueForAllTargets)
                {
                    //update the mininum value for the node
                    var fitnessValueOfTarget = fitnessValue;
                    if(owner.UseBranchFitnessGain)
                    {
                        fitnessValueOfTarget -= branchFitnessGain;
                    }
                    // The minimum can only fall here; a rise in effective value caused by a
                    // different gain does not raise it.
                    if (fitnessValueOfTarget < minPexCompositeFitnessValue)
                    {
                        minPexCompositeFitnessValue = fitnessValueOfTarget;
                    }
                }
            }
        }
        

        /// <summary>
        /// Holds, per target, the sum and count of fitness gains recorded for one branch id.
        /// </summary>
        public class BranchFitnessGain
        {
            public readonly int BranchID;
            
            //try to record every flipped branch
            private readonly SafeIntDictionary<FitnessGainInfo> branchFitnessGainMap = new SafeIntDictionary<FitnessGainInfo>();

            /// <summary>
            /// The sum is kept as long, with a count of recordings, so the average can be taken
            /// later.
            /// </summary>
            private struct FitnessGainInfo
            {
                public long AccumulatedBranchFitnessGain;
                public int Count;
            }

            public BranchFitnessGain(int branchID)
            {
                BranchID = branchID;
            }

            /// <summary>
            /// The argument is used as the map key, which callers in this file pass as a target ID.
            /// </summary>
            public void RemoveFitnessGainAfterTargetCoverage(int branchID)
            {
                branchFitnessGainMap.Remove(branchID);
            }

            /// <summary>
            /// Rounds away from zero: a sum of 7 over 2 gives 3.5 and returns 4, a sum of -7 over 2
            /// returns -4, and a sum of 0 returns 0. An unknown target also gives 0.
            /// </summary>
            public int GetAverageFitnessGain(int branchID)
            {
                FitnessGainInfo fitnessGainInfo;
                if (branchFitnessGainMap.TryGetValue(branchID, out fitnessGainInfo))
                {
                    var count = fitnessGainInfo.Count;
                    if (count > 0)
                    {
                        var avgGain =
                            1.0*fitnessGainInfo.AccumulatedBranchFitnessGain/
                            count;
                        if(fitnessGainInfo.AccumulatedBranchFitnessGain>0)
                            return (int)Math.Ceiling(avgGain); //>0
                        return (int)Math.Floor(avgGain); // <0
                    }
                    else
                        return 0;  //never happen
                }
                return 0;
            }

            public long GetAccumulatedFitnessGain(int branchID)
            {
                FitnessGainInfo fitnessGainInfo;
                if (branchFitnessGainMap.TryGetValue(branchID, out fitnessGainInfo))
                {
                    return fitnessGainInfo.AccumulatedBranchFitnessGain;
                }
                return 0;
            }

            public int GetAccumulatedFitnessCount(int branchID)
            {
                FitnessGainInfo fitnessGainInfo;
                if (branchFitnessGainMap.TryGetValue(branchID, out fitnessGainInfo))
                {
                    return fitnessGainInfo.Count;
                }
                return 0;
            }

            /// <summary>
            /// The value is negated before it is added to the sum, so a gain of 6 lowers the sum by
            /// 6.
            /// </summary>
            public void AddFitnessGain(int branchID, int fitnessGainValue)
            {
                FitnessGainInfo fitnessGainInfo;
                if (!branchFitnessGainMap.TryGetValue(branchID, out fitnessGainInfo))
                {
                    //init the info
                    fitnessGainInfo = new FitnessGainInfo();
                }

                fitnessGainInfo.AccumulatedBranchFitnessGain = fitnessGainInfo.AccumulatedBranchFitnessGain + (-fitnessGainValue); // need to be -
                fitnessGainInfo.Count = fitnessGainInfo.Count + 1;


                // FitnessGainInfo is a struct, so the copy read above must be written back or the
                // update would be lost.
                branchFitnessGainMap[branchID] = fitnessGainInfo;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Microsoft.ExtendedReflection.Utilities;
namespace Microsoft.Pex.Fitness.FromStaticAnalysis
{
    /// <summary>
    /// Holds the branches from one list file, grouped by the key "Class,Method".
    /// </summary>
    class IrrelevantBranches
    {
        Dictionary<String, List<BranchingNode>> branchMap;
        
        internal HashSet<BranchingNode> BranchesWithBothSidesIrrelevant
        {
            get { return branchesWithBothSidesIrrelevant; }
            set { branchesWithBothSidesIrrelevant = value; }
        }
        
        //Constructor
        public IrrelevantBranches()
        {
            branchMap = new Dictionary<String, List<BranchingNode>>();
        }

        //Function to add the branches in the hash
        public void AddBranch(String s, BranchingNode node)
        {
            List<BranchingNode> branchList;
            
            if (branchMap.TryGetValue(s, out branchList))
            {
                //Check for a branch with same node.BranchOffset
                foreach (BranchingNode branch in branchList)
                {
                    // The same branch offset with a different next offset means both sides are
                    // listed, so the stored entry becomes a both-sides entry and the new node is
                    // dropped. An exact duplicate is added again.
                    if (branch.BranchOffset == node.BranchOffset && branch.NextOffset != node.NextOffset)
                    {//the other side is irrelevant as well (different offsets), so merge them
                        branch.NextOffset = -1;
                        branchesWithBothSidesIrrelevant.Add(branch);
                        return;
                    }
                }
                //no branch to merge with was found
                //simpy add the this branch to the list
                branchList.Add(node);
            }
            else
            {
                branchList = new List<BranchingNode>();
                branchList.Add(node);
                branchMap.Add(s, branchList);
            }
        }

        //returns all branches
        public List<BranchingNode> getAllBranches()
        {
            List<BranchingNode> bransList = new List<BranchingNode>();
            foreach (List<BranchingNode> branchList in branchMap.Values)
            {
                bransList.AddRange(branchList);
            }
            return bransList;
        }

        //Trys to get a particular branch
        public Boolean TryGetBranch(String type, String method, int offset, out BranchingNode branch)
        {
            branch = null;
            List<BranchingNode> branchNodes;
            String key = type + "," + method;
            if (branchMap.TryGetValue(key, out branchNodes))
            {
                //Search for the branch
                foreach (BranchingNode node in branchNodes)
                {
                    if (node.BranchOffset == offset)
                    {
                        branch = node;
                        return true;
                    }
                }
            }
            else
                return false;
            return false;
        }

        HashSet<BranchingNode> branchesWithBothSidesIrrelevant = new HashSet<BranchingNode>();

    }
}

using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Framework;
using Microsoft.Pex.Framework.Packages;
using Microsoft.Pex.Framework.Strategies;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.Pex.Engine.SearchFrontiers;
using Microsoft.Pex.Engine.PostAnalysis;
using Microsoft.ExtendedReflection.Metadata;
using Microsoft.ExtendedReflection.Reasoning;
using Microsoft.ExtendedReflection.Coverage;
using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
using Microsoft.ExtendedReflection.Metadata.Names;
using Microsoft.ExtendedReflection.Collections;
using Microsoft.Pex.Fitness.FromStaticAnalysis;
using System.IO;
using Microsoft.ExtendedReflection.Utilities;
using PexAvoidBranches;


namespace Microsoft.Pex.CS.Tests.Parameterized
{
    /// <summary>
    /// Wraps the default search frontier and keeps execution nodes out of it when the loaded lists
    /// mark their branch as irrelevant.
    /// </summary>
    public sealed class SearchFrontierExcludeAttribute : PexSearchFrontierAttributeBase, IPexExplorationPackage
    {
        private readonly string fileName = @"c:\IrrelavanrBranches.diff";
        IrrelevantBranches irrelevantBranches;
        IrrelevantBranches irrelevantBranchesForPropagation;
        IPexExplorationEngine explorationEngine;

        #region IExecutionPackage Members
        void IPexExplorationPackage.Initialize(IPexExplorationEngine host)
        {
            this.explorationEngine = host;
            explorationEngine.Log.LogMessage("AvoidBranch", "Pex Started");
        }
        #endregion    

        private readonly string propagationFileName = @"c:\irrelavantBranchesForPropagation.diff";
        //Constructor
        public SearchFrontierExcludeAttribute(string name) : base (false)
        {
            //get the irrelevant branches from the default file path
            irrelevantBranches = getIrrelevantBranchesFromFile(fileName);
            //get the irrelevant branches to consider state difference
            irrelevantBranchesForPropagation = getIrrelevantBranchesFromFile(propagationFileName);                       
            
            //now modify the parameter
            this.fileName = name;
            
            // This field is set only in Initialize, which runs after construction, so here it is
            // always null and nothing is logged.
            if(explorationEngine !=null)
                explorationEngine.Log.LogMessage("AvoidBranch", "File Name {0}", name);
        }

        //Create search frontier returns set of search frontiers for the given situation
        protected override IPexSearchFrontier CreateFrontier(IPexExplorationEngine host, IPexBuiltinSearchFrontiers builtinSearchFrontiers)
        {
            // A fresh random instance is passed to each default frontier created, so exploration
            // order can differ between runs.
            return new SearchFrontier(builtinSearchFrontiers.Default(RandomHelper.CreateRandom()), fileName, irrelevantBranches, irrelevantBranchesForPropagation, this.explorationEngine);
        }

        //Function to get the irrelevant branches from the file line by line
        private IrrelevantBranches getIrrelevantBranchesFromFile(String fileName)
        {
            IrrelevantBranches irBranches = new IrrelevantBranches();
            String line;
            using (StreamReader interestingFile = new StreamReader(fileName))
            {
                while ((line = interestingFile.ReadLine()) != null)
                {
                    BranchingNode node = getBranchInfo(line);
                    //Add the branch info keyed by the class name with the method name
                    String key = node.ClassName + "," + node.MethodName;
                    irBranches.AddBranch(key, node);
                }
            }
            return irBranches;
        }

        //Function to convert the line into the branch as parsed line is lost
        private BranchingNode getBranchInfo(String line)
        {
            int dashIndex = line.IndexOf('-');
            int parenStartIndex = line.IndexOf('(');
            int parenEndIndex = line.IndexOf(')');
            // The first dash after the parameters separates the two offsets, so a NextOffset of
            // "-1" keeps its sign.
            int dashLastIndex = line.IndexOf('-', parenEndIndex + 1);
            int scollenIndex = line.IndexOf(';');
            BranchingNode newNode = new BranchingNode();
            newNode.ClassName = line.Substring(0, dashIndex);
            newNode.MethodName = line.Substring(dashIndex + 1, parenStartIndex - dashIndex - 1);
            string parameters = line.Substring(parenStartIndex + 1, parenEndIndex - parenStartIndex - 1);
            string branchOffset = line.Substring(parenEndIndex + 1, dashLastIndex - parenEndIndex-1);
            string nextOffset = line.Substring(dashLastIndex + 1, scollenIndex - dashLastIndex-1);
            string notNextOffset = line.Substring(scollenIndex + 1);
            newNode.BranchOffset = Int32.Parse(branchOffset);
            newNode.NextOffset = Int32.Parse(nextOffset);
            newNode.NotNextOffset = Int32.Parse(notNextOffset);
            newNode.Parameters = new List<string>();
            int startIndex = 0;
            int commaIndex = 0;
            // Each pass takes the text before the next comma and then cuts it off, so "a, b, c"
            // yields "a", "b" and "c".
            while (parameters.IndexOf(',') != -1)
            {
                commaIndex = parameters.IndexOf(',');
                string param = parameters.Substring(startIndex,commaIndex).Trim();
                if (param != null)
                    newNode.Parameters.Add(param);
                else
                    break;
                parameters = parameters.Substring(commaIndex+1);
                    
            }
            // Trim never returns null, so the remainder is always added, even when the parameter
            // list is empty.
            if(parameters.Trim() != null)
                newNode.Parameters.Add(parameters.Trim());
            
            return newNode;
        }



        //Search frontier
        private class SearchFrontier : IPexSearchFrontier
        {
            private readonly IPexSearchFrontier innerFrontier;
            private readonly string name;
            IrrelevantBranches irrelevantBranches;
            //modified it for state difference
            IrrelevantBranches irrelevantBranchesForPropagation;
            IPexExplorationEngine explorationEngine;
            public SearchFrontier(IPexSearchFrontier innerFrontier, string name, IrrelevantBranches branches, IrrelevantBranches branchesForPropagation, IPexExplorationEngine host)
            {
                this.innerFrontier = innerFrontier;
                this.name = name;
                this.irrelevantBranches = branches;
                this.irrelevantBranchesForPropagation = branchesForPropagation;

				host.Log.LogError("Missing Wiki Topic", "AvoidBranches", "success Logging");
                this.explorationEngine = host;
            }

            //Check if the node is irrelevantBranch
            private bool IsIncluded(IExecutionNode node)
            {
                CodeLocation location = node.CodeLocation;
                if (location.Method == null)
                    return true;
                explorationEngine.Log.LogMessage("AvoidBranch", "State Infected as check inside" + node);
                if (node.CodeLocation.Method.FullName.Contains("Check"))
                {
                  explorationEngine.Log.LogMessage("AvoidBranch", "State Infected as check inside"+node);
                }
                // This assumes a StateInfection service was registered by a package; if none is
                // present the result here is null and the next line throws.
                StateInfection stateInfection = explorationEngine.GetService<StateInfection>();
                if (!stateInfection.IsStateInfected)
                    return !isIrrelevant(node, irrelevantBranches);
                else
                {
                    //If we consider the state
                    //Use different set of irrelevant branches
                    explorationEngine.Log.LogMessage("AvoidBranch", "State Infected");
                    return !isIrrelevant(node, irrelevantBranchesForPropagation);

                }
            }

            //Add to searchfrontier if the node is valid
            public void Add(IExecutionNode node)
            {
                
                if (IsIncluded(node))
                    innerFrontier.Add(node);
            }

            public void Remove(IExecutionNode node, bool used)
            {
                // Only nodes that are really in the inner frontier are removed, because excluded
                // nodes were never added.
                if (innerFrontier.Contains(node))
                {
                    innerFrontier.Remove(node, used);
                }
            }

            /// <summary>
            /// A node whose location has moved onto an irrelevant branch is removed without being
            /// marked as used.
            /// </summary>
            public void LocationUpdated(IExecutionNode node)
            {
                if (innerFrontier.Contains(node))
                {
                    if (IsIncluded(node))
                        innerFrontier.LocationUpdated(node);
                    else
                        innerFrontier.Remove(node, false);
                }
            }

            public bool Contains(IExecutionNode node)
            {
                return innerFrontier.Contains(node);
            }

            public bool TryRemove(out IExecutionNode node)
            {
                return innerFrontier.TryRemove(out node);
            }

            public int SkipMany()
            {
                return innerFrontier.SkipMany();
            }

            public bool HasContent
            {
                get { return innerFrontier.HasContent; }
            }

            public bool IsProgressing
            {
                get { return innerFrontier.IsProgressing; }
            }

            public void DumpStatistics(Microsoft.ExtendedReflection.Logging.DumpTreeWriter writer, int depth)
            {
                innerFrontier.DumpStatistics(writer, depth);
            }
            //Checks if the node is irrelevant
            protected bool isIrrelevant(IExecutionNode node, IrrelevantBranches irrelevantBranches)
            {
                //get branch coverage
                IBranchCoverage coverage = node.BranchCoverage;
                bool matched = false;
                // An offset of -1 means the node has no IL position, so it is never treated as
                // irrelevant.
                if (node.CodeLocation.Offset != -1)
                {
                    TypeDefinition type;
                    if (!node.CodeLocation.Method.TryGetDeclaringType(out type))
                        return false;
                    //first level check
                   //check if there exist a branch for the type or the offset,
                    //if not return false
                    BranchingNode branchToCheck;
                    // The lookup uses short names, so classes in different namespaces that share a
                    // name share the same entries.
                    if (!irrelevantBranches.TryGetBranch(type.ShortName, node.CodeLocation.Method.ShortName, node.CodeLocation.Offset, out branchToCheck))
                    {
                        return false;
                    }
                    //use normal coverage checking
                   //get the covered methods
                    IFiniteMap<Method, IMethodBranchCoverage> coveredMethods;
                    //get the covered methods
                    coveredMethods = coverage.CoveredMethods;
                    //for each of the method
                    foreach (SafeKeyValuePair<Method, IMethodBranchCoverage> pair in coveredMethods)
                    {
                        Method method = pair.Key;
                        //find the method at whose offset the node is present
                        if (method.ShortName.Equals(branchToCheck.MethodName))
                        {
                            //both sides of the branch are irrelevant
                            if (branchToCheck.NextOffset == -1)
                                return true;
                            //the other side is covered and the next offset is not covered
                            if ((coverage.GetHits(new CodeLocation(method.Definition,branchToCheck.NextOffset)) == 0) && (coverage.GetHits(new CodeLocation(method.Definition, branchToCheck.NotNextOffset)) > 0))
                                return true;
                            
                        }
                    }
                }
               
               return false;
                
                
            }
        }
    }
}

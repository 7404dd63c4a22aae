using System;
using Microsoft.ExtendedReflection.ComponentModel;
using Microsoft.ExtendedReflection.Utilities;
using Microsoft.ExtendedReflection.Utilities.Safe.Diagnostics;
using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.Packages;
using Microsoft.Pex.Engine.SearchFrontiers;
using Microsoft.Pex.Fitness.Implementation;
using Microsoft.Pex.Fitness.Interfaces;
using Microsoft.Pex.Framework.ComponentModel;

namespace Microsoft.Pex.Fitness
{
    /// <summary>
    /// Generate inputs with the minimum input value as the fittest node.
    /// </summary>
    [__DoNotInstrument]
    public sealed class PexSearchFrontierFittestFirstAttribute
        : PexComponentElementDecoratorAttributeBase
        , IPexExplorationPackage
        , IPexPathPackage
    {
        /// <summary>
        /// Gets or sets the fitness calculation strategy.
        /// </summary>
        public PexFitnessStrategyKind Strategy;

        /// <summary>
        /// Add the fitness frondier to round-robin frontier. If not, it is added as the main frontier.
        /// </summary>
        public bool IsRoundRobin;

        /// <summary>
        /// Turns on fitness logging
        /// </summary>
        private const bool logging = false;

        /// <summary>
        /// Extensive fitness logging (only when "logging" is true).
        /// </summary>
        private const bool loggingVerbose = false;

        /// <summary>
        /// Improvement of fitness values that are shared by little number of generation nodes are preferable.
        /// </summary>
        private const bool useBranchFitnessGain = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PexSearchFrontierFittestFirstAttribute()
        {
        }

        #region IPexExplorationPackage Members

        /// <summary>
        /// Gets the package name.
        /// </summary>
        string IPexExplorationPackage.Name
        {
            get
            {
                return "FitnessExplorationPackage";
            }
        }

        /// <summary>
        /// Called whenever PexExplorationInitializePackages is called. The purpose
        /// of this method is to add custom components that are required for the
        /// implementation of the current component (using
        /// <see cref="IContainer.AddComponent"/>).
        /// </summary>
        /// <param name="explorationContainer">The container used to add more
        /// inner components to the current component.</param>
        void IPexExplorationPackage.Load(IContainer explorationContainer)
        {
            explorationContainer.AddComponent(
                new PexFitnessExplorationManager(
                Strategy,
                loggingVerbose,
                logging,
                useBranchFitnessGain
                ));
        }

        /// <summary>
        /// Initializes the given exploration component
        /// </summary>
        /// <param name="host"></param>
        void IPexExplorationPackage.Initialize(IPexExplorationEngine host)
        {
            var frontierMgr = host.GetService<IPexSearchFrontierManager>();
            // The fitness frontier registered below replaces the built-in fittest frontier, so
            // that one is switched off first to keep the two from running side by side.
            frontierMgr.DontUseFittestFrontier = true;

            // The factory runs once per frontier the manager creates, so each frontier gets its
            // own seeded random and its own inner frontiers.
            var frontierFactory = new Factory<IPexSearchFrontier>(
                () =>
                {
                    // A fixed seed of zero makes every tie-break in the frontier repeat from run
                    // to run, so explorations can be reproduced.
                    Random random = new Random(0);
                    var builtinFrontiers = host.GetService<IPexBuiltinSearchFrontiers>();

                    IPexSearchFrontier inner;
                    // As the main frontier it needs a fallback for paths that have no fitness
                    // value, so it wraps the default round-robin; in round-robin mode the other
                    // frontiers already fill that role and inner stays null.
                    if (IsRoundRobin == false) {
                        inner = builtinFrontiers.DefaultRoundRobin(
                            random,
                            null,
                            false);
                    } else {
                        inner = null;
                    }

                    // One inner frontier is built for each fitness value; inside it, call-stack
                    // and code-location prioritised frontiers alternate, each ending in iterative
                    // deepening.
                    var innerFrontierFactory = new PexLocatedInnerFrontierFactory<int>(
                        (fitness) =>
                        {
                            return builtinFrontiers.Alternate(
                              new IPexSearchFrontier[] {
                                  builtinFrontiers.CallStackTracePrioritized(
                                      random, 
                                      new PexLocatedInnerFrontierFactory<Microsoft.ExtendedReflection.Metadata.ICallStackTrace>(
                                          callStack =>
                                          {
                                              return builtinFrontiers.IterativeDeepening(random);
                                          })),
                                 builtinFrontiers.CodeLocationPrioritized(
                                     random, 
                                     null, 
                                     new PexLocatedInnerFrontierFactory<Microsoft.ExtendedReflection.Metadata.CodeLocation>(codeLocation =>
                                     {
                                         return builtinFrontiers.IterativeDeepening(random);
                                     })),
                                  }
                              );
                        }
                        );

                    IPexSearchFrontier frontier;
                    switch (Strategy) {
                        case PexFitnessStrategyKind.OverallMinFitnessValueForAllTargets:
                            frontier = new PexFitnessFrontierBase.OverallMinFitnessValueForAllTargets(
                                 host, random, innerFrontierFactory, inner);
                            break;
                        case PexFitnessStrategyKind.AlternateForTargets:
                            frontier = new PexFitnessFrontierBase.AlternateForTargets(
                                host, random, innerFrontierFactory, inner);
                            break;
                        default:
                            // Only the two strategies above are handled; any other value stops the
                            // exploration here.
                            throw SafeDebug.FatalFailOnUnexpectedValue(Strategy);
                    }

                    return frontier;
                }
                );

            // IsRoundRobin decides whether fitness takes turns with other frontiers or drives the
            // search alone.
            if (IsRoundRobin) {
                frontierMgr.AddRoundRobinSearchFrontier(frontierFactory);
            } else {
                frontierMgr.SetMainSearchFrontier(frontierFactory);
            }
        }

        /// <summary>
        /// Prepares exploration for entire exploraiton. The value returned will be passed
        /// to the <see cref="IPexExplorationPackage.AfterExploration"/> method.
        /// </summary>
        object IPexExplorationPackage.BeforeExploration(IPexExplorationComponent host)
        {
            return null;
        }

        /// <summary>
        /// Called whenever PexExplorationFinalizePackages is called.
        /// </summary>
        void IPexExplorationPackage.AfterExploration(IPexExplorationComponent host, object data)
        {
        }
        #endregion

        #region IPexPathPackage Members

        /// <summary>
        /// Gets the package name.
        /// </summary>
        string IPexPathPackage.Name
        {
            get
            {
                return "FitnessPathPackage";
            }
        }

        /// <summary>
        /// Called whenever PexExplorationInitializePackages is called. The purpose
        /// of this method is to add custom components that are required for the
        /// implementation of the current component (using
        /// <see cref="IContainer.AddComponent"/>).
        /// </summary>
        /// <param name="pathContainer">The container used to add more
        /// inner components to the current component.</param>
        void IPexPathPackage.Load(IContainer pathContainer)
        {
            pathContainer.AddComponent(
                    new PexFitnessPathManager());
        }

        /// <summary>
        /// Prepares the given path at the beginning, the value returned
        /// by this method will be passed to the <see cref="IPexPathPackage.AfterRun"/>
        /// </summary>
        object IPexPathPackage.BeforeRun(IPexPathComponent host)
        {
            // The path manager is fetched here so that AfterRun receives it as data and does not
            // need to look it up again.
            return host.GetService<IPexFitnessPathManager>();
        }

        /// <summary>
        /// Called at the end of the current path run.
        /// </summary>
        void IPexPathPackage.AfterRun(IPexPathComponent host, object data)
        {
            // The cast relies on BeforeRun always returning the IPexFitnessPathManager service.
            IPexFitnessPathManager fitnessPathMgr = (IPexFitnessPathManager)data;
            fitnessPathMgr.OnPathFinished();
        }
        #endregion


        /// <summary>
        /// Actual decoration of the host component. This method should be overridden
        /// by deriving classes.
        /// </summary>
        /// <param name="location">The current component's location.</param>
        /// <param name="host">The host component.</param>
        protected override void Decorate(Microsoft.ExtendedReflection.Metadata.Names.Name location, Microsoft.Pex.Engine.ComponentModel.IPexDecoratedComponentElement host)
        {
            // The same instance serves both packages, so exploration-level and path-level setup
            // share one Strategy and IsRoundRobin.
            host.AddExplorationPackage(location, this);
            host.AddPathPackage(location, this);
        }
    }
}

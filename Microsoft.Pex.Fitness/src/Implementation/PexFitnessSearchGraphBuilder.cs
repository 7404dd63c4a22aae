namespace Microsoft.Pex.Fitness.Implementation
{
    using Microsoft.ExtendedReflection.Logging;
    using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;
    using Microsoft.ExtendedReflection.Utilities.Safe;
    using Microsoft.Pex.Engine.ComponentModel;
    using Microsoft.Pex.Engine.ExecutionNodes;
    using Microsoft.Pex.Graphs;
    using IServiceProvider = System.IServiceProvider;
    using Microsoft.Pex.Fitness.Interfaces;

    /// <summary>
    /// Search-graph builder that appends each node's composite fitness to its tooltip, after the
    /// label the base builder produces.
    /// </summary>
    internal class PexFitnessSearchGraphBuilder : SearchGraphBuilder
    {
        private readonly IPexFitnessExplorationManager fitnessManager;

        public PexFitnessSearchGraphBuilder(
            SearchGraphAttribute owner,
            IPexExplorationComponent host,
            IVisualExecutionGraph graph)
            : base(owner, host, graph)
        {
            // The manager is resolved once here; every later label update reads fitness through
            // it.
            this.fitnessManager = host.GetService<IPexFitnessExplorationManager>();
        }

        /// <summary>
        /// Sets the title's text for a node in a graph.
        /// The title is displayed as a tooltip in the visualization.
        /// </summary>
        protected override string UpdateLabel(IExecutionNode node, string label)
        {
            // get the fitness info as string
            string fit = fitnessManager.GetCompositeFitnessRepresentation(node);
            // and insert it in the tooltip
            string newLabel = SafeString.Format("{0}\r\nfit: {1}", label, fit);
            // Example: label "n12" with fitness "3" becomes "n12", a CRLF line break, then "fit:
            // 3".
            return newLabel;
        }
    }
}

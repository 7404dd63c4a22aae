using Microsoft.Pex.Engine.ComponentModel;
using Microsoft.Pex.Engine.ExecutionNodes;
using Microsoft.Pex.Fitness.Implementation;
using Microsoft.Pex.Graphs;

namespace Microsoft.Pex.Fitness
{
    /// <summary>
    /// Search graph that is built with the fitness graph builder.
    /// </summary>
    [__DoNotInstrument]
    public sealed class PexFitnessSearchGraphAttribute : SearchGraphAttribute
    {
        #region IPexExplorationPackage Members

        /// <summary>
        /// Creates a new graph builder for the current component and engine.
        /// </summary>
        /// <param name="host">The host exploration component.</param>
        /// <param name="visualExecutionGraph">The visual execution graph of the host.</param>
        /// <returns>A new <see cref="SearchGraphBuilder"/> instance.</returns>
        protected override SearchGraphBuilder CreateGraphBuilder(IPexExplorationComponent host, IVisualExecutionGraph visualExecutionGraph)
        {
            // Only the builder is replaced, so the base attribute keeps its graph handling and the
            // nodes are built with fitness data.
            var fitnessGraphBuilder = new PexFitnessSearchGraphBuilder(this, host, visualExecutionGraph);
            return fitnessGraphBuilder;
        }
        #endregion
    }
}

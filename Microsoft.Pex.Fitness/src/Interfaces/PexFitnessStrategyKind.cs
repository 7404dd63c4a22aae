namespace Microsoft.Pex.Fitness.Interfaces
{
    /// <summary>
    /// How the fitness frontier ranks the nodes.
    /// </summary>
    public enum PexFitnessStrategyKind
    {
        /// <summary>
        /// All nodes ranked by their smallest fitness over every target.
        /// </summary>
        OverallMinFitnessValueForAllTargets,

        /// <summary>
        /// Targets taken in turn by priority, nodes ranked by fitness within a target.
        /// </summary>
        AlternateForTargets
    }
}

namespace Microsoft.Pex.Fitness.Interfaces
{
    /// <summary>
    /// Path level service that computes the fitness of the branches a path ran through.
    /// </summary>
    internal interface IPexFitnessPathManager
    {
        /// <summary>
        /// Hands the fitness values found on the finished path to the exploration manager.
        /// </summary>
        void OnPathFinished();
    }
}

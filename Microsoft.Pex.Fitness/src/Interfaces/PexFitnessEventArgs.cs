namespace Microsoft.Pex.Fitness.Interfaces
{
    using Microsoft.ExtendedReflection.Logging;
    using Microsoft.ExtendedReflection.Reasoning.ExecutionNodes;

    /// <summary>
    /// Details of a fitness computation for a node.
    /// </summary>
    internal class PexFitnessEventArgs : RemoteEventArgs
    {
        /// <summary>
        /// The node that was flipped.
        /// </summary>
        public readonly IExecutionNode FlippedNode;

        /// <summary>
        /// The node the fitness refers to.
        /// </summary>
        public readonly IExecutionNode Node;

        /// <summary> 
        /// The identifier of the target.
        /// </summary>
        public readonly int TargetID;

        /// <summary>
        /// Plain value carrier; the fields are readonly and assigned only here, so an instance
        /// never changes after construction.
        /// </summary>
        public PexFitnessEventArgs(
            IExecutionNode flippedNode,
            IExecutionNode node,
            int target)
        {
            this.FlippedNode = flippedNode;
            this.Node = node;
            // The target is stored as an integer identifier, not a node or method.
            this.TargetID = target;
        }
    }
}

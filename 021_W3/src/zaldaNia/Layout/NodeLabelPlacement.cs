namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines how node labels are placed during custom layout style algorithms.
    /// </summary>
    public enum NodeLabelPlacement
    {
        /// <summary>
        /// The algorithm should ignore any node labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The algorithm tries to find an optimized position for all labels. However, this position need not
        /// be optimal in any sense, it is only the result of a simple heuristic.
        /// </summary>
        Consider,
        /// <summary>
        /// The algorithm tries to find an optimized position for all node labels.
        /// </summary>
        Generic,
    }
}

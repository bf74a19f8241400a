namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines how edge labels are placed during custom layout style algorithms.
    /// </summary>
    public enum EdgeLabelPlacement
    {
        /// <summary>
        /// The algorithm should ignore any edge labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The algorithm tries to find an optimized position for integrated edge labels only, i.e. edge labels
        /// restricted to positions on straight-line segments of the edge path.
        /// </summary>
        Integrated,
        /// <summary>
        /// The algorithm tries to find an optimized position for all edge labels.
        /// </summary>
        Generic,
    }
}

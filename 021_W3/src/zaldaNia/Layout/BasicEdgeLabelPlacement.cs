namespace zaldaNia.Layout
{
    /// <summary>
    /// Constants used to specify how the layout algorithm should consider labels placed on edges.
    /// </summary>
    public enum BasicEdgeLabelPlacement
    {
        /// <summary>
        /// The layout algorithm should ignore any edge labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The layout algorithm should try to compute an optimized position for each
        /// edge label. The result depends on the concrete layout algorithm.
        /// </summary>
        Consider,
    }
}

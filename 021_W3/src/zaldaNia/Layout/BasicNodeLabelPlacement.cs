namespace zaldaNia.Layout
{
    /// <summary>
    /// Constants used to specify how the layout algorithm should consider labels placed on nodes.
    /// </summary>
    public enum BasicNodeLabelPlacement
    {
        /// <summary>
        /// The layout algorithm should ignore any node labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The layout algorithm should try to compute an optimized position for each
        /// node label. The result depends on the concrete layout algorithm.
        /// </summary>
        Consider,
    }
}

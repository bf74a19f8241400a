namespace zaldaNia.Layout.Circular
{
    /// <summary>
    /// Describes the various partitioning styles for circular layout.
    /// </summary>
    public enum PartitioningPolicy : sbyte
    {
        /// <summary>
        /// Uses <em>Bi-connected components</em> algorithm and rearranges the resulting sequences so that
        /// biconnected components are kept together.
        /// </summary>
        BccCompact,
        /// <summary>
        /// Uses <em>Bi-connected components</em> algorithm and rearranges the resulting sequences so that
        /// biconnected components have isolated areas in the circle.
        /// </summary>
        BccIsolated,
        /// <summary>
        /// Places all nodes on a single cycle.
        /// </summary>
        SingleCycle = 3,
    }
}

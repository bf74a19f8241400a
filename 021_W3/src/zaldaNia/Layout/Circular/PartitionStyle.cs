namespace zaldaNia.Layout.Circular
{
    /// <summary>
    /// Describes styles for arranging a set of nodes on a circle.
    /// </summary>
    public enum PartitionStyle : sbyte
    {
        /// <summary>Nodes are placed on a cycle in the most natural way.</summary>
        Cycle,
        /// <summary>Subcomponents are placed in a radial fashion around a central node.</summary>
        Disk,
        /// <summary>Organic style rearrangement.</summary>
        Organic,
        /// <summary>
        /// Disk style rearrangement where to most central node is placed in the
        /// center of the star, its neighbouring nodes to the first outer ring,
        /// others are placed on rings with higher radii depending on the
        /// distances to the most central node.
        /// </summary>
        CompactDisk,
    }
}

namespace zaldaNia.Layout
{
    /// <summary>
    /// Describes strategies for removing overlaps in a graph layout as described by the
    /// <see cref="T:zaldaNia.Layout.OverlapRemover" /> instance.
    /// </summary>
    public enum OverlapRemovalPolicy
    {
        /// <summary>
        /// Uses a shuffle algorithm in order to remove overlaps.
        /// </summary>
        Shuffle,
        /// <summary>
        /// Shifts nodes depending on the movement of nodes to the right or left of another node.
        /// This is mainly used for hierarchical layout.
        /// </summary>
        PreserveRelativeLocations,
    }
}

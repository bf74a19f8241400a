namespace zaldaNia.Layout
{
    /// <summary>
    /// Indicates how pairs of horizontally overlapping nodes should be sorted.
    /// </summary>
    public enum HorizontalOverlapCriterion : sbyte
    {
        /// <summary>
        /// Sort by relative movement distance.
        /// </summary>
        IntersectionBox,
        /// <summary>
        /// Naive sorting criterion that compares the node centers.
        /// </summary>
        NodeCenter,
        /// <summary>
        /// Sort nodes by number of required movements, i.e., node moves.
        /// </summary>
        LessMovement,
    }
}

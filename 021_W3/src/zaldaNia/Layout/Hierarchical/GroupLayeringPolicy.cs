namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Describes various strategies to determine the placement of nodes in groups.
    /// </summary>
    public enum GroupLayeringPolicy
    {
        /// <summary>
        /// Ignores the recursive calculation and handles the group nodes like regular nodes.
        /// </summary>
        IgnoreGroups,
        /// <summary>
        /// The content of the groups will be determined by respecting the graph structure.
        /// This style results in a <em>strict layering</em> like output.
        /// </summary>
        Recursive,
        /// <summary>
        /// A more <em>compact</em> layered drawing than in
        /// <see cref="F:zaldaNia.Layout.Hierarchical.GroupLayeringPolicy.Recursive" /> style. This is achieved by rearranging the nodes into groups,
        /// which are compacted separately.
        /// </summary>
        RecursiveCompact,
    }
}

using zaldaNia.Layout.Hierarchical;
namespace zaldaNia.Layout.Grouping
{
    /// <summary>
    /// This enumeration describes the available policies for calculating the size of group nodes.
    /// </summary>
    /// <seealso cref="F:zaldaNia.Layout.Grouping.GroupingKeys.GroupSizePolicyDpKey" />
    /// <seealso cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutStage.GroupSizePolicyDpKey" />
    /// <seealso cref="F:zaldaNia.Layout.Tree.TreeLayout.GroupSizePolicyDpKey" />
    public enum GroupSizePolicy : sbyte
    {
        /// <summary>
        /// This policy states that a group node should be shrunk such that its content barely fits inside the
        /// group node, i.e., such that the insets of the group node are zero.
        /// Thus the group node is typically bounded by one of its panels, however, this is not necessarily guaranteed by
        /// all layouts.
        /// </summary>
        Compact,
        /// <summary>
        /// This policy states that a group node should retain its size if its content fits well
        /// inside, i.e., while preserving a small gap.
        /// </summary>
        Adaptive,
        /// <summary>
        /// This policy states that group nodes are handled as normal nodes and are simply enlarged if necessary.
        /// </summary>
        Stable = 3,
    }
}

using zaldaNia.Layout.Grouping;
namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Specifies the different policies that define a component arrangement of the multiple components
    /// in the graph.
    /// <para>
    /// Note that the alignment of the root groups - can differ from the alignment specified for edge
    /// routing for example.
    /// </para>
    /// <para>
    /// Delegates to the <see cref="T:zaldaNia.Layout.ComponentArrangementStyle" />.
    /// </para>
    /// </summary>
    /// <seealso cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutStage.ComponentArrangementPolicyDpKey" />
    /// <seealso cref="P:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.ComponentArrangementPolicy" />
    /// <seealso cref="P:zaldaNia.Layout.Grouping.GroupingLayouter.ComponentArrangementStyle" />
    /// <seealso cref="P:zaldaNia.Layout.Router.PathSearchConfiguration.ComponentAlignment" />
    /// <seealso cref="P:zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.ComponentAlignment" />
    /// <seealso cref="P:zaldaNia.Layout.Organic.OrganicLayout.ComponentLayoutEnabled" />
    public enum ComponentArrangementPolicy : sbyte
    {
        /// <summary>
         /// Areas of the components are packed in a rectangular shape such that the represented rectangle
         /// is more quadratic.
        /// </summary>
        /// <see cref="F:zaldaNia.Layout.ComponentArrangementStyle.PackedRectangle" />
        Compact,
        /// <summary>Components are rendered next to each other.</summary>
        /// <see cref="F:zaldaNia.Layout.ComponentArrangementStyle.SingleRow" />
        Topmost,
    }
}

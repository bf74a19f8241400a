using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Grouping
{
    /// <summary>
    /// A <see cref="T:zaldaNia.Layout.Grouping.IGroupBoundsCalculator" /> calculates the size of group nodes that result from a layout.
    /// <para>
    /// Group node bounds calculation is handled by a separate interface due to contradicting demands from the various layout
    /// styles supported. Some layout styles may favor simple solutions, i.e. rectangular, and have to account for group sizes
    /// large enough to accommodate for group content. Other styles may favor a more sophisticated approach resulting in
    /// tighter bounds except for inefficiency due to overhead in the said approach.
    /// </para>
    /// <para>
    /// Although, in some cases the contract of a certain layout style looks like the calculation of group node bounds is
    /// a part of the layout algorithm itself (e.g. <see cref="T:zaldaNia.Layout.Grouping.ContentRectangle" />), the concern is still considered
    /// orthogonal, because some layout styles might profit from the bounds calculation when applied independently.
    /// </para>
    /// <para>
    /// Bounds calculation is executed per group rather than on the whole graph for better efficiency.
    /// By this, it is possible to integrate polygon implementations that require near optimal arrangement of the nodes to
    /// create a tight group node without a big overhead.
    /// </para>
    /// </summary>
    public interface IGroupBoundsCalculator
    {
        /// <summary>
        /// Calculates the bounds of the group provided.
        /// <para>
        /// This implementation is expected to place content nodes concerning gap and insets for the group node as provided by
        /// the corresponding methods of the <see cref="T:zaldaNia.Layout.Graph.LayoutGraph" /> instance.
        /// </para>
        /// <para>
        /// This method must be used with care and every attempt should be made to keep the calculation as efficient as possible.
        /// One of the reasons is that performance issues may result in a vast number of groups and group nesting depths.
        /// Corollary is that groups with many (dozens or more) direct children should be avoided.
        /// For the calculation this means that the number of calls to
        /// the method increases with the number of subtrees having a certain depth in the grouping forest.
        /// The sum of the amount of direct children of a group over all groups is the upper bound if the groups are
        /// all on the same level and each of them has one child. That is the amount of groups doubles with each increment
        /// in the group nesting number.
        /// </para>
        /// </summary>
        /// <param name="graph">The input graph.</param>
        /// <param name="groupNode">The group node to examine.</param>
        /// <param name="children">The children of <c>groupNode</c>.</param>
        /// <returns>The bounds of <c>groupNode</c>.</returns>
        [NotNull]
        RectD CalculateBounds([NotNull] LayoutGraph graph, [NotNull] Node groupNode, [NotNull] IReadOnlyList<Node> children);
    }
}

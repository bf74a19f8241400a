/*
 * Reads optional per-node margins from the graph context and computes node bounds enlarged by
 * them. Nodes without an entry, and graphs without the margin data, get empty margins.
 */
using zaldaNia.Algorithms;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Internal
{
    internal sealed class NodeMarginUtil
    {
        /// <summary>
        /// True whenever the context holds a margin map, even if no node has an entry in it.
        /// </summary>
        internal static bool HasNodeMargins([NotNull] LayoutGraph graph)
        {
            return graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey) != null;
        }

        [NotNull]
        internal static InsetsD GetNodeMargins(
            [NotNull] LayoutGraph graph,
            [NotNull] Node node)
        {
            if (graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey) is
                { } insetsD0)
            {
                if (insetsD0[node] is { } insetsD)
                    return insetsD;
            }
            return InsetsD.Empty;
        }

        internal static RectD GetBoundsWithMargins(
            [NotNull] LayoutGraph graph,
            [NotNull] Node node)
        {
            var nodeLayout = node.Layout;
            var insetsD = GetNodeMargins(graph, node);
            // Margins grow the box outward: a node at (10,20) sized 30x40 with insets of 5 on
            // every side gives (5,15) sized 40x50.
            return new RectD(
                nodeLayout.X - insetsD.Left,
                nodeLayout.Y - insetsD.Top,
                nodeLayout.Width + insetsD.Left + insetsD.Right,
                nodeLayout.Height + insetsD.Top + insetsD.Bottom);
        }
    }
}

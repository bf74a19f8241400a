/*
 * Lets a wrapped placer build a node's subtree shape, then enlarges it for a group node, first by
 * group padding and then by the group's margins. The final rectangle is written back into the
 * shape. The group node is resized to that rectangle and moved relative to it, so the group
 * encloses the inner content.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3;

internal sealed class GroupPaddingPlacer : ISeriesParallelPlacer
{
	private static readonly InsetsD DefaultGroupPadding = new InsetsD(15.0, 15.0, 15.0, 15.0);

	private readonly ISeriesParallelPlacer innerProvider;

	private readonly Node groupNode;

	public GroupPaddingPlacer(ISeriesParallelPlacer inner, Node node)
	{
		innerProvider = inner;
		groupNode = node;
	}

	public SeriesParallelShape HNG5(Node node, SeriesParallelLayoutContext direction)
	{
		SeriesParallelShape bounds = innerProvider.HNG5(node, direction);
		LayoutGraph layoutGraph = direction.GetGraph();
		InsetsD insets = NodeMarginSupport.GetMargins(layoutGraph, groupNode);
		InsetsD padding = GetGroupPadding(layoutGraph, groupNode);
		// With the default padding, bounds spanning X 100 to 200 become 85 to 215, a width of 130
		// before margins.
		double left = bounds.GetMinX() - padding.Left;
		double right = bounds.GetMaxX() + padding.Right;
		double top = bounds.GetMinY() - padding.Top;
		double bottom = bounds.GetMaxY() + padding.Bottom;
		RectD rect = SeriesParallelGroupSupport.oWWd(layoutGraph, groupNode, left, top, right - left, bottom - top);
		// Insets are added after the padded rectangle goes through SeriesParallelGroupSupport.oWWd, so they always
		// enlarge the final group size.
		rect = new RectD(rect.X - insets.Left, rect.Y - insets.Top, rect.Width + insets.Left + insets.Right, rect.Height + insets.Top + insets.Bottom);
		bounds.NWXn(rect.X, rect.Y, rect.Width, rect.Height);
		groupNode.Layout.SetSize(rect.Width, rect.Height);
		double y = rect.Y - bounds.IW5A();
		groupNode.Layout.SetLocation(rect.X - bounds.aW5L(), y);
		return bounds;
	}

	private static InsetsD GetGroupPadding(LayoutGraph layoutGraph, Node node)
	{
		// Falls back to 15 on every side when the context holds no padding data or the node's
		// entry is null.
		return layoutGraph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey)?[node] ?? DefaultGroupPadding;
	}
}

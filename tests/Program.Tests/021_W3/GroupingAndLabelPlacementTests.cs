/*
 * Checks two small parts of the layout library. The first is that clearing a grouping puts every
 * node back at the root. The second is that shared preferred label placements keep the placement
 * and side each was made with. Like the other layout tests, it joins the Layout graphs collection,
 * so it never builds graphs in parallel with them.
 */
using System.Linq;
using Xunit;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class GroupingAndLabelPlacementTests
{
    [Fact]
    public void ClearedGroupingHasEveryNodeAtTheRoot()
    {
        var graph = new LayoutGraph();
        var group = graph.CreateNode();
        var child = graph.CreateNode();
        var other = graph.CreateNode();
        // group is the only group node and child's parent is group. other has no parent, so the
        // root holds group and other, while child sits under group.
        var grouping = LayoutGraphGrouping.ReplaceGrouping(graph, n => n == group, n => n == child ? group : null);
        Assert.Equal(new[] { group, other }, grouping.GetChildren(null).ToArray());

        Assert.True(grouping.ClearGrouping());

        // The root children are sorted by index before comparing, so the check does not depend on
        // the order GetChildren returns.
        Assert.Equal(new[] { group, child, other }, grouping.GetChildren(null).OrderBy(n => n.Index).ToArray());
    }

    [Fact]
    public void SharedPlacementsKeepTheirOwnPlacementAndSide()
    {
        var anywhereLeft = EdgeLabelPreferredPlacement.CreateSharedPlacement(LabelAlongEdgePlacements.Anywhere, LabelEdgeSides.LeftOfEdge);
        var centerLeft = EdgeLabelPreferredPlacement.CreateSharedPlacement(LabelAlongEdgePlacements.AtCenter, LabelEdgeSides.LeftOfEdge);

        // Both placements share LeftOfEdge but differ along the edge, and each must report its own
        // pair of values.
        Assert.Equal((LabelAlongEdgePlacements.Anywhere, LabelEdgeSides.LeftOfEdge), (anywhereLeft.PlacementAlongEdge, anywhereLeft.EdgeSide));
        Assert.Equal((LabelAlongEdgePlacements.AtCenter, LabelEdgeSides.LeftOfEdge), (centerLeft.PlacementAlongEdge, centerLeft.EdgeSide));
    }
}

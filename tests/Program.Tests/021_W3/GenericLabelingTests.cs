using Xunit;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class GenericLabelingTests
{
    private static Node NodeAt(LayoutGraph graph, double x, double y)
    {
        var node = graph.CreateNode();
        node.Layout.X = x;
        node.Layout.Y = y;
        node.Layout.Width = 30;
        node.Layout.Height = 30;
        return node;
    }

    [Fact]
    public void ReducedCandidatesLeaveALabelOnlyOverlappingCandidatesItsOwnPlace()
    {
        var graph = new LayoutGraph();
        var node = NodeAt(graph, 100, 100);
        // A large node around the labeled one: every outside position overlaps it.
        var cover = NodeAt(graph, 0, 0);
        cover.Layout.Width = 230;
        cover.Layout.Height = 230;
        var label = graph.AddLabel(node, 20, 10);
        graph.Context.AddItemData(GenericLabeling.NodeLabelCandidatesDataKey,
            l => new NodeLabelCandidates().AddDiscreteCandidates(DiscreteNodeLabelPositions.Outside, 5));

        new GenericLabeling { QualityTimeRatio = 0.5 }.ApplyLayout(graph);

        // The label takes one of its outside positions, not the fallback on the node's centre.
        var box = label.Layout.GetBounds();
        Assert.False(box.X < 130 && box.X + box.Width > 100 && box.Y < 130 && box.Y + box.Height > 100,
            $"label at {box.X}, {box.Y} overlaps its node");
    }
}

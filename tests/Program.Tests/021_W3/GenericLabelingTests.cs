using System.Collections.Generic;
using System.Linq;
using Xunit;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class GenericLabelingTests
{
    [Fact]
    public void LabelAtBothPortsScoresByTheBusierTargetEnd()
    {
        var graph = new LayoutGraph();
        var source = graph.CreateNode(new RectD(0, 0, 30, 30));
        var target = graph.CreateNode(new RectD(300, 0, 30, 30));
        var edge = graph.CreateEdge(source, target);
        // Three more edges end at the target, so a label near it keeps a longer distance there.
        for (int i = 0; i < 3; i++)
            graph.CreateEdge(graph.CreateNode(new RectD(400 + 60 * i, 300, 30, 30)), target);
        graph.AddLabel(edge, 20, 10);
        graph.Context.AddItemData(GenericLabeling.EdgeLabelCandidatesDataKey,
            l => new EdgeLabelCandidates().AddSliderCandidates(EdgeLabelSliderMode.Side));
        graph.Context.AddItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey,
            l => new EdgeLabelPreferredPlacement
            {
                PlacementAlongEdge = LabelAlongEdgePlacements.AtSourcePort | LabelAlongEdgePlacements.AtTargetPort
            });
        var weights = new Dictionary<double, double>();
        graph.Context.AddItemData(GenericLabeling.EdgeLabelCandidateProcessorDataKey,
            l => (candidates, _) =>
            {
                foreach (var candidate in candidates)
                    weights[System.Math.Round(candidate.Layout.AnchorX)] = candidate.Weight;
            });

        new GenericLabeling().ApplyLayout(graph);

        // The candidate ending 65 before the target scores above the one in the middle of the edge.
        Assert.True(weights[215] > weights[155], $"{weights[215]} <= {weights[155]}");
    }

    [Fact]
    public void ReducedCandidatesLeaveALabelOnlyOverlappingCandidatesItsOwnPlace()
    {
        var graph = new LayoutGraph();
        var node = graph.CreateNode(new RectD(100, 100, 30, 30));
        // A large node around the labeled one: every outside position overlaps it.
        graph.CreateNode(new RectD(0, 0, 230, 230));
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

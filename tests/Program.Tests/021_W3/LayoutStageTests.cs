using System;
using Xunit;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class LayoutStageTests
{
    private static Node Box(LayoutGraph graph, double x, double y)
    {
        var node = graph.CreateNode();
        node.Layout.X = x;
        node.Layout.Y = y;
        node.Layout.Width = 20;
        node.Layout.Height = 20;
        return node;
    }

    [Fact]
    public void RotationTurnsPortsWithTheNodes()
    {
        var graph = new LayoutGraph();
        var left = Box(graph, 0, 0);
        var right = Box(graph, 100, 0);
        var edge = graph.CreateEdge(left, right);
        edge.SourcePortOffset = new PointD(10, 0);
        edge.TargetPortOffset = new PointD(-10, 0);

        LayoutTransformations.CreateRotationStage(90).ApplyLayout(graph);

        // The straight horizontal edge turns into a straight vertical one.
        Assert.Equal(edge.SourcePortLocation.X, edge.TargetPortLocation.X, 6);
        Assert.Equal(80, Math.Abs(edge.SourcePortLocation.Y - edge.TargetPortLocation.Y), 6);
    }

    private sealed class FailingLayout : ILayoutAlgorithm
    {
        public void ApplyLayout(LayoutGraph graph) => throw new InvalidOperationException("core failed");
    }

    [Fact]
    public void ContextModificationIsUndoneWhenTheCoreLayoutThrows()
    {
        var graph = new LayoutGraph();
        Box(graph, 0, 0);
        var key = new NodeDataKey<int>();
        graph.Context.AddItemData(key, n => 7);
        var stage = new ContextModificationStage(new FailingLayout());
        stage.AddHiddenKey(key);

        Assert.Throws<InvalidOperationException>(() => stage.ApplyLayout(graph));

        Assert.NotNull(graph.Context.GetItemData(key));
    }
}

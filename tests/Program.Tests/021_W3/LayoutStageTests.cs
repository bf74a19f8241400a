/*
 * Tests for layout stages that wrap a core layout. A rotation stage must turn edge ports together
 * with their nodes. A context modification stage must bring hidden item data back even when its
 * core throws. A grid stage whose run on a grouped graph fails must not disturb later runs of
 * other or the same stage. SwitchableCore supplies a core that throws or succeeds on demand.
 */
using System;
using Xunit;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class LayoutStageTests
{
    /// <summary>
    /// Creates a 20 by 20 node with its top-left corner at (x, y).
    /// </summary>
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

        // Before rotation the source port is at (20, 10) and the target port at (100, 10), 80
        // apart on one horizontal line.
        LayoutTransformations.CreateRotationStage(90).ApplyLayout(graph);

        // The straight horizontal edge turns into a straight vertical one.
        Assert.Equal(edge.SourcePortLocation.X, edge.TargetPortLocation.X, 6);
        Assert.Equal(80, Math.Abs(edge.SourcePortLocation.Y - edge.TargetPortLocation.Y), 6);
    }

    private sealed class SwitchableCore : ILayoutAlgorithm
    {
        /// <summary>
        /// Public so a test can flip the same instance from failing to succeeding between runs.
        /// </summary>
        public bool Fail = true;

        public void ApplyLayout(LayoutGraph graph)
        {
            if (Fail) throw new InvalidOperationException("core failed");
        }
    }

    /// <summary>
    /// Builds two nodes placed in the two columns of a one-row grid; when grouped, both become
    /// children of a group node, which gets no cell descriptor.
    /// </summary>
    private static LayoutGraph TwoCellGraph(bool grouped)
    {
        var graph = new LayoutGraph();
        var grid = new LayoutGrid(1, 2);
        var group = grouped ? graph.CreateNode() : null;
        var left = graph.CreateNode(group, new RectD(0, 0, 20, 20));
        var right = graph.CreateNode(group, new RectD(100, 0, 20, 20));
        graph.CreateEdge(left, right);
        graph.Context.AddItemData(LayoutGrid.LayoutGridCellDescriptorDataKey,
            n => n == left ? grid.CreateCellDescriptor(0, 0) : n == right ? grid.CreateCellDescriptor(0, 1) : null);
        return graph;
    }

    [Fact]
    public void ContextModificationIsUndoneWhenTheCoreLayoutThrows()
    {
        var graph = new LayoutGraph();
        Box(graph, 0, 0);
        var key = new NodeDataKey<int>();
        graph.Context.AddItemData(key, n => 7);
        var stage = new ContextModificationStage(new SwitchableCore());
        // The key is hidden during the core run; the assert after the throw checks its data is
        // reachable again.
        stage.AddHiddenKey(key);

        Assert.Throws<InvalidOperationException>(() => stage.ApplyLayout(graph));

        Assert.NotNull(graph.Context.GetItemData(key));
    }

    [Fact]
    public void GridRunAbortedOnAGroupedGraphLeavesLaterRunsAlone()
    {
        var aborted = new SwitchableCore();
        var stage = new GenericLayoutGridStage(aborted);
        Assert.Throws<InvalidOperationException>(() => stage.ApplyLayout(TwoCellGraph(true)));

        // Neither another stage nor the same one restores the aborted graph's grouping here.
        new GenericLayoutGridStage(new SwitchableCore { Fail = false }).ApplyLayout(TwoCellGraph(false));
        aborted.Fail = false;
        // Reruns the stage that threw earlier; the test passes if neither run throws.
        stage.ApplyLayout(TwoCellGraph(false));
    }
}

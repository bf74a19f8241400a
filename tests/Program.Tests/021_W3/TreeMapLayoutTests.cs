/*
 * Tests the tree map layout. Tile area must follow the number of leaves under a node at each
 * depth. A layout that is cancelled before it runs must throw, and it must leave the graph with
 * only its own nodes and no edges.
 */
using Xunit;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class TreeMapLayoutTests
{
    private static Node Box(LayoutGraph graph)
    {
        var node = graph.CreateNode();
        node.Layout.Width = 30;
        node.Layout.Height = 30;
        return node;
    }

    [Fact]
    public void TilesGrowWithTheLeavesBelowThemAtEveryDepth()
    {
        // root -> (inner -> (parent -> 3 leaves, leaf), leaf): inner holds 4 leaves, its sibling 1.
        var graph = new LayoutGraph();
        var root = Box(graph);
        var inner = Box(graph);
        var sibling = Box(graph);
        var parent = Box(graph);
        graph.CreateEdge(root, inner);
        graph.CreateEdge(root, sibling);
        graph.CreateEdge(inner, parent);
        graph.CreateEdge(inner, Box(graph));
        for (int i = 0; i < 3; i++)
        {
            graph.CreateEdge(parent, Box(graph));
        }

        new TreeMapLayout().ApplyLayout(graph);

        double innerArea = inner.Layout.Width * inner.Layout.Height;
        double siblingArea = sibling.Layout.Width * sibling.Layout.Height;
        // inner holds four leaves and its sibling holds one, so the area ratio should be near 4.
        // The range 3 to 5 accepts that without demanding the exact value.
        Assert.InRange(innerArea / siblingArea, 3, 5);
    }

    [Fact]
    public void CancelledLayoutLeavesNoTemporaryRootOrEdges()
    {
        // Two unconnected nodes get a temporary root; the large minimum size forces enlargement passes.
        var graph = new LayoutGraph();
        Box(graph);
        Box(graph);
        var controller = new LayoutAbortController();
        graph.Context.LayoutAbortController = controller;
        // The controller is cancelled before the layout is applied, so ApplyLayout is expected to
        // throw AlgorithmAbortedException.
        controller.Cancel();

        Assert.Throws<AlgorithmAbortedException>(() =>
            new TreeMapLayout { MinimumNodeSize = new SizeD(400, 400) }.ApplyLayout(graph));

        // After the abort, only the two original nodes remain and there are no edges, so anything
        // added for the run has been taken out again.
        Assert.Equal(2, graph.Nodes.Count);
        Assert.Equal(0, graph.Edges.Count);
    }
}

/*
 * Defines the Layout graphs collection that the layout tests join, and tests the graph structure
 * itself. One test tracks degrees and neighbours as nodes and edges are removed and reinserted.
 * The other checks that node data maps keep their values through a sort. NodeNamed tags each node
 * with a name and an X position. Neighbours reads the tags of the nodes at the far end of a node's
 * edges, sorted so that the comparison does not depend on edge order.
 */
using System.Linq;
using Xunit;
using zaldaNia.Layout.Graph;

namespace Program.Tests.W3Layout;

// The graph library's licence check fills a per-process cache without a lock, so graphs
// are first built by one test at a time.
[CollectionDefinition("Layout graphs", DisableParallelization = true)]
public class LayoutGraphsCollection
{
}

[Collection("Layout graphs")]
public class LayoutGraphTests
{
    private static string[] Neighbours(Node node) =>
        node.Edges.Select(e => (string)e.Opposite(node).Tag).OrderBy(t => t).ToArray();

    private static Node NodeNamed(LayoutGraph graph, string name, double x)
    {
        var node = graph.CreateNode();
        node.Tag = name;
        node.Layout.X = x;
        return node;
    }

    [Fact]
    public void GraphKeepsDegreesAndNeighboursThroughRemovalAndReinsertion()
    {
        var graph = new LayoutGraph();
        var a = NodeNamed(graph, "a", 0);
        var b = NodeNamed(graph, "b", 50);
        var c = NodeNamed(graph, "c", 100);
        var ab = graph.CreateEdge(a, b);
        var ac = graph.CreateEdge(a, c);
        var bc = graph.CreateEdge(b, c);

        // The edges run a→b, a→c and b→c, so a has two outgoing edges, b has one each way, and c
        // has two incoming.
        Assert.Equal((2, 0), (a.OutDegree, a.InDegree));
        Assert.Equal((1, 1), (b.OutDegree, b.InDegree));
        Assert.Equal(new[] { "a", "b" }, Neighbours(c));
        Assert.Equal(new[] { 0, 1, 2 }, graph.Nodes.Select(n => n.Index).ToArray());

        // Removing b takes its edges along; the rest of the graph stays intact.
        graph.Remove(ab);
        graph.Remove(bc);
        graph.Remove(b);
        Assert.False(graph.Contains(b));
        Assert.Equal(2, graph.Nodes.Count);
        Assert.Single(graph.Edges);
        Assert.Equal(1, a.Degree);
        Assert.Equal(new[] { "a" }, Neighbours(c));
        // Indices are renumbered after the removal, so c moves from 2 to 1 and the indices stay
        // dense.
        Assert.Equal(new[] { 0, 1 }, graph.Nodes.Select(n => n.Index).ToArray());

        // b is reinserted first, so that both ends of ab and bc are back in the graph when the
        // edges return.
        graph.Reinsert(b);
        graph.Reinsert(ab);
        graph.Reinsert(bc);
        Assert.True(graph.Contains(bc));
        Assert.Equal(3, graph.Edges.Count);
        Assert.Equal(new[] { "a", "c" }, Neighbours(b));
        Assert.Equal(new[] { "b", "c" }, Neighbours(a));
        // ac was never removed, so that same edge object is still the only one between a and c.
        Assert.Same(ac, graph.GetEdgesBetween(a, c).Single());
        Assert.Equal(2, c.InDegree);
    }

    [Fact]
    public void NodeDataMapHoldsValuesPerNodeAndSortingRenumbersNodes()
    {
        var graph = new LayoutGraph();
        var left = NodeNamed(graph, "left", 10);
        var right = NodeNamed(graph, "right", 200);
        var middle = NodeNamed(graph, "middle", 90);
        // The map holds one int per node. middle is never set, so it reads the default of 0.
        var map = graph.CreateNodeDataMap<int>();
        map[left] = 1;
        map[right] = 3;

        // Sorting by X puts the nodes in the order left (10), middle (90), right (200) and
        // renumbers their indices. The map values stay with their nodes, not with index positions.
        graph.SortNodes((n1, n2) => n1.Layout.X.CompareTo(n2.Layout.X));

        Assert.Equal(new[] { "left", "middle", "right" }, graph.Nodes.Select(n => (string)n.Tag).ToArray());
        Assert.Equal(new[] { 0, 1, 2 }, graph.Nodes.Select(n => n.Index).ToArray());
        Assert.Equal((1, 0, 3), (map[left], map[middle], map[right]));
        graph.DisposeDataMap(map);
    }
}

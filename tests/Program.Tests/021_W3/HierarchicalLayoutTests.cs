/*
 * Runs the hierarchical layout on one small directed graph and checks two rules the result must
 * keep: every edge leads down to a later layer, and no two node boxes overlap. SmallGraph builds
 * five nodes of 30×30 wait with edges 0→1, 0→2, 1→3, 2→3, 0→4 and 4→3. AssertLayeredAndApart
 * checks both rules. The two tests differ only in the layout settings.
 */
using System.Linq;
using Xunit;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class HierarchicalLayoutTests
{
    [Fact]
    public void LayoutPutsTargetsInLaterLayersAndKeepsNodesApart()
    {
        var (graph, nodes, edges) = SmallGraph();

        new HierarchicalLayout().ApplyLayout(graph);

        AssertLayeredAndApart(nodes, edges);
        // The root stands centred over its three children (all nodes are equally wide).
        Assert.Equal(new[] { 1, 2, 4 }.Average(i => nodes[i].Layout.X), nodes[0].Layout.X, 1);
    }

    [Fact]
    public void LayoutWithTheRiserSettingsKeepsTheSameRules()
    {
        var (graph, nodes, edges) = SmallGraph();
        // The settings 011's DirectHierarchicalLayouter.CreateHierarchicalLayout uses.
        var layout = new HierarchicalLayout { LayoutOrientation = LayoutOrientation.TopToBottom };
        layout.DefaultEdgeDescriptor.RoutingStyleDescriptor = new RoutingStyleDescriptor(RoutingStyle.Orthogonal, false);
        // The sequencer settings and randomization rounds change how nodes are ordered, but the
        // same two rules must still hold.
        layout.Core.FromScratchSequencer = new DefaultSequencer
        {
            WeightHeuristic = SequencerWeightHeuristic.Barycenter,
            Transposition = true,
            RandomizationRounds = 10
        };

        layout.ApplyLayout(graph);

        AssertLayeredAndApart(nodes, edges);
    }

    private static (LayoutGraph, Node[], Edge[]) SmallGraph()
    {
        var graph = new LayoutGraph();
        // The array keeps the order of creation, so the index pairs below pick nodes by creation
        // position.
        var nodes = Enumerable.Range(0, 5).Select(_ =>
        {
            var node = graph.CreateNode();
            node.Layout.Width = 30;
            node.Layout.Height = 20;
            return node;
        }).ToArray();
        var edges = new[] { (0, 1), (0, 2), (1, 3), (2, 3), (0, 4), (4, 3) }
            .Select(p => graph.CreateEdge(nodes[p.Item1], nodes[p.Item2])).ToArray();
        return (graph, nodes, edges);
    }

    private static void AssertLayeredAndApart(Node[] nodes, Edge[] edges)
    {
        foreach (var edge in edges)
            Assert.True(edge.Target.Layout.Y >= edge.Source.Layout.Y + edge.Source.Layout.Height,
                $"edge {edge.Source.Index}->{edge.Target.Index}");
        foreach (var a in nodes)
        foreach (var b in nodes.Where(n => n.Index > a.Index))
            Assert.False(a.Layout.X < b.Layout.X + b.Layout.Width && b.Layout.X < a.Layout.X + a.Layout.Width
                && a.Layout.Y < b.Layout.Y + b.Layout.Height && b.Layout.Y < a.Layout.Y + a.Layout.Height,
                $"nodes {a.Index} and {b.Index} overlap");
    }
}

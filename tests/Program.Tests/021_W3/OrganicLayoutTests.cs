using System;
using System.Linq;
using Xunit;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class OrganicLayoutTests
{
    [Fact]
    public void LikeComponentsPlacedTogetherKeepTheSameEdgeLength()
    {
        var graph = new LayoutGraph();
        var components = Enumerable.Range(0, 4).Select(_ =>
        {
            // Widths 30, 31 and 32 give node sizes whose doubled average has a fractional part.
            var nodes = Enumerable.Range(0, 3).Select(i =>
            {
                var node = graph.CreateNode();
                node.Layout.Width = 30 + i;
                node.Layout.Height = 30;
                return node;
            }).ToArray();
            return new[] { (0, 1), (1, 2), (2, 0) }.Select(p => graph.CreateEdge(nodes[p.Item1], nodes[p.Item2])).ToArray();
        }).ToArray();
        // Quality 0.1 keeps the initial placement; with the component layout off, it places the
        // components one after the other.
        var layout = new OrganicLayout { QualityTimeRatio = 0.1, Deterministic = true, ClusteringPolicy = ClusteringPolicy.None };
        layout.ComponentLayout.Enabled = false;

        layout.ApplyLayout(graph);

        var lengths = components.Select(edges => edges.Average(e => Math.Sqrt(
            Math.Pow(e.Source.Layout.CenterX - e.Target.Layout.CenterX, 2) +
            Math.Pow(e.Source.Layout.CenterY - e.Target.Layout.CenterY, 2)))).ToArray();
        Assert.All(lengths, length => Assert.Equal(lengths[0], length, 1.0));
    }
}

/*
 * Two edge-routing tests. The first checks that a fixed port candidate lying outside its node wins
 * over an earlier free top candidate, and that the routed path meets the port from the port's own
 * side; it runs once with the port at the source end and once at the target end. The second checks
 * that when a parallel-edge router's core layout is cancelled, the abort exception still leaves
 * every edge in the graph.
 */
using System.Linq;
using Xunit;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace Program.Tests.W3Layout;

[Collection("Layout graphs")]
public class EdgeRoutingTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AFixedPortOutsideTheNodeKeepsItsOwnSide(bool atSource)
    {
        var graph = new LayoutGraph();
        var near = graph.CreateNode(new RectD(0, 0, 30, 30));
        var far = graph.CreateNode(new RectD(200, 100, 30, 30));
        // Swapping the edge direction puts the near node at the target end, so the same port rule
        // is checked at both ends.
        var edge = atSource ? graph.CreateEdge(near, far) : graph.CreateEdge(far, near);
        // A free candidate on the top comes first; the only fixed port lies 10 right of the node.
        var candidates = graph.CreateEdgeDataMap<EdgePortCandidates>();
        candidates[edge] = new EdgePortCandidates()
            .AddFreeCandidate(PortSides.Top)
            .AddFixedCandidate(PortSides.Right, new PointD(25, 0));
        graph.Context.AddItemData(atSource ? EdgePortCandidates.SourcePortCandidatesDataKey : EdgePortCandidates.TargetPortCandidatesDataKey, candidates);
        // Marks every edge for routing with a constant true mapper.
        graph.Context.AddItemData(LayoutKeys.RouteEdgesDataKey, Mappers.FromConstant<Edge, bool>(true));

        new zaldaNia.Layout.Router.EdgeRouter().ApplyLayout(graph);

        // The path meets the port with a segment running right, the port's side, not up.
        var port = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
        var bend = atSource ? edge.Bends.First().Location : edge.Bends.Last().Location;
        // The node's centre is (15, 15); the fixed offset (25, 0) puts the port at (40, 15), 10
        // beyond the node's right side at x = 30.
        Assert.Equal(new PointD(40, 15), port);
        Assert.Equal(port.Y, bend.Y, 6);
        Assert.True(bend.X > port.X, $"bend {bend}");
    }

    [Fact]
    public void ACancelledCoreLayoutLeavesTheParallelEdgesInTheGraph()
    {
        var graph = new LayoutGraph();
        var a = graph.CreateNode(new RectD(0, 0, 30, 30));
        var b = graph.CreateNode(new RectD(200, 0, 30, 30));
        graph.CreateEdge(a, b);
        graph.CreateEdge(a, b);
        graph.CreateEdge(a, b);
        // CancellingLayout cancels through this controller, so the abort exception surfaces from
        // inside the router's core call.
        graph.Context.LayoutAbortController = new zaldaNia.Layout.Graph.LayoutAbortController();
        var router = new zaldaNia.Layout.Router.ParallelEdgeRouter(new CancellingLayout());

        Assert.Throws<zaldaNia.Layout.Graph.AlgorithmAbortedException>(() => router.ApplyLayout(graph));

        // All three edges created above must still be present after the abort.
        Assert.Equal(3, graph.Edges.Count);
    }

    /// <summary>
    /// Core layout that does nothing but cancel the run through the graph's abort controller.
    /// </summary>
    private sealed class CancellingLayout : ILayoutAlgorithm
    {
        public void ApplyLayout(LayoutGraph graph) => graph.Context.LayoutAbortController.Cancel();
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CircuitTools.Graphing;
using zaldaNia.Layout.Graph;
using zalrora.Helpers.CircuitLines;
using zalrora.Settings;

/// <summary>
/// Lays out the wire path graphs: the devices stay where the drawing has them and each edge gets
/// an orthogonal path around the other devices from the circuit line router.
/// </summary>
internal static partial class GraphLayoutHelper
{
    /// <summary>
    /// Routes every edge of the graph (its bends replaced by the router's corners). False when
    /// there is nothing to lay out (no node), when the token is cancelled, or when the project's
    /// maximum duration (seconds, 0 for none) runs out first; edges routed by then keep their path.
    /// </summary>
    internal static bool DoLayout(ref LayoutGraph graph, ref GraphDataProviderHelper helper, Dictionary<NodeKey, Node> nodes, CancellationToken token, TimingOptions timing, Dictionary<EdgeKey, Edge> edges)
    {
        if (graph == null || nodes == null || nodes.Count == 0)
            return false;
        // The router shrinks each device by the clearance before it keeps wires out, so each
        // device goes in grown by twice the clearance: wires then keep the clearance from it.
        double clearance = Math.Min(1.0, nodes.Values.Min(n => Math.Min(n.Layout.Width, n.Layout.Height)) / 4);
        var scene = new RoutingScene();
        foreach (Node node in nodes.Values)
            scene.Devices[HandleOf(helper, node)] = Outline(node, 2 * clearance);
        var router = new CircuitLineRouter(scene, new RouterOptions { Clearance = clearance });
        int seconds = SettingsHelper.CurrentProjectSettings?.EdgeLayoutMaximumDuration ?? 0;
        var clock = Stopwatch.StartNew();
        LayoutGraph target = graph;
        foreach (Edge edge in (edges?.Values ?? Enumerable.Empty<Edge>()).Where(e => target.Contains(e)))
        {
            if (token.IsCancellationRequested || (seconds > 0 && clock.Elapsed.TotalSeconds > seconds))
                return false;
            LegResult result = router.Route(new LegRequest
            {
                Start = new P(edge.Source.Layout.CenterX, edge.Source.Layout.CenterY),
                End = new P(edge.Target.Layout.CenterX, edge.Target.Layout.CenterY),
                SourceDeviceId = HandleOf(helper, edge.Source),
                TargetDeviceId = HandleOf(helper, edge.Target),
            });
            foreach (Bend bend in edge.Bends.ToList())
                graph.Remove(bend);
            edge.SourcePortOffset = edge.TargetPortOffset = new zaldaNia.Geometry.PointD(0, 0);
            // A leg the router can't wire is drawn straight from centre to centre.
            if (!result.Ok)
                continue;
            // The wire is cut back at both device outlines: its ends become the ports.
            IReadOnlyList<P> wire = CircuitLineRouter.TrimToDevices(result.Points, Outline(edge.Source, 0), Outline(edge.Target, 0));
            if (wire.Count < 2)
                continue;
            edge.SourcePortLocation = new zaldaNia.Geometry.PointD(wire[0].X, wire[0].Y);
            edge.TargetPortLocation = new zaldaNia.Geometry.PointD(wire[^1].X, wire[^1].Y);
            foreach (P corner in wire.Skip(1).Take(wire.Count - 2))
                graph.AddBend(edge, corner.X, corner.Y);
        }
        return true;
    }

    private static string HandleOf(GraphDataProviderHelper helper, Node node) => ProjectCacheLookups.TagOf(helper, node)?.Handle ?? ("node" + node.Index);

    /// <summary>The node's box grown by margin on every side.</summary>
    private static Polygon Outline(Node node, double margin)
        => Polygon.Rect(node.Layout.X - margin, node.Layout.Y - margin, node.Layout.X + node.Layout.Width + margin, node.Layout.Y + node.Layout.Height + margin);

    /// <summary>The layout of the whole drawing's wire path graph: <see cref="DoLayout"/>.</summary>
    internal static bool PerformGraphLayout(ref LayoutGraph graph, ref GraphDataProviderHelper helper, Dictionary<NodeKey, Node> nodes, CancellationToken token, TimingOptions timing, Dictionary<EdgeKey, Edge> edges)
        => DoLayout(ref graph, ref helper, nodes, token, timing, edges);

    /// <summary>The edge layout of the shared wire paths: <see cref="DoLayout"/>.</summary>
    internal static bool RunEdgeLayout(ref LayoutGraph graph, ref GraphDataProviderHelper helper, Dictionary<NodeKey, Node> nodes, CancellationToken token, TimingOptions timing, Dictionary<EdgeKey, Edge> edges)
        => DoLayout(ref graph, ref helper, nodes, token, timing, edges);

    /// <summary>
    /// Whether the connections can be wired: there is at least one edge, and when circuits are
    /// named (the ones locked for this run) at least one edge belongs to one of them.
    /// </summary>
    internal static bool IsConnectionCircuitDrawn(this LayoutGraph graph, GraphDataProviderHelper helper, Dictionary<NodeKey, Node> nodes, Dictionary<EdgeKey, Edge> edges, HashSet<Guid> circuitIds)
        => edges != null && edges.Count > 0 && (circuitIds == null || edges.Keys.Any(k => k.AssignedCircuitIds.Count == 0 || k.AssignedCircuitIds.Any(circuitIds.Contains)));
}

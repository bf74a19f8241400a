using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;

internal static class LayoutHelper
{
    /// <summary>
    /// One state per thread, so layouts routed on different threads never share edge or node
    /// collections.
    /// </summary>
    [ThreadStatic]
    private static LayoutState currentState;

    /// <summary>
    /// Collections start empty and are reused for a single layout pass on the owning thread.
    /// </summary>
    private sealed class LayoutState
    {
        public LayoutGraph layoutGraph;
        public bool isFirstPass;
        public bool isSecondPass;
        public Dictionary<Node, List<Edge>> edgesByNode = new Dictionary<Node, List<Edge>>();
        public HashSet<Edge> visitedEdges = new HashSet<Edge>();
        public HashSet<Edge> reversedEdges = new HashSet<Edge>();
        public List<Edge> orderedEdges = new List<Edge>();
        public Dictionary<Node, RoutingContext> portCandidatesByNode = new Dictionary<Node, RoutingContext>();
        public LayoutState()
        {
        }
    }

    /// <summary>
    /// Starts a riser layout pass on <paramref name="graph"/>: the helper edges that tie its components
    /// together are set aside, and the super exits of its complex nodes are found without them, so the
    /// port selector never keeps a helper edge as a node's main line. The pass lasts until
    /// <see cref="UpdateEdgeLocations"/>. The riser edges' direction and the distances are already on
    /// the graph and the layout the caller made.
    /// </summary>
    internal static void ApplyLayoutPatched(LayoutGraph graph, zalrora.Settings.TreeLayoutSettings settings,
        HashSet<Edge> riserEdges, List<Edge> helperEdges, double layerDistance, double nodeDistance, double edgeDistance)
    {
        var state = new LayoutState { layoutGraph = graph, isFirstPass = true, isSecondPass = settings.RiserTwoPassLayout };
        state.visitedEdges.UnionWith(helperEdges);
        state.orderedEdges.AddRange(GraphLayoutBuilder.AnalyzeComplexNodes(graph, false, state.visitedEdges).OrderedSuperExitEdges);
        currentState = state;
    }

    /// <summary>
    /// The super exits found when the pass on <paramref name="graph"/> started, or null outside such a pass.
    /// </summary>
    internal static HashSet<Edge> FindComplexNodeSuperExitEdges(LayoutGraph graph) =>
        currentState != null && currentState.layoutGraph == graph ? new HashSet<Edge>(currentState.orderedEdges) : null;

    /// <summary>Ends the pass on <paramref name="graph"/> once its edges have their final paths.</summary>
    internal static void UpdateEdgeLocations(LayoutGraph graph)
    {
        if (currentState != null && currentState.layoutGraph == graph)
            currentState = null;
    }
}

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
}

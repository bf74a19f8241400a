using System.Collections.Generic;

#nullable enable

internal static partial class CircuitPlanning
{
}

/// <summary>
/// Builds the layout graph. Edges already routed are kept in a set so each one is handled once.
/// </summary>
internal sealed class GraphLayoutBuilder
{
    private zaldaNia.Layout.Graph.LayoutGraph? graph;
    private readonly HashSet<zaldaNia.Layout.Graph.Edge> routedEdges = new HashSet<zaldaNia.Layout.Graph.Edge>();
    private readonly List<PathSegment> segments = new List<PathSegment>();
    /// <summary>
    /// Maps each entity key to an integer index.
    /// </summary>
    private readonly Dictionary<GraphSolver.EntityKey, int> keyIndices = new Dictionary<GraphSolver.EntityKey, int>();

    public GraphLayoutBuilder()
    {
    }

    /// <summary>
    /// A run of nodes from a start node. Both are null until assigned.
    /// </summary>
    internal sealed class PathSegment
    {
        private readonly zaldaNia.Layout.Graph.Node? start;
        private readonly List<zaldaNia.Layout.Graph.Node>? nodes;

        public PathSegment()
        {
        }
    }

    /// <summary>The super exit edges of a graph's complex nodes, in node order.</summary>
    internal sealed class ComplexNodeAnalysis
    {
        internal HashSet<zaldaNia.Layout.Graph.Edge> OrderedSuperExitEdges { get; } = new HashSet<zaldaNia.Layout.Graph.Edge>();
    }

    /// <summary>
    /// A complex node has more than two edges. Its super exit is the outgoing edge (ignored edges
    /// aside) towards the most nodes: those reachable along the edges' direction, or along any edge
    /// when <paramref name="undirected"/>. The first such edge wins a tie.
    /// </summary>
    internal static ComplexNodeAnalysis AnalyzeComplexNodes(zaldaNia.Layout.Graph.LayoutGraph graph, bool undirected,
        ICollection<zaldaNia.Layout.Graph.Edge>? ignoredEdges)
    {
        var result = new ComplexNodeAnalysis();
        foreach (var node in graph.Nodes)
        {
            if (node.Degree <= 2)
                continue;
            zaldaNia.Layout.Graph.Edge? best = null;
            int bestCount = -1;
            foreach (var edge in node.OutEdges)
            {
                if (ignoredEdges != null && ignoredEdges.Contains(edge))
                    continue;
                int count = CountReachable(edge.Target, node, undirected, ignoredEdges);
                if (count > bestCount)
                {
                    best = edge;
                    bestCount = count;
                }
            }
            if (best != null)
                result.OrderedSuperExitEdges.Add(best);
        }
        return result;
    }

    /// <summary>Counts the nodes reachable from <paramref name="start"/> without passing <paramref name="blocked"/>.</summary>
    private static int CountReachable(zaldaNia.Layout.Graph.Node start, zaldaNia.Layout.Graph.Node blocked, bool undirected,
        ICollection<zaldaNia.Layout.Graph.Edge>? ignoredEdges)
    {
        var seen = new HashSet<zaldaNia.Layout.Graph.Node> { blocked, start };
        var queue = new Queue<zaldaNia.Layout.Graph.Node>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            foreach (var edge in undirected ? node.Edges : node.OutEdges)
            {
                if (ignoredEdges != null && ignoredEdges.Contains(edge))
                    continue;
                var next = edge.Opposite(node);
                if (seen.Add(next))
                    queue.Enqueue(next);
            }
        }
        return seen.Count - 1;
    }
}

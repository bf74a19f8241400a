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
}

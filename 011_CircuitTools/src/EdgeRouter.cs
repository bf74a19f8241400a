/*
 * Holds routing state for one layout graph. The constructor stores the graph and data provider and
 * copies each node's layout rectangle once, so later changes to a node's X, Y, Width or Height do
 * not show in nodeBounds. The edge and port dictionaries start empty.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

internal sealed class EdgeRouter
{
    private readonly LayoutGraph graph;
    private readonly CircuitTools.Graphing.GraphDataProviderHelper dataProvider;
    private readonly Dictionary<Edge, (PointD, PointD)> edgeEndpoints = new Dictionary<Edge, (PointD, PointD)>();
    private readonly Dictionary<Edge, List<PointD>> edgeBends = new Dictionary<Edge, List<PointD>>();
    /// <summary>
    /// Each tuple is X, Y, Width, Height and the node, in the order graph.Nodes yields them.
    /// </summary>
    private readonly List<(double, double, double, double, Node)> nodeBounds = new List<(double, double, double, double, Node)>();
    private readonly Dictionary<(Edge, bool), PointD> portLocations = new Dictionary<(Edge, bool), PointD>();

    internal EdgeRouter(LayoutGraph graph, CircuitTools.Graphing.GraphDataProviderHelper dataProvider)
    {
        this.graph = graph;
        this.dataProvider = dataProvider;
        foreach (Node node in (IEnumerable<Node>)graph.Nodes)
        {
            nodeBounds.Add((node.Layout.X, node.Layout.Y, node.Layout.Width, node.Layout.Height, node));
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

internal sealed partial class LayerSequencer
{
    /// <summary>
    /// Groups the layer's nodes that hang from the same node (the source of their first incoming
    /// edge); only groups of two or more nodes are returned, keyed by that shared node.
    /// </summary>
    private static Dictionary<Node, List<Node>> FindGroups(HierarchicalLayoutLayer layer, List<Node> nodes)
    {
        Dictionary<Node, List<Node>> groups = new Dictionary<Node, List<Node>>();
        foreach (Node node in nodes)
        {
            Edge first = node.InEdges.FirstOrDefault();
            if (first == null)
            {
                continue;
            }
            if (!groups.TryGetValue(first.Source, out List<Node> members))
            {
                members = new List<Node>();
                groups[first.Source] = members;
            }
            members.Add(node);
        }
        foreach (Node key in groups.Where(g => g.Value.Count < 2).Select(g => g.Key).ToList())
        {
            groups.Remove(key);
        }
        return groups;
    }

    /// <summary>
    /// Orders the nodes by the mean position of their neighbours in the layer above; a node with
    /// no such neighbour keeps its own position. Ties keep the original order.
    /// </summary>
    private static List<Node> OrderNodes(List<Node> nodes, LayoutGraph graph, Dictionary<Node, int> layerOf, Dictionary<Node, int> positionOf, int layerIndex)
    {
        return nodes.OrderBy(n => Barycenter(n, layerOf, positionOf, layerIndex)).ToList();
    }

    /// <summary>
    /// Orders as OrderNodes, but each group moves as one block placed at its members' mean
    /// barycenter, so grouped nodes stay side by side.
    /// </summary>
    private static List<Node> OrderGroupedNodes(List<Node> nodes, Dictionary<Node, List<Node>> groups, LayoutGraph graph, Dictionary<Node, int> layerOf, Dictionary<Node, int> positionOf, int layerIndex)
    {
        Dictionary<Node, double> center = nodes.ToDictionary(n => n, n => Barycenter(n, layerOf, positionOf, layerIndex));
        HashSet<Node> grouped = new HashSet<Node>(groups.Values.SelectMany(g => g));
        List<(double Center, List<Node> Members)> blocks = groups.Values
            .Select(g => (g.Average(n => center[n]), g.OrderBy(n => center[n]).ToList()))
            .Concat(nodes.Where(n => !grouped.Contains(n)).Select(n => (center[n], new List<Node> { n })))
            .ToList();
        return blocks.OrderBy(b => b.Center).SelectMany(b => b.Members).ToList();
    }

    private static double Barycenter(Node node, Dictionary<Node, int> layerOf, Dictionary<Node, int> positionOf, int layerIndex)
    {
        List<int> positions = node.Edges
            .Select(e => e.Opposite(node))
            .Where(o => layerOf.TryGetValue(o, out int l) && l == layerIndex - 1)
            .Select(o => positionOf[o])
            .ToList();
        return positions.Count == 0 ? positionOf[node] : positions.Average();
    }
}

// Missing from the first commit; written from its callers (SubstructureAnalyzer.oXpH, whose callers take the
// substructures it finds as trees rooted at their first node).
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Finds tree substructures that respect node types and edge directedness: trees that hang
    /// from one node of the rest of the graph (their root, the first node of each result). Leaves
    /// are peeled off one after another; a node joins its neighbour's tree only when both have the
    /// same node type (<see cref="SubstructureAnalyzer.pXpt"/>) and its edges to its own children run the same way
    /// as its edge to that neighbour: all away from the root, all towards it, or all undirected
    /// (<see cref="SubstructureAnalyzer.CXp9"/>). Nodes marked as ignored take no part.
    /// </summary>
    internal class TypedTreeSubstructureFinder : SubstructureFinderBase
    {
        private const int Undirected = 0;
        private const int AwayFromRoot = 1;
        private const int TowardsRoot = 2;

        private int minimumSize = 3;

        /// <summary>Sets the minimum number of nodes of a tree, its root included.</summary>
        internal void gXFt(int value)
        {
            minimumSize = value;
        }

        internal override IList<Substructure> iNJd(LayoutGraph graph)
        {
            var result = new List<Substructure>();
            if (graph.Nodes.Count < minimumSize)
            {
                return result;
            }
            var hider = new LayoutGraphHider(graph);
            cXpj(graph, hider);
            ClusteringCoefficient.HideSelfLoopsAndMultiEdges(graph, hider, false);
            IMapper<Node, object> nodeTypes = graph.Context.GetItemData<object>(SubstructureAnalyzer.pXpt);
            IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(SubstructureAnalyzer.CXp9);

            var degrees = new Dictionary<Node, int>();
            var leaves = new Queue<Node>();
            foreach (Node node in graph.Nodes)
            {
                degrees[node] = node.Degree;
                if (node.Degree == 1)
                {
                    leaves.Enqueue(node);
                }
            }
            var parents = new Dictionary<Node, Node>();
            var childKinds = new Dictionary<Node, int>();
            var children = new Dictionary<Node, List<Node>>();
            while (leaves.Count > 0)
            {
                Node node = leaves.Dequeue();
                Edge toParent = null;
                foreach (Edge edge in node.Edges)
                {
                    if (!parents.ContainsKey(edge.Opposite(node)))
                    {
                        toParent = edge;
                        break;
                    }
                }
                // The last node of a tree component has no neighbour left and stays as its root.
                if (toParent == null)
                {
                    continue;
                }
                Node parent = toParent.Opposite(node);
                int kind = GetKind(toParent, parent, directedness);
                if (!Equals(nodeTypes?[node], nodeTypes?[parent])
                    || (childKinds.TryGetValue(node, out int ownKind) && ownKind != kind)
                    || (childKinds.TryGetValue(parent, out int parentKind) && parentKind != kind))
                {
                    continue;
                }
                parents[node] = parent;
                childKinds[parent] = kind;
                if (!children.TryGetValue(parent, out List<Node> siblings))
                {
                    children[parent] = siblings = new List<Node>();
                }
                siblings.Add(node);
                degrees[parent]--;
                if (degrees[parent] == 1)
                {
                    leaves.Enqueue(parent);
                }
            }

            foreach (Node root in graph.Nodes)
            {
                if (parents.ContainsKey(root) || !children.ContainsKey(root))
                {
                    continue;
                }
                var nodes = new YList<Node>();
                var pending = new Queue<Node>();
                pending.Enqueue(root);
                while (pending.Count > 0)
                {
                    Node node = pending.Dequeue();
                    nodes.Add(node);
                    if (children.TryGetValue(node, out List<Node> nodeChildren))
                    {
                        foreach (Node child in nodeChildren)
                        {
                            pending.Enqueue(child);
                        }
                    }
                }
                if (nodes.Count >= minimumSize)
                {
                    result.Add(new Substructure(nodes));
                }
            }
            hider.UnhideAll();
            return result;
        }

        /// <summary>How the edge runs seen from the parent end: undirected, away from it or towards it.</summary>
        private static int GetKind(Edge edge, Node parent, IMapper<Edge, double?> directedness)
        {
            double value = directedness?[edge] ?? 0;
            if (value == 0)
            {
                return Undirected;
            }
            return (value > 0) == (edge.Source == parent) ? AwayFromRoot : TowardsRoot;
        }
    }
}

using System.Collections.Generic;
using zaldaNia.Layout.Graph;

namespace W3
{
    /// <summary>
    /// A partition of a graph's nodes into disjoint sets (union-find), each node starting in a set
    /// of its own. iXca tells whether two nodes lie in the same set, tXcK joins their sets.
    /// </summary>
    internal sealed class NodeDisjointSets
    {
        private readonly Dictionary<Node, Node> parents = new Dictionary<Node, Node>();
        private readonly Dictionary<Node, int> ranks = new Dictionary<Node, int>();

        internal NodeDisjointSets(LayoutGraph graph)
        {
            foreach (Node node in graph.Nodes)
            {
                parents[node] = node;
                ranks[node] = 0;
            }
        }

        private Node Find(Node node)
        {
            Node root = node;
            while (parents[root] != root)
            {
                root = parents[root];
            }
            while (node != root)
            {
                Node next = parents[node];
                parents[node] = root;
                node = next;
            }
            return root;
        }

        internal bool iXca(Node first, Node second)
        {
            return Find(first) == Find(second);
        }

        internal void tXcK(Node first, Node second)
        {
            Node a = Find(first);
            Node b = Find(second);
            if (a == b)
            {
                return;
            }
            if (ranks[a] < ranks[b])
            {
                (a, b) = (b, a);
            }
            parents[b] = a;
            if (ranks[a] == ranks[b])
            {
                ranks[a]++;
            }
        }
    }
}

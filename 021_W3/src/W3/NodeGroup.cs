/*
 * Groups nodes under one id. Nodes are appended in order without duplicate checks, so the same
 * node added twice is counted twice by GetNodeCount and appears twice in GetNodes. The id can be
 * any object, including null.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class NodeGroup
    {
        private readonly object id;
        private readonly YList<Node> nodes;

        internal NodeGroup(object id)
        {
            this.id = id;
            this.nodes = new YList<Node>();
        }

        internal NodeGroup(object id, Node node) : this(id)
        {
            this.AddNode(node);
        }

        internal object GetId()
        {
            return this.id;
        }

        internal void AddNode(Node node)
        {
            this.nodes.Add(node);
        }

        internal Node[] GetNodes()
        {
            return this.nodes.ToArray();
        }

        internal int GetNodeCount()
        {
            return this.nodes.Count;
        }
    }
}

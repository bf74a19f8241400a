/*
 * Holds a fixed node list that is handed out unchanged to anyone who keeps a node-to-group
 * mapping.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
    internal sealed class NodeGroup {
        private readonly YList<Node> nodes;

        public NodeGroup(YList<Node> nodes) {
            this.nodes = nodes;
        }

        public YList<Node> GetNodes() {
            return nodes;
        }
    }
}

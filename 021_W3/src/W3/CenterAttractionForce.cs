using OBNOTO;
namespace W3 {
    using zaldaNia.Layout.Graph;

    /// <summary>
    /// Calculates the force that pulls a node toward the mean center of all nodes.
    /// </summary>
    internal sealed class CenterAttractionForce : INodeForce {

        public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi result) {
            // The result is the vector from the node's center to the mean center, written into the
            // vector passed in by the caller rather than into a new one.
            context.aNDC().BgU5().GgKj(node.qyA6(), result);
            return result;
        }
    }
}

using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace W3
{
    /// <summary>
    /// Candidates provider used in NodeLabelModel implementation.
    /// </summary>
    internal class NodeLabelCandidatesProvider : NodeLabelCandidates, INodeLabelBoxCandidates
    {
        /// <summary>
        /// Gets the weight of a candidate.
        /// The default weight is 1.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public double Wgfg()
        {
            return weight;
        }

        /// <summary>
        /// Sets the weight of a candidate.
        /// The default weight is 1.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void igf7(double value)
        {
            weight = value;
        }

        public OrientedRectangle FindCandidateBox(Node node, IOrientedRectangle box)
        {
            return box as OrientedRectangle ?? new OrientedRectangle(box);
        }

        public OrientedRectangle GetDefaultCandidateBox(Node node, ISize size)
        {
            NodeLayout nodeLayout = node.Layout;
            // The label is placed 20 units left of the node. Its top-left corner is 20 above the
            // node's top, since the up vector (0, -1) anchors at the bottom-left.
            return new OrientedRectangle(nodeLayout.X + -20, nodeLayout.Y + -20 + size.Height, size.Width, size.Height, 0, -1);
        }

        public override IEnumerable<LabelCandidate> BuildCandidates(NodeLabel label)
        {
            Node owner = label.Owner;
            IList<LabelCandidate> result = FreeNodeLabelCandidates.fg6b(
                owner.Graph, owner, label, 4);

            foreach (LabelCandidate candidate in result)
            {
                // The per-candidate weights from FreeNodeLabelCandidates.fg6b are all replaced with this provider's
                // weight.
                candidate.Weight = Wgfg();
            }

            return result;
        }

        private double weight = 1;
    }
}

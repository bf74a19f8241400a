/*
 * Computes a custom size for a tree node by building a throwaway LayoutGraph of the node and its
 * direct successors, each given its size from the layout attributes, and running a TreeLayout on
 * it. The resulting graph bounds, each limited by the node's normalized height, are handed to nNo0
 * together with the extent tables and are also stored as the node's alternative size.
 */
using System;
using System.Runtime.CompilerServices;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    internal class Ttr : SubtreePlacerStrategy
    {

        /// <summary>
        /// Placer used for the throwaway layout; when it is null, oNof builds a single-layer placer
        /// instead.
        /// </summary>
        private zaldaNia.Layout.Tree.ISubtreePlacer subtreePlacer;

        [SpecialName]
        public ISubtreePlacer wtG()
        {
            return subtreePlacer;
        }

        [SpecialName]
        public void QtQ(ISubtreePlacer value)
        {
            subtreePlacer = value;
        }

        public override void oNof(Node node, ExtentTable parent, ExtentTable direct_predecessor, ExtentTable[] children, Utc layoutAttributes)
        {
            LayoutGraph g = new LayoutGraph();

            var rootFragment = g.CreateNode(null);

            var parentSize = layoutAttributes.GetMultiINode(node);
            var parentSize2 = layoutAttributes.SingleI(parentSize);
            rootFragment.Layout.SetSize(parentSize2.Width, parentSize2.Height);

            G9D(layoutAttributes, node, null);

            // ToArray takes a snapshot of the successors before the loop runs, so the loop does
            // not walk the live successor collection.
            foreach (Node child in node.Successors.ToArray())
            {
                // An alternative size set earlier, for example by an earlier call of oNof on that
                // child, is preferred over the child's plain size.
                var childLayout = layoutAttributes.GetAlternativeNodeSize(child);
                if (childLayout == null)
                {
                    childLayout = layoutAttributes.GetMultiINode(child);
                }
                Node childFragment = g.CreateNode(null);
                var childSize = layoutAttributes.SingleI(childLayout.Value);
                childFragment.Layout.SetSize(childSize.Width, childSize.Height);
                // Each edge runs from the root fragment to one child fragment, so the throwaway
                // graph is a star of depth one.
                g.CreateEdge(rootFragment, childFragment, null, RelativePosition.After, null, RelativePosition.After);
            }

            var layouter = new TreeLayout();
            // The fallback centres the root over its children with orthogonal routing and 20-unit
            // spacings.
            layouter.DefaultSubtreePlacer = wtG() ?? new SingleLayerSubtreePlacer(SubtreeTransform.None, SingleLayerSubtreePlacerRootAlignment.Center,
                                                       SingleLayerSubtreePlacerRoutingStyle.Orthogonal, 20, 20, 20, 20, 0.1, 0);
            layouter.ApplyLayout(g);

            var gBounds = layoutAttributes.MultiINode(LayoutGeometry.GetGraphBounds(g, false, false, false));
            var parentBorderWidth = layoutAttributes.GetNormalizedHeight(node);
            // The cast truncates toward zero. For example, normalized height 100 and bounds height
            // 140.6 give min(99, 140.6) = 99, so height is 99.
            var height = (int) Math.Min(parentBorderWidth - 1, gBounds.Height);
            var width = (int) Math.Min(parentBorderWidth - 1, gBounds.Width);

            nNo0(height, width, direct_predecessor, parent, children);
            layoutAttributes.SetAlternativeNodeSize(node, new SizeD(width, height));
        }

        public override void YNoI(Node node, SizeD inSize, Utc layoutAttributes)
        {
            layoutAttributes.SetUp(node, yNoZ());
        }
        /*
         * @return the layout type
         */
        public override SubtreePlacement yNoZ() { return SubtreePlacement.Custom; }
    }
}

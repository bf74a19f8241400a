/*
 * Lays out a tree substructure with TreeLayout and a LevelAlignedSubtreePlacer whose layer spacing
 * and spacing come from the substructure's AgS0 and xgSf. The nested TreeSubstructureLayout takes
 * the root from the substructure's bgSF. It grows every node to a square large enough to hold its
 * original box at any rotation, runs the tree layout, and then restores the original sizes around
 * the new centers. Children are ordered by edge index, so the result follows graph order rather
 * than node positions.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    internal class LevelAlignedTreeSubstructure : TreeSubstructureBase
    {
        /// <summary>
        /// The circle around a w×h box has diameter sqrt(w²+h²), which is at most max(w,h)·√2; the
        /// inflated square therefore contains that circle.
        /// </summary>
        private static readonly double Sqrt2 = Math.Sqrt(2.0);

        internal LevelAlignedTreeSubstructure(YList<Node> nodes, LayoutGraph graph, double firstDistance, double secondDistance, bool flag) : base(nodes, graph, firstDistance, secondDistance, flag)
        {
        }

        internal override SubstructureLayoutBase kNDH()
        {
            return new TreeSubstructureLayout(this);
        }

        internal class TreeSubstructureLayout : SubstructureLayoutBase
        {
            private readonly LevelAlignedTreeSubstructure substructure;

            protected internal override void jNDn(LayoutGraph graph)
            {
                // bgSF receives this layout object together with the graph.
                Node root = this.substructure.bgSF(graph, this);
                // Holds each node's size from before inflation; it is disposed once the sizes are
                // restored.
                IMapper<Node, SizeD> originalSizes = graph.CreateNodeDataMap<SizeD>();
                InflateNodes(graph, originalSizes);
                LevelAlignedSubtreePlacer placer = new LevelAlignedSubtreePlacer(null)
                {
                    LayerSpacing = this.substructure.AgS0,
                    Spacing = this.substructure.xgSf
                };
                TreeLayout treeLayout = new TreeLayout
                {
                    DefaultSubtreePlacer = placer
                };
                TreeLayoutData<Node, Edge, NodeLabel, EdgeLabel> layoutData = treeLayout.CreateLayoutData(graph);
                layoutData.TreeRoot.Item = root;
                // Outgoing edges compare by Index ascending, so a node's children keep the graph's
                // edge order.
                layoutData.ChildOrder.OutEdgeComparisons.Constant = new Comparison<Edge>((first, second) => IEnumerableExtensions.Compare(first.Index, second.Index));
                graph.ApplyLayout(treeLayout, layoutData);
                // Sizes must be restored after ApplyLayout and before the map is disposed; each
                // node keeps the center the tree layout gave it.
                RestoreNodeSizes(graph, originalSizes);
                graph.DisposeDataMap<SizeD>(originalSizes);
            }

            private void InflateNodes(LayoutGraph graph, IMapper<Node, SizeD> originalSizes)
            {
                foreach (Node node in graph.Nodes)
                {
                    originalSizes[node] = new SizeD(node.Layout.Width, node.Layout.Height);
                    PointD center = node.Layout.Center;
                    // Example: a 30×20 node becomes a square of side 30·√2 ≈ 42.43.
                    double size = Math.Max(node.Layout.Width, node.Layout.Height) * LevelAlignedTreeSubstructure.Sqrt2;
                    node.Layout.SetSize(size, size);
                    // Recentering after SetSize makes the node grow around its old center instead
                    // of around a corner.
                    node.Layout.SetCenter(center.X, center.Y);
                }
            }

            private void RestoreNodeSizes(LayoutGraph graph, IMapper<Node, SizeD> originalSizes)
            {
                foreach (Node node in graph.Nodes)
                {
                    // The center is read before SetSize, so shrinking back does not move it.
                    PointD center = node.Layout.Center;
                    SizeD size = originalSizes[node];
                    node.Layout.SetSize(size.Width, size.Height);
                    node.Layout.SetCenter(center.X, center.Y);
                }
            }

            internal TreeSubstructureLayout(LevelAlignedTreeSubstructure substructure)
            {
                this.substructure = substructure;
            }
        }
    }
}

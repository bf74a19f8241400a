/*
 * Fits the members of each fixed-bounds group node into that group's bounds minus padding, after
 * running the optional core layout. Nodes are mapped to their nearest fixed-bounds group ancestor,
 * and each group is handed to a PartitionNodeHider before its content is fitted. Within one group,
 * content larger than the padded rectangle is left untouched; otherwise it is shrunk about its own
 * center and then moved so its bounds center on the rectangle.
 */
namespace W3 {
    using System;
    using System.Collections.Generic;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    /// <summary>
    /// Post processor that fits the content of group nodes into the group bounds reduced by their padding.
    /// </summary>
    internal sealed class GroupContentFitter : LayoutStageBase {
        /// <summary>
        /// Creates a new instance that wraps the specified core layout algorithm.
        /// </summary>
        /// <param name="layout">The core layout algorithm to be applied.</param>
        public GroupContentFitter(ILayoutAlgorithm layout)
            : base(layout) {
        }

        public GroupContentFitter()
            : base(null) {
        }

        /// <summary>
        /// Calls the core layout if set and then fits the content of each group node into its padded bounds.
        /// </summary>
        /// <param name="graph">The graph to layout.</param>
        protected override void ApplyLayoutImpl(LayoutGraph graph) {
            if (CoreLayout != null) {
                CoreLayout.ApplyLayout(graph);
            }

            IMapper<Node, InsetsD?> paddingMapper = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);

            OrganicScopeData groupingSupport = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);

            // Fitting only applies to fixed-bounds groups, so a flat graph or a graph without such
            // groups ends here, after the core layout has run.
            if (GraphPathHelpers.IsFlat(graph) || !groupingSupport.HasFixedBoundsGroups) {
                return;
            }

            InsetsD insets = new InsetsD(5.0, 5.0, 5.0, 5.0);
            // Every node that is not a fixed-bounds group is mapped to its nearest fixed-bounds
            // group ancestor, or to null when it has none.
            IMapper<Node, Node> groupMap = graph.CreateNodeDataMap<Node>();
            HashSet<Node> groupNodes = new HashSet<Node>();
            YList<Node> groupNodesToProcess = new YList<Node>();
            foreach (Node node in graph.Nodes) {
                if (graph.IsGroupNode(node) && groupingSupport.IsFixedBoundsGroup(node)) {
                    // The set stops a group from being queued twice, and the list keeps the order
                    // in which groups were found.
                    if (groupNodes.Add(node)) {
                        groupNodesToProcess.Add(node);
                    }
                } else {
                    Node parent = graph.GetParent(node);
                    while (parent != null && !groupingSupport.IsFixedBoundsGroup(parent)) {
                        parent = graph.GetParent(parent);
                    }

                    groupMap[node] = parent;
                }
            }

            PartitionNodeHider<Node> state = new PartitionNodeHider<Node>(graph, groupMap);

            // The node hider is given each group in turn, and YXNP is called only once, after
            // every group has been processed.
            foreach (Node node in groupNodesToProcess) {
                state.GXNM(node);
                // The padding is 5 on each side unless the padding mapper supplies a non-null
                // value for this group.
                InsetsD currentInsets = insets;
                if (paddingMapper != null) {
                    InsetsD? paddingInsets = paddingMapper[node];
                    if (paddingInsets != null) {
                        currentInsets = (InsetsD)paddingInsets;
                    }
                }

                RectD rect = node.Layout.Bounds.GetReduced(currentInsets);
                zaldaNia.Layout.Graph.LayoutGraphHider hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
                // In a partial layout, nodes that were not laid out are hidden so the fit neither
                // measures nor moves them, and they are unhidden again before the next group.
                if (!groupingSupport.IsFullLayout) {
                    foreach (Node v in graph.Nodes) {
                        if (!groupingSupport.IsLaidOut(v)) {
                            hider.Hide(v);
                        }
                    }
                }

                FitNodesIntoRectangle(graph, rect);
                hider.UnhideAll();
            }

            state.YXNP();
            graph.DisposeDataMap<Node>(groupMap);
        }

        private static void FitNodesIntoRectangle(LayoutGraph graph, IRectangle rect) {
            if (graph.Nodes.Count == 0) {
                return;
            }

            double width = rect.Width;
            double height = rect.Height;
            double min_x = Double.MaxValue;
            double min_y = Double.MaxValue;
            double max_x = Double.MinValue;
            double max_y = Double.MinValue;

            foreach (Node node in graph.Nodes) {
                // If any single node is wider or taller than the rectangle, the whole fit is
                // skipped, with no scaling and no move.
                if (node.Layout.Width > width || node.Layout.Height > height) {
                    return;
                }

                min_x = Math.Min(min_x, node.Layout.CenterX);
                min_y = Math.Min(min_y, node.Layout.CenterY);
                max_x = Math.Max(max_x, node.Layout.CenterX);
                max_y = Math.Max(max_y, node.Layout.CenterY);
            }

            // This is the center of the bounding box of node centers, not of the node bounds.
            double center_x = min_x + (max_x - min_x) / 2;
            double center_y = min_y + (max_y - min_y) / 2;

            width = width / 2.0;
            height = height / 2.0;
            double scale_x = 1.0;
            double scale_y = 1.0;

            // Each scale is the smallest ratio of free half-extent to center offset. With a
            // half-width of 50, a node 20 wide whose center is 60 from the center gives (50 - 10)
            // / 60, about 0.67.
            foreach (Node node in graph.Nodes) {
                double dx = Math.Abs(center_x - node.Layout.CenterX);
                double dy = Math.Abs(center_y - node.Layout.CenterY);
                double distx = width - node.Layout.Width / 2;
                double disty = height - node.Layout.Height / 2;
                scale_x = Math.Min(scale_x, distx / dx);
                scale_y = Math.Min(scale_y, disty / dy);
            }

            // Both scales start at 1, so content is only ever shrunk, never enlarged.
            if (scale_x < 1.0 || scale_y < 1.0) {
                PointD graphCenter = LayoutGeometry.GetGraphBounds(graph, false, false, false).GetCenter();
                GraphTransformLayout.Scale(graph, graphCenter, scale_x, scale_y, false);
            }

            // After scaling, the content is shifted by the difference between the rectangle and
            // the content bounds, measured at the coordinates RectangleOps.CenterX and RectangleOps.CenterY return, whenever
            // the two rectangles differ.
            RectD newRect = LayoutGraphUtil.GetBounds(graph.Nodes, graph.Edges);
            // Edges are part of these bounds, so edge paths count toward the centering.
            if (!newRect.Equals(rect)) {
                LayoutGeometry.MoveNodes(graph, graph.Nodes, RectangleOps.CenterX(rect) - RectangleOps.CenterX(newRect), RectangleOps.CenterY(rect) - RectangleOps.CenterY(newRect));
            }
        }
    }
}

/*
 * Helps decide how ports and neighbouring nodes constrain each other during hierarchical layout.
 * Y7Dd finds the leftmost or rightmost port X offset used on one vertical side of a node. q7DW
 * reports whether two nodes both qualify for label-based constraints and have vertical extents,
 * widened by insets and a minimum distance, that do not overlap. The private helpers supply those
 * insets and distances from the nodes' layout contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using zaldaNia.Geometry;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class PortPositionHelpers
    {
        /// <summary>
        /// The search starts at 0, so the result is never above 0 for the left side and never below
        /// 0 for the right side, even when no edge matches.
        /// </summary>
        internal static double Y7Dd(Node node, LayoutGraph graph, bool startPoint, HierarchicalLayoutContext context, bool isLeft)
        {
            double edgePortPosition = 0.0;
            for (ListCell<Edge> listCell = context.GetNodeContext(node).FirstSameLayerEdgeCell; listCell != null; listCell = listCell.Next)
            {
                Edge info = listCell.Info;
                bool isSource = node == info.Source;
                var offset = isSource ? info.SourcePortOffset : info.TargetPortOffset;
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(info);
                var layoutPortCandidate = isSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
                var restricted = layoutPortCandidate != null && (layoutPortCandidate.IsOnTopSide || layoutPortCandidate.IsOnBottomSide);
                // A selected top or bottom port candidate decides the side. Without one, the sign
                // of Y decides: the comparison parses as (offset.Y < 0) == startPoint, so negative
                // Y counts for the start side.
                if ((restricted && ((layoutPortCandidate.IsOnTopSide && startPoint) || (layoutPortCandidate.IsOnBottomSide && !startPoint))) || (!restricted && offset.Y < 0.0 == startPoint))
                {
                    edgePortPosition = (isLeft ? Math.Min(edgePortPosition, offset.X) : Math.Max(edgePortPosition, offset.X));
                }
            }
            // Every in-edge (for the start side) or out-edge counts here, with no side check,
            // using the end of the edge that touches this node.
            foreach (var edge in startPoint ? node.InEdges : node.OutEdges)
            {
                double offsetX = startPoint ? edge.TargetPortOffset.X : edge.SourcePortOffset.X;
                edgePortPosition = (isLeft ? Math.Min(edgePortPosition, offsetX) : Math.Max(edgePortPosition, offsetX));
            }
            return edgePortPosition;
        }

        /// <summary>
        /// Both nodes must have an entry in the S7Lr mapper, or, with aggressiveConstraints, be
        /// regular nodes; either one being null gives false.
        /// </summary>
        internal static bool q7DW(LayoutGraph graph, HierarchicalLayoutContext context, Node node1, Node node2, bool aggressiveConstraints, HierarchicalEdgeLabelHandler core)
        {
            if (node1 != null && node2 != null)
            {
                IMapper<Node, List<EQJ>> dp = core.S7Lr();
                var first = (dp != null && dp[node1] != null) || (aggressiveConstraints && IsRegular(node1, context));
                var second = (dp != null && dp[node2] != null) || (aggressiveConstraints && IsRegular(node2, context));
                return first && second && !Overlaps(context, node1, node2, core);
            }
            return false;
        }

        /// <summary>
        /// Only node1's vertical interval is widened by the distance, and the test uses half-open
        /// intervals. For example, node1 at y 0 with height 20 and a distance of 10 covers −10..30,
        /// so node2 starting at 25 overlaps. Missing insets count as zero.
        /// </summary>
        private static bool Overlaps(HierarchicalLayoutContext layoutContext, Node node1, Node node2, HierarchicalEdgeLabelHandler core)
        {
            if (node1 == null || node2 == null)
            {
                return false;
            }
            double distance = GetMinimumDistance(node1, node2, layoutContext, core);
            InsetsD? insetsD = GetInsets(node1, layoutContext) ?? default(InsetsD);
            InsetsD? insetsD2 = GetInsets(node2, layoutContext) ?? default(InsetsD);
            double top1 = node1.Layout.Y - insetsD.Value.Top - distance;
            double top2 = node2.Layout.Y - insetsD2.Value.Top;
            double bottom1 = node1.Layout.Y + node1.Layout.Height + insetsD.Value.Bottom + distance;
            double bottom2 = node2.Layout.Y + node2.Layout.Height + insetsD2.Value.Bottom;
            return (top1 <= top2 && top2 < bottom1) || (top2 <= top1 && top1 < bottom2);
        }

        private static InsetsD? GetInsets(Node node, HierarchicalLayoutContext layoutContext)
        {
            return layoutContext.GetNodeContext(node).PortConstraint;
        }

        /// <summary>
        /// Two regular nodes use the larger of their minimum distances, and one regular node uses
        /// its own. Neither regular falls back to core.z7LS(), or to 0 without core.
        /// </summary>
        private static double GetMinimumDistance(Node node1, Node node2, HierarchicalLayoutContext layoutContext, HierarchicalEdgeLabelHandler core)
        {
            HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node1);
            HierarchicalLayoutNodeContext nodeContext2 = layoutContext.GetNodeContext(node2);
            if (nodeContext.Type == HierarchicalLayoutNodeType.Regular && nodeContext2.Type == HierarchicalLayoutNodeType.Regular)
            {
                return Math.Max(GetDistance(nodeContext.NodeDescriptor), GetDistance(nodeContext2.NodeDescriptor));
            }
            if (nodeContext.Type == HierarchicalLayoutNodeType.Regular)
            {
                return GetDistance(nodeContext.NodeDescriptor);
            }
            if (nodeContext2.Type == HierarchicalLayoutNodeType.Regular)
            {
                return GetDistance(nodeContext2.NodeDescriptor);
            }
            if (core != null)
            {
                return core.z7LS();
            }
            return 0.0;
        }

        private static bool IsRegular(Node node, HierarchicalLayoutContext layoutContext)
        {
            var hierarchicalLayoutNodeContext = layoutContext.GetNodeContext(node);
            return hierarchicalLayoutNodeContext != null && hierarchicalLayoutNodeContext.Type == HierarchicalLayoutNodeType.Regular;
        }

        /// <summary>
        /// A node without a descriptor is given a minimum distance of 10.
        /// </summary>
        private static double GetDistance(HierarchicalLayoutNodeDescriptor descriptor)
        {
            if (descriptor != null)
            {
                return descriptor.MinimumDistance;
            }
            return 10.0;
        }
    }
}

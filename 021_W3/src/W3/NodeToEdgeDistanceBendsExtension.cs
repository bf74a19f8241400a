/*
 * Adds a bend penalty to the cost of leaving a partition cell when the route passes nodes that lie
 * within the node-to-edge distance. The penalty comes from the edge's
 * BendsInNodeToEdgeDistanceCost and is read once per path request. A value of zero or below
 * disables the extension. For each entrance, CalculateAllCosts fetches the nearby nodes of the
 * entered cell and proceeds only if there are any. CalculateCosts then charges straight-bending
 * exits always, and U-turns and bending exits only when some nearby node overlaps the target cell
 * or fails the covering and touching tests built from GetNodeSide and IsBeyond.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;

namespace W3 {
    internal sealed class NodeToEdgeDistanceBendsExtension: PathSearchExtension {
        private const double Epsilon = 1e-06;

        private double bendsCost;
        private bool enabled;
        /// <summary>
        /// Nodes near the current entrance's cell. CalculateCosts reads this field, so it must be
        /// set before the base call. CleanUp drops it.
        /// </summary>
        private IList<Node> nearbyNodes;
        /// <summary>
        /// Bounds of the combined target cell, captured per request. OverlapsTargetCell casts this
        /// value and needs it to be set.
        /// </summary>
        private RectD? targetCellBounds;

        /// <summary>
        /// Clears the per-request references so nothing from the previous request is left for the
        /// next one.
        /// </summary>
        protected internal override void CleanUp() {
            base.CleanUp();
            nearbyNodes = null;
            targetCellBounds = null;
        }

        protected internal override void InitializeCurrentPathRequest() {
            base.InitializeCurrentPathRequest();
            bendsCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.BendsInNodeToEdgeDistanceCost;
            // A cost of zero or below turns the extension off for this request, so CalculateAllCosts returns
            // before doing any node lookup.
            enabled = bendsCost > 0;
            targetCellBounds = Context.CombinedTargetCell.Bounds;
        }

        internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell cell, OrthogonalInterval[] exitIntervals, EdgeCellInfo[] edgeCellInfos, double[] edgeSegmentCosts, double[] costs) {
            if (!enabled) {
                return;
            }
            // The node list is fetched per entrance, because each entrance may belong to a
            // different cell.
            nearbyNodes = entrance.Cell.GetNodesInNodeToEdgeDistance();
            // With no nearby nodes no exit can earn a penalty, so the base cost pass is skipped
            // entirely.
            if (!CollectionUtil.IsNullOrEmpty<Node>(nearbyNodes)) {
                base.CalculateAllCosts(entrance, cell, exitIntervals, edgeCellInfos, edgeSegmentCosts, costs);
            }
        }

        protected override double CalculateCosts(CellEntrance enter, PartitionCell next, OrthogonalInterval exitInterval, EdgeCellInfo edgeCellInfo, double edgeSegmentCosts) {
            RoutingType routingType = edgeCellInfo.Type;
            var addedCosts = 0d;
            // Routes that end in the cell or run straight through it add no bend, so they are
            // never penalised.
            if (routingType == RoutingType.End || routingType == RoutingType.Straight) {
                addedCosts = 0;
            } else if (routingType == RoutingType.StraightBending) {
                addedCosts = bendsCost;
            } else if (routingType == RoutingType.UTurn) {
                for (var i = 0;
                    i < nearbyNodes.Count;
                    i++) {
                    var node = nearbyNodes[i];
                    if (OverlapsTargetCell(node) || !IsCoveredBy(enter.EnterInterval, enter.EnterDirection, node)) {
                        addedCosts = bendsCost;
                        break;
                    }
                }
            } else {
                // Other bending routes are also let off for a node whose far side the bend
                // touches, so this test adds TouchesNode to the U-turn test.
                for (var j = 0;
                    j < nearbyNodes.Count;
                    j++) {
                    var node2 = nearbyNodes[j];
                    if (OverlapsTargetCell(node2) || (!IsCoveredBy(enter.EnterInterval, enter.EnterDirection, node2) && !TouchesNode(edgeCellInfo, node2))) {
                        addedCosts = bendsCost;
                        break;
                    }
                }
            }

            return addedCosts;
        }

        /// <summary>
        /// Uses the node side met first when travelling in dir. For example, an entrance moving
        /// right at x=10 over y 0..5 is covered by a node at X=20, Y=-1, Height=8: its side at x=20
        /// spans -1..7, lies ahead of 10 and contains 0..5.
        /// </summary>
        private bool IsCoveredBy(OrthogonalInterval interval, Direction? dir, Node node) {
            var bounds = GetNodeSide(node, dir, true);
            return IsBeyond(bounds, interval, dir) && interval.CoveredBy(bounds);
        }

        /// <summary>
        /// Tells whether bounds lies at or ahead of interval along dir, with Epsilon of slack.
        /// Right and Down increase the coordinate; every other value, null included, is treated as
        /// decreasing.
        /// </summary>
        private bool IsBeyond(OrthogonalInterval bounds, OrthogonalInterval interval, Direction? dir) {
            if (dir == Direction.Right || dir == Direction.Down) {
                return bounds.Location > interval.Location - Epsilon;
            }
            return bounds.Location < interval.Location + Epsilon;
        }

        /// <summary>
        /// Uses the node side reached last along the entrance direction. It reports a touch when
        /// the entrance interval meets that side, or when the exit interval lies at or beyond the
        /// far side along the exit direction.
        /// </summary>
        private bool TouchesNode(EdgeCellInfo edgeCellInfo, Node node) {
            var direction = edgeCellInfo.EnterDirection;
            var bounds =  GetNodeSide(node, direction, false);
            // An entrance already at or past the far side has left the node behind, so it counts
            // as no touch.
            if (IsBeyond(edgeCellInfo.EnterInterval, bounds, direction)) {
                return false;
            }

            if (edgeCellInfo.EnterInterval.Intersects(bounds, Epsilon)) {
                return true;
            }

            var direction2 =  edgeCellInfo.ExitDirection;
            var orthogonalInterval =  GetNodeSide(node, direction2, false);
            return IsBeyond(edgeCellInfo.ExitInterval, orthogonalInterval, direction2);
        }

        /// <summary>
        /// Builds a node side as an interval along the cross axis, located on the travel axis.
        /// nearSide picks the side met first when moving in dir, otherwise the opposite one. A null
        /// dir falls to the last branch, the same as Up.
        /// </summary>
        private OrthogonalInterval GetNodeSide(Node node, Direction? dir, bool nearSide) {
            var layout = node.Layout;
            if (dir.Equals(Direction.Right)) {
                return new OrthogonalInterval(layout.Y, layout.Y + layout.Height, layout.X + (nearSide ? 0 : layout.Width), true);
            }

            if (dir.Equals(Direction.Left)) {
                return new OrthogonalInterval(layout.Y, layout.Y + layout.Height, layout.X + (nearSide ? layout.Width : 0), true);
            }

            if (dir.Equals(Direction.Down)) {
                return new OrthogonalInterval(layout.X, layout.X + layout.Width, layout.Y + (nearSide ? 0 : layout.Height), false);
            }

            return new OrthogonalInterval(layout.X, layout.X + layout.Width, layout.Y + (nearSide ? layout.Height : 0), false);
        }

        private bool OverlapsTargetCell(Node node) {
             return OverlapsEnlarged((RectD)targetCellBounds, node);
        }

        private bool OverlapsEnlarged(RectD cellBounds, Node node) {
            var bounds = node.Layout.Bounds;
            // Growing the node by Epsilon on each side lets sides that come within Epsilon of the
            // cell count as overlapping.
            var value = new RectD(bounds.X - Epsilon, bounds.Y - Epsilon, bounds.Width + 2*Epsilon, bounds.Height + 2*Epsilon);
            return RectangleOps.OverlapsOrTouches(value, cellBounds);
        }
    }
}

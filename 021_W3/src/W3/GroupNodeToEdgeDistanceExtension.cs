/*
 * Adds a fixed penalty to search steps that bring a route near a group node it neither starts in
 * nor ends at. Initialize takes the grouping, and InitializeCurrentPathRequest reads
 * MinimumGroupNodeToEdgeDistanceCost. Only when that cost is positive does it cache the source and
 * target data and the combined source and target cell bounds that the other methods read.
 * CalculateStartEntranceCost checks the last two cells of a start. CalculateAllCosts compares the
 * group nodes near the current cell with those near the next cell to find one that is being newly
 * approached or left.
 */
using System;
using System.Collections.Generic;
using Action=System.Action;
using System.Runtime.CompilerServices;
using System.Linq;
using zaldaNia.Layout.Router;

namespace W3 {
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Router;

    /// <summary>
    /// Provides a <see cref="zaldaNia.Layout.Router.PathSearchExtension"/> that adds 
    /// a <see cref="zaldaNia.Layout.Router.EdgeRouterCosts.MinimumGroupNodeToEdgeDistanceCost"/> if a shortest path passes through the
    /// <see cref="CellEntrance"/> although it is too close to a group node while doing so.
    /// That cost is added once if a group node is close to the combination of two successive <see cref="CellEntrance"/>s.
    /// </summary>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouterCosts.MinimumGroupNodeToEdgeDistanceCost"/>
    internal sealed class GroupNodeToEdgeDistanceExtension : PathSearchExtension
    {
        /// <summary>
        /// Per-request penalty copied from the edge descriptor; a value of zero or less switches
        /// the extension off through useFeature.
        /// </summary>
        private double minDistanceCost;
        private object sourceData;
        private object targetData;
        /// <summary>
        /// Filled only when useFeature is true; every .Value read of these bounds sits behind a
        /// useFeature early return.
        /// </summary>
        private RectD? sourceCellBoundaries;
        private RectD? targetCellBoundaries;
        private LayoutGraphGrouping grouping;
        private bool useFeature;

        /// <summary>
        /// Only cached references are cleared; minDistanceCost and useFeature are recomputed at the
        /// start of the next path request.
        /// </summary>
        protected internal override void CleanUp()
        {
            base.CleanUp();
            sourceData = null;
            targetData = null;
            sourceCellBoundaries = default(RectD?);
            targetCellBoundaries = default(RectD?);
            grouping = null;
        }

        protected internal override void Initialize(PathSearchConfiguration configuration)
        {
            base.Initialize(configuration);
            grouping = configuration.Grouping;
        }

        protected internal override void InitializeCurrentPathRequest()
        {
            base.InitializeCurrentPathRequest();
            minDistanceCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.MinimumGroupNodeToEdgeDistanceCost;
            // When false, values cached by an earlier request stay in the fields but are never
            // read, because both cost methods return before using them.
            useFeature = minDistanceCost > 0;
            if (useFeature) {
                sourceData = Context.CurrentRequest.Source.Data;
                targetData = Context.CurrentRequest.Target.Data;
                sourceCellBoundaries = Context.CombinedSourceCell.Bounds;
                targetCellBoundaries = Context.CombinedTargetCell.Bounds;
            }
        }

        /// <summary>
        /// A start with no previous entrance costs nothing. Otherwise the penalty is added once
        /// even when both cells conflict, so a cost of 5 yields 5, not 10.
        /// </summary>
        protected internal override double CalculateStartEntranceCost(CellEntrance lastCellEntrance) {
            if (!useFeature) {
                return 0;
            }
            double distance = 0;
            
            if (lastCellEntrance.PreviousEntrance != null) {
                PartitionCell currentCell = lastCellEntrance.Cell;
                PartitionCell previousCell = lastCellEntrance.PreviousEntrance.Cell;

                bool conflictCurrentCell = this.CheckConflict(currentCell);
                bool conflictPreviousCell = this.CheckConflict(previousCell);

                if (conflictPreviousCell || conflictCurrentCell) {
                    distance += minDistanceCost;
                }
            }
            return distance;
        }

        internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] crossingIntervals, EdgeCellInfo[] crossCellInfos, double[] costs, double[] auxiliaryCosts)
        {
            if (!useFeature) {
                return;
            }
            double cost = 0;

            // The conflict test depends only on the pair of cells, so one value goes into every
            // slot of costs; without a conflict the array is left as it is.
            if (this.IsConflictingEdge(entrance, nextCell)) {
                cost = minDistanceCost;
            }
            if (cost > 0) {
                ArrayOps.SetAll(costs, cost);
            }
        }

        private bool CheckConflict(PartitionCell currentCell) {
            IList<Node> groupNodesInDistance = currentCell.GetNodesInNodeToEdgeDistance();
            for (int i = 0; i < groupNodesInDistance.Count; i++) {
                Node node = groupNodesInDistance[i];
                // A group node counts only when it is not the source and its bounds do not satisfy
                // the RectangleOps.OverlapsOrTouches test against the combined target cell.
                if (grouping.IsGroupNode(node) && !Equals(node, this.sourceData) && !RectangleOps.OverlapsOrTouches(node.Layout.Bounds, targetCellBoundaries.Value)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first check looks for a group node near the next cell that is neither near nor
        /// intersecting the current cell, so the route moves toward it; this conflicts unless the
        /// node's enlarged bounds reach the target cell. The second looks for a group node near the
        /// current cell that is neither near nor intersecting the next cell, so the route moves
        /// away; this conflicts only when that node does reach the target cell.
        /// </summary>
        private bool IsConflictingEdge(CellEntrance entrance, PartitionCell nextCell) {            
            PartitionCell currentCell = entrance.Cell;

            IList<Node> intersectingNodesCurrentCell = currentCell.GetIntersectingNodes();
            
            IList<Node> groupNodesCurrentCell = currentCell.GetNodesInNodeToEdgeDistance();
            IList<Node> groupNodesNextCell = nextCell.GetNodesInNodeToEdgeDistance();

            Node nodeCurrent = FindGroupNode(groupNodesCurrentCell, groupNodesNextCell, intersectingNodesCurrentCell);
            if (nodeCurrent != null) {
                if (!ConflictTarget(nodeCurrent)) {
                    return true;
                }
            }

            IList<Node> intersectingNodesNextCell = nextCell.GetIntersectingNodes();
            Node nodeNextAndCurrent = FindGroupNode(groupNodesNextCell, groupNodesCurrentCell, intersectingNodesNextCell);
            if (nodeNextAndCurrent != null && ConflictTarget(nodeNextAndCurrent)) {
                bool conflictSource = ConflictSource(nodeNextAndCurrent);

                // True while every cell walked back so far lies in the source area, or every one
                // lies in the target area; in that case leaving the source node, or leaving a
                // target node that also reaches the source cell, is not penalized.
                bool isFirstBendOfSource = !HasLeftEndCells(entrance);

                if (!((isFirstBendOfSource && Equals(nodeNextAndCurrent, sourceData)) || (isFirstBendOfSource && conflictSource
                && Equals(nodeNextAndCurrent, targetData)))) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// conflictSource stays true only while each visited cell is a source cell or has the
        /// source node within node-to-edge distance; conflictTarget does the same for the target.
        /// The result is true only once the chain reaches a cell outside the source area and a cell
        /// outside the target area. For three source cells in a row the result is false.
        /// </summary>
        private bool HasLeftEndCells(CellEntrance start) {
            bool conflictSource = true;
            bool conflictTarget = true;

            PathSearchContext context = this.Context;
            for (CellEntrance entrance = start; (conflictSource || conflictTarget) && entrance != null; entrance = entrance.PreviousEntrance) {
                PartitionCell bendCell = entrance.Cell;
                // The is Node test guards the cast; when the source data is not a node, only
                // IsSourceCell can keep the flag true.
                conflictSource &= context.IsSourceCell(bendCell) ||
                                  sourceData is Node &&
                                  bendCell.GetNodesInNodeToEdgeDistance().Contains((Node) sourceData);

                conflictTarget &= context.IsTargetCell(bendCell) ||
                                  targetData is Node &&
                                  bendCell.GetNodesInNodeToEdgeDistance().Contains((Node) targetData);
            }
            return !(conflictSource || conflictTarget);
        }

        private bool ConflictTarget(Node node) {
            return ConflictCell(targetCellBoundaries.Value, node);
        }

        private bool ConflictSource(Node node) {
            return ConflictCell(sourceCellBoundaries.Value, node);
        }

        /// <summary>
        /// Grows each side of the node bounds by MinimumNodeToEdgeDistance plus that side's margin.
        /// A node at (10,10) of size 20x20, with distance 5 and margins of 2, becomes the rectangle
        /// at (3,3) of size 34x34.
        /// </summary>
        private bool ConflictCell(RectD cellBoundaries, Node node) {
            double distance = Configuration.EdgeRouter.MinimumNodeToEdgeDistance;
            RectD nBounds = node.Layout.Bounds;
            InsetsD insets = NodeMarginSupport.GetMargins(this.Configuration.Graph, node);
            RectD nWithInsets = new RectD((nBounds.X - distance - insets.Left), (nBounds.Y - distance - insets.Top), (nBounds.Width + 2 * distance + insets.Left + insets.Right), (nBounds.Height + 2 * distance + insets.Top + insets.Bottom));
            
            return RectangleOps.OverlapsOrTouches(nWithInsets, cellBoundaries);
        }

        /// <summary>
        /// Returns the first group node in the other cell's list that is absent from both lists of
        /// the current cell. Returns null when every candidate is shared or intersects.
        /// </summary>
        private Node FindGroupNode(IList<Node> nodesInDistanceCurrent, IList<Node> nodesInDistanceOther, IList<Node> intersectingNodesInCell) {            
            for (int i = 0; i < nodesInDistanceOther.Count; i++) {
                Node node = nodesInDistanceOther[i];
                if (grouping.IsGroupNode(node) && !nodesInDistanceCurrent.Contains(node) && !intersectingNodesInCell.Contains(node)) {
                    return node;
                }
            }
            return null;
        }
    }
}

/*
 * Adds a cost to edge paths that attach to the source or target node within
 * MinimumNodeCornerDistance of one of its corners. Each request starts in
 * InitializeCurrentPathRequest, which reads the distance and cost from the current edge descriptor
 * and turns on the source check, the target check, or neither. The source side costs start
 * entrances in CalculateStartEntranceCost and adds clipped, corner-free start entrances in
 * AppendStartEntrances. The target side precomputes the allowed X and Y ranges, registers this
 * instance as an interval provider for VNiA, and costs steps into the target through
 * CalculateAllCosts and CalculateCosts. CancelCurrentPathRequest or FinalizePath must then remove
 * the registration.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;


namespace W3
{
    sealed class NodeCornerDistanceExtension : PathSearchExtension, xWSC
    {
        /// <summary>
        /// True for the current request only when both the cost and the distance are positive and
        /// the source passes IsSourceOriginal.
        /// </summary>
        private bool considerSourceCorners;
        private double minimumNodeCornerDistance;
        private bool considerTargetCorners;
        /// <summary>
        /// Set only when the target passes IsTargetOriginal, and cleared in CleanUp; VNiA reads it
        /// through Value, so it must be set whenever this instance is registered.
        /// </summary>
        private RectD? targetBounds;
        private double nodeCornerDistanceCost;
        /// <summary>
        /// The four target limits are the target bounds inset by the corner distance on each side,
        /// and they are valid only while considerTargetCorners is true. Example: bounds
        /// (0,0,100,40) with distance 10 give X 10..90 and Y 10..30.
        /// </summary>
        private double targetMinY;
        private double targetMaxY;
        private double targetMinX;
        private double targetMaxX;

        protected internal override void InitializeCurrentPathRequest()
        {
            base.InitializeCurrentPathRequest();
            minimumNodeCornerDistance = Context.CurrentEdgeDescriptor.MinimumNodeCornerDistance;
            nodeCornerDistanceCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.MinimumNodeCornerDistanceCost;
            // Both flags are reset on every request so that state from the previous request cannot
            // carry over. When the cost or the distance is not positive, they stay false and every
            // cost method returns without charging.
            considerSourceCorners = considerTargetCorners = false;
            if (nodeCornerDistanceCost > 0.0 && minimumNodeCornerDistance > 0.0)
            {
                PathSearchRequest request = Context.CurrentRequest;
                if (request.IsSourceOriginal())
                {
                    considerSourceCorners = true;
                }
                if (request.IsTargetOriginal())
                {
                    targetBounds = Context.CurrentRequest.Target.Bounds;
                    RectD rectD = targetBounds.Value;
                    // The target is handled when either side exceeds twice the distance. Only one
                    // side has to pass, so the range on the other axis can be empty or inverted.
                    if (rectD.Width > minimumNodeCornerDistance*2.0 || rectD.Height > minimumNodeCornerDistance*2.0)
                    {
                        ((Context.GetPathSearch())).AddIntervalProvider(this);
                        targetMinY = rectD.Y + minimumNodeCornerDistance;
                        targetMaxY = rectD.Y + rectD.Height - minimumNodeCornerDistance;
                        targetMinX = rectD.X + minimumNodeCornerDistance;
                        targetMaxX = rectD.X + rectD.Width - minimumNodeCornerDistance;
                        considerTargetCorners = true;
                    }
                }
            }
        }

        /// <summary>
        /// Undoes the registration made in InitializeCurrentPathRequest when the request is
        /// abandoned.
        /// </summary>
        protected internal override void CancelCurrentPathRequest()
        {
            base.CancelCurrentPathRequest();
            if (considerTargetCorners)
            {
                ((Context.GetPathSearch())).RemoveIntervalProvider(this);
            }
        }

        /// <summary>
        /// Undoes the same registration once a path result exists.
        /// </summary>
        protected internal override void FinalizePath(PathSearchResult result)
        {
            base.FinalizePath(result);
            if (considerTargetCorners)
            {
                ((Context.GetPathSearch())).RemoveIntervalProvider(this);
            }
        }

        protected internal override void CleanUp()
        {
            base.CleanUp();
            // considerTargetCorners is not cleared here. The next InitializeCurrentPathRequest
            // resets it before any use.
            targetBounds = null;
        }

        /// <summary>
        /// Charges the cost only for an entrance that steps from a source cell into a non-source
        /// cell, which is the move that leaves the source node. All other entrances, and every
        /// entrance when the source check is off, cost 0.
        /// </summary>
        protected internal override double CalculateStartEntranceCost(CellEntrance entrance)
        {
            if (!considerSourceCorners)
            {
                return 0;
            }
            if (Context.IsSourceCell(entrance.Cell) || entrance.PreviousEntrance == null ||
                !Context.IsSourceCell(entrance.PreviousEntrance.Cell))
            {
                return 0;
            }
            RectD sourceRect = Context.CurrentRequest.Source.Bounds;
            OrthogonalInterval interval = entrance.EnterInterval;
            // A source no larger than twice the distance in both directions has no corner-free
            // stretch, so it is never charged.
            if (sourceRect.Width <= minimumNodeCornerDistance * 2 && sourceRect.Height <= minimumNodeCornerDistance * 2)
            {
                return 0;
            }
            // Bordered network edges are exempt from the source corner cost, and the same
            // exemption applies in AppendStartEntrances.
            if (Configuration.GetLayoutDataProvider().IsBorderedNetworkEdge(Context.CurrentEdge))
            {
                return 0;
            }
            double min, max;
            // A vertical interval spans Y values, so it is compared with the source's vertical
            // extent; a horizontal interval is compared with the X extent.
            if (interval.Vertical)
            {
                min = sourceRect.Y + minimumNodeCornerDistance;
                max = sourceRect.Y + sourceRect.Height - minimumNodeCornerDistance;
            }
            else
            {
                min = sourceRect.X + minimumNodeCornerDistance;
                max = sourceRect.X + sourceRect.Width - minimumNodeCornerDistance;
            }
            // The 1e-06 slack keeps an interval that ends exactly on an allowed limit from being
            // charged. Example: source Y 0, height 100, distance 10 allow 10..90, so the interval
            // 5..50 costs because 5 < 10.
            if (interval.Minimum + 1e-06 < min || interval.Maximum - 1e-06 > max)
            {
                return nodeCornerDistanceCost;
            }
            return 0;
        }

        /// <summary>
        /// Gives the search extra start entrances that avoid the corner cost. For each source cell
        /// and each neighbor outside the source, the shared border is clipped to the source's
        /// corner-free range. Because each new entrance has the source cell's entrance as
        /// PreviousEntrance, CalculateStartEntranceCost will evaluate it.
        /// </summary>
        protected internal override void AppendStartEntrances(IList<CellEntrance> list)
        {
            if (!considerSourceCorners)
            {
                return;
            }
            PathSearchContext pathSearchContext = Context;
            if (Configuration.GetLayoutDataProvider().IsBorderedNetworkEdge(pathSearchContext.CurrentEdge))
            {
                return;
            }
            RectD source = pathSearchContext.CurrentRequest.Source.Bounds;
            for (int num = 0, count = pathSearchContext.SourceCellCount(); num < count; ++num)
            {
                PartitionCell sourceCell = pathSearchContext.GetSourceCell(num);
                // This entrance for the source cell is the common predecessor of every neighbor
                // entrance built in this iteration.
                CellEntrance entrance = new CellEntrance(sourceCell);
                foreach (PartitionCell neighbor in this.Configuration.Partition.GetNeighbors(sourceCell))
                {
                    if (!pathSearchContext.IsSourceCell(neighbor)) {
                        OrthogonalInterval interval = PathSearchEngine.GetCommonBorder(sourceCell, neighbor);
                        if (interval.Vertical) {
                            // Example: source Y 0, height 100, distance 10, and shared border
                            // 50..120 give the clipped interval 50..90.
                            if (source.Height > 2 * minimumNodeCornerDistance) {
                                double min = System.Math.Max(interval.Minimum, source.Y + minimumNodeCornerDistance);
                                double max = System.Math.Min(interval.Maximum, source.Y + source.Height - minimumNodeCornerDistance);
                                // The strict comparison drops empty or single-point intervals, so
                                // a neighbor bordering only the corner zone gets no entrance.
                                if (min < max) {
                                    OrthogonalInterval iv = new OrthogonalInterval(min, max, interval.Location, true);
                                    Direction direction = PathSearchEngine.GetEnterDirection(entrance, neighbor);
                                    CellEntrance nextEntrance = new CellEntrance(neighbor);
                                    nextEntrance.PreviousEntrance = entrance;
                                    nextEntrance.EnterInterval = iv;
                                    nextEntrance.EnterDirection = direction;
                                    list.Add(nextEntrance);
                                }
                            }
                        } else {
                            if (source.Width > 2 * minimumNodeCornerDistance) {
                                double min = System.Math.Max(interval.Minimum, source.X + minimumNodeCornerDistance);
                                double max = System.Math.Min(interval.Maximum, source.X + source.Width - minimumNodeCornerDistance);
                                if (min < max) {
                                    OrthogonalInterval iv = new OrthogonalInterval(min, max, interval.Location, false);
                                    Direction direction = PathSearchEngine.GetEnterDirection(entrance, neighbor);
                                    CellEntrance nextEntrance = new CellEntrance(neighbor);
                                    nextEntrance.PreviousEntrance = entrance;
                                    nextEntrance.EnterInterval = iv;
                                    nextEntrance.EnterDirection = direction;
                                    list.Add(nextEntrance);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a step from a cell outside the target bounds into a cell inside them is passed to
        /// the base implementation. For any other step, and when the target check is off, the cost
        /// arrays are left untouched.
        /// </summary>
        internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell exitCell, OrthogonalInterval[] enterIntervals,
                    EdgeCellInfo[] edgeCellInfos, double[] enterAndExitCosts, double[] obstacleCosts)
        {
            if (considerTargetCorners)
            {
                PartitionCell cell = entrance.Cell;
                if (!IsCellInside(targetBounds.Value, cell) && IsCellInside(targetBounds.Value, exitCell))
                {
                    base.CalculateAllCosts(entrance, exitCell, enterIntervals, edgeCellInfos, enterAndExitCosts, obstacleCosts);
                }
            }
        }

        /// <summary>
        /// Returns the corner cost when the entered interval reaches past the target's corner-free
        /// range on its axis. Any fixed port candidate match for this step waives the cost.
        /// </summary>
        protected override double CalculateCosts(CellEntrance entrance, PartitionCell exitCell,
                                                 OrthogonalInterval enterInterval, EdgeCellInfo edgeCellInfo,
                                                 double totalCosts)
        {
            int num = 0;
            EdgePortCandidateAssignment layoutDescriptor = Context.CurrentRequest.GetPortCandidateInfo();
            bool flag = false;
            // The loop stops at the first fixed match found among the candidates matched for this
            // cell, exit cell and interval.
            foreach (PortCandidateMatcher.CandidateMatch obj in layoutDescriptor.SelectMatches(entrance.Cell, exitCell, enterInterval, false))
            {
                if (obj.IsFixed())
                {
                    flag = true;
                    break;
                }
            }
            double min;
            double max;
            if (enterInterval.Vertical)
            {
                min = targetMinY;
                max = targetMaxY;
            }
            else
            {
                min = targetMinX;
                max = targetMaxX;
            }
            if (!flag && (enterInterval.Minimum + 1e-06 < min || enterInterval.Maximum - 1e-06 > max))
            {
                // Because num is an int, the cost is truncated here. For example, a cost of 2.7
                // yields 2.
                num = (int)(num + nodeCornerDistanceCost);
            }
            return num;
        }

        /// <summary>
        /// Adds to intervals the part of enterInterval that lies inside the target's corner-free
        /// range on its axis, but only for a step from outside the target into it. The max and min
        /// names are swapped: max holds the lower bound. Example: target Y 0..100, distance 10, and
        /// vertical enterInterval 0..50 add 10..50.
        /// </summary>
        public void VNiA(CellEntrance entrance, PartitionCell exitCell, OrthogonalInterval enterInterval,
                      IList<OrthogonalInterval> intervals, PathSearchContext pathSearchContext)
        {
            if (minimumNodeCornerDistance <= 0)
            {
                return;
            }
            bool vertical = enterInterval.Vertical;
            RectD targetCenterCellRect = targetBounds.Value;
            if ((vertical ? targetCenterCellRect.Height : targetCenterCellRect.Width) > 2 * minimumNodeCornerDistance &&
                !IsCellInside(targetCenterCellRect, entrance.Cell) && IsCellInside(targetCenterCellRect, exitCell))
            {
                double max = System.Math.Max(enterInterval.Minimum, vertical ? targetMinY : targetMinX);
                double min = System.Math.Min(enterInterval.Maximum, vertical ? targetMaxY : targetMaxX);
                if (max < min)
                {
                    OrthogonalInterval orthogonalInterval = new OrthogonalInterval(max, min, enterInterval.Location, vertical);
                    intervals.Add(orthogonalInterval);
                }
            }
        }

        /// <summary>
        /// With the 1e-06 slack, a cell whose edge lies exactly on the rectangle border still
        /// counts as inside.
        /// </summary>
        private static bool IsCellInside(RectD rect, PartitionCell cell)
        {
            return rect.X - 1e-06 < cell.MinX && rect.Y - 1e-06 < cell.MinY && cell.MaxX < rect.X + rect.Width + 1e-06 &&
                   cell.MaxY < rect.Y + rect.Height + 1e-06;
        }
    }
}

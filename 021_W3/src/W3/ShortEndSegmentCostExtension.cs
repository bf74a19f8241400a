/*
 * Penalizes routes whose first segment leaves the source, or whose last segment reaches the
 * target, in less than a minimum length plus the node margin on that side. For each path request
 * with a first segment length or source margin set, it grows the original source bounds into
 * horizontal and vertical ranges and the box they span. CalculateAllCosts decides once per step
 * whether the first segment test applies. CalculateCosts charges fixSegmentCost for a first
 * segment violation, and again for a short last segment in a target cell. The class also registers
 * as an entrance listener per edge, marking entrances restricted in MNiE, and as an interval
 * provider per request, adding split intervals in VNiA.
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
    /// A <see cref="zaldaNia.Layout.Router.PathSearchExtension"/> that adds a cost for first and last segments that are too small.
    /// </summary>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouterCosts.MinimumFirstLastSegmentLengthCost"/>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor.MinimumFirstSegmentLength"/>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor.MinimumLastSegmentLength"/>
    internal sealed class ShortEndSegmentCostExtension : PathSearchExtension, CWS4, xWSC {
        /// <summary>
        /// Source bounds grown by minFirstSegmentLength and the source margins; set only for an
        /// original source and reset to null in CleanUp.
        /// </summary>
        private RectD? sourceSegmentBoundaries;
        /// <summary>
        /// Horizontal range of the grown source box. Example: source x 100 and width 40, with
        /// minFirstSegmentLength 10 and margins of 5 on the left and right, give 85 to 155.
        /// </summary>
        private zaldaNia.Layout.Router.Interval horizontalFirstLastSegmentInterval;
        private zaldaNia.Layout.Router.Interval verticalFirstLastSegmentInterval;
        /// <summary>
        /// Penalty added for each violated end; both ends can add it to the same interval.
        /// </summary>
        private double fixSegmentCost;
        private double minFirstSegmentLength;
        private double minLastSegmentLength;
        private bool hasMinFirstLastSegmentLengthCost;
        /// <summary>
        /// Recomputed in each CalculateAllCosts call and read by CalculateCosts during that same
        /// call.
        /// </summary>
        private bool checkFirstSegmentLength;
        /// <summary>
        /// Margins of the original endpoints; InsetsD.Empty for endpoints that are not original, so
        /// those add nothing.
        /// </summary>
        private InsetsD? sourceNodeInsets;
        private InsetsD? targetNodeInsets;

        protected internal override void CleanUp() {
            base.CleanUp();
            sourceSegmentBoundaries = default(RectD?);
            horizontalFirstLastSegmentInterval = null;
            verticalFirstLastSegmentInterval = null;

            sourceNodeInsets = default(InsetsD?);
            targetNodeInsets = default(InsetsD?);
        }

        protected internal override void InitializeCurrentEdge() {
            base.InitializeCurrentEdge();
            // Registered per edge so MNiE can mark entrances restricted; removed again in
            // CancelCurrentEdge or FinalizeCurrentEdge.
            Context.GetPathSearch().AddEntranceListener(this);
        }

        protected internal override void InitializeCurrentPathRequest()
        {
            base.InitializeCurrentPathRequest();            
            LayoutGraph graph = this.Configuration.Graph;
            PathSearchRequest request = this.Context.CurrentRequest;
            sourceNodeInsets = request.IsSourceOriginal() ? NodeMarginSupport.GetMargins(graph, (Node) request.Source.Data) : InsetsD.Empty;
            targetNodeInsets = request.IsTargetOriginal() ? NodeMarginSupport.GetMargins(graph, (Node) request.Target.Data) : InsetsD.Empty;
            EdgeRouterEdgeDescriptor descriptor = Context.CurrentEdgeDescriptor;
            fixSegmentCost = descriptor.EdgeRouterCosts.MinimumFirstLastSegmentLengthCost;
            minFirstSegmentLength = descriptor.MinimumFirstSegmentLength;
            minLastSegmentLength = descriptor.MinimumLastSegmentLength;
            // The feature needs a positive cost and at least one nonzero minimum length or margin
            // at either end.
            hasMinFirstLastSegmentLengthCost = fixSegmentCost > 0 && (minLastSegmentLength > 0 || minFirstSegmentLength > 0 || !InsetsD.Empty.Equals(sourceNodeInsets) || !InsetsD.Empty.Equals(targetNodeInsets));
            // Everything below prepares the first segment test, which applies only to an original
            // source.
            if (!hasMinFirstLastSegmentLengthCost || !Context.CurrentRequest.IsSourceOriginal()) {
                return;
            }

            if (minFirstSegmentLength > 0 || !InsetsD.Empty.Equals(sourceNodeInsets))
            {
                RectD sourceBounds = Context.CurrentRequest.Source.Bounds;
                this.horizontalFirstLastSegmentInterval = new zaldaNia.Layout.Router.Interval(sourceBounds.X - minFirstSegmentLength - sourceNodeInsets.Value.Left, sourceBounds.X + sourceBounds.Width + minFirstSegmentLength + sourceNodeInsets.Value.Right);
                verticalFirstLastSegmentInterval = new zaldaNia.Layout.Router.Interval(sourceBounds.Y - minFirstSegmentLength - sourceNodeInsets.Value.Top, sourceBounds.Y + sourceBounds.Height + minFirstSegmentLength + sourceNodeInsets.Value.Bottom);
                sourceSegmentBoundaries = new RectD(horizontalFirstLastSegmentInterval.Minimum, verticalFirstLastSegmentInterval.Minimum, horizontalFirstLastSegmentInterval.Size, verticalFirstLastSegmentInterval.Size);    
            }
            // Registration here pairs with removal under the same condition in
            // CancelCurrentPathRequest and FinalizePath.
            Context.GetPathSearch().AddIntervalProvider(this);
        }

        protected internal override void CancelCurrentPathRequest()
        {
            base.CancelCurrentPathRequest();
            if (hasMinFirstLastSegmentLengthCost && Context.CurrentRequest.IsSourceOriginal()) {
                Context.GetPathSearch().RemoveIntervalProvider(this);
            }
        }

        protected internal override void CancelCurrentEdge() {
            base.CancelCurrentEdge();
            Context.GetPathSearch().RemoveEntranceListener(this);
        }

        protected internal override void FinalizePath(PathSearchResult result) {
            base.FinalizePath(result);
            if (hasMinFirstLastSegmentLengthCost && Context.CurrentRequest.IsSourceOriginal()) {
                Context.GetPathSearch().RemoveIntervalProvider(this);
            }
        }

        protected internal override void FinalizeCurrentEdge() {
            base.FinalizeCurrentEdge();
            Context.GetPathSearch().RemoveEntranceListener(this);
        }

        internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] crossingIntervals, EdgeCellInfo[] crossCellInfos, double[] costs, double[] auxiliaryCosts) {
            if (!hasMinFirstLastSegmentLengthCost) {
                return;
            }
            // The first-segment check applies only while the entrance interval reaches into the
            // source box and no side exclusion or uWYB flag applies; sourceSegmentBoundaries is
            // set whenever this condition can hold.
            checkFirstSegmentLength = Context.CurrentRequest.IsSourceOriginal() && (minFirstSegmentLength > 0 || !InsetsD.Empty.Equals(sourceNodeInsets)) && entrance.EnterInterval != null && !this.IsSideExcluded(true) && !entrance.IsRestricted() && OrthogonalInterval.ContainsAnyEndPoint(sourceSegmentBoundaries.Value, entrance.EnterInterval);
            base.CalculateAllCosts(entrance, nextCell, crossingIntervals, crossCellInfos, costs, auxiliaryCosts);
        }

        protected override double CalculateCosts(CellEntrance entrance, PartitionCell cell, OrthogonalInterval interval, EdgeCellInfo info, double maxCosts) {
            double penalty = 0;

            // Each routing type has its own first segment test against the grown box.
            // StraightBending checks the interval's location against the range of the other axis:
            // with a horizontal range of 85 to 155, a vertical interval at 120 is charged and one
            // at 160 is not. Bending checks whether the interval's span overlaps the grown range
            // of its own axis. UTurn checks whether the whole current cell lies within the grown
            // range across the enter interval.
            if (this.checkFirstSegmentLength) {
                if (info.Type == RoutingType.StraightBending) {
                    if ((interval.Vertical ? horizontalFirstLastSegmentInterval : verticalFirstLastSegmentInterval).Contains(interval.Location)) {
                        penalty = this.fixSegmentCost;
                    }
                } else if (info.Type == RoutingType.Bending) {
                    if (interval.Range.Intersects(interval.Vertical ? verticalFirstLastSegmentInterval : horizontalFirstLastSegmentInterval, 1e-6)) {
                        penalty = this.fixSegmentCost;
                    }
                } else if (info.Type == RoutingType.UTurn && entrance.EnterInterval != null) {
                    bool isUTurnConsumed = false;
                    PartitionCell sourceCell = entrance.Cell;
                    if (entrance.EnterInterval.Vertical) {
                        isUTurnConsumed = horizontalFirstLastSegmentInterval.Contains(sourceCell.MinX) && horizontalFirstLastSegmentInterval.Contains(sourceCell.MaxX);
                    } else {
                        isUTurnConsumed = verticalFirstLastSegmentInterval.Contains(sourceCell.MinY) && verticalFirstLastSegmentInterval.Contains(sourceCell.MaxY);
                    }
                    if (isUTurnConsumed) {
                        penalty = this.fixSegmentCost;
                    }
                }
            }
            // The last segment penalty is added with +=, so a step that breaks both ends costs
            // twice fixSegmentCost.
            if (Context.CurrentRequest.IsTargetOriginal()) {
                if (minLastSegmentLength > 0 || !InsetsD.Empty.Equals(targetNodeInsets)) {
                    if (Context.IsTargetCell(cell) && !this.IsSideExcluded(false) && IsLastSegmentTooShort(entrance, info, interval)) {
                        // the target is to close to the last bend.                        
                        penalty += this.fixSegmentCost;
                    }
                }
            }
            return penalty;
        }

        /// <summary>
        /// The required length is minLastSegmentLength plus the target margin on the side that the
        /// exit direction runs into: Up uses the bottom margin, Left the right, Down the top, and
        /// any other value the left. Example: a length of 10 with a bottom margin of 4 and exit Up
        /// gives 14. The method then walks back over straight steps to the latest bend and measures
        /// from it to this interval's location.
        /// </summary>
        private bool IsLastSegmentTooShort(CellEntrance entrance, EdgeCellInfo info, OrthogonalInterval interval) {
            Direction? lastSegmentRelevantSide = info.ExitDirection;
            double minLastSegment = minLastSegmentLength;
            if (Direction.Up.Equals(lastSegmentRelevantSide)) {
                minLastSegment += targetNodeInsets.Value.Bottom;
            }else if (Direction.Left.Equals(lastSegmentRelevantSide)) {
                minLastSegment += targetNodeInsets.Value.Right;
            } else if (Direction.Down.Equals(lastSegmentRelevantSide)) {
                minLastSegment += targetNodeInsets.Value.Top;
            } else {
                minLastSegment += targetNodeInsets.Value.Left;
            }
            
            EdgeCellInfo bendEdgeCellInfo = info;
            CellEntrance bendEntrance = entrance;
            // get the first entrance with a bend
            while (bendEntrance != null && bendEdgeCellInfo != null && bendEdgeCellInfo.Type == RoutingType.Straight) {
                bendEdgeCellInfo = bendEntrance.PreviousEdgeCellInfo;
                bendEntrance = bendEntrance.PreviousEntrance;
            }
            PartitionCell bendCell;
            if (bendEntrance != null && bendEdgeCellInfo != null) {
                RoutingType type = bendEdgeCellInfo.Type;
                switch (type) {
                    case RoutingType.Bending:
                        OrthogonalInterval bendEnterInterval = bendEntrance.EnterInterval;
                        // Example: a distance of 4 plus an enter interval size of 6 gives 10,
                        // which is below 14, so the segment counts as too short.
                        return bendEnterInterval.Range.DistanceTo(interval.Location) + bendEnterInterval.Size < minLastSegment;
                    case RoutingType.StraightBending:
                    case RoutingType.UTurn:
                        PartitionCell bendExitCell = bendEntrance.Cell;
                        zaldaNia.Layout.Router.Interval spanningInterval = interval.Vertical ? new zaldaNia.Layout.Router.Interval(bendExitCell.MinX, bendExitCell.MaxX) : new zaldaNia.Layout.Router.Interval(bendExitCell.MinY, bendExitCell.MaxY);
                        return spanningInterval.DistanceTo(interval.Location) + spanningInterval.Size < minLastSegment;
                            
                    // Any other routing type counts as too short.
                    default:
                        return true;
                }
            }
            // When no bend was found, the span of the cell where the walk stopped is measured, or
            // the combined source cell when the walk ran off the chain, and its size is not added.
            if (bendEntrance != null) {
                bendCell = bendEntrance.Cell;
            } else {
                bendCell = Context.CombinedSourceCell;
            }
            zaldaNia.Layout.Router.Interval spanningIntervalAlt = interval.Vertical ? new zaldaNia.Layout.Router.Interval(bendCell.MinX, bendCell.MaxX) : new zaldaNia.Layout.Router.Interval(bendCell.MinY, bendCell.MaxY);
            return spanningIntervalAlt.DistanceTo(interval.Location) < minLastSegment;
        }

        /// <summary>
        /// A request merged at the given end skips the length check at that end.
        /// </summary>
        private bool IsSideExcluded(bool source) {
            PathSearchRequest request = Context.CurrentRequest;
            if ((source && request.IsMergedAtSource()) || (!source && request.IsMergedAtTarget())) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works only for unrestricted entrances, and only when the first segment has a minimum
        /// length or the source has margins; isVertical is the opposite of the interval's
        /// orientation. If the step keeps the entrance's direction, the interval's location lies in
        /// the grown range, and the enter interval does not cover it, the overlap with the enter
        /// interval is added. Without an overlap the method returns before the second check. If the
        /// enter interval's orientation matches isVertical, the part of the interval's span outside
        /// the grown range is added.
        /// </summary>
        public void VNiA(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval interval, IList<OrthogonalInterval> result, PathSearchContext context) {
            if (!hasMinFirstLastSegmentLengthCost) {
                return;
            }
            bool isVertical = !interval.Vertical;
            OrthogonalInterval enterInterval = entrance.EnterInterval;
            OrthogonalInterval segmentInterval = interval;
            if (!entrance.IsRestricted() && enterInterval != null) {
                if (minFirstSegmentLength > 0 || !InsetsD.Empty.Equals(sourceNodeInsets)) {
                    if (PathSearchEngine.GetEnterDirection(entrance, nextCell) == entrance.EnterDirection) {
                        if ((isVertical ? verticalFirstLastSegmentInterval : horizontalFirstLastSegmentInterval).Contains(interval.Location)) {
                            if (!interval.Range.CoveredBy(enterInterval.Range, 1e-6)) {
                                segmentInterval = OrthogonalInterval.CalculateIntersection(enterInterval, interval);
                                if (segmentInterval == null) {
                                    return;
                                }
                                result.Add(segmentInterval);
                            }
                        }
                    }
                    if (enterInterval.Vertical == isVertical) {
                        zaldaNia.Layout.Router.Interval enterIntersection = this.FindIntersectingInterval(interval.Range, isVertical ? horizontalFirstLastSegmentInterval : verticalFirstLastSegmentInterval);
                        if (enterIntersection != null) {
                            segmentInterval = new OrthogonalInterval(enterIntersection.Minimum, enterIntersection.Maximum, interval.Location, interval.Vertical);
                            result.Add(segmentInterval);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the part of range outside boundary, on the lower side if range starts below
        /// boundary and otherwise on the upper side. Returns null when they do not intersect or
        /// range lies within boundary. With boundary 20 to 80: range 0 to 50 gives 0 to 20, range
        /// 30 to 100 gives 80 to 100, and range 0 to 100 gives only 0 to 20.
        /// </summary>
        private zaldaNia.Layout.Router.Interval FindIntersectingInterval(zaldaNia.Layout.Router.Interval range, zaldaNia.Layout.Router.Interval boundary) {
            zaldaNia.Layout.Router.Interval bend = null;
            if (range.Intersects(boundary, 1e-6)) {
                if (!range.CoveredBy(boundary, 1e-6)) {
                    if (range.Minimum < boundary.Minimum) {
                        bend = new zaldaNia.Layout.Router.Interval(range.Minimum, boundary.Minimum);
                    } else {
                        bend = new zaldaNia.Layout.Router.Interval(boundary.Maximum, range.Maximum);
                    }
                }
            }
            return bend;
        }

        /// <summary>
        /// For any mode other than the default, decides whether the entrance is restricted. A first
        /// step, or one whose predecessor has no enter interval, is free, and restriction carries
        /// over from the predecessor. A change of direction, enter intervals that do not intersect,
        /// or bends on the predecessor's previous step also restrict it. Restricted entrances skip
        /// the first segment checks in CalculateAllCosts and VNiA.
        /// </summary>
        public void MNiE(CellEntrance cellEntrance, PathSearchContext pathSearchContext, SemaphoreStatus mode) {
            if (mode != default(SemaphoreStatus)) {
                CellEntrance bendEntrance = cellEntrance.PreviousEntrance;
                if (bendEntrance == null || bendEntrance.EnterInterval == null) {
                    cellEntrance.SetRestricted(false);
                    return;
                }
                if (bendEntrance.IsRestricted()) {
                    cellEntrance.SetRestricted(true);
                    return;
                }
                if (cellEntrance.EnterDirection != bendEntrance.EnterDirection ||
                    !bendEntrance.EnterInterval.Intersects(cellEntrance.EnterInterval, 0) ||
                     bendEntrance.PreviousEdgeCellInfo != null &&
                     bendEntrance.PreviousEdgeCellInfo.BendCount > 0) {
                    cellEntrance.SetRestricted(true);
                    return;
                }
                cellEntrance.SetRestricted(false);
            }
        }
    }
}

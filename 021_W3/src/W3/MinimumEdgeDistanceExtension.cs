/*
 * Charges MinimumEdgeDistanceCost for each crossing interval that a cell's occupancy data reports
 * as not passable, taking into account the intervals this path already holds.
 * CalculateHeuristicCosts always returns 0. For each new entrance it records the path's own
 * intervals in Intervals, and at each bend it starts a per-cell map in Data, which later straight
 * entrances reach through Source. CalculateAllCosts reads that map to fill per-interval buffers
 * for the current cell, the next cell, the exit side and the preceding straight run. It then
 * resets a counter so that CalculateCosts can pick each interval's buffered value in array order.
 * FinalizeEdges clears the recorded data.
 */
using System;
using System.Collections.Generic;
using Action=System.Action;
using System.Runtime.CompilerServices;
using System.Linq;
using zaldaNia.Layout.Router;

namespace W3 {
    using zaldaNia.Layout;
    using zaldaNia.Layout.Router;

    /// <summary>
    /// A <see cref="zaldaNia.Layout.Router.PathSearchExtension"/> that adds a cost for cell entrances that do not provide enough free space
    /// for the crossing edge to pass through.
    /// </summary>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouterCosts.MinimumEdgeDistanceCost"/>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor.MinimumEdgeDistance"/>
    /// <seealso cref="zaldaNia.Layout.Router.EdgeRouter.GridSpacing"/>
    internal sealed class MinimumEdgeDistanceExtension : PathSearchExtension {

        /// <summary>
        /// Penalty per blocked interval, copied from the edge descriptor for each path request.
        /// </summary>
        private double minDistanceCost;
        /// <summary>
        /// One flag per crossing interval, set by IdentifyEdgeCellExceptions and passed as
        /// gridExceptions to the passability checks.
        /// </summary>
        private bool[] spaceConflict;
        /// <summary>
        /// Costs of the crossing intervals tested in the current cell, indexed like
        /// crossingIntervals.
        /// </summary>
        private double[] bendStraightDistanceCosts;
        /// <summary>
        /// Costs gathered along the preceding straight run by CalculateStraightSpaceIntervals; zero
        /// for intervals it did not select.
        /// </summary>
        private double[] straightDistanceCosts;
        /// <summary>
        /// Costs of the crossing intervals tested in the next cell; CalculateCosts starts from this
        /// value.
        /// </summary>
        private double[] targetCellCosts;
        /// <summary>
        /// Single slot for the cost of the current cell's exit side interval, shared by all
        /// intervals of one step.
        /// </summary>
        private double[] exitBufferCosts;
        private OrthogonalInterval[] bufferIntervalBuffer;
        private ArrayList<OrthogonalInterval> uTurnIntervals;
        /// <summary>
        /// Master switch for every hook, decided in InitializeCurrentPathRequest.
        /// </summary>
        private bool calculateBendStraightDistance;

        /// <summary>
        /// When false, no intervals are recorded on entrances, and passability checks ignore the
        /// path's own intervals.
        /// </summary>
        private bool update = true;

        /// <summary>
        /// Gets whether this path search extension should update the edge cell infos.
        /// </summary>
        /// <value>
        /// The default value is <code>true</code> if the path search extension should update the edge cell infos; <code>false</code> otherwise.
        /// </value>
        public bool dWJD() {
            return update;
        }

        /// <summary>
        /// Sets whether this path search extension should update the edge cell infos.
        /// </summary>
        public void rWJj(bool value) {
            update = value;
        }

        protected internal override void Initialize(PathSearchConfiguration configuration)
        {
            base.Initialize(configuration);
            // Fifteen is only a starting size; CalculateAllCosts replaces these arrays when a step
            // has more crossing intervals. The two buffers with an extra slot hold the entrance's
            // enter interval after the selected intervals.
            straightDistanceCosts = new double[15];
            exitBufferCosts = new double[1];
            bendStraightDistanceCosts = new double[15];
            targetCellCosts = new double[15];
            spaceConflict = new bool[15];
            bufferIntervalBuffer = new OrthogonalInterval[1];
            uTurnIntervals = new ArrayList<OrthogonalInterval>(15);
            calculatableSpaceIntervals = new List<OrthogonalInterval>(15);
            calculatableSpaceIntervalIndices = new int[15];
            subIntervalInfoBuffer = new double[15 + 1];
            sourceBorderIntervalCosts = new double[15 + 1];
            bufferIntervalBuffers = new ArrayList<OrthogonalInterval[]>(15);
        }

        protected internal override void InitializeCurrentPathRequest()
        {
            base.InitializeCurrentPathRequest();
            EdgeRouterEdgeDescriptor d = this.Context.CurrentEdgeDescriptor;
            minDistanceCost = d.EdgeRouterCosts.MinimumEdgeDistanceCost;
            bool gridSpacingConstraint = this.Configuration.EdgeRouter.GridSpacing > 0;
            // Example: a cost of 1 with MinimumEdgeDistance 0 and GridSpacing 0 turns the
            // extension off, so every hook returns early or yields 0.
            calculateBendStraightDistance = minDistanceCost > 0 && (d.MinimumEdgeDistance > 0 || gridSpacingConstraint);
        }
        
        protected internal override void CleanUp()
        {
            base.CleanUp();
            straightDistanceCosts = null;
            exitBufferCosts = null;
            bendStraightDistanceCosts = null;
            targetCellCosts = null;
            spaceConflict = null;
            bufferIntervalBuffer = null;
            uTurnIntervals = null;
            calculatableSpaceIntervals = null;
            calculatableSpaceIntervalIndices = null;
            subIntervalInfoBuffer = null;
            sourceBorderIntervalCosts = null;
            bufferIntervalBuffers = null;
        }

        internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] crossingIntervals, EdgeCellInfo[] crossCellInfos, double[] costs, double[] auxiliaryCosts)
        {
            // Entrances without an enter direction get no cost from this extension.
            if (!calculateBendStraightDistance || !entrance.EnterDirection.HasValue) {
                return;
            }
            if (bendStraightDistanceCosts.Length < crossingIntervals.Length) {
                // The new length is at least ten more than the old one: with length 15, 18
                // intervals give 25 and 40 intervals give 40. New arrays start false, so only a
                // reused spaceConflict needs clearing. exitBufferCosts and bufferIntervalBuffer
                // keep their single slot.
                int newSize = Math.Max(bendStraightDistanceCosts.Length + 10, crossingIntervals.Length);
                bendStraightDistanceCosts = new double[newSize];
                targetCellCosts = new double[newSize];
                spaceConflict = new bool[newSize];
                straightDistanceCosts = new double[newSize];
                calculatableSpaceIntervals = new List<OrthogonalInterval>(newSize);
                calculatableSpaceIntervalIndices = new int[newSize];
                subIntervalInfoBuffer = new double[newSize + 1];
                sourceBorderIntervalCosts = new double[newSize + 1];
            } else {
                ArrayOps.Fill(spaceConflict, false);
            }

            ArrayList<OrthogonalInterval> additionalSourceIntervals = null;
            ArrayList<OrthogonalInterval> additionalTargetIntervals = null;        

            // The map on the entrance's Source holds, per cell, the intervals this path already
            // uses there. When dWJD is false or Source is null, both lists stay null and the
            // path's own earlier segments are ignored.
            if (dWJD() && entrance.Source != null) {
                additionalSourceIntervals = (ArrayList<OrthogonalInterval>) entrance.Source.Data[entrance.Cell];
                additionalTargetIntervals = (ArrayList<OrthogonalInterval>) entrance.Source.Data[nextCell];
            }
            PartitionCell sourceCell = entrance.Cell;            
            // The first info's type decides which buffers are computed for this step.
            RoutingType type = crossCellInfos[0].Type;
            IdentifyEdgeCellExceptions(entrance, nextCell, crossingIntervals, crossCellInfos, spaceConflict);
            if (type == RoutingType.Straight || type == RoutingType.StraightBending) {
              CalculateStraightSpaceIntervals(entrance, crossingIntervals, crossCellInfos, spaceConflict, straightDistanceCosts);
            }
            if (type != RoutingType.Bending) {
                // The exit side is the bottom side for vertical crossing intervals and the right
                // side otherwise. It is tested for every type except Bending and added in
                // CalculateCosts for StraightBending and UTurn.
                bufferIntervalBuffer[0] = GetExitBufferInterval(sourceCell, crossingIntervals[0].Vertical);
                CalculateCellIntervalCosts(sourceCell, bufferIntervalBuffer, additionalSourceIntervals, null, exitBufferCosts);
            }
            if (type == RoutingType.UTurn) {
                // For a U-turn, the entrance's enter interval is added so the returning segment is
                // tested against the entering one. A reused list receives a copy of the recorded
                // intervals, leaving the stored list unchanged.
                uTurnIntervals.ClearAll();
                if (additionalSourceIntervals != null) {
                    for (int i = 0; i < additionalSourceIntervals.Size(); i++) {
                        uTurnIntervals.Append(additionalSourceIntervals.Get(i));
                    }
                }
                uTurnIntervals.Append(entrance.EnterInterval);
                additionalSourceIntervals = uTurnIntervals;
            }
            CalculateCellIntervalCosts(sourceCell, crossingIntervals, additionalSourceIntervals, spaceConflict, bendStraightDistanceCosts);
            CalculateCellIntervalCosts(nextCell, crossingIntervals, additionalTargetIntervals, spaceConflict, targetCellCosts);
            // CalculateCosts takes its buffer index from this counter, so it must be zero before
            // the base class starts asking for interval costs.
            currentCellCrossingIntervalIndex = 0;
            base.CalculateAllCosts(entrance, nextCell, crossingIntervals, crossCellInfos, costs, auxiliaryCosts);
        }

        /// <summary>
        /// Identifies the cell edge exceptions of the passed sequence of edges and cell crossing intervals.
        /// </summary>
        /// <param name="entrance">The current cell entrance.</param>
        /// <param name="nextCell">The next cell.</param>
        /// <param name="crossingIntervals">The crossing intervals.</param>
        /// <param name="crossCellInfos">The cross cell infos.</param>
        /// <param name="exceptions">The array to store calculated exceptions in.</param>
        private void IdentifyEdgeCellExceptions(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] crossingIntervals, EdgeCellInfo[] crossCellInfos, bool[] exceptions) {
            // Two passes over the crossing intervals, each only when exceptionData.JWqP returns
            // true for its flag. The first runs only for unrestricted entrances and sets flags
            // only for Straight intervals. The second covers all intervals and ORs its result in,
            // so an interval is flagged when either pass finds a candidate match.
            EdgePortCandidateAssignment exceptionData = this.Context.CurrentRequest.GetPortCandidateInfo();
            if (!entrance.IsRestricted() && exceptionData.JWqP(true)) {
                for (int i = 0; i < crossingIntervals.Length; i++) {
                    if (crossCellInfos[i].Type == RoutingType.Straight) {
                        IList<PortCandidateMatcher.CandidateMatch> exceptionList = exceptionData.bWq3(exceptionData.SelectMatches(entrance.Cell, nextCell, crossingIntervals[i], true));
                        exceptions[i] = exceptionList.Count > 0;
                    }
                }
            }
            if (exceptionData.JWqP(false)) {
                for (int i = 0; i < crossingIntervals.Length; i++) {
                    IList<PortCandidateMatcher.CandidateMatch> exceptionList = exceptionData.bWq3(exceptionData.SelectMatches(entrance.Cell, nextCell, crossingIntervals[i], false));
                    exceptions[i] |= exceptionList.Count > 0;
                }
            }
        }

        /// <summary>
        /// Chooses the Straight intervals that are narrower than the entrance's enter interval and
        /// not flagged, and leaves all costs at zero when none qualify. It then walks back through
        /// the cells of the straight run, testing the chosen intervals together with the enter
        /// interval against the intervals already recorded in each cell.
        /// </summary>
        private void CalculateStraightSpaceIntervals(CellEntrance firstEntrance, OrthogonalInterval[] crossingIntervals, EdgeCellInfo[] crossCellInfos, bool[] exceptions, double[] costs) {
            calculatableSpaceIntervals.Clear();

            ArrayOps.SetAll(costs, 0d);
            double edgeIntervalSize = firstEntrance.EnterInterval.Size;
            for (int i = 0; i < crossingIntervals.Length; i++) {
                if (crossCellInfos[i].Type == RoutingType.Straight && edgeIntervalSize > crossingIntervals[i].Size && !exceptions[i]) {
                    // Parallel index array that maps each compacted position back to its crossing
                    // interval.
                    calculatableSpaceIntervalIndices[calculatableSpaceIntervals.Count] = i;
                    calculatableSpaceIntervals.Add(crossingIntervals[i]);
                }
            }

            if (CollectionOps.IsNullOrEmpty<OrthogonalInterval>(calculatableSpaceIntervals)) {
                return;
            }
            int n = calculatableSpaceIntervals.Count;
            int m = n + 1;
            ArrayOps.SetAll(subIntervalInfoBuffer, 0d);
            OrthogonalInterval[] additionalSpaceIntervals = GetBufferIntervalBuffer(m);
            for (int j = 0; j < n; j++) {
                additionalSpaceIntervals[j] = calculatableSpaceIntervals[j];
            }
            // The last slot holds the enter interval, which serves as the reference value for
            // every chosen interval.
            additionalSpaceIntervals[n] = firstEntrance.EnterInterval;

            CellEntrance entrance = firstEntrance;
            
            EdgeCellInfo subCellInfo = entrance.PreviousEdgeCellInfo;
            while (subCellInfo != null) {
                ArrayOps.SetAll(sourceBorderIntervalCosts, 0d);
                this.CalculateCellIntervalCosts(subCellInfo.Cell, additionalSpaceIntervals, entrance.Intervals, null, sourceBorderIntervalCosts);
                double minDistance = sourceBorderIntervalCosts[n];
                for (int i = 0; i < m; i++) {
                    // Each cell adds the difference between an interval's cost and the enter
                    // interval's cost. With a cost of 3: a blocked chosen interval with a free
                    // enter interval adds 3, both blocked adds 0, and a free chosen interval with
                    // a blocked enter interval adds −3.
                    subIntervalInfoBuffer[i] = subIntervalInfoBuffer[i] - minDistance + sourceBorderIntervalCosts[i];
                }
                // The cell in which the run began with a bend is still counted before the loop
                // stops.
                if (subCellInfo.Type != RoutingType.Straight) {
                    break;
                }
                entrance = entrance.PreviousEntrance;                
                subCellInfo = entrance.PreviousEdgeCellInfo;
            }
            for (int i = 0; i < n; i++) {
                costs[this.calculatableSpaceIntervalIndices[i]] = subIntervalInfoBuffer[i];
            }
        }
        
        protected override double CalculateCosts(CellEntrance entrance, PartitionCell cell, OrthogonalInterval interval, EdgeCellInfo info, double maxCosts) {
            // Relies on being called once per crossing interval in array order after
            // CalculateAllCosts reset the counter. A next-cell cost above maxCosts is returned at
            // once. Example: with a next-cell cost of 0, a current-cell cost of 2 and an exit cost
            // of 2, StraightBending gives 4 and Bending gives 2.
            int crossingIntervalIndex = currentCellCrossingIntervalIndex++;
            double costs = targetCellCosts[crossingIntervalIndex];
            if (costs > maxCosts) {
                return costs;
            }
            switch (info.Type) {
                case RoutingType.StraightBending:
                case RoutingType.UTurn:
                    costs += bendStraightDistanceCosts[crossingIntervalIndex];
                    costs += this.exitBufferCosts[0];
                    break;
                case RoutingType.Bending:
                    costs += this.bendStraightDistanceCosts[crossingIntervalIndex];
                    break;
                case RoutingType.Straight:
                    costs += this.straightDistanceCosts[crossingIntervalIndex];
                    break;
            }
            return costs;
        }

        /// <summary>
        /// The cost is binary: 0 for a passable interval, minDistanceCost otherwise. Recorded
        /// intervals are passed on only when there is at least one.
        /// </summary>
        private void CalculateCellIntervalCosts(PartitionCell cell, OrthogonalInterval[] possibleFreeIntervals, ArrayList<OrthogonalInterval> additionalIntervals, bool[] gridExceptions, double[] freeCosts)
        {
            CellOccupancy intervalData = cell.GetAttachedData();
            bool[] isFree = additionalIntervals == null || additionalIntervals.IsEmpty() ? intervalData.ArePassable(possibleFreeIntervals, gridExceptions) : intervalData.ArePassableWith(possibleFreeIntervals, gridExceptions, additionalIntervals);
            for (int i = 0; i < possibleFreeIntervals.Length; ++i) {
                freeCosts[i] = isFree[i] ? 0 : this.minDistanceCost;
            }
        }

        /// <summary>
        /// Bookkeeping only; the returned estimate is always 0. After a straight step, the entrance
        /// shares its predecessor's Source and extends the intervals recorded for the previous
        /// cell. After a bend or U-turn, it becomes its own Source with a new map built from the
        /// previous Source's map. It then fills in the intervals of every cell passed since that
        /// Source, and finally those of the cell just crossed.
        /// </summary>
        protected internal override double CalculateHeuristicCosts(CellEntrance entrance) {
            if (calculateBendStraightDistance && this.dWJD() && entrance.PreviousEdgeCellInfo != null) {
                RoutingType type = entrance.PreviousEdgeCellInfo.Type;
                if (type == RoutingType.Straight || type == RoutingType.StraightBending) {
                    entrance.Source = entrance.PreviousEntrance.Source;
                    entrance.Intervals = this.CalcAdditionalIntervals(entrance.PreviousEdgeCellInfo, entrance.Source);
                } else {
                    CellEntrance lastStraightRouteIncompatibleEntrance = entrance.PreviousEntrance.Source;
                    if (lastStraightRouteIncompatibleEntrance != null) {
                        entrance.Data = new Myk<object, object>((IDictionary<object, object>) lastStraightRouteIncompatibleEntrance.Data);
                    } else {
                        entrance.Data = new Myk<object, object>();
                    }
                    entrance.Source = entrance;
                    // Walks back until it reaches the previous Source or an entrance that has no
                    // previous cell info.
                    for (CellEntrance current = entrance.PreviousEntrance; current != lastStraightRouteIncompatibleEntrance && current.PreviousEdgeCellInfo != null; current = current.PreviousEntrance) {
                        entrance.Data[current.PreviousEdgeCellInfo.Cell] = current.Intervals;
                    }
                    entrance.Intervals = this.CalcAdditionalIntervals(entrance.PreviousEdgeCellInfo, lastStraightRouteIncompatibleEntrance);
                    entrance.Data[entrance.PreviousEdgeCellInfo.Cell] = entrance.Intervals;
                }                
            }
            return 0;
        }

        /// <summary>
        /// The result holds the intervals already recorded for this cell in the given entrance's
        /// map, then the enter interval. The exit interval follows for non-Straight steps, and the
        /// exit side interval for types other than Straight and Bending. The capacity is the
        /// recorded count plus 1 or 3.
        /// </summary>
        private ArrayList<OrthogonalInterval> CalcAdditionalIntervals(EdgeCellInfo edgeCellInfo, CellEntrance lastStraightRouteIncompatibleEntrance) {
            RoutingType type = edgeCellInfo.Type;
            ArrayList<OrthogonalInterval> additionalIntervals = null;
            if (lastStraightRouteIncompatibleEntrance != null) {
                additionalIntervals = (ArrayList<OrthogonalInterval>) lastStraightRouteIncompatibleEntrance.Data[edgeCellInfo.Cell];
            }
            ArrayList<OrthogonalInterval> intervals = new ArrayList<OrthogonalInterval>(((additionalIntervals != null ? additionalIntervals.Size() : 0) + (type == RoutingType.Straight ? 1 : 3)));
            if (additionalIntervals != null) {
                for (int i = 0; i < additionalIntervals.Size(); ++i) {
                    intervals.Append(additionalIntervals.Get(i));
                }
            }
            intervals.Append(edgeCellInfo.EnterInterval);

            if (type != RoutingType.Straight) {
                intervals.Append(edgeCellInfo.ExitInterval);
                if (type != RoutingType.Bending) {
                    intervals.Append(GetExitBufferInterval(edgeCellInfo.Cell, edgeCellInfo.EnterInterval.Vertical));
                }
            }
            return intervals;
        }

        /// <summary>
        /// Clears the maps and interval lists stored on the entrances of every edge that has a
        /// result.
        /// </summary>
        protected internal override void FinalizeEdges() {
            foreach (zaldaNia.Layout.Graph.Edge edge in Context.Edges) {
                PathSearchResult result = this.Context.GetPathSearch().GetResult(edge);
                if (result != null) {
                    ArrayList<CellEntrance> entrances = result.GetEntrances();
                    for (int i = 0; i < entrances.Size(); i++) {
                        CellEntrance cellEntrance = entrances.Get(i);
                        cellEntrance.Data = null;
                        cellEntrance.Intervals = null;
                        cellEntrance.Source = null;
                    }
                }
            }
        }

        private OrthogonalInterval GetExitBufferInterval(PartitionCell cell, Boolean vertical)
        {
            PartitionCell.CellSide exitOrientation = vertical ? PartitionCell.CellSide.Bottom : PartitionCell.CellSide.Right;
            return cell.GetSideInterval(exitOrientation);
        }

        /// <summary>
        /// Keeps one array per size and hands out the same array on every call with that size. The
        /// only caller fills every slot before use, so contents left by an earlier call do not
        /// matter.
        /// </summary>
        private OrthogonalInterval[] GetBufferIntervalBuffer(int size)
        {
            OrthogonalInterval[] additionalSpaceIntervals;
            
            // The pool is indexed by size, and null slots are added up to that size so Get(size)
            // is always in range.
            for (int i = bufferIntervalBuffers.Size(); i <= size; i++) {
                bufferIntervalBuffers.Append(null);
            }
            additionalSpaceIntervals = bufferIntervalBuffers.Get(size);
            if (additionalSpaceIntervals == null) {
                additionalSpaceIntervals = new OrthogonalInterval[size];
                bufferIntervalBuffers.P3c(size, additionalSpaceIntervals);
            }
            return additionalSpaceIntervals;
        }
        
        /// <summary>
        /// The start costs minDistanceCost when its enter interval is not passable in its cell,
        /// ignoring recorded intervals, and 0 otherwise. The −1 placeholder is always overwritten
        /// because exactly one interval is tested.
        /// </summary>
        protected internal override double CalculateStartEntranceCost(CellEntrance lastCellEntrance) {
            if (!calculateBendStraightDistance) {
                return 0;
            }
            OrthogonalInterval[] single = new OrthogonalInterval[] { lastCellEntrance.EnterInterval };
            double[] cost1 = new double[] { -1 };
            CalculateCellIntervalCosts(lastCellEntrance.Cell, single, null, null, cost1);
            return cost1[0];
        }

        /// <summary>
        /// Running sums for the chosen intervals plus the enter interval during the backward walk
        /// of CalculateStraightSpaceIntervals.
        /// </summary>
        private double[] subIntervalInfoBuffer;
        /// <summary>
        /// Per-cell costs of that walk, cleared for each cell before being filled.
        /// </summary>
        private double[] sourceBorderIntervalCosts;

        private ArrayList<OrthogonalInterval[]> bufferIntervalBuffers;
        private List<OrthogonalInterval> calculatableSpaceIntervals;
        private int[] calculatableSpaceIntervalIndices;
        /// <summary>
        /// Position of the next interval for CalculateCosts within the current step's crossing
        /// intervals.
        /// </summary>
        private int currentCellCrossingIntervalIndex;
    }
}

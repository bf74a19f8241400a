/*
 * Adds bend-related costs to an orthogonal edge router's cell-by-cell path search. A turn inside a
 * cell is charged bendCost per bend, and a self-loop that leaves and returns through one side of
 * its node gets an extra penalty. The heuristic estimates the bends still needed to reach the
 * target cell. InitializeCurrentPathRequest reads the edge's costs and the target's port
 * candidates into fields (candidateInfos, target ranges, freeEntryDirections, fixedCandidates),
 * and CalculateAllCosts, CalculateCosts and CalculateHeuristicCosts read those fields; CleanUp
 * drops the references. The heuristic first checks whether the last segment into the target would
 * be too short. It then counts bends, either per port candidate or from where the entrance lies
 * relative to the target cell, and consults the grid obstacle tester when one is present.
 */
using System;
using System.Collections.Generic;

using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;

namespace W3
{
	/// <summary>
	/// This path search extension adds costs for bends and assures that edges ending at a node arrange
	/// nicely by searching for paths with a minimum number of bends.
	/// </summary>
	sealed class BendCostPathSearchExtension : PathSearchExtension
	{
		/// <summary>
		/// Optional. When set, any entrance it reports as lane-expandable is estimated at two bends
		/// in CalculateHeuristicCosts, ahead of every other bend estimate.
		/// </summary>
		private readonly TargetApproachExtension entranceChecker;

		/// <summary>
		/// One entry per target port candidate. It is null when there are no candidates or when a
		/// non-concrete candidate has side Any, and then the heuristic estimates bends from the
		/// target cell's geometry instead.
		/// </summary>
		private List<CandidateInfo> candidateInfos;
		private PartitionCell targetCell;
		/// <summary>
		/// The router grid, taken from the configuration. Every bend estimate that depends on it
		/// falls back to a fixed count when it is null.
		/// </summary>
		private fWp4 obstacleTester;
		private double bendCost;
		private double singleSideSelfLoopCost;
		/// <summary>
		/// True when both ends have at least one candidate with a side other than Any; it turns off
		/// the same-side self-loop penalty.
		/// </summary>
		private bool bothEndsRestricted;
		/// <summary>
		/// Set for each request. The range, cost and direction fields below are only refreshed for
		/// requests where this is true.
		/// </summary>
		private bool checkLastSegment;
		/// <summary>
		/// Target bounds widened by the minimum last segment length and the node margins. For
		/// example, X 10, width 20, length 5, left margin 2 and right margin 3 give [3, 38].
		/// </summary>
		private zaldaNia.Layout.Router.Interval extendedHorizontalRange;
		private zaldaNia.Layout.Router.Interval extendedVerticalRange;
		private zaldaNia.Layout.Router.Interval targetHorizontalRange;
		private zaldaNia.Layout.Router.Interval targetVerticalRange;
		/// <summary>
		/// Indexed by the integer value of Direction. An entry is true when a candidate without a
		/// concrete location, or an Any candidate, allows entering the target while moving in that
		/// direction.
		/// </summary>
		private bool[] freeEntryDirections;
		/// <summary>
		/// Concrete candidates grouped by entry direction and indexed like freeEntryDirections;
		/// null means that direction has none.
		/// </summary>
		private List<object>[] fixedCandidates;
		private double lastSegmentCost;
		private double reducedLastSegmentCost;

		internal BendCostPathSearchExtension(TargetApproachExtension entranceChecker)
		{
			this.entranceChecker = entranceChecker;
		}

		protected internal override void CleanUp()
		{
			// Only object references are cleared; bendCost and the other numbers keep their values
			// until the next request overwrites them.
			base.CleanUp();
			candidateInfos = null;
			targetCell = null;
			obstacleTester = null;
			targetHorizontalRange = null;
			targetVerticalRange = null;
			extendedHorizontalRange = null;
			extendedVerticalRange = null;
			freeEntryDirections = null;
			fixedCandidates = null;
		}

		protected internal override void Initialize(PathSearchConfiguration configuration)
		{
			base.Initialize(configuration);
			// Stored as the obstacle tester; the heuristic checks it for null before each
			// grid-based estimate.
			obstacleTester = configuration.EdgeRouter.Grid;
		}

		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			EdgeRouterEdgeDescriptor currentEdgeDescriptor = Context.CurrentEdgeDescriptor;
			EdgeRouterCosts edgeRouterCosts = currentEdgeDescriptor.EdgeRouterCosts;
			bendCost = edgeRouterCosts.BendCost;
			singleSideSelfLoopCost = edgeRouterCosts.SingleSideSelfLoopCost;
			targetCell = Context.CombinedTargetCell;
			bothEndsRestricted = false;
			// The TWqx(false) list feeds every target-side computation below; TWqx(true) is read
			// only for the both-ends check.
			EdgePortCandidateAssignment requestData = Context.CurrentRequest.GetPortCandidateInfo();
			IList<LayoutPortCandidate> candidates = ((requestData != null) ? requestData.TWqx(false) : null);
			// HasRestrictedSide returns false for a null list, so when requestData is null the &&
			// stops before requestData is dereferenced.
			if (HasRestrictedSide(candidates) && HasRestrictedSide(requestData.TWqx(true)))
			{
				bothEndsRestricted = true;
			}
			candidateInfos = null;
			if (candidates != null)
			{
				int candidateCount = candidates.Count;
				if (!CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates))
				{
					// A non-concrete Any candidate can be entered from every side, so
					// per-candidate estimates would give nothing and candidateInfos stays null.
					bool hasAnySideCandidate = false;
					using (IEnumerator<LayoutPortCandidate> enumerator = candidates.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							LayoutPortCandidate candidate = enumerator.Current;
							if (!candidate.IsConcrete && candidate.Side == PortSides.Any)
							{
								hasAnySideCandidate = true;
								break;
							}
						}
					}
					if (!hasAnySideCandidate)
					{
						// targetCell is already assigned above, which CandidateInfo needs because
						// it builds its intervals from owner.targetCell.
						candidateInfos = new List<CandidateInfo>(candidateCount);
						using (IEnumerator<LayoutPortCandidate> enumerator = candidates.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								LayoutPortCandidate candidate = enumerator.Current;
								candidateInfos.Add(new CandidateInfo(this, candidate, requestData));
							}
						}
					}
				}
			}
			LayoutGraph graph = Context.Configuration.Graph;
			RoutingObstacle target = Context.CurrentRequest.Target;
			// Margins apply only when the target obstacle wraps a graph Node; any other obstacle
			// contributes empty insets.
			InsetsD insets = ((target.Data is Node) ? NodeMarginSupport.GetMargins(graph, (Node)target.Data) : InsetsD.Empty);
			double minimumLastSegmentLength = currentEdgeDescriptor.MinimumLastSegmentLength;
			// The last-segment check runs only when its cost is positive and there is either a
			// minimum length or a non-empty margin to respect.
			checkLastSegment = edgeRouterCosts.MinimumFirstLastSegmentLengthCost > 0.0 && (minimumLastSegmentLength > 0.0 || !InsetsD.Empty.Equals(insets));
			if (checkLastSegment)
			{
				RectD bounds = target.Bounds;
				targetHorizontalRange = new zaldaNia.Layout.Router.Interval(bounds.X, bounds.X + bounds.Width);
				targetVerticalRange = new zaldaNia.Layout.Router.Interval(bounds.Y, bounds.Y + bounds.Height);
				extendedHorizontalRange = new zaldaNia.Layout.Router.Interval(bounds.X - minimumLastSegmentLength - insets.Left, bounds.X + bounds.Width + minimumLastSegmentLength + insets.Right);
				extendedVerticalRange = new zaldaNia.Layout.Router.Interval(bounds.Y - minimumLastSegmentLength - insets.Top, bounds.Y + bounds.Height + minimumLastSegmentLength + insets.Bottom);
				lastSegmentCost = edgeRouterCosts.MinimumFirstLastSegmentLengthCost;
				// An entry that can still turn toward an allowed side is charged at most two
				// bends; for example, lastSegmentCost 10 and bendCost 3 give 6.
				reducedLastSegmentCost = Math.Min(lastSegmentCost, 2.0 * bendCost);
				freeEntryDirections = new bool[4];
				fixedCandidates = new List<object>[4];
				// Without candidates, the target may be entered while moving in any direction.
				if (candidates == null || CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates))
				{
					ArrayOps.Fill(freeEntryDirections, true);
					return;
				}
				using (IEnumerator<LayoutPortCandidate> enumerator = candidates.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						LayoutPortCandidate candidate = enumerator.Current;
						// An Any candidate, concrete or not, opens all four directions and ends
						// the scan early, so fixedCandidates may be only partly filled.
						if (candidate.Side == PortSides.Any)
						{
							ArrayOps.Fill(freeEntryDirections, true);
							return;
						}
						// A side with no single mapping, such as a combination of sides, leaves
						// both arrays unchanged for that candidate.
						Direction? direction = ToEntryDirection(candidate.Side);
						if (direction != null)
						{
							if (!candidate.IsConcrete)
							{
								freeEntryDirections[(int)direction.Value] = true;
							}
							else
							{
								List<object> directionCandidates = fixedCandidates[(int)direction.Value];
								if (directionCandidates == null)
								{
									directionCandidates = new List<object>(4);
									fixedCandidates[(int)direction.Value] = directionCandidates;
								}
								directionCandidates.Add(candidate);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The direction of edgeCellInfos[0] alone decides one cost that is written to every slot
		/// of costs; heuristicCosts is not touched here. An exit in the entry direction goes to the
		/// base class. An exit in the direction KPz.MO2 returns for the entry counts as two bends,
		/// and any other exit as one. For example, with bendCost 3 two bends give 6 in every slot.
		/// </summary>
		internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell cell, OrthogonalInterval[] exitIntervals, EdgeCellInfo[] edgeCellInfos, double[] costs, double[] heuristicCosts)
		{
			// With zero bend cost, the self-loop penalty is skipped as well and the costs keep
			// their incoming values.
			if (bendCost == 0.0)
			{
				return;
			}
			Direction? enterDirection = entrance.EnterDirection;
			// An entrance without a direction adds no cost.
			if (enterDirection == null)
			{
				return;
			}
			Direction? exitDirection = edgeCellInfos[0].ExitDirection;
			if (enterDirection.Value == exitDirection.GetValueOrDefault() && exitDirection != null)
			{
				base.CalculateAllCosts(entrance, cell, exitIntervals, edgeCellInfos, costs, heuristicCosts);
				return;
			}
			double bendCount;
			Direction oppositeDirection = KPz.MO2(enterDirection.Value);
			if (oppositeDirection == exitDirection.GetValueOrDefault() && exitDirection != null)
			{
				bendCount = 2.0;
			}
			else
			{
				bendCount = 1.0;
			}
			double cost = bendCount * bendCost;
			if (IsSameSideSelfLoop(entrance, cell, edgeCellInfos[0]))
			{
				cost += singleSideSelfLoopCost;
			}
			// Costs are written only when positive, so a zero result leaves the array as it came
			// in.
			if (cost > 0.0)
			{
				ArrayOps.SetAll(costs, cost);
			}
		}

		/// <summary>
		/// Returns true only for a self-loop (source equals target) whose ends are not both
		/// side-restricted, evaluated in a target cell. The exit interval must lie on the same line
		/// as the path's first entry interval (within 1E-06), and the exit direction must equal
		/// KPz.MO2 of that first entry direction.
		/// </summary>
		private bool IsSameSideSelfLoop(CellEntrance entrance, PartitionCell cell, EdgeCellInfo edgeCellInfo)
		{
			if (!(Context.CurrentRequest.Source != Context.CurrentRequest.Target) && !bothEndsRestricted && Context.IsTargetCell(cell))
			{
				CellEntrance current = entrance;
				CellEntrance firstEntrance = null;
				// Walks back to the entrance just after the path's origin. If the given entrance
				// is itself the origin, firstEntrance stays null and the method returns false.
				while (current.PreviousEntrance != null)
				{
					firstEntrance = current;
					current = current.PreviousEntrance;
				}
				if (firstEntrance != null)
				{
					OrthogonalInterval exitInterval = edgeCellInfo.ExitInterval;
					OrthogonalInterval enterInterval = firstEntrance.EnterInterval;
					if (enterInterval.Vertical == exitInterval.Vertical && enterInterval.LocationDistanceTo(exitInterval) < 1E-06)
					{
						Direction? exitDirection = edgeCellInfo.ExitDirection;
						Direction oppositeDirection = KPz.MO2(firstEntrance.EnterDirection.Value);
						if (exitDirection.GetValueOrDefault() == oppositeDirection && exitDirection != null)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A StraightBending transition counts as two bends and every other type as none, so
		/// bendCost 3 yields 6 plus any self-loop penalty.
		/// </summary>
		protected override double CalculateCosts(CellEntrance currentEntrance, PartitionCell enteredCell, OrthogonalInterval enterInterval, EdgeCellInfo edgeCellInfo, double maxAllowedCosts)
		{
			double bendCount = ((edgeCellInfo.Type == RoutingType.StraightBending) ? 2.0 : 0.0);
			double cost = bendCount * bendCost;
			if (IsSameSideSelfLoop(currentEntrance, enteredCell, edgeCellInfo))
			{
				cost += singleSideSelfLoopCost;
			}
			return cost;
		}

		/// <summary>
		/// The last-segment penalty, when it applies and is positive, is returned alone. Otherwise
		/// the result is the estimated remaining bends times bendCost, adjusted for self-loops.
		/// </summary>
		protected internal override double CalculateHeuristicCosts(CellEntrance entrance)
		{
			bool inTargetCell = Context.IsTargetCell(entrance.Cell);
			if (ShouldCheckLastSegment(entrance, inTargetCell))
			{
				// KPz.YOg selects which target range is compared with the entry interval; the same
				// flag selects the opposite range in IsBeforeTarget.
				zaldaNia.Layout.Router.Interval targetRange = (KPz.YOg(entrance.EnterDirection.Value) ? targetVerticalRange : targetHorizontalRange);
				zaldaNia.Layout.Router.Interval overlap = zaldaNia.Layout.Router.Interval.CalculateIntersection(entrance.EnterInterval.Range, targetRange);
				bool canEnter = false;
				// When a positive-width overlap contains an allowed entry position, the path can
				// continue straight into the target and no last-segment cost applies.
				if (overlap != null && overlap.Size > 0.0 && CanEnterTarget(entrance, overlap))
				{
					canEnter = true;
				}
				if (!canEnter)
				{
					// A zero segment cost falls through to the bend estimate, so the two costs are
					// never added together.
					double segmentCost = CalculateLastSegmentCosts(entrance, targetRange, overlap);
					if (segmentCost > 0.0)
					{
						return segmentCost;
					}
				}
			}
			if (bendCost == 0.0)
			{
				return 0.0;
			}
			// This check comes before the target-cell test, so even an entrance inside the target
			// cell can be estimated at two bends.
			if (entranceChecker != null && entranceChecker.IsLaneExpandable(entrance))
			{
				return 2.0 * bendCost;
			}
			if (inTargetCell)
			{
				return 0.0;
			}
			int bends = 0;
			bool targetBehind = IsTargetBehind(entrance, targetCell);
			bool overlapsTarget = OverlapsTarget(entrance, targetCell);
			if (candidateInfos != null)
			{
				// The geometric estimate is 2 behind, 0 overlapping and 1 beside. It becomes the
				// lower bound that lets the candidate search stop early.
				bends = ((!targetBehind) ? ((!overlapsTarget) ? 1 : 0) : 2);
				bends = CalculateMinimumCandidateBends(entrance, bends);
			}
			else if (targetBehind)
			{
				bends = ((obstacleTester != null) ? CalculateBendsBehind(entrance, targetCell) : 2);
			}
			else if (overlapsTarget)
			{
				bends = ((obstacleTester != null) ? CalculateBendsOverlapping(entrance, targetCell) : 0);
			}
			else
			{
				bends = ((obstacleTester != null) ? CalculateBendsBeside(entrance, targetCell) : 1);
			}
			double selfLoopCost = 0.0;
			// A self-loop needs at least three bends in total. For example, 1 bend so far with an
			// estimate of 1 gives max(1, 2) = 2. An estimate of zero instead adds the self-loop
			// cost, capped at two bends, while fewer than three bends have been made.
			if (Context.CurrentRequest.Source == Context.CurrentRequest.Target)
			{
				int previousBends = CountBends(entrance);
				if (bends == 0)
				{
					if (previousBends < 3)
					{
						selfLoopCost = Math.Min(singleSideSelfLoopCost, 2.0 * bendCost);
					}
				}
				else
				{
					bends = Math.Max(bends, 3 - previousBends);
				}
			}
			// For example, 2 bends with bendCost 3 and no self-loop penalty return 6.
			return selfLoopCost + (double)bends * bendCost;
		}

		private bool ShouldCheckLastSegment(CellEntrance entrance, bool inTargetCell)
		{
			PathSearchRequest currentRequest = Context.CurrentRequest;
			// The && order means IsBeforeTarget and IsWithinExtendedRange read the range fields
			// only when checkLastSegment is true, so they only read ranges set for this request.
			return checkLastSegment && !inTargetCell && !currentRequest.IsMergedAtTarget() && currentRequest.IsTargetOriginal() && IsBeforeTarget(entrance) && IsWithinExtendedRange(entrance);
		}

		/// <summary>
		/// Charges the full lastSegmentCost when the entrance overlaps the target range and lies
		/// within the extended range of a direction that has fixed candidates. The reduced cost
		/// applies instead when the entrance reaches past the target range on a side whose
		/// direction from KPz.lOd or KPz.BOW is allowed. Later assignments overwrite earlier ones,
		/// so the reduced cost replaces the full one.
		/// </summary>
		private double CalculateLastSegmentCosts(CellEntrance entrance, zaldaNia.Layout.Router.Interval targetRange, zaldaNia.Layout.Router.Interval overlap)
		{
			Direction direction = entrance.EnterDirection.Value;
			OrthogonalInterval enterInterval = entrance.EnterInterval;
			double cost = 0.0;
			if (overlap != null && overlap.Size > 0.0 && IsTooCloseToTarget(entrance))
			{
				cost = lastSegmentCost;
			}
			// Right and Up count as increasing here, which decides which range bound each side
			// test below compares.
			bool increasing = direction == Direction.Right || direction == Direction.Up;
			if ((increasing && enterInterval.Minimum < targetRange.Minimum) || (!increasing && enterInterval.Maximum > targetRange.Maximum))
			{
				int firstIndex = (int)KPz.lOd(direction);
				if (freeEntryDirections[firstIndex] || fixedCandidates[firstIndex] != null)
				{
					cost = reducedLastSegmentCost;
				}
			}
			if ((!increasing && enterInterval.Minimum < targetRange.Minimum) || (increasing && enterInterval.Maximum > targetRange.Maximum))
			{
				int secondIndex = (int)KPz.BOW(direction);
				if (freeEntryDirections[secondIndex] || fixedCandidates[secondIndex] != null)
				{
					cost = reducedLastSegmentCost;
				}
			}
			return cost;
		}

		private bool IsBeforeTarget(CellEntrance entrance)
		{
			Direction direction = entrance.EnterDirection.Value;
			// For Right and Down, the entrance must not lie past the range maximum; for the other
			// directions, it must not lie before the range minimum.
			zaldaNia.Layout.Router.Interval range = (KPz.YOg(direction) ? targetHorizontalRange : targetVerticalRange);
			if (direction == Direction.Right || direction == Direction.Down)
			{
				return entrance.EnterInterval.Location <= range.Maximum;
			}
			return entrance.EnterInterval.Location >= range.Minimum;
		}

		private bool IsWithinExtendedRange(CellEntrance entrance)
		{
			zaldaNia.Layout.Router.Interval range = (KPz.YOg(entrance.EnterDirection.Value) ? extendedVerticalRange : extendedHorizontalRange);
			// True only when the whole entry range lies within the extended target range, allowing
			// a 1E-06 tolerance.
			return entrance.EnterInterval.Range.CoveredBy(range, 1E-06);
		}

		/// <summary>
		/// A free direction is enough. Otherwise some concrete candidate for that direction must
		/// have its X or Y coordinate, chosen by KPz.wO7, inside the overlap.
		/// </summary>
		private bool CanEnterTarget(CellEntrance entrance, zaldaNia.Layout.Router.Interval overlap)
		{
			int directionIndex = (int)entrance.EnterDirection.Value;
			if (freeEntryDirections[directionIndex])
			{
				return true;
			}
			if (fixedCandidates[directionIndex] == null)
			{
				return false;
			}
			EdgePortCandidateAssignment requestData = Context.CurrentRequest.GetPortCandidateInfo();
			List<object> directionCandidates = fixedCandidates[directionIndex];
			int index = 0;
			int count = directionCandidates.Count;
			while (index < count)
			{
				LayoutPortCandidate candidate = (LayoutPortCandidate)directionCandidates[index];
				PointD location = requestData.vWqr(candidate, false);
				double coordinate = (KPz.wO7(entrance.EnterDirection.Value) ? location.X : location.Y);
				if (overlap.Contains(coordinate))
				{
					return true;
				}
				index++;
			}
			return false;
		}

		private bool IsTooCloseToTarget(CellEntrance entrance)
		{
			// Only directions that have concrete candidates can be too close; the test is whether
			// the entrance's location falls in the extended range.
			if (fixedCandidates[(int)entrance.EnterDirection.Value] == null)
			{
				return false;
			}
			return (KPz.YOg(entrance.EnterDirection.Value) ? extendedHorizontalRange : extendedVerticalRange).Contains(entrance.EnterInterval.Location);
		}

		/// <summary>
		/// Maps a single port side to the direction a path moves when entering through it: Top is
		/// entered moving Down, Left moving Right, and so on. Any other value gives null.
		/// </summary>
		private static Direction? ToEntryDirection(PortSides side)
		{
			switch (side)
			{
				case PortSides.Top:
					return Direction.Down;
				case PortSides.Right:
					return Direction.Left;
				case PortSides.Bottom:
					return Direction.Up;
				case PortSides.Left:
					return Direction.Right;
				default:
					return null;
			}
		}

		/// <summary>
		/// True when the target cell lies entirely on the side the entrance is moving away from;
		/// for Right, the target's MaxX must be at or left of the cell's MinX. Up, Left and Right
		/// are tested explicitly, and every other value, including null, uses the Down test.
		/// </summary>
		internal static bool IsTargetBehind(CellEntrance entrance, PartitionCell target)
		{
			Direction? enterDirection = entrance.EnterDirection;
			PartitionCell cell = entrance.Cell;
			Direction? direction = enterDirection;
			Direction compared = Direction.Right;
			if (direction.GetValueOrDefault() == compared & direction != null)
			{
				return target.MaxX <= cell.MinX;
			}
			direction = enterDirection;
			compared = Direction.Left;
			if (direction.GetValueOrDefault() == compared & direction != null)
			{
				return cell.MaxX <= target.MinX;
			}
			direction = enterDirection;
			compared = Direction.Up;
			if (direction.GetValueOrDefault() == compared & direction != null)
			{
				return cell.MaxY <= target.MinY;
			}
			return target.MaxY <= cell.MinY;
		}

		internal static bool OverlapsTarget(CellEntrance entrance, PartitionCell target)
		{
			double minimum;
			double maximum;
			if (KPz.YOg(entrance.EnterDirection.Value))
			{
				minimum = target.MinY;
				maximum = target.MaxY;
			}
			else
			{
				minimum = target.MinX;
				maximum = target.MaxX;
			}
			// Shrinking by 0.1 keeps mere touching from counting as overlap. For example, entry
			// [0, 10] against target [9.95, 20] fails because 9.9 < 9.95.
			double epsilon = 0.1;
			return entrance.EnterInterval.Minimum + epsilon <= maximum && entrance.EnterInterval.Maximum - epsilon >= minimum;
		}

		/// <summary>
		/// Returns three when CoversGridLine is false for the exit side and true for the lateral
		/// side, and two otherwise.
		/// </summary>
		private int CalculateBendsBehind(CellEntrance entrance, PartitionCell target)
		{
			Direction direction = entrance.EnterDirection.Value;
			OrthogonalInterval exitSide = GetExitSide(target, direction);
			OrthogonalInterval lateralSide = GetLateralSide(target, direction);
			if (!obstacleTester.CoversGridLine(exitSide) && obstacleTester.CoversGridLine(lateralSide))
			{
				return 3;
			}
			return 2;
		}

		/// <summary>
		/// Returns zero as soon as the grid covers the part of the entry interval shared with the
		/// target's enter side. Otherwise the result, between 1 and 3, comes from four
		/// CoversGridLine tests and whether the entry interval lies within the enter side.
		/// </summary>
		private int CalculateBendsOverlapping(CellEntrance entrance, PartitionCell target)
		{
			Direction direction = entrance.EnterDirection.Value;
			OrthogonalInterval enterSide = GetEnterSide(target, direction);
			OrthogonalInterval lateralSide = GetLateralSide(target, direction);
			OrthogonalInterval enterInterval = entrance.EnterInterval;
			OrthogonalInterval sideOverlap = OrthogonalInterval.CalculateIntersection(enterInterval, enterSide);
			// Connection runs perpendicular to the entrance, spanning from the entrance's location
			// to the enter side's location.
			OrthogonalInterval connection = new OrthogonalInterval(enterInterval.Location, enterSide.Location, 0.0, !enterInterval.Vertical);
			if (obstacleTester.CoversGridLine(sideOverlap))
			{
				return 0;
			}
			bool enterSideFree = obstacleTester.CoversGridLine(enterSide);
			bool lateralSideFree = obstacleTester.CoversGridLine(lateralSide);
			bool enterIntervalFree = obstacleTester.CoversGridLine(enterInterval);
			bool connectionFree = obstacleTester.CoversGridLine(connection);
			if (enterIntervalFree)
			{
				if (lateralSideFree || !enterSideFree)
				{
					return 1;
				}
				return 2;
			}
			else
			{
				if (enterInterval.CoveredBy(enterSide))
				{
					if ((!enterSideFree && !lateralSideFree) || !connectionFree)
					{
						return 0;
					}
					if (enterSideFree)
					{
						return 2;
					}
					return 3;
				}
				else
				{
					if (lateralSideFree || !enterSideFree || !connectionFree)
					{
						return 1;
					}
					return 2;
				}
			}
		}

		private int CalculateBendsBeside(CellEntrance entrance, PartitionCell target)
		{
			Direction direction = entrance.EnterDirection.Value;
			OrthogonalInterval exitSide = GetExitSide(target, direction);
			OrthogonalInterval lateralSide = GetLateralSide(target, direction);
			// Passage runs along the lateral side's line from the entrance location to the lateral
			// side's far end in the direction of travel. For Right or Down that end is the
			// maximum, otherwise the minimum.
			OrthogonalInterval passage = new OrthogonalInterval(entrance.EnterInterval.Location, (direction == Direction.Right || direction == Direction.Down) ? lateralSide.Maximum : lateralSide.Minimum, lateralSide.Location, lateralSide.Vertical);
			if (!obstacleTester.CoversGridLine(passage) && obstacleTester.CoversGridLine(exitSide))
			{
				return 2;
			}
			return 1;
		}

		/// <summary>
		/// Right and Left map to the sides of the same name, Down to Top and Up to Bottom;
		/// GetExitSide returns the opposite side in each case. Both methods throw for any other
		/// value.
		/// </summary>
		private OrthogonalInterval GetEnterSide(PartitionCell cell, Direction direction)
		{
			if (direction == Direction.Right)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Right);
			}
			if (direction == Direction.Left)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Left);
			}
			if (direction == Direction.Down)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Top);
			}
			if (direction == Direction.Up)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Bottom);
			}
			throw new ArgumentException("Unknown direction: " + direction);
		}

		private OrthogonalInterval GetExitSide(PartitionCell cell, Direction direction)
		{
			if (direction == Direction.Right)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Left);
			}
			if (direction == Direction.Left)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Right);
			}
			if (direction == Direction.Down)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Bottom);
			}
			if (direction == Direction.Up)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Top);
			}
			throw new ArgumentException("Unknown direction: " + direction);
		}

		/// <summary>
		/// Horizontal travel uses the cell's Top side and vertical travel its Right side.
		/// </summary>
		private OrthogonalInterval GetLateralSide(PartitionCell cell, Direction direction)
		{
			if (direction == Direction.Right || direction == Direction.Left)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Top);
			}
			if (direction == Direction.Down || direction == Direction.Up)
			{
				return cell.GetSideInterval(PartitionCell.CellSide.Right);
			}
			throw new ArgumentException("Unknown direction: " + direction);
		}

		/// <summary>
		/// Takes the minimum over every side of every candidate and returns early once it reaches
		/// lowerBound or less, since the result is not needed below that. Empty candidateInfos
		/// return lowerBound unchanged.
		/// </summary>
		private int CalculateMinimumCandidateBends(CellEntrance entrance, int lowerBound)
		{
			int minimum = int.MaxValue;
			if (candidateInfos != null && !CollectionOps.IsNullOrEmpty<CandidateInfo>(candidateInfos))
			{
				using (List<CandidateInfo>.Enumerator enumerator = candidateInfos.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						CandidateInfo info = enumerator.Current;
						for (int i = 0; i < info.Intervals.Length; i++)
						{
							minimum = Math.Min(minimum, CalculateCandidateBends(entrance, info.Intervals[i], info.Directions[i]));
							if (minimum <= lowerBound)
							{
								return minimum;
							}
						}
					}
					return minimum;
				}
			}
			return lowerBound;
		}

		/// <summary>
		/// Same direction: 4 if the candidate is behind, 0 if the two line up, else 2; aligned
		/// intervals still give 2 when the grid doesn't cover their overlap but covers either
		/// interval. For the KPz.MO2 direction: 4 if the entrance lies ahead of and within the
		/// target side, else 2. For any other direction: 1, or 3 when either end needs a detour.
		/// </summary>
		private int CalculateCandidateBends(CellEntrance entrance, OrthogonalInterval candidateInterval, Direction candidateDirection)
		{
			OrthogonalInterval enterInterval = entrance.EnterInterval;
			Direction? enterDirection = entrance.EnterDirection;
			Direction? direction = enterDirection;
			Direction compared = candidateDirection;
			if (direction.GetValueOrDefault() == compared & direction != null)
			{
				if (!IsAhead(enterInterval.Location, candidateInterval.Location, enterDirection.Value))
				{
					return 4;
				}
				// The 0.1 tolerance applies only to candidates with extent; a point candidate must
				// be hit exactly.
				if (enterInterval.Intersects(candidateInterval, (candidateInterval.Size > 0.0) ? 0.1 : 0.0))
				{
					if (candidateInterval.Size > 0.0 && obstacleTester != null)
					{
						OrthogonalInterval overlap = OrthogonalInterval.CalculateIntersection(enterInterval, candidateInterval);
						if (!obstacleTester.CoversGridLine(overlap) && (obstacleTester.CoversGridLine(enterInterval) || obstacleTester.CoversGridLine(candidateInterval)))
						{
							return 2;
						}
					}
					return 0;
				}
				return 2;
			}
			else
			{
				if (KPz.MO2(enterDirection.Value) == candidateDirection)
				{
					OrthogonalInterval side = targetCell.GetSideInterval(PartitionCell.ToSideOfMappedDirection(candidateDirection));
					if (IsAhead(enterInterval.Location, side.Location, enterDirection.Value) && enterInterval.CoveredBy(side))
					{
						return 4;
					}
					return 2;
				}
				else
				{
					// The entrance needs a detour when the candidate line lies ahead of both of
					// its ends along candidateDirection, or when the grid marks it blocked.
					bool entranceNeedsDetour = (IsAhead(candidateInterval.Location, enterInterval.Minimum, candidateDirection) && IsAhead(candidateInterval.Location, enterInterval.Maximum, candidateDirection)) || (obstacleTester != null && IsEntranceBlocked(enterInterval, candidateInterval, candidateDirection));
					bool candidateNeedsDetour = (!IsAhead(enterInterval.Location, candidateInterval.Minimum, enterDirection.Value) && !IsAhead(enterInterval.Location, candidateInterval.Maximum, enterDirection.Value)) || (obstacleTester != null && IsCandidateBlocked(enterInterval, candidateInterval, enterDirection.Value));
					if (!entranceNeedsDetour && !candidateNeedsDetour)
					{
						return 1;
					}
					return 3;
				}
			}
		}

		/// <summary>
		/// Applies only when the candidate's line crosses the entry range. The entry interval is
		/// split at that line into the part before it along the direction and the part after it;
		/// the result is true when the grid does not cover the first part but covers the second.
		/// </summary>
		private bool IsEntranceBlocked(OrthogonalInterval enterInterval, OrthogonalInterval candidateInterval, Direction direction)
		{
			if (!enterInterval.Range.Contains(candidateInterval.Location))
			{
				return false;
			}
			OrthogonalInterval enterSide;
			OrthogonalInterval exitSide;
			if (direction == Direction.Right || direction == Direction.Down)
			{
				enterSide = new OrthogonalInterval(enterInterval.Minimum, candidateInterval.Location, 0.0, enterInterval.Vertical);
				exitSide = new OrthogonalInterval(enterInterval.Maximum, candidateInterval.Location, 0.0, enterInterval.Vertical);
			}
			else
			{
				enterSide = new OrthogonalInterval(enterInterval.Maximum, candidateInterval.Location, 0.0, enterInterval.Vertical);
				exitSide = new OrthogonalInterval(enterInterval.Minimum, candidateInterval.Location, 0.0, enterInterval.Vertical);
			}
			return !obstacleTester.CoversGridLine(enterSide) && obstacleTester.CoversGridLine(exitSide);
		}

		private static bool HasRestrictedSide(IList<LayoutPortCandidate> candidates)
		{
			if (candidates == null || CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates))
			{
				return false;
			}
			using (IEnumerator<LayoutPortCandidate> enumerator = candidates.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					LayoutPortCandidate candidate = enumerator.Current;
					if (candidate.Side != PortSides.Any)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Walks back toward the origin, adding 1 for Bending and 2 for StraightBending or UTurn,
		/// and stops at the first entrance that lacks previous data.
		/// </summary>
		private static int CountBends(CellEntrance entrance)
		{
			int bends = 0;
			CellEntrance current = entrance;
			while (current.PreviousEntrance != null && current.PreviousEdgeCellInfo != null)
			{
				EdgeCellInfo previousEdgeCellInfo = current.PreviousEdgeCellInfo;
				current = current.PreviousEntrance;
				RoutingType type = previousEdgeCellInfo.Type;
				if (type == RoutingType.Bending)
				{
					bends++;
				}
				else if (type == RoutingType.StraightBending || type == RoutingType.UTurn)
				{
					bends += 2;
				}
			}
			return bends;
		}

		/// <summary>
		/// Mirrors IsEntranceBlocked with the roles of the two intervals swapped: the candidate
		/// interval is split at the entrance's line.
		/// </summary>
		private bool IsCandidateBlocked(OrthogonalInterval enterInterval, OrthogonalInterval candidateInterval, Direction direction)
		{
			if (!candidateInterval.Range.Contains(enterInterval.Location))
			{
				return false;
			}
			OrthogonalInterval enterSide;
			OrthogonalInterval exitSide;
			if (direction == Direction.Right || direction == Direction.Down)
			{
				enterSide = new OrthogonalInterval(candidateInterval.Maximum, enterInterval.Location, 0.0, candidateInterval.Vertical);
				exitSide = new OrthogonalInterval(candidateInterval.Minimum, enterInterval.Location, 0.0, candidateInterval.Vertical);
			}
			else
			{
				enterSide = new OrthogonalInterval(candidateInterval.Minimum, enterInterval.Location, 0.0, candidateInterval.Vertical);
				exitSide = new OrthogonalInterval(candidateInterval.Maximum, enterInterval.Location, 0.0, candidateInterval.Vertical);
			}
			return !obstacleTester.CoversGridLine(enterSide) && obstacleTester.CoversGridLine(exitSide);
		}

		/// <summary>
		/// Right and Down treat larger coordinates as ahead. For example, IsAhead(5, 7, Right) is
		/// true and IsAhead(5, 7, Left) is false; equal values count as ahead.
		/// </summary>
		private static bool IsAhead(double location, double other, Direction direction)
		{
			if (Direction.Right != direction && Direction.Down != direction)
			{
				return other <= location;
			}
			return other >= location;
		}

		/// <summary>
		/// Tests Top, Bottom, Right and Left in that order and returns the first match; when no
		/// side matches it returns Down.
		/// </summary>
		internal static Direction GetEntryDirection(LayoutPortCandidate candidate)
		{
			if (candidate.IsOnSide(PortSides.Top))
			{
				return Direction.Down;
			}
			if (candidate.IsOnSide(PortSides.Bottom))
			{
				return Direction.Up;
			}
			if (candidate.IsOnSide(PortSides.Right))
			{
				return Direction.Left;
			}
			if (candidate.IsOnSide(PortSides.Left))
			{
				return Direction.Right;
			}
			return Direction.Down;
		}

		/// <summary>
		/// Any counts as all four sides; otherwise the result is the number of sides IsOnSide
		/// matches, which can be zero.
		/// </summary>
		internal static int CountSides(LayoutPortCandidate candidate)
		{
			if (candidate.Side == PortSides.Any)
			{
				return 4;
			}
			int sides = 0;
			if (candidate.IsOnSide(PortSides.Top))
			{
				sides++;
			}
			if (candidate.IsOnSide(PortSides.Bottom))
			{
				sides++;
			}
			if (candidate.IsOnSide(PortSides.Right))
			{
				sides++;
			}
			if (candidate.IsOnSide(PortSides.Left))
			{
				sides++;
			}
			return sides;
		}

		/// <summary>
		/// Holds the target-side intervals and entry directions of one candidate, computed against
		/// owner.targetCell when the object is created.
		/// </summary>
		private sealed class CandidateInfo
		{
			internal readonly OrthogonalInterval[] Intervals;
			internal readonly Direction[] Directions;
			private readonly BendCostPathSearchExtension owner;

			internal CandidateInfo(BendCostPathSearchExtension owner, LayoutPortCandidate candidate, EdgePortCandidateAssignment requestData)
			{
				this.owner = owner;
				PointD? location;
				// Without a concrete location, GetInterval falls back to a whole side of the
				// target cell.
				if (!candidate.IsConcrete)
				{
					location = null;
				}
				else
				{
					location = requestData.vWqr(candidate, false);
				}
				int sideCount = CountSides(candidate);
				// Fills one slot per matching side, in the order Top, Bottom, Right, Left, so
				// Intervals[i] and Directions[i] always describe the same side.
				if (sideCount > 1)
				{
					Intervals = new OrthogonalInterval[sideCount];
					Directions = new Direction[sideCount];
					int index = 0;
					if (candidate.IsOnSide(PortSides.Top))
					{
						Intervals[index] = GetInterval(PortSides.Top, candidate.IsConcrete, location);
						Directions[index++] = Direction.Down;
					}
					if (candidate.IsOnSide(PortSides.Bottom))
					{
						Intervals[index] = GetInterval(PortSides.Bottom, candidate.IsConcrete, location);
						Directions[index++] = Direction.Up;
					}
					if (candidate.IsOnSide(PortSides.Right))
					{
						Intervals[index] = GetInterval(PortSides.Right, candidate.IsConcrete, location);
						Directions[index++] = Direction.Left;
					}
					if (candidate.IsOnSide(PortSides.Left))
					{
						Intervals[index] = GetInterval(PortSides.Left, candidate.IsConcrete, location);
						Directions[index++] = Direction.Right;
						return;
					}
				}
				else
				{
					// One side, or none matched, gives single-element arrays built from
					// candidate.Side and GetEntryDirection.
					Intervals = new OrthogonalInterval[] { GetInterval(candidate.Side, candidate.IsConcrete, location) };
					Directions = new Direction[] { GetEntryDirection(candidate) };
				}
			}

			/// <summary>
			/// A concrete location gives a zero-length interval at the port coordinate on the
			/// matching edge line of the target cell; otherwise the target cell's side interval is
			/// used. Sides not handled here give null.
			/// </summary>
			private OrthogonalInterval GetInterval(PortSides side, bool hasLocation, PointD? location)
			{
				if (hasLocation)
				{
					PointD point = location.Value;
					if (side == PortSides.Top)
					{
						return new OrthogonalInterval(point.X, point.X, owner.targetCell.MinY, false);
					}
					if (side == PortSides.Bottom)
					{
						return new OrthogonalInterval(point.X, point.X, owner.targetCell.MaxY, false);
					}
					if (side == PortSides.Right)
					{
						return new OrthogonalInterval(point.Y, point.Y, owner.targetCell.MaxX, true);
					}
					if (side == PortSides.Left)
					{
						return new OrthogonalInterval(point.Y, point.Y, owner.targetCell.MinX, true);
					}
				}
				else
				{
					if (side == PortSides.Top)
					{
						return owner.targetCell.GetSideInterval(PartitionCell.CellSide.Top);
					}
					if (side == PortSides.Bottom)
					{
						return owner.targetCell.GetSideInterval(PartitionCell.CellSide.Bottom);
					}
					if (side == PortSides.Right)
					{
						return owner.targetCell.GetSideInterval(PartitionCell.CellSide.Left);
					}
					if (side == PortSides.Left)
					{
						return owner.targetCell.GetSideInterval(PartitionCell.CellSide.Right);
					}
				}
				return null;
			}
		}
	}
}

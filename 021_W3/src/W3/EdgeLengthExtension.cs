/*
 * Adds an edge-length cost to the router's shortest-path search. Initialize takes the router's
 * grid for snapping. Each path request collects target segments on the combined target cell's
 * sides: one per port candidate side (a single point for concrete candidates), or all four sides
 * shortened by the corner margin. A move costs the Manhattan distance from the previous segment to
 * the delimited next segment, plus any U-turn detour, divided by GetMaxDistance and scaled by the
 * edge length cost. The previous segment is cached on each entrance. The heuristic uses the
 * shortest distance to any target segment, scaled the same way.
 */
#region Using directives

using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;

#endregion

namespace W3
{
	/// <summary>
	/// An extension implementation for <see cref="zaldaNia.Layout.Router.EdgeRouter"/> that takes edge length
	/// into account during calculation of the shortest path search.
	/// </summary>
	sealed class EdgeLengthExtension : zaldaNia.Layout.Router.PathSearchExtension
	{
		/// <summary>
		/// Reused across path requests; CollectTargetSegments clears it first, and CleanUp drops
		/// it.
		/// </summary>
		private ArrayList<zaldaNia.Layout.Router.OrthogonalInterval> targetSegments;
		/// <summary>
		/// May be null; every use checks it first, and without it nothing is snapped to grid lines.
		/// </summary>
		private fWp4 helper;

		/// <summary>
		/// Reset and set by CalculateAllCosts just before it calls the base implementation, and
		/// read by CalculateCosts, so it carries state from one to the other.
		/// </summary>
		private double uTurnLength;
		private double edgeLengthCost;

		protected internal override void CleanUp()
		{
			base.CleanUp();
			targetSegments = null;
			helper = null;
		}

		protected internal override void Initialize(zaldaNia.Layout.Router.PathSearchConfiguration configuration)
		{
			base.Initialize(configuration);
			helper = configuration.EdgeRouter.Grid;
			targetSegments = new ArrayList<zaldaNia.Layout.Router.OrthogonalInterval>();
		}

		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			edgeLengthCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.EdgeLengthCost;
			CollectTargetSegments(Context, targetSegments);
		}

		internal static void CollectTargetSegments(zaldaNia.Layout.Router.PathSearchContext context, ArrayList<zaldaNia.Layout.Router.OrthogonalInterval> targetSegments)
		{
			zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor descriptor = context.CurrentEdgeDescriptor;
			double navigationCornerMargin = descriptor.MinimumNodeCornerDistance;
			// The corner margin is applied only when both its cost and its distance are positive.
			bool useNavigationCornerMargin = descriptor.EdgeRouterCosts.MinimumNodeCornerDistanceCost > 0 && navigationCornerMargin > 0;

			zaldaNia.Layout.Router.PartitionCell targetCell = context.CombinedTargetCell;

			zaldaNia.Layout.Router.PathSearchRequest currentRequest = context.CurrentRequest;
			targetSegments.ClearAll();
			EdgePortCandidateAssignment scpc = currentRequest.GetPortCandidateInfo();
			IList<LayoutPortCandidate> portCandidates = scpc == null ? null : scpc.TWqx(false);
			if (portCandidates != null && !CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(portCandidates))
			{
				foreach (LayoutPortCandidate portCandidate in portCandidates)
				{
					// One candidate accepting any side throws away every segment collected so far,
					// which leads to the four-side fallback below.
					if (portCandidate.Side == PortSides.Any)
					{
						targetSegments.ClearAll();
						break;
					}

					zaldaNia.Layout.Router.OrthogonalInterval segment = targetCell.GetSideInterval(GetCellSide(portCandidate));
					if (portCandidate.IsConcrete)
					{
						// A concrete candidate yields a zero-length interval at its real position
						// on the side's line; a vertical side takes the point's Y and a horizontal
						// side takes its X.
						zaldaNia.Geometry.PointD actualLocation = scpc.vWqr(portCandidate, false);
						double value2 = segment.Vertical ? actualLocation.Y : actualLocation.X;
						targetSegments.Append(new zaldaNia.Layout.Router.OrthogonalInterval(value2, value2, segment.Location, segment.Vertical));
					}
					else
					{
						targetSegments.Append(ApplyCornerMargin(segment, useNavigationCornerMargin, navigationCornerMargin));
					}
				}
			}

			// Also reached when there is no port candidate assignment or its candidate list is
			// empty.
			if (targetSegments.IsEmpty()) // could be empty if all port candidate sides==Any and were cleared
			{
				zaldaNia.Layout.Router.OrthogonalInterval leftSegment = targetCell.GetSideInterval(zaldaNia.Layout.Router.PartitionCell.CellSide.Right);
				zaldaNia.Layout.Router.OrthogonalInterval rightSegment = targetCell.GetSideInterval(zaldaNia.Layout.Router.PartitionCell.CellSide.Left);
				zaldaNia.Layout.Router.OrthogonalInterval topSegment = targetCell.GetSideInterval(zaldaNia.Layout.Router.PartitionCell.CellSide.Top);
				zaldaNia.Layout.Router.OrthogonalInterval bottomSegment = targetCell.GetSideInterval(zaldaNia.Layout.Router.PartitionCell.CellSide.Bottom);
				targetSegments.Append(ApplyCornerMargin(topSegment, useNavigationCornerMargin, navigationCornerMargin));
				targetSegments.Append(ApplyCornerMargin(bottomSegment, useNavigationCornerMargin, navigationCornerMargin));
				targetSegments.Append(ApplyCornerMargin(rightSegment, useNavigationCornerMargin, navigationCornerMargin));
				targetSegments.Append(ApplyCornerMargin(leftSegment, useNavigationCornerMargin, navigationCornerMargin));
			}
		}
	
		/// <summary>
		/// The first matching side wins; Top maps to Top, Right to Left, Left to Right and Bottom
		/// to Bottom, and a candidate matching none of the listed sides throws
		/// NotSupportedException.
		/// </summary>
		private static zaldaNia.Layout.Router.PartitionCell.CellSide GetCellSide(LayoutPortCandidate candidate)
		{
			if (candidate.IsOnSide(PortSides.Top))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Top;
			}

			if (candidate.IsOnSide(PortSides.Right))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Left;
			}

			if (candidate.IsOnSide(PortSides.Left))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Right;
			}

			if (candidate.IsOnSide(PortSides.Bottom))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Bottom;
			}

			if (candidate.IsOnSide(PortSides.EndInFlow))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Bottom;
			}

			if (candidate.IsOnSide(PortSides.StartInFlow))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Top;
			}

			if (candidate.IsOnSide(PortSides.LeftInFlow))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Left;
			}

			if (candidate.IsOnSide(PortSides.RightInFlow))
			{
				return zaldaNia.Layout.Router.PartitionCell.CellSide.Right;
			}

			throw new System.NotSupportedException();
		}	

		private static zaldaNia.Layout.Router.OrthogonalInterval ApplyCornerMargin(zaldaNia.Layout.Router.OrthogonalInterval segment, bool useMargin, double margin)
		{
			// Example: side [0, 50] with margin 10 becomes [10, 40]; side [0, 15] with margin 10
			// is not longer than 20 and is kept whole.
			if (useMargin && segment.Size > 2*margin)
			{
				return new zaldaNia.Layout.Router.OrthogonalInterval(segment.Minimum + margin, segment.Maximum - margin, segment.Location, segment.Vertical);
			}
			return segment;
		}

		internal override void CalculateAllCosts(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell targetCell, zaldaNia.Layout.Router.OrthogonalInterval[] segmentIntervals, zaldaNia.Layout.Router.EdgeCellInfo[] segmentCells, double[] distances, double[] bends)
		{
			// Without an enter direction the method returns before the base call, so distances and
			// bends are left unchanged.
			if (!entrance.EnterDirection.HasValue)
			{
				return;
			}

			uTurnLength = 0;
			if (helper != null && segmentCells[0].Type == RoutingType.UTurn)
			{
				zaldaNia.Layout.Router.PartitionCell startCell = entrance.Cell;
				zaldaNia.Layout.Router.OrthogonalInterval startSegment = GetStartSegment(startCell, segmentIntervals[0].Vertical);
				if (helper.CoversGridLine(startSegment))
				{
					// The detour is counted twice, out and back; a snap distance of 4 adds 8.
					uTurnLength += 2 * helper.GetSnapDistance(segmentIntervals[0].Location, startSegment);
				}
			}

			base.CalculateAllCosts(entrance, targetCell, segmentIntervals, segmentCells, distances, bends);
		}

		protected override double CalculateCosts(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell targetCell, zaldaNia.Layout.Router.OrthogonalInterval segment, zaldaNia.Layout.Router.EdgeCellInfo targetSegmentInfo, double absoluteDistance)
		{
			double edgeLength = uTurnLength;

			// Starting from the previous segment rather than the entered interval measures length
			// along the narrowed path that the search has actually followed.
			zaldaNia.Layout.Router.OrthogonalInterval previousSegment = GetPreviousSegment(entrance);
			if (previousSegment != null)
			{
				zaldaNia.Layout.Router.OrthogonalInterval target = DelimitTarget(segment, previousSegment);
				edgeLength += previousSegment.ManhattanDistanceTo(target);
			}

			// Length is divided by the context's GetMaxDistance value before it is scaled by the cost; a
			// length of 40, GetMaxDistance 10 and cost 2 give 8.
			return edgeLength / Context.GetMaxDistance() * edgeLengthCost;
		}

		private zaldaNia.Layout.Router.OrthogonalInterval DelimitTarget(zaldaNia.Layout.Router.OrthogonalInterval targetSegment, zaldaNia.Layout.Router.OrthogonalInterval sourceSegment)
		{
			if (targetSegment.Vertical == sourceSegment.Vertical)
			{
				return DelimitParallel(sourceSegment, targetSegment);
			}
			return DelimitOrthogonal(sourceSegment, targetSegment);
		}

		/// <summary>
		/// Uses the interval cached on the entrance, or computes it through the chain of previous
		/// entrances and caches it. The first entrance has no predecessor and falls back to its
		/// EnterInterval, which is not cached.
		/// </summary>
		private zaldaNia.Layout.Router.OrthogonalInterval GetPreviousSegment(zaldaNia.Layout.Router.CellEntrance entrance)
		{
			zaldaNia.Layout.Router.OrthogonalInterval previousSegment = entrance.GetAuxiliaryInterval();
			if (previousSegment == null)
			{
				previousSegment = CalculatePreviousSegment(entrance);
				if (previousSegment != null)
				{
					entrance.SetAuxiliaryInterval(previousSegment);
				}
				else
				{
					previousSegment = entrance.EnterInterval;
				}
			}
			return previousSegment;
		}

		private zaldaNia.Layout.Router.OrthogonalInterval CalculatePreviousSegment(zaldaNia.Layout.Router.CellEntrance entrance)
		{
			zaldaNia.Layout.Router.CellEntrance e = entrance.PreviousEntrance;
			// The recursion walks back only until it finds a cached entrance, so later calls stay
			// short.
			zaldaNia.Layout.Router.OrthogonalInterval previousSegment = e != null ? GetPreviousSegment(e) : null;
			// Projecting the predecessor's segment onto this entrance's interval narrows the
			// interval to the part reachable from where the path came.
			return previousSegment != null ? DelimitTarget(entrance.EnterInterval, previousSegment) : null;
		}

		protected internal override double CalculateHeuristicCosts(zaldaNia.Layout.Router.CellEntrance entrance)
		{
			double minDistance = 0;

			// With no target segments the heuristic stays 0.
			if (!targetSegments.IsEmpty())
			{
				minDistance = double.MaxValue;
				zaldaNia.Layout.Router.OrthogonalInterval entranceSegment = GetPreviousSegment(entrance);
				for (int i = 0; i < targetSegments.Size(); i++)
				{
					zaldaNia.Layout.Router.OrthogonalInterval target = targetSegments.Get(i);
					double manhatten = entranceSegment.ManhattanDistanceTo(target);
					if (manhatten < minDistance)
					{
						minDistance = manhatten;
					}
				}
			}
			return minDistance / Context.GetMaxDistance() * edgeLengthCost;
		}
	
		private zaldaNia.Layout.Router.OrthogonalInterval DelimitParallel(zaldaNia.Layout.Router.OrthogonalInterval source, zaldaNia.Layout.Router.OrthogonalInterval target)
		{
			// Parallel segments share a line direction, so the result keeps the target's location
			// and orientation.
			double location = target.Location; // the normal distance is zero
			bool vertical = target.Vertical;
			if (source.Size == 0)
			{
				// source is a point: create point target on nearest position possible
				double t = target.Range.GetClosest(source.Minimum);
				if (helper != null && helper.CoversGridLine(target))
				{
					t = helper.Snap(t, target);
				}
				return new zaldaNia.Layout.Router.OrthogonalInterval(t, t, location, vertical);
			}
			zaldaNia.Layout.Router.Interval overlap;
			zaldaNia.Layout.Router.Interval sourceRange = source.Range;
			zaldaNia.Layout.Router.Interval targetRange = target.Range;
			overlap = zaldaNia.Layout.Router.Interval.CalculateIntersection(sourceRange, targetRange);
			if (overlap == null)
			{
				// source is real segment but not overlapping with target, use nearest point
				// by projecting source bound onto target segment
				double t = source.Minimum > target.Maximum ? source.Minimum : source.Maximum;
				t = target.Range.GetClosest(t);
				if (helper != null && helper.CoversGridLine(target))
				{
					t = helper.Snap(t, target);
				}
				return new zaldaNia.Layout.Router.OrthogonalInterval(t, t, location, vertical);
			}
			else
			{
				// source is a real segment, use overlap part as delimited target
				if (helper != null)
				{
					// The grid's inner interval of the overlap is used first; if there is none,
					// the code falls back to a snapped point at the source minimum, or else to the
					// raw overlap.
					zaldaNia.Layout.Router.Interval overlap2 = helper.GetInnerInterval(overlap, !vertical);
					if (overlap2 != null)
					{
						return new zaldaNia.Layout.Router.OrthogonalInterval(overlap2, location, vertical);
					}
					else if (helper.CoversGridLine(target))
					{
						double t = helper.Snap(source.Minimum, target);
						return new zaldaNia.Layout.Router.OrthogonalInterval(t, t, location, vertical);
					}
					else
					{
						return new zaldaNia.Layout.Router.OrthogonalInterval(overlap, location, vertical);
					}
				}
				return new zaldaNia.Layout.Router.OrthogonalInterval(overlap, location, vertical);
			}
		}

		private zaldaNia.Layout.Router.OrthogonalInterval DelimitOrthogonal(zaldaNia.Layout.Router.OrthogonalInterval source, zaldaNia.Layout.Router.OrthogonalInterval target)
		{
			// Example: a source line at location 30 against a target range [0, 20] gives the point
			// 20.
			double delimitedValue = target.Range.GetClosest(source.Location);
			if (helper != null && helper.CoversGridLine(target))
			{
				delimitedValue = helper.Snap(delimitedValue, target);
			}
			return new zaldaNia.Layout.Router.OrthogonalInterval(delimitedValue, delimitedValue, target.Location, target.Vertical);
		}

		private zaldaNia.Layout.Router.OrthogonalInterval GetStartSegment(zaldaNia.Layout.Router.PartitionCell cell, bool vertical)
		{
			// A vertical first segment measures against the cell's Right side and any other
			// against its Top side.
			zaldaNia.Layout.Router.PartitionCell.CellSide start = vertical ? zaldaNia.Layout.Router.PartitionCell.CellSide.Right : zaldaNia.Layout.Router.PartitionCell.CellSide.Top;
			return cell.GetSideInterval(start);
		}
	}
}

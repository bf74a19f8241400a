/*
 * Adds a cost for route segments that run against the allowed direction of travel between source
 * and target, so an edge with a monotonic path restriction is pushed toward routes that keep
 * heading toward its target. InitializeCurrentPathRequest decides per edge whether the restriction
 * is active. If it is, it caches the allowed directions first and then the source and target port
 * directions, in that order because GetPortDirections reads allowedDirections. CalculateCosts
 * charges the violations counted over a cell's direction sequence. CalculateHeuristicCosts
 * estimates the violations still ahead from where the entrance lies relative to the combined
 * target cell, and CleanUp and ResetState drop the cached per-edge state.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
namespace W3
{
	internal sealed class MonotonicPathExtension : PathSearchExtension
	{
		/// <summary>
		/// Cost charged per counted violation; a value of zero or less disables the extension for
		/// the current edge.
		/// </summary>
		private double monotonyViolationCost;
		private MonotonicPathRestrictions restriction;
		private bool enabled;
		private PartitionCell targetCell;
		/// <summary>
		/// Directions a segment may take without a violation; an axis that is not restricted
		/// contributes both of its directions.
		/// </summary>
		private ISet<Direction> allowedDirections;
		/// <summary>
		/// Distinct source port directions, or empty when ports impose nothing. Because
		/// GetPortDirections returns empty as soon as one port direction is allowed, a nonempty
		/// list means every listed direction is disallowed.
		/// </summary>
		private IList<Direction> sourceDirections;
		/// <summary>
		/// Same as sourceDirections for the target ports, whose directions pass through KPz.MO2
		/// first.
		/// </summary>
		private IList<Direction> targetDirections;
		protected internal override void CleanUp()
		{
			ResetState();
			base.CleanUp();
		}
		private void ResetState()
		{
			targetCell = null;
			allowedDirections = null;
			sourceDirections = null;
			targetDirections = null;
		}
		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = Context.CurrentEdgeDescriptor;
			restriction = edgeRouterEdgeDescriptor.MonotonicPathRestriction;
			monotonyViolationCost = edgeRouterEdgeDescriptor.EdgeRouterCosts.MonotonyViolationCost;
			// A self-loop, a None restriction or a non-positive cost leaves the extension disabled
			// with its caches cleared.
			enabled = monotonyViolationCost > 0.0 && restriction != MonotonicPathRestrictions.None && !Context.CurrentEdge.SelfLoop;
			if (enabled)
			{
				targetCell = Context.CombinedTargetCell;
				// Must run before the two GetPortDirections calls, which test each port direction
				// against this set.
				allowedDirections = CalculateAllowedDirections();
				sourceDirections = GetPortDirections(start: true);
				targetDirections = GetPortDirections(start: false);
				return;
			}
			ResetState();
		}
		/// <summary>
		/// The first cell (no previous edge cell info) and cells of type End or Bending count
		/// violations over their directions, from index 0 on the first cell and from index 1
		/// otherwise. A UTurn whose enter interval overlaps the entrance's within 1e-6 costs one
		/// violation flat. Any other cell counts from index 1. A charge is waived only for an
		/// unrestricted entrance when source port directions exist.
		/// </summary>
		protected override double CalculateCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval enterInterval, EdgeCellInfo nextEdgeCellInfo, double exitLocation)
		{
			bool flag = entrance.PreviousEdgeCellInfo == null;
			RoutingType type = nextEdgeCellInfo.Type;
			bool flag2 = type == RoutingType.End || type == RoutingType.Bending;
			double num = 0.0;
			if (flag || flag2)
			{
				Direction[] directions = nextEdgeCellInfo.GetDirections();
				int startIndex = (!flag) ? 1 : 0;
				int num2 = CountViolations(directions, startIndex);
				// Example: cost 5, two violations and no source port directions gives 10.
				if (num2 > 0 && (CollectionUtil.IsNullOrEmpty(sourceDirections) || !IsExemptEntrance(entrance)))
				{
					num = monotonyViolationCost * (double)num2;
				}
			}
			else if (nextEdgeCellInfo.Type == RoutingType.UTurn && enterInterval.Intersects(entrance.EnterInterval, 1E-06))
			{
				num = monotonyViolationCost;
			}
			else
			{
				Direction[] directions2 = nextEdgeCellInfo.GetDirections();
				int num3 = CountViolations(directions2, 1);
				if (num3 > 0 && (CollectionUtil.IsNullOrEmpty(sourceDirections) || !IsExemptEntrance(entrance)))
				{
					num = monotonyViolationCost * (double)num3;
				}
			}
			return num;
		}
		/// <summary>
		/// When disabled the cost arrays are left untouched, so this extension adds nothing.
		/// </summary>
		internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] enterIntervals, EdgeCellInfo[] nextEdgeCellInfos, double[] costs, double[] maxCosts)
		{
			if (enabled)
			{
				base.CalculateAllCosts(entrance, nextCell, enterIntervals, nextEdgeCellInfos, costs, maxCosts);
			}
		}
		/// <summary>
		/// Takes the directions still required to reach the target cell, drops the direction the
		/// previous cell was left by, and keeps those not allowed. One disallowed direction is
		/// charged when other required directions remain or when it is not a target port direction,
		/// doubled when target port directions exist but exclude it. Example: cost 3, disallowed
		/// [Up], target directions [Down] gives 6. Two give one violation. None gives one violation
		/// only if target port directions exist, since all of them are disallowed.
		/// </summary>
		protected internal override double CalculateHeuristicCosts(CellEntrance entrance)
		{
			if (!enabled)
			{
				return 0.0;
			}
			// This exemption matches the waiver in CalculateCosts: it applies only when source
			// port directions exist.
			if (IsExemptEntrance(entrance) && !CollectionUtil.IsNullOrEmpty(sourceDirections))
			{
				return 0.0;
			}
			double num = 0.0;
			List<Direction> list = GetRequiredDirections(entrance, targetCell);
			EdgeCellInfo previousEdgeCellInfo = entrance.PreviousEdgeCellInfo;
			if (previousEdgeCellInfo != null)
			{
				Direction? exitDirection = previousEdgeCellInfo.ExitDirection;
				list.RemoveAll((Direction o) => exitDirection.Equals(o));
			}
			List<Direction> list2 = new List<Direction>(2);
			foreach (Direction item in list)
			{
				if (!allowedDirections.Contains(item))
				{
					list2.Add(item);
				}
			}
			switch (list2.Count)
			{
				case 1:
				{
					bool flag = !targetDirections.Contains(list2[0]);
					if (list.Count > 1 || flag)
					{
						num = (flag && !CollectionUtil.IsNullOrEmpty(targetDirections)) ? (2.0 * monotonyViolationCost) : monotonyViolationCost;
					}
					break;
				}
				case 2:
					num = monotonyViolationCost;
					break;
				default:
					if (!CollectionUtil.IsNullOrEmpty(targetDirections))
					{
						num = monotonyViolationCost;
					}
					break;
			}
			return num;
		}
		/// <summary>
		/// When KPz.YOg holds for the enter direction, the interval's Location is tested against
		/// the cell's X range and its Minimum and Maximum against the Y range; otherwise the axes
		/// swap. Example: Location 10 with cell MinX 20 adds Right. The enter direction is appended
		/// last unless already present, so it never appears twice.
		/// </summary>
		private List<Direction> GetRequiredDirections(CellEntrance entrance, PartitionCell cell)
		{
			List<Direction> list = new List<Direction>(2);
			if (KPz.YOg(entrance.EnterDirection.Value))
			{
				double location = entrance.EnterInterval.Location;
				if (location < cell.MinX)
				{
					list.Add(Direction.Right);
				}
				else if (location > cell.MaxX)
				{
					list.Add(Direction.Left);
				}
				if (entrance.EnterInterval.Minimum > cell.MaxY)
				{
					list.Add(Direction.Up);
				}
				else if (entrance.EnterInterval.Maximum < cell.MinY)
				{
					list.Add(Direction.Down);
				}
			}
			else
			{
				double location2 = entrance.EnterInterval.Location;
				if (location2 < cell.MinY)
				{
					list.Add(Direction.Down);
				}
				else if (location2 > cell.MaxY)
				{
					list.Add(Direction.Up);
				}
				if (entrance.EnterInterval.Minimum > cell.MaxX)
				{
					list.Add(Direction.Left);
				}
				else if (entrance.EnterInterval.Maximum < cell.MinX)
				{
					list.Add(Direction.Right);
				}
			}
			if (!list.Contains(entrance.EnterDirection.Value))
			{
				list.Add(entrance.EnterDirection.Value);
			}
			return list;
		}
		/// <summary>
		/// Collects distinct directions in candidate order. An empty result means the ports add no
		/// constraint: there are no candidates, one has side Any, or one already points in an
		/// allowed direction.
		/// </summary>
		private IList<Direction> GetPortDirections(bool start)
		{
			IList<LayoutPortCandidate> allowedSourcePorts = Context.CurrentRequest.GetPortCandidateInfo().TWqx(start);
			if (allowedSourcePorts == null || CollectionUtil.IsNullOrEmpty(allowedSourcePorts))
			{
				return YList<Direction>.EmptyList;
			}
			HashSet<Direction> hashSet = new HashSet<Direction>();
			List<Direction> l = new List<Direction>(2);
			foreach (LayoutPortCandidate item in allowedSourcePorts)
			{
				if (item.Side == PortSides.Any)
				{
					return YList<Direction>.EmptyList;
				}
				Direction direction = ((!start) ? KPz.MO2(ToDirection(item)) : ToDirection(item));
				if (allowedDirections.Contains(direction))
				{
					return YList<Direction>.EmptyList;
				}
				if (hashSet.Add(direction))
				{
					l.Add(direction);
				}
			}
			return l;
		}
		/// <summary>
		/// Sides are tested as Top, Bottom, Right, Left, and the first match wins. A candidate on
		/// none of them throws ArgumentException.
		/// </summary>
		private static Direction ToDirection(LayoutPortCandidate portCandidate)
		{
			if (portCandidate.IsOnSide(PortSides.Top))
			{
				return Direction.Up;
			}
			if (portCandidate.IsOnSide(PortSides.Bottom))
			{
				return Direction.Down;
			}
			if (portCandidate.IsOnSide(PortSides.Right))
			{
				return Direction.Right;
			}
			if (portCandidate.IsOnSide(PortSides.Left))
			{
				return Direction.Left;
			}
			throw new ArgumentException(string.Concat(portCandidate, "not allowed"));
		}
		private static bool IsExemptEntrance(CellEntrance entrance)
		{
			return !entrance.IsRestricted();
		}
		/// <summary>
		/// Under Horizontal or Both, Right is allowed when the source's left edge is left of the
		/// target's right edge, and Left when the target's left edge is left of the source's right
		/// edge. Example: source X 0, width 10 and target X 50, width 10 give 0 &lt; 60, so Right;
		/// 50 &lt; 10 fails, so Left is a violation. Overlapping ranges allow both. The vertical
		/// axis works the same with Y, Down and Up.
		/// </summary>
		private ISet<Direction> CalculateAllowedDirections()
		{
			ISet<Direction> set = new HashSet<Direction>();
			PathSearchRequest currentRequest = Context.CurrentRequest;
			RectD bounds = currentRequest.Source.Bounds;
			RectD bounds2 = currentRequest.Target.Bounds;
			if (restriction == MonotonicPathRestrictions.Horizontal || restriction == MonotonicPathRestrictions.Both)
			{
				if (bounds.X < bounds2.X + bounds2.Width)
				{
					set.Add(Direction.Right);
				}
				if (bounds2.X < bounds.X + bounds.Width)
				{
					set.Add(Direction.Left);
				}
			}
			else
			{
				set.Add(Direction.Left);
				set.Add(Direction.Right);
			}
			if (restriction == MonotonicPathRestrictions.Vertical || restriction == MonotonicPathRestrictions.Both)
			{
				if (bounds.Y < bounds2.Y + bounds2.Height)
				{
					set.Add(Direction.Down);
				}
				if (bounds2.Y < bounds.Y + bounds.Height)
				{
					set.Add(Direction.Up);
				}
			}
			else
			{
				set.Add(Direction.Down);
				set.Add(Direction.Up);
			}
			return set;
		}
		/// <summary>
		/// Each disallowed entry from startIndex is one violation, and allowed entries are tallied
		/// by Direction value, which must be 0 to 3. For each restricted axis the smaller tally of
		/// its paired slots is added: 0 and 2 for vertical, 1 and 3 for horizontal. Example:
		/// horizontal tallies of 2 and 1 plus one disallowed entry give 2.
		/// </summary>
		private int CountViolations(Direction[] directions, int startIndex)
		{
			int num = 0;
			int[] array = new int[4];
			for (int i = startIndex; i < directions.Length; i++)
			{
				if (allowedDirections.Contains(directions[i]))
				{
					array[(int)directions[i]]++;
				}
				else
				{
					num++;
				}
			}
			if (restriction == MonotonicPathRestrictions.Vertical || restriction == MonotonicPathRestrictions.Both)
			{
				num += Math.Min(array[0], array[2]);
			}
			if (restriction == MonotonicPathRestrictions.Horizontal || restriction == MonotonicPathRestrictions.Both)
			{
				num += Math.Min(array[1], array[3]);
			}
			return num;
		}
	}
}

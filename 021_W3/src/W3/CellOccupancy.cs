/*
 * Tracks, for one partition cell, the edge segments routed through it and answers whether new
 * orthogonal intervals can still pass at the required spacing. A Registration inserts the segments
 * of an EdgeCellInfo into two sorted SegmentEntry lists, updates the per-side extents and
 * invalidates the cached blocked-interval lists. Neighboring cells read those extents through
 * GetAttachedData to narrow their own bounds, and an extent that reaches past this cell marks the
 * bounds of the cells across it dirty. ArePassable and ArePassableWith refresh the bounds lazily,
 * rebuild the blocked intervals by packing segments minimumDistance apart from both ends of the
 * range, and test each interval against the result.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Sides are numbered 0 = MinX, 1 = MinY, 2 = MaxX, 3 = MaxY, so sides 0 and 1 are minimum
	/// sides and Opposite pairs 0 with 2 and 1 with 3. Every per-side array and list below is
	/// indexed this way.
	/// </summary>
	internal sealed class CellOccupancy
	{
		private readonly PartitionCell cell;
		private readonly fWp4 grid;

		/// <summary>
		/// Holds entries built from segments that are not vertical, while horizontalSegments holds
		/// those from vertical ones, as Registration.Insert routes them. Both stay sorted by
		/// InsertSorted and are null until first requested.
		/// </summary>
		private YList<SegmentEntry> verticalSegments;
		private YList<SegmentEntry> horizontalSegments;

		/// <summary>
		/// Spacing kept between segments, rounded up to a whole number of grid steps when a grid
		/// exists.
		/// </summary>
		private readonly double minimumDistance;
		/// <summary>
		/// Sorted, disjoint intervals along x read by IsPassable for horizontal intervals; rebuilt
		/// from horizontalSegments whenever the valid flag is false.
		/// </summary>
		private YList<zaldaNia.Layout.Router.Interval> horizontalBlocked;
		private bool horizontalBlockedValid;
		private YList<zaldaNia.Layout.Router.Interval> verticalBlocked;
		private bool verticalBlockedValid;
		/// <summary>
		/// Per side, how far this cell's segments plus minimumDistance reach, read by neighboring
		/// cells in UpdateBound. Minimum sides start at double.MinValue and maximum sides at
		/// double.MaxValue, so an empty cell narrows nothing.
		/// </summary>
		private readonly double[] extents = new[]
		                                    	{
		                                    		double.MinValue,
		                                    		double.MinValue,
		                                    		double.MaxValue,
		                                    		double.MaxValue
		                                    	};
		/// <summary>
		/// The cell's own rectangle narrowed by the neighbors' extents. A side is recomputed only
		/// while its dirty flag is set, and all four start dirty.
		/// </summary>
		private readonly double[] bounds;
		private readonly bool[] boundDirty = new[] {true, true, true, true};
		/// <summary>
		/// Cells beside this one, indexed by side; null until first needed and then cached. A side
		/// without neighbors stays null.
		/// </summary>
		private ArrayList<object>[] neighbors;
		/// <summary>
		/// Both stay null until the first Registration is inserted or registered.
		/// </summary>
		private YList<EdgeCellInfo> edgeCellInfos;
		private ArrayList<Registration> registrations;

		internal CellOccupancy(PartitionCell cell, double distance, fWp4 grid)
		{
			this.cell = cell;
			this.grid = grid;
			// Rounds distance up to a multiple of the grid spacing, e.g. spacing 10 and distance
			// 12 give 10 × ceil(1.2) = 20; without a grid the distance is used as is.
			minimumDistance = (((grid != null) ? (grid.GetSpacing()*Math.Ceiling(distance/grid.GetSpacing())) : distance));
			bounds = new[] {cell.MinX, cell.MinY, cell.MaxX, cell.MaxY};
		}

		internal YList<SegmentEntry> GetVerticalSegments()
		{
			if ((verticalSegments == null))
			{
				verticalSegments = new YList<SegmentEntry>();
			}
			return verticalSegments;
		}

		internal YList<SegmentEntry> GetHorizontalSegments()
		{
			if ((horizontalSegments == null))
			{
				horizontalSegments = new YList<SegmentEntry>();
			}
			return horizontalSegments;
		}

		/// <summary>
		/// Maps a side to the one across the cell: 0 with 2, 1 with 3.
		/// </summary>
		private static int Opposite(int side)
		{
			return (side + 2)%4;
		}

		private static bool IsMinSide(int side)
		{
			return side <= 1;
		}

		/// <summary>
		/// True for sides 1 and 3, the ones measured along y.
		/// </summary>
		private static bool IsYSide(int side)
		{
			if (side != 1)
			{
				return side == 3;
			}
			return true;
		}

		/// <summary>
		/// Collects every cell intersecting this rectangle grown by minimumDistance on all sides
		/// and files each under the side it lies beyond. A corner cell lies beyond two sides and is
		/// listed under both, while one overlapping this cell on both axes is listed under none.
		/// </summary>
		private ArrayList<object>[] GetNeighbors()
		{
			if (neighbors == null)
			{
				neighbors = new ArrayList<object>[4];
				var area = new RectD(cell.MinX - minimumDistance, cell.MinY - minimumDistance, cell.Width + 2.0*minimumDistance, cell.Height + 2.0*minimumDistance);
				ArrayList<PartitionCell> cells = FindCells(area);
				for (int i = 0; i < cells.Size(); i++)
				{
					PartitionCell other = cells.Get(i);
					if (cell != other)
					{
						if (cell.MinX >= other.MaxX)
						{
							AddNeighbor(other, 0);
						}
						if (cell.MaxX <= other.MinX)
						{
							AddNeighbor(other, 2);
						}
						if (cell.MinY >= other.MaxY)
						{
							AddNeighbor(other, 1);
						}
						if (cell.MaxY <= other.MinY)
						{
							AddNeighbor(other, 3);
						}
					}
				}
			}
			return neighbors;
		}

		/// <summary>
		/// Uses FindFinalIntersectingCells for an ObstaclePartition and otherwise copies
		/// GetIntersectingCells into a new list.
		/// </summary>
		private ArrayList<PartitionCell> FindCells(RectD area)
		{
			if ((cell.Partition is ObstaclePartition))
			{
				return ((ObstaclePartition) cell.Partition).FindFinalIntersectingCells(area);
			}
			return new ArrayList<PartitionCell>((ICollection<PartitionCell>) cell.Partition.GetIntersectingCells(area));
		}

		private void AddNeighbor(PartitionCell neighbor, int side)
		{
			ArrayList<object> sideNeighbors = neighbors[side];
			if (sideNeighbors == null)
			{
				neighbors[side] = sideNeighbors = new ArrayList<object>();
			}
			sideNeighbors.Append(neighbor);
		}

		/// <summary>
		/// Reads one edge of a cell by side number; any side other than 0, 1 or 2 yields MaxY.
		/// </summary>
		private double GetBound(PartitionCell partitionCell, int side)
		{
			switch (side)
			{
					case 0:
						return partitionCell.MinX;
					case 1:
						return partitionCell.MinY;
					case 2:
						return partitionCell.MaxX;
					default:
						return partitionCell.MaxY;
			}
		}

		public YList<EdgeCellInfo> GetEdgeCellInfos()
		{
			return edgeCellInfos;
		}

		private void SetEdgeCellInfos(YList<EdgeCellInfo> infos)
		{
			edgeCellInfos = infos;
		}

		public ArrayList<Registration> GetRegistrations()
		{
			return registrations;
		}

		private void SetRegistrations(ArrayList<Registration> list)
		{
			registrations = list;
		}

		/// <summary>
		/// Tests a batch of intervals that all share the orientation of the first, so the array
		/// must not be empty. The cached blocked list for that orientation is rebuilt only after a
		/// bound changed or a segment was added or removed. A null ignoreGrid means every interval
		/// is snapped to the grid.
		/// </summary>
		public bool[] ArePassable(OrthogonalInterval[] intervals, bool[] ignoreGrid)
		{
			var result = new bool[intervals.Length];
			bool horizontal = !intervals[0].Vertical;
			UpdateBounds(horizontal);
			if (horizontal && !horizontalBlockedValid)
			{
				BuildBlocked(new zaldaNia.Layout.Router.Interval(bounds[0], bounds[2]), true);
			}
			else if (!horizontal && !verticalBlockedValid)
			{
				BuildBlocked(new zaldaNia.Layout.Router.Interval(bounds[1], bounds[3]), false);
			}
			for (int i = 0; i < intervals.Length; i++)
			{
				YList<zaldaNia.Layout.Router.Interval> blocked = (horizontal ? horizontalBlocked : verticalBlocked);
				bool unsnapped = ignoreGrid != null && ignoreGrid[i];
				result[i] = IsPassable(intervals[i], blocked, unsnapped);
			}
			return result;
		}

		/// <summary>
		/// Answers the same question as ArePassable as if the additional intervals of matching
		/// orientation were routed here too. It inserts them into a new list initialised from the
		/// stored segments and builds a separate blocked list instead of touching the cached one.
		/// </summary>
		internal bool[] ArePassableWith(OrthogonalInterval[] intervals, bool[] ignoreGrid, ArrayList<OrthogonalInterval> additional)
		{
			bool vertical = intervals[0].Vertical;
			YList<SegmentEntry> segments = vertical ? verticalSegments : horizontalSegments;
			var segmentsCopy = segments != null ? new YList<SegmentEntry>(segments) : new YList<SegmentEntry>();
			for (int i = 0; i < additional.Size(); i++)
			{
				OrthogonalInterval interval = additional.Get(i);

				if (interval.Vertical == vertical)
				{
					InsertSorted(new SegmentEntry(interval, grid), segmentsCopy);
				}
			}
			// Refreshing the bounds here can still invalidate the cached blocked list of that
			// axis, which ArePassable then rebuilds.
			UpdateBounds(!vertical);
			var range = vertical ? new zaldaNia.Layout.Router.Interval(bounds[1], bounds[3]) : new zaldaNia.Layout.Router.Interval(bounds[0], bounds[2]);
			var blocked = new YList<zaldaNia.Layout.Router.Interval>();
			CollectBlocked(blocked, range, segmentsCopy, !vertical);
			var result = new bool[intervals.Length];
			for (int j = 0; j < intervals.Length; j++)
			{
				bool unsnapped = ignoreGrid != null && ignoreGrid[j];
				result[j] = IsPassable(intervals[j], blocked, unsnapped);
			}
			return result;
		}

		/// <summary>
		/// Snaps the range inward to the grid unless told not to, clips it to the current bounds
		/// and scans the sorted blocked list. The first block ending after the clipped start
		/// decides, and it blocks only if it starts before and ends after the clipped range:
		/// clipped [10, 20] fails against [5, 25] but passes against [12, 30]. A null snapped range
		/// or an empty clip is never passable.
		/// </summary>
		private bool IsPassable(OrthogonalInterval interval, YList<zaldaNia.Layout.Router.Interval> blocked, bool ignoreGrid)
		{
			bool horizontal = !interval.Vertical;
			zaldaNia.Layout.Router.Interval range = ((grid != null && !ignoreGrid) ? grid.GetInnerInterval(interval.Range, horizontal) : interval.Range);
			if (range == null)
			{
				return false;
			}
			double min = Math.Max(range.Minimum, horizontal ? bounds[0] : bounds[1]);
			double max = Math.Min(range.Maximum, horizontal ? bounds[2] : bounds[3]);
			if (min > max)
			{
				return false;
			}
			for (ListCell<zaldaNia.Layout.Router.Interval> listCell = blocked.FirstCell; listCell != null; listCell = listCell.Next)
			{
				zaldaNia.Layout.Router.Interval block = listCell.Info;
				if (block.Maximum > min)
				{
					return !(block.Minimum < min && block.Maximum > max);
				}
			}
			return true;
		}

		/// <summary>
		/// Calls UpdateBound for the axis's minimum side and, only if that reports no change, for
		/// its maximum side. A reported change clears that axis's blocked list so that ArePassable
		/// rebuilds it.
		/// </summary>
		private void UpdateBounds(bool horizontal)
		{
			if (horizontal)
			{
				if (UpdateBound(0) || UpdateBound(2))
				{
					InvalidateBlocked(true);
					return;
				}
			}
			else if (UpdateBound(1) || UpdateBound(3))
			{
				InvalidateBlocked(false);
			}
		}

		/// <summary>
		/// A list that was never built is left null, since its valid flag is still false.
		/// </summary>
		internal void InvalidateBlocked(bool horizontal)
		{
			if (horizontal)
			{
				if (horizontalBlocked != null)
				{
					horizontalBlocked.Clear();
					horizontalBlockedValid = false;
					return;
				}
			}
			else if (verticalBlocked != null)
			{
				verticalBlocked.Clear();
				verticalBlockedValid = false;
			}
		}

		/// <summary>
		/// For a dirty side, starts from the cell's own edge and moves it inward past each
		/// neighbor's extent on that side, taking the largest for a minimum side and the smallest
		/// for a maximum side. For example, MinX 0 with neighbor extents 4 and 7 gives 7. Returns
		/// true and clears the dirty flag only when the stored bound changes.
		/// </summary>
		private bool UpdateBound(int side)
		{
			if (boundDirty[side])
			{
				double bound = this.GetBound(cell, side);
				ArrayList<object> sideNeighbors = GetNeighbors()[side];
				if (sideNeighbors != null)
				{
					for (int i = 0; i < sideNeighbors.Size(); i++)
					{
						double extent = ((PartitionCell) sideNeighbors.Get(i)).GetAttachedData().extents[side];
						if (IsMinSide(side))
						{
							bound = Math.Max(bound, extent);
						}
						else
						{
							bound = Math.Min(bound, extent);
						}
					}
				}
				if (bounds[side] != bound)
				{
					bounds[side] = bound;
					boundDirty[side] = false;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Inserts the info's segments into this cell first, then records the registration under
		/// key.
		/// </summary>
		public void Add(EdgeCellInfo info, object key, LayoutGraph graph)
		{
			var registration = new Registration(this, info);
			registration.Insert();
			Register(registration, key, graph);
		}

		/// <summary>
		/// Stops when the graph context holds no mapper under EdgeRouter.SelectionDataKey.
		/// Otherwise the registration is appended both to the key's list, created on first use, and
		/// to this cell's registrations.
		/// </summary>
		private void Register(Registration registration, object key, LayoutGraph graph)
		{
			var map = graph.Context.GetData<IMapper<object, List<Registration>>>(zaldaNia.Layout.Router.EdgeRouter.SelectionDataKey);
			if (map == null)
			{
				return;
			}
			if (GetRegistrations() == null)
			{
				SetRegistrations(new ArrayList<Registration>());
			}
			List<Registration> list = map[key];
			if (list == null)
			{
				list = new List<Registration>(5);
				map[key] = list;
			}
			list.Add(registration);
			GetRegistrations().Append(registration);
		}

		/// <summary>
		/// Orders entries by range maximum, ties by range minimum, and places a new entry after any
		/// equal ones, e.g. inserting [1, 8] into [0, 5], [2, 8] yields [0, 5], [1, 8], [2, 8].
		/// Returns the new node so that Registration can unlink it directly.
		/// </summary>
		internal ListCell<SegmentEntry> InsertSorted(SegmentEntry entry, YList<SegmentEntry> list)
		{
			zaldaNia.Layout.Router.Interval range = entry.Range;
			double min = range.Minimum;
			double max = range.Maximum;
			var current = list.FirstCell;
			zaldaNia.Layout.Router.Interval currentRange = ((current != null) ? current.Info.Range : null);
			while (currentRange != null && (currentRange.Maximum < max || (currentRange.Maximum == max && currentRange.Minimum <= min)))
			{
				current = current.Next;
				currentRange = ((current != null) ? current.Info.Range : null);
			}
			ListCell<SegmentEntry> result;
			if (current != null)
			{
				result = list.InsertBefore(entry, current);
			}
			else
			{
				result = list.AddLast(entry);
			}
			return result;
		}

		/// <summary>
		/// Sides 1 and 3 read verticalSegments, sides 0 and 2 horizontalSegments. A minimum side
		/// gets the smallest range maximum and a maximum side the largest range minimum. Without
		/// entries, the start value double.MaxValue or double.MinValue is returned.
		/// </summary>
		internal double GetSegmentExtreme(int side)
		{
			bool ySide = IsYSide(side);
			bool minSide = IsMinSide(side);
			double extreme = (minSide ? double.MaxValue : double.MinValue);
			YList<SegmentEntry> segments = ySide ? verticalSegments : horizontalSegments;
			if (segments != null)
			{
				for (ListCell<SegmentEntry> listCell = segments.FirstCell; listCell != null; listCell = listCell.Next)
				{
					SegmentEntry entry = listCell.Info;
					if (minSide)
					{
						extreme = Math.Min(extreme, entry.Range.Maximum);
					}
					else
					{
						extreme = Math.Max(extreme, entry.Range.Minimum);
					}
				}
			}
			return extreme;
		}

		/// <summary>
		/// Without force, a minimum side's extent only increases and a maximum side's only
		/// decreases; with force, any different value is stored. Cells across the cell are marked
		/// dirty only when the old or new extent passes the cell's opposite edge, e.g. side 0 set
		/// to 105 on a cell with MaxX 100.
		/// </summary>
		internal void UpdateExtent(int side, double value, bool force)
		{
			double previous = extents[side];
			if (((force && value != previous) || (!force && (IsMinSide(side) ? (value > previous) : (value < previous)))))
			{
				extents[side] = value;
				double oppositeBound = GetBound(cell, Opposite(side));
				int sign = (IsMinSide(side) ? 1 : - 1);
				if (((sign*oppositeBound < sign*previous) || (sign*oppositeBound < sign*value)))
				{
					MarkNeighborsDirty(side);
				}
			}
		}

		/// <summary>
		/// Flags this side as dirty on each cell lying across from it, because those cells read
		/// this cell's extent for that side in UpdateBound.
		/// </summary>
		private void MarkNeighborsDirty(int side)
		{
			ArrayList<object> oppositeNeighbors = GetNeighbors()[Opposite(side)];
			if (oppositeNeighbors != null)
			{
				for (int i = 0; i < oppositeNeighbors.Size(); i++)
				{
					((PartitionCell) oppositeNeighbors.Get(i)).GetAttachedData().boundDirty[side] = true;
				}
			}
		}

		/// <summary>
		/// Reuses or creates the cached list for one axis, fills it from that axis's segments over
		/// the given range and marks it valid.
		/// </summary>
		private void BuildBlocked(zaldaNia.Layout.Router.Interval range, bool horizontal)
		{
			if (horizontal)
			{
				if (horizontalBlocked == null)
				{
					horizontalBlocked = new YList<zaldaNia.Layout.Router.Interval>();
				}
				else
				{
					horizontalBlocked.Clear();
				}
				CollectBlocked(horizontalBlocked, range, horizontalSegments, true);
				horizontalBlockedValid = true;
				return;
			}
			if (verticalBlocked == null)
			{
				verticalBlocked = new YList<zaldaNia.Layout.Router.Interval>();
			}
			else
			{
				verticalBlocked.Clear();
			}
			CollectBlocked(verticalBlocked, range, verticalSegments, false);
			verticalBlockedValid = true;
		}

		/// <summary>
		/// Leaves blocked empty when the list is null or its tRP is zero. If snapping the range
		/// inward leaves nothing, one block wider than the whole range by minimumDistance is added,
		/// so every interval fails. Otherwise AssignPositions gives each segment Low and High, and
		/// a segment with High - Low under 2 × minimumDistance blocks (High - d, Low + d), e.g. d =
		/// 10, Low 30, High 35 gives (25, 40).
		/// </summary>
		private void CollectBlocked(YList<zaldaNia.Layout.Router.Interval> blocked, zaldaNia.Layout.Router.Interval range, YList<SegmentEntry> segments, bool horizontal)
		{
			if (segments == null || segments.tRP == 0)
			{
				return;
			}
			var snapped = ((grid != null) ? grid.GetInnerInterval(range, horizontal) : range);
			if (snapped == null)
			{
				blocked.Add(new zaldaNia.Layout.Router.Interval(range.Minimum - minimumDistance, range.Maximum + minimumDistance));
				return;
			}
			AssignPositions(segments, snapped, horizontal);
			for (ListCell<SegmentEntry> listCell = segments.FirstCell; listCell != null; listCell = listCell.Next)
			{
				SegmentEntry segment = listCell.Info;
				if (segment.High - segment.Low < 2.0*minimumDistance)
				{
					double min = segment.High - minimumDistance;
					double max = segment.Low + minimumDistance;
					ListCell<zaldaNia.Layout.Router.Interval> successor = null;
					// Merges overlapping blocks into the new one and removes them, keeping the
					// list sorted and disjoint; blocks that only touch at an end stay separate.
					ListCell<zaldaNia.Layout.Router.Interval> current = blocked.FirstCell;
					while (current != null)
					{
						zaldaNia.Layout.Router.Interval existing = current.Info;
						if (existing.Minimum >= max)
						{
							successor = current;
							break;
						}
						if (existing.Maximum <= min)
						{
							current = current.Next;
							continue;
						}
						min = Math.Min(min, existing.Minimum);
						max = Math.Max(max, existing.Maximum);
						ListCell<zaldaNia.Layout.Router.Interval> merged = current;
						current = current.Next;
						blocked.RemoveCell(merged);
					}
					var block = new zaldaNia.Layout.Router.Interval(min, max);
					if (successor != null)
					{
						blocked.InsertBefore(block, successor);
					}
					else
					{
						blocked.AddLast(block);
					}
				}
			}
		}

		/// <summary>
		/// Packs the segments twice: upward from the range minimum to give each its lowest position
		/// Low, and downward from the range maximum to give each its highest position High. Each
		/// next position starts minimumDistance beyond the last, snapped to the grid. With d = 10,
		/// grid spacing 10, range [0, 50], A = [0, 50] and B = [5, 20], A gets Low 0, High 50 and B
		/// gets Low 10, High 20.
		/// </summary>
		private void AssignPositions(YList<SegmentEntry> segments, zaldaNia.Layout.Router.Interval range, bool horizontal)
		{
			var ascending = new ArrayList<SegmentEntry>(segments.Count);
			var descending = new ArrayList<SegmentEntry>(segments.Count);
			for (ListCell<SegmentEntry> listCell = segments.FirstCell; listCell != null; listCell = listCell.Next)
			{
				ascending.Append(listCell.Info);
				descending.Append(listCell.Info);
			}
			double position = range.Minimum;
			while (ascending.Size() > 0)
			{
				SegmentEntry lowest = RemoveLowest(ascending, position);
				// Clamps the position into the segment's range, so a segment that cannot reach it
				// is placed at its nearer end.
				double low = Math.Max(position, lowest.Range.Minimum);
				low = Math.Min(low, lowest.Range.Maximum);
				lowest.Low = low;
				position = SnapUp(low + minimumDistance, horizontal, grid);
			}
			position = range.Maximum;
			while (descending.Size() > 0)
			{
				SegmentEntry highest = RemoveHighest(descending, position);
				double high = Math.Min(position, highest.Range.Maximum);
				high = Math.Max(high, highest.Range.Minimum);
				highest.High = high;
				position = SnapDown(high - minimumDistance, horizontal, grid);
			}
		}

		/// <summary>
		/// Removes and returns the first candidate in list order whose range minimum is at or below
		/// limit or, if there is none, the candidate with the smallest minimum.
		/// </summary>
		private SegmentEntry RemoveLowest(ArrayList<SegmentEntry> candidates, double limit)
		{
			double lowest = double.MaxValue;
			int index = 0;
			for (int i = 0; i < candidates.Size(); i++)
			{
				SegmentEntry candidate = candidates.Get(i);
				if (candidate.Range.Minimum >= lowest)
				{
					continue;
				}
				index = i;
				lowest = candidate.Range.Minimum;
				if (lowest <= limit)
				{
					break;
				}
			}
			return candidates.TakeAt(index);
		}

		/// <summary>
		/// Mirror of RemoveLowest, scanning from the end: the last candidate whose range maximum is
		/// at or above limit, otherwise the one with the largest maximum.
		/// </summary>
		private SegmentEntry RemoveHighest(ArrayList<SegmentEntry> candidates, double limit)
		{
			var highest = double.MinValue;
			int index = 0;
			for (int i = candidates.Size() - 1; i >= 0; i--)
			{
				SegmentEntry candidate = candidates.Get(i);
				if (candidate.Range.Maximum <= highest)
				{
					continue;
				}
				index = i;
				highest = candidate.Range.Maximum;
				if (highest >= limit)
				{
					break;
				}
			}
			return candidates.TakeAt(index);
		}

		/// <summary>
		/// Rounds up to the next grid line origin + k × spacing on the given axis, e.g. origin 5,
		/// spacing 10 and value 17 give 25; without a grid the value is returned unchanged.
		/// </summary>
		internal static double SnapUp(double value, bool horizontal, fWp4 grid)
		{
			if (grid != null)
			{
				var origin = horizontal ? grid.GetOriginX() : grid.GetOriginY();
				return Math.Ceiling((value - origin)/grid.GetSpacing())*grid.GetSpacing() + origin;
			}
			return value;
		}

		/// <summary>
		/// Rounds down instead, so origin 5, spacing 10 and value 17 give 15.
		/// </summary>
		internal static double SnapDown(double value, bool horizontal, fWp4 grid)
		{
			if (grid != null)
			{
				var origin = horizontal ? grid.GetOriginX() : grid.GetOriginY();
				return Math.Floor((value - origin)/grid.GetSpacing())*grid.GetSpacing() + origin;
			}
			return value;
		}

		/// <summary>
		/// One occupied track along an axis. Segments sharing the same non-null adjustment info
		/// share one entry, and Count holds how many do. Range is the snapped location range, and
		/// Low and High are rewritten by AssignPositions on every rebuild.
		/// </summary>
		internal sealed class SegmentEntry
		{
			internal object Group;
			internal int Count;
			internal readonly zaldaNia.Layout.Router.Interval Range;
			internal double Low;
			internal double High;

			internal SegmentEntry(EdgeCellSegment segment, fWp4 grid)
			{
				Range = Snap(segment.GetLocationRange(), grid, segment.IsVertical());
				Count = 1;
			}

			internal SegmentEntry(OrthogonalInterval interval, fWp4 grid)
			{
				Range = Snap(interval.Range, grid, !interval.Vertical);
				Count = 1;
			}

			/// <summary>
			/// Falls back to the unsnapped range when the grid yields no inner interval.
			/// </summary>
			private zaldaNia.Layout.Router.Interval Snap(zaldaNia.Layout.Router.Interval range, fWp4 grid, bool horizontal)
			{
				if (grid != null)
				{
					var snapped = grid.GetInnerInterval(range, horizontal);
					if (snapped != null)
					{
						return snapped;
					}
				}
				return range;
			}
		}

		/// <summary>
		/// Binds one EdgeCellInfo to its owning occupancy and remembers the list nodes it used, so
		/// that Remove can undo Insert.
		/// </summary>
		internal sealed class Registration
		{
			private ListCell<EdgeCellInfo> infoCell;
			/// <summary>
			/// One node per segment, in the order of GetSegments, pointing at the entry that
			/// segment was counted into. Remove depends on GetSegments returning the same segments
			/// in the same order.
			/// </summary>
			private ArrayList<ListCell<SegmentEntry>> segmentCells;
			private readonly EdgeCellInfo edgeCellInfo;
			private readonly CellOccupancy owner;

			internal Registration(CellOccupancy owner, EdgeCellInfo edgeCellInfo)
			{
				this.owner = owner;
				this.edgeCellInfo = edgeCellInfo;
			}

			/// <summary>
			/// Re-inserting removes the earlier insertion first. Each segment pushes the matching
			/// extents inward to its location range plus minimumDistance and invalidates that
			/// axis's blocked list. For example, a vertical segment over [20, 40] with d = 5 raises
			/// extent 0 to at least 25 and lowers extent 2 to at most 35.
			/// </summary>
			internal void Insert()
			{
				if (infoCell != null)
				{
					Remove();
				}
				if (owner.GetEdgeCellInfos() == null)
				{
					owner.SetEdgeCellInfos(new YList<EdgeCellInfo>());
				}
				EdgeCellSegment[] segments = GetEdgeCellInfo().GetSegments();
				infoCell = owner.GetEdgeCellInfos().AddLast(GetEdgeCellInfo());
				segmentCells = new ArrayList<ListCell<SegmentEntry>>(segments.Length);
				for (int i = 0; i < segments.Length; i++)
				{
					EdgeCellSegment segment = segments[i];
					YList<SegmentEntry> list = (segment.IsVertical() ? owner.GetHorizontalSegments() : owner.GetVerticalSegments());
					AddSegment(segment, list);
					zaldaNia.Layout.Router.Interval range = segment.GetLocationRange();
					if (segment.IsVertical())
					{
						owner.UpdateExtent(0, range.Minimum + owner.minimumDistance, false);
						owner.UpdateExtent(2, range.Maximum - owner.minimumDistance, false);
					}
					else
					{
						owner.UpdateExtent(1, range.Minimum + owner.minimumDistance, false);
						owner.UpdateExtent(3, range.Maximum - owner.minimumDistance, false);
					}
					if (segment.IsVertical())
					{
						owner.InvalidateBlocked(true);
					}
					else
					{
						owner.InvalidateBlocked(false);
					}
				}
			}

			/// <summary>
			/// A segment whose non-null adjustment info matches an existing entry's by reference
			/// only increments that entry's Count. Otherwise a new entry is sorted into the list.
			/// </summary>
			private void AddSegment(EdgeCellSegment segment, YList<SegmentEntry> list)
			{
				object group = segment.GetAdjustmentInfo();
				if (group != null)
				{
					for (ListCell<SegmentEntry> listCell = list.FirstCell; listCell != null; listCell = listCell.Next)
					{
						SegmentEntry entry = listCell.Info;
						if (entry.Group == group)
						{
							entry.Count++;
							segmentCells.Append(listCell);
							return;
						}
					}
				}
				var newEntry = new SegmentEntry(segment, owner.grid);
				newEntry.Group = group;
				ListCell<SegmentEntry> inserted = owner.InsertSorted(newEntry, list);
				segmentCells.Append(inserted);
			}

			public EdgeCellInfo GetEdgeCellInfo()
			{
				return edgeCellInfo;
			}

			/// <summary>
			/// Does nothing when not inserted. Each segment's entry loses one count. An entry
			/// reaching zero is unlinked, its axis's blocked list is invalidated, and both extents
			/// of that axis are recomputed from the remaining entries with force. With no entries
			/// left, double.MaxValue - d and double.MinValue + d round back to the unbounded start
			/// values.
			/// </summary>
			internal void Remove()
			{
				if (infoCell != null)
				{
					owner.GetEdgeCellInfos().RemoveCell(infoCell);
					infoCell = null;
					EdgeCellSegment[] segments = GetEdgeCellInfo().GetSegments();
					for (int i = 0; i < segments.Length; i++)
					{
						EdgeCellSegment segment = segments[i];
						ListCell<SegmentEntry> listCell = segmentCells.Get(i);
						SegmentEntry entry = listCell.Info;
						entry.Count--;
						if (entry.Count == 0)
						{
							if (segment.IsVertical())
							{
								owner.horizontalSegments.RemoveCell(listCell);
								owner.InvalidateBlocked(true);
								double max = owner.GetSegmentExtreme(0) - owner.minimumDistance;
								owner.UpdateExtent(2, max, true);
								double min = owner.GetSegmentExtreme(2) + owner.minimumDistance;
								owner.UpdateExtent(0, min, true);
							}
							else
							{
								owner.verticalSegments.RemoveCell(listCell);
								owner.InvalidateBlocked(false);
								double max2 = owner.GetSegmentExtreme(1) - owner.minimumDistance;
								owner.UpdateExtent(3, max2, true);
								double min2 = owner.GetSegmentExtreme(3) + owner.minimumDistance;
								owner.UpdateExtent(1, min2, true);
							}
						}
					}
					segmentCells = null;
				}
			}
		}
	}
}

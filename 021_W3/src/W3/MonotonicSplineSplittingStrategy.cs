/*
 * Spreads the orthogonal segments of every edge over the cells of a partition, then turns each
 * cell's segment runs into crossing records. PreparePartition gathers the segments into
 * pendingEntries, and OnCellCreated hands that whole list to the next cell created.
 * OnCellSubdivided then moves a cell's entries into the new cells, and OnCellFinalized registers
 * entry and exit intervals in the cell's attached data. cellEntries is the state these callbacks
 * share; CleanUp drops it, and OnCellUnlocked removes a cell's registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	/**
	 * Splitting strategy that assigns the parts of spline and fixed edges to the partition cells they cross.
	 */
	internal sealed class MonotonicSplineSplittingStrategy : PartitionExtensionBase
	{
		//partition -> edges mapping, e.g cells where the edges must be added
		private Myk<PartitionCell, IList<EdgeSegmentsEntry>> cellEntries;
		//pending edges
		private IList<EdgeSegmentsEntry> pendingEntries;

		public override void CleanUp()
		{
			base.CleanUp();
			cellEntries = null;
			pendingEntries = null;
		}

		/// <summary>
		/// Each entry is walked segment by segment and cut into runs that end in the same new cell.
		/// For example, if s0 and s1 end in cell A and s2 ends in cell B, A gets [s0, s1, s2] and B
		/// gets [s2].
		/// </summary>
		public override void OnCellSubdivided(PartitionCell cell, IList<PartitionCell> newCells)
		{
			IList<EdgeSegmentsEntry> edges;
			if (cellEntries.TryGetValue(cell, out edges))
			{
				foreach (EdgeSegmentsEntry entry in edges)
				{
					zaldaNia.Layout.Graph.Edge e = entry.Edge;
					PartitionCell lastCell = null;
					LineSegment lastSegment;
					int start = 0;
					for (int l = 0; l < entry.Segments.Length; ++l)
					{
						lastSegment = entry.Segments[l];
						// The current segment leaves lastCell, so the run from start is closed
						// here.
						if (lastCell != null && !RectangleOps.Contains(lastCell.Bounds, lastSegment.SecondEndPoint))
						{
							// The "+ 1" puts the leaving segment in lastCell's run, so that
							// OnCellFinalized can read an exit crossing from it.
							int arrLen = l - start + 1;
							EdgeSegmentsEntry remainingEntry = CreateSubEntry(e, entry, start, arrLen);
							AddEntry(lastCell, remainingEntry);
						}
						else if (lastCell != null)
						{
							// The segment still ends inside lastCell, so it joins the open run and
							// start stays where it is.
							continue;
						}
						lastCell = AssignToCells(newCells, lastSegment, lastCell, entry.StartIndex + l, e);
						start = l;
						// No new cell contains the segment's end point, so the rest of this entry
						// goes to no cell.
						if (lastCell == null)
						{
							break;
						}
					}
					if (lastCell != null)
					{
						// Stores the open run, which runs to the entry's last segment.
						AddEntry(lastCell, CreateSubEntry(e, entry, start, entry.Segments.Length - start));
					}
				}
				// The subdivided cell's entries have all been moved, so its own list is dropped.
				cellEntries.Remove(cell);
			}
		}
		//Returns a new entry that is the same as source's, except that its segments are only an array section instead.
		private EdgeSegmentsEntry CreateSubEntry(zaldaNia.Layout.Graph.Edge e, EdgeSegmentsEntry source, int startIndex, int arrLen)
		{
			LineSegment[] lineSegs = new LineSegment[arrLen];
			Array.Copy(source.Segments, startIndex, lineSegs, 0, arrLen);
			return new EdgeSegmentsEntry(e, lineSegs, source.StartIndex + startIndex);
		}

		/// <summary>
		/// Returns the new cell that holds the segment's second end point. Each other cell the
		/// segment crosses gets a one-segment entry, unless it only touches the segment at an end.
		/// </summary>
		private PartitionCell AssignToCells(IList<PartitionCell> intersectedCells, LineSegment currentSegment, PartitionCell lastCell, int index, zaldaNia.Layout.Graph.Edge owner)
		{
			PartitionCell last = null;
			foreach (PartitionCell cell in GetIntersectedCells(intersectedCells, currentSegment))
			{
				if (!TouchesCellBorder(cell, currentSegment, true) && !TouchesCellBorder(cell, currentSegment, false))
				{
					if (RectangleOps.Contains(cell.Bounds, currentSegment.SecondEndPoint))
					{
						last = cell;
						continue;
					}
					// lastCell already holds this segment as the final one of its run.
					if (cell != lastCell)
					{
						AddEntry(cell, new EdgeSegmentsEntry(owner, new LineSegment[] { currentSegment }, index));
					}
				}
			}
			return last;
		}

		private void AddEntry(PartitionCell cell, EdgeSegmentsEntry lSegment)
		{
			// A missing list is read as null here, and the code then creates it.
			IList<EdgeSegmentsEntry> value = cellEntries[cell];
			if (value == null)
			{
				value = new List<EdgeSegmentsEntry>();
				cellEntries[cell] = value;
			}
			value.Add(lSegment);
		}

		private static IList<PartitionCell> GetIntersectedCells(IList<PartitionCell> intersectedCells, LineSegment currentSegment)
		{
			List<PartitionCell> list = new List<PartitionCell>();
			foreach (PartitionCell cell in intersectedCells)
			{
				if (currentSegment.Intersects(cell.Bounds))
				{
					list.Add(cell);
				}
			}
			return list;
		}

		/// <summary>
		/// True when the segment only touches the cell within 1e-6: with recheck, it starts on the
		/// border it moves away from; without recheck, it ends on the border it moves toward. For
		/// example, a horizontal segment from x = 10 to x = 20 and a cell with MaxX 10 gives true
		/// with recheck.
		/// </summary>
		private static bool TouchesCellBorder(PartitionCell cell, LineSegment currentSegment, bool recheck)
		{
			PointD p1 = currentSegment.FirstEndPoint;
			PointD p2 = currentSegment.SecondEndPoint;
			PointD detectedPoint = recheck ? p1 : p2;
			if (currentSegment.IsHorizontal(1e-8))
			{
				if ((p1.X > p2.X & recheck) || (p1.X < p2.X && !recheck))
				{
					if (Math.Abs(detectedPoint.X - cell.MinX) < 1e-6)
					{
						return true;
					}
				}
				else
				{
					if (Math.Abs(detectedPoint.X - cell.MaxX) < 1e-6)
					{
						return true;
					}
				}
			}
			else
			{
				if (currentSegment.IsVertical(1e-8))
				{
					if ((p1.Y > p2.Y & recheck) || (p1.Y < p2.Y && !recheck))
					{
						if (Math.Abs(detectedPoint.Y - cell.MinY) < 1e-6)
						{
							return true;
						}
					}
					else
					{
						if (Math.Abs(detectedPoint.Y - cell.MaxY) < 1e-6)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The first segment gives the crossing where the edge enters the cell and the last segment
		/// the crossing where it leaves. Segment indexes in the record come from the entry's
		/// StartIndex.
		/// </summary>
		public override void OnCellFinalized(PartitionCell cell)
		{
			IList<EdgeSegmentsEntry> entries = cellEntries[cell];
			if (entries != null && entries.Count > 0)
			{
				CellOccupancy routeInfoMap = cell.GetAttachedData();
				IForwardIterator<EdgeSegmentsEntry> iter = CollectionUtil.CreateIterator(entries);
				while (iter.HasNext)
				{
					EdgeSegmentsEntry entry = iter.Next();
					RectD rect = cell.Bounds;
					LineSegment ls1 = entry.Segments[0];
					LineSegment ls2 = entry.Segments[entry.Segments.Length - 1];
					BorderCrossing r1 = GetBorderCrossing(rect, ls1, true);
					BorderCrossing r2 = GetBorderCrossing(rect, ls2, false);
					EdgeCellInfo info = new EdgeCellInfo(entry.Edge, cell, r1.CrossingInterval, r2.CrossingInterval, r1.CrossingDirection, r2.CrossingDirection, entry.StartIndex);
					routeInfoMap.Add(info, entry.Edge, entry.Edge.Graph);
				}
			}
		}

		public override void OnCellUnlocked(PartitionCell cell)
		{
			if (cell.GetAttachedData().GetRegistrations() != null)
			{
				ArrayList<CellOccupancy.Registration> i2r = cell.GetAttachedData().GetRegistrations();
				for (int i = 0; i < i2r.Size(); i++)
				{
					i2r.Get(i).Remove();
				}
			}
		}

		/// <summary>
		/// Reads only the chosen end point. For example, a horizontal first segment that starts at
		/// or left of the left border enters moving Right, and the result is a zero-length interval
		/// at py on that border.
		/// </summary>
		private BorderCrossing GetBorderCrossing(RectD rect, LineSegment ls, bool first)
		{
			double left = rect.X;
			double right = left + rect.Width;
			double top = rect.Y;
			double bottom = top + rect.Height;
			PointD p = first ? ls.FirstEndPoint : ls.SecondEndPoint;
			double px = p.X;
			double py = p.Y;
			if (OrthogonalPathHelper.IsHorizontal(ls, 1e-6))
			{
				if (px < left + 1e-6)
				{
					return new BorderCrossing(first ? Direction.Right : Direction.Left, new OrthogonalInterval(py, py, left, true));
				}
				if (px > right - 1e-6)
				{
					return new BorderCrossing(first ? Direction.Left : Direction.Right, new OrthogonalInterval(py, py, right, true));
				}
			}
			else
			{
				if (py < top + 1e-6)
				{
					return new BorderCrossing(first ? Direction.Down : Direction.Up, new OrthogonalInterval(px, px, top, false));
				}
				if (py > bottom - 1e-6)
				{
					return new BorderCrossing(first ? Direction.Up : Direction.Down, new OrthogonalInterval(px, px, bottom, false));
				}
			}
			// The end point lies inside the cell, so the edge starts or ends here and has no
			// direction or interval.
			return new BorderCrossing(null, null);
		}

		/// <summary>
		/// Only the first cell created after PreparePartition gets the pending list; then it is
		/// cleared.
		/// </summary>
		public override void OnCellCreated(PartitionCell cell)
		{
			if (pendingEntries != null)
			{
				cellEntries[cell] = pendingEntries;
				pendingEntries = null;
			}
		}

		/// <summary>
		/// Octilinear edges are made orthogonal and become one entry starting at index 0. Every
		/// other edge gives one entry per orthogonal segment, indexed by its place in the path.
		/// </summary>
		public override void PreparePartition(PathSearchConfiguration context, ObstacleRouterPartition grid)
		{
			base.PreparePartition(context, grid);
			LayoutGraph graph = context.Graph;
			cellEntries = new Myk<PartitionCell, IList<EdgeSegmentsEntry>>();
			zaldaNia.Layout.Internal.EdgeRoutingData fixedCrossHintOracle = context.GetLayoutDataProvider();
			pendingEntries = new List<EdgeSegmentsEntry>();
			foreach (zaldaNia.Layout.Graph.Edge e in graph.Edges)
			{
				// Edges accepted by the oracle's IsHierarchicalEdge check are skipped and get no entries.
				if (fixedCrossHintOracle.IsHierarchicalEdge(e))
				{
					continue;
				}
				if (zaldaNia.Layout.Router.EdgeRouter.IsOctilinearEdge(e, graph))
				{
					PointD[] points = OrthogonalPathHelper.Orthogonalize(e, 1e-6, 1e-6, null);
					pendingEntries.Add(new EdgeSegmentsEntry(e, GraphPathHelpers.GetSegments(points).ToArray(), 0));
				}
				else
				{
					//we can safely assume the given input is orthogonal
					PointD[] points = GraphPathHelpers.GetPathPoints(e);
					for (int m = 0; m < GraphPathHelpers.GetCount(points); ++m)
					{
						LineSegment ls = GraphPathHelpers.GetSegmentAt(points, m);
						if (OrthogonalPathHelper.IsOrthogonal(ls, 1e-6))
						{
							pendingEntries.Add(new EdgeSegmentsEntry(e, new LineSegment[] { ls }, m));
						}
					}
				}
			}
			// Null stops OnCellCreated from handing an empty list to a cell.
			if (CollectionUtil.IsNullOrEmpty(pendingEntries))
			{
				pendingEntries = null;
			}
		}

		/**
		* Data element class that represents a subsegment of an edge.
		*/
		private sealed class EdgeSegmentsEntry
		{
			/// <summary>
			/// Index of the first of Segments within the edge's path, which keeps sub-entries lined
			/// up with the edge's real segment numbers.
			/// </summary>
			internal readonly zaldaNia.Layout.Graph.Edge Edge;
			internal readonly int StartIndex;
			internal readonly LineSegment[] Segments;

			public EdgeSegmentsEntry(zaldaNia.Layout.Graph.Edge edge, LineSegment[] segments, int index)
			{
				Edge = edge;
				Segments = segments;
				StartIndex = index;
			}
		}

		private sealed class BorderCrossing
		{
			internal readonly OrthogonalInterval CrossingInterval;
			internal readonly System.Nullable<zaldaNia.Layout.Direction> CrossingDirection;

			public BorderCrossing(System.Nullable<zaldaNia.Layout.Direction> direction, OrthogonalInterval interval)
			{
				CrossingDirection = direction;
				CrossingInterval = interval;
			}
		}
	}
}

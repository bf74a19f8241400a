/*
 * Holds a path as an ordered list of cell entrances plus its total cost. A result is made from a
 * given entrance list or rebuilt from a sequence of cell segments. CombineResults joins the paths
 * found for the sub-requests of one adjacency handler into one path. Where consecutive parts do
 * not meet, it walks from one to the next with CreateConnectingEntrance, pricing each step with
 * CalculateTransitionCost. Costs, restriction flags and segment indices are carried across the
 * parts, so they keep adding up along the joined path.
 */
using System ;
using System.Collections.Generic ;
using zaldaNia.Layout.Graph ;

namespace zaldaNia.Layout.Router
{
	using W3 ;

	/// <summary>
	/// Encapsulates the list of the entrances for a path.
	/// </summary>
	public sealed class PathSearchResult
	{
		private readonly ArrayList<CellEntrance> entrances;
		private readonly double cost;

		/// <summary>
		/// Creates a new search result.
		/// </summary>
		/// <param name="entrances">The list of the entrances for an edge.</param>
		/// <param name="cost">The cost.</param>
		public PathSearchResult ( IList<CellEntrance> entrances , double cost )
		{
			this.entrances = new ArrayList<CellEntrance> (entrances);
			this.cost = cost;
		}

		/// <summary>
		/// The given list is kept itself, not copied, so later changes to it show in this result.
		/// </summary>
		internal PathSearchResult ( ArrayList<CellEntrance> entrances , double cost )
		{
			this.entrances = entrances;
			this.cost = cost;
		}

		/// <summary>
		/// Rebuilds entrances from segments; the cost stays 0. Segments in the same cell as the one
		/// before are folded together, and only a change of cell creates an entrance, linked to the
		/// one before it.
		/// </summary>
		internal PathSearchResult ( Edge edge , List<EdgeCellSegment> cellSegmentInfos )
		{
			entrances = new ArrayList<CellEntrance> (cellSegmentInfos.Count);
			cost = 0.0;
			CellEntrance cellEntrance = null;
			PartitionCell partitionCell = null;
			int num = 0;
			bool flag = true;
			for (int i = 0 ; i < cellSegmentInfos.Count ; i++)
			{
				EdgeCellSegment nextCellInfo = cellSegmentInfos[i];
				// A near-zero first segment (extension under 1E-06) marks the start cell. Its
				// entrance only serves as predecessor and is never appended.
				if (partitionCell == null && nextCellInfo.GetMaxExtension () .Size < 1E-06)
				{
					partitionCell = nextCellInfo.GetCell () ;
					cellEntrance = new CellEntrance (partitionCell) ;
					continue;
				}
				PartitionCell partitionCell2 = nextCellInfo.GetCell () ;
				if (partitionCell == null || partitionCell2 != partitionCell)
				{
					partitionCell = nextCellInfo.GetCell () ;
					CellEntrance cellEntrance2 = new CellEntrance (nextCellInfo.GetCell ()) ;
					cellEntrance2.PreviousEntrance = cellEntrance;
					Direction direction = nextCellInfo.GetDirection () ;
					cellEntrance2.EnterDirection = direction ;
					if (flag)
					{
						// The first appended entrance takes its location from the segment's
						// extension. With an extension of [10,30], entering Right or Down gives
						// 10, and entering Up or Left gives 30.
						double num2 = ((direction == Direction.Right || direction == Direction.Down) ? nextCellInfo.GetMaxExtension ().Minimum : nextCellInfo.GetMaxExtension ().Maximum) ;
						cellEntrance2.EnterInterval = new OrthogonalInterval (nextCellInfo.GetLocationRange () , num2, KPz.YOg (direction)) ;
						flag = false;
					}
					else
					{
						PartitionCell.CellSide location = PartitionCell.ToSide (direction) ;
						OrthogonalInterval enterInterval = nextCellInfo.GetCell ().GetSideInterval (location) ;
						cellEntrance2.EnterInterval = new OrthogonalInterval (nextCellInfo.GetLocationRange () , enterInterval.Location, enterInterval.Vertical) ;
						// The restricted flag carries forward once set, and is also set when the
						// direction changes between the two entrances.
						cellEntrance2.SetRestricted (cellEntrance.IsRestricted () || cellEntrance.EnterDirection != direction) ;
						// num is the running bend count, used as the segment index where the
						// crossing starts. With 1 bend in the first crossed cell and 2 in the
						// second, the indices are 0, 1 and 3.
						EdgeCellInfo edgeCellInfo = new EdgeCellInfo (edge, cellEntrance.Cell, cellEntrance.EnterInterval, cellEntrance2.EnterInterval, cellEntrance.EnterDirection, cellEntrance2.EnterDirection, num) ;
						cellEntrance2.PreviousEdgeCellInfo = edgeCellInfo;
						num += edgeCellInfo.BendCount;
					}
					cellEntrance = cellEntrance2;
					entrances.Append (cellEntrance2) ;
				}
			}
		}

		/// <summary>
		/// Returns null when there are no sub-requests or when any of them has no path. A single
		/// sub-request's path is returned as it is. The first loop only sums entrance counts to
		/// size the joined list.
		/// </summary>
		internal static PathSearchResult CombineResults ( oWPy adjacencyHandler , PathSearchContext context , ObstacleRouterPartition partition )
		{
			IList<PathSearchRequest> requests = adjacencyHandler.GetSubRequests () ;
			if (CollectionUtil.IsNullOrEmpty (requests) )
			{
				return null;
			}
			if (requests.Count == 1)
			{
				return requests[0].FoundPath;
			}
			int num = 0;
			for (int i = 0 ; i < requests.Count ; i++)
			{
				PathSearchResult foundPath = requests[i].FoundPath;
				if (foundPath == null)
				{
					return null;
				}
				num += foundPath.CellEntranceCount;
			}
			ArrayList<CellEntrance> w3e = new ArrayList<CellEntrance> (num) ;
			CellEntrance cellEntrance = null;
			double num2 = 0.0;
			int num3 = 0;
			bool flag = false;
			for (int i = 0 ; i < requests.Count ; i++)
			{
				PathSearchRequest pathSearchRequest = requests[i];
				PathSearchResult pathSearchResult = pathSearchRequest.FoundPath;
				int num4 = 0;
				EdgeCellInfo edgeCellInfo = null;
				// Parts are joined only after a previous part exists and when the new part has
				// more than one entrance. If the part's first entrance has no predecessor, it is
				// skipped, and the second entrance is used for the join.
				if (cellEntrance != null && pathSearchResult.CellEntranceCount > 1)
				{
					cellEntrance.Reached = true;
					CellEntrance cellEntrance2 = pathSearchResult.GetEntrance (0) ;
					cellEntrance2.Reached = true;
					if (cellEntrance2.PreviousEntrance == null)
					{
						num4++;
						cellEntrance2 = pathSearchResult.GetEntrance (1) ;
					}
					// When both parts meet at the same entrance, the last appended entrance is
					// dropped, because the next part's copy of it replaces it.
					if (ContinuesAtSameEntrance (pathSearchRequest, requests[i - 1], cellEntrance, cellEntrance2))
					{
						w3e.RemoveItem (w3e.Get (w3e.Size () - 1)) ;
					}
					else
					{
						// Steps cell by cell from the previous end to the cell just before the
						// next part. Each step takes over the cost, segment index and restriction
						// of the new entrance. The crossing of that last cell is then built and
						// priced on its own.
						PartitionCell cell = cellEntrance2.PreviousEntrance.Cell ;
						while (cellEntrance.Cell != cell)
						{
							cellEntrance = CreateConnectingEntrance (context, partition, adjacencyHandler, cellEntrance, cell) ;
							w3e.Append (cellEntrance) ;
							num3 = cellEntrance.PreviousEdgeCellInfo.ExitSegmentIndex;
							num2 = cellEntrance.Costs;
							flag = cellEntrance.IsRestricted () ;
						}
						edgeCellInfo = new EdgeCellInfo (adjacencyHandler, cell, cellEntrance.EnterInterval, cellEntrance2.EnterInterval, cellEntrance.EnterDirection, cellEntrance2.EnterDirection, num3) ;
						num3 = edgeCellInfo.ExitSegmentIndex;
						num2 += CalculateTransitionCost (context, adjacencyHandler, edgeCellInfo) ;
						flag = flag || edgeCellInfo.BendCount > 0;
					}
				}
				// Copies the part's entrances, shifting costs by the running offset. The first
				// copy takes the join info; later copies take their own info with the segment
				// index shifted by num3.
				for (int j = num4 ; j < pathSearchResult.CellEntranceCount ; j++)
				{
					CellEntrance entrance = pathSearchResult.GetEntrance (j) ;
					CellEntrance cellEntrance3 = new CellEntrance (entrance.Cell) ;
					cellEntrance3.EnterInterval = entrance.EnterInterval;
					cellEntrance3.EnterDirection = entrance.EnterDirection;
					cellEntrance3.Costs = entrance.Costs + num2;
					flag = flag || entrance.IsRestricted () ;
					cellEntrance3.SetRestricted (flag) ;
					cellEntrance3.PreviousEntrance = cellEntrance;
					if (edgeCellInfo != null)
					{
						cellEntrance3.PreviousEdgeCellInfo = edgeCellInfo;
						edgeCellInfo = null;
					}
					else if (entrance.PreviousEdgeCellInfo != null)
					{
						EdgeCellInfo previousEdgeCellInfo = entrance.PreviousEdgeCellInfo ;
						EdgeCellInfo previousEdgeCellInfo2 = new EdgeCellInfo (adjacencyHandler, previousEdgeCellInfo.Cell, previousEdgeCellInfo.EnterInterval, previousEdgeCellInfo.ExitInterval, previousEdgeCellInfo.EnterDirection, previousEdgeCellInfo.ExitDirection, previousEdgeCellInfo.EnterSegmentIndex + num3) ;
						cellEntrance3.PreviousEdgeCellInfo = previousEdgeCellInfo2;
					}
					w3e.Append (cellEntrance3) ;
					cellEntrance = cellEntrance3;
				}
				num2 += pathSearchResult.Cost;
				// Needs the last copied entrance to have route info; it sets the segment index
				// where the next part continues.
				num3 = cellEntrance.PreviousEdgeCellInfo.ExitSegmentIndex;
			}
			// The joined cost is the accumulated cost of the last entrance.
			return new PathSearchResult (w3e, cellEntrance.Costs) ;
		}

		private static bool ContinuesAtSameEntrance ( PathSearchRequest a , PathSearchRequest b , CellEntrance c , CellEntrance d )
		{
			// Only considered when the current request's target or the previous request's source
			// carries a GroupNodePathSearchExtension.T5o4. It is then true only for the same cell,
			// the same interval range and the same direction.
			if (!(a.Target.Data is GroupNodePathSearchExtension.T5o4) && ! (b.Source.Data is GroupNodePathSearchExtension.T5o4) )
			{
				return false;
			}
			if (d.Cell == c.Cell && d.EnterInterval.HasSameRange (c.EnterInterval))
			{
				return d.EnterDirection.Equals (c.EnterDirection);
			}
			return false;
		}

		internal ArrayList<CellEntrance> GetEntrances()
		{
			return entrances;
		}

		/// <summary>
		/// Gets the cost of total path.
		/// </summary>
		/// <returns>The cost of total path.</returns>
		public double Cost
		{
			get
			{
				return cost;
			}
		}

		/// <summary>
		/// Returns the entrance at the specified index.
		/// </summary>
		/// <param name="position">Index of the entrance.</param>
		/// <returns>The entrance at the given position.</returns>
		public CellEntrance GetEntrance ( int position )
		{
			return entrances.Get (position) ;
		}

		/// <summary>
		/// Sets the entrance at the specified index.
		/// </summary>
		/// <param name="position">Index of the entrance.</param>
		/// <param name="entrance">The entrance.</param>
		public void SetEntrance ( int position , CellEntrance entrance )
		{
			entrances.P3c (position, entrance) ;
		}

		/// <summary>
		/// Searches and returns the position for the specified entrance.
		/// </summary>
		/// <param name="entrance">The entrance.</param>
		/// <returns>The index of the entrance.</returns>
		public int PositionOf ( CellEntrance entrance )
		{
			return entrances.p3G (entrance) ;
		}

		/// <summary>
		/// Gets the number of entrances in the search result.
		/// </summary>
		/// <returns>The number of entrances in this path search result.</returns>
		public int CellEntranceCount
		{
			get
			{
				return entrances.Size () ;
			}
		}

		/// <summary>
		/// Builds one entrance into the neighbor of the previous entrance's cell, heading toward
		/// targetCell. The three flags test, with a 1E-06 tolerance, whether the target lies ahead
		/// in the current direction or to either side of the cell. If it lies ahead, the direction
		/// is kept; otherwise KPz.lOd, KPz.BOW or KPz.MO2 of it is used.
		/// </summary>
		private static CellEntrance CreateConnectingEntrance ( PathSearchContext context , ObstacleRouterPartition partition , oWPy adjacencyHandler , CellEntrance previousEntrance , PartitionCell targetCell )
		{
			PartitionCell cell = previousEntrance.Cell;
			Direction? enterDirection = previousEntrance.EnterDirection;
			OrthogonalInterval enterInterval = previousEntrance.EnterInterval;
			bool flag = false;
			bool flag2 = false;
			bool flag3 = false;
			Direction direction;
			if (enterDirection == Direction.Up)
			{
				flag = cell.MinY >= targetCell.MaxY - 1E-06;
				flag2 = cell.MaxX <= targetCell.MinX + 1E-06;
				flag3 = cell.MinX >= targetCell.MaxX - 1E-06;
			}
			else if (enterDirection == Direction.Right)
			{
				flag = cell.MaxX <= targetCell.MinX + 1E-06;
				flag2 = cell.MaxY <= targetCell.MinY + 1E-06;
				flag3 = cell.MinY >= targetCell.MaxY - 1E-06;
			}
			else if (enterDirection == Direction.Down)
			{
				flag = cell.MaxY <= targetCell.MinY + 1E-06;
				flag2 = cell.MinX >= targetCell.MaxX - 1E-06;
				flag3 = cell.MaxX <= targetCell.MinX + 1E-06;
			}
			else if (enterDirection == Direction.Left)
			{
				flag = cell.MinX >= targetCell.MaxX - 1E-06;
				flag2 = cell.MinY >= targetCell.MaxY - 1E-06;
				flag3 = cell.MaxY <= targetCell.MinY + 1E-06;
			}
			direction = (flag ? enterDirection.Value : (flag2 ? KPz.lOd (enterDirection.Value) : (flag3 ? KPz.BOW (enterDirection.Value) : KPz.MO2 (enterDirection.Value)))) ;
			PartitionCell.CellSide location = PartitionCell.ToSideOfMappedDirection (direction) ;
			PartitionCell.CellSide location2 = PartitionCell.ToSide (direction) ;
			OrthogonalInterval orthogonalInterval = cell.GetSideInterval (location) ;
			OrthogonalInterval orthogonalInterval2 = targetCell.GetSideInterval (location2) ;
			// When the direction keeps its orientation, the exit side is clipped to the interval
			// the cell was entered through.
			if (KPz.YOg (enterDirection.Value) == KPz.YOg (direction))
			{
				orthogonalInterval = OrthogonalInterval.CalculateIntersection (enterInterval, orthogonalInterval) ;
			}
			// Only neighbors entered in the chosen direction whose side overlaps the exit interval
			// are candidates. One whose overlap also meets the target's side wins, the largest
			// such overlap first.
			IList<PartitionCell> neighbors = partition.GetNeighbors (cell) ;
			OrthogonalInterval orthogonalInterval3 = null;
			double num = double.PositiveInfinity;
			PartitionCell partitionCell = null;
			PartitionCell partitionCell2;
			for (int i = 0 ; i < neighbors.Count ; i++)
			{
				partitionCell2 = neighbors[i];
				if (direction != PathSearchEngine.GetEnterDirection (previousEntrance, partitionCell2))
				{
					continue;
				}
				OrthogonalInterval orthogonalInterval4 = partitionCell2.GetSideInterval (location2) ;
				if (!orthogonalInterval.Intersects (orthogonalInterval4, 0.0))
				{
					continue;
				}
				orthogonalInterval4 = OrthogonalInterval.CalculateIntersection (orthogonalInterval, orthogonalInterval4) ;
				if (orthogonalInterval4.Intersects (orthogonalInterval2, 0.0))
				{
					orthogonalInterval4 = OrthogonalInterval.CalculateIntersection (orthogonalInterval2, orthogonalInterval4) ;
					if (orthogonalInterval3 == null || orthogonalInterval3.Size < orthogonalInterval4.Size)
					{
						partitionCell = partitionCell2;
						orthogonalInterval3 = orthogonalInterval4;
						num = 0.0;
					}
					continue;
				}
				// Without overlap, the candidate is reduced to the end point nearest the target
				// side. Overlap [0,5] with target side [8,12] gives the point 5, at distance 3.
				// Such a point is kept only while no overlapping candidate exists.
				double num2 = ((orthogonalInterval4.Minimum < orthogonalInterval2.Minimum) ? orthogonalInterval4.Maximum : orthogonalInterval4.Minimum) ;
				orthogonalInterval4 = new OrthogonalInterval (num2, num2, orthogonalInterval4.Location, orthogonalInterval4.Vertical) ;
				double num3 = orthogonalInterval4.DistanceTo (orthogonalInterval2) ;
				if (orthogonalInterval3 == null || (orthogonalInterval3.Size == 0.0 && num > num3))
				{
					partitionCell = partitionCell2;
					orthogonalInterval3 = orthogonalInterval4;
					num = num3;
				}
			}
			int num4 = previousEntrance.PreviousEdgeCellInfo.ExitSegmentIndex;
			EdgeCellInfo edgeCellInfo = new EdgeCellInfo (adjacencyHandler, cell, previousEntrance.EnterInterval, orthogonalInterval3, previousEntrance.EnterDirection, direction, num4) ;
			CellEntrance cellEntrance = new CellEntrance (partitionCell) ;
			cellEntrance.EnterInterval = orthogonalInterval3;
			cellEntrance.EnterDirection = direction;
			cellEntrance.Costs = previousEntrance.Costs + CalculateTransitionCost (context, adjacencyHandler, edgeCellInfo) ;
			cellEntrance.SetRestricted (previousEntrance.IsRestricted () || edgeCellInfo.BendCount > 0) ;
			cellEntrance.PreviousEntrance = previousEntrance;
			cellEntrance.PreviousEdgeCellInfo = edgeCellInfo;
			return cellEntrance;
		}

		/// <summary>
		/// Bend count times BendCost, plus the Manhattan distance between enter and exit intervals
		/// scaled by the context's maximum distance (bounds width plus height) and EdgeLengthCost.
		/// For example, 1 bend at cost 1 and a distance of 50 over 1000 at length cost 2 give 1 +
		/// 0.1 = 1.1.
		/// </summary>
		private static double CalculateTransitionCost ( PathSearchContext context , oWPy adjacencyHandler , EdgeCellInfo edgeCellInfo )
		{
			EdgeRouterCosts edgeRouterCosts = adjacencyHandler.Descriptor.EdgeRouterCosts;
			double num = (double)edgeCellInfo.BendCount * edgeRouterCosts.BendCost;
			double num2 = edgeCellInfo.EnterInterval.ManhattanDistanceTo (edgeCellInfo.ExitInterval) ;
			return num + num2 / context.GetMaxDistance () * edgeRouterCosts.EdgeLengthCost;
		}
	}
}

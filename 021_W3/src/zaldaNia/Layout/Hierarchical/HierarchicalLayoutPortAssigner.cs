/*
 * Assigns the sides and order of edge ends at each node of a layered graph, then hands each node's
 * per-side edge lists to a port placement strategy. AssignPorts drives the process. It first turns
 * each same-layer edge into a temporary helper node with two helper edges, and records a layer
 * index and position for every node. Then, for every Regular, GroupBegin or GroupEnd node, it
 * sorts the in- and out-ends with several comparers, merges and reorders unnumbered ends, gives
 * sides to open ends and numbers them, fills the node's side buckets, restores fixed and aligned
 * orders, and lets AssignPortCoordinates place the ports. Edges that share a port with a
 * representative edge are left out of sorting and copy its offset afterwards. Finally the helpers
 * are removed, passing their port data back to the original same-layer edges; SetSelfLoopHandler
 * and a grid setting must be supplied before AssignPorts runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical.Sequence.Planar;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// Port assigner that distributes the ports of the edges on the sides of the nodes of a hierarchical layout.
	/// </summary>
	public class HierarchicalLayoutPortAssigner : IHierarchicalLayoutPortAssigner
	{
		/// <summary>
		/// For each node, asked whether it has self-loops and, if so, for their side entries; also
		/// handed to the interval distributors. It is used without a null check.
		/// </summary>
		private HierarchicalSelfLoopRouter selfLoopHandler;

		/// <summary>
		/// Grid settings: when IsActive is true, GridAssigner fills the port intervals instead of
		/// a7Ze. Set by SetLayoutSettings or SetGridSpacing, and read in AssignPortCoordinates
		/// without a null check.
		/// </summary>
		private GridPortSupport layoutSettings;

		internal LayoutOrientation orientation;

		internal MirroredOrientations mirroring;

		private double borderGapRatio = 0.5;

		/// <summary>
		/// When false, ends whose selected candidate is concrete still get a side but are not put
		/// into the side buckets. The value is also passed to SelectedPortCandidateSupport via
		/// c7q7.
		/// </summary>
		private bool considerFixedPorts = true;

		public HierarchicalLayoutPortAssigner()
		{
		}

		public bool ConsiderFixedPorts
		{
			get
			{
				return considerFixedPorts;
			}
			set
			{
				considerFixedPorts = value;
			}
		}

		internal void SetSelfLoopHandler(HierarchicalSelfLoopRouter handler)
		{
			selfLoopHandler = handler;
		}

		internal void SetLayoutSettings(GridPortSupport settings)
		{
			layoutSettings = settings;
		}

		/// <summary>
		/// Advances past every edge whose side value is below side and returns the first cell at or
		/// above it, or null. This acts as a jump to the start of a side's run where the list is
		/// ordered by side, as its callers treat it.
		/// </summary>
		private static ListCell<Edge> SkipBelow(ListCell<Edge> cell, sbyte[] sides, sbyte side)
		{
			while (cell != null && sides[cell.Info.Index] < side)
			{
				cell = cell.Next;
			}
			return cell;
		}

		/// <summary>
		/// Jumps to side's run, then walks it until stop holds. It returns the stopping cell (or
		/// the first cell past the run, or null) and, in count, how many cells of the run it
		/// passed. Example: sides 0,0,0 with stop true only on the third cell give count 2 and the
		/// third cell.
		/// </summary>
		private static ListCell<Edge> SkipUntil(ListCell<Edge> cell, sbyte[] sides, sbyte side, Predicate<Edge> stop, out int count)
		{
			cell = SkipBelow(cell, sides, side);
			count = 0;
			while (cell != null && (sides[cell.Info.Index] == side && !stop(cell.Info)))
			{
				cell = cell.Next;
				count++;
			}
			return cell;
		}

		/// <summary>
		/// Returns the first cell past side's run by jumping to the run of side + 1 or beyond.
		/// </summary>
		private static ListCell<Edge> SkipSide(ListCell<Edge> cell, sbyte[] sides, sbyte side)
		{
			return SkipBelow(cell, sides, (sbyte)(side + 1));
		}

		/// <summary>
		/// Gives each edge end a 1-based number within its side's run and keeps numbers already
		/// set. A preset number becomes the running counter, so unnumbered ends after it continue
		/// from it: numbers 0,3,0 on one side become 1,3,4. Starting currentSide at -128, the sbyte
		/// minimum, makes the first edge start a run.
		/// </summary>
		private static void NumberEdges(YList<Edge> edges, int[] numbers, sbyte[] sides)
		{
			int number = 0;
			sbyte currentSide = -128;
			foreach (Edge edge in edges)
			{
				sbyte side = sides[edge.Index];
				if (side != currentSide)
				{
					currentSide = side;
					number = 0;
				}
				if (numbers[edge.Index] > 0)
				{
					number = numbers[edge.Index];
				}
				else
				{
					numbers[edge.Index] = ++number;
				}
			}
		}

		/// <summary>
		/// True only when the context holds an edge context for edge and the selected candidate at
		/// the chosen end is concrete and on all sides. A null context or a missing edge context
		/// gives false.
		/// </summary>
		private static bool HasFixedCandidate(Edge edge, HierarchicalLayoutContext layoutContext, bool source)
		{
			if (layoutContext == null || layoutContext.GetEdgeContext(edge) == null)
			{
				return false;
			}
			HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
			LayoutPortCandidate layoutPortCandidate = (source ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate);
			return layoutPortCandidate != null && layoutPortCandidate.IsConcrete && layoutPortCandidate.IsOnAllSides;
		}

		/// <summary>
		/// Works only on side 0 of both lists. It finds the first end there for which the
		/// directed-top test holds (inStart, outStart), counts the unnumbered ends from it
		/// (inCount), and groups the numbered rest of side 0 by equal X offset. It then moves the
		/// counted ends, in and out in lockstep, in front of the group after which the running
		/// crossing sum is lowest. A pair is never placed before the group chosen for the previous
		/// pair, so pairs keep their order.
		/// </summary>
		private static void MergeSideEdges(YList<Edge> inEdges, YList<Edge> outEdges, IComparer<Edge> inComparer, IComparer<Edge> outComparer, int[] sourceNumbers, int[] targetNumbers, sbyte[] sourceSides, sbyte[] targetSides, PortAlignmentCoordinator paSupport)
		{
			int skipped;
			ListCell<Edge> inStart = SkipUntil(inEdges.FirstCell, targetSides, 0, paSupport.IsTargetDirectedTop, out skipped);
			ListCell<Edge> outStart = SkipUntil(outEdges.FirstCell, sourceSides, 0, paSupport.IsSourceDirectedTop, out skipped);
			int inCount;
			ListCell<Edge> inGroupsStart = SkipUntil(inStart, targetSides, 0, edge => targetNumbers[edge.Index] != 0, out inCount);
			int outCount;
			ListCell<Edge> outGroupsStart = SkipUntil(outStart, sourceSides, 0, edge => sourceNumbers[edge.Index] != 0, out outCount);
			// Only inCount decides whether anything moves; each moved in-end takes the out-end at
			// the same step along.
			if (inCount == 0)
			{
				return;
			}
			// Ends of side 0, used as the insertion anchor when no group follows and as the stop
			// for CreatePortGroups.
			ListCell<Edge> inEnd = SkipSide(inGroupsStart, targetSides, 0);
			ListCell<Edge> outEnd = SkipSide(outGroupsStart, sourceSides, 0);
			List<PortGroup> groups = CreatePortGroups(inGroupsStart, inEnd, outGroupsStart, outEnd);
			if (groups.Count == 0)
			{
				return;
			}
			ListCell<Edge> inCell = inStart;
			ListCell<Edge> outCell = outStart;
			int groupIndex = 0;
			for (int i = 0; i < inCount; i++)
			{
				// bestIndex may equal groups.Count, which means after the last group; then group
				// is null and the ends go before inEnd and outEnd.
				int bestIndex = FindBestGroupIndex(groups, groupIndex, inCell.Info, outCell.Info, inComparer, outComparer);
				PortGroup group = ((bestIndex < groups.Count) ? groups[bestIndex] : null);
				// Next cells are saved first because moving a cell changes its Next link.
				ListCell<Edge> nextInCell = inCell.Next;
				ListCell<Edge> nextOutCell = outCell.Next;
				ListCell<Edge> inBefore = group?.FirstInCell ?? inEnd;
				inEdges.RemoveCell(inCell);
				// A null anchor means side 0 runs to the end of the list, so the cell is appended.
				if (inBefore == null)
				{
					inEdges.AddLastCell(inCell);
				}
				else
				{
					inEdges.InsertCellBefore(inCell, inBefore);
				}
				ListCell<Edge> outBefore = group?.FirstOutCell ?? outEnd;
				outEdges.RemoveCell(outCell);
				if (outBefore == null)
				{
					outEdges.AddLastCell(outCell);
				}
				else
				{
					outEdges.InsertCellBefore(outCell, outBefore);
				}
				// Later pairs search from this group on, so they land at or after this pair.
				groupIndex = bestIndex;
				inCell = nextInCell;
				outCell = nextOutCell;
			}
		}

		/// <summary>
		/// Splits the numbered parts of the in-run and out-run into groups of consecutive cells
		/// with equal X offset (target offset for in-ends, source offset for out-ends). While both
		/// runs last, each group takes the smaller of the two current X values, so a group may hold
		/// cells of only one list; leftovers of either run form their own groups. Example: in X
		/// 0,0,10 and out X 0,5 give the groups {in 0,0; out 0}, {out 5} and {in 10}.
		/// </summary>
		private static List<PortGroup> CreatePortGroups(ListCell<Edge> inStart, ListCell<Edge> inEnd, ListCell<Edge> outStart, ListCell<Edge> outEnd)
		{
			List<PortGroup> list = new List<PortGroup>();
			ListCell<Edge> listCell = inStart;
			ListCell<Edge> listCell2 = outStart;
			while (listCell != inEnd && listCell2 != outEnd)
			{
				double num = Math.Min(listCell.Info.TargetPortOffset.X, listCell2.Info.SourcePortOffset.X);
				PortGroup group = new PortGroup();
				while (listCell != inEnd && listCell.Info.TargetPortOffset.X == num)
				{
					group.InCells.Add(listCell);
					listCell = listCell.Next;
				}
				while (listCell2 != outEnd && listCell2.Info.SourcePortOffset.X == num)
				{
					group.OutCells.Add(listCell2);
					listCell2 = listCell2.Next;
				}
				list.Add(group);
			}
			while (listCell != inEnd)
			{
				double x = listCell.Info.TargetPortOffset.X;
				PortGroup group = new PortGroup();
				while (listCell != inEnd && listCell.Info.TargetPortOffset.X == x)
				{
					group.InCells.Add(listCell);
					listCell = listCell.Next;
				}
				list.Add(group);
			}
			while (listCell2 != outEnd)
			{
				double x2 = listCell2.Info.SourcePortOffset.X;
				PortGroup group = new PortGroup();
				while (listCell2 != outEnd && listCell2.Info.SourcePortOffset.X == x2)
				{
					group.OutCells.Add(listCell2);
					listCell2 = listCell2.Next;
				}
				list.Add(group);
			}
			// Walking back, each group takes as anchors its own first cell of each kind or, if it
			// has none, the anchor of the next group, with inEnd and outEnd after the last. In the
			// example, {out 5} gets in 10 as its in-anchor and {in 10} gets outEnd as its
			// out-anchor.
			ListCell<Edge> firstInCell = inEnd;
			ListCell<Edge> firstOutCell = outEnd;
			foreach (PortGroup group in Enumerable.Reverse(list))
			{
				if (group.InCells.Count > 0)
				{
					firstInCell = SequenceEnds.FirstOrDefault(group.InCells);
				}
				if (group.OutCells.Count > 0)
				{
					firstOutCell = SequenceEnds.FirstOrDefault(group.OutCells);
				}
				group.FirstInCell = firstInCell;
				group.FirstOutCell = firstOutCell;
			}
			return list;
		}

		/// <summary>
		/// Sums crossing deltas group by group from startIndex. It returns the index just after the
		/// group where the running sum is lowest and below zero, or startIndex if the sum never
		/// drops below zero; ties keep the earlier group. Example: from 0, deltas -1, +2, -3 give
		/// sums -1, 1, -2, so the result is 3 and the pair goes in front of group 3, or at the end
		/// if only three groups exist.
		/// </summary>
		private static int FindBestGroupIndex(IEnumerable<PortGroup> groups, int startIndex, Edge inEdge, Edge outEdge, IComparer<Edge> inComparer, IComparer<Edge> outComparer)
		{
			int num = startIndex;
			int num2 = 0;
			int num3 = 0;
			int num4 = startIndex;
			foreach (PortGroup item in Enumerable.Skip(groups, startIndex))
			{
				num4++;
				int num5 = CountCrossings(inEdge, item.InCells, inComparer) + CountCrossings(outEdge, item.OutCells, outComparer);
				num3 += num5;
				if (num3 < num2)
				{
					num2 = num3;
					num = num4;
				}
			}
			return num;
		}

		/// <summary>
		/// Returns the number of cells the comparer puts after edge minus the number it puts before
		/// it; equal cells count zero. A negative value means placing edge past these cells lowers
		/// this count.
		/// </summary>
		private static int CountCrossings(Edge edge, List<ListCell<Edge>> cells, IComparer<Edge> comparer)
		{
			int num = 0;
			foreach (ListCell<Edge> item in cells)
			{
				int num2 = comparer.Compare(item.Info, edge);
				if (num2 < 0)
				{
					num--;
				}
				else if (num2 > 0)
				{
					num++;
				}
			}
			return num;
		}

		/// <summary>
		/// For each side run, acts only when the run begins with ends that are neither numbered nor
		/// aligned. Each of these leading ends moves into the placed part of the run, after the
		/// cell where the running crossing sum is lowest below zero and where IsInsertionPoint
		/// allows it. Each search starts at the previous end's insertion point, so the moved ends
		/// keep their relative order. A side whose first end is placed, or that has no placed end,
		/// stays as it is.
		/// </summary>
		private static void ReorderUnnumberedEdges(YList<Edge> edges, IComparer<Edge> comparer, sbyte[] sides, int[] numbers, Predicate<Edge> isAligned)
		{
			if (edges.Count <= 1)
			{
				return;
			}
			Predicate<Edge> isPlaced = edge => numbers[edge.Index] != 0 || isAligned(edge);
			ListCell<Edge> listCell = edges.FirstCell;
			// side is set below to the side actually found and then incremented, so sides missing
			// from the list are skipped and no side is visited twice.
			for (sbyte side = -1; side <= 1; side++)
			{
				ListCell<Edge> listCell2 = SkipBelow(listCell, sides, side);
				if (listCell2 == null)
				{
					return;
				}
				side = sides[listCell2.Info.Index];
				// If the run starts with a placed end, the next turn starts from that end and
				// skips the rest of this side.
				if (numbers[listCell2.Info.Index] > 0 || isAligned(listCell2.Info))
				{
					listCell = listCell2;
					continue;
				}
				ListCell<Edge> listCell3 = listCell2;
				int num;
				ListCell<Edge> listCell4 = SkipUntil(listCell3.Next, sides, side, isPlaced, out num);
				// num counts the unplaced ends after the first one, so num2 covers the whole
				// leading run.
				int num2 = num + 1;
				if (listCell4 == null)
				{
					return;
				}
				if (sides[listCell4.Info.Index] != side)
				{
					listCell = listCell4;
					continue;
				}
				// listCell now marks the end of this side's run for the searches below.
				listCell = SkipSide(listCell4.Next, sides, side);
				for (int i = 0; i < num2; i++)
				{
					int num3 = 0;
					ListCell<Edge> listCell5 = listCell4;
					int num4 = 0;
					Edge info = listCell3.Info;
					for (ListCell<Edge> current = listCell4; current != listCell; current = current.Next)
					{
						Edge info2 = current.Info;
						int num5 = comparer.Compare(info2, info);
						if (num5 < 0)
						{
							num3--;
						}
						else if (num5 > 0)
						{
							num3++;
						}
						// Only a strictly lower sum moves the spot, so ties keep the earliest
						// allowed one.
						if (num3 < num4 && IsInsertionPoint(current, listCell, numbers))
						{
							num4 = num3;
							listCell5 = current.Next;
						}
					}
					ListCell<Edge> listCell6 = listCell3;
					// The next leading end is taken before this one moves.
					listCell3 = listCell3.Next;
					// If the best spot is in front of its current successor, the end stays where
					// it is.
					if (listCell5 != listCell3)
					{
						edges.RemoveCell(listCell6);
						if (listCell5 == null)
						{
							edges.AddLastCell(listCell6);
						}
						else
						{
							edges.InsertCellBefore(listCell6, listCell5);
						}
					}
					// The next leading end searches from here, so it lands after this one.
					listCell4 = listCell5;
				}
			}
		}

		/// <summary>
		/// Tells whether an end may go right after cell. It may if cell is unnumbered, if cell is
		/// the last one before lastCell, or if the next cell has a different number, so ends
		/// sharing a number are never split. With numbers 2,2,3 the end may go after the second 2
		/// but not after the first.
		/// </summary>
		private static bool IsInsertionPoint(ListCell<Edge> cell, ListCell<Edge> lastCell, int[] numbers)
		{
			Edge info = cell.Info;
			bool flag = numbers[info.Index] == 0;
			ListCell<Edge> listCell = cell.Next;
			return flag || listCell == lastCell || numbers[info.Index] != numbers[listCell.Info.Index];
		}

		/// <summary>
		/// Handles the leading run of ends whose side is -2; if there are none, or every end is -2,
		/// nothing changes. Each such end moves into the assigned part after the point with the
		/// lowest running crossing sum and takes a side from its new neighbours: right if the end
		/// before it is right, left if the end after it is left, otherwise 0. It then gets a new
		/// free candidate for that side, built with the HasFixedCandidate result taken before the
		/// change, and its entry in sides is updated.
		/// </summary>
		private static void AssignUnassignedSides(YList<Edge> edges, IComparer<Edge> comparer, sbyte[] sides, int[] numbers, bool source, HierarchicalLayoutContext layoutContext)
		{
			if (edges.Count <= 1)
			{
				return;
			}
			ListCell<Edge> listCell = edges.FirstCell;
			int num = 0;
			// Counts the leading -2 run; listCell ends on the first assigned end.
			while (listCell != null && sides[listCell.Info.Index] == -2)
			{
				listCell = listCell.Next;
				num++;
			}
			if (num == 0 || num == edges.Count)
			{
				return;
			}
			ListCell<Edge> firstCell = edges.FirstCell;
			ListCell<Edge> listCell2 = listCell;
			ListCell<Edge> listCell3 = firstCell;
			// listCell2 is where the search starts; each end searches from the previous end's
			// spot, so their order is kept.
			for (; num > 0; num--)
			{
				int num2 = 0;
				ListCell<Edge> listCell4 = listCell2;
				int num3 = 0;
				Edge info = listCell3.Info;
				sbyte b2 = -1;
				for (ListCell<Edge> current = listCell2; current != null; current = current.Next)
				{
					Edge info2 = current.Info;
					sbyte b3 = sides[info2.Index];
					int num4 = comparer.Compare(info2, info);
					if (num4 < 0)
					{
						num2--;
					}
					else if (num4 > 0)
					{
						num2++;
					}
					// A tie also moves the spot when the previous end's side is at most 0 and this
					// end's side is at least 0. b2 starts at -1, so on a tie the first assigned
					// end can qualify.
					if ((num2 < num3 || (num2 == num3 && b2 <= 0 && b3 >= 0)) && IsInsertionPoint(current, null, numbers))
					{
						num3 = num2;
						listCell4 = current.Next;
					}
					b2 = b3;
				}
				ListCell<Edge> listCell5 = listCell3;
				listCell3 = listCell3.Next;
				// b4 is the side the end gets; it stays 0 unless a neighbour decides otherwise.
				sbyte b4 = 0;
				if (listCell4 != listCell3)
				{
					edges.RemoveCell(listCell5);
					if (listCell4 == null)
					{
						// When appended, the end takes the last end's side only if that side is
						// right (positive).
						sbyte b5 = sides[edges.LastCell.Info.Index];
						if (b5 > 0)
						{
							b4 = b5;
						}
						edges.AddLastCell(listCell5);
					}
					else
					{
						// The previous end is read before the insertion; with no previous end, -1
						// is used, which cannot give right.
						sbyte b5 = ((listCell4.Previous != null) ? sides[listCell4.Previous.Info.Index] : (sbyte)(-1));
						sbyte b6 = sides[listCell4.Info.Index];
						edges.InsertCellBefore(listCell5, listCell4);
						// Example: between a right end and a left end both checks match, and the
						// later one wins, giving -1.
						if (b5 > 0)
						{
							b4 = b5;
						}
						if (b6 < 0)
						{
							b4 = b6;
						}
					}
				}
				else
				{
					// The end did not move and stays in front of listCell4; it becomes left only
					// if that end is left.
					sbyte b5 = sides[listCell4.Info.Index];
					if (b5 < 0)
					{
						b4 = b5;
					}
				}
				bool flag = HasFixedCandidate(info, layoutContext, source);
				// 0 maps to Bottom for source ends and to Top for target ends; positive maps to
				// Right and negative to Left.
				PortSides portSide = ((b4 == 0) ? (source ? PortSides.Bottom : PortSides.Top) : ((b4 >= 0) ? PortSides.Right : PortSides.Left));
				layoutContext.ItemFactory.SetSelectedPortCandidate(info, source, LayoutPortCandidate.CreateFree(portSide, flag, info, source));
				sides[info.Index] = b4;
				// The next unassigned end searches from this spot on.
				listCell2 = listCell4;
			}
		}

		private static YList<Edge> CreateList(Edge[] edges, int count)
		{
			YList<Edge> yList = new YList<Edge>();
			for (int i = 0; i < count; i++)
			{
				yList.AddLast(edges[i]);
			}
			return yList;
		}

		[NotNull]
		private static PortAlignmentCoordinator CreatePortAlignmentSupport(LayoutGraph graph, HierarchicalLayoutContext layoutContext, sbyte[] sourceSides, sbyte[] targetSides)
		{
			// The side arrays passed here are the same arrays AssignPorts later fills node by
			// node.
			return new PortAlignmentCoordinator(graph, layoutContext, sourceSides, targetSides);
		}

		/// <summary>
		/// Registers each edge at node for which J7v6.d7Ud yields a key, so edges with equal keys
		/// end up sharing one port at this node.
		/// </summary>
		private static void CollectGroupedEdges(Node node, HierarchicalLayoutContext layoutContext, IMapper<J7v6.Tyar, SharedPort> idMapper, IMapper<Edge, SharedPort> sourceMapper, IMapper<Edge, SharedPort> targetMapper, YList<Edge> likelyOverlappingEdges)
		{
			foreach (Edge edge in node.Edges)
			{
				J7v6.Tyar key = J7v6.d7Ud(node, edge, layoutContext);
				if (key != null)
				{
					RegisterSharedPort(node, layoutContext, edge, key, idMapper, sourceMapper, targetMapper, likelyOverlappingEdges);
				}
			}
		}

		/// <summary>
		/// Does the same for aligned ports: in-edges are keyed by their aligned target port and
		/// out-edges by their aligned source port, each only when the coordinator returns one.
		/// </summary>
		private static void CollectAlignedEdges(Node node, HierarchicalLayoutContext layoutContext, PortAlignmentCoordinator paSupport, IMapper<PortAlignmentCoordinator.AlignedPort, SharedPort> idMapper, IMapper<Edge, SharedPort> sourceMapper, IMapper<Edge, SharedPort> targetMapper, YList<Edge> likelyOverlappingEdges)
		{
			foreach (Edge inEdge in node.InEdges)
			{
				PortAlignmentCoordinator.AlignedPort pyKg = paSupport.GetAlignedTargetPort(inEdge);
				if (pyKg != null)
				{
					RegisterSharedPort(node, layoutContext, inEdge, pyKg, idMapper, sourceMapper, targetMapper, likelyOverlappingEdges);
				}
			}
			foreach (Edge outEdge in node.OutEdges)
			{
				PortAlignmentCoordinator.AlignedPort pyKg2 = paSupport.GetAlignedSourcePort(outEdge);
				if (pyKg2 != null)
				{
					RegisterSharedPort(node, layoutContext, outEdge, pyKg2, idMapper, sourceMapper, targetMapper, likelyOverlappingEdges);
				}
			}
		}

		/// <summary>
		/// The first edge under a key becomes the port's representative and is left out of both
		/// mappers, so it is sorted and placed like an unshared edge. A later, thicker edge takes
		/// over: the old representative is then mapped at its end at node and added to
		/// likelyOverlappingEdges. Otherwise the later edge itself is mapped and added, and equal
		/// thickness keeps the earlier edge. Mapped edges get the representative's offset in
		/// CopySharedPortOffsets.
		/// </summary>
		private static void RegisterSharedPort<TKey>(Node node, HierarchicalLayoutContext layoutContext, Edge edge, TKey tuple, IMapper<TKey, SharedPort> idMapper, IMapper<Edge, SharedPort> sourceMapper, IMapper<Edge, SharedPort> targetMapper, YList<Edge> likelyOverlappingEdges)
		{
			double thickness = layoutContext.GetEdgeContext(edge).Thickness;
			SharedPort value = idMapper[tuple];
			if (value != null)
			{
				if (value.Thickness < thickness)
				{
					Edge edge2 = value.RepresentativeEdge;
					// The end at node is chosen by whether node is the edge's source.
					if (edge2.Source == node)
					{
						sourceMapper[edge2] = value;
					}
					else
					{
						targetMapper[edge2] = value;
					}
					likelyOverlappingEdges.Add(edge2);
					value.RepresentativeEdge = edge;
					value.Thickness = thickness;
					return;
				}
				if (edge.Source == node)
				{
					sourceMapper[edge] = value;
				}
				else
				{
					targetMapper[edge] = value;
				}
				likelyOverlappingEdges.Add(edge);
				return;
			}
			idMapper[tuple] = new SharedPort
			{
				RepresentativeEdge = edge,
				Thickness = thickness
			};
		}

		/// <summary>
		/// Skips every edge mapped to a shared port, so only representatives and unshared edges are
		/// ordered. buffer has maxDegree slots, which AssignPorts sets to at least the largest in-
		/// or out-degree of any node in the layers.
		/// </summary>
		private static YList<Edge> SortUnsharedEdges(IEnumerable<Edge> edges, IMapper<Edge, SharedPort> sharedPorts, Edge[] buffer, IComparer<Edge> firstComparer, IComparer<Edge> secondComparer)
		{
			int num = 0;
			foreach (Edge item in edges)
			{
				if (sharedPorts[item] == null)
				{
					buffer[num++] = item;
				}
			}
			// Two passes. The second comparer sets the final order and the first acts as a
			// tiebreak. This assumes ArrayOps.StableSortRange keeps the order of equal items.
			ArrayOps.StableSortRange<Edge>(buffer, 0, num, firstComparer);
			ArrayOps.StableSortRange<Edge>(buffer, 0, num, secondComparer);
			return CreateList(buffer, num);
		}

		/// <summary>
		/// For each same-layer edge, adds a helper node and two helper edges that link it to both
		/// endpoints; with UpperSameLayerEdge the helper is their source, otherwise their target.
		/// The helper gets position -1 and layer -(i + 1), a negative value apart from the real
		/// indices, which start at 0. The edge is stored at node2.Index - helperNodesOffset, which
		/// expects helper indices to follow the original node count.
		/// </summary>
		private static void InsertSameLayerHelpers(LayoutGraph graph, HierarchicalLayoutContext layoutContext, int[] positions, int[] layerIndices, List<Node> verticalHelperNodes, Edge[] relevantEdges, int helperNodesOffset)
		{
			ItemFactory itemFactory = layoutContext.ItemFactory;
			IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
			for (int i = 0; i < layers.Count; i++)
			{
				foreach (Node node in layers[i].Nodes)
				{
					for (ListCell<Edge> firstCell = layoutContext.GetNodeContext(node).FirstSameLayerEdgeCell; firstCell != null; firstCell = firstCell.Next)
					{
						Edge info = firstCell.Info;
						// Each same-layer edge appears at both of its endpoints; handling it only
						// at its source gives one helper per edge.
						if (info.Source != node)
						{
							continue;
						}
						HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(info);
						Node node2 = graph.CreateNode((Node)null, (RectD?)null);
						verticalHelperNodes.Add(node2);
						if (edgeContext.UpperSameLayerEdge)
						{
							itemFactory.CreateHelperEdge(node2, node, info, false, true, true, false);
							itemFactory.CreateHelperEdge(node2, info.Target, info, false, true, false, false);
						}
						else
						{
							itemFactory.CreateHelperEdge(node, node2, info, true, false, false, false);
							itemFactory.CreateHelperEdge(info.Target, node2, info, true, false, true, false);
						}
						positions[node2.Index] = -1;
						layerIndices[node2.Index] = -(i + 1);
						relevantEdges[node2.Index - helperNodesOffset] = info;
					}
				}
			}
		}

		/// <summary>
		/// Gives each same-layer edge back the port candidates and offsets that its helper edges
		/// received, then removes the edge again; once all edges are done, the helper nodes are
		/// removed. Each edge is reinserted only for this update.
		/// </summary>
		private static void RemoveSameLayerHelpers(LayoutGraph graph, HierarchicalLayoutContext layoutContext, List<Node> verticalHelperNodes, Edge[] relevantEdges, int helperNodesOffset)
		{
			ItemFactory itemFactory = layoutContext.ItemFactory;
			for (int i = 0; i < verticalHelperNodes.Count; i++)
			{
				Node node = verticalHelperNodes[i];
				Edge edge = relevantEdges[node.Index - helperNodesOffset];
				graph.Reinsert(edge);
				HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
				// Out-edges mean the helper was the source of its helper edges, so their target
				// ends sit at the real nodes; otherwise their source ends do.
				if (node.OutDegree > 0)
				{
					Edge edge2 = node.FirstOutEdge;
					Edge edge3 = node.LastOutEdge;
					HierarchicalLayoutEdgeContext edgeContext2 = layoutContext.GetEdgeContext(edge2);
					HierarchicalLayoutEdgeContext edgeContext3 = layoutContext.GetEdgeContext(edge3);
					// The code checks which helper edge reaches the same-layer edge's source
					// instead of relying on creation order; the other helper edge gives the target
					// end.
					if (edge2.Target == edge.Source)
					{
						if (edgeContext2.SelectedTargetPortCandidate != edgeContext.SelectedSourcePortCandidate)
						{
							// A candidate is set only when it differs, and
							// SetSelectedPortCandidate returns the context that the next
							// comparison must use.
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, true, edgeContext2.SelectedTargetPortCandidate);
						}
						if (edgeContext3.SelectedTargetPortCandidate != edgeContext.SelectedTargetPortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, false, edgeContext3.SelectedTargetPortCandidate);
						}
						edge.SourcePortOffset = edge2.TargetPortOffset;
						edge.TargetPortOffset = edge3.TargetPortOffset;
					}
					else
					{
						if (edgeContext3.SelectedTargetPortCandidate != edgeContext.SelectedSourcePortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, true, edgeContext3.SelectedTargetPortCandidate);
						}
						if (edgeContext2.SelectedTargetPortCandidate != edgeContext.SelectedTargetPortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, false, edgeContext2.SelectedTargetPortCandidate);
						}
						edge.SourcePortOffset = edge3.TargetPortOffset;
						edge.TargetPortOffset = edge2.TargetPortOffset;
					}
				}
				else
				{
					Edge edge4 = node.FirstInEdge;
					Edge edge5 = node.LastInEdge;
					HierarchicalLayoutEdgeContext edgeContext4 = layoutContext.GetEdgeContext(edge4);
					HierarchicalLayoutEdgeContext edgeContext5 = layoutContext.GetEdgeContext(edge5);
					if (edge4.Source == edge.Source)
					{
						if (edgeContext4.SelectedSourcePortCandidate != edgeContext.SelectedSourcePortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, true, edgeContext4.SelectedSourcePortCandidate);
						}
						if (edgeContext5.SelectedSourcePortCandidate != edgeContext.SelectedTargetPortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, false, edgeContext5.SelectedSourcePortCandidate);
						}
						edge.SourcePortOffset = edge4.SourcePortOffset;
						edge.TargetPortOffset = edge5.SourcePortOffset;
					}
					else
					{
						if (edgeContext5.SelectedSourcePortCandidate != edgeContext.SelectedSourcePortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, true, edgeContext5.SelectedSourcePortCandidate);
						}
						if (edgeContext4.SelectedSourcePortCandidate != edgeContext.SelectedTargetPortCandidate)
						{
							edgeContext = itemFactory.SetSelectedPortCandidate(edge, false, edgeContext4.SelectedSourcePortCandidate);
						}
						edge.SourcePortOffset = edge5.SourcePortOffset;
						edge.TargetPortOffset = edge4.SourcePortOffset;
					}
				}
				graph.Remove(edge);
			}
			// Helpers are removed only after every edge is updated, since each update reads the
			// helper's edges.
			for (int j = 0; j < verticalHelperNodes.Count; j++)
			{
				Node node2 = verticalHelperNodes[j];
				graph.Remove(node2);
			}
		}

		/// <summary>
		/// For each edge mapped to a shared port, copies the representative's offset at the same
		/// node: its source offset when both edges start at that node, its target offset otherwise.
		/// AssignPorts calls this after AssignPortCoordinates for the node.
		/// </summary>
		private static void CopySharedPortOffsets(YList<Edge> edges, IMapper<Edge, SharedPort> sourceMapper, IMapper<Edge, SharedPort> targetMapper)
		{
			foreach (Edge item in edges)
			{
				SharedPort sourcePort = sourceMapper[item];
				SharedPort targetPort = targetMapper[item];
				if (sourcePort != null)
				{
					if (item.Source == sourcePort.RepresentativeEdge.Source)
					{
						item.SourcePortOffset = sourcePort.RepresentativeEdge.SourcePortOffset;
					}
					else
					{
						item.SourcePortOffset = sourcePort.RepresentativeEdge.TargetPortOffset;
					}
				}
				if (targetPort != null)
				{
					if (item.Target == targetPort.RepresentativeEdge.Target)
					{
						item.TargetPortOffset = targetPort.RepresentativeEdge.TargetPortOffset;
					}
					else
					{
						item.TargetPortOffset = targetPort.RepresentativeEdge.SourcePortOffset;
					}
				}
			}
		}

		/// <summary>
		/// Adds the self-loop entries to snp, then picks the interval distributor (GridAssigner
		/// when the grid settings are active, a7Ze otherwise). It then picks the strategy:
		/// GridPortStrategy for plain nodes, or SideBlockPortAssigner with strict constraint order
		/// off when the node has aligned ports or a top-directed edge.
		/// </summary>
		private void AssignPortCoordinates([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] NodeSides snp, [NotNull] NodeSides selfLoopPorts, [NotNull] SelectedPortCandidateSupport spcSupport, [NotNull] PortAlignmentCoordinator paSupport)
		{
			if (selfLoopPorts != null)
			{
				snp.P7ts(selfLoopPorts);
			}
			IIntervalPortAssigner distributor;
			if (!layoutSettings.IsActive())
			{
				distributor = new a7Ze(layoutContext, selfLoopHandler);
			}
			else
			{
				distributor = new GridAssigner(layoutContext, selfLoopHandler, layoutSettings);
			}
			GridPortStrategy assigner;
			if (!paSupport.HasAlignedPortsAtNode(node) && !paSupport.HasTopDirectedEdgeAtNode(node))
			{
				assigner = new GridPortStrategy(this, layoutContext, distributor, spcSupport, layoutSettings);
			}
			else
			{
				assigner = new SideBlockPortAssigner(this, layoutContext, distributor, spcSupport, layoutSettings, paSupport);
				((SideBlockPortAssigner)assigner).ENFORCE_STRICT_PORT_CONSTRAINT_ORDER = false;
			}
			assigner.AssignPorts(node, snp);
		}

		public virtual void AssignPorts([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
		{
			List<Node> helperNodes = new List<Node>(64);
			SelectedPortCandidateSupport spcSupport = new SelectedPortCandidateSupport();
			spcSupport.c7q7(ConsiderFixedPorts);
			// Summed over all nodes and halved below; this gives the number of same-layer edges if
			// each one is counted at both of its nodes.
			int num = 0;
			foreach (Node node in graph.Nodes)
			{
				HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
				num += nodeContext.SameLayerEdgeCount;
			}
			// Sized for the original nodes plus one helper per same-layer edge; helper entries
			// start at helperNodesOffset.
			int[] layerIndices = new int[graph.Nodes.Count + num / 2];
			int[] positions = new int[graph.Nodes.Count + num / 2];
			int helperNodesOffset = graph.Nodes.Count;
			Edge[] sameLayerEdges = new Edge[num / 2];
			// Kept at least 2 and raised below to the largest in- or out-degree of a layered node,
			// so buffer can hold any edge list SortUnsharedEdges receives.
			int maxDegree = 2;
			InsertSameLayerHelpers(graph, layoutContext, positions, layerIndices, helperNodes, sameLayerEdges, helperNodesOffset);
			IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
			for (int num4 = 0; num4 < layers.Count; num4++)
			{
				HierarchicalLayoutLayer hierarchicalLayoutLayer = layers[num4];
				int num5 = 0;
				foreach (Node node2 in hierarchicalLayoutLayer.Nodes)
				{
					layerIndices[node2.Index] = num4;
					positions[node2.Index] = num5;
					maxDegree = Math.Max(maxDegree, Math.Max(node2.InDegree, node2.OutDegree));
					num5++;
				}
			}
			// Counted after the helpers are inserted, so helper edges get slots as well.
			int num6 = graph.Edges.Count;
			sbyte[] sourceSides = new sbyte[num6];
			sbyte[] targetSides = new sbyte[num6];
			int[] sourceNumbers = new int[num6];
			int[] targetNumbers = new int[num6];
			PortAlignmentCoordinator paSupport = CreatePortAlignmentSupport(graph, layoutContext, sourceSides, targetSides);
			Func<Edge, int> func = (Edge edge) => paSupport.GetOriginalSourceSideIsTop(edge);
			Func<Edge, int> func2 = (Edge edge) => paSupport.GetOriginalTargetSideIsTop(edge);
			// The first comparer set sorts each node's ends, with context comparers as the first
			// pass and its edge comparers as the second. The second set's edge comparers drive
			// merging, reordering and side assignment.
			EdgeOrderComparers sortSupport = EdgeOrderComparers.CreateFromLayers(graph, layoutContext, layerIndices, positions, sourceSides, sourceNumbers, func, targetSides, targetNumbers, func2, EdgeStraighteningPolicy.bg4A, SelfLoopPlacement.t7Zr, EdgeGroupingStrategy.dgC4);
			IComparer<Edge> comparer = sortSupport.CreateContextComparer(true, layoutContext);
			IComparer<Edge> comparer2 = sortSupport.CreateContextComparer(false, layoutContext);
			IComparer<Edge> comparer3 = sortSupport.CreateEdgeComparer(true);
			IComparer<Edge> comparer4 = sortSupport.CreateEdgeComparer(false);
			EdgeOrderComparers sortSupport2 = EdgeOrderComparers.Create(layerIndices, positions, sourceSides, sourceNumbers, func, targetSides, targetNumbers, func2, EdgeStraighteningPolicy.Mg43, SelfLoopPlacement.R7ZG, EdgeGroupingStrategy.fgCz);
			IComparer<Edge> comparer5 = sortSupport2.CreateEdgeComparer(true);
			IComparer<Edge> comparer6 = sortSupport2.CreateEdgeComparer(false);
			Edge[] buffer = new Edge[maxDegree];
			IMapper<Edge, SharedPort> sourceSharedPorts = zaldaNia.Utils.Mappers.CreateMapper<Edge, SharedPort>();
			IMapper<Edge, SharedPort> targetSharedPorts = zaldaNia.Utils.Mappers.CreateMapper<Edge, SharedPort>();
			IMapper<J7v6.Tyar, SharedPort> groupedPorts = zaldaNia.Utils.Mappers.CreateMapper<J7v6.Tyar, SharedPort>();
			IMapper<PortAlignmentCoordinator.AlignedPort, SharedPort> alignedPorts = zaldaNia.Utils.Mappers.CreateMapper<PortAlignmentCoordinator.AlignedPort, SharedPort>();
			for (int num7 = 0; num7 < layers.Count; num7++)
			{
				foreach (Node node3 in layers[num7].Nodes)
				{
					// Alignment and shared-port collection run for every node, before the type
					// check skips all nodes except Regular, GroupBegin and GroupEnd.
					PortAlignmentCoordinator.AlignPortsAtNode(node3, layoutContext);
					// Collects edges mapped to a shared port at this node; they get their offsets
					// at the end of this node's pass.
					YList<Edge> yList2 = new YList<Edge>();
					CollectGroupedEdges(node3, layoutContext, groupedPorts, sourceSharedPorts, targetSharedPorts, yList2);
					CollectAlignedEdges(node3, layoutContext, paSupport, alignedPorts, sourceSharedPorts, targetSharedPorts, yList2);
					NodeSides selfLoopPorts = null;
					if (selfLoopHandler.f7aT(node3))
					{
						selfLoopPorts = selfLoopHandler.F7aw(graph, node3, layoutContext);
					}
					HierarchicalLayoutNodeType type = layoutContext.GetNodeContext(node3).Type;
					if (type != HierarchicalLayoutNodeType.Regular && type != HierarchicalLayoutNodeType.GroupBegin && type != HierarchicalLayoutNodeType.GroupEnd)
					{
						continue;
					}
					NodeSides snp = new NodeSides(node3.Layout);
					// Order matters: ends are sorted, then merged and reordered, then -2 ends get
					// sides and numbers are filled. Only then are the side buckets filled and the
					// fixed and aligned orders restored before coordinates are computed.
					YList<Edge> yList3 = SortUnsharedEdges(node3.InEdges, targetSharedPorts, buffer, comparer2, comparer4);
					YList<Edge> yList4 = SortUnsharedEdges(node3.OutEdges, sourceSharedPorts, buffer, comparer, comparer3);
					MergeSideEdges(yList3, yList4, comparer5, comparer6, sourceNumbers, targetNumbers, sourceSides, targetSides, paSupport);
					ReorderUnnumberedEdges(yList3, comparer5, targetSides, targetNumbers, paSupport.IsTargetDirectedTop);
					ReorderUnnumberedEdges(yList4, comparer6, sourceSides, sourceNumbers, paSupport.IsSourceDirectedTop);
					AssignUnassignedSides(yList3, comparer5, targetSides, targetNumbers, false, layoutContext);
					AssignUnassignedSides(yList4, comparer6, sourceSides, sourceNumbers, true, layoutContext);
					NumberEdges(yList3, targetNumbers, targetSides);
					NumberEdges(yList4, sourceNumbers, sourceSides);
					DistributeInEdges(yList3, layoutContext, snp, targetSides);
					DistributeOutEdges(yList4, layoutContext, snp, sourceSides);
					SortByFixedPorts(node3, layoutContext, snp, spcSupport);
					AlignPortPairs(node3, layoutContext, snp, paSupport, spcSupport);
					AssignPortCoordinates(node3, layoutContext, snp, selfLoopPorts, spcSupport, paSupport);
					CopySharedPortOffsets(yList2, sourceSharedPorts, targetSharedPorts);
				}
			}
			// Runs after all nodes, so the helper edges already carry their final ports.
			RemoveSameLayerHelpers(graph, layoutContext, helperNodes, sameLayerEdges, helperNodesOffset);
			paSupport.FixPortsOfTopDirectedEdges(graph, layoutContext);
		}

		/// <summary>
		/// Puts each out-end into the bucket of its selected source candidate's side and records
		/// that side in sides: 0 for no candidate, all sides or bottom, 1 for right, -1 for left.
		/// The bottom and left buckets use AddFirst, so they end up in reverse list order, and the
		/// right bucket uses AddLast. With ConsiderFixedPorts off, ends with a concrete candidate
		/// get a side but no bucket entry. An end whose candidate matches none of these tests gets
		/// neither.
		/// </summary>
		private void DistributeOutEdges(YList<Edge> edges, HierarchicalLayoutContext layoutContext, NodeSides snp, sbyte[] sides)
		{
			if (edges.Count == 0)
			{
				return;
			}
			EdgeBucket bottomEdges = snp.M7tZ(2).FirstLayer();
			EdgeBucket rightEdges = snp.M7tZ(1).FirstTrack();
			EdgeBucket leftEdges = snp.M7tZ(3).SecondLayer();
			foreach (Edge item in edges)
			{
				LayoutPortCandidate selectedSourcePortCandidate = layoutContext.GetEdgeContext(item).SelectedSourcePortCandidate;
				if (selectedSourcePortCandidate == null || selectedSourcePortCandidate.IsOnAllSides || selectedSourcePortCandidate.IsOnBottomSide)
				{
					if (selectedSourcePortCandidate == null || ConsiderFixedPorts || !selectedSourcePortCandidate.IsConcrete)
					{
						bottomEdges.AddFirst(item);
					}
					sides[item.Index] = 0;
				}
				else if (selectedSourcePortCandidate.IsOnRightSide)
				{
					if (ConsiderFixedPorts || !selectedSourcePortCandidate.IsConcrete)
					{
						rightEdges.AddLast(item);
					}
					sides[item.Index] = 1;
				}
				else if (selectedSourcePortCandidate.IsOnLeftSide)
				{
					if (ConsiderFixedPorts || !selectedSourcePortCandidate.IsConcrete)
					{
						leftEdges.AddFirst(item);
					}
					sides[item.Index] = -1;
				}
			}
		}

		/// <summary>
		/// Same split for in-ends by their target candidate, with top in place of bottom; here the
		/// top and right buckets use AddLast and only the left bucket uses AddFirst.
		/// </summary>
		private void DistributeInEdges(YList<Edge> edges, HierarchicalLayoutContext layoutContext, NodeSides snp, sbyte[] sides)
		{
			if (edges.Count == 0)
			{
				return;
			}
			EdgeBucket topEdges = snp.M7tZ(0).FirstLayer();
			EdgeBucket rightEdges = snp.M7tZ(1).SecondLayer();
			EdgeBucket leftEdges = snp.M7tZ(3).FirstTrack();
			foreach (Edge item in edges)
			{
				LayoutPortCandidate selectedTargetPortCandidate = layoutContext.GetEdgeContext(item).SelectedTargetPortCandidate;
				if (selectedTargetPortCandidate == null || selectedTargetPortCandidate.IsOnAllSides || selectedTargetPortCandidate.IsOnTopSide)
				{
					if (selectedTargetPortCandidate == null || ConsiderFixedPorts || !selectedTargetPortCandidate.IsConcrete)
					{
						topEdges.AddLast(item);
					}
					sides[item.Index] = 0;
				}
				else if (selectedTargetPortCandidate.IsOnRightSide)
				{
					if (ConsiderFixedPorts || !selectedTargetPortCandidate.IsConcrete)
					{
						rightEdges.AddLast(item);
					}
					sides[item.Index] = 1;
				}
				else if (selectedTargetPortCandidate.IsOnLeftSide)
				{
					if (ConsiderFixedPorts || !selectedTargetPortCandidate.IsConcrete)
					{
						leftEdges.AddFirst(item);
					}
					sides[item.Index] = -1;
				}
			}
		}

		/// <summary>
		/// Sorts the fixed ends of the side entries M7tZ(3) and M7tZ(1) by distance to border; the
		/// other sides are not touched.
		/// </summary>
		private static void SortByFixedPorts([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] NodeSides snp, [NotNull] SelectedPortCandidateSupport spcSupport)
		{
			SortSideByFixedPorts(node, layoutContext, snp.M7tZ(3), spcSupport);
			SortSideByFixedPorts(node, layoutContext, snp.M7tZ(1), spcSupport);
		}

		/// <summary>
		/// Keeps non-fixed ends in place and insertion-sorts the fixed ones, those U7q2 accepts, by
		/// DistanceToBorder. A fixed end nearer than the farthest one seen so far moves in front of
		/// the first earlier fixed end that is farther; fixed distances 2, 8, 5 become 2, 5, 8. The
		/// search always finds such an end, because the one at maxPosition is farther. The side is
		/// then rebuilt from the result.
		/// </summary>
		private static void SortSideByFixedPorts([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] O7DV side, [NotNull] SelectedPortCandidateSupport spcSupport)
		{
			YList<Edge> edges = new YList<Edge>(side.GetEdges(false));
			YList<ListCell<Edge>> fixedCells = new YList<ListCell<Edge>>();
			double maxPosition = double.NegativeInfinity;
			ListCell<Edge> cell = edges.FirstCell;
			while (cell != null)
			{
				Edge edge = cell.Info;
				bool atSource = edge.Source == node;
				if (spcSupport.U7q2(edge, layoutContext, atSource))
				{
					PointD offset = atSource ? edge.SourcePortOffset : edge.TargetPortOffset;
					double position = side.DistanceToBorder(offset, false);
					if (position < maxPosition)
					{
						// next is saved before the cell moves.
						ListCell<Edge> next = cell.Next;
						ListCell<ListCell<Edge>> fixedCell = fixedCells.FirstCell;
						for (; fixedCell != null; fixedCell = fixedCell.Next)
						{
							Edge other = fixedCell.Info.Info;
							PointD otherOffset = other.Source == node ? other.SourcePortOffset : other.TargetPortOffset;
							if (side.DistanceToBorder(otherOffset, false) > position)
							{
								break;
							}
						}
						edges.RemoveCell(cell);
						edges.InsertCellBefore(cell, fixedCell.Info);
						// fixedCells stays in the same order as the fixed ends in edges.
						fixedCells.InsertBefore(cell, fixedCell);
						cell = next;
					}
					else
					{
						maxPosition = position;
						fixedCells.Add(cell);
						cell = cell.Next;
					}
				}
				else
				{
					cell = cell.Next;
				}
			}
			ReplaceSideEdges(side, edges, false);
		}

		/// <summary>
		/// Pairs ends on the two sides that share an unmodified specified port candidate, numbering
		/// them by their order on the M7tZ(3) side read in reverse. It then orders the M7tZ(1) side
		/// to match, gives the coordinator each pair's number, and keeps the pairs consistent with
		/// fixed ends before writing both sides back. The reversed side is written back reversed,
		/// which restores its direction.
		/// </summary>
		private static void AlignPortPairs([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] NodeSides snp, [NotNull] PortAlignmentCoordinator paSupport, [NotNull] SelectedPortCandidateSupport spcSupport)
		{
			if (!paSupport.HasAlignedPortsAtNode(node))
			{
				return;
			}
			O7DV leftSide = snp.M7tZ(3);
			O7DV rightSide = snp.M7tZ(1);
			YList<Edge> leftEdges = new YList<Edge>(leftSide.GetEdges(true));
			YList<Edge> rightEdges = new YList<Edge>(rightSide.GetEdges(false));
			int idCount;
			Dictionary<object, int> idToPosition = CollectIdPositions(node, leftEdges, layoutContext, paSupport, spcSupport, out idCount);
			// No non-fixed end on the first side has such a candidate, so there is nothing to
			// pair.
			if (idCount == 0)
			{
				return;
			}
			ListCell<Edge>[] positionToEastCell = new ListCell<Edge>[idCount];
			SortByIdPosition(node, rightEdges, idToPosition, positionToEastCell, paSupport);
			StorePositions(node, leftEdges, idToPosition, positionToEastCell, paSupport);
			StorePositions(node, rightEdges, idToPosition, positionToEastCell, paSupport);
			SortAgainstFixedPorts(node, layoutContext, leftEdges, rightEdges, leftSide, rightSide, paSupport, spcSupport, idCount);
			ReplaceSideEdges(leftSide, leftEdges, true);
			ReplaceSideEdges(rightSide, rightEdges, false);
		}

		/// <summary>
		/// Numbers the non-fixed ends that have an unmodified specified candidate 1, 2 and so on in
		/// list order, keyed by that candidate; count ends as the last number. Dictionary.Add
		/// throws ArgumentException on a repeated key, so a candidate may occur only once among
		/// these ends.
		/// </summary>
		[NotNull]
		private static Dictionary<object, int> CollectIdPositions([NotNull] Node node, [NotNull] IEnumerable<Edge> edges, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] PortAlignmentCoordinator paSupport, [NotNull] SelectedPortCandidateSupport spcSupport, out int count)
		{
			count = 0;
			Dictionary<object, int> idToPosition = new Dictionary<object, int>();
			foreach (Edge edge in edges)
			{
				if (!spcSupport.U7q2(edge, layoutContext, edge.Source == node))
				{
					object id = paSupport.GetUnmodifiedSpecifiedPortCandidateAtNode(edge, node);
					if (id != null)
					{
						idToPosition.Add(id, ++count);
					}
				}
			}
			return idToPosition;
		}

		/// <summary>
		/// Orders the ends of the other side that carry a numbered candidate by that number, leaves
		/// the rest in place, and records the cell for each number in positionToEastCell. An end
		/// numbered below the highest seen so far moves in front of the recorded cell with the next
		/// higher number; the cell at maxPosition guarantees that one exists. Example: numbers 1,
		/// 3, 2 become 1, 2, 3.
		/// </summary>
		[NotNull]
		private static void SortByIdPosition([NotNull] Node node, [NotNull] YList<Edge> rightEdges, [NotNull] Dictionary<object, int> idToPosition, [NotNull] ListCell<Edge>[] positionToEastCell, [NotNull] PortAlignmentCoordinator paSupport)
		{
			ListCell<Edge> cell = rightEdges.FirstCell;
			int maxPosition = 0;
			while (cell != null)
			{
				Edge edge = cell.Info;
				object id = paSupport.GetUnmodifiedSpecifiedPortCandidateAtNode(edge, node);
				int position;
				if (id == null || !idToPosition.TryGetValue(id, out position))
				{
					cell = cell.Next;
				}
				else
				{
					positionToEastCell[position - 1] = cell;
					if (position < maxPosition)
					{
						ListCell<Edge> next = cell.Next;
						ListCell<Edge> before = null;
						for (int i = position; i < maxPosition; i++)
						{
							if (positionToEastCell[i] != null)
							{
								before = positionToEastCell[i];
								break;
							}
						}
						rightEdges.RemoveCell(cell);
						rightEdges.InsertCellBefore(cell, before);
						cell = next;
					}
					else
					{
						maxPosition = position;
						cell = cell.Next;
					}
				}
			}
		}

		/// <summary>
		/// Gives the coordinator a pair number only for ends whose number was matched on the other
		/// side, meaning their positionToEastCell slot is filled; all other ends are skipped.
		/// </summary>
		private static void StorePositions([NotNull] Node node, [NotNull] YList<Edge> edges, [NotNull] Dictionary<object, int> idToPosition, [NotNull] ListCell<Edge>[] positionToEastCell, [NotNull] PortAlignmentCoordinator paSupport)
		{
			foreach (Edge edge in edges)
			{
				object id = paSupport.GetUnmodifiedSpecifiedPortCandidateAtNode(edge, node);
				int position;
				if (id != null && idToPosition.TryGetValue(id, out position) && positionToEastCell[position - 1] != null)
				{
					paSupport.SetSourceOrTargetSideIsTop(edge, node, position);
				}
			}
		}

		/// <summary>
		/// Runs SortRelativeToFixedPorts in both directions, with each side measuring offsets by
		/// its own DistanceToBorder (the left one with true, the right one with false), so each
		/// side adjusts to the fixed ends of the other.
		/// </summary>
		private static void SortAgainstFixedPorts([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] YList<Edge> leftEdges, [NotNull] YList<Edge> rightEdges, [NotNull] O7DV leftSide, [NotNull] O7DV rightSide, [NotNull] PortAlignmentCoordinator paSupport, [NotNull] SelectedPortCandidateSupport spcSupport, int idCount)
		{
			Func<Edge, double> leftPosition = (Edge edge) => leftSide.DistanceToBorder((edge.Source == node) ? edge.SourcePortOffset : edge.TargetPortOffset, true);
			Func<Edge, double> rightPosition = (Edge edge) => rightSide.DistanceToBorder((edge.Source == node) ? edge.SourcePortOffset : edge.TargetPortOffset, false);
			SortRelativeToFixedPorts(node, layoutContext, leftEdges, rightEdges, leftPosition, rightPosition, paSupport, spcSupport, idCount);
			SortRelativeToFixedPorts(node, layoutContext, rightEdges, leftEdges, rightPosition, leftPosition, paSupport, spcSupport, idCount);
		}

		/// <summary>
		/// First walks firstEdges backwards and records, for each paired end, the distance of the
		/// nearest fixed end after it (positive infinity if none) as the limit for its pair number.
		/// It then walks secondEdges: a paired end whose limit is at or below the distance of the
		/// last fixed end passed moves in front of the first fixed end whose distance reaches that
		/// limit. Example: with fixed ends at 3 and 6 passed, an end with limit 4 moves in front of
		/// the one at 6.
		/// </summary>
		private static void SortRelativeToFixedPorts([NotNull] Node node, [NotNull] HierarchicalLayoutContext layoutContext, [NotNull] YList<Edge> firstEdges, [NotNull] YList<Edge> secondEdges, [NotNull] Func<Edge, double> firstToPosition, [NotNull] Func<Edge, double> secondToPosition, [NotNull] PortAlignmentCoordinator paSupport, [NotNull] SelectedPortCandidateSupport spcSupport, int idCount)
		{
			double[] limits = new double[idCount];
			double nextFixedPosition = double.PositiveInfinity;
			for (ListCell<Edge> cell = firstEdges.LastCell; cell != null; cell = cell.Previous)
			{
				Edge edge = cell.Info;
				bool atSource = edge.Source == node;
				if (spcSupport.U7q2(edge, layoutContext, atSource))
				{
					nextFixedPosition = firstToPosition(edge);
				}
				else if (paSupport.IsSourceOrTargetDirectedTop(edge, atSource))
				{
					int position = paSupport.GetOriginalSideIsTop(edge, atSource);
					// Pair numbers are 1-based, hence position - 1.
					limits[position - 1] = nextFixedPosition;
				}
			}
			YList<ListCell<Edge>> fixedCells = new YList<ListCell<Edge>>();
			double lastFixedPosition = double.NegativeInfinity;
			ListCell<Edge> current = secondEdges.FirstCell;
			while (current != null)
			{
				Edge edge = current.Info;
				bool atSource = edge.Source == node;
				if (spcSupport.U7q2(edge, layoutContext, atSource))
				{
					lastFixedPosition = secondToPosition(edge);
					fixedCells.Add(current);
					current = current.Next;
				}
				else if (paSupport.IsSourceOrTargetDirectedTop(edge, atSource))
				{
					int position = paSupport.GetOriginalSideIsTop(edge, atSource);
					double limit = limits[position - 1];
					if (limit <= lastFixedPosition)
					{
						ListCell<Edge> next = current.Next;
						// One fixed cell has distance lastFixedPosition, which is at least limit,
						// so the search stops before the end of the list.
						ListCell<ListCell<Edge>> fixedCell = fixedCells.FirstCell;
						for (; fixedCell != null; fixedCell = fixedCell.Next)
						{
							if (secondToPosition(fixedCell.Info.Info) >= limit)
							{
								break;
							}
						}
						secondEdges.RemoveCell(current);
						secondEdges.InsertCellBefore(current, fixedCell.Info);
						current = next;
					}
					else
					{
						current = current.Next;
					}
				}
				else
				{
					current = current.Next;
				}
			}
		}

		/// <summary>
		/// Resets the side and refills its FirstLayer edge list from edges, reversed when asked.
		/// Callers pass lists they copied from the side before this reset.
		/// </summary>
		private static void ReplaceSideEdges([NotNull] O7DV side, [NotNull] IEnumerable<Edge> edges, bool reverse = false)
		{
			side.Reset();
			YList<Edge> sideEdges = side.FirstLayer().GetEdges();
			IEnumerable<Edge> ordered = reverse ? Enumerable.Reverse(edges) : edges;
			sideEdges.AddAll(ordered);
		}

		/// <summary>
		/// Negative values throw ArgumentException; zero is allowed, and the default is 0.5.
		/// </summary>
		public double DefaultBorderToPortGapRatio
		{
			get
			{
				return borderGapRatio;
			}
			set
			{
				if (value < 0.0)
				{
					throw new ArgumentException("Border gap ratio must be non-negative: " + value);
				}
				borderGapRatio = value;
			}
		}

		/// <summary>
		/// A port shared by several edge ends at one node. RepresentativeEdge is the edge placed
		/// normally, the thickest seen so far with ties going to the earliest, and Thickness is its
		/// thickness.
		/// </summary>
		private sealed class SharedPort
		{
			public Edge RepresentativeEdge { get; set; }

			public double Thickness { get; set; }
		}

		/// <summary>
		/// Consecutive in- and out-cells with one X offset, plus the cells a moved pair is inserted
		/// before when this group is chosen.
		/// </summary>
		private sealed class PortGroup
		{
			private readonly List<ListCell<Edge>> inCells = new List<ListCell<Edge>>();

			private readonly List<ListCell<Edge>> outCells = new List<ListCell<Edge>>();

			internal List<ListCell<Edge>> InCells
			{
				get
				{
					return inCells;
				}
			}

			internal List<ListCell<Edge>> OutCells
			{
				get
				{
					return outCells;
				}
			}

			/// <summary>
			/// This group's own first in-cell, or that of the next group that has one, or the end
			/// of the run.
			/// </summary>
			internal ListCell<Edge> FirstInCell { get; set; }

			internal ListCell<Edge> FirstOutCell { get; set; }
		}

		/// <summary>The grid spacing of the run, handed in by the core: it becomes the grid settings that port placement reads.</summary>
		internal void SetGridSpacing(GridSpacingInfo spacing) => layoutSettings = new GridPortSupport(spacing.GridSpacing, spacing.Orientation, spacing.MirroredOrientations);
	}
}

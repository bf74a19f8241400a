/*
 * Reroutes only some segments of an edge and keeps the rest of its path fixed. During path search,
 * it also takes out the cell registrations of the current edge's sibling edges (edges with the
 * same original) that fail IsHierarchicalEdge. SplitEdges cuts each qualifying edge into fake
 * edges joined at dummy nodes. Runs of segments listed by LWyd pass IsHierarchicalEdge and are
 * routed; the other runs keep their old points as a fixed path. Port candidates are set at the
 * ends and the joints, and labels are moved onto the parts. After routing,
 * RestoreMinimumSegmentLengths takes back the added octilinear length, and MergeSplitEdges
 * reinserts each original edge, joins the part paths into one and copies label layouts back.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3;
internal sealed class PartialRoutingExtension : PathSearchExtension
{
	/// <summary>
	/// Holds one sibling edge and the registrations taken from it, so that FinalizeCurrentEdge can
	/// insert them again and put the list back into the mapper.
	/// </summary>
	private sealed class SuspendedEntry
	{
		public readonly Edge Edge;

		public readonly List<CellOccupancy.Registration> Items;

		public SuspendedEntry(Edge edge, List<CellOccupancy.Registration> items)
		{
			this.Edge = edge;
			this.Items = items;
		}
	}

	/// <summary>
	/// Holds what SplitEdges creates for one original edge: its parts in path order and the dummy
	/// nodes at the joints. MergeSplitEdges needs it to rebuild the original edge and remove the
	/// dummy nodes.
	/// </summary>
	internal sealed class SplitEdge
	{
		internal Edge OriginalEdge;

		internal List<EdgePart> Parts;

		internal YList<Node> DummyNodes;

		internal SplitEdge(Edge originalEdge)
		{
			Parts = new List<EdgePart>(4);
			DummyNodes = new YList<Node>();
			OriginalEdge = originalEdge;
		}

		/// <summary>
		/// Part ranges are contiguous and do not overlap. With parts 0..0, 1..2 and 3..4, segment 2
		/// maps to the second part. An index outside every range throws instead of returning null.
		/// </summary>
		internal EdgePart GetPartForSegment(int segmentIndex)
		{
			for (int i = 0; i < Parts.Count; i++)
			{
				EdgePart part = Parts[i];
				if (segmentIndex >= part.FirstSegment && segmentIndex <= part.LastSegment)
				{
					return part;
				}
			}
			throw new InvalidOperationException("No dummy edge found for segment index " + segmentIndex);
		}
	}

	/// <summary>
	/// One fake edge standing in for the original segments FirstSegment through LastSegment, both
	/// inclusive.
	/// </summary>
	internal sealed class EdgePart
	{
		internal Edge Edge;

		internal int FirstSegment;

		internal int LastSegment;

		/// <summary>
		/// Stays null unless TransferLabels moves a label here. MergeSplitEdges matches this list
		/// by index with the part edge's labels, so the order of additions must match the order of
		/// AddLabel calls.
		/// </summary>
		internal List<EdgeLabel> OriginalLabels;

		internal EdgePart(Edge edge, int firstSegment, int lastSegment)
		{
			Edge = edge;
			FirstSegment = firstSegment;
			LastSegment = lastSegment;
		}

		internal void AddOriginalLabel(EdgeLabel label)
		{
			if (OriginalLabels == null)
			{
				OriginalLabels = new List<EdgeLabel>(3);
			}
			OriginalLabels.Add(label);
		}
	}

	/// <summary>
	/// Null when the current edge is its own original. Otherwise it holds every sibling whose
	/// registrations were removed during the current InitializeCurrentEdge.
	/// </summary>
	private List<SuspendedEntry> suspendedEntries;

	/// <summary>
	/// Applies only when the group object differs from the current edge itself. Each other edge of
	/// that group that fails IsHierarchicalEdge has its item list suspended with Remove and its mapper entry set to
	/// null. FinalizeCurrentEdge undoes this, so the two calls must come in pairs.
	/// </summary>
	protected internal override void InitializeCurrentEdge()
	{
		Edge currentEdge = base.Context.CurrentEdge;
		zaldaNia.Layout.Internal.EdgeRoutingData helper = base.Configuration.GetLayoutDataProvider();
		object group = helper.GetOriginal(currentEdge);
		// Reset on every call so that a FinalizeCurrentEdge call does not restore entries left
		// over from an earlier edge.
		suspendedEntries = null;
		if (group != currentEdge)
		{
			suspendedEntries = new List<SuspendedEntry>();
			LayoutGraph graph = base.Configuration.Graph;
			IMapper<object, List<CellOccupancy.Registration>> data = graph.Context.GetData<IMapper<object, List<CellOccupancy.Registration>>>(zaldaNia.Layout.Router.EdgeRouter.SelectionDataKey);
			foreach (Edge edge in graph.Edges)
			{
				if (helper.GetOriginal(edge) == group && !helper.IsHierarchicalEdge(edge))
				{
					List<CellOccupancy.Registration> list = data[edge];
					// Siblings without a list are not recorded, so FinalizeCurrentEdge never
					// writes a mapper entry that was null to begin with.
					if (list != null)
					{
						for (int i = 0; i < list.Count; i++)
						{
							list[i].Remove();
						}
						data[edge] = null;
						suspendedEntries.Add(new SuspendedEntry(edge, list));
					}
				}
			}
		}
	}

	protected internal override void FinalizeCurrentEdge()
	{
		// Null here means InitializeCurrentEdge found that the edge was its own original, so
		// nothing was suspended.
		if (suspendedEntries == null)
		{
			return;
		}
		IMapper<object, List<CellOccupancy.Registration>> data = base.Context.Configuration.Graph.Context.GetData<IMapper<object, List<CellOccupancy.Registration>>>(zaldaNia.Layout.Router.EdgeRouter.SelectionDataKey);
		foreach (SuspendedEntry current in suspendedEntries)
		{
			foreach (CellOccupancy.Registration item in current.Items)
			{
				// Each item gets Insert before the list goes back into the mapper, in reverse of the
				// Remove call made when the items were suspended.
				item.Insert();
			}
			data[current.Edge] = current.Items;
		}
	}

	/// <summary>
	/// Only edges that pass IsHierarchicalEdge and list at least one valid segment index are considered. If every
	/// segment is listed, the edge stays whole and only gets port candidates. Otherwise it is cut
	/// into parts wherever the listed state changes from one segment to the next. The original edge
	/// is removed from the graph and must be reinserted later by MergeSplitEdges.
	/// </summary>
	internal static List<SplitEdge> SplitEdges(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter router, zaldaNia.Layout.Internal.EdgeRoutingData helper, IMapper<Edge, EQJ[]> labelData)
	{
		// Only edges that are actually cut end up in this list. Edges with every segment listed
		// are changed in place and are not returned.
		List<SplitEdge> list = new List<SplitEdge>();
		// Iterates over a copy because AddFakeEdge adds edges to the graph inside the loop.
		foreach (Edge item in graph.Edges.ToYList())
		{
			if (!helper.IsHierarchicalEdge(item))
			{
				continue;
			}
			IncrementalEdgeInfo nW = router.GetBus(item);
			List<int> list2 = ((nW != null) ? nW.LWyd() : null);
			if (list2 == null || CollectionOps.IsNullOrEmpty(list2))
			{
				continue;
			}
			PointD[] array = GraphPathHelpers.GetPathPoints(item);
			bool flag = true;
			// One flag per segment: true marks a segment listed by LWyd. Indices outside the
			// segment range are ignored, and a list holding only such indices skips the edge.
			bool[] array2 = new bool[GraphPathHelpers.GetCount(array)];
			foreach (int item2 in list2)
			{
				if (item2 >= 0 && item2 < GraphPathHelpers.GetCount(array))
				{
					array2[item2] = true;
					flag = false;
				}
			}
			if (flag)
			{
				continue;
			}
			if (AllTrue(array2))
			{
				// The port candidates at each end are set only when CW5h reports a direction for
				// that end segment.
				if (nW.CW5h(0).HasValue)
				{
					AssignPortCandidates(helper, item, item, helper.GetEdgeDescriptor(item), true);
				}
				if (nW.CW5h(array2.Length - 1).HasValue)
				{
					AssignPortCandidates(helper, item, item, helper.GetEdgeDescriptor(item), false);
				}
				continue;
			}
			// Example with five segments and listed indices {1,2}, giving flags F,T,T,F,F. At i=1
			// a dummy is placed and the part covers 0..0 as a fixed path. At i=3 a second dummy is
			// placed and the part covers 1..2 as a routed part. At i=4 the final part covers 3..4
			// as a fixed path.
			SplitEdge splitEdge = new SplitEdge(item);
			list.Add(splitEdge);
			int num = 0;
			Node node = item.Source;
			for (int i = 0; i < GraphPathHelpers.GetCount(array); i++)
			{
				LineSegment lineSegment = GraphPathHelpers.GetSegmentAt(array, i);
				// Segment 0 cannot start a joint. Because the edge is cut only when some flags
				// differ, there are at least two segments and the final-part branch is still
				// reached.
				if (i == 0)
				{
					continue;
				}
				// The flag changes here, so a dummy node goes at the start point of segment i, and
				// the part just closed covers segments num through i-1.
				if (array2[i - 1] != array2[i])
				{
					PointD firstEndPoint = lineSegment.FirstEndPoint;
					Node node2 = helper.AddFakeNode(firstEndPoint);
					splitEdge.DummyNodes.Add(node2);
					Edge edge = helper.AddFakeEdge(node, node2);
					splitEdge.Parts.Add(new EdgePart(edge, num, i - 1));
					helper.MapOriginal(edge, item);
					EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = helper.GetEdgeDescriptor(item).CreateCopy();
					// Only the first part keeps the original source port location and port
					// candidates. A part that starts at a dummy node has no minimum first segment
					// length, so the joint is not pushed away from the dummy.
					if (item.Source == edge.Source)
					{
						edge.SourcePortLocation = array[0];
						AssignPortCandidates(helper, item, edge, edgeRouterEdgeDescriptor, true);
					}
					else
					{
						edgeRouterEdgeDescriptor.MinimumFirstSegmentLength = 0.0;
					}
					edgeRouterEdgeDescriptor.MinimumLastSegmentLength = 0.0;
					edgeRouterEdgeDescriptor.IntermediateRoutingPoints = null;
					helper.MapEdgeDescriptor(edge, edgeRouterEdgeDescriptor);
					// The flags of the closed part are the opposite of array2[i]. When segment i
					// is listed, the closed part is unlisted, so it gets SetHierarchicalEdge false
					// and its old points as a fixed path.
					if (array2[i])
					{
						helper.SetHierarchicalEdge(edge, false);
						ApplyFixedPath(edge, array, num, i);
					}
					else
					{
						helper.SetHierarchicalEdge(edge, true);
					}
					node = node2;
					num = i;
				}
				// The last segment always closes a final part from the last joint node to the
				// original target. ApplyFixedPath gets i+1 as its exclusive end so that segment i
				// is included.
				if (i == GraphPathHelpers.GetCount(array) - 1)
				{
					Edge edge2 = helper.AddFakeEdge(node, item.Target);
					helper.MapOriginal(edge2, item);
					edge2.TargetPortLocation = array[^1];
					if (array2[i])
					{
						helper.SetHierarchicalEdge(edge2, true);
					}
					else
					{
						helper.SetHierarchicalEdge(edge2, false);
						ApplyFixedPath(edge2, array, num, i + 1);
					}
					EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor2 = helper.GetEdgeDescriptor(item).CreateCopy();
					if (item.Source == edge2.Source)
					{
						edge2.SourcePortLocation = array[0];
						AssignPortCandidates(helper, item, edge2, edgeRouterEdgeDescriptor2, true);
					}
					else
					{
						edgeRouterEdgeDescriptor2.MinimumFirstSegmentLength = 0.0;
					}
					AssignPortCandidates(helper, item, edge2, edgeRouterEdgeDescriptor2, false);
					edgeRouterEdgeDescriptor2.IntermediateRoutingPoints = null;
					helper.MapEdgeDescriptor(edge2, edgeRouterEdgeDescriptor2);
					splitEdge.Parts.Add(new EdgePart(edge2, num, i));
				}
			}
		}
		if (CollectionOps.IsNullOrEmpty(list))
		{
			return list;
		}
		IMapper<Edge, EQJ[]> existingData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
		// In pipeline mode the label data key reads labelData first and falls back to the data
		// that was registered before. This lets the entries appended by AppendLabelData take
		// effect for the part edges.
		if (router.pipelineMode)
		{
			graph.Context.AddItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey, new DataGetter<Edge, EQJ[]>((Edge edge) => labelData[edge] ?? (existingData == null ? null : existingData[edge])), null);
		}
		foreach (SplitEdge item3 in list)
		{
			if (router.IsEdgeLabelConsidered())
			{
				// Label transfer runs before the original edge is removed, because the labels are
				// read from it.
				IncrementalEdgeInfo nW2 = router.GetBus(item3.OriginalEdge);
				if (router.pipelineMode)
				{
					if (existingData != null && existingData[item3.OriginalEdge] != null)
					{
						EQJ[] array3 = existingData[item3.OriginalEdge];
						if (array3.Length != 0)
						{
							TransferLabelData(helper, labelData, item3, array3, nW2);
						}
					}
				}
				else if (router.IsEdgeLabelConsidered())
				{
					EdgeLabel[] array4 = item3.OriginalEdge.Labels.ToArray();
					if (array4.Length != 0)
					{
						TransferLabels(helper, nW2, item3, array4);
					}
				}
			}
			// Each joint between a part that passes IsHierarchicalEdge and one that fails it gets port
			// candidates at the dummy node. Those candidates follow the sketched direction when it
			// is known, and otherwise the neighbouring fixed segment.
			graph.Remove(item3.OriginalEdge);
			EdgePart previous = null;
			for (int j = 0; j < item3.Parts.Count; j++)
			{
				EdgePart part = item3.Parts[j];
				Edge partEdge = part.Edge;
				IncrementalEdgeInfo nW3 = router.GetBus(item3.OriginalEdge);
				if (previous != null)
				{
					if (!helper.IsHierarchicalEdge(previous.Edge) && helper.IsHierarchicalEdge(partEdge))
					{
						PointD[] array5 = GraphPathHelpers.GetPathPoints(previous.Edge);
						// The previous part is fixed, so its last segment is the path leading into
						// the joint, and the candidates are set at the source of the routed part.
						LineSegment lineSegment2 = GraphPathHelpers.GetSegmentAt(array5, GraphPathHelpers.GetCount(array5) - 1);
						List<LayoutPortCandidate> candidates;
						Direction? direction = nW3.CW5h(part.FirstSegment);
						if (direction.HasValue)
						{
							EdgeRouterCosts edgeRouterCosts = helper.GetEdgeDescriptor(partEdge).EdgeRouterCosts;
							candidates = CreateDirectionCandidates(direction.Value, lineSegment2, false, edgeRouterCosts.SketchViolationCost);
						}
						else
						{
							candidates = CreateSegmentCandidates(lineSegment2, false, helper.GetEdgeDescriptor(partEdge));
						}
						helper.MapPortCandidates(partEdge, candidates, true);
					}
					else if (helper.IsHierarchicalEdge(previous.Edge) && !helper.IsHierarchicalEdge(partEdge))
					{
						LineSegment lineSegment3 = GraphPathHelpers.GetFirstSegment(partEdge);
						List<LayoutPortCandidate> candidates2;
						Direction? direction2 = nW3.CW5h(previous.LastSegment);
						if (direction2.HasValue)
						{
							EdgeRouterCosts edgeRouterCosts2 = helper.GetEdgeDescriptor(partEdge).EdgeRouterCosts;
							// Here the routed part is before the joint, so its target candidates
							// are placed against the first segment of the fixed part that follows.
							// The direction of its last segment is passed through KPz.MO2, and
							// reverse is true.
							candidates2 = CreateDirectionCandidates(KPz.MO2(direction2.Value), lineSegment3, true, edgeRouterCosts2.SketchViolationCost);
						}
						else
						{
							candidates2 = CreateSegmentCandidates(lineSegment3, true, helper.GetEdgeDescriptor(previous.Edge));
						}
						helper.MapPortCandidates(previous.Edge, candidates2, false);
					}
				}
				if (helper.IsHierarchicalEdge(partEdge))
				{
					EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor3 = helper.GetEdgeDescriptor(partEdge);
					// The 5.0 added here is subtracted again by RestoreMinimumSegmentLengths. Each
					// call of SplitEdges must be balanced by exactly one restore on the same list,
					// or the lengths drift.
					if (edgeRouterEdgeDescriptor3.RoutingStyle == RoutingStyle.Octilinear)
					{
						edgeRouterEdgeDescriptor3.MinimumFirstSegmentLength += 5.0;
						edgeRouterEdgeDescriptor3.MinimumLastSegmentLength += 5.0;
					}
				}
				previous = part;
			}
		}
		return list;
	}

	/// <summary>
	/// Existing candidates of the original edge are reused as they are. They are mapped again only
	/// onto a different edge, because the original already holds them. Without existing candidates,
	/// candidates are built from the sketched port, and nothing is mapped when no side fits.
	/// </summary>
	private static void AssignPortCandidates(zaldaNia.Layout.Internal.EdgeRoutingData helper, Edge originalEdge, Edge targetEdge, EdgeRouterEdgeDescriptor descriptor, bool atSource)
	{
		IEnumerable<LayoutPortCandidate> enumerable = helper.GetPortCandidates(originalEdge, atSource);
		if (enumerable != null)
		{
			if (targetEdge != originalEdge)
			{
				helper.MapPortCandidates(targetEdge, enumerable, atSource);
			}
			return;
		}
		List<LayoutPortCandidate> list = CreateSketchPortCandidates(originalEdge, descriptor, atSource);
		if (list != null)
		{
			helper.MapPortCandidates(targetEdge, list, atSource);
		}
	}

	private static List<LayoutPortCandidate> CreateSketchPortCandidates(Edge edge, EdgeRouterEdgeDescriptor descriptor, bool atSource)
	{
		// The fixed candidate is added only when sketch violations cost something. The free
		// candidate on any side always follows, with the sketch violation cost as its cost.
		PointD pointD = (atSource ? edge.SourcePortOffset : edge.TargetPortOffset);
		PortSides? portSides = GetPortSide((atSource ? edge.Source : edge.Target).Layout, pointD);
		if (portSides.HasValue)
		{
			List<LayoutPortCandidate> list = new List<LayoutPortCandidate>(2);
			if (descriptor.EdgeRouterCosts.SketchViolationCost > 0.0)
			{
				LayoutPortCandidate item = LayoutPortCandidate.CreateFixed(portSides.Value, pointD);
				list.Add(item);
			}
			list.Add(LayoutPortCandidate.CreateFree(PortSides.Any, descriptor.EdgeRouterCosts.SketchViolationCost));
			return list;
		}
		return null;
	}

	/// <summary>
	/// Offsets are relative to the node center. An offset more than 0.51 outside the box on either
	/// axis gives null. An exact hit on a border wins in the order Top, Right, Bottom, Left.
	/// Otherwise the nearest border line is taken, with ties going to the earlier side in that
	/// order, and it is used only if it lies within 0.51.
	/// </summary>
	private static PortSides? GetPortSide(NodeLayout layout, PointD offset)
	{
		double num = (0.0 - layout.Width) * 0.5;
		double num2 = layout.Width * 0.5;
		double num3 = (0.0 - layout.Height) * 0.5;
		double num4 = layout.Height * 0.5;
		if (Math.Abs(offset.X) > layout.Width * 0.5 + 0.51 || Math.Abs(offset.Y) > layout.Height * 0.5 + 0.51)
		{
			return null;
		}
		if (offset.Y == num3)
		{
			return PortSides.Top;
		}
		if (offset.X == num2)
		{
			return PortSides.Right;
		}
		if (offset.Y == num4)
		{
			return PortSides.Bottom;
		}
		if (offset.X == num)
		{
			return PortSides.Left;
		}
		// Example for a 40 by 20 node and offset (19.8, 3): the distances are top 13, right 0.2,
		// bottom 7 and left 39.8, so the result is Right. For offset (0, 0), the nearest distance
		// is top at 10, which is not below 0.51, so the result is null.
		PortSides result = PortSides.Top;
		double num5 = Math.Abs(num3 - offset.Y);
		double num6 = Math.Abs(num2 - offset.X);
		if (num6 < num5)
		{
			num5 = num6;
			result = PortSides.Right;
		}
		double num7 = Math.Abs(num4 - offset.Y);
		if (num7 < num5)
		{
			num5 = num7;
			result = PortSides.Bottom;
		}
		double num8 = Math.Abs(num - offset.X);
		if (num8 < num5)
		{
			num5 = num8;
			result = PortSides.Left;
		}
		if (num5 < 0.51)
		{
			return result;
		}
		return null;
	}

	/// <summary>
	/// The side matching the sketched direction costs 0. Every other side costs cost. If the
	/// segment lies across the direction, only the side it leaves from is offered, besides the
	/// opposite side. Example: Up with a horizontal segment, DeltaX &gt; 0 and reverse false gives
	/// Top(0), Right(cost), Bottom(cost).
	/// </summary>
	private static List<LayoutPortCandidate> CreateDirectionCandidates(Direction direction, LineSegment segment, bool reverse, double cost)
	{
		List<LayoutPortCandidate> list = new List<LayoutPortCandidate>(3);
		if (Direction.Up.Equals(direction) || Direction.Down.Equals(direction))
		{
			bool up = Direction.Up.Equals(direction);
			list.Add(LayoutPortCandidate.CreateFixed(up ? PortSides.Top : PortSides.Bottom, PointD.Origin, 0.0));
			if (segment.IsHorizontal(1E-08))
			{
				// reverse flips which end of the segment touches the joint. With DeltaX > 0 and
				// reverse true, the result is Left.
				if (segment.DeltaX > 0.0 == reverse)
				{
					list.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, cost));
				}
				else
				{
					list.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, cost));
				}
				list.Add(LayoutPortCandidate.CreateFixed(up ? PortSides.Bottom : PortSides.Top, PointD.Origin, cost));
			}
			else
			{
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, cost));
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, cost));
			}
		}
		else
		{
			bool flag = Direction.Right.Equals(direction);
			list.Add(LayoutPortCandidate.CreateFixed(flag ? PortSides.Right : PortSides.Left, PointD.Origin, 0.0));
			if (segment.IsVertical(1E-08))
			{
				if (segment.DeltaY > 0.0 == reverse)
				{
					list.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, cost));
				}
				else
				{
					list.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, cost));
				}
				list.Add(LayoutPortCandidate.CreateFixed(flag ? PortSides.Left : PortSides.Right, PointD.Origin, cost));
			}
			else
			{
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, cost));
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, cost));
			}
		}
		return list;
	}

	/// <summary>
	/// Entries are matched to originalEdge.Labels by index, so both must be in the same order. An
	/// entry on a segment of a part that passes IsHierarchicalEdge is appended to that part's data. Any other
	/// entry gets a copy of the label on its part, and the entry's shape is set to the label's
	/// current layout.
	/// </summary>
	private static void TransferLabelData(zaldaNia.Layout.Internal.EdgeRoutingData helper, IMapper<Edge, EQJ[]> labelData, SplitEdge splitEdge, EQJ[] entries, IncrementalEdgeInfo info)
	{
		Edge originalEdge = splitEdge.OriginalEdge;
		for (int i = 0; i < entries.Length; i++)
		{
			EQJ eQJ = entries[i];
			EdgePart part = splitEdge.GetPartForSegment(info.KW5f(i));
			if (info.YW5I(i) && helper.IsHierarchicalEdge(part.Edge))
			{
				AppendLabelData(part.Edge, eQJ, labelData);
				continue;
			}
			EdgeLabel edgeLabel = originalEdge.Labels[i];
			IOrientedRectangle layout = edgeLabel.Layout;
			EdgeLabel edgeLabel2 = part.Edge.AddLabel(layout);
			helper.SetModelParameter(edgeLabel2, helper.GetModelParameter(edgeLabel));
			edgeLabel2.Layout = layout;
			eQJ.DQa.SetShape(layout);
		}
	}

	/// <summary>
	/// Copies into an array one element longer instead of changing the stored array in place.
	/// </summary>
	private static void AppendLabelData(Edge edge, EQJ entry, IMapper<Edge, EQJ[]> labelData)
	{
		if (labelData[edge] == null)
		{
			labelData[edge] = new EQJ[1] { entry };
			return;
		}
		EQJ[] array = labelData[edge];
		EQJ[] array2 = new EQJ[array.Length + 1];
		Array.Copy(array, 0, array2, 0, array.Length);
		array2[^1] = entry;
		labelData[edge] = array2;
	}

	/// <summary>
	/// Only labels on unlisted segments, which end up on fixed parts, are copied to their part and
	/// recorded. Labels on routed segments are left to the router. MergeSplitEdges later writes the
	/// part label layouts back through OriginalLabels.
	/// </summary>
	private static void TransferLabels(zaldaNia.Layout.Internal.EdgeRoutingData helper, IncrementalEdgeInfo info, SplitEdge splitEdge, EdgeLabel[] labels)
	{
		HashSet<int> hashSet = new HashSet<int>(info.LWyd());
		for (int i = 0; i < labels.Length; i++)
		{
			EdgeLabel edgeLabel = labels[i];
			if (!hashSet.Contains(info.KW5f(i)))
			{
				EdgePart part = splitEdge.GetPartForSegment(info.KW5f(i));
				IOrientedRectangle layout = edgeLabel.Layout;
				EdgeLabel edgeLabel2 = part.Edge.AddLabel(layout);
				helper.SetModelParameter(edgeLabel2, helper.GetModelParameter(edgeLabel));
				edgeLabel2.Layout = layout;
				part.AddOriginalLabel(edgeLabel);
			}
		}
	}

	/// <summary>
	/// The end segment is exclusive. Segments 3 to 5 give the start points of segments 3 and 4 and
	/// the end point of segment 4. If firstSegment is not below endSegment, the path is empty.
	/// </summary>
	private static void ApplyFixedPath(Edge edge, PointD[] points, int firstSegment, int endSegment)
	{
		YList<PointD> yList = new YList<PointD>();
		for (int i = firstSegment; i < endSegment; i++)
		{
			LineSegment lineSegment = GraphPathHelpers.GetSegmentAt(points, i);
			yList.Add(lineSegment.FirstEndPoint);
			if (i == endSegment - 1)
			{
				yList.Add(lineSegment.SecondEndPoint);
			}
		}
		GraphPathHelpers.SetPath(edge, yList);
	}

	private static List<LayoutPortCandidate> CreateSegmentCandidates(LineSegment segment, bool reverse, EdgeRouterEdgeDescriptor descriptor)
	{
		double bendCost = descriptor.EdgeRouterCosts.BendCost;
		// Sides across the segment cost one bend, plus an extra max(2 × bendCost, 5) for
		// octilinear routing. Example: a bend cost of 1 gives 6 for octilinear routing and 1
		// otherwise. A slanted segment gets a single free candidate on any side at cost 0.
		double num = ((descriptor.RoutingStyle != RoutingStyle.Octilinear) ? 0.0 : Math.Max(2.0 * bendCost, 5.0));
		double num2 = bendCost + num;
		List<LayoutPortCandidate> list = new List<LayoutPortCandidate>(3);
		if (OrthogonalPathHelper.IsHorizontal(segment, 1E-06))
		{
			if (segment.DeltaX > 0.0 == reverse)
			{
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, 0.0));
			}
			else
			{
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, 0.0));
			}
			list.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, num2));
			list.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, num2));
		}
		else if (OrthogonalPathHelper.IsVertical(segment, 1E-06))
		{
			if (segment.DeltaY > 0.0 == reverse)
			{
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, 0.0));
			}
			else
			{
				list.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, 0.0));
			}
			list.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, num2));
			list.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, num2));
		}
		else
		{
			list.Add(LayoutPortCandidate.CreateFixed(PortSides.Any, PointD.Origin, 0.0));
		}
		return list;
	}

	internal static void RestoreMinimumSegmentLengths(zaldaNia.Layout.Internal.EdgeRoutingData helper, List<SplitEdge> splitEdges)
	{
		if (splitEdges == null || CollectionOps.IsNullOrEmpty(splitEdges))
		{
			return;
		}
		foreach (SplitEdge item in splitEdges)
		{
			for (int i = 0; i < item.Parts.Count; i++)
			{
				Edge partEdge = item.Parts[i].Edge;
				if (helper.IsHierarchicalEdge(partEdge))
				{
					EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = helper.GetEdgeDescriptor(partEdge);
					if (edgeRouterEdgeDescriptor.RoutingStyle == RoutingStyle.Octilinear)
					{
						edgeRouterEdgeDescriptor.MinimumFirstSegmentLength -= 5.0;
						edgeRouterEdgeDescriptor.MinimumLastSegmentLength -= 5.0;
					}
				}
			}
		}
	}

	/// <summary>
	/// Must run after routing. The parts are read in path order, and each path after the first
	/// replaces the joint point of the path before it.
	/// </summary>
	internal static void MergeSplitEdges(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData helper, List<SplitEdge> splitEdges)
	{
		if (splitEdges == null || CollectionOps.IsNullOrEmpty(splitEdges))
		{
			return;
		}
		foreach (SplitEdge item in splitEdges)
		{
			Edge originalEdge = item.OriginalEdge;
			graph.Reinsert(originalEdge);
			YList<PointD> yList = new YList<PointD>();
			for (int i = 0; i < item.Parts.Count; i++)
			{
				Edge partEdge = item.Parts[i].Edge;
				YList<PointD> yList2 = GraphPathHelpers.GetPathList(partEdge);
				if (helper.IsHierarchicalEdge(partEdge))
				{
					// Only routed parts are thinned. Fixed parts keep the points they were given.
					RemoveCollinearPoints(yList2);
				}
				// When tRP is nonzero, the last collected point (the joint) is dropped and the
				// joint is taken from the next part. That point is also removed if it lies
				// straight between its neighbours. The next part's path needs at least two points
				// here.
				if (yList.tRP != 0)
				{
					yList.PopLast();
					PointD last = yList.Last;
					PointD first = yList2.First;
					PointD info = yList2.FirstCell.Next.Info;
					if (IsStraight(last, first, info))
					{
						yList2.Pop();
					}
				}
				yList.AddAll(yList2);
			}
			GraphPathHelpers.SetPath(originalEdge, yList);
			for (int j = 0; j < item.Parts.Count; j++)
			{
				EdgePart part = item.Parts[j];
				Edge partEdge2 = part.Edge;
				if (part.OriginalLabels != null)
				{
					// Matched by index, so this relies on the part edge holding exactly the labels
					// added by TransferLabels, in the same order.
					EdgeLabel[] array = partEdge2.Labels.ToArray();
					for (int k = 0; k < array.Length; k++)
					{
						IOrientedRectangle layout = array[k].Layout;
						part.OriginalLabels[k].Layout = layout;
					}
				}
			}
			foreach (Node item2 in item.DummyNodes)
			{
				graph.Remove(item2);
			}
		}
	}

	/// <summary>
	/// The anchor stays on the last kept point, so runs of any length collapse. For example,
	/// (0,0),(5,0),(10,0),(10,5) becomes (0,0),(10,0),(10,5). Lists with fewer than three points
	/// are left as they are.
	/// </summary>
	internal static void RemoveCollinearPoints(YList<PointD> points)
	{
		if (points.Count < 3)
		{
			return;
		}
		ListCell<PointD> firstCell = points.FirstCell;
		ListCell<PointD> listCell = firstCell.Next;
		ListCell<PointD> next;
		for (ListCell<PointD> listCell2 = listCell.Next; listCell2 != null; listCell2 = next)
		{
			next = listCell2.Next;
			if (IsStraight(firstCell.Info, listCell.Info, listCell2.Info))
			{
				points.RemoveCell(listCell);
			}
			else
			{
				firstCell = listCell;
			}
			listCell = listCell2;
		}
	}

	private static bool IsStraight(PointD first, PointD second, PointD third)
	{
		if (!GeometryUtilities.AreCollinear(first, second, third))
		{
			// Points that are not exactly collinear still count as straight when AreCollinear with 6 digits
			// accepts them.
			return GeometryUtilities.AreCollinear(first, second, third, 6);
		}
		return true;
	}

	/// <summary>
	/// An empty array gives true.
	/// </summary>
	private static bool AllTrue(bool[] values)
	{
		for (int i = 0; i < values.Length; i++)
		{
			if (!values[i])
			{
				return false;
			}
		}
		return true;
	}
}

/*
 * Computes the arrangement of a set of exact segments with a sweep line. Events at segment
 * endpoints and at crossings found on the way are kept in a map sorted by the kernel's point
 * comparator. A YStructure holds the segments the sweep currently cuts, and segments that compare
 * equal share one cell as a chain. ComputeGraph and ComputePlanarGraph set mode 0 and run Sweep,
 * which makes one node per event and one edge per piece of segment between consecutive events;
 * each edge is mapped back to its input segment. InitNeighbourReport sets mode 1 instead, where
 * Sweep builds nothing and hands segment pairs to an observer. The nested structures read the
 * kernel field that Sweep sets, so they only work during a sweep.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
namespace W3
{
	internal class SweepLineArrangement
	{
		/// <summary>
		/// 0 makes Sweep build graph nodes and edges, 1 makes it report segment pairs to
		/// angesorObserver; any other value does neither.
		/// </summary>
		protected int mode;
		private IExactGeometryKernel kernel;
		/// <summary>
		/// Optional; when set, Sweep passes it each event right after taking it from the event map,
		/// before the y-structure changes.
		/// </summary>
		[CanBeNull]
		private YStructureObserver structureObserver;
		[CanBeNull]
		public YStructureObserver StructureObserver
		{
			set
			{
				this.structureObserver = value;
			}
		}
		private LayoutGraph graph;
		private IMapper<Edge, ExactSegment> segmentMap;
		/// <summary>
		/// Maps each sweep edge to the SegmentStruct it was cut from. It is created fresh by each
		/// Compute call and used to restore origSegment and, in the planar case, to sort and orient
		/// edges.
		/// </summary>
		private IMapper<Edge, SegmentStruct> segmentStructMap;
		private IMapper<Node, ExactPoint> pointMap;
		private AngesorObserver angesorObserver;
		/// <summary>
		/// Only resets state and picks mode 1. Neither the kernel nor the segments given here are
		/// stored, so Sweep must be called afterwards with both.
		/// </summary>
		public void InitNeighbourReport(IExactGeometryKernel kernel, ICollection<object> segments, AngesorObserver observer)
		{
			this.angesorObserver = observer;
			this.graph = null;
			this.segmentMap = null;
			this.segmentStructMap = null;
			this.pointMap = null;
			this.mode = 1;
		}
		/// <summary>
		/// Clears the embedding's graph and rebuilds it from the segments. Every sweep edge then
		/// gets a reverse twin registered with SetReverse, and both edges are mapped to the input
		/// segment.
		/// </summary>
		public void ComputePlanarGraph([NotNull] IExactGeometryKernel kernel, [NotNull] ICollection<ExactSegment> segments, [NotNull] PlanarEmbedding planar, [NotNull] IMapper<Node, ExactPoint> pointMap, [NotNull] IMapper<Edge, ExactSegment> segmentMap)
		{
			this.graph = planar.GetGraph();
			this.graph.Clear();
			this.pointMap = pointMap;
			this.segmentMap = segmentMap;
			this.segmentStructMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<SegmentStruct>();
			this.mode = 0;
			this.Sweep(kernel, segments);
			// The edges are copied into a list so they can be sorted, and so the twins created in
			// the loop are not given twins themselves.
			List<Edge> edgeList = new List<Edge>(this.graph.Edges.Count);
			foreach (Edge edge in this.graph.Edges)
			{
				edgeList.Add(edge);
			}
			// Edges are sorted so that reverse edges are created and paired in a fixed order. Each
			// sweep edge, which runs from the later event point to the earlier one, gets a twin
			// running the other way; the one of the pair that runs against the original segment
			// direction is passed to MarkAsTemporary, so the kept edge follows the segment.
			ListHelpers.StableSort<Edge>(edgeList, new EdgeComparator(this, this.segmentStructMap));
			for (int i = 0; i < edgeList.Count; i++)
			{
				Edge edge2 = edgeList[i];
				// The twin runs from the sweep edge's target back to its source and is placed
				// before the target's current first out edge.
				Edge edge3 = this.graph.CreateEdge(edge2.Target, edge2.Source, edge2.Target.FirstOutEdge, RelativePosition.Before, null, RelativePosition.Before);
				planar.SetReverse(edge2, edge3);
				SegmentStruct segmentStruct = this.segmentStructMap[edge2];
				// True when point1 is the original segment's t2xD point, that is, when
				// InitStructures did not swap the endpoints.
				if (segmentStruct.IsDirectionCorrect())
				{
					planar.MarkAsTemporary(edge2);
				}
				else
				{
					planar.MarkAsTemporary(edge3);
				}
				this.segmentMap[edge2] = segmentStruct.origSegment;
				this.segmentMap[edge3] = segmentStruct.origSegment;
			}
		}
		/// <summary>
		/// Runs the same sweep as ComputePlanarGraph but adds no twins. Each edge runs from the
		/// node of a later event to the node of the previous event on the same segment.
		/// </summary>
		public void ComputeGraph([NotNull] IExactGeometryKernel kernel, [NotNull] ICollection<ExactSegment> segments, [NotNull] LayoutGraph graph, [NotNull] IMapper<Node, ExactPoint> pointMap, [NotNull] IMapper<Edge, ExactSegment> segmentMap)
		{
			this.graph = graph;
			graph.Clear();
			this.pointMap = pointMap;
			this.segmentMap = segmentMap;
			this.segmentStructMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<SegmentStruct>();
			this.mode = 0;
			this.Sweep(kernel, segments);
			foreach (Edge edge in graph.Edges)
			{
				this.segmentMap[edge] = this.segmentStructMap[edge].origSegment;
			}
		}
		/// <summary>
		/// At each event, the segments through the point are collected along with the cells just
		/// outside them. Ending segments are removed, the run through the point is reversed and
		/// starting segments are inserted. Then the two pairs that may have just become adjacent
		/// are tested for a later crossing.
		/// </summary>
		public void Sweep([NotNull] IExactGeometryKernel kernel, [NotNull] ICollection<ExactSegment> segments)
		{
			this.kernel = kernel;
			SortedMap<ExactPoint, PointEvent> xStruct = new SortedMap<ExactPoint, PointEvent>(kernel.XNSy);
			YStructure yStruct = new YStructure(this);
			this.InitStructures(segments, xStruct, yStruct);
			// Filled by GetSegmentsAt with the nearest cell on the positive and on the negative
			// side of the event point; together they bound the range that changes at this event.
			SegmentStruct[] segments2 = new SegmentStruct[2];
			List<SegmentStruct> list = new List<SegmentStruct>();
			// Holds the node of the current event. In mode 1 it stays null, so starting segments
			// get a null lastNode, which only mode 0 reads.
			Node v = null;
			while (!xStruct.Gls())
			{
				ExactPoint key = xStruct.QlK();
				PointEvent y = xStruct[key];
				ExactPoint point = y.point;
				xStruct.Klq(key);
				if (this.structureObserver != null)
				{
					this.structureObserver.OnEvent(y);
				}
				yStruct.GetSegmentsAt(point, list, segments2);
				if (this.mode == 0)
				{
					// One node per event, which includes events of zero-length segments and
					// crossing events with empty lists.
					v = this.graph.CreateNode((Node)null, (RectD?)null);
					this.pointMap[v] = point;
					foreach (SegmentStruct seg in list)
					{
						// Closes the piece of seg since its previous event: the edge goes from the
						// new node to seg.lastNode and becomes v's first out edge, and lastNode
						// then moves to v.
						Edge edge = this.graph.CreateEdge(v, seg.lastNode, v.FirstOutEdge, RelativePosition.Before, null, RelativePosition.Before);
						this.segmentStructMap[edge] = seg;
						seg.lastNode = v;
					}
				}
				// Ending segments leave before the reversal, so SwapAt no longer sees them.
				foreach (SegmentStruct seg2 in y.endingSegments)
				{
					yStruct.Remove(seg2);
				}
				yStruct.SwapAt(point);
				// Starting segments go in after the swap. Setting their lastNode to this event's
				// node makes their first piece start here.
				foreach (SegmentStruct seg3 in y.startingSegments)
				{
					seg3.lastNode = v;
					yStruct.Insert(point, seg3);
				}
				if (this.mode == 1)
				{
					// Adds the starting segments to the segments through the point. Every ordered
					// pair goes to the observer, each segment paired with itself included, so 3
					// segments give 9 calls.
					CollectionOps.AddAll<SegmentStruct>(list, y.startingSegments);
					for (int i = 0; i < list.Count; i++)
					{
						SegmentStruct segmentStruct = list[i];
						for (int j = 0; j < list.Count; j++)
						{
							SegmentStruct segmentStruct2 = list[j];
							this.angesorObserver.OnPair(segmentStruct, segmentStruct2);
						}
					}
				}
				// The cell after segments2[0] and the cell before segments2[1] are the pairs that
				// the removals, swap and inserts may have made adjacent.
				SegmentStruct upperNeighbour = yStruct.GetUpperNeighbour(segments2[0]);
				this.CheckIntersection(point, xStruct, segments2[0], upperNeighbour);
				SegmentStruct lowerNeighbour = yStruct.GetLowerNeighbour(segments2[1]);
				this.CheckIntersection(point, xStruct, lowerNeighbour, segments2[1]);
			}
		}
		/// <summary>
		/// Makes one event per distinct endpoint, with each segment's endpoints ordered so start
		/// precedes end under XNSy. It registers each segment at both events and adds two sentinel
		/// segments outside every endpoint.
		/// </summary>
		private void InitStructures([NotNull] ICollection<ExactSegment> segments, [NotNull] SortedMap<ExactPoint, PointEvent> xStruct, [NotNull] YStructure yStruct)
		{
			int num = 0;
			IComparer<ExactPoint> pointComp = this.kernel.XNSy;
			double kernelMax = 1.0;
			foreach (ExactSegment current in segments)
			{
				ExactPoint start = current.t2xD;
				ExactPoint end = current.L2xw;
				if (pointComp.Compare(start, end) > 0)
				{
					ExactPoint point = end;
					end = start;
					start = point;
				}
				double num2 = this.kernel.pNS7(start);
				double num3 = this.kernel.UNSX(start);
				double num4 = this.kernel.pNS7(end);
				double num5 = this.kernel.UNSX(end);
				if (num2 < 0.0)
				{
					num2 = -num2;
				}
				if (num3 < 0.0)
				{
					num3 = -num3;
				}
				if (num4 < 0.0)
				{
					num4 = -num4;
				}
				if (num5 < 0.0)
				{
					num5 = -num5;
				}
				// kernelMax doubles from 1 until it exceeds the absolute value of all four
				// doubles. For example, a largest value of 5 gives 1, 2, 4, 8 and stops at 8,
				// while exactly 8 goes on to 16 because the test is >=.
				while (num2 >= kernelMax || num3 >= kernelMax || num4 >= kernelMax || num5 >= kernelMax)
				{
					kernelMax *= 2.0;
				}
				// Endpoints shared by several segments reuse one event, so its lists gather all of
				// them.
				PointEvent y = xStruct[start];
				if (y == null)
				{
					y = new PointEvent(start);
					xStruct[start] = y;
				}
				PointEvent y2 = xStruct[end];
				if (y2 == null)
				{
					y2 = new PointEvent(end);
					xStruct[end] = y2;
				}
				// A zero-length segment still leaves its event, and so a node in mode 0, but gets
				// no SegmentStruct and uses no index.
				if (!start.Equals(end))
				{
					SegmentStruct segmentStruct = new SegmentStruct(this, start, end, current, num++);
					y.startingSegments.Add(segmentStruct);
					y2.endingSegments.Add(segmentStruct);
				}
			}
			// The sentinels run from (-kernelMax, ±kernelMax) to (kernelMax, ±kernelMax) and take
			// the last two indices. Their endpoints get no events, so Remove is never called for
			// them.
			ExactPoint upperLeft = kernel.ToExactPoint(-kernelMax, kernelMax);
			ExactPoint upperRight = kernel.ToExactPoint(kernelMax, kernelMax);
			ExactPoint lowerLeft = kernel.ToExactPoint(-kernelMax, -kernelMax);
			ExactPoint lowerRight = kernel.ToExactPoint(kernelMax, -kernelMax);
			ExactSegment upperSegment = kernel.CNSA(upperLeft, upperRight);
			ExactSegment lowerSegment = kernel.CNSA(lowerLeft, lowerRight);
			SegmentStruct upperStruct = new SegmentStruct(this, upperLeft, upperRight, upperSegment, num++);
			SegmentStruct segmentStruct2 = new SegmentStruct(this, lowerLeft, lowerRight, lowerSegment, num++);
			yStruct.Insert(upperLeft, upperStruct);
			yStruct.Insert(lowerLeft, segmentStruct2);
		}
		/// <summary>
		/// Adds a crossing event for two adjacent cells only when the intersection lies strictly
		/// after the current event and each cell's chain has a member whose point2 lies after it.
		/// If the intersection equals the end of upper's only segment, flag stays false and nothing
		/// is added, since that endpoint already has an event.
		/// </summary>
		protected void CheckIntersection([NotNull] ExactPoint point, [NotNull] SortedMap<ExactPoint, PointEvent> xStruct, [NotNull] SegmentStruct upper, [NotNull] SegmentStruct lower)
		{
			ExactPoint intersection = upper.segment.O2xi(lower.segment);
			if (intersection == null)
			{
				return;
			}
			if (kernel.XNSy.Compare(point, intersection) >= 0)
			{
				return;
			}
			bool flag = false;
			do {
				if (kernel.XNSy.Compare(intersection, upper.point2) < 0)
				{
					flag = true;
				}
				upper = upper.next;
			}
			while (upper != null && !flag);
			{
				bool flag2 = false;
				do {
					if (kernel.XNSy.Compare(intersection, lower.point2) < 0)
					{
						flag2 = true;
					}
					lower = lower.next;
				}
				while (lower != null && !flag2);
				// An event already stored at this point is kept, so a crossing found twice is
				// scheduled once.
				if (flag && flag2 && !xStruct.ContainsKey(intersection))
				{
					// Its starting and ending lists stay empty; the segments through it are found
					// by GetSegmentsAt when it is processed.
					PointEvent value = new PointEvent(intersection);
					xStruct[intersection] = value;
				}
			}
		}

		/// <summary>
		/// One input segment during the sweep, with endpoints in sweep order. segment is rebuilt
		/// from point1 to point2, so kernel tests see it oriented that way, while origSegment keeps
		/// the input. next links the segments of one cell in ascending index order.
		/// </summary>
		public class SegmentStruct
		{
			/// <summary>
			/// Node of the latest event on this segment in mode 0; its next edge ends here.
			/// </summary>
			internal Node lastNode;
			internal ListCell<SegmentStruct> cell;
			[NotNull]
			internal ExactPoint point1;
			[NotNull]
			internal ExactPoint point2;
			[NotNull]
			internal ExactSegment origSegment;
			/// <summary>
			/// Position among the non-degenerate inputs. It orders chains and breaks ties in
			/// EdgeComparator.
			/// </summary>
			internal int index;
			[NotNull]
			internal ExactSegment segment;
			[CanBeNull]
			internal SegmentStruct next;
			private readonly SweepLineArrangement outer;
			public SegmentStruct(SweepLineArrangement outer, [NotNull] ExactPoint p1, [NotNull] ExactPoint p2, [NotNull] ExactSegment origSegment, int index)
			{
				this.outer = outer;
				this.point1 = p1;
				this.point2 = p2;
				this.index = index;
				this.origSegment = origSegment;
				this.segment = this.outer.kernel.CNSA(this.point1, this.point2);
				this.next = null;
			}
			internal void SetNext([CanBeNull] SegmentStruct next)
			{
				this.next = next;
			}
			[CanBeNull]
			public SegmentStruct Next
			{
				get
				{
					return this.next;
				}
			}

			[NotNull]
			public object Point1
			{
				get
				{
					return this.point1;
				}
			}

			[NotNull]
			public object Point2
			{
				get
				{
					return this.point2;
				}
			}

			public bool HasNext()
			{
				return this.next != null;
			}
			internal void SetCell([NotNull] ListCell<SegmentStruct> _cell)
			{
				this.cell = _cell;
			}
			[NotNull]
			public override string ToString()
			{
				return (point1 != null ? 
				point1.ToString() :
				"") + " " +
				(point2 != null ? point2.ToString() :
				"");
			}
			public bool IsDirectionCorrect() {
				return point1.Equals(origSegment.t2xD);
			}
			internal int GetIndex()
			{
				return index;
			}
		}

		/// <summary>
		/// Sweep event at one point. Endpoint events list the segments that start or end there.
		/// </summary>
		public class PointEvent
		{
			[NotNull]
			public List<SegmentStruct> startingSegments;
			[NotNull]
			public List<SegmentStruct> endingSegments; //the segments that end at this point
			[NotNull]
			internal ExactPoint point;
			public PointEvent([NotNull] ExactPoint _point)
			{
				this.point = _point;
				this.startingSegments = new List<SegmentStruct>();
				this.endingSegments = new List<SegmentStruct>();
			}
			[NotNull]
			public object Point
			{
				get
				{
					return this.point;
				}
			}

			[NotNull]
			public override string ToString()
			{
				return this.point.ToString();
			}
		}
		/// <summary>
		/// Segments the sweep currently cuts, as list cells in SegmentComparator order. Each cell
		/// holds the lowest-index segment of a chain that compared equal on insertion, and every
		/// chain member's cell field points to that cell.
		/// </summary>
		private sealed class YStructure
		{
			[NotNull]
			private readonly YList<SegmentStruct> yList;
			[NotNull]
			private readonly SegmentComparator comparator;
			private readonly SweepLineArrangement outer;
			/// <summary>
			/// Tests each cell's head with gNSm against point and adds every chain member of cells
			/// testing 0 to result. The cells must run positive, zero, negative; a zero after a
			/// negative throws.
			/// </summary>
			internal void GetSegmentsAt([NotNull] ExactPoint point, [NotNull] List<SegmentStruct> result, [NotNull] SegmentStruct[] neighbours)
			{
				result.Clear();
				ListCell<SegmentStruct> listCell = this.yList.FirstCell;
				ListCell<SegmentStruct> listCell2 = null;
				ListCell<SegmentStruct> listCell3 = null;
				bool flag = false;
				while (listCell != null)
				{
					SegmentStruct seg = this.yList.uRN(listCell);
					int num = outer.kernel.gNSm(seg.segment, point);
					if (num > 0)
					{
						listCell2 = listCell;
					}
					if (num == 0)
					{
						if (flag)
						{
							throw new Exception("YStruct not correct on get !");
						}
						do {
							result.Add(seg);
							seg = seg.next;
						}
						while (seg != null);
					}
					else
					{
						if (num < 0)
						{
							if (!flag)
							{
								listCell3 = listCell;
							}
							flag = true;
						}
					}
					listCell = listCell.Next;
				}
				neighbours[0] = this.yList.uRN(listCell2);
				neighbours[1] = this.yList.uRN(listCell3);
			}
			/// <summary>
			/// Skips cells while the comparator returns negative and puts seg in a new cell before
			/// the first one comparing positive. On equality seg joins that cell's chain by index:
			/// inserting 4 into 2→5 gives 2→4→5, and inserting 1 makes 1 the head stored in the
			/// cell.
			/// </summary>
			internal void Insert([NotNull] ExactPoint point, [NotNull] SegmentStruct seg)
			{
				ListCell<SegmentStruct> listCell = this.yList.FirstCell;
				comparator.SetPoint(point);
				int num2 = -1;
				while (listCell != null && num2 < 0)
				{
					SegmentStruct seg2 = this.yList.uRN(listCell);
					num2 = comparator.Compare(seg, seg2);
					if (num2 == 0)
					{
						SegmentStruct next = null;
						while (seg2.GetIndex() < seg.GetIndex())
						{
							next = seg2;
							seg2 = seg2.next;
							if (seg2 == null)
							{
								break;
							}
						}
						if (next != null)
						{
							seg.SetNext(next.next);
							next.SetNext(seg);
						}
						else
						{
							seg2 = this.yList.uRN(listCell);
							seg.SetNext(seg2);
							this.yList.mRL(listCell, seg);
						}
						seg.SetCell(listCell);
						return;
					}
					if (num2 > 0)
					{
						ListCell<SegmentStruct> listCell2 = this.yList.InsertBefore(seg, listCell);
						seg.SetCell(listCell2);
						return;
					}
					listCell = listCell.Next;
				}
				// No cell compared zero or positive, so seg gets a new cell from InsertAfter with
				// a null reference cell.
				ListCell<SegmentStruct> listCell3 = this.yList.InsertAfter(seg, null);
				seg.SetCell(listCell3);
			}
			/// <summary>
			/// seg must currently be in the structure. If it heads its cell, the next chain member
			/// takes the cell, or the cell is removed when there is none; otherwise seg is unlinked
			/// from the chain.
			/// </summary>
			internal void Remove([NotNull] SegmentStruct seg)
			{
				SegmentStruct first = this.yList.uRN(seg.cell);
				if (first == seg)
				{
					if (seg.next != null)
					{
						this.yList.mRL(seg.cell, seg.next);
					}
					else
					{
						this.yList.RemoveCell(first.cell);
					}
					return;
				}
				SegmentStruct previous = first;
				while (previous.next != seg)
				{
					previous = previous.next;
				}
				previous.next = seg.next;
			}
			/// <summary>
			/// Collects the heads of the cells whose segment passes the b2xo test for pos and
			/// reverses their order; matching cells that are not contiguous throw.
			/// </summary>
			internal void SwapAt([NotNull] ExactPoint pos)
			{
				List<SegmentStruct> list = new List<SegmentStruct>();
				ListCell<SegmentStruct> listCell = this.yList.FirstCell;
				ListCell<SegmentStruct> listCell2 = null;
				bool flag = false;
				while (listCell != null)
				{
					SegmentStruct seg = this.yList.uRN(listCell);
					if (seg.segment.b2xo(pos))
					{
						if (flag)
						{
							throw new Exception("YStruct not correct on swap !");
						}
						listCell2 = listCell;
						list.Add(seg);
					}
					else
					{
						if (listCell2 != null)
						{
							flag = true;
						}
					}
					listCell = listCell.Next;
				}
				SwapSegments(list);
			}
			/// <summary>
			/// Expects the list to match consecutive cells starting at the cell of segments[0]. It
			/// writes them back reversed, so A, B, C become C, B, A, and updates the cell field of
			/// every chain member.
			/// </summary>
			internal void SwapSegments([NotNull] List<SegmentStruct> segments)
			{
				if (segments.Count == 0)
				{
					return;
				}
				ListCell<SegmentStruct> listCell = this.yList.FirstCell;
				SegmentStruct current = segments[0];
				while (this.yList.uRN(listCell) != current)
				{
					listCell = listCell.Next;
				}
				for (int i = segments.Count - 1; i >= 0; i--)
				{
					if (!this.yList.uRN(listCell).Equals(segments[segments.Count - 1 - i]))
					{
						throw new Exception("Cannot swap segments");
					}
					current = segments[i];
					this.yList.mRL(listCell, current);
					do {
						current.SetCell(listCell);
						current = current.next;
					}
					while (current != null);
					listCell = listCell.Next;
				}
			}
			/// <summary>
			/// Returns the head of the next cell, or null at the last cell; GetLowerNeighbour does
			/// the same with the previous cell.
			/// </summary>
			internal SegmentStruct GetUpperNeighbour([NotNull] SegmentStruct seg)
			{
				ListCell<SegmentStruct> listCell = seg.cell.Next;
				if (listCell == null)
				{
					return null;
				}
				return this.yList.uRN(listCell);
			}
			internal SegmentStruct GetLowerNeighbour([NotNull] SegmentStruct seg)
			{
				ListCell<SegmentStruct> listCell = seg.cell.Previous;
				if (listCell == null)
				{
					return null;
				}
				return this.yList.uRN(listCell);
			}

			public YStructure(SweepLineArrangement outer)
			{
				this.outer = outer;
				yList = new YList<SegmentStruct>();
				comparator = new SegmentComparator(this.outer);
			}
		}
		/// <summary>
		/// SetPoint must come first; Insert sets it to the point where o1 starts. The negated gNSm
		/// sign of sweepPoint against o2's endpoints decides, and only a zero falls back to the
		/// reversed slope order.
		/// </summary>
		internal sealed class SegmentComparator : IComparer<SegmentStruct>
		{
			[NotNull]
			internal ExactPoint sweepPoint;
			[NotNull]
			internal IComparer<SegmentStruct> orderComparator;
			private readonly SweepLineArrangement outer;
			internal SegmentComparator(SweepLineArrangement outer)
			{
				this.outer = outer;
				this.orderComparator = new SegmentOrderComparator(this.outer);
			}
			internal void SetPoint([NotNull] ExactPoint _point)
			{
				this.sweepPoint = _point;
			}
			public int Compare([NotNull] SegmentStruct o1, [NotNull] SegmentStruct o2)
			{
				SegmentStruct segmentStruct = o1;
				SegmentStruct segmentStruct2 = o2;
				int num = outer.kernel.gNSm(segmentStruct2.point1, segmentStruct2.point2, sweepPoint);
				if (num != 0)
				{
					return -num;
				}
				return this.orderComparator.Compare(segmentStruct, segmentStruct2);
			}
		}
		/// <summary>
		/// Orders sweep edges by their SegmentStruct in reversed slope order, then by descending
		/// index. Pieces of one segment compare 0, so StableSort keeps their existing order.
		/// </summary>
		internal sealed class EdgeComparator : IComparer<Edge>
		{
			[NotNull]
			private readonly IMapper<Edge, SegmentStruct> segmentMap;
			[NotNull]
			private readonly SegmentOrderComparator segmentComparator;
			private readonly SweepLineArrangement outer;
			public EdgeComparator(SweepLineArrangement outer, [NotNull] IMapper<Edge, SegmentStruct> _segmentMap)
			{
				this.outer = outer;
				this.segmentMap = _segmentMap;
				this.segmentComparator = new SegmentOrderComparator(this.outer);
			}
			public int Compare([NotNull] Edge o1, [NotNull] Edge o2)
			{
				if (o1 == o2)
				{
					return 0;
				}
				SegmentStruct segStruct1 = segmentMap[o1];
				SegmentStruct segStruct2 = segmentMap[o2];
				int num = this.segmentComparator.Compare(segStruct1, segStruct2);
				if (num != 0)
				{
					return num;
				}
				return IEnumerableExtensions.Compare(segStruct2.GetIndex(), segStruct1.GetIndex());
			}
		}
		/// <summary>
		/// Reverses the order of the kernel's SlopeComparer; the same object compares 0 without
		/// calling it.
		/// </summary>
		internal sealed class SegmentOrderComparator : IComparer<SegmentStruct>
		{
			[NotNull]
			internal IComparer<ExactSegment> segmentComparer;
			private readonly SweepLineArrangement outer;
			public int Compare([NotNull] SegmentStruct o1, [NotNull] SegmentStruct o2)
			{
				if (o1 == o2)
				{
					return 0;
				}
				SegmentStruct segmentStruct = o1;
				SegmentStruct segmentStruct2 = o2;
				return segmentComparer.Compare(segmentStruct2.segment, segmentStruct.segment);
			}
			public SegmentOrderComparator(SweepLineArrangement outer)
			{
				this.outer = outer;
				this.segmentComparer = this.outer.kernel.SlopeComparer;
			}
		}
		public interface YStructureObserver
		{
			void OnEvent([NotNull] PointEvent e);
		}
		/// <summary>
		/// In mode 1, receives the SegmentStructs of each pair, typed as object.
		/// </summary>
		public interface AngesorObserver
		{
			void OnPair([NotNull] object s1, [NotNull] object s2);
		}
	}
}

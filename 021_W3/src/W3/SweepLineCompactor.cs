/*
 * Compacts the two axis graphs in turn, starting with the vertical one. In each pass T2B1 builds
 * constraints with a sweep line and compacts that graph, and CrossSegmentConnector.p26k then
 * yields a count. Passes go on while each count is lower than the one before and ShouldContinue
 * allows it. Within T2B1, o2Be supplies sorted events, SweepLine keeps the active bounds ordered
 * by coordinate, and each newly started bound gets constraint edges through f261 to its nearest
 * active neighbours below and above.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> Inserts constraint edges between bounds that see each other along a sweep-line
	/// and compacts the horizontal and vertical graphs alternately as long as this improves the result.
	/// </summary>
	internal class SweepLineCompactor : ICompactionStrategy
	{
		public SweepLineCompactor() : base()
		{
		}
		
		/// <summary>
		/// 0 selects TopologicalOrderCompactor and 1 or 2 selects RankAssignmentCompactor; any
		/// other value builds constraints but compacts nothing.
		/// </summary>
		private int compactionMode = 2;
		public int N2Bx()
		{
			return compactionMode;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void e2B8(int mode)
		{
			compactionMode = mode;
		}
		
		/// <summary>
		/// Int64.MaxValue turns the time limit off.
		/// </summary>
		private long maximumDuration = 9223372036854775807L;
		public long t2BO()
		{
			return maximumDuration;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public void b2Bo(long duration)
		{
			maximumDuration = duration;
		}
		
		private DateTime startTime;
		private LayoutAbortController abortController;
		public void vNiU(OrthogonalRepresentation layoutGraph, AxisSegments horizontalGraph, AxisSegments verticalGraph)
		{
			startTime = TimeLimitClock.Start();
			abortController = layoutGraph.GetGraph().Context.LayoutAbortController;
			CrossSegmentConnector counter = new CrossSegmentConnector(horizontalGraph, verticalGraph);
			counter.E26h(layoutGraph);
			// minimumCount holds the previous pass's count, not the smallest one seen. Counts of
			// 10, 8 and 8 run three passes and then stop, because 8 is not below 8.
			int minimumCount = Int32.MaxValue;
			int next = 0;
			int current = 1;
			bool improved = true;
			while (improved && ShouldContinue(layoutGraph.GetGraph())) {
				improved = false;
				switch (current) {
				case 0:
					next = 1;
					T2B1(layoutGraph, horizontalGraph);
					int horizontalCount = CrossSegmentConnector.p26k(layoutGraph, horizontalGraph, verticalGraph);
					if ((horizontalCount < minimumCount)) {
						improved = true;
					}
					minimumCount = horizontalCount;
					break;
				case 1:
					next = 0;
					T2B1(layoutGraph, verticalGraph);
					int verticalCount = CrossSegmentConnector.p26k(layoutGraph, horizontalGraph, verticalGraph);
					if ((verticalCount < minimumCount)) {
						improved = true;
					}
					minimumCount = verticalCount;
					break;
				}
				current = next;
			}
		}
		
		/// <summary> Checks whether the computation may go on, i.e. it was not aborted
		/// and the maximum duration is not exceeded.
		/// </summary>
		private bool ShouldContinue(LayoutGraph graph)
		{
			if ((abortController.Check())) {
				return false;
			}
			// Graphs with fewer than 20 edges never hit the time limit; only an abort stops them.
			if ((graph.Edges.Count < 20 || t2BO() == Int64.MaxValue)) {
				return true;
			}
			return t2BO() > TimeLimitClock.ElapsedMilliseconds(startTime);
		}
		
		public void T2B1(OrthogonalRepresentation layoutGraph, AxisSegments graph)
		{
			graph.Q265();
			ICursor<SweepEvent> cursor = o2Be(graph.GetSegments()).GetCursor();
			SweepEvent sweepEvent;
			SweepLine sweepLine = new SweepLine(graph);
			int mode;
			while ((cursor.Ok)) {
				sweepEvent = cursor.Current;
				mode = sweepEvent.EventType();
				switch (mode) {
				case 0:
					AxisSegment bound = sweepEvent.Bound();
					ListCell<AxisSegment> cell = sweepLine.Insert(bound);
					int start = bound.E2Bz().GetCoordinate();
					ListCell<AxisSegment> lowerCell = cell.Previous;
					while ((lowerCell != null)) {
						AxisSegment lowerBound = lowerCell.Info;
						// Skips neighbours at the same coordinate and aligned neighbours, to reach
						// the first bound that needs separating.
						while ((lowerBound != null && (lowerBound.GetCoordinate() == bound.GetCoordinate() || AreAlignedNeighbors(bound, lowerBound)))) {
							lowerCell = lowerCell.Previous;
							lowerBound = lowerCell == null ? null : lowerCell.Info;
						}
						if ((lowerBound != null)) {
							// Consecutive bounds joined by an edge get no constraint. Otherwise
							// the gap is 1, plus the lower bound's H2CO and the upper bound's T2Cx
							// when they share no endpoint; for example 1 + 2 + 3 = 6.
							if ((!k2BM(layoutGraph, lowerBound, bound))) {
								int distance = 1;
								if ((!ShareEndpoint(lowerBound, bound))) {
									distance += lowerBound.H2CO() + bound.T2Cx();
								}
								graph.f261(lowerBound, bound, distance);
							}
							// A bound whose extent strictly contains the new bound's start hides
							// everything beyond it, so the scan stops. For example, a start of 5
							// stops at a bound spanning 3 to 8 but passes one spanning 5 to 8.
							if ((lowerBound.E2Bz().GetCoordinate() < start && start < lowerBound.H2C2().GetCoordinate())) {
								lowerCell = null;
							} else {
								lowerCell = lowerCell.Previous;
							}
						}
					}
					// The upward scan mirrors the downward one, with the new bound as the lower
					// side.
					ListCell<AxisSegment> upperCell = cell.Next;
					while ((upperCell != null)) {
						AxisSegment upperBound = upperCell.Info;
						while ((upperBound != null && (upperBound.GetCoordinate() == bound.GetCoordinate() || AreAlignedNeighbors(bound, upperBound)))) {
							upperCell = upperCell.Next;
							upperBound = upperCell == null ? null : upperCell.Info;
						}
						if ((upperBound != null)) {
							if ((!k2BM(layoutGraph, bound, upperBound))) {
								int distance = 1;
								if ((!ShareEndpoint(bound, upperBound))) {
									distance += bound.H2CO() + upperBound.T2Cx();
								}
								graph.f261(bound, upperBound, distance);
							}
							if ((upperBound.E2Bz().GetCoordinate() < start && start < upperBound.H2C2().GetCoordinate())) {
								upperCell = null;
							} else {
								upperCell = upperCell.Next;
							}
						}
					}
					break;
				case 1:
					sweepLine.Remove(sweepEvent.Bound());
					break;
				}
				cursor.Next();
			}
			mode = N2Bx();
			switch (mode) {
			case 0:
				TopologicalOrderCompactor compaction = new TopologicalOrderCompactor();
				compaction.T2Ch(graph);
				break;
			case 1:
			case 2:
				RankAssignmentCompactor flowCompaction = new RankAssignmentCompactor();
				// The sweep has already set the constraints, so the initial topological pass is
				// skipped and the current coordinates seed the ranks.
				flowCompaction.r2Cc(true);
				flowCompaction.A2C9(graph);
				break;
			}
		}
		
		private static bool AreAlignedNeighbors(AxisSegment first, AxisSegment second)
		{
			// The bound with the smaller start is the lower one; on equal starts the second
			// argument is. The connecting bounds must sit at one coordinate, be distinct and hold
			// exactly two nodes each. They count as aligned if both end at the lower bound's last
			// node and the upper bound's first node and share a start bound, or if both begin at
			// those nodes and share an end bound.
			AxisSegment lower = first.E2Bz().GetCoordinate() < second.E2Bz().GetCoordinate() ? first : second;
			AxisSegment upper = lower == first ? second : first;
			AxisSegment lowerEnd = lower.H2C2();
			AxisSegment upperStart = upper.E2Bz();
			if ((lowerEnd.GetCoordinate() != upperStart.GetCoordinate() || lowerEnd == upperStart || (lowerEnd.A2Bk() != 2.0 || upperStart.A2Bk() != 2.0))) {
				return false;
			}
			Node lowerLast = lower.F2Cy();
			Node upperFirst = upper.K2CX();
			if ((lowerEnd.F2Cy() == lowerLast && upperStart.F2Cy() == upperFirst && lowerEnd.E2Bz() == upperStart.E2Bz() || lowerEnd.K2CX() == lowerLast && upperStart.K2CX() == upperFirst && lowerEnd.H2C2() == upperStart.H2C2())) {
				return true;
			}
			return false;
		}
		
		private static bool ShareEndpoint(AxisSegment first, AxisSegment second)
		{
			return (first.E2Bz() == second.E2Bz()) || (first.H2C2() == second.H2C2());
		}
		
		/// <summary> Creates a start and an end event for each bound, sorted by their
		/// sweep-line position.
		/// </summary>
		protected YList<SweepEvent> o2Be(IEnumerable<AxisSegment> bounds)
		{
			YList<SweepEvent> events = new YList<SweepEvent>();
			foreach (AxisSegment bound in bounds) {
				SweepEvent startEvent = new SweepEvent(bound.E2Bz().GetCoordinate(), 0, bound);
				SweepEvent endEvent = new SweepEvent(bound.H2C2().GetCoordinate(), 1, bound);
				events.Add(startEvent);
				events.Add(endEvent);
			}
			// On equal positions, starts sort before ends, so a bound that ends where another
			// starts is still active when that one is inserted and gets a constraint with it.
			// Remaining ties go by bound coordinate.
			events.Sort((first, second) => {
				int result = W3.IEnumerableExtensions.Compare(first.Position(), second.Position());
				if (result != 0) {
					return result;
				}
				if (first.EventType() == 1 && second.EventType() == 0) {
					return 1;
				}
				if (first.EventType() == 0 && second.EventType() == 1) {
					return -1;
				}
				return W3.IEnumerableExtensions.Compare(first.Bound().GetCoordinate(), second.Bound().GetCoordinate());
			});
			return events;
		}
		
		/// <summary> Checks whether the two bounds follow each other and an edge joins
		/// the last node of the one with the first node of the other.
		/// </summary>
		protected static bool k2BM(OrthogonalRepresentation layoutGraph, AxisSegment first, AxisSegment second)
		{
			Edge edge;
			if (first.H2C2() == second.E2Bz()) {
				edge = first.F2Cy().GetEdgeTo(second.K2CX());
				return edge != null;
			}
			if (second.H2C2() == first.E2Bz()) {
				edge = second.F2Cy().GetEdgeTo(first.K2CX());
				return edge != null;
			}
			return false;
		}
		
		#region Nested type: Event
		internal class SweepEvent
		{
			private readonly double position;
			/// <summary> Gets the sweep-line position of this event.
			/// </summary>
			public double Position()
			{
				return position;
			}
			
			/// <summary> Gets a value indicating whether the event is a bound's start or
			/// end.
			/// </summary>
			public int EventType()
			{
				return eventType;
			}
			
			/// <summary> Gets the bound represented by this event.</summary>
			public AxisSegment Bound()
			{
				return bound;
			}
			
			private readonly int eventType;
			private readonly AxisSegment bound;
			public SweepEvent(double position, int eventType, AxisSegment bound)
			{
				this.bound = bound;
				this.position = position;
				this.eventType = eventType;
			}
			
			public override string ToString()
			{
				// Type 0 prints as "S: ", type 1 as "E: ", and any other type gives null.
				if (EventType() == 0) {
					return "S: " + Position().ToString() + " " + Bound()?.ToString();
				} else if (EventType() == 1) {
					return "E: " + Position().ToString() + " " + Bound()?.ToString();
				}
				return null;
			}
		}
		#endregion
		
		#region Nested type: SweepLine
		internal sealed class SweepLine
		{
			internal AxisSegments graph;
			internal YList<AxisSegment> activeBounds;
			internal SweepLine(AxisSegments graph): base()
			{
				activeBounds = new YList<AxisSegment>();
				this.graph = graph;
			}
			
			public ListCell<AxisSegment> Insert(AxisSegment bound)
			{
				ListCell<AxisSegment> cell = activeBounds.FirstCell;
				while ((cell != null)) {
					// Scans linearly for the first active bound at or above the new coordinate;
					// inserting before it puts the new bound ahead of bounds with an equal
					// coordinate.
					if (activeBounds.uRN(cell).GetCoordinate() >= bound.GetCoordinate()) {
						break;
					}
					cell = cell.Next;
				}
				return activeBounds.InsertBefore(bound, cell);
			}
			
			public void Remove(AxisSegment bound)
			{
				activeBounds.Remove(bound);
			}
		}
		#endregion
	}
}

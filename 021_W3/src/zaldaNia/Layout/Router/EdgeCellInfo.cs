using System;
using System.Text;
using W3;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// EdgeCellInfo summarizes information about an edge (its routing endpoints and the corresponding directions)
	/// in the context of a cell that has been traversed.
	/// </summary>
	public sealed class EdgeCellInfo
	{
		/// <summary>
		/// Set to -1 until the constructor assigns them; CreateSegments rewrites the exit index.
		/// </summary>
		private int exitSegmentIndex = -1;
		private int enterSegmentIndex = -1;
		private Direction[] cachedDirections;
		// lazily created side occupation instance
		private CellSideOccupation sideOccupation;
		private EdgeCellSegment[] cachedSegments;

		private SegmentBundle enterChannel;
		private SegmentBundle exitChannel;
		private LaneChannels channelPair;

		internal bool warningIssued = false;

		internal ArrayList<CellSideOccupation.SideEdge> pendingConflicts;
		private int bendCount;
		private RoutingType type;
		private readonly object item;
		private readonly PartitionCell cell;
		private OrthogonalInterval enterInterval;
		private OrthogonalInterval exitInterval;
		private readonly Direction? enterDirection;
		private readonly Direction? exitDirection;
		
		/// <summary>
		/// Creates an instance of the class that will take careful note of routing-specific
		/// properties, i.e. bend count, routing type etc.
		/// </summary>
		/// <param name="item">the edge item.</param>
		/// <param name="cell">the cell the edge enters/leaves.</param>
		/// <param name="enterInterval">the interval between which the edge item enters the cell.</param>
		/// <param name="exitInterval">the interval through which the edge item leaves the cell.</param>
		/// <param name="enterDirection">the direction from the enterInterval towards the center of the cell.</param>
		/// <param name="exitDirection">the direction from the center of the cell towards the exit interval.</param>
		/// <param name="enterSegmentNo">the segment number by which the item enters the cell.</param>
		public EdgeCellInfo(object item, PartitionCell cell, OrthogonalInterval enterInterval, OrthogonalInterval exitInterval, Direction? enterDirection, Direction? exitDirection, int enterSegmentNo)
		{
			this.item = item;
			this.cell = cell;
			this.EnterInterval = enterInterval;
			this.ExitInterval = exitInterval;
			this.enterDirection = enterDirection;
			this.exitDirection = exitDirection;

			this.enterSegmentIndex = enterSegmentNo;
			this.DetermineRoutingType();

			// The exit segment follows the entry segment plus one per bend, e.g. entry 4 with a
			// U-turn exits on segment 6.
			this.exitSegmentIndex = enterSegmentNo + this.BendCount;
		}

		internal CellSideOccupation GetSideOccupation()
		{
			if (this.sideOccupation == null)
			{
				this.sideOccupation = new CellSideOccupation(this);
			}

			return this.sideOccupation;
		}

		public int BendCount
		{
			get
			{
				return this.bendCount;
			}
			private set
			{
				this.bendCount = value;
			}
		}

		internal void AdjustToShape(EdgeCellRoute shapeData)
		{
			// The shape data must belong to this edge at one of its two ends; otherwise segment
			// indices would read another edge's coordinates.
			if (!ReferenceEquals(shapeData.XW8u(), this.Item) && !ReferenceEquals(shapeData.vWxp(), this.Item))
			{
				throw new Exception("edgeInfo does not match item!");
			}

			if (this.EnterInterval != null)
			{
				double enterCoordinate = shapeData.GetSegmentCell(this.enterSegmentIndex).GetLocation();
				// Collapses the interval to the actual segment coordinate of the routed shape.
				this.EnterInterval = new OrthogonalInterval(enterCoordinate, enterCoordinate, this.EnterInterval.Location, this.EnterInterval.Vertical);
			}

			if (this.ExitInterval != null)
			{
				double exitCoordinate = shapeData.GetSegmentCell(this.exitSegmentIndex).GetLocation();
				this.ExitInterval = new OrthogonalInterval(exitCoordinate, exitCoordinate, this.ExitInterval.Location, this.ExitInterval.Vertical);
			}

			// Rebuilt eagerly because the intervals were replaced.
			this.sideOccupation = new CellSideOccupation(this);
		}

		internal void SetEnterIntervalRange(Interval enterIntervalRange)
		{
			if (this.EnterInterval == null)
			{
				return;
			}

			this.EnterInterval = new OrthogonalInterval(enterIntervalRange, this.EnterInterval.Location, this.EnterInterval.Vertical);
			this.sideOccupation = new CellSideOccupation(this);
		}

		internal void SetExitIntervalRange(Interval exitIntervalRange)
		{
			if (this.ExitInterval == null)
			{
				return;
			}

			this.ExitInterval = new OrthogonalInterval(exitIntervalRange, this.ExitInterval.Location, this.ExitInterval.Vertical);
			this.sideOccupation = new CellSideOccupation(this);
		}

		private Direction[] CalculateDirections()
		{
			Direction? direction = this.EnterDirection;
			if (!direction.HasValue)
			{
				// End cells have a single direction; the one present is returned.
				Direction[] exitOnly = new Direction[1]
				{
					this.ExitDirection.Value
				};
				return exitOnly;
			}

			direction = this.ExitDirection;
			if (!direction.HasValue)
			{
				Direction[] enterOnly = new Direction[1]
				{
					this.EnterDirection.Value
				};
				return enterOnly;
			}

			direction = this.EnterDirection;
			Direction? direction2 = this.ExitDirection;
			// Same directions with bends give enter, sideways, exit; without bends a single
			// direction.
			if (direction.GetValueOrDefault() == direction2.GetValueOrDefault() && direction.HasValue == direction2.HasValue)
			{
				if (this.BendCount == 0)
				{
					Direction[] straight = new Direction[1]
					{
						this.EnterDirection.Value
					};
					return straight;
				}

				Direction sideways = GetSidewaysDirection(this.EnterInterval, this.ExitInterval, this.EnterDirection.Value);
				Direction[] straightBending = new Direction[3]
				{
					this.EnterDirection.Value,
					sideways,
					this.ExitDirection.Value
				};
				return straightBending;
			}

			direction = this.EnterDirection;
			// A flipped enter direction equal to exit is a U-turn and also needs the sideways
			// step.
			if (KPz.MO2(direction.Value) == this.ExitDirection.GetValueOrDefault() && this.ExitDirection.HasValue)
			{
				Direction turn = GetSidewaysDirection(this.EnterInterval, this.ExitInterval, this.EnterDirection.Value);
				Direction[] uTurn = new Direction[3]
				{
					this.EnterDirection.Value,
					turn,
					this.ExitDirection.Value
				};
				return uTurn;
			}

			Direction[] bending = new Direction[2]
			{
				this.EnterDirection.Value,
				this.ExitDirection.Value
			};
			return bending;
		}

		private void DetermineRoutingType()
		{
			if (!this.EnterDirection.HasValue || !this.ExitDirection.HasValue)
			{
				this.BendCount = 0;
				this.Type = RoutingType.End;
				return;
			}

			Direction? direction = this.EnterDirection;
			Direction? direction2 = this.ExitDirection;
			if (direction.GetValueOrDefault() == direction2.GetValueOrDefault() && direction.HasValue == direction2.HasValue)
			{
				// Straight only if the exit range lies fully inside the entry range with no
				// tolerance; any offset needs two bends to jog across.
				if (!this.ExitInterval.Range.CoveredBy(this.EnterInterval.Range, 0.0))
				{
					this.BendCount = 2;
					this.Type = RoutingType.StraightBending;
				}
				else
				{
					this.BendCount = 0;
					this.Type = RoutingType.Straight;
				}

				return;
			}

			direction = this.EnterDirection;
			if (KPz.MO2(direction.Value) == this.ExitDirection.GetValueOrDefault() && this.ExitDirection.HasValue)
			{
				this.BendCount = 2;
				this.Type = RoutingType.UTurn;
				return;
			}

			this.BendCount = 1;
			this.Type = RoutingType.Bending;
		}

		public override string ToString()
		{
			// Cached on first use; the type and directions are fixed at construction.
			if (this.cachedDirections == null)
			{
				this.cachedDirections = this.CalculateDirections();
			}

			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < this.cachedDirections.Length; i++)
			{
				stringBuilder.Append(this.cachedDirections[i]);
			}

			return stringBuilder.ToString();
		}

		internal Direction[] GetDirections()
		{
			if (this.cachedDirections == null)
			{
				this.cachedDirections = this.CalculateDirections();
			}

			return this.cachedDirections;
		}

		public RoutingType Type
		{
			get
			{
				return this.type;
			}
			private set
			{
				this.type = value;
			}
		}

		public int EnterSegmentIndex
		{
			get
			{
				return this.enterSegmentIndex;
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Segment number should be non-negative: " + value);
				}

				this.enterSegmentIndex = value;
			}
		}

		public int ExitSegmentIndex
		{
			get
			{
				return this.exitSegmentIndex;
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentException("Segment number should be non-negative: " + value);
				}

				this.exitSegmentIndex = value;
			}
		}

		internal SegmentBundle GetEnterChannel()
		{
			return this.enterChannel;
		}

		internal void SetEnterChannel(SegmentBundle value)
		{
			this.enterChannel = value;
			// Replaces only the range; location and orientation are kept. The side occupation is
			// rebuilt for the new range, and channelPair is cleared so GetChannelPair builds it again.
			this.EnterInterval = new OrthogonalInterval(value.GetInterval(), this.EnterInterval.Location, this.EnterInterval.Vertical);
			this.sideOccupation = new CellSideOccupation(this);
			this.channelPair = null;
		}

		internal SegmentBundle GetExitChannel()
		{
			return this.exitChannel;
		}

		internal void SetExitChannel(SegmentBundle value)
		{
			this.exitChannel = value;
			this.ExitInterval = new OrthogonalInterval(value.GetInterval(), this.ExitInterval.Location, this.ExitInterval.Vertical);
			this.sideOccupation = new CellSideOccupation(this);
			this.channelPair = null;
		}

		internal LaneChannels GetChannelPair()
		{
			// Stays null while neither channel is set.
			if (this.channelPair == null && (this.enterChannel != null || this.exitChannel != null))
			{
				this.channelPair = new LaneChannels(this.enterChannel, this.exitChannel);
			}

			return this.channelPair;
		}

		public object Item => this.item;

		public PartitionCell Cell => this.cell;

		public OrthogonalInterval EnterInterval
		{
			get
			{
				return this.enterInterval;
			}
			private set
			{
				this.enterInterval = value;
			}
		}

		public OrthogonalInterval ExitInterval
		{
			get
			{
				return this.exitInterval;
			}
			private set
			{
				this.exitInterval = value;
			}
		}

		public Direction? EnterDirection => this.enterDirection;

		public Direction? ExitDirection => this.exitDirection;

		internal EdgeCellSegment[] GetSegments()
		{
			if (this.cachedSegments == null)
			{
				this.cachedSegments = this.CreateSegments();
			}

			return this.cachedSegments;
		}

		private EdgeCellSegment[] CreateSegments()
		{
			int segmentIndex = this.enterSegmentIndex;
			// End cells make no segments; the exit index then equals the entry index.
			if (this.Type == RoutingType.End)
			{
				this.ExitSegmentIndex = segmentIndex;
				return new EdgeCellSegment[0];
			}

			EdgeCellSegment[] segments;
			if (this.EnterInterval.Vertical == this.ExitInterval.Vertical)
			{
				Interval union = Interval.CalculateUnion(this.EnterInterval.Range, this.ExitInterval.Range);
				// The cell's extent along the travel axis, used as the reach of the segments that
				// run straight through.
				Interval cellRange = (KPz.wO7(this.EnterDirection.Value) ? new Interval(this.Cell.MinY, this.Cell.MaxY) : new Interval(this.Cell.MinX, this.Cell.MaxX));
				Interval bridge = Interval.CalculateBridge(this.EnterInterval.Range, this.ExitInterval.Range);
				if (this.Type == RoutingType.UTurn || this.Type == RoutingType.StraightBending)
				{
					segments = new EdgeCellSegment[3];
					EdgeCellSegment enterSegment = new EdgeCellSegment(Item, segmentIndex, EnterDirection.Value, EnterInterval.Range, new Interval(EnterInterval.Location, EnterInterval.Location), cellRange, Cell);
					segments[0] = enterSegment;
					segmentIndex++;
					Direction direction = GetSidewaysDirection(EnterInterval, ExitInterval, EnterDirection.Value);
					EdgeCellSegment sidewaysSegment = new EdgeCellSegment(Item, segmentIndex, direction, cellRange, bridge, union, Cell);
					segments[1] = sidewaysSegment;
					segmentIndex++;
					EdgeCellSegment exitSegment = new EdgeCellSegment(Item, segmentIndex, ExitDirection.Value, ExitInterval.Range, new Interval(ExitInterval.Location, ExitInterval.Location), cellRange, Cell);
					segments[2] = exitSegment;
				}
				else
				{
					segments = new EdgeCellSegment[1];
					segments[0] = new EdgeCellSegment(Item, segmentIndex, EnterDirection.Value, ExitInterval.Range, cellRange, cellRange, Cell);
				}
			}
			else
			{
				segments = new EdgeCellSegment[2];
				// For an L-shape each segment reaches from its entry coordinate to the nearest
				// point of the other range, where the bend sits.
				Interval extent = Interval.CalculateUnion(this.ExitInterval.Range, this.EnterInterval.Location);
				Interval span = new Interval(EnterInterval.Location, ExitInterval.Range.GetClosest(EnterInterval.Location));
				EdgeCellSegment enterSegment = new EdgeCellSegment(Item, segmentIndex, EnterDirection.Value, EnterInterval.Range, span, extent, Cell);
				segments[0] = enterSegment;
				segmentIndex++;
				extent = Interval.CalculateUnion(EnterInterval.Range, ExitInterval.Location);
				span = new Interval(ExitInterval.Location, EnterInterval.Range.GetClosest(ExitInterval.Location));
				EdgeCellSegment exitSegment = new EdgeCellSegment(Item, segmentIndex, ExitDirection.Value, ExitInterval.Range, span, extent, Cell);
				segments[1] = exitSegment;
			}

			// After the loop segmentIndex holds the last segment's number, which becomes the exit
			// segment.
			this.ExitSegmentIndex = segmentIndex;
			return segments;
		}
		
		/// <summary>
		/// Returns the direction of the "sideways" segment that faces from one direction to the other
		/// in the sense that the exit direction can be reached by turning from the edge direction.
		/// </summary>
		/// <param name="start">the interval from which the segment with the given direction comes.</param>
		/// <param name="end">the interval from which the segment with the exit direction leaves</param>
		/// <param name="direction">the enter direction of the first segment.</param>
		/// <returns>the directional enum of the turn.</returns>
		internal static Direction GetSidewaysDirection(OrthogonalInterval start, OrthogonalInterval end, Direction direction)
		{
			// Turns one way or the other depending on whether the exit lies behind the entry
			// centre along the travel direction.
			if (!IsBefore(start, direction, end))
			{
				return KPz.lOd(direction);
			}

			return KPz.BOW(direction);
		}

		/// <summary>
		/// checks whether a is before b when the traversal is in d
		/// </summary>
		/// <param name="a">a</param>
		/// <param name="d">d</param>
		/// <param name="b">b</param>
		/// <returns>whether a is before b</returns>
		private static bool IsBefore(OrthogonalInterval a, Direction d, OrthogonalInterval b)
		{
			double centerA = a.Range.Center;
			double centerB = b.Range.Center;
			// For Down and Left equal centres count as before; for the other two they do not, so
			// ties always turn the same way.
			if (Direction.Down == d || Direction.Left == d)
			{
				return centerA <= centerB;
			}

			return centerA > centerB;
		}

		/// <summary>Whether the path search reached the cell's entrance (the route's segments in this cell take it over).</summary>
		internal bool reachedEntrance;

		/// <summary>The edge crossings found for this lane while it was searched (EdgeCrossingCostExtension).</summary>
		internal ArrayList<LaneCrossingChecker.RequestCrossing> HWMj;

		private LaneCrossingChecker crossingTester;

		/// <summary>The crossing test of new lanes against this lane, made on first use.</summary>
		internal LaneCrossingChecker uWeC()
		{
			return crossingTester ??= new LaneCrossingChecker(this);
		}
	}
}

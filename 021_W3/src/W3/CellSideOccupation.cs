/*
 * Works out, for one edge passing through a partition cell, on which side of that edge another
 * edge crossing the same cell has to run, and counts the conflicts this causes. The constructor
 * reads the edge's EdgeCellInfo and marks each of the four cell sides as left or right, leaving
 * the sides the edge itself crosses undecided and storing intervals for them. CalculateConflicts
 * looks up where the other edge enters and leaves, and GetSide decides any undecided side. It
 * returns a ConflictResult whose count and pending SideEdge can be combined with Merge. Nothing is
 * updated after construction, so the owning EdgeCellInfo builds a new instance whenever its
 * intervals change.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;

namespace W3
{
	/// <summary>
	/// This class encapsulates code that determines which sides of a partitioncell are occupied
	/// by an edge (or its segment). Basically, this class tries to figure which edges would be
	/// forced to be routed above/below an edge, and which would be forced to be routed left/right
	/// of an edge.
	/// This way conflicts may occur later on when allocating the cells, and they are resolved, if
	/// necessary. 
	/// </summary>
	internal sealed class CellSideOccupation
	{
		private readonly EdgeCellInfo info;

		/// <summary>
		/// Set when nothing can be inferred: either enter or exit direction is missing, or, when
		/// enterIndex equals exitIndex, the enter and exit ranges overlap; CalculateConflicts then
		/// returns zero conflicts and no pending edge.
		/// </summary>
		private readonly bool unconstrained;
		/// <summary>
		/// Indexed by a Direction's integer value; holds LeftSide or RightSide for sides fixed by
		/// the edge's path and stays null at the sides the edge itself crosses, where GetSide
		/// decides per query.
		/// </summary>
		private readonly object[] sides;
		/// <summary>
		/// Both interval arrays are filled only at the indices where sides is null, which are the
		/// only indices GetSide reads.
		/// </summary>
		private readonly zaldaNia.Layout.Router.Interval[] leftIntervals;
		/// <summary>
		/// Set only when enterIndex equals exitIndex and the edge lies left; GetSide then reads
		/// leftIntervals as the gap between the two ranges and rightIntervals as their union.
		/// </summary>
		internal bool parallelLeft;
		private readonly zaldaNia.Layout.Router.Interval[] rightIntervals;
		internal bool parallelRight;

		/// <summary>
		/// Compared by reference with ==, so only these three instances may be stored in sides or
		/// returned by GetSide.
		/// </summary>
		private static readonly object LeftSide = "LEFT_SIDE";
		private static readonly object RightSide = "RIGHT_SIDE";
		private static readonly object BothSides = "BOTH_SIDES";

		public CellSideOccupation(EdgeCellInfo edgeCellInfo)
		{
			this.sides = new object[4];
			this.leftIntervals = new zaldaNia.Layout.Router.Interval[4];
			this.rightIntervals = new zaldaNia.Layout.Router.Interval[4];
			this.info = edgeCellInfo;

			Direction? enterDirection = edgeCellInfo.EnterDirection;
			Direction? exitDirection = edgeCellInfo.ExitDirection;
			if (!enterDirection.HasValue || !exitDirection.HasValue)
			{
				//there are no enter/exit directions, so no assumptions can be made. 
				this.unconstrained = true;
				return;
			}

			int enterIndex = (int) enterDirection.Value;
			int exitIndex = (int) KPz.MO2(exitDirection.Value);
			if (enterIndex == exitIndex)
			{
				//we will have two segments in this cell but no bends, slightly optimize this case
				zaldaNia.Layout.Router.Interval enterRange = this.info.EnterInterval.Range;
				zaldaNia.Layout.Router.Interval exitRange = this.info.ExitInterval.Range;
				// The tolerance is at most 1e-6 and shrinks to the smaller range size, so a range
				// of size 0 is tested with no slack.
				if (enterRange.Intersects(exitRange, Math.Min(1e-6, Math.Min(enterRange.Size, exitRange.Size))))
				{
					this.unconstrained = true;
					return;
				}

				bool increasing = enterDirection == Direction.Right || enterDirection == Direction.Up;
				// Example: entering Right with enter range [0,2] and exit range [5,7], increasing
				// is true and 0 < 5, so left is true.
				bool left = increasing && enterRange.Minimum < exitRange.Minimum || !increasing && enterRange.Maximum > exitRange.Maximum;
				object side = left ? LeftSide : RightSide;
				// Every index except enterIndex gets the same marker, so only that one side is
				// decided later by GetSide.
				for (int j = 0; j < 4; j++)
				{
					if (enterIndex != j)
					{
						this.sides[j] = side;
						continue;
					}

					// Continuing the example, gap is [2,5] (smaller maximum to larger minimum) and
					// union is [0,7]; the overlap test above keeps the gap from being reversed.
					zaldaNia.Layout.Router.Interval gap = new zaldaNia.Layout.Router.Interval(Math.Min(enterRange.Maximum, exitRange.Maximum), Math.Max(enterRange.Minimum, exitRange.Minimum));
					zaldaNia.Layout.Router.Interval union = zaldaNia.Layout.Router.Interval.CalculateUnion(enterRange, exitRange);
					if (left)
					{
						this.parallelLeft = true;
						this.leftIntervals[j] = gap;
						this.rightIntervals[j] = union;
					}
					else
					{
						this.parallelRight = true;
						this.rightIntervals[j] = gap;
						this.leftIntervals[j] = union;
					}
				}

				return;
			}

			// The two loops mark indices strictly between enterIndex and exitIndex, counting
			// upward modulo 4, as LeftSide, and those strictly between exitIndex and enterIndex as
			// RightSide. Example: enterIndex 0, exitIndex 1 leaves the first loop empty and sets 2
			// and 3 to RightSide.
			int leftEnd;
			if (exitIndex < enterIndex)
			{
				leftEnd = exitIndex + 4;
			}
			else
			{
				leftEnd = exitIndex;
			}

			for (int k = enterIndex + 1; k < leftEnd; k++)
			{
				this.sides[k % 4] = LeftSide;
			}

			int rightEnd;
			if (enterIndex < exitIndex)
			{
				rightEnd = enterIndex + 4;
			}
			else
			{
				rightEnd = enterIndex;
			}

			for (int l = exitIndex + 1; l < rightEnd; l++)
			{
				this.sides[l % 4] = RightSide;
			}

			// Cases 0 and 2 use the cell's X extent, 1 and 3 its Y extent; each interval covers
			// the enter range plus the cell part on one side of it, and cases 2 and 3 swap which
			// border belongs to left.
			RectD bounds = this.info.Cell.Bounds;
			zaldaNia.Layout.Router.Interval leftInterval;
			zaldaNia.Layout.Router.Interval rightInterval;
			switch (enterIndex)
			{
				case 0:
					leftInterval = new zaldaNia.Layout.Router.Interval(bounds.X, this.info.EnterInterval.Maximum);
					rightInterval = new zaldaNia.Layout.Router.Interval(this.info.EnterInterval.Minimum, bounds.X + bounds.Width);
					break;
				case 1:
					leftInterval = new zaldaNia.Layout.Router.Interval(bounds.Y, this.info.EnterInterval.Maximum);
					rightInterval = new zaldaNia.Layout.Router.Interval(this.info.EnterInterval.Minimum, bounds.Y + bounds.Height);
					break;
				case 2:
					leftInterval = new zaldaNia.Layout.Router.Interval(this.info.EnterInterval.Minimum, bounds.X + bounds.Width);
					rightInterval = new zaldaNia.Layout.Router.Interval(bounds.X, this.info.EnterInterval.Maximum);
					break;
				case 3:
					leftInterval = new zaldaNia.Layout.Router.Interval(this.info.EnterInterval.Minimum, bounds.Y + bounds.Height);
					rightInterval = new zaldaNia.Layout.Router.Interval(bounds.Y, this.info.EnterInterval.Maximum);
					break;
				default:
					leftInterval = null;
					rightInterval = null;
					break;
			}

			this.leftIntervals[enterIndex] = leftInterval;
			this.rightIntervals[enterIndex] = rightInterval;
			// The exit side uses the same bounds with left and right exchanged relative to the
			// enter side of the same index.
			switch (exitIndex)
			{
				case 0:
					rightInterval = new zaldaNia.Layout.Router.Interval(bounds.X, this.info.ExitInterval.Maximum);
					leftInterval = new zaldaNia.Layout.Router.Interval(this.info.ExitInterval.Minimum, bounds.X + bounds.Width);
					break;
				case 1:
					rightInterval = new zaldaNia.Layout.Router.Interval(bounds.Y, this.info.ExitInterval.Maximum);
					leftInterval = new zaldaNia.Layout.Router.Interval(this.info.ExitInterval.Minimum, bounds.Y + bounds.Height);
					break;
				case 2:
					rightInterval = new zaldaNia.Layout.Router.Interval(this.info.ExitInterval.Minimum, bounds.X + bounds.Width);
					leftInterval = new zaldaNia.Layout.Router.Interval(bounds.X, this.info.ExitInterval.Maximum);
					break;
				case 3:
					rightInterval = new zaldaNia.Layout.Router.Interval(this.info.ExitInterval.Minimum, bounds.Y + bounds.Height);
					leftInterval = new zaldaNia.Layout.Router.Interval(bounds.Y, this.info.ExitInterval.Maximum);
					break;
				default:
					leftInterval = null;
					rightInterval = null;
					break;
			}

			this.leftIntervals[exitIndex] = leftInterval;
			this.rightIntervals[exitIndex] = rightInterval;
		}

		/// <summary>
		/// An enter direction maps straight to an index; an exit maps to (direction + 2) % 4, so 3
		/// gives 1.
		/// </summary>
		private int GetSideIndex(Direction direction, bool enterEdge)
		{
			if (enterEdge)
			{
				return (int) direction;
			}

			return ((int) direction + 2) % 4;
		}

		/// <summary>
		/// For a Bending other edge, GetSide receives the intersection of enterRange and exitRange,
		/// computed at most once; otherwise it receives the range itself. Ends on different sides
		/// give 1 conflict plus any pending amount on the opposite side.
		/// </summary>
		public ConflictResult CalculateConflicts(EdgeCellInfo other, SideEdge pending, zaldaNia.Layout.Router.Interval enterRange, zaldaNia.Layout.Router.Interval exitRange)
		{
			// A missing enter or exit direction on the other edge makes it an end cell, which
			// cannot be judged.
			if (this.unconstrained || !other.EnterDirection.HasValue || !other.ExitDirection.HasValue)
			{
				return new ConflictResult(0);
			}

			zaldaNia.Layout.Router.Interval intersection = null;
			int enterSide = this.GetSideIndex(other.EnterDirection.Value, true);
			object enterOccupation = this.sides[enterSide];
			if (enterOccupation == null)
			{
				zaldaNia.Layout.Router.Interval otherInterval;
				if (other.Type == RoutingType.Bending)
				{
					enterOccupation = this.GetSide(enterSide, intersection = zaldaNia.Layout.Router.Interval.CalculateIntersection(enterRange, exitRange));
				}
				else
				{
					otherInterval = enterRange;
					enterOccupation = this.GetSide(enterSide, otherInterval);
				}
			}

			int exitSide = this.GetSideIndex(other.ExitDirection.Value, false);
			object exitOccupation = this.sides[exitSide];
			if (exitOccupation == null)
			{
				zaldaNia.Layout.Router.Interval otherInterval2;
				if (other.Type == RoutingType.Bending)
				{
					exitOccupation = this.GetSide(exitSide, otherInterval2 = (intersection ?? zaldaNia.Layout.Router.Interval.CalculateIntersection(enterRange, exitRange)));
				}
				else
				{
					otherInterval2 = exitRange;
					exitOccupation = this.GetSide(exitSide, otherInterval2);
				}
			}

			// A null from GetSide means the tested range touched neither stored interval.
			if (enterOccupation == null || exitOccupation == null)
			{
				return new ConflictResult(0);
			}

			if (enterOccupation == BothSides && exitOccupation == BothSides)
			{
				// The caller's pending object itself becomes this result's pending edge.
				return new ConflictResult(0, pending);
			}

			if (enterOccupation == BothSides || exitOccupation == BothSides)
			{
				object side = ((enterOccupation != BothSides) ? enterOccupation : exitOccupation);
				//this edge is in the cell, but there is no need to allocate it yet. We'll just remember it in case there
				// is a clash, which we'll handle latest then.
				SideEdge sideEdge = new SideEdge(other.Item, this.info.Item, side, 1);
				// The new SideEdge has amount 1 and takes the side that is not BothSides; merging
				// the caller's pending edge may cancel it against that pending edge.
				ConflictResult result = new ConflictResult(0, sideEdge);
				result.Merge(pending);
				return result;
			}

			if (enterOccupation == exitOccupation)
			{
				// A pending edge on the opposite side adds its whole amount; for example, pending
				// LeftSide with amount 2 and both ends RightSide gives 2.
				int conflicts = ((pending != null && !pending.side.Equals(enterOccupation)) ? pending.GetAmount() : 0);
				// The extra check runs only when both edges bend and both of the other's sides
				// were fixed by this edge's path, not derived through GetSide.
				if (this.info.Type == RoutingType.Bending && other.Type == RoutingType.Bending && this.sides[enterSide] != null && this.sides[exitSide] != null)
				{
					double firstPoint;
					double secondPoint;
					int firstSide;
					int secondSide;
					if (KPz.YOg(other.EnterDirection.Value))
					{
						firstPoint = exitRange.GetClosest(other.EnterInterval.Location);
						secondPoint = enterRange.GetClosest(other.ExitInterval.Location);
						secondSide = (int) KPz.MO2(other.EnterDirection.Value);
						firstSide = (int) other.ExitDirection.Value;
					}
					else
					{
						firstPoint = enterRange.GetClosest(other.ExitInterval.Location);
						secondPoint = exitRange.GetClosest(other.EnterInterval.Location);
						firstSide = (int) KPz.MO2(other.EnterDirection.Value);
						secondSide = (int) other.ExitDirection.Value;
					}

					// Adds two conflicts when neither computed point lies in this edge's interval
					// on the shared side at its matching index.
					if ((enterOccupation == LeftSide && !this.leftIntervals[secondSide].Contains(secondPoint) && !this.leftIntervals[firstSide].Contains(firstPoint)) || (enterOccupation == RightSide && !this.rightIntervals[secondSide].Contains(secondPoint) && !this.rightIntervals[firstSide].Contains(firstPoint)))
					{
						conflicts += 2;
					}
				}

				return new ConflictResult(conflicts);
			}

			int pendingConflicts = ((pending != null && !pending.side.Equals(enterOccupation)) ? pending.GetAmount() : 0);
			return new ConflictResult(1 + pendingConflicts);
		}

		private object GetSide(int sideIndex, zaldaNia.Layout.Router.Interval interval)
		{
			// Intervals of size up to 1e-6 get zero tolerance, so a point-like interval must truly
			// overlap.
			double epsilon = ((interval.Size <= 1e-6) ? 0.0 : 1e-06);
			// An interval covered by the gap gives RightSide, one partly in the gap or touching
			// the union gives BothSides, otherwise LeftSide. Example with gap [2,5] and union
			// [0,7]: [3,4] gives RightSide, [4,6] gives BothSides.
			if (this.parallelLeft)
			{
				zaldaNia.Layout.Router.Interval right = this.rightIntervals[sideIndex];
				zaldaNia.Layout.Router.Interval left = this.leftIntervals[sideIndex];
				bool intersectsRight = right.Intersects(interval, epsilon);
				if (left.Intersects(interval, epsilon))
				{
					if (interval.CoveredBy(left, 1e-6))
					{
						return RightSide;
					}

					return BothSides;
				}

				if (intersectsRight)
				{
					return BothSides;
				}

				return LeftSide;
			}

			// Mirrors the parallel-left case with the roles of the two arrays swapped.
			if (this.parallelRight)
			{
				zaldaNia.Layout.Router.Interval right = this.rightIntervals[sideIndex];
				bool intersectsLeft = this.leftIntervals[sideIndex].Intersects(interval, epsilon);
				if (right.Intersects(interval, epsilon))
				{
					if (interval.CoveredBy(right, 1e-6))
					{
						return LeftSide;
					}

					return BothSides;
				}

				if (intersectsLeft)
				{
					return BothSides;
				}

				return RightSide;
			}

			bool leftIntersects = this.leftIntervals[sideIndex].Intersects(interval, epsilon);
			bool rightIntersects = this.rightIntervals[sideIndex].Intersects(interval, epsilon);
			if (rightIntersects & leftIntersects)
			{
				return BothSides;
			}

			if (rightIntersects)
			{
				return RightSide;
			}

			if (leftIntersects)
			{
				return LeftSide;
			}

			// Touching neither interval returns null, which CalculateConflicts turns into zero
			// conflicts.
			return null;
		}

		/// <summary>
		/// Another edge placed on a known side, with a count of still-unresolved conflicts;
		/// CalculateConflicts stores the other edge's item as item and this edge's item as
		/// otherItem.
		/// </summary>
		internal sealed class SideEdge
		{
			internal readonly object item;
			internal readonly object otherItem;
			internal object side;
			private int amount;

			internal SideEdge(object item, object otherItem, object side, int amount)
			{
				this.item = item;
				this.otherItem = otherItem;
				this.side = side;
				this.SetAmount(amount);
			}

			public object GetOtherItem()
			{
				return this.otherItem;
			}

			public object GetItem()
			{
				return this.item;
			}

			public int GetAmount()
			{
				return this.amount;
			}

			public void SetAmount(int value)
			{
				this.amount = value;
			}

			/// <summary>
			/// Compares side markers with Equals, so equal markers are never opposite.
			/// </summary>
			public bool IsOnOtherSide(CellSideOccupation.SideEdge other)
			{
				return !this.side.Equals(other.side);
			}
		}

		/// <summary>
		/// A conflict count plus at most one pending SideEdge that becomes conflicts when a later
		/// edge lands on the opposite side.
		/// </summary>
		internal sealed class ConflictResult
		{
			private int conflicts;
			private SideEdge pendingEdge;

			public ConflictResult(int conflicts)
				: this(conflicts, null)
			{
			}

			public ConflictResult(int conflicts, SideEdge edge)
			{
				this.SetConflicts(conflicts);
				this.SetPendingEdge(edge);
			}

			public int GetConflicts()
			{
				return this.conflicts;
			}

			private void SetConflicts(int value)
			{
				this.conflicts = value;
			}

			public SideEdge GetPendingEdge()
			{
				return this.pendingEdge;
			}

			private void SetPendingEdge(SideEdge value)
			{
				this.pendingEdge = value;
			}

			public bool HasPendingEdge()
			{
				return this.GetPendingEdge() != null;
			}

			/// <summary>
			/// Opposite sides cancel the smaller amount into conflicts and keep the remainder; a
			/// same-side or null edge changes nothing. Example: pending LeftSide 3 merged with
			/// RightSide 1 adds 1 conflict and leaves LeftSide 2.
			/// </summary>
			public void Merge(SideEdge edge)
			{
				if (this.GetPendingEdge() == null)
				{
					this.SetPendingEdge(edge);
					return;
				}

				if (edge != null && this.GetPendingEdge().IsOnOtherSide(edge))
				{
					int pendingAmount = this.GetPendingEdge().GetAmount();
					int edgeAmount = edge.GetAmount();
					int resolved = Math.Min(pendingAmount, edgeAmount);
					this.SetConflicts(this.GetConflicts() + resolved);
					if (edgeAmount > resolved)
					{
						// A fresh SideEdge holds the leftover, so the passed-in edge keeps its
						// amount.
						this.SetPendingEdge(new SideEdge(edge.item, edge.otherItem, edge.side, edgeAmount - resolved));
					}
					else if (pendingAmount > resolved)
					{
						// Changes the stored SideEdge in place, so any other holder of that object
						// sees the lower amount.
						this.GetPendingEdge().SetAmount(pendingAmount - resolved);
					}
					else
					{
						this.SetPendingEdge(null);
					}
				}
			}
		}
	}
}

using System;
using zaldaNia.Annotations;
using W3;
using zaldaNia.Layout;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// Information about an entrance into a <see cref="PartitionCell">PartitionCell</see>. 
	/// </summary>
	public sealed class CellEntrance
	{
		private readonly PartitionCell cell;
		private CellEntrance previousEntrance;
		private OrthogonalInterval enterInterval;
		private Direction? enterDirection;
		private bool marked;
		private double costs;
		private double heuristicCosts;
		internal bool Reached;
		internal ArrayList<LaneCrossingChecker.RequestCrossing> Items;
		internal IndexedHeap<CellEntranceQueue.Priority, CellEntrance>.HeapNode Entry;
		private bool settled;
		private bool restricted;
		private OrthogonalInterval auxiliaryInterval;
		private PriorityHeap<CellEntrance>.HeapEntry handle;
		internal CellEntrance Source;
		internal Myk<object, object> Data;
		internal ArrayList<OrthogonalInterval> Intervals;
		private EdgeCellInfo previousEdgeCellInfo;

		/// <summary>
		/// Create a new instance.
		/// </summary>
		public CellEntrance([NotNull] PartitionCell cell)
		{
			this.cell = cell;
		}

		/// <summary>
		/// Create a new instance with the information from the given instance.
		/// </summary>
		public CellEntrance([NotNull] CellEntrance other) : this(other.Cell)
		{
			PreviousEntrance = other.PreviousEntrance;
			EnterInterval = other.EnterInterval;
			EnterDirection = other.EnterDirection;
			marked = other.marked;
			costs = other.costs;
			heuristicCosts = other.heuristicCosts;
			Items = other.Items;
			Entry = other.Entry;
			settled = other.settled;
			restricted = other.restricted;
			PreviousEdgeCellInfo = other.PreviousEdgeCellInfo;
		}

		/// <summary>
		/// Gets the cell this instance enters.
		/// </summary>
		public PartitionCell Cell
		{
			get
			{
				return cell;
			}
		}

		/// <summary>
		/// Gets or sets the entrance info from the preceding cell on the path.
		/// </summary>
		/// <value>The previous entrance.</value>
		public CellEntrance PreviousEntrance
		{
			get
			{
				return previousEntrance;
			}
			set
			{
				previousEntrance = value;
			}
		}

		/// <summary>
		/// Gets the interval of this instance along which the edge path can enter this cell.
		/// </summary>
		/// <value>The enter interval.</value>
		public OrthogonalInterval EnterInterval
		{
			get
			{
				return enterInterval;
			}
			set
			{
				enterInterval = value;
			}
		}

		/// <summary>
		/// Gets the direction from the preceding cell on the path to this cell.
		/// </summary>
		/// <value>The enter direction.</value>
		public Direction? EnterDirection
		{
			get
			{
				return enterDirection;
			}
			set
			{
				enterDirection = value;
			}
		}

		internal bool IsMarked()
		{
			return marked;
		}

		internal void SetMarked(bool value)
		{
			marked = value;
		}

		/// <summary>
		/// Specifies the distance from source to this instance.
		/// </summary>
		/// <value>The costs.</value>
		public double Costs
		{
			get
			{
				return costs;
			}
			// Negative values throw ArgumentException.
			set
			{
				if (value < 0.0)
				{
					throw new ArgumentException("Costs must be non-negative: " + value);
				}
				costs = value;
			}
		}

		/// <summary>
		/// Specifies the estimated distance from this instance's <see cref="CellEntrance.EnterInterval"/> to the target. 
		/// </summary>
		/// <value>The heuristic costs.</value>
		public double HeuristicCosts
		{
			get
			{
				return heuristicCosts;
			}
			// Negative values throw ArgumentException.
			set
			{
				if (value < 0.0)
				{
					throw new ArgumentException("Costs must be non-negative: " + value);
				}
				heuristicCosts = value;
			}
		}

		internal bool IsSettled()
		{
			return settled;
		}

		internal void SetSettled(bool value)
		{
			settled = value;
		}

		internal OrthogonalInterval GetAuxiliaryInterval()
		{
			return auxiliaryInterval;
		}

		internal void SetAuxiliaryInterval(OrthogonalInterval interval)
		{
			auxiliaryInterval = interval;
		}

		internal bool IsRestricted()
		{
			return restricted;
		}

		internal void SetRestricted(bool value)
		{
			restricted = value;
		}

		internal PriorityHeap<CellEntrance>.HeapEntry GetHandle()
		{
			return handle;
		}

		internal void SetHandle(PriorityHeap<CellEntrance>.HeapEntry value)
		{
			handle = value;
		}

		public EdgeCellInfo PreviousEdgeCellInfo
		{
			get
			{
				return previousEdgeCellInfo;
			}
			set
			{
				previousEdgeCellInfo = value;
			}
		}

		/// <summary>
		/// Specifies a string representation of this instance containing the cell geometry and routing related properties.
		/// </summary>
		/// <returns>a string representation of this instance.</returns>
		public override string ToString()
		{
			return "cellRect: " + Cell.Id + "\ndirection: " + EnterDirection + "\ninterval: " +
			       ((EnterInterval == null) ? "-" : (object) EnterInterval.Range) + "\ncosts: " + costs + "\n";
		}
	}
}

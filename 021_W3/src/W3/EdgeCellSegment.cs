/*
 * Extends HWfr with a settable Marked flag and the PartitionCell the segment belongs to, passing
 * every other constructor argument to the base unchanged.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using Interval = zaldaNia.Layout.Router.Interval;

namespace W3
{
	internal sealed class EdgeCellSegment : HWfr
	{
		internal bool Marked;
		private readonly PartitionCell cell;

		/// <summary>
		/// Create a new instance.
		/// </summary>
		public EdgeCellSegment(object owner, int orig, Direction dir, zaldaNia.Layout.Router.Interval range, zaldaNia.Layout.Router.Interval startEntranceRange, zaldaNia.Layout.Router.Interval entranceRange, PartitionCell cell) : base(owner, orig, dir, range, startEntranceRange, entranceRange)
		{
			this.cell = cell;
		}

		public PartitionCell GetCell()
		{
			return cell;
		}
	}
}

// More of tW1R (a shell of an earlier session): the cell a segment info lies in. A piece of the
// block (PartitionCell does not build yet), so it waits with it out of the build.
namespace W3
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Router;

  internal partial class tW1R
  {
    private readonly PartitionCell cell;

    internal tW1R(object owner, int index, Direction direction, zaldaNia.Layout.Router.Interval locationRange,
      zaldaNia.Layout.Router.Interval minExtension, zaldaNia.Layout.Router.Interval maxExtension, PartitionCell cell)
      : this(owner, index, direction, locationRange, minExtension, maxExtension)
    {
      this.cell = cell;
    }

    /// <summary>The cell the segment info was made for.</summary>
    internal PartitionCell VW1e()
    {
      return cell;
    }
  }
}

// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class tW1R : HWfr
  {
    /// <summary>Whether the segment is blocked; one blocked border blocks its whole cell.</summary>
    internal bool VW1x;

    internal tW1R(object owner, int index, Direction direction, zaldaNia.Layout.Router.Interval locationRange,
      zaldaNia.Layout.Router.Interval minExtension, zaldaNia.Layout.Router.Interval maxExtension)
      : base(owner, index, direction, locationRange, minExtension, maxExtension)
    {
    }
  }
}

// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using YWA8;
  using zaldaNia.Layout.Router;
  using System.Collections.Generic;

  internal abstract partial class HWfr : SegmentInfoBase
  {
    public virtual void mNiM(SegmentBundle bundle) { }
    /// <summary>Sets the range the segment may lie in (SegmentInfoBase.SetLocationRange).</summary>
    internal virtual void aNie(zaldaNia.Layout.Router.Interval interval) => SetLocationRange(interval);

    protected HWfr(object owner, int index, Direction direction, zaldaNia.Layout.Router.Interval locationRange,
      zaldaNia.Layout.Router.Interval minExtension, zaldaNia.Layout.Router.Interval maxExtension)
      : base(owner, index, direction, locationRange, minExtension, maxExtension)
    {
    }

    protected HWfr(object owner, int index, LineSegment segment) : base(owner, index, segment)
    {
    }
  }
}

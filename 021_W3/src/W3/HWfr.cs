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

  internal abstract partial class HWfr
  {
    public virtual void mNiM(SegmentBundle bundle) { }
    internal virtual void aNie(Interval interval) { }
  }
}

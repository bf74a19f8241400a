// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Layout.Circular;

  internal abstract partial class ygre
  {
    internal abstract egSl kNDH();
    public abstract void OND9(LayoutGraphHider layoutGraphHider);
    public abstract void Restore(LayoutGraphHider layoutGraphHider);
    protected abstract void iNDU(LayoutGraphHider hider, PointD targetCenter);
  }
}

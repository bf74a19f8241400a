// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Organic;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Layout.Circular;

  internal abstract partial class Bgih
  {
    internal abstract egSl kNDH();
    protected virtual HashSet<Node> aNDK() { return default; }
    protected virtual void iNDU(LayoutGraphHider hider, PointD center) { }
    protected virtual RectD nNDb() { return default; }
    protected internal virtual bool yNDa() { return default; }
  }
}

// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;

  internal abstract partial class T2r4
  {
    internal abstract int dNSQ();
    internal abstract string FNSG();
    internal abstract p2Gx ONSS();
    internal virtual bool VNSi() { return default; }
  }
}

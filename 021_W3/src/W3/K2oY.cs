// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;

  internal abstract partial class K2oY
  {
    internal abstract int QNSw();
    internal abstract bool aNSD();
    internal abstract bool mNSj();
  }
}

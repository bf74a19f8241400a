// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using zaldaNia.Layout.Radial;

  internal abstract partial class XWZG
  {
    protected abstract void MNiO(YList<PointD> points, RadialLayout.X5c3 @from, RadialLayout.X5c3 to, bool fromCwFree, bool toCwFree);
  }
}

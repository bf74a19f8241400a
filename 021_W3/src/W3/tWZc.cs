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
  using System.Collections;
  using zaldaNia.Layout.Radial;
  using zaldaNia.Algorithms;

  internal partial interface tWZc
  {
    IList<PointD> VNiP(IList<RadialItem> pathNodes, RadialCircle[] circles);
  }
}

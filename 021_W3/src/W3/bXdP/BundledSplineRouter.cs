// Data keys that W3/BundledSplineRouter.cs takes from the library's key registry.
using Edge = zaldaNia.Layout.Graph.Edge;
using System.Collections.Generic;
using System;
using YList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeBundlingDataKey.</summary>
    internal static readonly ValueDataKey<EdgeBundling> EXX8 = new ValueDataKey<EdgeBundling>("bXdP.EXX8");
  }
}

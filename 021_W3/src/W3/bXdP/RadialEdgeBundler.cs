// Data keys that W3/RadialEdgeBundler.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeBundlingDataKey.</summary>
    internal static readonly ValueDataKey<EdgeBundling> PX7x = new ValueDataKey<EdgeBundling>("bXdP.PX7x");
  }
}

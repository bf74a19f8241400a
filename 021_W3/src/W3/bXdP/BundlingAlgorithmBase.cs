// Data keys that W3/BundlingAlgorithmBase.cs takes from the library's key registry.
using MDz = W3.pcs;
using SSU = W3.ksa;
using Sh = W3.vq;
using System.Collections.Generic;
using System;
using vu = W3.Vd;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind BundlingDataKey.</summary>
    internal static readonly ValueDataKey<EdgeBundling> cXdf = new ValueDataKey<EdgeBundling>("bXdP.cXdf");
  }
}

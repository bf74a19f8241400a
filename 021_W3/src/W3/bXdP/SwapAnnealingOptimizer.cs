// Data keys that W3/SwapAnnealingOptimizer.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using static zaldaNia.Analysis.LayoutGraphAlgorithms;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind MarkerKey.</summary>
    internal static readonly NodeDataKey<bool> yXW7 = new NodeDataKey<bool>("bXdP.yXW7");
  }
}

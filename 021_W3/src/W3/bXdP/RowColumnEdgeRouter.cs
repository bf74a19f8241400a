// Data keys that W3/RowColumnEdgeRouter.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using static zaldaNia.Analysis.LayoutGraphAlgorithms;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind zaldaNia_Layout_ShapeNodes_ShapeNodeLayouter_isDummyBridge.</summary>
    internal static readonly EdgeDataKey<bool> xXdk = new EdgeDataKey<bool>("bXdP.xXdk");
  }
}

// Data keys that W3/RecursiveEdgeSupport.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind InstanceDataKey.</summary>
    internal static readonly ValueDataKey<RecursiveEdgeSupport> BX2O = new ValueDataKey<RecursiveEdgeSupport>("bXdP.BX2O");
  }
}

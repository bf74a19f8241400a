// Data keys that W3/EdgeLabelConflictRerouting.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind ResolvedEdgesDataKey.</summary>
    internal static readonly EdgeDataKey<bool> sX7H = new EdgeDataKey<bool>("bXdP.sX7H");
  }
}

// Data keys that W3/GivenLayersLayouter.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind ProtectedEdgesDataKey.</summary>
    internal static readonly EdgeDataKey<bool> BX2H = new EdgeDataKey<bool>("bXdP.BX2H");
  }
}

// Data keys that W3/Mg9o.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind zgcy.</summary>
    internal static readonly NodeDataKey<bool> GXWX = new NodeDataKey<bool>("bXdP.GXWX");
    /// <summary>The key behind WgcN.</summary>
    internal static readonly NodeDataKey<object> jXW5 = new NodeDataKey<object>("bXdP.jXW5");
    /// <summary>The key behind fgcL.</summary>
    internal static readonly EdgeDataKey<double> FXWy = new EdgeDataKey<double>("bXdP.FXWy");
  }
}

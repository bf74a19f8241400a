// Data keys that W3/UWyj.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind yWNH.</summary>
    internal static readonly EdgeDataKey<object[]> DX7Q = new EdgeDataKey<object[]>("bXdP.DX7Q");
  }
}

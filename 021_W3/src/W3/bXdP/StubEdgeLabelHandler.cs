// Data keys that W3/StubEdgeLabelHandler.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind z2VE.</summary>
    internal static readonly NodeDataKey<EQJ> gXgp = new NodeDataKey<EQJ>("bXdP.gXgp");
  }
}

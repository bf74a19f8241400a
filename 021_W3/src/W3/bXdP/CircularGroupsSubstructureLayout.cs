// Data keys that W3/CircularGroupsSubstructureLayout.cs takes from the library's key registry.
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind ngi7.</summary>
    internal static readonly NodeDataKey<int> mXg9 = new NodeDataKey<int>("bXdP.mXg9");
  }
}

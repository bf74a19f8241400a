// Data keys that W3/GroupBoundResizer.cs takes from the library's key registry.
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind StructureChangedKey.</summary>
    internal static readonly NodeDataKey<bool> GXgR = new NodeDataKey<bool>("bXdP.GXgR");
  }
}

// Data keys that zaldaNia/Layout/Tree/LeftRightSubtreePlacer.cs takes from the library's key registry.
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind LeftRightDataKey.</summary>
    internal static readonly NodeDataKey<bool> zXXl = new NodeDataKey<bool>("bXdP.zXXl");
  }
}

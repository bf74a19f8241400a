// Data keys that W3/LevelAlignedSubtreePlacerImpl.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind kh9.</summary>
    internal static readonly NodeDataKey<LevelAlignedSubtreePlacerImpl.AlignedLayer> UXX1 = new NodeDataKey<LevelAlignedSubtreePlacerImpl.AlignedLayer>("bXdP.UXX1");
  }
}

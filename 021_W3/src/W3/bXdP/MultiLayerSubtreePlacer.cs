// Data keys that zaldaNia/Layout/Tree/MultiLayerSubtreePlacer.cs takes from the library's key registry.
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
    /// <summary>The key behind ahZ.</summary>
    internal static readonly NodeDataKey<int> tXX3 = new NodeDataKey<int>("bXdP.tXX3");
    /// <summary>The key behind LayerIndexDataKey.</summary>
    internal static readonly NodeDataKey<int> YXXY = new NodeDataKey<int>("bXdP.YXXY");
  }
}

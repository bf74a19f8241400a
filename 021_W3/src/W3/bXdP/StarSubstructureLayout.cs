// Data keys that W3/StarSubstructureLayout.cs takes from the library's key registry.
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind SgQq.</summary>
    internal static readonly NodeDataKey<int> EXgb = new NodeDataKey<int>("bXdP.EXgb");
  }
}

// Data keys that W3/GraphStructureLayout.SymcircoLayerer.cs takes from the library's key registry.
using OBNOTO;
using System;
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind hgKM.</summary>
    internal static readonly ValueDataKey<YList<Node>> hXgY = new ValueDataKey<YList<Node>>("bXdP.hXgY");
  }
}

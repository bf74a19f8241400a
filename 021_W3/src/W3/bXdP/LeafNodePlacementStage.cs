// Data keys that W3/LeafNodePlacementStage.cs takes from the library's key registry.
using Edge = zaldaNia.Layout.Graph.Edge;
using Node = zaldaNia.Layout.Graph.Node;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind LeafNodeKey.</summary>
    internal static readonly NodeDataKey<bool> dXgE = new NodeDataKey<bool>("bXdP.dXgE");
  }
}

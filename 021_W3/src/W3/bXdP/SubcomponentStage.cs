// Data keys that W3/SubcomponentStage.cs takes from the library's key registry.
using RoutingStyle = zaldaNia.Layout.Router.RoutingStyle;
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind s7hc.</summary>
    internal static readonly NodeDataKey<int[]> aX2J = new NodeDataKey<int[]>("bXdP.aX2J");
    /// <summary>The key behind B7ht.</summary>
    internal static readonly NodeDataKey<SubcomponentProxyData> RX2v = new NodeDataKey<SubcomponentProxyData>("bXdP.RX2v");
    /// <summary>The key behind I7Vy.</summary>
    internal static readonly ValueDataKey<SubcomponentStage.Jyqe[]?> CX2T = new ValueDataKey<SubcomponentStage.Jyqe[]?>("bXdP.CX2T");
    /// <summary>The key behind u7VN.</summary>
    internal static readonly NodeDataKey<Node?> iX2U = new NodeDataKey<Node?>("bXdP.iX2U");
  }
}

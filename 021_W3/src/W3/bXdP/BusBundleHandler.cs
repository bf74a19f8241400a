// Data keys that W3/BusBundleHandler.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind StateDataKey.</summary>
    internal static readonly ValueDataKey<BusBundleHandler> SXW0 = new ValueDataKey<BusBundleHandler>("bXdP.SXW0");
    /// <summary>The key behind RepresentativeDataKey.</summary>
    internal static readonly NodeDataKey<Node> qXWI = new NodeDataKey<Node>("bXdP.qXWI");
  }
}

// Data keys that W3/DrawingDistanceCalculators.cs takes from the library's key registry.
using System;
using YNodeList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind LeftSpacingDataKey.</summary>
    internal static readonly NodeDataKey<double> kXWv = new NodeDataKey<double>("bXdP.kXWv");
    /// <summary>The key behind RightSpacingDataKey.</summary>
    internal static readonly NodeDataKey<double> CXWn = new NodeDataKey<double>("bXdP.CXWn");
    /// <summary>The key behind LeftMinimumDistanceDataKey.</summary>
    internal static readonly NodeDataKey<double> XXWU = new NodeDataKey<double>("bXdP.XXWU");
    /// <summary>The key behind RightMinimumDistanceDataKey.</summary>
    internal static readonly NodeDataKey<double> zXWH = new NodeDataKey<double>("bXdP.zXWH");
  }
}

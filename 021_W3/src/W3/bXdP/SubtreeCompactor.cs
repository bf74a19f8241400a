// Data keys that W3/SubtreeCompactor.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind DXS4.</summary>
    internal static readonly NodeDataKey<int> oXdC = new NodeDataKey<int>("bXdP.oXdC");
    /// <summary>The key behind JXSz.</summary>
    internal static readonly NodeDataKey<YList<object>> xXd4 = new NodeDataKey<YList<object>>("bXdP.xXd4");
    /// <summary>The key behind RXDd.</summary>
    internal static readonly EdgeDataKey<YList<SubtreeCompactor.OffsetEdgePath>> wXdB = new EdgeDataKey<YList<SubtreeCompactor.OffsetEdgePath>>("bXdP.wXdB");
  }
}

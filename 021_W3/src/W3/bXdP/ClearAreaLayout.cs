// Data keys that zaldaNia/Layout/Partial/ClearAreaLayout.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Partial;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind ExpandedNodeDataKey.</summary>
    internal static readonly NodeDataKey<bool> kX7L = new NodeDataKey<bool>("bXdP.kX7L");
    /// <summary>The key behind ExpandedNodeOriginalBoundsDataKey.</summary>
    internal static readonly ValueDataKey<RectD> kX7m = new ValueDataKey<RectD>("bXdP.kX7m");
    /// <summary>The key behind ExpandedNodeOriginalEdgePathDataKey.</summary>
    internal static readonly EdgeDataKey<IEnumerable<PointD>> LX7A = new EdgeDataKey<IEnumerable<PointD>>("bXdP.LX7A");
    /// <summary>The key behind ComponentIdDataKey.</summary>
    internal static readonly NodeDataKey<object> DX7N = new NodeDataKey<object>("bXdP.DX7N");
    /// <summary>The key behind AreaNodesDataKey.</summary>
    internal static readonly NodeDataKey<bool> MX7y = new NodeDataKey<bool>("bXdP.MX7y");
    /// <summary>The key behind AreaGroupNodeDataKey.</summary>
    internal static readonly NodeDataKey<bool> yX75 = new NodeDataKey<bool>("bXdP.yX75");
  }
}

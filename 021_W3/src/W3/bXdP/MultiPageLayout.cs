// Data keys that zaldaNia/Layout/Multipage/MultiPageLayout.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Multipage;
using zaldaNia.Layout.Partial;
using zaldaNia.Layout.Router;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind NodeClusterIdDataKey.</summary>
    internal static readonly NodeDataKey<object> sXg5 = new NodeDataKey<object>("bXdP.sXg5");
    /// <summary>The key behind NodeIdDataKey.</summary>
    internal static readonly NodeDataKey<object> gXgy = new NodeDataKey<object>("bXdP.gXgy");
    /// <summary>The key behind EdgeIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> XXg7 = new EdgeDataKey<object>("bXdP.XXg7");
    /// <summary>The key behind EdgeLabelIdDataKey.</summary>
    internal static readonly EdgeLabelDataKey<object> eXgX = new EdgeLabelDataKey<object>("bXdP.eXgX");
    /// <summary>The key behind NodeLabelIdDataKey.</summary>
    internal static readonly NodeLabelDataKey<object> TXgN = new NodeLabelDataKey<object>("bXdP.TXgN");
    /// <summary>The key behind MultiEdgeConnectorIdDataKey.</summary>
    internal static readonly EdgeDataKey<object> JXgg = new EdgeDataKey<object>("bXdP.JXgg");
  }
}

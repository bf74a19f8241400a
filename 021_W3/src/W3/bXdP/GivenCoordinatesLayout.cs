// Data keys that zaldaNia/Layout/GivenCoordinatesLayout.cs takes from the library's key registry.
using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind NodeLocationDataKey.</summary>
    internal static readonly NodeDataKey<IPoint> DXWe = new NodeDataKey<IPoint>("bXdP.DXWe");
    /// <summary>The key behind NodeSizeDataKey.</summary>
    internal static readonly NodeDataKey<ISize> bXWM = new NodeDataKey<ISize>("bXdP.bXWM");
    /// <summary>The key behind EdgePathDataKey.</summary>
    internal static readonly EdgeDataKey<IEnumerable<PointD>> TXWR = new EdgeDataKey<IEnumerable<PointD>>("bXdP.TXWR");
  }
}

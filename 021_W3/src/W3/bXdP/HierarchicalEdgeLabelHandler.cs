// Data keys that W3/HierarchicalEdgeLabelHandler.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind HandlerDataKey.</summary>
    internal static readonly ValueDataKey<HierarchicalEdgeLabelHandler> DXWk = new ValueDataKey<HierarchicalEdgeLabelHandler>("bXdP.DXWk");
    /// <summary>The key behind R7mP.</summary>
    internal static readonly NodeDataKey<List<EQJ>> OXWh = new NodeDataKey<List<EQJ>>("bXdP.OXWh");
  }
}

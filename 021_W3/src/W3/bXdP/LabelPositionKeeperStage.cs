// Data keys that W3/LabelPositionKeeperStage.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind EdgeLabelPositionsDataKey.</summary>
    internal static readonly EdgeDataKey<EQJ[]> AX2p = new EdgeDataKey<EQJ[]>("bXdP.AX2p");
    /// <summary>The key behind NodeLabelPositionsDataKey.</summary>
    internal static readonly NodeDataKey<EQJ[]> DX20 = new NodeDataKey<EQJ[]>("bXdP.DX20");
    /// <summary>The key behind IgnoredNodeLabelsDataKey.</summary>
    internal static readonly NodeLabelDataKey<bool> qX2f = new NodeLabelDataKey<bool>("bXdP.qX2f");
    /// <summary>The key behind IgnoredEdgeLabelsDataKey.</summary>
    internal static readonly EdgeLabelDataKey<bool> TX2F = new EdgeLabelDataKey<bool>("bXdP.TX2F");
  }
}

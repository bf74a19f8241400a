// Data keys that W3/PortGroupSupport.cs takes from the library's key registry.
using LayoutKeys = zaldaNia.Layout.LayoutKeys;
using LayoutPortCandidate = zaldaNia.Layout.LayoutPortCandidate;
using NodePortCandidates = zaldaNia.Layout.NodePortCandidates;
using PortSides = zaldaNia.Layout.PortSides;
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind SourceLeaderDataKey.</summary>
    internal static readonly EdgeDataKey<Edge> CX28 = new EdgeDataKey<Edge>("bXdP.CX28");
    /// <summary>The key behind TargetLeaderDataKey.</summary>
    internal static readonly EdgeDataKey<Edge> qX2P = new EdgeDataKey<Edge>("bXdP.qX2P");
  }
}

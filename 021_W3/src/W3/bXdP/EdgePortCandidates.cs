// Data keys that zaldaNia/Layout/EdgePortCandidates.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind SourcePortCandidatesDataKey.</summary>
    internal static readonly EdgeDataKey<EdgePortCandidates> zXWE = new EdgeDataKey<EdgePortCandidates>("bXdP.zXWE");
    /// <summary>The key behind TargetPortCandidatesDataKey.</summary>
    internal static readonly EdgeDataKey<EdgePortCandidates> WXW3 = new EdgeDataKey<EdgePortCandidates>("bXdP.WXW3");
  }
}

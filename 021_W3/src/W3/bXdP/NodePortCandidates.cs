// Data keys that zaldaNia/Layout/NodePortCandidates.cs takes from the library's key registry.
using System.Collections.Generic;
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind NodePortCandidatesDataKey.</summary>
    internal static readonly NodeDataKey<NodePortCandidates> qXgm = new NodeDataKey<NodePortCandidates>("bXdP.qXgm");
  }
}

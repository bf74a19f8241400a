// Data keys that W3/LouvainModularityClustering.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>The key behind NodeAggregationInfoKey.</summary>
    internal static readonly NodeDataKey<NodeAggregationInfo> CXdi = new NodeDataKey<NodeAggregationInfo>("bXdP.CXdi");
  }
}

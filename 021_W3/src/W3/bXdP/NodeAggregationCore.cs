// Data keys that W3/NodeAggregationCore.cs takes from the library's key registry.
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind AggregationInfoDataKey.</summary>
    internal static readonly NodeDataKey<NodeAggregationInfo> EXdr = new NodeDataKey<NodeAggregationInfo>("bXdP.EXdr");
    /// <summary>The key behind AggregationNodeDataKey.</summary>
    internal static readonly NodeDataKey<bool> eXdo = new NodeDataKey<bool>("bXdP.eXdo");
  }
}

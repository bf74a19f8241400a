// Missing from the first commit; written from its callers (HierarchicalLayoutCore registers
// these keys for the run and removes them afterwards).
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Analysis;
  using zaldaNia.Layout.Graph;

  /// <summary>Whether an edge may connect two nodes of the same layer.</summary>
  internal static class SameLayerEdgeKeys
  {
    internal static readonly EdgeDataKey<bool> SameLayerEdgeAllowedDataKey =
      new EdgeDataKey<bool>("zaldaNia.Layout.Hierarchical.SameLayerEdgeAllowedDataKey", true);
  }

  /// <summary>The extra space before and after a node along the sequence axis.</summary>
  internal static class NodeExtensionKeys
  {
    internal static readonly NodeDataKey<double> ExtensionBeforeDataKey =
      new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.ExtensionBeforeDataKey", 0d);

    internal static readonly NodeDataKey<double> ExtensionAfterDataKey =
      new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.ExtensionAfterDataKey", 0d);
  }

  /// <summary>The aggregation that a node belongs to, when nodes are aggregated before the layout.</summary>
  internal static class NodeAggregationKeys
  {
    internal static readonly NodeDataKey<NodeAggregationInfo> AggregationDataKey =
      new NodeDataKey<NodeAggregationInfo>("zaldaNia.Layout.Hierarchical.AggregationDataKey", null);
  }
}

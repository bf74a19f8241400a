// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Analysis;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>The aggregation of nodes that a run reads from the aggregation data: an aggregate node stands for the nodes it folds.</summary>
  public partial class NodeAggregation
  {
    private readonly Dictionary<Node, List<Node>> aggregatedNodes = new Dictionary<Node, List<Node>>();

    internal void Initialize(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> aggregationInfos)
    {
      aggregatedNodes.Clear();
    }

    [CanBeNull]
    internal IEnumerable<Node> GetAggregatedNodes(Node node) => aggregatedNodes.TryGetValue(node, out var nodes) ? nodes : null;

    internal void ExpandAggregates(LayoutGraph graph, GroupingSupport groupingSupport, bool layeringOnly)
    {
    }
  }
}

// Missing from the first commit; written from its callers (LayoutGraphNodeAggregation and the
// aggregation algorithms of NodeAggregationAlgorithms).
// The settings one node aggregation runs with, for the graph it was made for. The mode is the
// aggregation policy (structural or geometric); top-level nodes are used when the caller marked
// some; a rating is made only within the time limit.
namespace zaldaNia.Analysis
{
  using System;
  using zaldaNia.Layout.Graph;

  public partial class AggregationContext
  {
    private readonly LayoutGraph graph;
    private readonly DateTime start = DateTime.Now;
    private int minimumClusterSize;
    private int maximumClusterSize;
    private bool connectedComponentsOnly;
    private NodeTypePolicy nodeTypePolicy;
    private NodeAggregationPolicy aggregationPolicy;
    private bool hasTopLevelNodeInfo;
    private TimeSpan timeLimit = TimeSpan.MaxValue;

    internal AggregationContext(LayoutGraph graph)
    {
      this.graph = graph;
    }

    internal LayoutGraph GetGraph() => graph;

    internal int GetMinimumClusterSize() => minimumClusterSize;

    internal void SetMinimumClusterSize(int value) => minimumClusterSize = value;

    internal int GetMaximumClusterSize() => maximumClusterSize;

    internal void SetMaximumClusterSize(int value) => maximumClusterSize = value;

    internal void SetConnectedComponentsOnly(bool value) => connectedComponentsOnly = value;

    internal void SetNodeTypePolicy(NodeTypePolicy value) => nodeTypePolicy = value;

    internal void SetAggregationPolicy(NodeAggregationPolicy value) => aggregationPolicy = value;

    /// <summary>The aggregation policy: structural (0) or geometric.</summary>
    internal NodeAggregationPolicy GetMode() => aggregationPolicy;

    internal void SetHasTopLevelNodeInfo(bool value) => hasTopLevelNodeInfo = value;

    /// <summary>Whether the caller marked top-level nodes, which then take precedence.</summary>
    internal bool UseTopLevelNodes() => hasTopLevelNodeInfo;

    internal void SetTimeLimit(TimeSpan value) => timeLimit = value;

    /// <summary>Whether a hierarchy of clusters may be built: only while nodes stay on the leaves.</summary>
    internal bool AllowsHierarchy() => !connectedComponentsOnly;

    /// <summary>Whether core nodes may be ranked as inner aggregations: only when nodes need not stay on the leaves.</summary>
    internal bool AllowsCoreRanking() => connectedComponentsOnly;

    /// <summary>Whether there is time left to rate a result.</summary>
    internal bool CanCreateResult() => timeLimit == TimeSpan.MaxValue || DateTime.Now - start < timeLimit;

    /// <summary>A copy with the same graph and settings, for one task.</summary>
    internal AggregationContext CopyContext()
    {
      return new AggregationContext(graph)
      {
        minimumClusterSize = minimumClusterSize,
        maximumClusterSize = maximumClusterSize,
        connectedComponentsOnly = connectedComponentsOnly,
        nodeTypePolicy = nodeTypePolicy,
        aggregationPolicy = aggregationPolicy,
        hasTopLevelNodeInfo = hasTopLevelNodeInfo,
        timeLimit = timeLimit
      };
    }
  }
}

// Missing from the first commit; written from its callers.
// The settings that the node-aggregation steps (IAggregationAlgorithm) read: the cluster size limits, the node-type
// and aggregation policies, the time limit, and whether original nodes may stand for inner
// aggregations. The defaults are those of LayoutGraphNodeAggregation.
namespace W3
{
  using System;
  using zaldaNia.Analysis;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class NodeAggregationSettings
  {
    private readonly DateTime start = DateTime.Now;
    private int minimumSize = 5;
    private int maximumSize = 10;
    private NodeTypePolicy nodeTypePolicy;
    private NodeAggregationPolicy aggregationPolicy;
    private TimeSpan timeLimit = TimeSpan.MaxValue;
    private bool nodesOnInnerAggregations;

    /// <summary>Whether original nodes may stand for inner aggregations (not only for leaves).</summary>
    internal bool WXVm()
    {
      return nodesOnInnerAggregations;
    }

    /// <summary>The minimum cluster size.</summary>
    internal int LXV3()
    {
      return minimumSize;
    }

    /// <summary>The maximum cluster size.</summary>
    internal int dXV1()
    {
      return maximumSize;
    }

    internal void cXVl(int value)
    {
      maximumSize = value;
    }

    internal NodeTypePolicy WXVu()
    {
      return nodeTypePolicy;
    }

    internal NodeAggregationPolicy iXVN()
    {
      return aggregationPolicy;
    }

    internal TimeSpan AXVy()
    {
      return timeLimit;
    }

    /// <summary>Whether the time limit, counted from the settings' creation, is not yet reached.</summary>
    internal bool jXV5()
    {
      return timeLimit == TimeSpan.MaxValue || DateTime.Now - start < timeLimit;
    }
  }
}

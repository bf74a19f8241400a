// Missing from the first commit; written from its callers (NodeAggregationAlgorithms wraps each
// strategy in one, outermost). Runs the wrapped algorithm where it applies; an exception it throws
// counts as a failed run instead of ending the aggregation.
namespace zaldaNia.Analysis.Aggregation
{
  using System;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal sealed class GuardedAlgorithm : INodeAggregationAlgorithm
  {
    private readonly INodeAggregationAlgorithm algorithm;

    internal GuardedAlgorithm(INodeAggregationAlgorithm algorithm)
    {
      this.algorithm = algorithm;
    }

    public bool IsApplicable(AggregationContext context) => algorithm.IsApplicable(context);

    public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
    {
      try
      {
        return algorithm.Run(graph, result, context);
      }
      catch (Exception)
      {
        return false;
      }
    }

    public override string ToString() => "GuardedAlgorithm{core=" + algorithm + "}";
  }
}

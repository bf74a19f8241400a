// Missing from the first commit; written from its caller (LayoutGraphNodeAggregation).
// The aggregation algorithms that LayoutGraphNodeAggregation offers by default: all of
// NodeAggregationAlgorithms, in its order.
namespace zaldaNia.Analysis
{
  using System.Collections.Generic;
  using zaldaNia.Analysis.Aggregation;

  internal static class AggregationAlgorithmFactory
  {
    internal static IList<LayoutGraphNodeAggregationAlgorithm> CreateAlgorithmInstances()
    {
      var result = new List<LayoutGraphNodeAggregationAlgorithm>();
      foreach (INodeAggregationAlgorithm algorithm in NodeAggregationAlgorithms.GetAllAlgorithms())
      {
        result.Add(new LayoutGraphNodeAggregationAlgorithm(algorithm));
      }
      return result;
    }
  }
}

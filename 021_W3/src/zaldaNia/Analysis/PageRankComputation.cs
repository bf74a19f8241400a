// Missing from the first commit; written from its callers (the node aggregation's priority and
// node weight steps). Computes the PageRank of every node through PageRankCalculator, handing it the
// given initial ranks, node and edge weights and edge directedness for the run.
namespace zaldaNia.Analysis
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  internal static class PageRankComputation
  {
    internal static double Compute(LayoutGraph graph, IMapper<Node, double> result, IMapper<Node, double> initialRanks,
        IMapper<Node, double> nodeWeights, IMapper<Edge, double> edgeWeights, IMapper<Edge, double?> edgeDirectedness,
        double dampingFactor, double precision)
    {
      var calculator = new PageRankCalculator { DampingFactor = dampingFactor, Precision = precision };
      if (initialRanks != null) graph.Context.AddItemData(PageRankCalculator.InitialRankDataKey, initialRanks);
      if (nodeWeights != null) graph.Context.AddItemData(PageRankCalculator.NodeWeightDataKey, nodeWeights);
      if (edgeWeights != null) graph.Context.AddItemData(PageRankCalculator.EdgeWeightDataKey, edgeWeights);
      if (edgeDirectedness != null) graph.Context.AddItemData(PageRankCalculator.EdgeDirectednessDataKey, edgeDirectedness);
      try
      {
        return calculator.Calculate(graph, result);
      }
      finally
      {
        if (initialRanks != null) graph.Context.Remove(PageRankCalculator.InitialRankDataKey);
        if (nodeWeights != null) graph.Context.Remove(PageRankCalculator.NodeWeightDataKey);
        if (edgeWeights != null) graph.Context.Remove(PageRankCalculator.EdgeWeightDataKey);
        if (edgeDirectedness != null) graph.Context.Remove(PageRankCalculator.EdgeDirectednessDataKey);
      }
    }
  }
}

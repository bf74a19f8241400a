// Missing from the first commit; written from its callers (LayoutGraphNodeAggregation).
// One aggregation algorithm that LayoutGraphNodeAggregation may run: it runs where its algorithm
// applies to the context, and runs that algorithm.
namespace zaldaNia.Analysis
{
  using zaldaNia.Analysis.Aggregation;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  public partial class LayoutGraphNodeAggregationAlgorithm
  {
    private readonly INodeAggregationAlgorithm algorithm;

    internal LayoutGraphNodeAggregationAlgorithm(INodeAggregationAlgorithm algorithm)
    {
      this.algorithm = algorithm;
    }

    internal bool CanRun(AggregationContext context) => algorithm.IsApplicable(context);

    internal bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context) => algorithm.Run(graph, result, context);

    public override string ToString() => algorithm.ToString();
  }
}

// Missing from the first commit; written from its callers (NodeAggregationAlgorithms runs each
// strategy per connected component). Runs the wrapped algorithm on each connected component of the
// graph alone, the other components hidden meanwhile; the run fails when it fails on any component.
namespace zaldaNia.Analysis.Aggregation
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal sealed class ComponentWiseAlgorithm : INodeAggregationAlgorithm
  {
    private readonly INodeAggregationAlgorithm algorithm;

    internal ComponentWiseAlgorithm(INodeAggregationAlgorithm algorithm)
    {
      this.algorithm = algorithm;
    }

    public bool IsApplicable(AggregationContext context) => algorithm.IsApplicable(context);

    public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
    {
      YList<Node>[] components = W3.GraphConnectivity.FindConnectedComponents(graph);
      if (components.Length <= 1)
      {
        return algorithm.Run(graph, result, context);
      }
      var hider = new LayoutGraphHider(graph);
      try
      {
        for (int i = 0; i < components.Length; i++)
        {
          for (int j = 0; j < components.Length; j++)
          {
            if (j != i)
            {
              hider.HideNodes(components[j]);
            }
          }
          bool success = algorithm.Run(graph, result, context);
          hider.UnhideAll();
          if (!success)
          {
            return false;
          }
        }
        return true;
      }
      finally
      {
        hider.UnhideAll();
      }
    }

    public override string ToString() => "ComponentWiseAlgorithm{core=" + algorithm + "}";
  }
}

// Missing from the first commit; written from its callers: one arrangement found by
// SwapAnnealingOptimizer, with its cost.
namespace W3
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  internal partial class AnnealingSolution
  {
    private readonly LayoutGraph graph;
    private readonly PointD[] centers;

    /// <summary>The node positions of the arrangement, indexed by node index.</summary>
    internal readonly int[] kg9e;

    /// <summary>The cost of the arrangement.</summary>
    internal readonly double ug9M;

    /// <summary>The rounds the arrangement is still kept without improving; int.MaxValue while new.</summary>
    internal int Hg9x = int.MaxValue;

    /// <summary>Records the graph's current node centers as the arrangement the positions stand for.</summary>
    internal AnnealingSolution(LayoutGraph graph, int[] positions, double cost)
    {
      this.graph = graph;
      kg9e = (int[]) positions.Clone();
      ug9M = cost;
      centers = new PointD[graph.Nodes.Count];
      foreach (Node node in graph.Nodes)
      {
        centers[node.Index] = node.Layout.Center;
      }
    }

    /// <summary>Puts the graph's nodes back into this arrangement.</summary>
    internal void Lg9u()
    {
      foreach (Node node in graph.Nodes)
      {
        node.Layout.Center = centers[node.Index];
      }
    }
  }
}

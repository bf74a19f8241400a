// Missing from the first commit; written from its caller ParallelSubstructureFinder (the parallel substructures) and
// its sibling ugoa: the straight-line form of a path between two endpoint nodes.
namespace W3
{
  using System;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Utils;

  internal sealed class StraightPathSubstructure : ygre
  {
    private readonly IMapper<Edge, double?> edgeLengths;

    internal StraightPathSubstructure(Node first, Node second, YList<Node> nodes, LayoutGraph graph, OrganicLayout layout, IMapper<Edge, double?> edgeLengths)
      : base(first, second, nodes, graph, layout)
    {
      this.edgeLengths = edgeLengths;
    }

    /// <summary>The path is laid out on a straight line with the minimum node distance.</summary>
    internal override SubstructureLayoutBase kNDH()
    {
      ChainCircleLayout line = new ChainCircleLayout();
      line.GgGB(OrganicSubstructureHelpers.GetMinimumNodeDistance(qgrr));
      return line;
    }

    /// <summary>
    /// After the path is replaced by RepresentativeNode, the edges at RepresentativeNode get at least the minimum node
    /// distance, or the path's average edge length when that is larger, as ugoa does for its
    /// handles.
    /// </summary>
    public override void OND9(LayoutGraphHider hider)
    {
      double averageDistance = OrganicSubstructureHelpers.GetCoveringRadius(qgrr, Vgis, Nodes, false);
      base.OND9(hider);
      if (edgeLengths != null)
      {
        double edgeDistance = Math.Max(OrganicSubstructureHelpers.GetMinimumNodeDistance(qgrr), averageDistance);
        foreach (Edge edge in RepresentativeNode.Edges)
        {
          edgeLengths[edge] = edgeDistance;
        }
      }
    }
  }
}

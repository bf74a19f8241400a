// Missing from the first commit; written from its caller ChainManager (SubstructureManagers.cs): the
// straight-line chain substructure, beside ChainSubstructure (rectangular) and DiskChainSubstructure (disk).
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal sealed class StraightLineChainSubstructure : SubstructureBase
  {
    private readonly double minNodeDistance;

    internal StraightLineChainSubstructure(YList<Node> nodes, LayoutGraph graph, double distance, bool nested) : base(nodes, graph)
    {
      minNodeDistance = distance;
      fgiC = nested;
    }

    /// <summary>The chain is laid out on a line with the minimum node distance between neighbours.</summary>
    internal override SubstructureLayoutBase kNDH()
    {
      ChainCircleLayout line = new ChainCircleLayout();
      line.GgGB(minNodeDistance);
      return line;
    }
  }
}

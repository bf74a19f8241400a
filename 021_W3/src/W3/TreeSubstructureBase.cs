// Missing from the first commit; written from its subclasses (igQs, GgQI,
// LevelAlignedTreeSubstructure): the tree substructure of this version, on its readable twin
// TreeComponentBase (W3.OrganicHelpersAndTreeSubstructures.cs), whose distances and root it hands on under the names they use.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal abstract partial class TreeSubstructureBase : TreeComponentBase
  {
    protected TreeSubstructureBase(YList<Node> nodes, LayoutGraph graph, double nodeDistance, double edgeLength, bool rotateToConnection)
      : base(nodes, graph, nodeDistance, edgeLength, rotateToConnection)
    {
    }

    /// <summary>The minimum node distance.</summary>
    internal double xgSf => minimumNodeDistance;

    /// <summary>The preferred edge length.</summary>
    internal double AgS0 => preferredEdgeLength;

    /// <summary>The root in the laid-out graph, as TreeComponentBase.GetRoot picks it.</summary>
    internal Node bgSF(LayoutGraph graph, SubstructureLayoutBase layout)
    {
      return OutgoingEdges != null ? layout.zgS8(connectorNode) : TreeAlgorithms.GetRoot(graph);
    }
  }
}

// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using zaldaNia.Layout.Tree;

  /// <summary>
  /// A tree substructure of the organic layout: its nodes are laid out as a tree with the given
  /// node distance and edge length around the tree's root.
  /// </summary>
  internal abstract partial class ugSp : Bgih
  {
    /// <summary>The minimum distance between the tree's nodes.</summary>
    internal readonly double xgSf;

    /// <summary>The preferred length of the tree's edges.</summary>
    internal readonly double AgS0;

    protected ugSp(YList<Node> nodes, LayoutGraph graph, double nodeDistance, double edgeLength, bool directed)
      : base(nodes, graph)
    {
      xgSf = nodeDistance;
      AgS0 = edgeLength;
    }

    /// <summary>
    /// The root of the tree that the layout lays out: its single source, else its single sink,
    /// else its centre.
    /// </summary>
    internal Node bgSF(LayoutGraph graph, egSl layout)
    {
      return TreeAlgorithms.GetRoot(graph);
    }
  }
}

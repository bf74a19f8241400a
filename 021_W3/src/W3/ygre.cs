// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Layout.Circular;

  /// <summary>
  /// A substructure whose nodes all hang between the same two endpoint nodes (the other
  /// version's ParallelSubstructure).
  /// </summary>
  internal abstract partial class ygre : SubstructureBase
  {
    protected readonly OrganicLayout qgrr;
    protected readonly Node Xgro;
    protected readonly Node TgrG;

    /// <summary>The edge groups at the first and second endpoint; null while the edges are not grouped.</summary>
    internal List<AdjacentEdgeGroup> NgrQ;
    internal List<AdjacentEdgeGroup> bgri;

    protected ygre(Node first, Node second, YList<Node> nodes, LayoutGraph graph, OrganicLayout layout) : base(nodes, graph)
    {
      Xgro = first;
      TgrG = second;
      qgrr = layout;
    }
  }
}

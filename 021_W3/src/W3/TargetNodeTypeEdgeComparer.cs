// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Orders out-edges by the node type of their targets (the most frequent type first, as
  /// <see cref="NodeTypeComparer"/> ranks them); edges of one type keep the order of <see cref="rsi"/>.
  /// </summary>
  internal partial class TargetNodeTypeEdgeComparer : IComparer<Edge>
  {
    private readonly LayoutGraph graph;
    private readonly IMapper<Node, object> nodeTypes;
    private IMapper<Node, int> typeIndices;

    internal TargetNodeTypeEdgeComparer([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, object> nodeTypes, [CanBeNull] Comparison<Edge> comparison)
    {
      this.graph = graph;
      this.nodeTypes = nodeTypes;
      rsi = comparison;
    }

    /// <summary>The order of edges whose targets have the same type.</summary>
    internal Comparison<Edge> rsi { get; set; }

    /// <summary>Set by the radial tree layout once the comparer is prepared.</summary>
    internal bool PsQ { get; set; }

    /// <summary>Ranks the node types of the tree of the given root.</summary>
    internal void ksM([NotNull] Node root)
    {
      typeIndices = NodeTypeComparer.CreateTypeIndices(root.Graph ?? graph, nodeTypes);
    }

    /// <summary>The node's type.</summary>
    [CanBeNull]
    internal object Esl([NotNull] Node node)
    {
      return nodeTypes[node];
    }

    public int Compare(Edge first, Edge second)
    {
      if (typeIndices == null)
      {
        ksM(first.Source);
      }
      int result = IEnumerableExtensions.Compare(typeIndices[first.Target], typeIndices[second.Target]);
      if (result == 0 && rsi != null)
      {
        return rsi(first, second);
      }
      return result;
    }
  }
}

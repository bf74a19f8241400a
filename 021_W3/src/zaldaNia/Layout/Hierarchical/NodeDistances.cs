// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The basic gap between two neighbours in a layer: the node distance between two nodes, the
  /// edge distance between two edge points (bends and proxies) and the node-to-edge distance
  /// between a node and an edge point. A missing neighbour (the layer's end) needs no gap.
  /// </summary>
  public partial class NodeDistances
  {
    internal double EdgeDistance { get; set; }

    internal double NodeDistance { get; set; }

    internal double NodeToEdgeDistance { get; set; }

    internal bool Compaction { get; set; }

    internal void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, [CanBeNull] Node left, [CanBeNull] Node right)
    {
      if (left == null || right == null)
      {
        return 0;
      }
      bool leftIsNode = IsNode(layoutContext.GetNodeContext(left).Type);
      bool rightIsNode = IsNode(layoutContext.GetNodeContext(right).Type);
      if (leftIsNode && rightIsNode)
      {
        return NodeDistance;
      }
      return leftIsNode || rightIsNode ? NodeToEdgeDistance : EdgeDistance;
    }

    private static bool IsNode(HierarchicalLayoutNodeType type)
    {
      return type == HierarchicalLayoutNodeType.Regular || type == HierarchicalLayoutNodeType.GroupBegin
             || type == HierarchicalLayoutNodeType.GroupEnd;
    }
  }
}

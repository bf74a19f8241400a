// Missing from the first commit; written from its callers.
namespace W3
{
  using System;
  using zaldaNia.Annotations;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>Root and node-order helpers of the tree layouts.</summary>
  internal static class TreeRootHelpers
  {
    /// <summary>The first node that the given key marks as root, or null.</summary>
    [CanBeNull]
    internal static Node FindSelectedRoot([NotNull] LayoutGraph graph, [NotNull] NodeDataKey<bool> selectedRootKey)
    {
      IMapper<Node, bool> selected = graph.Context.GetItemData(selectedRootKey);
      if (selected == null)
      {
        return null;
      }
      foreach (Node node in graph.Nodes)
      {
        if (selected[node])
        {
          return node;
        }
      }
      return null;
    }

    /// <summary>The nodes of the subtree of the given root, leaves first (every node before its parent).</summary>
    [NotNull]
    internal static YList<Node> GetNodesBottomUp([NotNull] Node root)
    {
      // Pre-order puts every node before its children, so the reversed order has it after them.
      YList<Node> nodes = new YList<Node>();
      nodes.Add(root);
      TreeAlgorithms.CollectSubtreeNodes(root, nodes);
      nodes.Reverse();
      return nodes;
    }

    /// <summary>Orders edges by the current position of their targets, left to right, then top to bottom.</summary>
    [NotNull]
    internal static Comparison<Edge> ByTargetPosition()
    {
      return (first, second) =>
      {
        int result = IEnumerableExtensions.Compare(first.Target.Layout.CenterX, second.Target.Layout.CenterX);
        return result != 0 ? result : IEnumerableExtensions.Compare(first.Target.Layout.CenterY, second.Target.Layout.CenterY);
      };
    }
  }
}

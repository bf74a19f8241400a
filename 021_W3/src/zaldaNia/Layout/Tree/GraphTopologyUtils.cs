// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>Node orders of rooted trees.</summary>
  internal static class GraphTopologyUtils
  {
    /// <summary>The root followed by the nodes of its subtree in depth-first pre-order.</summary>
    internal static YList<Node> GetPreorderNodeSequence(Node root)
    {
      var nodes = new YList<Node>();
      nodes.Add(root);
      W3.TreeAlgorithms.CollectSubtreeNodes(root, nodes);
      return nodes;
    }
  }
}

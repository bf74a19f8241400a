// Missing from the first commit; written from its caller (the tree layout ContourTreeLayout): a tree whose edges
// point away from its root, with the root, the number of levels and the leaves.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;

  internal partial class RootedTree
  {
    private readonly Node root;

    private readonly int levelCount;

    internal RootedTree(LayoutGraph graph, Node root)
    {
      this.root = root;
      if (root == null)
      {
        return;
      }
      // Breadth-first from the root: every child is one level below its parent.
      List<Node> level = new List<Node> { root };
      while (level.Count > 0)
      {
        levelCount++;
        List<Node> next = new List<Node>();
        foreach (Node node in level)
        {
          next.AddRange(node.Successors);
        }
        level = next;
      }
    }

    /// <summary>The number of levels: the depth of the deepest leaf plus one.</summary>
    internal int WsH() => levelCount;

    /// <summary>The root of the tree.</summary>
    internal Node ksU() => root;

    /// <summary>Whether the node has no children.</summary>
    internal bool BsT(Node node) => node.OutDegree == 0;
  }
}

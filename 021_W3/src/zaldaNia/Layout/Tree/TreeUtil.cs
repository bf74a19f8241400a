// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>Helpers of the tree layout over the edge directions and leaves of a tree.</summary>
  internal static class TreeUtil
  {
    /// <summary>
    /// The edges that point towards the root: walking the tree from the root regardless of edge
    /// direction, each edge whose target is the node already reached.
    /// </summary>
    [NotNull]
    internal static YList<Edge> GetEdgesAgainstDirection([NotNull] LayoutGraph graph, [NotNull] Node root)
    {
      var result = new YList<Edge>();
      var reached = new HashSet<Node> { root };
      var queue = new Queue<Node>();
      queue.Enqueue(root);
      while (queue.Count > 0)
      {
        Node node = queue.Dequeue();
        foreach (Edge edge in node.Edges)
        {
          Node other = edge.Opposite(node);
          if (reached.Add(other))
          {
            if (edge.Target == node)
            {
              result.Add(edge);
            }
            queue.Enqueue(other);
          }
        }
      }
      return result;
    }

    /// <summary>Stores for each node of the (directed) tree the number of leaves in its subtree.</summary>
    internal static void CountLeaves([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> leafCounts)
    {
      foreach (Node node in graph.Nodes)
      {
        if (node.InDegree == 0)
        {
          CountLeaves(node, leafCounts);
        }
      }
    }

    private static void CountLeaves(Node root, IMapper<Node, int> leafCounts)
    {
      // Post-order without recursion: a node is counted once all its children are.
      var stack = new Stack<KeyValuePair<Node, bool>>();
      stack.Push(new KeyValuePair<Node, bool>(root, false));
      while (stack.Count > 0)
      {
        var entry = stack.Pop();
        Node node = entry.Key;
        if (node.OutDegree == 0)
        {
          leafCounts[node] = 1;
        }
        else if (entry.Value)
        {
          int count = 0;
          foreach (Edge edge in node.OutEdges)
          {
            count += leafCounts[edge.Target];
          }
          leafCounts[node] = count;
        }
        else
        {
          stack.Push(new KeyValuePair<Node, bool>(node, true));
          foreach (Edge edge in node.OutEdges)
          {
            stack.Push(new KeyValuePair<Node, bool>(edge.Target, false));
          }
        }
      }
    }
  }
}

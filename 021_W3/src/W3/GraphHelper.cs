// Missing from the first commit; written from its callers (the compact tree placement's Utc).
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal static class GraphHelper
  {
    /// <summary>
    /// Numbers the nodes in depth-first postorder along the out-edges, starting from every node
    /// without in-edges: children come before their parent, and the numbers run from 1 upwards.
    /// </summary>
    internal static void DFSPostorder(LayoutGraph graph, IMapper<Node, int> postorder)
    {
      int count = 0;
      var visited = new HashSet<Node>();
      foreach (Node root in graph.Nodes)
      {
        if (root.InDegree != 0 || !visited.Add(root))
        {
          continue;
        }
        var stack = new Stack<(Node Node, IEnumerator<Edge> Edges)>();
        stack.Push((root, root.OutEdges.GetEnumerator()));
        while (stack.Count > 0)
        {
          var top = stack.Peek();
          if (top.Edges.MoveNext())
          {
            Node child = top.Edges.Current.Target;
            if (visited.Add(child))
            {
              stack.Push((child, child.OutEdges.GetEnumerator()));
            }
          }
          else
          {
            stack.Pop();
            postorder[top.Node] = ++count;
          }
        }
      }
    }
  }
}

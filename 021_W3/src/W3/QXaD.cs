// Missing from the first commit; written from its callers (GraphConnectivity.ComputeKCores/FindKCore).
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// The k-core decomposition: the k-core is the largest subgraph in which every node has at least
  /// k neighbours; a node's core number is the largest k whose k-core holds it.
  /// </summary>
  internal static class QXaD
  {
    /// <summary>Stores each node's core number in kValue and returns the largest.</summary>
    internal static int fXaj(LayoutGraph graph, IMapper<Node, int> kValue)
    {
      Node[] nodes = graph.Nodes.ToArray();
      var degree = new Dictionary<Node, int>(nodes.Length);
      var done = new HashSet<Node>();
      // Nodes are peeled in order of their remaining degree, smallest first.
      var queue = new SortedSet<(int Degree, int Index, Node Node)>(
        Comparer<(int Degree, int Index, Node Node)>.Create((a, b) => a.Degree != b.Degree ? a.Degree.CompareTo(b.Degree) : a.Index.CompareTo(b.Index)));
      foreach (Node node in nodes)
      {
        degree[node] = node.Degree;
        queue.Add((node.Degree, node.Index, node));
      }
      int core = 0;
      while (queue.Count > 0)
      {
        var min = queue.Min;
        queue.Remove(min);
        Node node = min.Node;
        core = System.Math.Max(core, min.Degree);
        kValue[node] = core;
        done.Add(node);
        foreach (Edge edge in node.Edges)
        {
          Node other = edge.Opposite(node);
          if (done.Contains(other)) continue;
          int d = degree[other];
          queue.Remove((d, other.Index, other));
          degree[other] = d - 1;
          queue.Add((d - 1, other.Index, other));
        }
      }
      return core;
    }

    /// <summary>The nodes of the k-core: those whose core number is at least k.</summary>
    internal static YList<Node> zXaw(LayoutGraph graph, int k)
    {
      var coreNumbers = new DictionaryMapper<Node, int>();
      fXaj(graph, coreNumbers);
      var result = new YList<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (coreNumbers[node] >= k) result.Add(node);
      }
      return result;
    }
  }
}

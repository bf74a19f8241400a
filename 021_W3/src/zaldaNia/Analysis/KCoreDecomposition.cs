// Missing from the first commit; written from its caller (the node aggregation's core ranking).
// The k-core decomposition of the graph, edge directions ignored and self-loops left out: a node's
// core number is the largest k such that it lies in a subgraph where every node has degree k or more.
namespace zaldaNia.Analysis
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal static class KCoreDecomposition
  {
    /// <summary>Writes each node's core number and returns the largest one.</summary>
    internal static int Compute(LayoutGraph graph, IMapper<Node, int> coreNumbers)
    {
      var degree = new Dictionary<Node, int>();
      var buckets = new SortedDictionary<int, HashSet<Node>>();
      foreach (Node node in graph.Nodes)
      {
        int d = 0;
        foreach (Edge edge in node.Edges)
        {
          if (!edge.SelfLoop) d++;
        }
        degree[node] = d;
        Bucket(buckets, d).Add(node);
      }
      int maximumCore = 0;
      var removed = new HashSet<Node>();
      while (buckets.Count > 0)
      {
        var first = default(KeyValuePair<int, HashSet<Node>>);
        foreach (var entry in buckets) { first = entry; break; }
        var nodes = first.Value.GetEnumerator();
        nodes.MoveNext();
        Node node = nodes.Current;
        first.Value.Remove(node);
        if (first.Value.Count == 0) buckets.Remove(first.Key);
        if (first.Key > maximumCore) maximumCore = first.Key;
        coreNumbers[node] = maximumCore;
        removed.Add(node);
        foreach (Edge edge in node.Edges)
        {
          Node other = edge.Opposite(node);
          if (edge.SelfLoop || removed.Contains(other) || degree[other] <= first.Key) continue;
          HashSet<Node> bucket = buckets[degree[other]];
          bucket.Remove(other);
          if (bucket.Count == 0) buckets.Remove(degree[other]);
          degree[other]--;
          Bucket(buckets, degree[other]).Add(other);
        }
      }
      return maximumCore;
    }

    private static HashSet<Node> Bucket(SortedDictionary<int, HashSet<Node>> buckets, int degree)
    {
      if (!buckets.TryGetValue(degree, out HashSet<Node> bucket))
      {
        bucket = new HashSet<Node>();
        buckets[degree] = bucket;
      }
      return bucket;
    }
  }
}

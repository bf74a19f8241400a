// Missing from the first commit; written from its caller (the compact disk layout's BFS rings).
namespace zaldaNia.Layout.Circular
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Splits a graph into breadth-first layers: layer 0 holds the start nodes, layer i the nodes i
  /// undirected steps away from them.
  /// </summary>
  internal static class BfsLayering
  {
    /// <summary>Without start nodes the walk starts at a node of the highest degree.</summary>
    internal static YList<Node>[] GetLayers(LayoutGraph graph, IEnumerable<Node> startNodes)
    {
      if (startNodes == null)
      {
        Node start = null;
        foreach (Node node in graph.Nodes)
        {
          if (start == null || node.Degree > start.Degree)
          {
            start = node;
          }
        }
        startNodes = start == null ? new YList<Node>() : new YList<Node>(start);
      }
      return W3.BfsLayerer.OXn1(graph, startNodes);
    }
  }
}

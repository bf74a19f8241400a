// Missing from the first commit; written from its callers in ClearAreaLayout.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Keeps the layout of a graph so that it can be put back: Record records every node's bounds and
  /// every edge's ports and bends, Restore restores them.
  /// </summary>
  internal sealed class LayoutSnapshot
  {
    private readonly LayoutGraph graph;
    private readonly Dictionary<Node, RectD> nodeBounds = new Dictionary<Node, RectD>();
    private readonly Dictionary<Edge, (PointD source, PointD target, PointD[] bends)> edgePaths = new Dictionary<Edge, (PointD, PointD, PointD[])>();

    internal LayoutSnapshot(LayoutGraph graph)
    {
      this.graph = graph;
    }

    /// <summary>Records the current layout.</summary>
    internal void Record()
    {
      nodeBounds.Clear();
      edgePaths.Clear();
      foreach (Node node in graph.Nodes)
      {
        nodeBounds[node] = node.Layout.Bounds;
      }
      foreach (Edge edge in graph.Edges)
      {
        var bends = new List<PointD>();
        foreach (Bend bend in edge.Bends)
        {
          bends.Add(bend.Location);
        }
        edgePaths[edge] = (edge.SourcePortOffset, edge.TargetPortOffset, bends.ToArray());
      }
    }

    /// <summary>Restores the recorded layout of the nodes and edges that are still in the graph.</summary>
    internal void Restore()
    {
      foreach (Node node in graph.Nodes)
      {
        if (nodeBounds.TryGetValue(node, out RectD bounds))
        {
          node.Layout.Bounds = bounds;
        }
      }
      foreach (Edge edge in graph.Edges)
      {
        if (edgePaths.TryGetValue(edge, out var path))
        {
          edge.ClearBends();
          foreach (PointD p in path.bends)
          {
            graph.AddBend(edge, p.X, p.Y);
          }
          edge.SourcePortOffset = path.source;
          edge.TargetPortOffset = path.target;
        }
      }
    }
  }
}

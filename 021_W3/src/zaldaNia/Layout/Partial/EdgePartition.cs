// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Partial
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Splits the graph into layers along the edge direction (top to bottom: the partial layout
  /// runs this in its oriented coordinates), so that a node with orientation is placed below its
  /// placed predecessors and above its placed successors, and estimates crossings per node.
  /// </summary>
  public partial class EdgePartition
  {
    private readonly double minimumDistance;
    private Dictionary<Node, int> layers;
    private LayoutGraph graph;

    internal EdgePartition(double minimumDistance)
    {
      this.minimumDistance = minimumDistance;
    }

    /// <summary>Assigns each node its longest-path layer over the edges between non-group nodes.</summary>
    internal void Init(LayoutGraph graph, LayoutGraphGrouping grouping)
    {
      this.graph = graph;
      layers = new Dictionary<Node, int>();
      var inDegree = new Dictionary<Node, int>();
      var queue = new Queue<Node>();
      foreach (Node node in graph.Nodes)
      {
        int degree = 0;
        foreach (Edge edge in node.InEdges)
        {
          if (!IsGroupEdge(edge, grouping) && edge.Source != node) degree++;
        }
        inDegree[node] = degree;
        layers[node] = 0;
        if (degree == 0) queue.Enqueue(node);
      }
      while (queue.Count > 0)
      {
        Node node = queue.Dequeue();
        foreach (Edge edge in node.OutEdges)
        {
          if (IsGroupEdge(edge, grouping) || edge.Target == node) continue;
          Node target = edge.Target;
          layers[target] = Math.Max(layers[target], layers[node] + 1);
          if (--inDegree[target] == 0) queue.Enqueue(target);
        }
      }
      // Nodes on cycles keep the layer reached so far.
    }

    private static bool IsGroupEdge(Edge edge, LayoutGraphGrouping grouping)
    {
      return grouping != null && (grouping.IsGroupNode(edge.Source) || grouping.IsGroupNode(edge.Target));
    }

    /// <summary>
    /// The horizontal band between the bottom of the node's placed predecessors and the top of
    /// its placed successors, each kept at the minimum distance; null when no neighbour is placed.
    /// </summary>
    internal RectD? GetLayerBounds(Node node, LayoutGraph graph, ISet<LayoutGraphItem> placed)
    {
      const double far = 1e7;
      double top = -far;
      double bottom = far;
      bool bounded = false;
      foreach (Edge edge in node.InEdges)
      {
        Node source = edge.Source;
        if (source != node && placed.Contains(source))
        {
          top = Math.Max(top, source.Layout.Y + source.Layout.Height + minimumDistance);
          bounded = true;
        }
      }
      foreach (Edge edge in node.OutEdges)
      {
        Node target = edge.Target;
        if (target != node && placed.Contains(target))
        {
          bottom = Math.Min(bottom, target.Layout.Y - minimumDistance);
          bounded = true;
        }
      }
      if (!bounded || bottom <= top)
      {
        return null;
      }
      return new RectD(-far, top, 2 * far, bottom - top);
    }

    /// <summary>
    /// Estimates the crossings at the node: the number of edges that pass the node's layer
    /// without ending in it, which its own edges may have to cross.
    /// </summary>
    internal int GetCrCount(Node node)
    {
      if (layers == null || !layers.TryGetValue(node, out int layer)) return 0;
      int count = 0;
      foreach (Edge edge in graph.Edges)
      {
        if (!layers.TryGetValue(edge.Source, out int s) || !layers.TryGetValue(edge.Target, out int t)) continue;
        if (Math.Min(s, t) < layer && layer < Math.Max(s, t)) count++;
      }
      return count;
    }
  }
}

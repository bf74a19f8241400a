// Missing from the first commit; written from its caller (the chain substructure in ggrJ.cs).
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;

  /// <summary>Lays the nodes of a chain out on a straight horizontal line, in chain order.</summary>
  internal class NgGZ : egSl
  {
    private double distance;

    /// <summary>The gap kept between neighbouring nodes of the chain.</summary>
    internal void GgGB(double value)
    {
      distance = value;
    }

    protected internal override void jNDn(LayoutGraph graph)
    {
      // The chain is walked from one of its ends (a node with at most one edge); a closed chain
      // starts anywhere.
      Node start = null;
      foreach (Node node in graph.Nodes)
      {
        if (start == null || node.Degree < start.Degree)
        {
          start = node;
        }
      }
      HashSet<Node> placed = new HashSet<Node>();
      double x = 0;
      for (Node node = start; node != null && placed.Add(node);)
      {
        node.Layout.SetCenter(x + node.Layout.Width * 0.5, 0);
        x += node.Layout.Width + distance;
        Node next = null;
        foreach (Edge edge in node.Edges)
        {
          Node other = edge.Opposite(node);
          if (!placed.Contains(other))
          {
            next = other;
            break;
          }
        }
        node = next;
      }
    }
  }
}

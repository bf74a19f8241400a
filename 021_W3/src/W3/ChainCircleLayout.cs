// Missing from the first commit; written from its callers (CircularGroupsSubstructureLayout, which lays nodes out
// "circularly", and the chain substructure in SubstructureLayouts.cs).
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Lays the nodes out on a circle, a chain in chain order and any other nodes after it in graph
  /// order; each node takes an arc as long as its diameter plus the gap (GgGB), and the radius
  /// is stretched by the factor set with UgGz (1 by default).
  /// </summary>
  internal class ChainCircleLayout : SubstructureLayoutBase
  {
    private double distance;
    private double radiusFactor = 1;

    /// <summary>The gap kept between neighbouring nodes.</summary>
    internal void GgGB(double value)
    {
      distance = value;
    }

    /// <summary>The factor the radius of the circle is stretched by.</summary>
    internal void UgGz(double value)
    {
      radiusFactor = value;
    }

    protected internal override void jNDn(LayoutGraph graph)
    {
      // A chain is walked from one of its ends (a node with the fewest edges); a closed chain
      // starts anywhere.
      Node start = null;
      foreach (Node node in graph.Nodes)
      {
        if (start == null || node.Degree < start.Degree)
        {
          start = node;
        }
      }
      var order = new List<Node>();
      var placed = new HashSet<Node>();
      for (Node node = start; node != null && placed.Add(node);)
      {
        order.Add(node);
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
      foreach (Node node in graph.Nodes)
      {
        if (placed.Add(node))
        {
          order.Add(node);
        }
      }
      double circumference = 0;
      foreach (Node node in order)
      {
        circumference += Diameter(node) + distance;
      }
      if (circumference <= 0)
      {
        return;
      }
      double radius = circumference / (2 * Math.PI) * radiusFactor;
      double walked = 0;
      foreach (Node node in order)
      {
        double angle = 2 * Math.PI * (walked + Diameter(node) * 0.5) / circumference;
        node.Layout.SetCenter(radius * Math.Cos(angle), radius * Math.Sin(angle));
        walked += Diameter(node) + distance;
      }
    }

    private static double Diameter(Node node)
    {
      return Math.Sqrt(node.Layout.Width * node.Layout.Width + node.Layout.Height * node.Layout.Height);
    }
  }
}

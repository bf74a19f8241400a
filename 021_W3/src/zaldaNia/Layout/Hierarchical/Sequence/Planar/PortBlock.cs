/*
 * Wraps a YList of edges so callers can add at either end or clear it, while ToString reports only
 * the edge count.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical.Sequence.Planar;

/// <summary>
/// An ordered list of <see cref="Edge"/> instances.
/// </summary>
internal class PortBlock
{
  public YList<Edge> Edges { get; } = new YList<Edge>();

  public void AddLast(Edge edge)
  {
    Edges.AddLast(edge);
  }

  public void AddFirst(Edge edge)
  {
    Edges.AddFirst(edge);
  }

  public void Clear()
  {
    Edges.Clear();
  }

  public override string ToString()
  {
    return "PortBlock (" + Edges.Count + " edges)";
  }
}

// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Edges of a flow network that share one capacity (one edge, or several added one by one).
  /// </summary>
  internal partial class a2KJ
  {
    private readonly YList<Edge> edges = new YList<Edge>();
    private readonly int capacity;

    internal a2KJ(int capacity)
    {
      this.capacity = capacity;
    }

    internal a2KJ(Edge edge, int capacity) : this(capacity)
    {
      edges.AddLast(edge);
    }

    internal void m2KT(Edge edge)
    {
      edges.AddLast(edge);
    }
  }
}

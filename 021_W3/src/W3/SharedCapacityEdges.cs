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
  internal partial class SharedCapacityEdges
  {
    private readonly YList<Edge> edges = new YList<Edge>();
    private readonly int capacity;

    internal SharedCapacityEdges(int capacity)
    {
      this.capacity = capacity;
    }

    internal SharedCapacityEdges(Edge edge, int capacity) : this(capacity)
    {
      edges.AddLast(edge);
    }

    internal void m2KT(Edge edge)
    {
      edges.AddLast(edge);
    }

    /// <summary>The edges of the group, in the order they were added.</summary>
    internal YList<Edge> d2KK() => edges;

    /// <summary>The capacity that the edges share.</summary>
    internal int J2KU() => capacity;

    /// <summary>The edges of the group as an array.</summary>
    internal Edge[] c2Ka() => edges.ToArray();

    /// <summary>The edges of the group as an array (the pair of a two-edge group).</summary>
    internal Edge[] f2Kh => c2Ka();

    /// <summary>
    /// The partner of an edge: the other one of the group's first two edges (the edge itself in a
    /// one-edge group).
    /// </summary>
    internal Edge H2Kv(Edge edge)
    {
      Edge first = edges.First;
      return !ReferenceEquals(first, edge) || edges.Count < 2 ? first : edges.ToArray()[1];
    }

    /// <summary>The flow the group carries so far; the solver raises it on each forward augmentation.</summary>
    internal int V2KF;

    /// <summary>The most flow the group may carry: the capacity its edges share.</summary>
    internal int J2KV => capacity;
  }
}

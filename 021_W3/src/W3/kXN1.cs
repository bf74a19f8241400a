// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Shows one part of a partitioned graph at a time: the nodes of the other parts are hidden
  /// together with their edges, and everything comes back on <see cref="YXNP"/>.
  /// </summary>
  internal partial class kXN1<T>
  {
    private readonly LayoutGraph graph;
    private readonly IMapper<Node, T> partition;
    private readonly LayoutGraphHider hider;

    public kXN1([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, T> partition)
    {
      this.graph = graph;
      this.partition = partition;
      hider = new LayoutGraphHider(graph);
    }

    /// <summary>Hides every node, so that no part is shown.</summary>
    public void SXN8()
    {
      foreach (Node node in new List<Node>(graph.Nodes))
      {
        hider.Hide(node);
      }
    }

    /// <summary>Shows exactly the nodes whose part is <paramref name="part"/>.</summary>
    public void GXNM(T part)
    {
      hider.UnhideAll();
      foreach (Node node in new List<Node>(graph.Nodes))
      {
        if (!EqualityComparer<T>.Default.Equals(partition[node], part))
        {
          hider.Hide(node);
        }
      }
    }

    /// <summary>Shows the whole graph again.</summary>
    public void YXNP() => hider.UnhideAll();
  }
}

using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  /// Provides the data for routing parallel edges with the <see cref="ParallelEdgeRouter"/>.
  /// </summary>
  public sealed class ParallelEdgeRouterData<TNode, TEdge, TNodeLabel, TEdgeLabel>
   : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
  {

    /// <summary>
    /// Gets or sets the collection of edges which shall be routed by the
    /// <see cref="ParallelEdgeRouter"/>.
    /// </summary>
    [NotNull]
    public ItemCollection<TEdge> AffectedEdges
    {
      // Created lazily on first read, so the getter never returns null; assigning null makes the
      // next read create a new empty collection.
      get { return affectedEdges ?? (affectedEdges = new ItemCollection<TEdge>()); }
      set { affectedEdges = value; }
    }

    /// <summary>
    /// Gets or sets the collection of leading edges of the parallel edges.
    /// </summary>
    [NotNull]
    public ItemCollection<TEdge> LeadingEdges
    {
      // Created lazily like AffectedEdges, so reading it never yields null.
      get { return leadingEdges ?? (leadingEdges = new ItemCollection<TEdge>()); }
      set { leadingEdges = value; }
    }

    /// <summary>
    /// Gets the collection that receives the routed multi-edges.
    /// </summary>
    [NotNull]
    public ICollection<TEdge> RoutedMultiEdgesResult
    {
      get { return result; }
    }

    private ItemCollection<TEdge> affectedEdges;
    private ItemCollection<TEdge> leadingEdges;
    private readonly ICollection<TEdge> result = new List<TEdge>();

    /// <summary>
    /// Reads the backing fields rather than the properties, so a collection that was never touched
    /// is passed on as null instead of being created here.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph, ParallelEdgeRouter.AffectedEdgesDataKey, affectedEdges);
      LoadData(layoutDataGraph, ParallelEdgeRouter.LeadingEdgeDataKey, leadingEdges);

      // Cleared before being re-registered so a repeated run holds only the edges of that run.
      RoutedMultiEdgesResult.Clear();
      LoadData(layoutDataGraph, ParallelEdgeRouter.RoutedMultiEdgesResultDataKey, new CollectionMapper<TEdge>(RoutedMultiEdgesResult));
    }
  }
}

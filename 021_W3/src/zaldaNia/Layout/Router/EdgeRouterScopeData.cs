using Annotations = zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  ///   Stores the <see cref="EdgeRouterScope" /> of edges, given directly or through their incident nodes,
  ///   under <see cref="EdgeRouter.ScopeDataKey" />.
  /// </summary>
  public sealed class EdgeRouterScopeData<TNode,TEdge,TNodeLabel,TEdgeLabel> : LayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Stays null until Edges is first read, so tWGE can tell an untouched setting from an empty
    /// one.
    /// </summary>
    internal ItemCollection<TEdge> JWGu;

    internal ItemCollection<TNode> xWGR;

    private ItemMapping<TEdge, EdgeRouterScope> edgeMapping;

    private ItemMapping<TNode, EdgeRouterScope> incidentNodeMapping;

    internal EdgeRouterScopeData()
    {
    }

    /// <summary>
    ///   Gets or sets the collection of edges that get the scope <see cref="EdgeRouterScope.Path" />.
    /// </summary>
    [Annotations.NotNull]
    public ItemCollection<TEdge> Edges
    {
      get => JWGu ?? (JWGu = new ItemCollection<TEdge>());
      set => JWGu = value;
    }

    /// <summary>
    ///   Gets or sets the collection of nodes whose incident edges get the scope <see cref="EdgeRouterScope.Path" />.
    /// </summary>
    [Annotations.NotNull]
    public ItemCollection<TNode> IncidentNodes
    {
      get => xWGR ?? (xWGR = new ItemCollection<TNode>());
      set => xWGR = value;
    }

    /// <summary>
    ///   Gets or sets the mapping from edges to their <see cref="EdgeRouterScope" />.
    /// </summary>
    /// <remarks>
    ///   The result is combined with the other settings; the most inclusive scope wins.
    /// </remarks>
    [Annotations.NotNull]
    public ItemMapping<TEdge, EdgeRouterScope> EdgeMapping
    {
      get => edgeMapping ?? (edgeMapping = new ItemMapping<TEdge, EdgeRouterScope>(EdgeRouterScope.Ignore));
      set => edgeMapping = value;
    }

    /// <summary>
    ///   Gets or sets the mapping from nodes to the <see cref="EdgeRouterScope" /> of their incident edges.
    /// </summary>
    /// <remarks>
    ///   The result is combined with the other settings; the most inclusive scope wins.
    /// </remarks>
    [Annotations.NotNull]
    public ItemMapping<TNode, EdgeRouterScope> IncidentNodeMapping
    {
      get => incidentNodeMapping ?? (incidentNodeMapping = new ItemMapping<TNode, EdgeRouterScope>(EdgeRouterScope.Ignore));
      set => incidentNodeMapping = value;
    }

    /// <summary>
    /// Builds the scope for each edge from four optional sources and keeps the most inclusive
    /// result. For example, Ignore from the edge set and SegmentsAsNeeded from the source node's
    /// mapping give SegmentsAsNeeded. If no source was ever set, a constant Ignore mapper is
    /// returned.
    /// </summary>
    internal IMapper<TEdge, EdgeRouterScope> tWGE(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> graph)
    {
      IMapper<TEdge, bool> edgeSet = JWGu?.CreateMapping();
      IMapper<TNode, bool> nodeSet = xWGR?.CreateMapping();
      IMapper<TEdge, EdgeRouterScope> edgeScopes = edgeMapping?.CreateMapping();
      IMapper<TNode, EdgeRouterScope> nodeScopes = incidentNodeMapping?.CreateMapping();
      // The nulls here come only from the lazily created backing fields, so reading a public
      // property once turns its source on, even if it stays empty.
      if (edgeSet == null && nodeSet == null && edgeScopes == null && nodeScopes == null)
      {
        return Mappers.FromConstant<TEdge, EdgeRouterScope>(EdgeRouterScope.Ignore);
      }
      return Mappers.FromDelegate<TEdge, EdgeRouterScope>(GetScope);

      EdgeRouterScope GetScope(TEdge edge)
      {
        EdgeRouterScope scope = EWG3(edgeSet, edge);
        TNode source = graph.Source(edge);
        scope = Combine(EWG3(nodeSet, source), scope);
        TNode target = graph.Target(edge);
        scope = Combine(EWG3(nodeSet, target), scope);
        if (edgeScopes != null)
        {
          scope = Combine(edgeScopes[edge],scope);
        }

        if (nodeScopes != null)
        {
          // Source or target may be null, and mappings are not queried for a null node; EWG3
          // already guards the collection case.
          if (source != null)
          {
            scope = Combine(nodeScopes[source],scope);
          }

          if (target != null)
          {
            scope = Combine(nodeScopes[target],scope);
          }
        }

        return scope;
      }
    }

    /// <summary>
    /// Yields Path only for an element that is non-null and in the set; a missing set or null
    /// element gives Ignore.
    /// </summary>
    internal EdgeRouterScope EWG3<TElement>(IMapper<TElement,bool> mapper, TElement element)
    {
      if (mapper == null || element == null || !mapper[element])
      {
        return EdgeRouterScope.Ignore;
      }
      return EdgeRouterScope.Path;
    }

    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph,EdgeRouter.ScopeDataKey,tWGE(layoutDataGraph));
    }

    /// <summary>
    /// The order of the checks is the rank: Path &gt; PathAsNeeded &gt; SegmentsAsNeeded &gt;
    /// Ignore. The function is symmetric, so argument order does not matter.
    /// </summary>
    private static EdgeRouterScope Combine(EdgeRouterScope first, EdgeRouterScope second)
    {
      if (first == EdgeRouterScope.Path || second == EdgeRouterScope.Path)
      {
        return EdgeRouterScope.Path;
      }
      if (first == EdgeRouterScope.PathAsNeeded || second == EdgeRouterScope.PathAsNeeded)
      {
        return EdgeRouterScope.PathAsNeeded;
      }
      if (first == EdgeRouterScope.SegmentsAsNeeded || second == EdgeRouterScope.SegmentsAsNeeded)
      {
        return EdgeRouterScope.SegmentsAsNeeded;
      }
      return EdgeRouterScope.Ignore;
    }
  }
}

using Annotations = zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  ///   Stores one of two values for each edge under a given data key: the affected value for the
  ///   <see cref="Edges" /> and the edges at the <see cref="IncidentNodes" />, the unaffected value for all other edges.
  /// </summary>
  public sealed class EdgeScopeData<TNode,TEdge,TNodeLabel,TEdgeLabel,TEdgeScope> : LayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// The values are produced by delegates, which run on every lookup instead of once.
    /// </summary>
    private I5iq getAffectedValue;

    private I5iq getUnaffectedValue;

    private EdgeDataKey<TEdgeScope> dataKey;

    internal I5iq jWG8()
    {
      return getAffectedValue;
    }

    internal void qWGP(I5iq value)
    {
      getAffectedValue = value;
    }

    internal I5iq LWGo()
    {
      return getUnaffectedValue;
    }

    internal void UWGG(I5iq value)
    {
      getUnaffectedValue = value;
    }

    internal EdgeDataKey<TEdgeScope> QWGi()
    {
      return dataKey;
    }

    internal void xWGS(EdgeDataKey<TEdgeScope> value)
    {
      dataKey = value;
    }

    /// <summary>
    ///   Constructs an instance.
    /// </summary>
    /// <param name="dataKey">The key to use for layout context query.</param>
    /// <param name="getAffectedValue">The data to use for <see cref="Edges" /> and <see cref="IncidentNodes" />.</param>
    /// <param name="getUnaffectedValue">The data to use for all other edges.</param>
    internal EdgeScopeData(EdgeDataKey<TEdgeScope> dataKey, I5iq getAffectedValue, I5iq getUnaffectedValue)
    {
      xWGS(dataKey);
      qWGP(getAffectedValue);
      UWGG(getUnaffectedValue);
    }

    internal ItemCollection<TEdge> vWGv;

    internal ItemCollection<TNode> sWGn;

    /// <summary>
    ///   Gets or sets the collection of edges that get the affected value.
    /// </summary>
    [Annotations.NotNull]
    public ItemCollection<TEdge> Edges
    {
      get => vWGv ?? (vWGv = new ItemCollection<TEdge>());
      set => vWGv = value;
    }

    /// <summary>
    ///   Gets or sets the collection of nodes whose incident edges get the affected value.
    /// </summary>
    [Annotations.NotNull]
    public ItemCollection<TNode> IncidentNodes
    {
      get
      {
        if (sWGn == null)
        {
          IncidentNodes = new ItemCollection<TNode>();
        }
        return sWGn;
      }
      set => sWGn = value;
    }

    /// <summary>
    /// An edge gets the affected value if it is in Edges or either endpoint is in IncidentNodes. If
    /// neither collection was ever created, every edge gets one constant unaffected value,
    /// evaluated once here.
    /// </summary>
    internal IMapper<TEdge,TEdgeScope> xWGx(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> graph)
    {
      IMapper<TEdge, bool> edgeSet = vWGv?.CreateMapping();
      IMapper<TNode, bool> nodeSet = sWGn?.CreateMapping();
      if (edgeSet == null && nodeSet == null)
      {
        return Mappers.FromConstant<TEdge, TEdgeScope>(LWGo().Invoke());
      }
      return Mappers.FromDelegate<TEdge, TEdgeScope>(GetScope);

      TEdgeScope GetScope(TEdge edge)
      {
        // This reads the node set for both endpoints without a null check, unlike
        // EdgeRouterScopeData.
        if ((edgeSet == null || !edgeSet[edge]) && (nodeSet == null || (!nodeSet[graph.Source(edge)] && !nodeSet[graph.Target(edge)])))
        {
          return LWGo().Invoke();
        }
        return jWG8().Invoke();
      }
    }

    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph,QWGi(),xWGx(layoutDataGraph));
    }

    internal delegate TEdgeScope I5iq();
  }
}

using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Partial
{
  /// <summary>
  /// Provides methods to specify which nodes and edges will be laid out by <see cref="PartialLayout"/>.
  /// </summary>
  public sealed class PartialLayoutScopeData<TNode, TEdge> where TNode : class where TEdge : class
  {
    /// <summary>
    /// The keys are supplied by the owner so the same scope class can write to the partial layout's
    /// scope keys.
    /// </summary>
    private readonly NodeDataKey<bool> _nodeScopeDataKey;
    private readonly EdgeDataKey<bool> _edgeScopeDataKey;
    [CanBeNull]
    private ItemCollection<TNode> _nodes;
    [CanBeNull]
    private ItemCollection<TEdge> _edges;

    internal PartialLayoutScopeData(NodeDataKey<bool> nodeScopeDataKey, EdgeDataKey<bool> edgeScopeDataKey)
    {
      _nodeScopeDataKey = nodeScopeDataKey;
      _edgeScopeDataKey = edgeScopeDataKey;
    }

    /// <summary>
    /// Gets an item collection that contains exactly those <see cref="Node"/>s that should be included in the layout.
    /// </summary>
    [NotNull]
    public ItemCollection<TNode> Nodes
    {
      get => _nodes ?? (_nodes = new ItemCollection<TNode>());
      set => _nodes = value;
    }

    /// <summary>
    /// Gets an item collection that contains exactly those <see cref="Edge"/>s that should be included in the layout.
    /// </summary>
    [NotNull]
    public ItemCollection<TEdge> Edges
    {
      get => _edges ?? (_edges = new ItemCollection<TEdge>());
      set => _edges = value;
    }

    /// <summary>
    /// Writes nothing when neither collection was set; if only one was set, the other kind of item
    /// is marked out of scope with a constant false rather than left unregistered.
    /// </summary>
    internal void Attach<TNodeLabel,TEdgeLabel>([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph)
      where TNodeLabel : class where TEdgeLabel : class
    {
      var nodeScope = _nodes?.CreateMapping();
      var edgeScope = _edges?.CreateMapping();
      if (nodeScope == null && edgeScope == null)
      {
        return;
      }
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<bool>(layoutDataGraph, _nodeScopeDataKey, nodeScope ?? Mappers.FromConstant<TNode, bool>(false));
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<bool>(layoutDataGraph, _edgeScopeDataKey, edgeScope ?? Mappers.FromConstant<TEdge, bool>(false));
    }
  }
}

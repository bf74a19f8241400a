using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Annotations;
using zaldaNia.Utils;
using LayoutKeys = zaldaNia.Layout.LayoutKeys;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Provides layout data for configuring the <see cref="TreeReductionStage"/> layout stage.
  /// </summary>
  /// <typeparam name="TNode">The type of nodes used in the graph to layout.</typeparam>
  /// <typeparam name="TEdge">The type of edges used in the graph to layout.</typeparam>
  /// <typeparam name="TNodeLabel">The type of node labels used in the graph to layout.</typeparam>
  /// <typeparam name="TEdgeLabel">The type of edge labels used in the graph to layout.</typeparam>
  /// <seealso cref="TreeReductionStage"/>
  public sealed class TreeReductionStageData<TNode,TEdge,TNodeLabel,TEdgeLabel>
    : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    #region NonTreeEdges
    private ItemCollection<TEdge> _nonTreeEdges;
    [NotNull] private readonly ICollection<TEdge> _nonTreeEdgesResult = new List<TEdge>();

    /// <summary>
    /// Specifies the given collection of edges as explicit non-tree edges.
    /// </summary>
    /// <remarks>
    /// By default, any remaining edges after the spanning tree has been removed are
    /// treated as non-tree edges and routed accordingly. If a collection of edges is
    /// specified with this property, those edges are additionally treated as non-tree edges.
    /// </remarks>
    /// <seealso cref="TreeReductionStage.NonTreeEdgesDataKey"/>
    [NotNull]
    public ItemCollection<TEdge> NonTreeEdges
    {
      // Created lazily on read so the property is never null, while DoApply can still tell that it
      // was never set.
      get { return _nonTreeEdges ?? (_nonTreeEdges = new ItemCollection<TEdge>()); }
      set { _nonTreeEdges = value; }
    }

    /// <summary>
    /// Gets a collection of all non-tree edges that have been routed after the layout has been completed.
    /// </summary>
    /// <remarks>
    /// This includes explicitly marked non-tree edges as well as implicit ones.
    /// </remarks>
    /// <seealso cref="TreeReductionStage.NonTreeEdgesResultDataKey"/>
    [NotNull] public ICollection<TEdge> NonTreeEdgesResult
    {
      get { return _nonTreeEdgesResult; }
    }
    #endregion

    #region EdgeBundleDescriptors

    private ItemMapping<TEdge, EdgeBundleDescriptor> _edgeBundleDescriptors;

    /// <summary>
    /// Configures edge bundling settings on per-edge basis.
    /// </summary>
    /// <remarks>
    /// This descriptor instance is used for those edges that can be mapped to their
    /// corresponding edge in the layout graph. Unmapped edges use the default descriptor of the
    /// stage's edge bundling settings.
    /// </remarks>
    /// <seealso cref="TreeReductionStage.EdgeBundling"/>
    [NotNull] public ItemMapping<TEdge, EdgeBundleDescriptor> EdgeBundleDescriptors
    {
      // Created lazily with a null default, so unmapped edges get no descriptor and fall back to
      // the stage default.
      get { return _edgeBundleDescriptors ?? (_edgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null)); }
      set { _edgeBundleDescriptors = value; }
    }
    #endregion

    /// <summary>
    /// Merges this instance's information into the given data provider and hooks the corresponding
    /// data acceptors into the given data provider.
    /// </summary>
    internal override void Apply([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph, TreeReductionStage.NonTreeEdgesDataKey, _nonTreeEdges);
      LoadData(layoutDataGraph, EdgeBundling.EdgeBundleDescriptorDataKey, _edgeBundleDescriptors);

      // make sure the result collection does not contain stale data
      NonTreeEdgesResult.Clear();
      // The acceptor writes into NonTreeEdgesResult, so the stage's result marks show up in that
      // collection.
      LoadData(layoutDataGraph, TreeReductionStage.NonTreeEdgesResultDataKey, new CollectionMapper<TEdge>(NonTreeEdgesResult));
    }
  }
}

using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// Layout data that provides port candidates for nodes and edges as well as
  /// source and target port group ids for edges.
  /// </summary>
  /// <typeparam name="TNode">The data type of the nodes of the graph.</typeparam>
  /// <typeparam name="TEdge">The data type of the edges of the graph.</typeparam>
  /// <typeparam name="TNodeLabel">The data type of the node labels of the graph.</typeparam>
  /// <typeparam name="TEdgeLabel">The data type of the edge labels of the graph.</typeparam>
  public sealed class BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
      where TNode : class
      where TEdge : class
      where TNodeLabel : class
      where TEdgeLabel : class
  {
    /// <summary>
    /// The properties create empty mappings lazily, so their getters never return null. These
    /// fields stay null until a property is read or set.
    /// </summary>
    private ItemMapping<TEdge, EdgePortCandidates> sourceCandidates;
    private ItemMapping<TEdge, EdgePortCandidates> targetCandidates;
    private ItemMapping<TNode, NodePortCandidates> nodeCandidates;
    private ItemMapping<TEdge, object> sourceGroupIds;
    private ItemMapping<TEdge, object> targetGroupIds;

    /// <summary>
    /// Gets or sets the source port candidates of the edges.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, EdgePortCandidates> SourcePortCandidates
    {
      get => sourceCandidates ?? (sourceCandidates = new ItemMapping<TEdge, EdgePortCandidates>());
      set => sourceCandidates = value;
    }

    ///<summary>
    /// Gets or sets the target port candidates of the edges.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, EdgePortCandidates> TargetPortCandidates
    {
      get => targetCandidates ?? (targetCandidates = new ItemMapping<TEdge, EdgePortCandidates>());
      set => targetCandidates = value;
    }

    ///<summary>
    /// Gets or sets the node <see cref="zaldaNia.Layout.NodePortCandidates">port candidates</see> of the nodes.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, NodePortCandidates> NodePortCandidates
    {
      get => nodeCandidates ?? (nodeCandidates = new ItemMapping<TNode, NodePortCandidates>());
      set => nodeCandidates = value;
    }

    /// <summary>
    /// Gets or sets the source port group ids for the edges of a graph.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, object> SourcePortGroupIds
    {
      get => sourceGroupIds ?? (sourceGroupIds = new ItemMapping<TEdge, object>());
      set => sourceGroupIds = value;
    }

    /// <summary>
    /// Gets or sets the target port group ids for the edges of a graph.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, object> TargetPortGroupIds
    {
      get => targetGroupIds ?? (targetGroupIds = new ItemMapping<TEdge, object>());
      set => targetGroupIds = value;
    }

    /// <summary>
    /// Passes the backing fields, not the properties, so a mapping that was never read or set is
    /// passed as null. Edge candidates and port group ids use the edge registration, and node
    /// candidates use the node registration.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LoadData<EdgePortCandidates>(layoutDataGraph, EdgePortCandidates.SourcePortCandidatesDataKey, sourceCandidates);
      LoadData<EdgePortCandidates>(layoutDataGraph, EdgePortCandidates.TargetPortCandidatesDataKey, targetCandidates);
      LoadData<NodePortCandidates>(layoutDataGraph, zaldaNia.Layout.NodePortCandidates.NodePortCandidatesDataKey, nodeCandidates);
      LoadData<object>(layoutDataGraph, LayoutKeys.SourcePortGroupIdDataKey, sourceGroupIds);
      LoadData<object>(layoutDataGraph, LayoutKeys.TargetPortGroupIdDataKey, targetGroupIds);
    }
  }
}

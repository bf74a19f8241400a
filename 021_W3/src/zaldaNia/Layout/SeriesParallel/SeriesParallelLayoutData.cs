using zaldaNia.Utils;
using zaldaNia.Annotations;
namespace zaldaNia.Layout.SeriesParallel{
    /// <summary>
    /// Per-item configuration for the series-parallel layout. Each mapping is created lazily on
    /// first access, and only mappings that were created get registered with the graph.
    /// </summary>
    public sealed class SeriesParallelLayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel>:
zaldaNia.Layout.LayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel>
where TNode:class
where TEdge:class
where TNodeLabel:class
where TEdgeLabel:class{
        ItemMapping<TEdge,zaldaNia.Layout.SeriesParallel.SeriesParallelLayoutEdgeDescriptor> edgeDescriptors;
ItemMapping<TNode,ISeriesParallelLayoutPortAssigner> portAssigners;
ChildOrderData<TNode,TEdge> childOrder;
ItemMapping<TEdge,object> sourceGroupIds;
ItemMapping<TEdge,object> targetGroupIds;
ItemMapping<TEdgeLabel,EdgeLabelPreferredPlacement> edgeLabelPreferredPlacements;
BasicPortData<TNode,TEdge,TNodeLabel,TEdgeLabel> ports;
        /// <summary>
///Specifies edge descriptors for each edge individually.
///</summary>
/// <remarks><p>
///In addition to the global settings provided by <see cref="SeriesParallelLayout" />,
///constraints regarding the route and length of an edge can be configured for each individual
///edge. Analogously to the global settings, the <see cref="SeriesParallelLayoutEdgeDescriptor.MinimumFirstSegmentLength" />, the <see cref="SeriesParallelLayoutEdgeDescriptor.MinimumLastSegmentLength" />, and the <see cref="SeriesParallelLayoutEdgeDescriptor.MinimumLength" /> can be set.</p>
///<p>
///This data provider registers an instance of <see cref="ItemMapping{TEdge, SeriesParallelLayoutEdgeDescriptor}" /> to the
///layout graph context with the <see cref="SeriesParallelLayout.EdgeDescriptorDataKey" />
///key.
/// </p></remarks>
/// <seealso cref="SeriesParallelLayout.EdgeDescriptorDataKey">
/// </seealso>
/// <seealso cref="SeriesParallelLayoutEdgeDescriptor">
/// </seealso>
[NotNull]
public ItemMapping<TEdge,SeriesParallelLayoutEdgeDescriptor> EdgeDescriptors{
// Created on first access, so reading the property never returns null, even before anything is
// set.
get{
return edgeDescriptors??(edgeDescriptors=new ItemMapping<TEdge,SeriesParallelLayoutEdgeDescriptor>(null));
}
set{
edgeDescriptors=value;
}
}
        /// <summary>
///Specifies individual policies for each node to assign edge ports.
///This may be used to configure <see cref="PortAssignmentMode.Fixed" /> mode, for example.
///</summary>
/// <remarks><p>
///This data provider registers an instance of <see cref="ItemMapping{TNode, ISeriesParallelLayoutPortAssigner}" /> to the
///layout graph context with the <see cref="SeriesParallelLayout.PortAssignerDataKey" /> key.
/// </p></remarks>
/// <seealso cref="SeriesParallelLayout.PortAssignerDataKey">
/// </seealso>
/// <seealso cref="SeriesParallelLayoutPortAssigner">
/// </seealso>
[NotNull]
public ItemMapping<TNode,ISeriesParallelLayoutPortAssigner> PortAssigners{
get{
return portAssigners??(portAssigners=new ItemMapping<TNode,ISeriesParallelLayoutPortAssigner>(null));
}
set{
portAssigners=value;
}
}
        /// <summary>
///Specifies the child order the series-parallel layout should use to compute the layout.
///</summary>
/// <remarks><p>
///It is important that the provided child order for a node, is consistent
///with the adjacent edges.
/// </p></remarks>
[NotNull]
public ChildOrderData<TNode,TEdge> ChildOrder{
// The child order given for a node must match the node's adjacent edges. It is registered as an
// out-edge comparison per node.
get{
return childOrder??(childOrder=new ChildOrderData<TNode,TEdge>());
}
set{
childOrder=value;
}
}
        /// <summary>
///Returns the data structure that assigns a given edge to a group where all edges share the same source port.
///</summary>
/// <returns> The group id, or null if the edge does not belong to any group.
/// </returns>
/// <remarks><p>
///This data structure provides group ids for outgoing edges. Outgoing edges of the same group
///emerge from the same port. For incoming edges, see <see cref="TargetGroupIds" />.
///</p>
///<p>
///Currently, group ids can be any object.
/// </p></remarks>
/// <seealso cref="LayoutKeys.SourceEdgeGroupIdDataKey">
/// </seealso>
/// <seealso cref="TargetGroupIds">
/// </seealso>
[NotNull]
public ItemMapping<TEdge,object> SourceGroupIds{
get{
return sourceGroupIds??(sourceGroupIds=new ItemMapping<TEdge,object>(null));
}
set{
sourceGroupIds=value;
}
}
        /// <summary>
///Returns the data structure that assigns a given edge to a group where all edges share the same target port.
///</summary>
/// <returns> The group id, or null if the edge does not belong to any group.
/// </returns>
/// <remarks><p>
///This data structure provides group ids for incoming edges. Incoming edges of the same
///group go to the same port. For outgoing edges, see <see cref="SourceGroupIds" />.
///</p>
///<p>
///Currently, group ids can be any object.
/// </p></remarks>
/// <seealso cref="LayoutKeys.TargetEdgeGroupIdDataKey">
/// </seealso>
/// <seealso cref="SourceGroupIds">
/// </seealso>
[NotNull]
public ItemMapping<TEdge,object> TargetGroupIds{
get{
return targetGroupIds??(targetGroupIds=new ItemMapping<TEdge,object>(null));
}
set{
targetGroupIds=value;
}
}
        /// <summary>
///Specifies the preferred placement for edge labels.
///</summary>
/// <remarks><p>
///The series-parallel layout uses the configuration provided by this data provider for
///placing the edge labels.
/// </p></remarks>
/// <seealso cref="EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey">
/// </seealso>
/// <seealso cref="Ports">
/// </seealso>
[NotNull]
public ItemMapping<TEdgeLabel,EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements{
get{
return edgeLabelPreferredPlacements??(edgeLabelPreferredPlacements=new ItemMapping<TEdgeLabel,EdgeLabelPreferredPlacement>(null));
}
set{
edgeLabelPreferredPlacements=value;
}
}
        [NotNull]
public BasicPortData<TNode,TEdge,TNodeLabel,TEdgeLabel> Ports{
get{
return ports??(ports=new BasicPortData<TNode,TEdge,TNodeLabel,TEdgeLabel>());
}
set{
ports=value;
}
}
        /// <summary>
        /// Passes the backing fields rather than the properties, so a mapping never accessed stays
        /// null and is not created here. ChildOrder is the exception: it is read through its
        /// property and is always created. Port data is forwarded only when it exists.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph){
LoadData<SeriesParallelLayoutEdgeDescriptor>(layoutDataGraph,zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey,edgeDescriptors);
LoadData<ISeriesParallelLayoutPortAssigner>(layoutDataGraph,zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.PortAssignerDataKey,portAssigners);
// Accessing ChildOrder creates it, so an out-edge comparison entry is always produced. The context
// falls back to the default comparer for nodes without one.
LoadDataEdgeLocaltoOrig(layoutDataGraph,zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.OutEdgeComparisonDataKey,ChildOrder.GetOutEdgeComparisons<TNodeLabel,TEdgeLabel>(layoutDataGraph));
LoadData<object>(layoutDataGraph,LayoutKeys.SourceEdgeGroupIdDataKey,sourceGroupIds);
LoadData<object>(layoutDataGraph,LayoutKeys.TargetEdgeGroupIdDataKey,targetGroupIds);
LoadData<EdgeLabelPreferredPlacement>(layoutDataGraph,EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey,edgeLabelPreferredPlacements);
if(ports!=null){
ports.Apply(layoutDataGraph);
}
}
    }
}

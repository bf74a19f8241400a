namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Types used to determine the composition of a contiguous edge path.
    /// </summary>
    public enum HierarchicalLayoutNodeType : sbyte
    {
        /// <summary>A regular node.</summary>
        Regular,
        /// <summary>
        /// A bend node realizing a bend position in the edge routing.
        /// </summary>
        Bend,
        /// <summary>Represents the edge's source port node.</summary>
        SideProxy,
        /// <summary>
        /// A node realizing the backloop end in the same layer as the source port.
        /// </summary>
        SameLayerSideProxy,
        /// <summary>Represents the source group node.</summary>
        SourceGroupNode = 6,
        /// <summary>Represents the target group node.</summary>
        TargetGroupNode,
        /// <summary>
        /// A node realizing the source end of a polyline's backloop for self loop edges.
        /// </summary>
        SourceBackLoopProxy,
        /// <summary>
        /// A node realizing the target end of a polyline's backloop for self loop edges.
        /// </summary>
        TargetBackLoopProxy,
        /// <summary>
        /// Dummy node in the center of the same layer group containing the swapping nodes
        /// for the direct and non direct part of the edge.
        /// </summary>
        SameLayerCenterNode,
        /// <summary>
        /// Helper node used for compensating <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.Levelizer" />
        /// effects concerning uniform edge lengths.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.Levelizer" />
        /// <seealso cref="T:zaldaNia.Layout.Hierarchical.Grid.GridComponentLayouter" />
        /// <seealso cref="T:zaldaNia.Layout.Hierarchical.Grid.GridRootGroupLayouter" />
        /// <seealso cref="P:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.ConsiderEdgeDimensions" />
        DistanceNode,
        /// <summary>Represents a compointent group's begin node.</summary>
        GroupBegin,
        /// <summary>Represents a compointent group's end node.</summary>
        GroupEnd,
        /// <summary>
        /// The node type alloted to all <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer" /> of type
        /// <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayerType.SourceGroupNodes" />
        /// or <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayerType.TargetGroupNodes" />.
        /// </summary>
        ProxyForEdgeAtGroup = 15,
        /// <summary>
        /// The node type alloted to all <see cref="T:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer" /> of type
        /// <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayerType.LowerGroupConnectorNodes" />
        /// or <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayerType.UpperGroupConnectorNodes" />.
        /// </summary>
        ProxyForContentEdgeAtGroup,
        /// <summary>
        /// A node realizing a bend at a recursive edge at a compound node's border.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.Hierarchical.HierarchicalLayouter.RecursiveGroupLayering" />
        RecursiveEdgeBend,
        /// <summary>Node type alloted to all element of a GridComponentBusNode</summary>
        GridComponentBusNode,
        /// <summary>A regular node whose position is fixed.</summary>
        FixedRegular,
        /// <summary>A node that stands for a port of a node.</summary>
        NodePort,
        /// <summary>A node that stands for a compound (group) node.</summary>
        Compound,
        /// <summary>A node that stands for a laid-out subgraph.</summary>
        Subgraph,
    }
}

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Types used to determine the composition of a contiguous edge path.
    /// </summary>
    public enum HierarchicalLayoutEdgeType : sbyte
    {
        /// <summary>
        /// A standard edge, no normalizing support-edge.
        /// </summary>
        Regular,
        /// <summary>
        /// The edge leaving a compound node.
        /// </summary>
        SourceGroupNodeConnector,
        /// <summary>
        /// The edge entering a compound node.
        /// </summary>
        TargetGroupNodeConnector,
        /// <summary>
        /// The edge connecting the group begin and end node.
        /// </summary>
        GroupNodeInterconnector,
        /// <summary>
        /// A supporting edge connecting same layer edges.
        /// </summary>
        /// <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayerType.SourceGroupNodes" />
        /// <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayerType.TargetGroupNodes" />
        DirectSameLayerEdge,
        /// <summary>
        /// The reversed counterpart edge of a self-loop edge.
        /// </summary>
        NonDirectSameLayerEdge,
        /// <summary>
        /// An edge connecting border nodes and compound group end or begin nodes.
        /// </summary>
        BorderEdge,
    }
}

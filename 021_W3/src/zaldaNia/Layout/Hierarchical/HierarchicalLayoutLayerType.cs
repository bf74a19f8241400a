namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Types used to determine a layers purpose and role in the layout.
    /// </summary>
    public enum HierarchicalLayoutLayerType : sbyte
    {
        /// <summary>
        /// Normal layer with <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Regular" /> or <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend" /> nodes.
        /// </summary>
        Regular,
        /// <summary>
        /// The node layer that contains label closest layer nodes for labeled <see cref="F:zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend" /> nodes.
        /// </summary>
        Label,
        /// <summary>Node layer containing source compound end nodes.</summary>
        SourceGroupNodes,
        /// <summary>Node layer containing target compound begin nodes.</summary>
        TargetGroupNodes,
        /// <summary>
        /// Node layer conainting bundled compound interconnector edge source nodes.
        /// </summary>
        UpperGroupConnectorNodes,
        /// <summary>
        /// Node layer conainting bundled compound interconnector edge target nodes.
        /// </summary>
        LowerGroupConnectorNodes,
    }
}

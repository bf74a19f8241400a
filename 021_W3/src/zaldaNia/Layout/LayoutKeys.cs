namespace zaldaNia.Layout
{
    using W3;
    using zaldaNia.Annotations;
    using zaldaNia.Geometry;
    using zaldaNia.Layout.Graph;

    /// <summary>
    /// Utility class containing common data keys used by jalsaTro layout algorithms.
    /// </summary>
    public static class LayoutKeys
    {
        /// <summary>
        /// A common data key to query and set the node types.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<object> NodeTypeDataKey = bXdP.yX2Z;

        /// <summary>
        /// Data key used to specify which edges should be routed.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<bool> RouteEdgesDataKey = bXdP.zX2B;

        /// <summary>
        /// Data key that provides directedness values for edges.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<double?> EdgeDirectednessDataKey = bXdP.YX2I;

        /// <summary>
        /// Data key used to specify whether edge labels should be placed.
        /// </summary>
        [NotNull]
        public static readonly EdgeLabelDataKey<bool> PlaceEdgeLabelsDataKey = bXdP.bX2s;

        /// <summary>
        /// Data key used to specify whether node labels should be placed.
        /// </summary>
        [NotNull]
        public static readonly NodeLabelDataKey<bool> PlaceNodeLabelsDataKey = bXdP.JX26;

        /// <summary>
        /// An edge data key that contains an object that identifies the source edge group of an edge.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<object> SourceEdgeGroupIdDataKey = bXdP.BX2C;

        /// <summary>
        /// An edge data key that contains an object that identifies the target edge group of an edge.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<object> TargetEdgeGroupIdDataKey = bXdP.iXgd;

        /// <summary>
        /// An edge data key that provides identifiers that determine the alignment of source ports.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<object> SourcePortAlignmentIdDataKey = bXdP.UX24;

        /// <summary>
        /// An edge data key that provides identifiers that determine the alignment of target ports.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<object> TargetPortAlignmentIdDataKey = bXdP.aXgW;

        /// <summary>
        /// An edge data key that provides source port group identifiers.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<object> SourcePortGroupIdDataKey = bXdP.bX2z;

        /// <summary>
        /// An edge data key that provides target port group identifiers.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<object> TargetPortGroupIdDataKey = bXdP.lXg2;

        /// <summary>
        /// A node data key that provides margin information for nodes.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<InsetsD?> NodeMarginDataKey = bXdP.TXgL;

        /// <summary>
        /// A node data key that provides padding information for group nodes.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<InsetsD?> GroupNodePaddingDataKey = bXdP.cXdG;

        /// <summary>
        /// A node data key that provides minimum size information for group nodes.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<SizeD?> MinimumGroupNodeSizeDataKey = bXdP.LXdQ;

        /// <summary>
        /// An edge data key that marks the edges whose paths are already final, so that
        /// path clean-up stages leave them as they are.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<bool> EdgeChecked = new EdgeDataKey<bool>("zaldaNia.Layout.LayoutKeys.EdgeChecked");
    }
}

using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Partial
{
    /// <summary>
    ///   Contains input data options for a <see cref="ClearAreaLayout"/> invocation.
    /// </summary>
    /// <typeparam name="TNode">The node type.</typeparam>
    /// <typeparam name="TEdge">The edge type.</typeparam>
    /// <typeparam name="TNodeLabel">The node label type.</typeparam>
    /// <typeparam name="TEdgeLabel">The edge label type.</typeparam>
    public sealed class ClearAreaLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> 
        : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> 
        where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
    {
        /// <summary>
        /// Every backing field stays null until its property is first read or assigned; the getters
        /// below create an empty instance on demand, so they never return null.
        /// </summary>
        private ItemCollection<TNode> expandedNode;
        private IRectangle expandedNodeOriginalBounds;
        private ItemMapping<TEdge, IEnumerable<IPoint>> expandedNodeOriginalEdgePaths;
        private ItemCollection<TNode> areaNodes;
        private ItemCollection<TNode> areaGroupNode;
        private ItemMapping<TNode, object> componentIds;
        private ItemMapping<TNode, InsetsD?> nodeMargins;
        private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;
        private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutGridData;
        private ItemMapping<TEdge, object> sourceGroupIds;
        private ItemMapping<TEdge, object> targetGroupIds;
        
        /// <summary>
        ///   Returns or sets the expanded node.
        /// </summary>
        [NotNull] 
        public ItemCollection<TNode> ExpandedNode { 
            // Reading this property is enough to make it count as set, because the getter stores
            // the new empty collection in the field.
            get { return expandedNode ?? (expandedNode = new ItemCollection<TNode>()); } 
            // Assigning null is allowed and returns the property to its unset state; the next read
            // then creates a fresh empty collection.
            set { expandedNode = value; } 
        }

        /// <summary>
        ///   Returns or sets the expanded node's original bounds.
        /// </summary>
        [CanBeNull]
        public IRectangle ExpandedNodeOriginalBounds { 
            get { return expandedNodeOriginalBounds; } 
            set { expandedNodeOriginalBounds = value; } 
        }

        /// <summary>
        ///   Returns or sets the original edge paths of the expanded node.
        /// </summary>
        [NotNull] 
        public ItemMapping<TEdge, IEnumerable<IPoint>> ExpandedNodeOriginalEdgePaths { 
            get { return expandedNodeOriginalEdgePaths ?? (expandedNodeOriginalEdgePaths = new ItemMapping<TEdge, IEnumerable<IPoint>>()); } 
            set { expandedNodeOriginalEdgePaths = value; } 
        }

        /// <summary>
        ///   Returns or sets the collection of area nodes.
        /// </summary>
        [NotNull] 
        public ItemCollection<TNode> AreaNodes { 
            get { return areaNodes ?? (areaNodes = new ItemCollection<TNode>()); }
            set { areaNodes = value; } 
        }

        /// <summary>
        ///   Returns or sets the area group node.
        /// </summary>
        [NotNull] 
        public ItemCollection<TNode> AreaGroupNode { 
            get { return areaGroupNode ?? (areaGroupNode = new ItemCollection<TNode>()); } 
            set { areaGroupNode = value; } 
        }

        /// <summary>
        ///   Returns or sets a data map which specifies the component ids of every node.
        /// </summary>
        [NotNull] 
        public ItemMapping<TNode, object> ComponentIds { 
            get { return componentIds ?? (componentIds = new ItemMapping<TNode, object>()); } 
            set { componentIds = value; } 
        }

        /// <summary>
        /// Returns or sets a data map which specifies the required margins of every node.
        /// </summary>
        [NotNull] 
        public ItemMapping<TNode, InsetsD?> NodeMargins { 
            get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>()); } 
            set { nodeMargins = value; } 
        }

        /// <summary>
        ///   Returns or sets the port data of the graph.
        /// </summary>
        [NotNull] 
        public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports { 
            get { return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); } 
            set { ports = value; } 
        }

        /// <summary>
        ///   Returns or sets the grid data of the graph. 
        /// </summary>
        [NotNull] 
        public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData { 
            get { return layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); } 
            set { layoutGridData = value; } 
        }

        /// <summary>
        ///   Returns or sets the source port edge group ids of the graph.
        /// </summary>
        [NotNull] 
        public ItemMapping<TEdge, object> SourceGroupIds { 
            get { return sourceGroupIds ?? (sourceGroupIds = new ItemMapping<TEdge, object>()); } 
            set { sourceGroupIds = value; } 
        }

        /// <summary>
        ///   Returns or sets the target port edge group ids of the graph.
        /// </summary>
        [NotNull] 
        public ItemMapping<TEdge, object> TargetGroupIds { 
            get { return targetGroupIds ?? (targetGroupIds = new ItemMapping<TEdge, object>()); } 
            set { targetGroupIds = value; } 
        }

        /// <summary>
        /// Registers only what the caller touched: the fields are read directly, not through the
        /// properties, so reading this data here never creates empty collections or mappings as a
        /// side effect.
        /// </summary>
        internal override void Apply([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            // expanded node
            LoadData(layoutDataGraph, ClearAreaLayout.ExpandedNodeDataKey, expandedNode);
            // The original bounds are optional; when unset, no data is registered under that key
            // rather than an empty or default rectangle.
            if (expandedNodeOriginalBounds != null) {
                // The bounds are converted to a RectD value when this runs, so later changes to
                // the given rectangle are not seen by the layout.
                LoadData(layoutDataGraph, ClearAreaLayout.ExpandedNodeOriginalBoundsDataKey, expandedNodeOriginalBounds.ToRectD());
            }

            // Each edge path is handed over as PointD values through the conversion delegate, so
            // the layout never works with the IPoint instances that were set here.
            LoadData(layoutDataGraph, ClearAreaLayout.ExpandedNodeOriginalEdgePathDataKey, expandedNodeOriginalEdgePaths, new Func<IEnumerable<IPoint>, IEnumerable<PointD>>(W3.ImmutableLayoutValues.SXDv));

            // group node
            LoadData(layoutDataGraph, ClearAreaLayout.AreaGroupNodeDataKey, areaGroupNode);

            // area nodes
            LoadData(layoutDataGraph, ClearAreaLayout.AreaNodesDataKey, areaNodes);

            // Component ids are plain objects, so any key type works; nodes that map to equal ids
            // belong to the same component.
            LoadData(layoutDataGraph, ClearAreaLayout.ComponentIdDataKey, componentIds);

            // The margins are nullable, so a node may have no margin at all, which is different
            // from a margin of zero.
            LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);

            // The grid data and port data only register their own keys when they were accessed or
            // assigned; an untouched property leaves its field null and adds nothing.
            if (layoutGridData != null) layoutGridData.Apply(layoutDataGraph);
            // Edge group ids are added through the edge-specific provider, unlike the node
            // mappings above, because they are keyed by edges.
            LoadData(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIds);
            LoadData(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIds);
            if (ports != null) ports.Apply(layoutDataGraph);
        }
    }
}

/*
 * Wraps a core layout so that label positions can be recorded before it runs and written back
 * after it. StoreLabelPositions saves each label's rectangle relative to the center of its owner,
 * which is the node or, for an edge label, the edge's source node. The rectangle can first be
 * turned upright. The saved data goes into data maps registered in the graph context under shared
 * keys. After the core layout, RestoreLabelPositions writes those rectangles back, optionally
 * shifted by the owner's new center, and DisposeLabelPositions removes the maps this stage
 * created.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Defaults: edge labels are stored, restored and turned upright, node labels are neither
    /// stored nor restored, and neither kind is shifted back by its owner's center unless a
    /// translate flag is set.
    /// </summary>
    internal class LabelPositionKeeperStage : LayoutStageBase
    {
        /// <summary>
        /// Set only to maps this stage created itself. They stay null when the context already held
        /// data under the key, and DisposeLabelPositions removes only non-null ones, so data owned
        /// by other code is left in place.
        /// </summary>
        private IMapper<Edge, EQJ[]> _edgeLabelPositions;
        private IMapper<Node, EQJ[]> _nodeLabelPositions;
        private bool _resetNodeLabelOrientation;
        
        private bool _translateEdgeLabels;
        private bool _restoreNodeLabels;
        private bool _translateNodeLabels;
        private bool _storeNodeLabels;
        private bool _resetEdgeLabelOrientation = true;
        
        private bool _restoreEdgeLabels = true;
        private bool _storeEdgeLabels = true;
        
        /// <summary>
        /// Turns the stage on when either kind is requested and matches the edge store, edge
        /// restore and node store flags to the arguments. Node restore, translate and orientation
        /// flags keep their values. With both arguments false only Enabled is cleared, so the other
        /// flags survive for a later re-enable.
        /// </summary>
        internal static void Configure(LabelPositionKeeperStage stage, bool edgeLabels, bool nodeLabels)
        {
            if (edgeLabels | nodeLabels)
            {
                stage.Enabled = true;
                stage.SetStoreEdgeLabels(edgeLabels);
                stage.SetRestoreEdgeLabels(edgeLabels);
                stage.SetStoreNodeLabels(nodeLabels);
            }
            else
            {
                stage.Enabled = false;
            }
        }
        
        /// <summary>
        /// These are the same key objects as the LayoutDataKeys translator keys, so other code
        /// using those keys shares the maps registered here, and data already present under them
        /// stops this stage from storing its own.
        /// </summary>
        [NotNull]
        internal static readonly EdgeDataKey<EQJ[]> EdgeLabelPositionsDataKey =
            LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey;
        
        [NotNull]
        internal static readonly NodeDataKey<EQJ[]> NodeLabelPositionsDataKey =
            LayoutDataKeys.TranslatorNodeLabelLayoutDataKey;
        
        /// <summary>
        /// Labels mapped to true are skipped both when storing and when restoring, so they keep
        /// whatever layout the core layout gives them.
        /// </summary>
        [NotNull]
        internal static readonly NodeLabelDataKey<bool> IgnoredNodeLabelsDataKey =
            LayoutDataKeys.TranslatorIgnoredNodeLabelsDataKey;
        
        [NotNull]
        internal static readonly EdgeLabelDataKey<bool> IgnoredEdgeLabelsDataKey =
            LayoutDataKeys.TranslatorIgnoredEdgeLabelsDataKey;

        /// <summary>
        /// No core layout is passed, so ApplyLayoutImpl does nothing until CoreLayout is assigned.
        /// </summary>
        public LabelPositionKeeperStage() : base(null)
        {
        }

        /// <summary>
        /// Positions must be captured before ApplyCoreLayout moves anything and restored after it.
        /// Disposal comes last because RestoreLabelPositions reads the maps from the context.
        /// Restore runs even when nothing was stored here, so positions put in the context by other
        /// code are applied as well.
        /// </summary>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            if (CoreLayout != null)
            {
                if (GetStoreEdgeLabels() || GetStoreNodeLabels())
                {
                    StoreLabelPositions(graph);
                }
                ApplyCoreLayout(graph);
                RestoreLabelPositions(graph);
                DisposeLabelPositions(graph);
            }
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetResetNodeLabelOrientation()
        {
            return _resetNodeLabelOrientation;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetResetNodeLabelOrientation(bool value)
        {
            _resetNodeLabelOrientation = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetResetEdgeLabelOrientation()
        {
            return _resetEdgeLabelOrientation;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetResetEdgeLabelOrientation(bool value)
        {
            _resetEdgeLabelOrientation = value;
        }
        
        /// <summary>
        /// Example: a source node at X=10, Y=20 with width 30 and height 40 has center (25, 40), so
        /// a label rectangle at (60, 50) is stored shifted by (-25, -40), at (35, 10).
        /// </summary>
        private void StoreLabelPositions(LayoutGraph graph)
        {
            IMapper<Edge, EQJ[]> existingEdgePositions = graph.Context.GetItemData(EdgeLabelPositionsDataKey);
            IMapper<EdgeLabel, bool> ignoredEdgeLabels =
                graph.Context.GetItemData(IgnoredEdgeLabelsDataKey);
            // Skipped when the context already has edge positions under the key;
            // _edgeLabelPositions then stays null, and that data is neither replaced nor later
            // removed.
            if (existingEdgePositions == null && GetStoreEdgeLabels())
            {
                _edgeLabelPositions = graph.CreateEdgeDataMap<EQJ[]>();
                graph.Context.AddItemData(EdgeLabelPositionsDataKey, _edgeLabelPositions);
                
                // Preferred placements are optional; without them null is stored with each
                // rectangle.
                var preferredPlacements = graph.Context.GetItemData(EdgeLabelPreferredPlacement.
                    EdgeLabelPreferredPlacementDataKey);
                
                foreach (var edge in graph.Edges)
                {
                    NodeLayout sourceLayout = edge.Source.Layout;
                    EdgeLabel[] labels = edge.Labels.ToArray();
                    List<EQJ> positions = new List<EQJ>(labels.Length);

                    foreach (EdgeLabel label in labels)
                    {
                        // Ignored labels get no entry, so an edge's array can be shorter than its
                        // label list or empty, but every edge still receives an array.
                        if (ignoredEdgeLabels == null || !ignoredEdgeLabels[label])
                        {
                            var orientedRectangle = new zaldaNia.Geometry.OrientedRectangle(label.Layout);
                            // The center is read before and written back after setting the up
                            // vector to (0, -1), so the stored rectangle is upright yet centered
                            // where the label was.
                            if (GetResetEdgeLabelOrientation())
                            {
                                var center = orientedRectangle.GetCenter();
                                orientedRectangle.SetUpVector(0, -1);
                                orientedRectangle.Center = center; 
                            }
                            // The offset is taken from the source node's center, not from the edge
                            // path; RestoreEdgeLabel adds back the same reference point.
                            var bounds = RectangleOps.Translated(orientedRectangle, -(sourceLayout.X + sourceLayout.Width * 0.5), -(sourceLayout.Y + sourceLayout.Height * 0.5));
                            positions.Add(new EQJ(bounds, label, preferredPlacements?[label]));
                        }
                    }
                    _edgeLabelPositions[edge] = positions.ToArray();
                }
            }
            IMapper<Node, EQJ[]> existingNodePositions = graph.Context.GetItemData(NodeLabelPositionsDataKey);
            IMapper<NodeLabel, bool> ignoredNodeLabels =
                graph.Context.GetItemData(IgnoredNodeLabelsDataKey);
            // Same ownership rule as for edges; node labels are stored only after
            // SetStoreNodeLabels(true), since that flag starts false.
            if (existingNodePositions == null && GetStoreNodeLabels())
            {
                _nodeLabelPositions = graph.CreateNodeDataMap<EQJ[]>();
                graph.Context.AddItemData(NodeLabelPositionsDataKey, _nodeLabelPositions);
                foreach (Node node in graph.Nodes)
                {
                    NodeLayout nodeLayout = node.Layout;
                    NodeLabel[] labels = node.Labels.ToArray();
                    List<EQJ> positions = new List<EQJ>(labels.Length);
                    for (int i = 0; i < labels.Length; i++)
                    {
                        if (ignoredNodeLabels == null || !ignoredNodeLabels[labels[i]])
                        {
                            zaldaNia.Geometry.OrientedRectangle bounds = new zaldaNia.Geometry.OrientedRectangle(labels[i].Layout);
                            if (GetResetNodeLabelOrientation())
                            {
                                zaldaNia.Geometry.PointD center = bounds.Center;
                                bounds.SetUpVector(0, -1);
                                bounds.Center = center; 
                            }
                            // Node entries carry no preferred placement.
                            positions.Add(new EQJ(RectangleOps.Translated(bounds, -(nodeLayout.X + nodeLayout.Width * 0.5), -(nodeLayout.Y + nodeLayout.Height * 0.5)), labels[i], null));
                        }
                    }
                    _nodeLabelPositions[node] = positions.ToArray();
                }
            }
        }

        /// <summary>
        /// Clearing the fields lets the next run create fresh maps in StoreLabelPositions.
        /// </summary>
        private void DisposeLabelPositions(LayoutGraph graph)
        {
            if (_edgeLabelPositions != null)
            {
                graph.Context.Remove(EdgeLabelPositionsDataKey);
                graph.DisposeDataMap(_edgeLabelPositions);
                _edgeLabelPositions = null;
            }
            if (_nodeLabelPositions != null)
            {
                graph.Context.Remove(NodeLabelPositionsDataKey);
                graph.DisposeDataMap(_nodeLabelPositions);
                _nodeLabelPositions = null;
            }
        }

        /// <summary>
        /// Reads the maps from the context, not from the fields. Node labels and the out-edges of
        /// each node are handled in the same pass over the nodes.
        /// </summary>
        private void RestoreLabelPositions(LayoutGraph graph)
        {
            IMapper<Edge, EQJ[]> edgePositions = graph.Context.GetItemData(EdgeLabelPositionsDataKey);
            IMapper<Node, EQJ[]> nodePositions = graph.Context.GetItemData(NodeLabelPositionsDataKey);
            // Returns early when neither map is present or neither restore flag is set; the node
            // restore flag starts false.
            if (edgePositions == null && nodePositions == null)
            {
                return;
            }
            if (!GetRestoreEdgeLabels() && !GetRestoreNodeLabels())
            {
                return;
            }
            IMapper<EdgeLabel, bool> ignoredEdgeLabels =
                graph.Context.GetItemData(IgnoredEdgeLabelsDataKey);
            IMapper<NodeLabel, bool> ignoredNodeLabels =
                graph.Context.GetItemData(IgnoredNodeLabelsDataKey);
            foreach (Node node in graph.Nodes)
            {
                if (nodePositions != null && GetRestoreNodeLabels())
                {
                    // Nodes without a stored array are left alone.
                    EQJ[] nodeLabelPositions = nodePositions[node];
                    if (nodeLabelPositions != null)
                    {
                        foreach (EQJ position in nodeLabelPositions)
                        {
                            NodeLabel label = position.WQU() as NodeLabel;
                            // An entry is applied only when WQU() yields a NodeLabel still owned
                            // by this node; anything else is skipped.
                            if (label?.Owner == node)
                            {
                                if (ignoredNodeLabels == null || !ignoredNodeLabels[label])
                                {
                                    RestoreNodeLabel(node, label, position);
                                }
                            }
                        }
                    }
                }
                
                if (edgePositions != null && GetRestoreEdgeLabels())
                {
                    // Walking each node's outgoing edges reaches every edge once, through its
                    // source node.
                    for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                    {
                        EQJ[] edgeLabelPositions = edgePositions[edge];
                        if (edgeLabelPositions != null)
                        {
                            foreach (EQJ position in edgeLabelPositions)
                            {
                                EdgeLabel label = position.WQU() as EdgeLabel;
                                if (label?.Owner == edge)
                                {
                                    if (ignoredEdgeLabels == null || !ignoredEdgeLabels[label])
                                    {
                                        RestoreEdgeLabel(edge, label, position);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// With the translate flag set, the rectangle held by DQa is shifted by the source node's
        /// new center, so the label keeps its offset from that node; otherwise it is written as
        /// held. Example: a source node now at X=100, Y=0, width 30, height 40 has center (115,
        /// 20), so an entry at (35, 10) becomes (150, 30).
        /// </summary>
        private void RestoreEdgeLabel(Edge edge, EdgeLabel label, EQJ position)
        {
            var orientedRectangle = position.DQa;
            var sourceLayout = edge.Source.Layout;
            if (GetTranslateEdgeLabels())
            {
                orientedRectangle = RectangleOps.Translated(orientedRectangle, sourceLayout.X + sourceLayout.Width * 0.5, sourceLayout.Y + sourceLayout.Height * 0.5);
            }
            label.Layout = orientedRectangle;
        }
        
        /// <summary>
        /// Works like RestoreEdgeLabel but relative to the owning node's center, using the node
        /// translate flag, which starts false.
        /// </summary>
        private void RestoreNodeLabel(Node node, NodeLabel label, EQJ position)
        {
            zaldaNia.Layout.Graph.NodeLayout nodeLayout = node.Layout;
            var orientedRectangle = position.DQa;
            if (GetTranslateNodeLabels())
            {
                orientedRectangle = RectangleOps.Translated(orientedRectangle, nodeLayout.X + nodeLayout.Width * 0.5, nodeLayout.Y + nodeLayout.Height * 0.5);
            }

            label.Layout = orientedRectangle;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetRestoreEdgeLabels()
        {
           return _restoreEdgeLabels;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetRestoreEdgeLabels(bool value)
        {
           _restoreEdgeLabels = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetTranslateEdgeLabels()
        {
            return _translateEdgeLabels;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetTranslateEdgeLabels(bool value)
        {
            _translateEdgeLabels = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetRestoreNodeLabels()
        {
            return _restoreNodeLabels;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetRestoreNodeLabels(bool value)
        {
            _restoreNodeLabels = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetTranslateNodeLabels()
        {
            return _translateNodeLabels;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetTranslateNodeLabels(bool value)
        {
            _translateNodeLabels = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetStoreNodeLabels()
        {
            return _storeNodeLabels;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetStoreNodeLabels(bool value)
        {
            _storeNodeLabels = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetStoreEdgeLabels()
        {
            return _storeEdgeLabels;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetStoreEdgeLabels(bool value)
        {
            _storeEdgeLabels = value;
        }
    }
}

/*
 * Builds a copy of a layout graph, or of given node and edge subsets, and keeps two-way maps
 * between original and copied nodes and edges, plus copy-to-original label maps. The constructor
 * gives the copied graph a cloned context whose lookup delegates are this object's GetOriginal
 * methods. It registers itself as that context's GraphCopyData and then copies nodes before edges,
 * because an edge is copied only when both its end nodes already have copies. After a layout runs
 * on the copy, CommitLayoutToOriginalGraph writes node geometry, port locations, bends and changed
 * label placements back to the originals.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Contains information about the original object of copied graph items.
    /// </summary>
    public sealed class LayoutGraphCopyData
    {
        /// <summary>
        /// Copy-to-original maps that back the GetOriginal lookups, which are also handed to the
        /// cloned context as delegates.
        /// </summary>
        readonly Dictionary <Node, Node>        _copiedNode2node;
        readonly Dictionary <Edge, Edge>        _copiedEdge2edge;
        readonly Dictionary <NodeLabel, NodeLabel> _copiedNodeLabel2nodeLabel;
        readonly Dictionary <EdgeLabel, EdgeLabel> _copiedEdgeLabel2edgeLabel;
        /// <summary>
        /// Label model parameters recorded right after copying. Commit compares the labels' current
        /// parameters against these by reference, so assigning any new parameter object to a label
        /// counts as a change.
        /// </summary>
        readonly Dictionary <NodeLabel, LabelModelParameter> _copiedNodeLabel2nodeLabelLocation;
        readonly Dictionary <NodeLabel , LabelModelParameter> _originalNodeLabel2nodeLabelLocation;
        /// <summary>
        /// Edge label counterparts of the node label records, holding the Position objects captured
        /// at copy time.
        /// </summary>
        readonly Dictionary <EdgeLabel, EdgeLabelPosition> _copiedEdgeLabel2edgeLabelLocation;
        readonly Dictionary <EdgeLabel , EdgeLabelPosition> _originalEdgeLabel2edgeLabelLocation;
        /// <summary>
        /// Original-to-copy maps. _node2copiedNode also decides which edges can be copied, because
        /// CreateCopiedEdge skips edges whose ends are not in it.
        /// </summary>
        readonly Dictionary <Node, Node>        _node2copiedNode;
        readonly Dictionary <Edge, Edge>        _edge2copiedEdge;
        readonly bool _partial;
        readonly LayoutGraph _originalGraph;
        readonly LayoutGraph _copiedGraph;

        /// <summary>
        /// A null subset means everything of that kind. With only subNodes given, every edge of the
        /// graph is tried, but edges with an end outside subNodes get no copy.
        /// </summary>
        internal LayoutGraphCopyData([NotNull] LayoutGraph graph, [NotNull] LayoutGraph copiedGraph, IEnumerable<Node> subNodes = null, IEnumerable<Edge> subEdges = null)
        {
            _originalGraph = graph;
            _copiedGraph = copiedGraph;
            _partial = subNodes != null || subEdges != null;

            _copiedNode2node = new Dictionary<Node,Node>();
            _copiedEdge2edge = new Dictionary<Edge,Edge>();
            _copiedEdgeLabel2edgeLabel = new Dictionary <EdgeLabel, EdgeLabel>();
            _copiedNodeLabel2nodeLabel = new Dictionary <NodeLabel, NodeLabel>();

            _copiedNodeLabel2nodeLabelLocation = new Dictionary <NodeLabel, LabelModelParameter>();
            _originalNodeLabel2nodeLabelLocation = new Dictionary <NodeLabel, LabelModelParameter>();

            _copiedEdgeLabel2edgeLabelLocation = new Dictionary <EdgeLabel, EdgeLabelPosition>();
            _originalEdgeLabel2edgeLabelLocation = new Dictionary <EdgeLabel, EdgeLabelPosition>();

            _node2copiedNode = new Dictionary <Node,Node>();
            _edge2copiedEdge = new Dictionary <Edge, Edge>();

            var oldContext = _copiedGraph.Context;
            // The copied graph's previous context is handed to CloneContext, together with
            // delegates that map copied items back to originals.
            _copiedGraph.Context = graph.Context.CloneContext(oldContext, GetOriginalNode, GetOriginalEdge, GetOriginalNodeLabel, GetOriginalEdgeLabel);

            // Commit later reads the copy data back through this context property rather than
            // through this instance directly.
            _copiedGraph.Context.GraphCopyData = this;

            // create copies of required nodes
            foreach (Node node in (subNodes != null ) ? subNodes : graph.Nodes)
                CreateCopiedNode(node);

            // and edges
            foreach (Edge edge in (subEdges != null ) ? subEdges : graph.Edges)
                CreateCopiedEdge(edge);
        }

        /// <summary>
        /// Gets the original graph of the copy.
        /// </summary>
        [NotNull]
        public LayoutGraph OriginalGraph => _originalGraph;

        /// <summary>
        /// Gets the copied graph.
        /// </summary>
        [NotNull]
        public LayoutGraph CopiedGraph => _copiedGraph;

        /// <summary>
        /// Creates a copy of a node in the copied graph.
        /// </summary>
        [NotNull]
        void CreateCopiedNode([NotNull] Node originalNode)
        {
            // Both maps are filled before the structure-only check, so node lookups work even when
            // no layout or labels are copied.
            Node copiedNode = CopiedGraph.CreateNode();
            _node2copiedNode[originalNode] = copiedNode;
            _copiedNode2node[copiedNode] = originalNode;
            copiedNode.Tag = originalNode.Tag;
            // For structure-only copied graphs, the method returns here, so neither node layout
            // nor labels are copied and the node label maps stay empty.
            if (CopiedGraph.IsStructureOnlyGraph) return;

            // A new NodeLayout object is built from the original's layout rather than sharing the
            // same reference.
            copiedNode.Layout = new NodeLayout(originalNode.Layout);
            foreach (NodeLabel label in originalNode.Labels) {
                IOrientedRectangle layout = label.Layout;
                NodeLabel copiedNodeLabel = copiedNode.AddLabel(layout);
                _copiedNodeLabel2nodeLabel[copiedNodeLabel] = label;
                // Both the original's and the copy's parameter objects are kept so that Commit can
                // tell which side a layout replaced.
                _originalNodeLabel2nodeLabelLocation[label] = label.GetModelParameter();
                _copiedNodeLabel2nodeLabelLocation[copiedNodeLabel] = copiedNodeLabel.GetModelParameter();
                copiedNodeLabel.Tag = label.Tag;
            }
        }

        /// <summary>
        /// Creates a copy of an edge in the copied graph.
        /// </summary>
        [NotNull]
        void CreateCopiedEdge([NotNull] Edge originalEdge)
        {
            Node source = _node2copiedNode.GetValueOrDefault(originalEdge.Source);
            Node target = _node2copiedNode.GetValueOrDefault(originalEdge.Target);
            // An edge whose source or target was not copied is dropped silently: it gets no map
            // entries, and GetCopiedEdge returns null for it.
            if (source == null || target == null) return;

            Edge copiedEdge = CopiedGraph.CreateEdge(source, target);
            copiedEdge.Tag = originalEdge.Tag;
            _copiedEdge2edge[copiedEdge] = originalEdge;
            _edge2copiedEdge[originalEdge] = copiedEdge;
            // As with nodes, structure-only copies keep the edge and its tag but skip ports, bends
            // and labels.
            if (CopiedGraph.IsStructureOnlyGraph) return;

            copiedEdge.SourcePortOffset = originalEdge.SourcePortOffset;
            copiedEdge.TargetPortOffset = originalEdge.TargetPortOffset;

            // copy bends
            foreach (Bend bend in originalEdge.Bends)
                copiedEdge.AddBend(bend.X, bend.Y);

            // copy labels
            foreach (EdgeLabel edgeLabel in originalEdge.Labels)
            {
                EdgeLabel copiedEdgeLabel = copiedEdge.AddLabel(edgeLabel.Layout);
                copiedEdgeLabel.Tag = edgeLabel.Tag;
                _copiedEdgeLabel2edgeLabel[copiedEdgeLabel] = edgeLabel;
                // Positions are recorded for the same reference comparison used for node labels in
                // Commit.
                _originalEdgeLabel2edgeLabelLocation[edgeLabel] = edgeLabel.Position;
                _copiedEdgeLabel2edgeLabelLocation[copiedEdgeLabel] = copiedEdgeLabel.Position;
            }
        }

        /// <summary>
        /// Returns the original NodeLabel object for the copy.
        /// </summary>
        [CanBeNull]
        public NodeLabel GetOriginalNodeLabel([NotNull] NodeLabel label)
        {
            // Returns null for any label that this copy did not create.
            return _copiedNodeLabel2nodeLabel.GetValueOrDefault(label);
        }

        /// <summary>
        /// Returns the original EdgeLabel object for the copy.
        /// </summary>
        [CanBeNull]
        public EdgeLabel GetOriginalEdgeLabel([NotNull] EdgeLabel label)
        {
            return _copiedEdgeLabel2edgeLabel.GetValueOrDefault(label);
        }

        /// <summary>
        /// Returns the original Node object for the copy.
        /// </summary>
        [CanBeNull]
        public Node GetOriginalNode([NotNull] Node copiedNode)
        {
            // Returns null for nodes that were not created by this copy, for example nodes a
            // layout added to the copied graph.
            return _copiedNode2node.GetValueOrDefault(copiedNode);
        }

        /// <summary>
        /// Returns the original edge object for the copy.
        /// </summary>
        [CanBeNull]
        public Edge GetOriginalEdge([NotNull] Edge copiedEdge)
        {
            return _copiedEdge2edge.GetValueOrDefault(copiedEdge);
        }

        /// <summary>
        /// Returns the copied node object.
        /// </summary>
        [CanBeNull]
        public Node GetCopiedNode([NotNull] Node originalNode)
        {
            // Returns null for nodes outside the copied subset.
            return _node2copiedNode.GetValueOrDefault(originalNode);
        }

        /// <summary>
        /// Returns the copied edge object.
        /// </summary>
        [CanBeNull]
        public Edge GetCopiedEdge([NotNull] Edge originalEdge)
        {
            // Returns null for edges outside the subset and for edges whose end nodes were not
            // copied.
            return _edge2copiedEdge.GetValueOrDefault(originalEdge);
        }

        /// <summary>
        /// Applies the layout of copied items to the original items.
        /// If the copied graph is only partial, just subnodes and subedges are copied.
        /// </summary>
        public void CommitLayoutToOriginalGraph()
        {
            // Reads the copy data registered on the copied graph's context, which the constructor
            // set to this instance.
            LayoutGraphCopyData copyData = _copiedGraph.Context.GraphCopyData;
            foreach (Node copiedNode in _copiedGraph.Nodes)
            {
                // Copied nodes with no original are skipped, so items added to the copy during
                // layout are never written back.
                Node originalNode = copyData.GetOriginalNode(copiedNode);
                if (originalNode != null)
                {
                    NodeLayout copiedLayout = copiedNode.Layout;
                    if (copiedLayout != null)
                    {
                        var nodeLayout = originalNode.Layout;
                        // Size is set before location.
                        nodeLayout.SetSize(copiedLayout.Width, copiedLayout.Height);
                        nodeLayout.SetLocation(copiedLayout.X, copiedLayout.Y);
                    }

                    foreach (NodeLabel copiedLabel in copiedNode.Labels) {
                        NodeLabel originalLabel = copyData.GetOriginalNodeLabel(copiedLabel);
                        // A label is written back only if either the original or the copy no
                        // longer holds the parameter object recorded at copy time. Labels that the
                        // layout left alone keep their original placement untouched.
                        if (originalLabel != null &&
                            (!ReferenceEquals(originalLabel.GetModelParameter(), _originalNodeLabel2nodeLabelLocation[originalLabel]) ||
                             !ReferenceEquals(copiedLabel.GetModelParameter(), _copiedNodeLabel2nodeLabelLocation[copiedLabel])))
                        {
                            // An original label without an owner is temporarily attached to the
                            // copied node while its placement is set, and is detached again at the
                            // end.
                            var changeOwner = originalLabel.Owner == null;
                            if (changeOwner)
                            {
                                originalLabel.Owner = copiedNode;
                            }
                            // If the copy's parameter was replaced, or the two labels differ in
                            // AbsolutePlacement, the copy's oriented rectangle is applied.
                            // Otherwise only the original's parameter changed, and the parameter
                            // recorded at copy time is put back. For example, a layout that
                            // touched only the original label gets that label restored.
                            if (!ReferenceEquals(copiedLabel.GetModelParameter(), _copiedNodeLabel2nodeLabelLocation[copiedLabel]) || originalLabel.AbsolutePlacement != copiedLabel.AbsolutePlacement)
                            {
                                originalLabel.Layout = copiedLabel.Layout;
                            }
                            else
                            {
                                originalLabel.SetModelParameter(_originalNodeLabel2nodeLabelLocation[originalLabel]);
                            }
                            if (changeOwner)
                            {
                                originalLabel.Owner = null;
                            }
                        }
                    }
                }
            }

            foreach (Edge copiedEdge in _copiedGraph.Edges)
            {
                Edge originalEdge = copyData.GetOriginalEdge(copiedEdge);
                if (originalEdge != null) {
                    // Port locations are always copied back, whether or not the layout moved them.
                    originalEdge.SourcePortLocation = copiedEdge.SourcePortLocation;
                    originalEdge.TargetPortLocation = copiedEdge.TargetPortLocation;

                    // With equal bend counts, the existing Bend objects are moved in place by
                    // index. For example, two bends on each side update originalEdge.Bends[0] and
                    // [1].
                    if(originalEdge.Bends.Count == copiedEdge.Bends.Count) {
                        int i=0;
                        foreach (Bend copiedBend in copiedEdge.Bends)
                        {
                            Bend bend = originalEdge.Bends[i];
                            bend.X = copiedBend.X;
                            bend.Y = copiedBend.Y;
                            i++;
                        }
                    } else
                    {
                        // ToArray takes a snapshot so the bends can be removed while iterating.
                        // For example, an original with 2 bends and a copy with 3 loses both bends
                        // and gains 3 new ones.
                        foreach (Bend bend in originalEdge.Bends.ToArray())
                            originalEdge.RemoveBend(bend);
                        foreach (Bend copiedBend in copiedEdge.Bends)
                            originalEdge.AddBend(copiedBend.X, copiedBend.Y);
                    }

                    foreach (EdgeLabel copiedLabel in copiedEdge.Labels) {
                        EdgeLabel originalLabel = copyData.GetOriginalEdgeLabel(copiedLabel);
                        // Same change test as for node labels, using Position instead of the model
                        // parameter.
                        if (originalLabel != null && (!ReferenceEquals(originalLabel.Position, _originalEdgeLabel2edgeLabelLocation[originalLabel]) ||
                            !ReferenceEquals(copiedLabel.Position, _copiedEdgeLabel2edgeLabelLocation[copiedLabel])))
                        {
                            var changeOwner = originalLabel.Owner == null;
                            if (changeOwner)
                            {
                                originalLabel.Owner = copiedEdge;
                            }
                            // Applies the copy's rectangle when the copy's position changed or
                            // AbsolutePlacement differs; otherwise restores the original's
                            // recorded Position.
                            if (!ReferenceEquals(copiedLabel.Position, _copiedEdgeLabel2edgeLabelLocation[copiedLabel]) || originalLabel.AbsolutePlacement != copiedLabel.AbsolutePlacement)
                            {
                                originalLabel.Layout = copiedLabel.Layout;
                            }
                            else
                            {
                                originalLabel.SetPosition(_originalEdgeLabel2edgeLabelLocation[originalLabel]);
                            }
                            if (changeOwner)
                            {
                                originalLabel.Owner = null;
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Reserves room for edge labels during a hierarchical layout and later gives those labels their
 * final positions. y7Lj first hands end labels of label dummies to neighbouring real nodes as
 * NodeArrowLabel entries. b7L9 then inserts label layers, picks one dummy per label along each
 * long edge, and sizes the dummies so the stacked labels fit. After routing, Q7md, A7mg and H7mX
 * compute label coordinates and pass each label to J7Lq, which restores it at once or queues it
 * for w7Lk. State between these steps lives in per-instance mappers and in the graph context under
 * HandlerDataKey and R7mP.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// One instance carries the label state of a single layout pass. i7LM registers it in the graph
    /// context so the static helpers can find it from the graph alone, and M7Lx detaches it again.
    /// Most mappers are created lazily, so a query before the step that fills them returns null
    /// rather than failing.
    /// </summary>
    internal class HierarchicalEdgeLabelHandler
    {
        // This data key is used to store an instance of this class as item data
        // in a layout graph in order to give access to edge label update instances
        // that have been created by this class instance
        [NotNull]
        private static readonly ValueDataKey<HierarchicalEdgeLabelHandler> HandlerDataKey = bXdP.DXWk;

        // Key for node item data that keeps track of edge labels within a node
        [NotNull] internal static readonly NodeDataKey<List<EQJ>> R7mP = bXdP.OXWh;

        // The label element handler that updates edge label positions as a post processing step
        private readonly k7O2 labelHandler;

        // This object allows for moving center labels as well.
        private readonly i7fV centerLabelStorage;

        //Bend point calculation may depend on a center label's position
        private bool centerPlacementDeterminesBendPositions;

        // Our parent filter
        private readonly EdgeLabelOrientationSupport parentFilter;

        /// <summary>
        /// Used only in z7m3, where GetSmallestMultipleGreaterOrEqual rounds each parallel edge's
        /// octilinear offset before that offset is doubled and added to the label width.
        /// </summary>
        private readonly GridPortSupport raggedLineCalculator;

        // During the label placement algorithm we have to keep track of arrow labels along
        // node by node basis since their position must be adjusted before the regular bbox-calculator
        // can do its work
        private IMapper<Node, List<NodeArrowLabel>> nodeArrowLabels;

        /// <summary>
        /// Receives, through hYP in S7LJ, the label of every NodeArrowLabel handed to a neighbour
        /// node. ResizeGhostNode and Q7md skip any label for which JYr returns true, so a label
        /// moved onto a node side is not stacked on its dummy as well.
        /// </summary>
        private readonly FYu<EQJ> assignedArrowLabels = new FYu<EQJ>();

        /// <summary>
        /// Consulted with JYr and extended with hYP just before each y7LI call in ResizeGhostNode,
        /// ResizeLabelNodes and E7mE. y7LI adds half the edge thickness to DistanceToEdge, so
        /// passing the same label through it twice would push the label out twice as far.
        /// </summary>
        private readonly FYu<EQJ> thicknessAdjustedLabels = new FYu<EQJ>();

        /// <summary>
        /// Created by J7Lq on the first label whose update must wait, and null until then. w7Lk
        /// replays its entries in the order they were added.
        /// </summary>
        private List<EQJ> delayedLabelUpdates;

        /// <summary>
        /// Gap between neighbouring labels in a stack. StackLabel subtracts it from the measured
        /// distance, and the placement and measuring routines add it between consecutive labels.
        /// </summary>
        private readonly double labelGap;

        /// <summary>
        /// Gap between an edge segment and the first label along it. E7mE also adds it to non-zero
        /// extents, and GetStorage passes it to NodeArrowLabel.u7Nf.
        /// </summary>
        private readonly double edgeGap;

        /// <summary>
        /// R7LU sets an entry to true for every label of each g7U3 it receives. r7Ln reads it,
        /// which takes those labels out of RequiresSpace checks and out of o7Ls results whenever
        /// includeAdoptedNodeLabels is false.
        /// </summary>
        private IMapper<EQJ, bool> handledLabels;

        /// <summary>
        /// Per-node lists of g7U3 objects added by R7LU. The mapper stays null until the first R7LU
        /// call, so t7LK and k7LH report null for every node before that.
        /// </summary>
        private IMapper<Node, List<g7U3>> nodeLabelUpdates;

        /// <summary>
        /// Maps each label dummy to the labels it reserves space for. b7L9 builds it and publishes
        /// it under R7mP. ResizeLabelNodes, RestoreLabelNodeBounds and Q7md read it, and Q7md
        /// disposes it at the end.
        /// </summary>
        private IMapper<Node, List<EQJ>> nodeLabelMapping;

        /// <summary>
        /// Maps a label back to the edge whose label array contains it. It is filled only when
        /// source or target edge group ids exist, and IsOnReversedSide uses it to take the side
        /// from that edge's own reversal.
        /// </summary>
        private Myk<EQJ, Edge> labelToEdge;

        /// <summary>
        /// Stores the collaborators and gaps as given. Only the label-to-edge map is computed here,
        /// and only when edge group data is present.
        /// </summary>
        internal HierarchicalEdgeLabelHandler(LayoutGraph graph, EdgeLabelOrientationSupport filter, GridPortSupport raggedLineCalculator, k7O2 eventHandler, i7fV centerLabelStorage, double labelGap, double edgeGap, bool centerPlacementDeterminesBendPositions)
        {
            this.parentFilter = filter;
            this.raggedLineCalculator = raggedLineCalculator;
            this.labelHandler = eventHandler;
            this.centerPlacementDeterminesBendPositions = centerPlacementDeterminesBendPositions;
            this.labelGap = labelGap;
            this.edgeGap = edgeGap;
            this.centerLabelStorage = centerLabelStorage;

            // Either group id mapping is enough to build labelToEdge. With neither, the field
            // stays null and IsOnReversedSide skips that branch.
            if (graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey) != null ||
                graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey) != null)
            {
                MapLabelsToEdges(graph);
            }
        }

        /// <summary>
        /// Walks every edge's label array from the translator label data and records label to edge.
        /// When that data is absent, labelToEdge is never created.
        /// </summary>
        private void MapLabelsToEdges(LayoutGraph graph)
        {
            var edgeLabels = x7Lt(graph);
            if (edgeLabels != null)
            {
                labelToEdge = new Myk<EQJ, Edge>(graph.Edges.Count);
                foreach (var edge in graph.Edges)
                {
                    var labels = edgeLabels[edge];
                    if (labels != null)
                    {
                        if (labels.Length > 0)
                        {
                            for (var i = 0; i < labels.Length; i++)
                            {
                                this.labelToEdge[labels[i]] = edge;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allows read access to the eventhandler of this class that updates edge labels after edge creation.
        /// </summary>
        internal k7O2 Y7Le()
        {
            return this.labelHandler;
        }

        /// <summary>
        /// Stores a label element handler instance as item data in a given layout graph 
        /// in order the label element filter and the edge labeling algorithm have access to it. 
        /// </summary>
        internal static void i7LM(HierarchicalEdgeLabelHandler eventHandler, LayoutGraph graph)
        {
            // After this call GetHandler, GetParentFilter and GetCachedNodeArrowLabels can reach
            // the instance through the graph's context.
            graph.Context.AddData(HandlerDataKey, eventHandler);
        }

        /// <summary>
        /// Removes the label element handler instance associated with a given layout graph. 
        /// </summary>
        internal static void M7Lx(LayoutGraph graph)
        {
            // A null graph or a graph without a registered handler makes this a no-op, so cleanup
            // code can call it whether or not i7LM ran.
            if (graph != null && graph.Context.GetData(HandlerDataKey) != null)
            {
                graph.Context.Remove<HierarchicalEdgeLabelHandler>(HandlerDataKey);
            }
        }

        /// <summary>
        /// Unconditionally restores the bounds of label dummy node to their original values.
        /// </summary>
        internal static void RestoreLabelNodeBounds(Node node, LayoutGraph graph, HierarchicalEdgeLabelHandler instance)
        {
            // A null instance means there is no label state to restore, so the node is left as it
            // is.
            if (instance == null)
            {
                return;
            }

            var edgeLabelMap = instance.S7Lr();
            // Only nodes that still have an entry in nodeLabelMapping are touched. The entry is
            // set to null at the end, so a second call for the same node does nothing.
            if (edgeLabelMap != null && edgeLabelMap[node] != null)
            {
                // The center is read before SetSize and applied again after it, so the collapsed
                // node stays where its middle was. E.g. a 40 x 20 node at (100, 50) becomes a 0 x
                // 0 node centered at (120, 60).
                var newCenter = node.Layout.Center;
                node.Layout.SetSize(0, 0);
                node.Layout.SetCenter(newCenter.X, newCenter.Y);

                // The resize routines set port offsets relative to the enlarged node. Setting them
                // to the origin puts both ports back at the node center.
                if (node.FirstInEdge != null)
                {
                    node.FirstInEdge.TargetPortOffset = PointD.Origin;
                }
                if (node.FirstOutEdge != null)
                {
                    node.FirstOutEdge.SourcePortOffset = PointD.Origin;
                }
                edgeLabelMap[node] = null;
            }
        }

        /// <summary>
        /// Returns the parent filter associated with the given layout graph.
        /// </summary>
        internal static EdgeLabelOrientationSupport GetParentFilter(LayoutGraph graph)
        {
            // The null-conditional operator yields null when no handler is registered for the
            // graph.
            return GetHandler(graph)?.parentFilter;
        }

        /// <summary>
        /// Returns the map of label element filter node edge label mappings.
        /// </summary>
        internal static IMapper<Node, List<EQJ>> D7LO(LayoutGraph graph)
        {
            // b7L9 registers this map under R7mP, and Q7md removes that registration again.
            return graph.Context.GetItemData(R7mP);
        }

        /// <summary>
        /// Returns <b>null</b> or the map of label element filter node edge label mappings.
        /// </summary>
        internal IMapper<Node, List<EQJ>> S7Lr()
        {
            // Null until b7L9 has built the mapping.
            return this.nodeLabelMapping;
        }

        /// <summary>
        /// Retrieves a label element handler of a given layout graph if possible.
        /// </summary>
        /// <returns><b>null</b> if there is no such handler.</returns>
        internal static HierarchicalEdgeLabelHandler GetHandler(LayoutGraph graph)
        {
            // Returns the instance stored by i7LM, or null when none is stored.
            return graph.Context.GetData(HandlerDataKey);
        }

        /// <summary>
        /// Return all labels in a given list that are placed as specified by a given integer value combination of
        ///  values in <see cref="LabelAlongEdgePlacements"/>.
        /// </summary>
        private static List<EQJ> FilterLabels(IList<EQJ> labels, LabelAlongEdgePlacements placements)
        {
            // A null list gives an empty list, never null.
            var ret = new List<EQJ>();
            if (labels == null)
            {
                return ret;
            }

            foreach (var elj in labels)
            {
                // The test is bitwise. A label qualifies when its PlacementAlongEdge shares any
                // flag with placements, so a label whose placement combines AtSource with other
                // flags passes a request for AtSource.
                if ((elj.pQF.PlacementAlongEdge & placements) != 0)
                {
                    ret.Add(elj);
                }
            }
            return ret;
        }

        private bool IsArrowLabelCandidate(
            Node node,
            HierarchicalLayoutContext context,
            i7fV contextCenterLabel,
            IMapper<Node, SubcomponentProxyData> criticalEdgePriorityNodeMapping
        )
        {
            // A neighbour can take arrow labels only if it is a regular node, has no g7U3 updates
            // from R7LU, is not part of a tabular group, and has no entry in
            // criticalEdgePriorityNodeMapping. Any checked condition failing returns false at
            // once.
            var nodeContext = context.GetNodeContext(node);
            if (nodeContext.Type != HierarchicalLayoutNodeType.Regular
                || t7LK(node) != null
                || IsCenterLabelNode(node, nodeContext, contextCenterLabel)
                || criticalEdgePriorityNodeMapping?[node] != null)
            {
                return false;
            }

            // also do not compensate an edge adjacent to a critical edge
            foreach (var edge in node.Edges)
            {
                // A single adjacent edge with positive CriticalEdgePriority is enough to reject
                // the node, even when all other conditions hold.
                if (context.GetEdgeContext(edge).CriticalEdgePriority > 0)
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsCenterLabelNode(
            Node node,
            HierarchicalLayoutNodeContext nodeContext,
            i7fV contextCenterLabel
        )
        {
            // When contextCenterLabel is null there are no tabular groups to consult, so no node
            // counts as a center label node.
            return contextCenterLabel != null && contextCenterLabel.BelongsToTabularGroup(node, nodeContext);
        }

        internal double z7LS()
        {
            return this.labelGap;
        }

        internal double F7LD()
        {
            return this.edgeGap;
        }

        /// <summary>
        /// Determine for which nodes we need to reserve space for their associated labels and mark these nodes
        /// so that they can be treated as label nodes.
        /// </summary>
        /// <param name="graph">Layout graph</param>
        /// <param name="context">The hierarchical layout context</param>
        /// <param name="edgeLabels">The map of label assigments</param>
        /// <param name="portAssignment">Specifies a port assignment strategy.</param>
        /// <param name="contextCenterLabel">An instance that we can ask if a given node is supposed to be used to
        /// route a center edge label around. It might restrict or drop our label positions at the respective node.</param>
        /// <param name="criticalEdgePriorityNodeMapping">A mapping to check if a certain node is connected to a critical
        /// edge that would be distorted if we would expand the associated length via a label dummy node.</param>
        /// <seealso cref="i7fV"/>
        public void y7Lj(LayoutGraph graph, HierarchicalLayoutContext context,
            IMapper<Node, List<EQJ>> edgeLabels, BusBundleHandler portAssignment,
            i7fV contextCenterLabel, IMapper<Node, SubcomponentProxyData> criticalEdgePriorityNodeMapping)
        {
            // vYM runs on assignedArrowLabels at the start of every call, ahead of the early
            // return below.
            this.assignedArrowLabels.vYM();

            var originalEdgeLabels = x7Lt(graph);
            // Without translator edge label data the method returns before nodeArrowLabels is
            // recreated.
            if (originalEdgeLabels == null)
            {
                return;
            }

            // nodeArrowLabels is rebuilt on every call. nodeStorage holds one PortSideLabelSpace
            // per neighbour for this call only, so every dummy that hands labels to the same real
            // node works with the same object through GetStorage.
            this.nodeArrowLabels = zaldaNia.Utils.Mappers.CreateMapper<Node, List<NodeArrowLabel>>();
            var nodeStorage = zaldaNia.Utils.Mappers.CreateMapper<Node, NodeArrowLabel.PortSideLabelSpace>();
            foreach (var node in graph.Nodes)
            {
                // Only nodes with labels in edgeLabels and a non-zero width and height are
                // considered. A zero-sized node has no reserved label space to hand over.
                var labels = edgeLabels?[node];
                if (labels == null || labels.Count == 0 || node.Layout.Width == 0 || node.Layout.Height == 0)
                {
                    continue;
                }

                // Only the first predecessor and the first successor are examined. A node with
                // in-degree 0 cannot use the source side, and one with out-degree 0 cannot use the
                // target side.
                var hasArrowAtSource = node.InDegree > 0
                                        && IsArrowLabelCandidate(node.FirstPredecessor, context, contextCenterLabel, criticalEdgePriorityNodeMapping);
                var hasArrowAtTarget = node.OutDegree > 0
                                        && IsArrowLabelCandidate(node.FirstSuccessor, context, contextCenterLabel, criticalEdgePriorityNodeMapping);
                if (!(hasArrowAtSource || hasArrowAtTarget))
                {
                    continue;
                }

                // When both ends qualify, the incoming edge is chosen. Its associated edge, or the
                // edge itself when there is none, supplies the reversal flag and the descriptor.
                var edge = hasArrowAtSource ? node.FirstInEdge : node.FirstOutEdge;
                var assocEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
                var numberOfAssignedLabels = 0;
                var edgeContext = context.GetEdgeContext(assocEdge);
                // this is one where we need the direction the arrow is 'pointing'
                var reversed = edgeContext.Reversed;
                var descriptor = edgeContext.EdgeDescriptor;
                // Without a descriptor, -1 is passed to NodeArrowLabel as the minimum distance.
                var minimumDistance = descriptor?.MinimumDistance ?? -1;

                // At the source neighbour, AtSource labels are taken unless the edge is reversed,
                // in which case the AtTarget labels are taken. The target block below mirrors this
                // choice.
                if (hasArrowAtSource)
                {
                    var sourceNode = node.FirstPredecessor;
                    var storage = this.GetStorage(sourceNode, nodeStorage, context, graph);
                    // XyS1 may return null for this edge, in which case no label moves to the
                    // source neighbour.
                    var nl = storage.XyS1(node.FirstInEdge);
                    if (nl != null)
                    {
                        foreach (var elj in HierarchicalEdgeLabelHandler.FilterLabels(labels, reversed? LabelAlongEdgePlacements.AtTarget 
                                                                       : LabelAlongEdgePlacements.AtSource))
                        {
                            var side = new NodeArrowLabel(elj, reversed, nl, minimumDistance, assocEdge);
                            // When MySY returns true the label stays on the dummy and is not
                            // counted.
                            if (storage.MySY(side))
                            {
                                continue;
                            }

                            // S7LJ files the NodeArrowLabel under the neighbour node and passes
                            // its label to assignedArrowLabels, and the counter then decides how
                            // the dummy is resized.
                            this.S7LJ(side, sourceNode);
                            ++numberOfAssignedLabels;
                        }
                    }
                }

                if (hasArrowAtTarget)
                {
                    var targetNode = node.FirstSuccessor;
                    var storage = this.GetStorage(targetNode, nodeStorage, context, graph);
                    var nl = storage.XyS1(node.FirstOutEdge);
                    if (nl != null)
                    {
                        foreach (var elj in HierarchicalEdgeLabelHandler.FilterLabels(labels, reversed
                            ? LabelAlongEdgePlacements.AtSource
                            : LabelAlongEdgePlacements.AtTarget))
                        {
                            var side = new NodeArrowLabel(elj, reversed, nl, minimumDistance, assocEdge);
                            if (storage.MySY(side))
                            {
                                continue;
                            }

                            this.S7LJ(side, targetNode);
                            ++numberOfAssignedLabels;
                        }
                    }
                }

                // If all labels moved, e.g. 2 of 2, the dummy shrinks back to a point. If some
                // moved, e.g. 1 of 3, ResizeGhostNode sizes it for the rest. If none moved, the
                // size is left unchanged.
                if (numberOfAssignedLabels == labels.Count)
                {
                    //all labels are handled by mapping the dummy and its space to the end
                    HierarchicalEdgeLabelHandler.RestoreLabelNodeBounds(node, graph, this);
                }
                else if (numberOfAssignedLabels > 0)
                {
                    this.ResizeGhostNode(node, assocEdge, graph, labels, reversed, context, portAssignment);
                }
            }
        }

        private NodeArrowLabel.PortSideLabelSpace GetStorage(Node node, IMapper<Node, NodeArrowLabel.PortSideLabelSpace> nodeStorage, HierarchicalLayoutContext context,
            LayoutGraph graph)
        {
            // The side space for a node is built on first request via NodeArrowLabel.u7Nf with
            // edgeGap and then reused for the rest of the y7Lj call.
            var ret = nodeStorage[node];
            if (ret == null)
            {
                ret = NodeArrowLabel.u7Nf(node, context, graph, this.edgeGap);
                nodeStorage[node] = ret;
            }

            return ret;
        }

        /// <summary>
        /// Adds a given <see cref="NodeArrowLabel"/> instance to the associated map of a given node.
        /// </summary>
        internal void S7LJ(NodeArrowLabel label, Node node)
        {
            // S7LJ does nothing until y7Lj has created nodeArrowLabels. In that case the label is
            // not passed to assignedArrowLabels either.
            if (this.nodeArrowLabels != null)
            {
                var list = this.nodeArrowLabels[node];
                if (list == null)
                {
                    list = new List<NodeArrowLabel>();
                    this.nodeArrowLabels[node] = list;
                }
                list.Add(label);
                this.assignedArrowLabels.hYP(label.x7N4());
            }
        }

        /// <summary>
        /// Returns the list of <see cref="NodeArrowLabel"/> instances that have been associated to a given node.
        /// </summary>
        internal List<NodeArrowLabel> GetNodeArrowLabels(Node node)
        {
            // Null before the first y7Lj call, and null for nodes without arrow labels.
            return this.nodeArrowLabels?[node];
        }

        /// <summary>
        /// Retrieves the <see cref="NodeArrowLabel"/> list that are associated to a given node and for which results have been
        /// cached during previous layout calculations in the given graph.
        /// </summary>
        internal static List<NodeArrowLabel> GetCachedNodeArrowLabels(Node node, LayoutGraph graph)
        {
            // GetHandler's result is used without a null check, so a handler must be registered
            // through i7LM before this is called.
            return HierarchicalEdgeLabelHandler.GetHandler(graph).GetNodeArrowLabels(node);
        }

        /// <summary>
        /// Associates a given list of edge label updates with the given node. 
        /// </summary>
        internal void R7LU(Node node, g7U3 elus)
        {
            // Both mappers are created on the first call. While they are null, r7Ln reports every
            // label as unhandled and t7LK reports every node as having no updates.
            if (this.handledLabels == null)
            {
                this.handledLabels = zaldaNia.Utils.Mappers.CreateMapper<EQJ, bool>();
            }

            if (this.nodeLabelUpdates == null)
            {
                this.nodeLabelUpdates = zaldaNia.Utils.Mappers.CreateMapper<Node, List<g7U3>>();
            }

            // Every label of the update is marked as handled. From then on o7Ls with
            // includeAdoptedNodeLabels false leaves it out, and RequiresSpace ignores it.
            foreach (var elj in elus.GetLabels())
            {
                this.handledLabels[elj] = true;
            }

            var list = this.nodeLabelUpdates[node];
            if (list == null)
            {
                list = new List<g7U3>();
                this.nodeLabelUpdates[node] = list;
            }

            // A node can collect several updates. Each is appended, so k7LH returns the labels in
            // the order the updates arrived.
            list.Add(elus);
        }

        /// <summary>
        /// Returns <c>true</c> if a given label has already been taken care of by this instance. 
        /// </summary>
        internal bool r7Ln(EQJ label)
        {
            // Returns false for every label before any R7LU call.
            return this.handledLabels != null && this.handledLabels[label];
        }

        /// <summary>
        /// Returns the labels of all label updates which are associated with a given node.
        /// </summary>
        /// <returns><c>null</c> if the given node doesn't have any associated label updates.</returns>
        internal List<object> k7LH(Node node)
        {
            // Flattens the labels of every g7U3 on the node, keeping update order and then label
            // order within each update. The result is null when the node has no update list.
            var list = t7LK(node);
            if (list != null)
            {
                var lhObjects = new List<object>();
                foreach (var elus in list)
                {
                    foreach (var elj in elus.GetLabels())
                    {
                        lhObjects.Add(elj);
                    }
                }
                return lhObjects;
            }
            return null;
        }

        /// <summary>
        /// Returns the list of <see cref="g7U3"/> instances that have been associated to the given node. 
        /// </summary>
        public List<g7U3> t7LK(Node node)
        {
            return this.nodeLabelUpdates?[node];
        }

        private bool RequiresSpace(EQJ[] labels)
        {
            // A null array needs no space.
            if (labels == null)
            {
                return false;
            }

            for (var i = 0; i < labels.Length; i++)
            {
                // One unhandled label is enough. E.g. three labels with one handled through R7LU
                // still need space, while three handled labels do not.
                if (!this.r7Ln(labels[i]))
                {
                    //if there is one label that has not been handled yet, it will need space
                    return true;
                }
            }

            return false;
        }

        private static bool HasEndLabel(HierarchicalLayoutEdgeContext ec, EQJ[] labels, bool hcl)
        {
            // hcl selects which end is checked. true looks for labels at the source port of a
            // forward edge or at the target port of a reversed edge, false for the opposite end.
            // One matching label is enough.
            var reversed = ec.Reversed;
            for (var i = 0; i < labels.Length; i++)
            {
                var preferred = labels[i].pQF;
                if (hcl)
                {
                    if ((!reversed
                         && preferred.AllowsSourcePort())
                        || (reversed
                            && preferred.AllowsTargetPort()))
                    {
                        return true;
                    }
                }
                else
                {
                    if ((reversed
                         && preferred.AllowsSourcePort())
                        || (!reversed
                            && preferred.AllowsTargetPort()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Inserts label layers where edge labels need room, assigns every unhandled label of a
        /// long edge to one dummy along it, and then resizes those dummies. Returns the inserted
        /// layers so Q7md can remove them, or null when there is no translator label data.
        /// </summary>
        public IList<HierarchicalLayoutLayer> b7L9(LayoutGraph graph, HierarchicalLayoutContext context,
            GroupingSupport sameLayerEdgeManager, BusBundleHandler portAssignment)
        {
            if (!this.HasLabels(graph))
            {
                return null;
            }

            var layers = context.Layers;
            IList<HierarchicalLayoutLayer> nodeLabelLayers = new List<HierarchicalLayoutLayer>(60);

            var edgeLabels = x7Lt(graph);
            // Set of layers after which a label layer must be inserted. Each layer is inserted
            // after at most once, however many edges ask for it.
            var createNodeForLayer = new HashSet<HierarchicalLayoutLayer>();

            //calculate the need of node to take care of labels for each layer
            foreach (var edge in graph.Edges)
            {
                var sourceNodeContext = context.GetNodeContext(edge.Source);
                var sourceEdgeLayer = layers[sourceNodeContext.Layer];
                // A layer already marked needs no further checks for later edges starting in it,
                // which also spares the bend walk below.
                if (createNodeForLayer.Contains(sourceEdgeLayer))
                {
                    continue;
                }

                var targetNodeContext = context.GetNodeContext(edge.Target);

                var sourceIsBend = sourceNodeContext.Type == HierarchicalLayoutNodeType.Bend;
                var targetIsBend = targetNodeContext.Type == HierarchicalLayoutNodeType.Bend;
                // isCP is true when the source bend lies in the channel of an edge at a group
                // node, as IsInCriticalChannel decides.
                var isCP = sourceIsBend && HierarchicalEdgeLabelHandler.IsInCriticalChannel(sourceNodeContext, context, sameLayerEdgeManager);

                // An edge whose source is a bend is only examined when that bend is in a critical
                // channel, or when bend positions do not follow center placement and the target is
                // not a bend.
                if (!sourceIsBend || isCP || (!this.centerPlacementDeterminesBendPositions && sourceIsBend && !targetIsBend))
                {
                    Edge traceEdge;
                    // Bend dummies keep their original edge in AssociatedEdge, so labels are
                    // looked up on that edge rather than on the dummy segment.
                    if (sourceIsBend)
                    {
                        traceEdge = sourceNodeContext.AssociatedEdge;
                    }
                    else if (targetIsBend)
                    {
                        traceEdge = targetNodeContext.AssociatedEdge;
                    }
                    else
                    {
                        traceEdge = edge;
                    }

                    var labels = edgeLabels[traceEdge];
                    if (this.RequiresSpace(labels))
                    {
                        var ec = context.GetEdgeContext(traceEdge);
                        // The source is a bend. A label layer is marked either for
                        // critical-channel bends, or for the last bend before a real target when
                        // end labels exist there and the source's layer is not already a label
                        // layer.
                        if (sourceIsBend)
                        {
                            if (isCP)
                            {
                                createNodeForLayer.Add(sourceEdgeLayer);
                            }
                            else if (!this.centerPlacementDeterminesBendPositions
                                    && !targetIsBend
                                    && layers[sourceNodeContext.Layer].Type != HierarchicalLayoutLayerType.Label
                                    && HierarchicalEdgeLabelHandler.HasEndLabel(ec, labels, false))
                            {
                                createNodeForLayer.Add(sourceEdgeLayer);
                            }
                        }
                        else if (!targetIsBend)
                        {
                            //simple is always space needed
                            createNodeForLayer.Add(sourceEdgeLayer);
                        }
                        else if (!this.centerPlacementDeterminesBendPositions
                            && layers[targetNodeContext.Layer].Type != HierarchicalLayoutLayerType.Label
                            && HierarchicalEdgeLabelHandler.HasEndLabel(ec, labels, true))
                        {
                            createNodeForLayer.Add(sourceEdgeLayer);
                        }
                        else
                        {
                            //find first real node at the other side
                            var needExtraLayer = false;
                            var currentEdge = edge;
                            var currentNodeContext = context.GetNodeContext(edge.Target);
                            // Walks the bend chain toward the target. A bend on a regular or label
                            // layer, or on a layer already marked, stops the walk and leaves the
                            // source layer unmarked. If the walk reaches a non-bend node first,
                            // the source layer is marked.
                            while (currentNodeContext.Type == HierarchicalLayoutNodeType.Bend)
                            {
                                var currentEdgeLayer = layers[currentNodeContext.Layer];
                                var type = currentEdgeLayer.Type;
                                if (type == HierarchicalLayoutLayerType.Regular
                                    || type == HierarchicalLayoutLayerType.Label
                                    || createNodeForLayer.Contains(currentEdgeLayer))
                                {
                                    needExtraLayer = true;
                                    break;
                                }

                                var currentTargetNode = currentEdge.Target;
                                currentEdge = currentTargetNode.FirstOutEdge;
                                currentNodeContext = context.GetNodeContext(currentTargetNode);
                            }

                            if (!needExtraLayer)
                            {
                                createNodeForLayer.Add(sourceEdgeLayer);
                            }
                        }
                    }
                }
            }

            var f = context.ItemFactory;
            // A marked layer gets a label layer inserted directly after it. i is advanced before
            // InsertLabelNodeLayer, so the insert index is i and the new layer is passed over by
            // the loop rather than tested itself.
            for (var i = 0; i < layers.Count; ++i)
            {
                var il = layers[i];
                if (createNodeForLayer.Contains(il))
                {
                    ++i;
                    nodeLabelLayers.Add(f.InsertLabelNodeLayer(true, i));
                }
            }

            // create node to edge labels map
            var node2labels = new Node[layers.Count];
            this.nodeLabelMapping = graph.CreateNodeDataMap<List<EQJ>>();
            // Publishing the map under R7mP makes it reachable through D7LO while the layout runs.
            graph.Context.AddItemData(R7mP, this.nodeLabelMapping);

            // Group layer data is updated here, after the label layers have been inserted and
            // before dummies are chosen.
            sameLayerEdgeManager.UpdateGroupLayers(context);
            foreach (var edge in graph.Edges)
            {
                var sourceNodeContext = context.GetNodeContext(edge.Source);
                var targetNodeContext = context.GetNodeContext(edge.Target);

                // Each long edge is handled once, at its first segment, where a non-bend source is
                // followed by a bend.
                if (sourceNodeContext.Type != HierarchicalLayoutNodeType.Bend
                    && targetNodeContext.Type == HierarchicalLayoutNodeType.Bend)
                {
                    var realEdge = targetNodeContext.AssociatedEdge;
                    var realEdgeContext = context.GetEdgeContext(realEdge);

                    // Only labels not already handled through R7LU are distributed to dummies.
                    var labs = this.o7Ls(graph, realEdge, false);
                    if (labs != null && labs.Length > 0)
                    {
                        // fill the activated nodes into nodes array in the order along the long edge
                        var sum = 0;
                        var edgeEdge = edge;
                        var currentNodeContext = context.GetNodeContext(edgeEdge.Target);
                        // Collects, in order along the edge, the bends that lie on regular or
                        // label layers. A recursive-edge bend without an outgoing edge ends the
                        // walk.
                        while (currentNodeContext.Type == HierarchicalLayoutNodeType.Bend
                               || currentNodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                        {
                            var currentBend = edgeEdge.Target;
                            var type = layers[currentNodeContext.Layer].Type;
                            if (type == HierarchicalLayoutLayerType.Regular
                                || type == HierarchicalLayoutLayerType.Label)
                            {
                                node2labels[sum++] = currentBend;
                            }

                            if (currentNodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend &&
                                currentBend.FirstOutEdge == null)
                            {
                                break;
                            }

                            edgeEdge = currentBend.FirstOutEdge;
                            currentNodeContext = context.GetNodeContext(edgeEdge.Target);
                        }

                        Node relatedLabelNode = null;
                        // A labelled long edge must cross at least one regular or label layer,
                        // otherwise its labels have no dummy, and the layout is stopped with an
                        // exception.
                        if (sum < 1)
                        {
                            throw new System.InvalidOperationException("Did not find edge label position");
                        }

                        var reversed = realEdgeContext.Reversed;

                        // Picks one dummy per label, with reversed swapping the chain ends.
                        // Source-port labels go to the first dummy (the last if reversed), center
                        // and Anywhere labels to the middle, target-port labels to the last (the
                        // first if reversed), and all others to the first. E.g. with sum 5 the
                        // indices are 0, 2 and 4.
                        for (var i = 0; i < labs.Length; ++i)
                        {
                            var preferred = labs[i].pQF;
                            if (preferred.AllowsSourcePort())
                            {
                                relatedLabelNode = node2labels[reversed ? sum - 1 : 0];
                            }
                            else if (preferred.AllowsCenter())
                            {
                                relatedLabelNode = node2labels[sum / 2];
                            }
                            else if (preferred.AllowsTargetPort())
                            {
                                relatedLabelNode = node2labels[reversed ? 0 : sum - 1];
                            }
                            else if (HierarchicalEdgeLabelHandler.GetPlacementIndex(preferred) == LabelAlongEdgePlacements.Anywhere)
                            {
                                relatedLabelNode = node2labels[sum / 2];
                            }
                            else
                            {
                                relatedLabelNode = node2labels[0];
                            }

                            HierarchicalEdgeLabelHandler.AddNodeLabel(relatedLabelNode, labs[i], this.nodeLabelMapping);
                        }
                    }
                }
            }

            // Must follow the assignment above, because ResizeLabelNodes sizes every node that has
            // an entry in nodeLabelMapping.
            this.ResizeLabelNodes(graph, context, portAssignment);
            return nodeLabelLayers;
        }

        /// <summary>
        /// This function checks whether the given node context belongs to a control point that lies in a critical channel
        /// (coming from or going to an edge at a group node). If that is the case, we don't need any label spaces since
        /// we did not even free the respective channel.
        /// </summary>
        /// <param name="context">The layout context.</param>
        /// <returns><c>true</c> when the node corresponding to the given context is known to belong to a critical channel.</returns>
        private static bool IsInCriticalChannel(HierarchicalLayoutNodeContext contextCP, HierarchicalLayoutContext context,
            GroupingSupport sameLayerEdgeManager)
        {
            // True only when the bend's edge starts at a proxy for an edge at a group node, the
            // bend belongs to that same group, and the bend's layer is the group's toLayer.
            var sourceContext = context.GetNodeContext(contextCP.AssociatedEdge.Source);
            if (sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
            {
                var sourceGroup = sourceContext.GroupNode;
                if (sourceGroup != null && sourceGroup == contextCP.GroupNode)
                {
                    return sameLayerEdgeManager.GetGroupData(sourceGroup).toLayer.Index == contextCP.Layer;
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieves all edge labels for all edges of the given graph.
        /// </summary>
        /// <returns>A map with mappings of edges and label arrays or <see langword="null"/>.</returns>
        protected IMapper<Edge, EQJ[]> x7Lt(LayoutGraph graph)
        {
            // All edge label lookups in this class go through here. A null result is treated
            // everywhere as a graph without labels to handle.
            return graph.Context.GetItemData(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
        }

        /// <summary>
        /// Delegates to <see cref="EdgeLabelOrientationSupport.RestoreLabelPlacement(LayoutGraph, EQJ)"/> or queues the given update object if this label updating should 
        /// be delayed.
        /// </summary>
        internal void J7Lq(LayoutGraph graph, EQJ elj)
        {
            // Without a parent filter, a label is neither restored nor queued.
            if (this.parentFilter == null)
            {
                return;
            }

            // Restoring is postponed while fHb on the label handler is true or tabular groups
            // exist. Queued labels are restored later by w7Lk.
            if (this.labelHandler.fHb() || this.centerLabelStorage.HasTabularGroups())
            {
                if (this.delayedLabelUpdates == null)
                {
                    this.delayedLabelUpdates = new List<EQJ>();
                }

                this.delayedLabelUpdates.Add(elj);
            }
            else
            {
                this.parentFilter.RestoreLabelPlacement(graph, elj);
            }
        }

        internal void w7Lk(LayoutGraph graph)
        {
            // Does nothing if J7Lq never queued a label.
            if (this.delayedLabelUpdates != null)
            {
                foreach (var elj in this.delayedLabelUpdates)
                {
                    this.parentFilter.RestoreLabelPlacement(graph, elj);
                }
            }
        }

        private static void AddNodeLabel(Node node, EQJ label, IMapper<Node, List<EQJ>> nodeLabelMapping)
        {
            // The list is created on first use, and 6 is only its initial capacity, not a limit.
            var labels = nodeLabelMapping[node];
            if (labels == null)
            {
                // just an estimate
                labels = new List<EQJ>(6);
                nodeLabelMapping[node] = labels;
            }

            labels.Add(label);
        }

        internal double L7LV(IList<EQJ> labels)
        {
            // Returns the widest label width, or 0 for an empty list.
            var maxWidth = 0.0;
            for (var i = 0; i < labels.Count; i++)
            {
                maxWidth = System.Math.Max(labels[i].Width, maxWidth);
            }
            return maxWidth;
        }

        private void StackLabel(EQJ c, BorderLine borderLine)
        {
            // Moves the label box along y so that its top keeps labelGap to the current border
            // line, then merges the box's bottom into the line so the next box stacks against it.
            // E.g. a measured distance of 12 with labelGap 5 gives a shift of -7 in y.
            var box = c.DQa;

            var boxLine = OrientedRectangleBorderLines.CreateTopBorderLine(box);
            var distance = borderLine.GetDistanceTo(boxLine) - this.labelGap;
            box.MoveBy(0, -distance);
            var newBoxLine = OrientedRectangleBorderLines.CreateBottomBorderLine(box);
            borderLine.MergeWithMax(newBoxLine);
        }

        /// <summary>
        /// Sizes a dummy that kept only some of its labels after y7Lj, in the same way as
        /// ResizeLabelNodes. Labels moved to NodeArrowLabel entries are left out of both the width
        /// pass and the stacking pass. Both port offsets are written without a null check, so the
        /// node needs an incoming and an outgoing edge.
        /// </summary>
        private void ResizeGhostNode(Node ghostNode, Edge edge, LayoutGraph graph, IList<EQJ> execs, bool reversed,
            HierarchicalLayoutContext context,
            BusBundleHandler portAssignment)
        {
            if (execs == null)
            {
                return;
            }

            IList<EQJ> labelsL1 = new List<EQJ>(10);
            IList<EQJ> labelsR1 = new List<EQJ>(10);
            IList<EQJ> labelsC1 = new List<EQJ>(10);

            var maxWidth1 = 0.0;
            var maxWidthL = 0.0;
            var maxWidthC = 0.0;

            // Extra room is reserved only when fHb holds and tKY accepts the original edge.
            var copyLabelsToPorts = labelHandler.fHb() && labelHandler.tKY(HierarchicalLayout.GetOriginalEdge(edge, context));

            // Store all labels and sort them regarding to their edge side
            foreach (var ec in execs)
            {
                // only for adopted labels
                if (this.assignedArrowLabels.JYr(ec))
                {
                    continue;
                }

                // The side is decided per label, because bus groups and grouped edges can flip it
                // relative to the edge's own reversal.
                var isReversed = this.IsOnReversedSide(ec, edge, reversed, portAssignment, context);

                var dir = isReversed ? Direction.Up : Direction.Down;
                // The chosen direction, Up for a reversed side and Down otherwise, is passed to
                // MemorizeLabel on the parent filter.
                this.parentFilter.MemorizeLabel(graph, ec, dir);

                var elp = ec.pQF;
                if (!this.thicknessAdjustedLabels.JYr(ec))
                {
                    this.thicknessAdjustedLabels.hYP(ec);
                    HierarchicalEdgeLabelHandler.y7LI(elp, edge, context);
                }

                // Widths are split three ways. On-edge labels feed maxWidthC. Side labels classed
                // as left, after flipping by isReversed, feed maxWidthL, and the rest feed
                // maxWidth1, each with its side distance added.
                if (elp.AllowsOnEdge())
                {
                    maxWidthC = System.Math.Max(maxWidthC, ec.Width);
                }
                else if (elp.AllowsLeftOfEdge() ^ isReversed)
                {
                    maxWidthL = System.Math.Max(maxWidthL, ec.Width + HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec));
                }
                else
                {
                    maxWidth1 = System.Math.Max(maxWidth1, ec.Width + HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec));
                }
            }

            //special handling for center labels
            if (maxWidthC > maxWidthL * 2)
            {
                maxWidthL = maxWidthC / 2;
            }

            if (maxWidthC > maxWidth1 * 2)
            {
                maxWidth1 = maxWidthC / 2;
            }

            // we are still dealing with a rotate -90 with respect to the elementary layer creation
            var indices = new[]
            {
                LabelAlongEdgePlacements.AtSource, LabelAlongEdgePlacements.AtCenter,
                LabelAlongEdgePlacements.Anywhere, LabelAlongEdgePlacements.AtTarget
            };

            // The border line starts at 15 - labelGap when port copies are needed, e.g. 10 for
            // labelGap 5, and at 0 otherwise.
            var minimumEdgeGap = copyLabelsToPorts ? 15 - this.labelGap : 0.0;
            var borderLine = new BorderLine(double.MinValue, double.MaxValue, minimumEdgeGap);

            // One pass per placement group, AtSource, AtCenter, Anywhere and AtTarget, taken in
            // reverse order for a reversed edge, so each group's stack starts after the previous
            // group's.
            for (var i = 0; i < indices.Length; ++i)
            {
                var colIndex = reversed ? indices[indices.Length - 1 - i] : indices[i];

                labelsL1.Clear();
                labelsR1.Clear();
                labelsC1.Clear();

                // but cope with reversed too
                foreach (var ec in execs)
                {
                    var isReversed = this.IsOnReversedSide(ec, edge, reversed, portAssignment, context);

                    // only for adopted labels
                    if (this.assignedArrowLabels.JYr(ec))
                    {
                        continue;
                    }

                    var elp = ec.pQF;
                    // A label joins only the pass whose group equals its placement after
                    // GetPlacementIndex has turned the full flag set into Anywhere.
                    if (HierarchicalEdgeLabelHandler.GetPlacementIndex(elp) != colIndex)
                    {
                        continue;
                    }

                    if (elp.AllowsOnEdge())
                    {
                        labelsC1.Add(ec);
                    }
                    else if (elp.AllowsLeftOfEdge() ^ isReversed)
                    {
                        labelsL1.Add(ec);
                    }
                    else
                    {
                        labelsR1.Add(ec);
                    }
                }

                // Horizontal offsets within the dummy: labelsL1 entries start at maxWidth1 plus
                // their side distance, labelsR1 entries end their side distance before maxWidth1,
                // and on-edge labels are centered on maxWidth1. E.g. maxWidth1 20, width 30 and
                // distance 4 give 24, -14 and 5.
                for (var j = 0; j < labelsL1.Count; ++j)
                {
                    var ec = labelsL1[j];
                    ec.mQv(maxWidth1 + HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec), 0);
                    this.StackLabel(ec, borderLine);
                }
                for (var j = 0; j < labelsR1.Count; ++j)
                {
                    var ec = labelsR1[j];
                    ec.mQv(maxWidth1 - ec.Width - HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec), 0);
                    this.StackLabel(ec, borderLine);
                }
                for (var j = 0; j < labelsC1.Count; ++j)
                {
                    var ec = labelsC1[j];
                    ec.mQv(maxWidth1 - ec.Width * 0.5, 0);
                    this.StackLabel(ec, borderLine);
                }
                // The border line is reset to span the full x range at its current maximum, so the
                // next group starts after everything already stacked, whether or not the boxes
                // overlap horizontally.
                borderLine.SetValue(double.MinValue, double.MaxValue, borderLine.MaxValue);
            }

            // Final size: width maxWidthL + maxWidth1, height the stack depth plus 15 with port
            // copies. E.g. widths 20 and 25 with depth 60 and no copies give 45 x 60.
            var padding = copyLabelsToPorts ? 15 : 0;
            var newSize = borderLine.MaxValue + padding;
            ghostNode.Layout.SetSize(maxWidthL + maxWidth1, newSize);
            // Ports sit on the line x = maxWidth1 measured from the node's left, expressed as
            // center-relative offsets at the top and bottom. With maxWidthL 20, maxWidth1 25 and
            // height 60 the offsets are (2.5, -30) and (2.5, 30).
            var pp1 = new PointD(maxWidth1 - (maxWidthL + maxWidth1) * 0.5, -newSize * 0.5);
            ghostNode.FirstInEdge.TargetPortOffset = pp1;
            var pp2 = new PointD(maxWidth1 - (maxWidthL + maxWidth1) * 0.5, newSize * 0.5);
            ghostNode.FirstOutEdge.SourcePortOffset = pp2;
        }

        /// <summary>
        /// Gives every dummy in nodeLabelMapping the size of its stacked labels and moves its ports
        /// onto the edge line inside it. Unlike ResizeGhostNode it keeps arrow-assigned labels,
        /// tolerates a missing in- or out-edge, and also moves the port of a same-layer edge at
        /// recursive-edge bends.
        /// </summary>
        private void ResizeLabelNodes(LayoutGraph graph, HierarchicalLayoutContext context, BusBundleHandler portAssignment)
        {
            IList<EQJ> labelsL = new List<EQJ>(10);
            IList<EQJ> labelsR = new List<EQJ>(10);
            IList<EQJ> lablesC = new List<EQJ>(10);

            foreach (var node in graph.Nodes)
            {
                var labels = this.nodeLabelMapping[node];
                if (labels == null)
                {
                    continue;
                }

                var nodeContext = context.GetNodeContext(node);

                var lablesArray = labels.ToArray();

                var assocEdge = nodeContext.AssociatedEdge;
                if (assocEdge == null)
                {
                    // Every label dummy comes from a bend chain, so a missing associated edge
                    // stops the layout with an exception instead of sizing the node blindly.
                    throw new System.InvalidOperationException("labelDummyAssociatedEdge == null: Cannot be!!!");
                }

                var reversed = context.GetEdgeContext(assocEdge).Reversed;

                //proxy and label layer use center node, so change reversal to have normal placements
                if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                {
                    // For a recursive-edge bend, the reversal of the neighbouring regular bend's
                    // edge, reached through the node's first edge, replaces the associated edge's
                    // reversal.
                    var nextBend = node.FirstEdge;
                    var nextBendNodeContext = context.GetNodeContext(nextBend.Opposite(node));
                    if (nextBendNodeContext.Type == HierarchicalLayoutNodeType.Bend)
                    {
                        var nextBendEdgeContext = context.GetEdgeContext(nextBendNodeContext.AssociatedEdge);
                        reversed = nextBendEdgeContext.Reversed;
                    }
                }

                var copyLabelsToPorts = labelHandler.fHb() && labelHandler.tKY(HierarchicalLayout.GetOriginalEdge(assocEdge, context));

                var maxWidthL = 0.0;
                var maxWidth1 = 0.0;
                var maxWidthC = 0.0;

                // Store all labels and sort them regarding to their edge side
                for (var i = 0; i < lablesArray.Length; ++i)
                {
                    var ec = lablesArray[i];
                    var isReversed = this.IsOnReversedSide(ec, assocEdge, reversed, portAssignment, context);

                    var dir = isReversed ? Direction.Up : Direction.Down;
                    this.parentFilter.MemorizeLabel(graph, ec, dir);

                    var elp = ec.pQF;
                    if (!this.thicknessAdjustedLabels.JYr(ec))
                    {
                        this.thicknessAdjustedLabels.hYP(ec);
                        HierarchicalEdgeLabelHandler.y7LI(elp, assocEdge, context);
                    }

                    if (elp.AllowsOnEdge())
                    {
                        maxWidthC = System.Math.Max(maxWidthC, ec.Width);
                    }
                    else if (elp.AllowsLeftOfEdge() ^ isReversed)
                    {
                        maxWidthL = System.Math.Max(maxWidthL, ec.Width + HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec));
                    }
                    else
                    {
                        maxWidth1 = System.Math.Max(maxWidth1, ec.Width + HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec));
                    }
                }

                //special handling for center labels
                if (maxWidthC > maxWidthL * 2)
                {
                    maxWidthL = maxWidthC / 2;
                }

                if (maxWidthC > maxWidth1 * 2)
                {
                    maxWidth1 = maxWidthC / 2;
                }

                // we are still dealing with a rotate -90 with respect to the elementary layer creation
                var indices = new[]
                {
                    LabelAlongEdgePlacements.AtSource, LabelAlongEdgePlacements.AtCenter,
                    LabelAlongEdgePlacements.Anywhere, LabelAlongEdgePlacements.AtTarget
                };

                var minimumEdgeGap = copyLabelsToPorts ? 15 - this.labelGap : 0.0;
                var borderLine = new BorderLine(double.MinValue, double.MaxValue, minimumEdgeGap);

                // The group order and border-line stacking follow ResizeGhostNode exactly, so both
                // kinds of dummies get the same label arrangement.
                for (var i = 0; i < indices.Length; ++i)
                {
                    var colIndex = reversed ? indices[indices.Length - 1 - i] : indices[i];

                    labelsL.Clear();
                    labelsR.Clear();
                    lablesC.Clear();

                    for (var j = 0; j < lablesArray.Length; ++j)
                    {
                        var ec = lablesArray[j];
                        var isReversed = this.IsOnReversedSide(ec, assocEdge, reversed, portAssignment, context);
                        var elp = ec.pQF;
                        if (HierarchicalEdgeLabelHandler.GetPlacementIndex(elp) != colIndex)
                        {
                            continue;
                        }

                        if (elp.AllowsOnEdge())
                        {
                            lablesC.Add(ec);
                        }
                        else if (elp.AllowsLeftOfEdge() ^ isReversed)
                        {
                            labelsL.Add(ec);
                        }
                        else
                        {
                            labelsR.Add(ec);
                        }
                    }

                    for (var j = 0; j < labelsL.Count; ++j)
                    {
                        var ec = labelsL[j];
                        ec.mQv(maxWidth1 + HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec), 0);
                        this.StackLabel(ec, borderLine);
                    }
                    for (var j = 0; j < labelsR.Count; ++j)
                    {
                        var ec = labelsR[j];
                        ec.mQv(maxWidth1 - ec.Width - HierarchicalEdgeLabelHandler.GetSideLabelDistance(ec), 0);
                        this.StackLabel(ec, borderLine);
                    }
                    for (var j = 0; j < lablesC.Count; ++j)
                    {
                        var ec = lablesC[j];
                        ec.mQv(maxWidth1 - ec.Width * 0.5, 0);
                        this.StackLabel(ec, borderLine);
                    }
                    borderLine.SetValue(double.MinValue, double.MaxValue, borderLine.MaxValue);
                }
                var padding = copyLabelsToPorts ? 15 : 0;
                var newSize = borderLine.MaxValue + padding;
                node.Layout.SetSize(maxWidthL + maxWidth1, newSize);
                var pp1 = new PointD(maxWidth1 - (maxWidthL + maxWidth1) * 0.5, -newSize * 0.5);
                // The null checks cover dummies at chain ends, such as a recursive-edge bend
                // without an outgoing edge.
                if (node.FirstInEdge != null)
                {
                    node.FirstInEdge.TargetPortOffset = pp1;
                }
                var pp2 = new PointD(maxWidth1 - (maxWidthL + maxWidth1) * 0.5, newSize * 0.5);
                if (node.FirstOutEdge != null)
                {
                    node.FirstOutEdge.SourcePortOffset = pp2;
                }

                // A recursive-edge bend also carries a same-layer edge. That edge gets the bottom
                // offset when it leaves this node and the top offset when it enters, matching the
                // chain's own ports.
                if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                {
                    var sameLayerCell = nodeContext.FirstSameLayerEdgeCell;
                    if (sameLayerCell != null)
                    {
                        var sameLayerEdge = sameLayerCell.Info;
                        if (sameLayerEdge.Source == node)
                        {
                            sameLayerEdge.SourcePortOffset = pp2;
                        }
                        else
                        {
                            sameLayerEdge.TargetPortOffset = pp1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determine the side of the label on a label dummy, relative to its associated edge. Takes special edges into
        /// account and respects adopted side preferences and edge targets.
        /// </summary>
        private bool IsOnReversedSide(EQJ ec, Edge realEdge, bool reversed, BusBundleHandler portAssignment, HierarchicalLayoutContext context)
        {
            // There are three outcomes. Bus edge group labels take the group's direction from
            // isReversedEdgeGroup. Labels mapped to another edge at a source or target group node
            // take that edge's reversal. Every other label follows reversed. E.g. reversed false
            // with a reversed bus group returns true.
            if (portAssignment.isBusEdgeGroup(ec))
            {
                var isSourceSide = portAssignment.isReversedEdgeGroup(ec);
                if (isSourceSide != reversed)
                {
                    return !reversed;
                }
            }
            else if (this.labelToEdge != null && this.labelToEdge.ContainsKey(ec))
            {
                var sgs = context.GetNodeContext(realEdge.Source).Type == HierarchicalLayoutNodeType.SourceGroupNode
                       || context.GetNodeContext(realEdge.Target).Type == HierarchicalLayoutNodeType.TargetGroupNode;
                if (sgs)
                {
                    var correspondingEdge = this.labelToEdge[ec];
                    if (correspondingEdge != realEdge && context.GetEdgeContext(correspondingEdge).Reversed != reversed)
                    {
                        return !reversed;
                    }
                }
            }
            return reversed;
        }

        internal static void y7LI(EdgeLabelPreferredPlacement elp, Edge underEdge, HierarchicalLayoutContext context)
        {
            // only used to compute offset: this is relative to edge thickness
            elp.DistanceToEdge += context.GetEdgeContext(underEdge).Thickness * 0.5;
        }

        /// <summary>
        /// Retrieves all edge labels assigned to a given edge.
        /// </summary>
        /// <returns><see langword="null"/> or an array of labels.</returns>
        public EQJ[] Y7LZ(LayoutGraph graph, Edge edge)
        {
            // Includes labels already handled through R7LU.
            return this.o7Ls(graph, edge, true);
        }

        /// <summary>
        /// Returns all edge labels assigned to a given edge and retrievable from a model referenced by a given layout
        /// graph. If <code>false</code> is delivered as third argument, edge labels that have already been handled
        /// are not part of the returned array.
        /// </summary>
        /// <returns><see langword="null"/> or an array of labels.</returns>
        public EQJ[] o7Ls(LayoutGraph graph, Edge edge, bool includeAdoptedNodeLabels)
        {
            // Returns null when there is no label data or no array for the edge.
            var labelMapping = this.x7Lt(graph);
            if (labelMapping == null)
            {
                return null;
            }

            var labels = labelMapping[edge];
            if (labels == null)
            {
                return null;
            }

            // With includeAdoptedNodeLabels true, the array from the label data is returned as it
            // is.
            if (includeAdoptedNodeLabels)
            {
                return labels;
            }
            else
            {
                //scan all labels
                var stack = new YList<EQJ>();
                for (var i = 0; i < labels.Length; i++)
                {
                    var lab = labels[i];
                    if (!this.r7Ln(lab))
                    {
                        stack.Add(lab);
                    }
                }

                if (stack.Count == 0)
                {
                    //nothing found
                    return null;
                }
                var arx = new EQJ[stack.Count];
                for (var i = 0; i < arx.Length; i++)
                {
                    arx[i] = stack.Pop();
                }

                return arx;
            }
        }

        /// <summary>
        /// Return the labels from the map for a single node.
        /// </summary>
        /// <returns><c>null</c> or a list of labels</returns>
        private static EQJ[] GetNodeLabels(Node node, IMapper<Node, List<EQJ>> nodeLabelMapping)
        {
            var labels = nodeLabelMapping[node];
            // The list is copied into a new array, and a node without an entry gives null.
            return labels != null ? labels.ToArray() : null;
        }

        /// <summary>
        /// Determines whether we are required to work at all.
        /// </summary>
        private bool HasLabels(LayoutGraph graph)
        {
            // do we have any label?
            if (this.x7Lt(graph) == null)
            {
                return false;
            }

            return true;
        }

        internal void G7LC(LayoutGraph graph)
        {
            // For every node with arrow labels, S7NF runs on each NodeArrowLabel and its label is
            // then passed to J7Lq. The lookup goes through GetHandler, so a handler must be
            // registered for the graph.
            foreach (var node in graph.Nodes)
            {
                var arrowLabels = HierarchicalEdgeLabelHandler.GetCachedNodeArrowLabels(node, graph);
                if (arrowLabels == null || CollectionOps.IsNullOrEmpty(arrowLabels))
                {
                    continue;
                }

                foreach (var side in arrowLabels)
                {
                    side.S7NF();
                    this.J7Lq(graph, side.x7N4());
                }
            }
        }

        public void L7L4(LayoutGraph graph)
        {
            // Treats VQt and iQk as offsets from the node's current center. E.g. center (100, 50)
            // with offsets (-10, 20) gives (90, 70).
            foreach (var node in graph.Nodes)
            {
                var lhObjects = this.k7LH(node);
                if (lhObjects == null)
                {
                    continue;
                }

                var nodeCenter = node.Layout.Center;
                foreach (var o in lhObjects)
                {
                    var edgeLabel = (EQJ)o;
                    var tx = edgeLabel.VQt();
                    var ty = edgeLabel.iQk();

                    edgeLabel.mQv(nodeCenter.X + tx, nodeCenter.Y + ty);
                }
            }
        }

        public void b7Lz(LayoutGraph graph)
        {
            // Passes every label of the node's g7U3 updates to J7Lq, node by node. Nothing happens
            // without translator label data.
            if (!this.HasLabels(graph))
            {
                return;
            }

            foreach (var node in graph.Nodes)
            {
                var lhObjects = this.k7LH(node);
                if (lhObjects == null)
                {
                    continue;
                }

                foreach (var o in lhObjects)
                {
                    var edgeLabel = (EQJ)o;
                    this.J7Lq(graph, edgeLabel);
                }
            }
        }

        /// <summary>
        /// Last step for label dummies. Each label is moved by its dummy's top-left corner and
        /// passed to J7Lq, the dummy collapses to a point on its edge line, and finally the
        /// inserted label layers are removed and nodeLabelMapping is disposed.
        /// </summary>
        public void Q7md(LayoutGraph graph, HierarchicalLayoutContext context, IList<HierarchicalLayoutLayer> labelLayers)
        {
            if (!this.HasLabels(graph))
            {
                return;
            }

            // The R7mP registration is removed first, so D7LO can no longer reach the map that is
            // disposed below.
            graph.Context.Remove(HierarchicalEdgeLabelHandler.R7mP);

            // o7Oy yields a node-keyed map for dummy heights. When it is null, no heights are
            // recorded.
            var copyLabelsToPorts = this.labelHandler.o7Oy();

            foreach (var node in graph.Nodes)
            {
                var labels = HierarchicalEdgeLabelHandler.GetNodeLabels(node, this.nodeLabelMapping);
                if (labels == null || labels.Length == 0)
                {
                    continue;
                }

                var assocEdge = context.GetNodeContext(node).AssociatedEdge;
                if (assocEdge == null)
                {
                    throw new System.InvalidOperationException("realEdge == null: Cannot be!!!");
                }

                var layout = node.Layout;
                var newX = layout.X;
                var newY = layout.Y;
                for (var i = 0; i < labels.Length; i++)
                {
                    var lab = labels[i];
                    if (this.assignedArrowLabels.JYr(lab)) //already removed from real port
                    {
                        continue;
                    }

                    //move it to its final position
                    lab.mQv(lab.VQt() + newX, lab.iQk() + newY);
                    this.J7Lq(graph, lab);
                }

                // The crossing point of the edge: the x of the incoming edge's target port, or the
                // outgoing edge's source port when there is no incoming edge, with the dummy's
                // center y. Both are read before SetSize changes the layout.
                var oldX = node.FirstInEdge != null ? node.FirstInEdge.TargetPortLocation.X : node.FirstOutEdge.SourcePortLocation.X;
                var oldY = node.Layout.CenterY;
                if (copyLabelsToPorts != null &&
                    this.labelHandler.fHb() &&
                    this.labelHandler.tKY(HierarchicalLayout.GetOriginalEdge(assocEdge, context)))
                {
                    // The reserved height is stored under the node before the size is cleared, for
                    // the port-copy handling.
                    copyLabelsToPorts[node] = layout.Height;
                }

                // With zero size the dummy becomes a plain bend point, and the port offsets below
                // return to its center.
                layout.SetSize(0, 0);

                //reset the ports to center
                foreach (var edge in node.OutEdges)
                {
                    edge.SourcePortOffset = PointD.Origin;
                }
                foreach (var edge in node.InEdges)
                {
                    edge.TargetPortOffset = PointD.Origin;
                }

                // The position must be changed AFTER we have changed the size, otherwise the size change
                // messes up the position we have set here.
                layout.SetLocation(oldX, oldY);
            }

            // The layers inserted by b7L9 are removed again from the context.
            foreach (var layer in labelLayers)
            {
                context.RemoveLayer(layer.Index);
            }

            // The map is disposed last because the loop above still reads it.
            graph.DisposeDataMap(this.nodeLabelMapping);
        }

        /// <summary>
        /// Determines whether the labels of a given self-loop are placed on a horizontal segment.
        /// </summary>
        internal bool Y7mW(Edge edge, PointD[] pp, HierarchicalLayoutContext context)
        {
            // Returns false only for a self-loop whose first segment is horizontal and that either
            // uses orthogonal style with 3 segments or octilinear or polyline style with 5
            // segments. In every other case it returns true. A7mg places on vertical segments when
            // this is false.
            var first = GraphPathHelpers.GetSegmentAt(pp, 0);
            var pathCount = GraphPathHelpers.GetCount(pp);

            var causesProblems = HierarchicalEdgeLabelHandler.UsesNonOrthogonalSelfLoopStyle(edge, context);
            if (edge.SelfLoop &&
                first.IsHorizontal(1e-08)
                && (causesProblems || pathCount == 3))
            {
                return causesProblems && pathCount != 5;
            }
            return true;
        }

        private static bool UsesNonOrthogonalSelfLoopStyle(Edge edge, HierarchicalLayoutContext context)
        {
            // Only the octilinear and polyline self-loop styles count. An edge without a
            // descriptor is treated as orthogonal.
            var descriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            if (descriptor != null)
            {
                var selfLoopStyle = descriptor.RoutingStyleDescriptor.SelfLoopRoutingStyle;
                return selfLoopStyle == RoutingStyle.Octilinear ||
                       selfLoopStyle == RoutingStyle.Polyline;
            }

            return false;
        }

        /// <summary>
        /// Places the unhandled labels of each self-loop. Searching forward from the second
        /// segment, the first fitting segment gets the non-target labels. Searching backward from
        /// the second-to-last, the first fitting one gets the target labels. Horizontal segments
        /// fit when Y7mW is true, vertical ones otherwise.
        /// </summary>
        public void A7mg(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            foreach (var edge in graph.Edges)
            {
                if (!edge.SelfLoop)
                {
                    continue;
                }

                var assocLabels = this.o7Ls(graph, edge, false);
                if (assocLabels == null || assocLabels.Length == 0)
                {
                    continue;
                }

                var sections = GraphPathHelpers.GetPathPoints(edge);
                var pathCount = GraphPathHelpers.GetCount(sections);

                var nonDegraded = this.Y7mW(edge, sections, context);

                // Paths with fewer than 3 segments get no placement here, but their labels are
                // still passed to J7Lq below.
                if (pathCount >= 3)
                {
                    //forward
                    for (var i = 1; i < pathCount - 1; i++)
                    {
                        var current = GraphPathHelpers.GetSegmentAt(sections, i);
                        if (current.IsHorizontal(1e-08) && nonDegraded)
                        {
                            this.PlaceHorizontalLabels(graph, edge, context, current, assocLabels, true, true, false);
                            break;
                        }

                        if (current.IsVertical(1e-08) && !nonDegraded)
                        {
                            this.PlaceVerticalLabels(current, assocLabels, true);
                            break;
                        }
                    }

                    //backward
                    for (var i = pathCount - 2; i > 0; i--)
                    {
                        var current = GraphPathHelpers.GetSegmentAt(sections, i);
                        if (current.IsHorizontal(1e-08) && nonDegraded)
                        {
                            this.PlaceHorizontalLabels(graph, edge, context, current, assocLabels, false, false, false);
                            break;
                        }

                        if (current.IsVertical(1e-08) && !nonDegraded)
                        {
                            this.PlaceVerticalLabels(current, assocLabels, false);
                            break;
                        }
                    }
                }

                for (var i = 0; i < assocLabels.Length; i++)
                {
                    var playLabel = assocLabels[i];
                    this.J7Lq(graph, playLabel);
                }
            }
        }

        private bool IsSpecialPath(PointD[] coords, bool internCall)
        {
            // The path is special with 3 segments, or with internCall and 5 segments whose middle
            // one is vertical, and in both cases the first and last segments must be horizontal.
            // E.g. 4 points forming a horizontal, vertical, horizontal detour qualify.
            var count = coords.Length - 1;
            if (count == 3 || (internCall && count == 5 && GraphPathHelpers.GetSegmentAt(coords, 2).IsVertical(1e-08)))
            {
                var first = GraphPathHelpers.GetSegmentAt(coords, 0);
                var last = GraphPathHelpers.GetSegmentAt(coords, count - 1);
                return first.IsHorizontal(1e-08) && last.IsHorizontal(1e-08);
            }
            return false;
        }

        /// <summary>
        /// Places the unhandled labels of same-layer edges, layer by layer. Non-target labels go on
        /// the first horizontal segment after the first one, and target labels on the last
        /// horizontal segment before the final one. For special paths, the very first and last
        /// segments are used instead.
        /// </summary>
        public void H7mX(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            foreach (var layer in context.Layers)
            {
                for (var current = layer.SameLayerEdges.FirstCell; current != null; current = current.Next)
                {
                    var edge = current.Info;

                    var ec = context.GetEdgeContext(edge);
                    var labels = this.o7Ls(graph, edge, false);
                    if (labels == null || labels.Length == 0)
                    {
                        continue;
                    }

                    var sections = GraphPathHelpers.GetPathPoints(edge);

                    var routingStyle = ec.EdgeDescriptor.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle;
                    // Any style other than orthogonal enables the 5-segment case of IsSpecialPath.
                    var useOctilinear = routingStyle != RoutingStyle.Orthogonal;
                    var special = this.IsSpecialPath(sections, useOctilinear);

                    //source
                    if (special)
                    {
                        this.PlaceHorizontalLabels(graph, edge, context, GraphPathHelpers.GetSegmentAt(sections, 0), labels, true, false, ec.Reversed);
                    }
                    else
                    {
                        for (var i = 1; i < GraphPathHelpers.GetCount(sections); i++)
                        {
                            var segment = GraphPathHelpers.GetSegmentAt(sections, i);
                            if (segment.IsHorizontal(1e-08))
                            {
                                this.PlaceHorizontalLabels(graph, edge, context, segment, labels, true, true, ec.Reversed);
                                break;
                            }
                        }
                    }

                    //target
                    if (special)
                    {
                        this.PlaceHorizontalLabels(graph, edge, context, GraphPathHelpers.GetSegmentAt(sections, GraphPathHelpers.GetCount(sections) - 1), labels, false, true, ec.Reversed);
                    }
                    else
                    {
                        for (var i = GraphPathHelpers.GetCount(sections) - 2; i >= 0; i--)
                        {
                            var segment = GraphPathHelpers.GetSegmentAt(sections, i);
                            if (segment.IsHorizontal(1e-08))
                            {
                                this.PlaceHorizontalLabels(graph, edge, context, segment, labels, false, false, ec.Reversed);
                                break;
                            }
                        }
                    }

                    // Every label of the edge goes to J7Lq, including labels for which no
                    // horizontal segment was found.
                    for (var i = 0; i < labels.Length; i++)
                    {
                        var playLabel = labels[i];
                        this.J7Lq(graph, playLabel);
                    }
                }
            }
        }

        /// <summary>
        /// Stacks labels along a vertical segment. Forward calls place non-target labels from the
        /// segment's start, and backward calls place target labels from its end. Left and right
        /// labels keep separate running positions, LminYY and RminYY. On-edge labels and each
        /// change of placement group move both positions to the farther one.
        /// </summary>
        private void PlaceVerticalLabels(LineSegment ls, EQJ[] labels, bool inverted2forward)
        {
            var p1 = ls.FirstEndPoint;
            var p2 = ls.SecondEndPoint;

            // Sorting a copy leaves the caller's array order unchanged.
            var orderedLabels = new EQJ[labels.Length];
            for (var i = 0; i < labels.Length; i++)
            {
                orderedLabels[i] = labels[i];
            }

            this.SortLabels(orderedLabels, false);

            var place = ls.DeltaY > 0 ? Direction.Down : Direction.Up;
            var posTexts = (place == Direction.Down && inverted2forward)
                        || (place == Direction.Up && !inverted2forward);

            var x = p1.X;
            // The first label keeps edgeGap from the starting end. E.g. a segment from y 100 to 40
            // with edgeGap 10, forward: place is Up, posTexts is false, and the stack starts at 90
            // and grows toward smaller y.
            var LminY = posTexts ? System.Math.Min(p1.Y, p2.Y) + this.edgeGap : System.Math.Max(p1.Y, p2.Y) - this.edgeGap;

            var LminYY = LminY;
            var RminYY = LminY;
            LabelAlongEdgePlacements? lastM = null;
            // Forward calls walk the sorted labels from the front, backward calls from the back.
            var startIndex = inverted2forward ? 0 : orderedLabels.Length - 1;
            for (var i = startIndex; inverted2forward ? i < orderedLabels.Length : i >= 0; i += inverted2forward ? 1 : -1)
            {
                var l = orderedLabels[i];

                var elp = l.pQF;

                // A new placement group starts where the farther of the two side stacks ended, so
                // stacks of different groups never interleave.
                if (lastM != elp.PlacementAlongEdge)
                {
                    //it is not the same side anymore
                    var dd = posTexts ? System.Math.Max(LminYY, RminYY) : System.Math.Min(LminYY, RminYY);
                    RminYY = dd;
                    LminYY = dd;
                    //prepare for next label side
                    lastM = elp.PlacementAlongEdge;
                }

                // Forward passes take labels not at the target and backward passes take only
                // target labels. Skipped labels still trigger the group change above.
                if ((inverted2forward && elp.AllowsTargetPort()) || (!inverted2forward && !elp.AllowsTargetPort()))
                {
                    continue;
                }

                var lWidth = l.Width;
                var lHeight = l.Height;
                if (elp.AllowsLeftOfEdge() || elp.AllowsRightOfEdge())
                {
                    if (this.UsesLeftSide(elp, place))
                    {
                        //if the place is at channel's top and the labeling is descending or vice versa
                        //we use Left - Right reserved heights respectively
                        //to consume less height
                        //LminYY will always mark the top or bottom (at a certain moment)
                        //that is not harmed by the swaps
                        var yy = posTexts ? LminYY : LminYY - lHeight;
                        // Left stack: the label ends its side distance before x. With posTexts
                        // false it is first moved back by its own height.
                        l.mQv(x - lWidth - HierarchicalEdgeLabelHandler.GetSideLabelDistance(l), yy);
                        LminYY += (lHeight + this.labelGap) * (posTexts ? 1 : -1);
                    }
                    else
                    {
                        var yy = posTexts ? RminYY : RminYY - lHeight;
                        // Right stack: the label starts its side distance after x.
                        l.mQv(x + HierarchicalEdgeLabelHandler.GetSideLabelDistance(l), yy);
                        RminYY += (lHeight + this.labelGap) * (posTexts ? 1 : -1);
                    }
                }
                else
                {
                    // On-edge labels are centered on x, start beyond both side stacks, and then
                    // move both stacks to the same position.
                    var yy = posTexts ? System.Math.Max(LminYY, RminYY) : System.Math.Min(LminYY, RminYY) - lHeight;
                    l.mQv(x - lWidth * 0.5, yy);

                    yy += posTexts ? lHeight + this.labelGap : -this.labelGap;

                    RminYY = LminYY = yy;
                }
            }
        }

        private void SortLabels(EQJ[] ar, bool horizontal)
        {
            // A true flag selects reverseComparer, which flips the whole order. StableSort keeps
            // the input order of labels that compare equal.
            if (horizontal)
            {
                ArrayOps.StableSort(ar, HierarchicalEdgeLabelHandler.reverseComparer.Compare);
            }
            else
            {
                ArrayOps.StableSort(ar, HierarchicalEdgeLabelHandler.forwardComparer.Compare);
            }
        }

        private void SortLabelList(IList<EQJ> list, bool horizontal)
        {
            if (horizontal)
            {
                ListHelpers.StableSort(list, HierarchicalEdgeLabelHandler.reverseComparer);
            }
            else
            {
                ListHelpers.StableSort(list, HierarchicalEdgeLabelHandler.forwardComparer);
            }
        }

        /// <summary>
        /// Horizontal counterpart of PlaceVerticalLabels with x and y swapped. It also takes the
        /// edge's reversal into account, widens inner tabular edges, and can report port locations
        /// to the label handler. useminY and the segment direction together pick the end where the
        /// stack starts.
        /// </summary>
        private void PlaceHorizontalLabels(
            LayoutGraph graph,
            Edge edge,
            HierarchicalLayoutContext context,
            LineSegment ls,
            EQJ[] labels,
            bool inverted2forward,
            bool useminY,
            bool reversed
        )
        {
            var p1 = ls.FirstEndPoint;
            var p2 = ls.SecondEndPoint;

            var orderedLabels = new EQJ[labels.Length];
            for (var i = 0; i < labels.Length; i++)
            {
                orderedLabels[i] = labels[i];
            }

            // The sort order follows the edge's reversal here, not the segment's direction.
            this.SortLabels(orderedLabels, reversed);

            // placeform is the segment's direction, mirrored for reversed edges. E.g. DeltaX > 0
            // gives Right, or Left when reversed.
            Direction placeform;
            if (reversed)
            {
                placeform = ls.DeltaX > 0 ? Direction.Left : Direction.Right;
            }
            else
            {
                placeform = ls.DeltaX > 0 ? Direction.Right : Direction.Left;
            }

            // posH true means labels grow toward larger x from the smaller-x end. E.g. a forward
            // edge on a left-to-right segment with useminY true gives placeform Right and posH
            // true.
            bool posH; // position the labels along the x-axis from left to right?
            if (reversed)
            {
                posH = ((placeform == Direction.Left) && useminY) ||
                        ((placeform == Direction.Right) && !useminY);
            }
            else
            {
                posH = ((placeform == Direction.Right) && useminY) ||
                        ((placeform == Direction.Left) && !useminY);
            }

            Edge origEdge = null;
            var copyLabelsToPorts = false;
            if (labelHandler.fHb())
            {
                origEdge = HierarchicalLayout.GetOriginalEdge(edge, context);
                copyLabelsToPorts = labelHandler.tKY(origEdge);
            }

            // Port copies add 15 beyond edgeGap at the starting end.
            var minimumEdgeGap = copyLabelsToPorts ? 15 : 0;
            var varY = p1.Y;

            var lrMaxValues = new double[2];

            // B7mA measures the width this edge's labels need along the segment. The width is used
            // only for the tabular widening below.
            var requiredSize = this.B7mA(
                graph,
                edge,
                AxisOrientation.Horizontal,
                lrMaxValues,
                true,
                posH,
                context);

            var LminX = posH
                ? System.Math.Min(p1.X, p2.X) + this.edgeGap + minimumEdgeGap
                : System.Math.Max(p1.X, p2.X) - this.edgeGap - minimumEdgeGap;

            // For an inner tabular edge whose segment is shorter than that width, the start moves
            // outward by half the shortfall. E.g. a need of 80 on a 60 segment moves it by 10.
            if (this.centerLabelStorage != null && this.centerLabelStorage.IsInnerTabularEdge(edge, context) && ls.Length() < requiredSize.Width)
            {
                var difference = (requiredSize.Width - ls.Length()) * 0.5;
                if (posH)
                {
                    LminX -= difference;
                }
                else
                {
                    LminX += difference;
                }
            }

            var LminXX = LminX;
            var RminXX = LminX;
            // LOright decides the direction of iteration: front to back when inverted2forward
            // equals useminY, back to front otherwise.
            var LOright = inverted2forward ? useminY : !useminY;

            LabelAlongEdgePlacements? lastM = null;

            var startIndex = LOright ? 0 : orderedLabels.Length - 1;
            for (var i = startIndex; LOright ? i < orderedLabels.Length : i >= 0; i += (LOright) ? 1 : -1)
            {
                var c = orderedLabels[i];
                var elp = c.pQF;
                if (lastM != elp.PlacementAlongEdge)
                { //it is not the same side anymore
                    var dd = posH ? System.Math.Max(LminXX, RminXX) : System.Math.Min(LminXX, RminXX);
                    RminXX = dd;
                    LminXX = dd;
                    //prepare for next label side
                    lastM = elp.PlacementAlongEdge;
                }

                if ((inverted2forward && elp.AllowsTargetPort()) || (!inverted2forward && !elp.AllowsTargetPort()))
                {
                    continue;
                }

                var cWide = c.Width;
                var cHigh = c.Height;
                if (elp.AllowsLeftOfEdge() || elp.AllowsRightOfEdge())
                {
                    if (this.UsesLeftSide(elp, placeform))
                    {
                        //if the place is at channel's top and the labeling is descending or vice versa
                        //we use Left - Right reserved widths respectively
                        //to consume less height
                        //LminXX will always mark the top or bottom (at a certain moment)
                        //that is not harmed by the swaps
                        var xx = posH ? LminXX : LminXX - cWide;
                        // Left-stack labels end their side distance before the segment's y,
                        // right-stack labels start their side distance after it, and on-edge
                        // labels are centered on it.
                        c.mQv(xx, varY - cHigh - HierarchicalEdgeLabelHandler.GetSideLabelDistance(c));
                        LminXX += (cWide + this.labelGap) * (posH ? 1 : -1);
                    }
                    else
                    {
                        var xx = posH ? RminXX : RminXX - cWide;
                        c.mQv(xx, varY + HierarchicalEdgeLabelHandler.GetSideLabelDistance(c));
                        RminXX += (cWide + this.labelGap) * (posH ? 1 : -1);
                    }
                }
                else
                {
                    var xx = posH ? System.Math.Max(LminXX, RminXX) : System.Math.Min(LminXX, RminXX) - cWide;
                    c.mQv(xx, varY - cHigh * 0.5);
                    xx += posH ? cWide + this.labelGap : -labelGap;
                    RminXX = LminXX = xx;
                }

                // Without port copies there is nothing more to do for this label.
                if (!copyLabelsToPorts)
                {
                    continue;
                }

                // With port copies, yHK receives the stack start and the current stack end on the
                // segment's y after every placed label.
                var sourcePortLocation = new PointD(LminX, varY);
                this.labelHandler.yHK(origEdge, sourcePortLocation);

                var targetPortLocation = new PointD(posH ? System.Math.Max(LminXX, RminXX) : System.Math.Min(LminXX, RminXX), varY);
                this.labelHandler.yHK(origEdge, targetPortLocation);
            }
        }

        private bool UsesLeftSide(EdgeLabelPreferredPlacement elp, Direction placeform)
        {
            // Left-of-edge labels use the left stack when the direction is Up or Right, and
            // right-of-edge labels when it is Down or Left. E.g. a right-of-edge label on a
            // leftward segment uses the left stack.
            return elp.AllowsLeftOfEdge() && (placeform == Direction.Up || placeform == Direction.Right) || elp.AllowsRightOfEdge() && (placeform == Direction.Down || placeform == Direction.Left);
        }

        /// <summary>
        /// Exposes centerPlacementDeterminesBendPositions, which b7L9 consults when deciding
        /// whether bend segments need label layers.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool I7me()
        {
            return this.centerPlacementDeterminesBendPositions;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void l7mM(bool value)
        {
            this.centerPlacementDeterminesBendPositions = value;
        }

        public SizeD B7mA(LayoutGraph graph, Edge edge, AxisOrientation orientation, double[] sidesLorR, bool edgeBased,
            bool L2R, HierarchicalLayoutContext context)
        {
            // With r7mc as the filter, E7mE measures every unhandled label of the edge.
            return this.E7mE(graph, edge, orientation, sidesLorR, edgeBased, L2R, EdgeLabelPart.r7mc, context);
        }

        /// <summary>
        /// Measures the room that an edge's unhandled labels need, returning a size and writing the
        /// per-side extents into sidesLorR. Labels are grouped by placement along the edge. Side
        /// labels build up on their own side, and on-edge labels on both sides. edgeBased and
        /// orientation choose which quantity accumulates and which is a maximum.
        /// </summary>
        public SizeD E7mE(
            LayoutGraph graph, Edge edge, AxisOrientation orientation,
            double[] sidesLorR, bool edgeBased, bool L2R, EdgeLabelPart sidesFilter,
            HierarchicalLayoutContext context
        )
        {
            const int lix = 0; //LEFT INDEX
            const int rix = 1; //RIGHT INDEX

            var reversed = context.GetEdgeContext(edge).Reversed;
            Direction sideOfEdge;
            // For edge-based measuring, sideOfEdge is the direction along x, mirrored when the
            // edge is reversed. Otherwise it is Down or Up.
            if (edgeBased)
            {
                if (reversed)
                {
                    sideOfEdge = L2R ? Direction.Left : Direction.Right;
                }
                else
                {
                    sideOfEdge = L2R ? Direction.Right : Direction.Left;
                }
            }
            else
            {
                sideOfEdge = L2R ? Direction.Down : Direction.Up;
            }

            // Index lix is the left side and rix the right. lrMaxValues and lrMaxOfWOrHValues hold
            // the two measures per side.
            var lrMaxValues = new double[2];
            var lrMaxOfWOrHValues = new double[2];

            var orderedLabels = this.o7Ls(graph, edge, false);
            if (orderedLabels != null && orderedLabels.Length != 0)
            {
                var edgeCopy = new List<EQJ>();
                for (var i = 0; i < orderedLabels.Length; i++)
                {
                    var preferred = orderedLabels[i].pQF;
                    // I7mk keeps source-port and center labels, K7mq keeps the remaining labels,
                    // and r7mc keeps all of them.
                    if ((sidesFilter == EdgeLabelPart.r7mc)
                        || (sidesFilter == EdgeLabelPart.I7mk && (preferred.AllowsSourcePort() || preferred.AllowsCenter()))
                        || (sidesFilter == EdgeLabelPart.K7mq && (!preferred.AllowsSourcePort() && !preferred.AllowsCenter())))
                    {
                        edgeCopy.Add(orderedLabels[i]);
                        if (!this.thicknessAdjustedLabels.JYr(orderedLabels[i]))
                        {
                            this.thicknessAdjustedLabels.hYP(orderedLabels[i]);
                            HierarchicalEdgeLabelHandler.y7LI(preferred, edge, context);
                        }

                        // Every kept label's side direction is passed to MemorizeLabel, so
                        // measuring also has this effect on the parent filter.
                        this.parentFilter.MemorizeLabel(graph, orderedLabels[i], sideOfEdge);
                    }
                }

                // The reverse comparer is used only for reversed edges measured edge-based.
                this.SortLabelList(edgeCopy, edgeBased && reversed);

                LabelAlongEdgePlacements? last = null;

                foreach (var item in edgeCopy)
                {
                    var preferred = item.pQF;
                    if (last != preferred.PlacementAlongEdge)
                    {
                        // At a group change, the accumulating measure of both sides jumps to the
                        // larger side, so the next group starts after the longer stack.
                        if (edgeBased)
                        {
                            lrMaxValues[lix] = lrMaxValues[rix] = System.Math.Max(lrMaxValues[lix], lrMaxValues[rix]);
                        }
                        else
                        {
                            lrMaxOfWOrHValues[lix] = lrMaxOfWOrHValues[rix] =
                                System.Math.Max(lrMaxOfWOrHValues[lix], lrMaxOfWOrHValues[rix]);
                        }

                        last = preferred.PlacementAlongEdge;
                    }

                    if (preferred.AllowsLeftOfEdge() || preferred.AllowsRightOfEdge())
                    {
                        var inverse = this.UsesLeftSide(preferred, sideOfEdge);
                        var ab = inverse ? lix : rix;
                        var multiplyingIndex = inverse ? lix : rix;
                        // Horizontal: each label's width adds to its side, with labelGap before
                        // every label but the first. When not edge-based, the first label gets its
                        // side distance instead. The height, plus side distance when edge-based,
                        // is a maximum. E.g. widths 30 and 20 with labelGap 5 give 55.
                        if (orientation == AxisOrientation.Horizontal)
                        {
                            if (lrMaxValues[ab] > 0)
                            {
                                lrMaxValues[ab] += this.labelGap;
                            }
                            else if (!edgeBased)
                            {
                                lrMaxValues[ab] += HierarchicalEdgeLabelHandler.GetSideLabelDistance(item);
                            }

                            lrMaxValues[ab] += item.Width;

                            var cm = item.Height;
                            if (edgeBased)
                            {
                                cm += HierarchicalEdgeLabelHandler.GetSideLabelDistance(item);
                            }

                            lrMaxOfWOrHValues[multiplyingIndex] =
                                System.Math.Max(lrMaxOfWOrHValues[multiplyingIndex], cm);
                        }
                        else
                        {
                            // Vertical mirrors the horizontal case: heights accumulate with
                            // labelGap, and widths become a maximum.
                            if (lrMaxOfWOrHValues[multiplyingIndex] > 0)
                            {
                                lrMaxOfWOrHValues[multiplyingIndex] += this.labelGap;
                            }
                            else if (edgeBased)
                            {
                                lrMaxOfWOrHValues[multiplyingIndex] += HierarchicalEdgeLabelHandler.GetSideLabelDistance(item);
                            }
                            lrMaxOfWOrHValues[multiplyingIndex] += item.Height;
                            var cm = item.Width;
                            if (!edgeBased)
                            {
                                cm += HierarchicalEdgeLabelHandler.GetSideLabelDistance(item);
                            }
                            lrMaxValues[ab] = System.Math.Max(lrMaxValues[ab], cm);
                        }
                    }
                    else if (orientation == AxisOrientation.Horizontal)
                    {
                        // Edge-based, an on-edge label adds its full width to both sides and half
                        // its height to each side's maximum. E.g. widths 30 then 20 with labelGap
                        // 5 give 55 on both sides.
                        if (edgeBased)
                        {
                            if (lrMaxValues[lix] > 0)
                            {
                                lrMaxValues[lix] += this.labelGap;
                            }
                            if (lrMaxValues[rix] > 0)
                            {
                                lrMaxValues[rix] += this.labelGap;
                            }
                            lrMaxValues[lix] += item.Width;
                            lrMaxValues[rix] += item.Width;
                            lrMaxOfWOrHValues[lix] = System.Math.Max(lrMaxOfWOrHValues[lix], item.Height * 0.5);
                            lrMaxOfWOrHValues[rix] = System.Math.Max(lrMaxOfWOrHValues[rix], item.Height * 0.5);
                        }
                        else
                        {
                            // Otherwise half the width goes to each side, plus half of labelGap
                            // after the first label. E.g. widths 40 and 20 with labelGap 6 give
                            // 20, then 33 per side.
                            var width = item.Width * 0.5;
                            if (lrMaxValues[lix] > 0 || lrMaxValues[rix] > 0)
                            {
                                width += this.labelGap * 0.5;
                            }

                            lrMaxValues[lix] += width;
                            lrMaxValues[rix] += width;
                            lrMaxOfWOrHValues[lix] = System.Math.Max(lrMaxOfWOrHValues[lix], item.Height);
                            lrMaxOfWOrHValues[rix] = System.Math.Max(lrMaxOfWOrHValues[rix], item.Height);
                        }
                    }
                    else if (edgeBased)
                    {
                        lrMaxValues[lix] = System.Math.Max(lrMaxValues[lix], item.Width);
                        lrMaxValues[rix] = System.Math.Max(lrMaxValues[rix], item.Width);
                        var width = item.Height * 0.5;
                        if (lrMaxOfWOrHValues[lix] > 0
                            || lrMaxOfWOrHValues[rix] > 0)
                        {
                            width += this.labelGap * 0.5;
                        }
                        lrMaxOfWOrHValues[lix] += width;
                        lrMaxOfWOrHValues[rix] += width;
                    }
                    else
                    {
                        lrMaxValues[lix] = System.Math.Max(lrMaxValues[lix], item.Width * 0.5);
                        lrMaxValues[rix] = System.Math.Max(lrMaxValues[rix], item.Width * 0.5);
                        if (lrMaxOfWOrHValues[lix] > 0)
                        {
                            lrMaxOfWOrHValues[lix] += this.labelGap;
                        }
                        if (lrMaxOfWOrHValues[rix] > 0)
                        {
                            lrMaxOfWOrHValues[rix] += this.labelGap;
                        }
                        lrMaxOfWOrHValues[lix] += item.Height;
                        lrMaxOfWOrHValues[rix] += item.Height;
                    }
                }

                // Every non-zero extent gets edgeGap once at the end.
                lrMaxValues[lix] += lrMaxValues[lix] != 0 ? this.edgeGap : 0;
                lrMaxValues[rix] += lrMaxValues[rix] != 0 ? this.edgeGap : 0;
                lrMaxOfWOrHValues[lix] += lrMaxOfWOrHValues[lix] != 0 ? this.edgeGap : 0;
                lrMaxOfWOrHValues[rix] += lrMaxOfWOrHValues[rix] != 0 ? this.edgeGap : 0;
            }

            var copyLabelsToPorts = this.labelHandler.fHb() &&
                                     this.labelHandler.tKY(HierarchicalLayout.GetOriginalEdge(edge, context));

            // Edge-based: the width is the longer stack plus edgeGap again, plus 30 with port
            // copies, and the height is the sum of both sides' cross extents, which also go to
            // sidesLorR. E.g. raw stacks 55 and 40 with edgeGap 10 become 65 and 50, then cSize
            // 75, or 105 with copies.
            if (edgeBased)
            {
                sidesLorR[0] = lrMaxOfWOrHValues[lix];
                sidesLorR[1] = lrMaxOfWOrHValues[rix];
                var cSize = System.Math.Max(lrMaxValues[lix], lrMaxValues[rix]);
                cSize += cSize != 0 ? this.edgeGap : 0;
                if (cSize != 0 && copyLabelsToPorts)
                {
                    cSize += 2 * 15;
                }

                var cOtherSize = lrMaxOfWOrHValues[lix] + lrMaxOfWOrHValues[rix];
                return new SizeD(cSize, cOtherSize);
            }
            else
            {
                // Otherwise the roles swap: the width is the sum of both sides, and the height is
                // the larger cross extent with the same additions.
                sidesLorR[0] = lrMaxValues[lix];
                sidesLorR[1] = lrMaxValues[rix];
                var cOtherSize = lrMaxValues[lix] + lrMaxValues[rix];
                var cSize = System.Math.Max(lrMaxOfWOrHValues[lix], lrMaxOfWOrHValues[rix]);
                cSize += cSize != 0 ? this.edgeGap : 0;
                if (cSize != 0 && copyLabelsToPorts)
                {
                    cSize += 2 * 15;
                }
                return new SizeD(cOtherSize, cSize);
            }
        }

        /// <summary>
        /// Finds the most room needed by the labels of edges that share a channel between source
        /// and target. Each parallel edge counts with its edge-based width plus twice its rounded
        /// octilinear offset. E.g. a width of 60 and a rounded offset of 5 give 70.
        /// </summary>
        public double z7m3(LayoutGraph graph, HierarchicalLayoutContext context, Node source, Node target)
        {
            // return the maximum distance a label may have due to overlaping parallel edges
            var maxDist = 0.0;
            if (source != null && target != null)
            {
                var sctx = context.GetNodeContext(source);
                var edges = HierarchicalEdgeLabelHandler.FindParallelEdges(source, target, context);
                foreach (var e in edges)
                {
                    // Left-to-right measuring applies when the edge starts at source, or, for a
                    // side proxy, at the proxy's node.
                    var isProxySource = sctx.Type == HierarchicalLayoutNodeType.SameLayerSideProxy
                        ? e.Source == sctx.AssociatedNode
                        : e.Source == source;
                    var sls = this.raggedLineCalculator.GetSmallestMultipleGreaterOrEqual(this.GetOctilinearOffset(context, e));
                    if (isProxySource)
                    {
                        var dims = this.B7mA(graph, e, AxisOrientation.Horizontal, new double[2], true, true, context);
                        var dist = dims.Width + 2 * sls; //leave space too
                        maxDist = System.Math.Max(maxDist, dist);
                    }
                    else
                    {
                        var dims = this.B7mA(graph, e, AxisOrientation.Horizontal, new double[2], true, false, context);
                        var dist = dims.Width + 2 * sls; //leave space too
                        maxDist = System.Math.Max(maxDist, dist);
                    }
                }
            }
            return maxDist;
        }

        //search the edges which result in parallel channel routing
        private static YList<Edge> FindParallelEdges(Node source, Node target, HierarchicalLayoutContext context)
        {
            var lhn = context.GetNodeContext(source);
            var rhn = context.GetNodeContext(target);
            var edgs = new YList<Edge>();
            // A side proxy whose associated node is the other endpoint yields an empty list.
            if(lhn.Type == HierarchicalLayoutNodeType.SameLayerSideProxy && lhn.AssociatedNode == target)
            {
                return edgs;
            }
            if(rhn.Type == HierarchicalLayoutNodeType.SameLayerSideProxy && rhn.AssociatedNode == source)
            {
                return edgs;
            }
            // Two side proxies yield their shared edge, if they have one. A proxy and a real node
            // yield the proxy's edge when that edge reaches target and its far port candidate is
            // not on the left or right side.
            if (lhn.Type == HierarchicalLayoutNodeType.SameLayerSideProxy)
            {
                if (rhn.Type == HierarchicalLayoutNodeType.SameLayerSideProxy)
                {
                    if (lhn.AssociatedEdge == rhn.AssociatedEdge)
                    {
                        edgs.Add(lhn.AssociatedEdge);
                    }
                }
                else
                {
                    var e = lhn.AssociatedEdge;
                    var sourceProxy = lhn.AssociatedNode == e.Source;
                    if (sourceProxy && e.Target == target || !sourceProxy && e.Source == target)
                    {
                        var ec = context.GetEdgeContext(e);
                        var nrt = sourceProxy ? ec.SelectedTargetPortCandidate : ec.SelectedSourcePortCandidate;
                        if (nrt == null || nrt.Side == PortSides.Any || (nrt.Side != PortSides.Right && nrt.Side != PortSides.Left))
                        {
                            edgs.Add(e);
                        }
                    }
                    return edgs;
                }
            }
            else
            {
                // For a real source, each of its same-layer edges counts when it ends at a side
                // proxy of target, or when it connects source and target and neither port
                // candidate is on the left or right side.
                for (var hcn = lhn.FirstSameLayerEdgeCell; hcn != null; hcn = hcn.Next)
                {
                    var e = hcn.Info;
                    if (rhn.Type == HierarchicalLayoutNodeType.SameLayerSideProxy && rhn.AssociatedEdge == e)
                    {
                        edgs.Add(e);
                    }
                    else
                    {
                        var ec = context.GetEdgeContext(e);
                        var sourceProxy = source == e.Source;

                        if (sourceProxy && e.Target == target || !sourceProxy && e.Source == target)
                        {
                            var slp = sourceProxy ? ec.SelectedSourcePortCandidate : ec.SelectedTargetPortCandidate;
                            var trgp = sourceProxy ? ec.SelectedTargetPortCandidate : ec.SelectedSourcePortCandidate;
                            if (trgp == null || trgp.Side == PortSides.Any || (trgp.Side != PortSides.Right && trgp.Side != PortSides.Left))
                            {
                                if (slp == null || slp.Side == PortSides.Any || (slp.Side != PortSides.Right && slp.Side != PortSides.Left))
                                {
                                    edgs.Add(e);
                                }
                            }
                        }
                    }
                }
            }

            return edgs;
        }

        private double GetOctilinearOffset(HierarchicalLayoutContext context, Edge edge)
        {
            var ec = context.GetEdgeContext(edge);
            // Only octilinear same-layer routing has an offset: the edge's connection offset
            // divided by the square root of 2, e.g. 10 gives about 7.07.
            return ec.EdgeDescriptor.RoutingStyleDescriptor.SameLayerEdgeRoutingStyle == RoutingStyle.Octilinear
                 ? (HierarchicalLayoutCore.GetEdgeConnectionOffset(ec) / HierarchicalEdgeLabelHandler.Sqrt2)
                 : 0;
        }

        internal static double GetSideLabelDistance(EQJ item)
        {
            var preferred = item.pQF;
            // Only side labels get a distance. On-edge labels get 0, and a negative DistanceToEdge
            // is raised to 0.
            if (!preferred.AllowsLeftOfEdge() && !preferred.AllowsRightOfEdge())
            {
                return 0;
            }

            return System.Math.Max(0, preferred.DistanceToEdge);
        }

        private static LabelAlongEdgePlacements GetPlacementIndex(EdgeLabelPreferredPlacement preferred)
        {
            // The combination of all five placement flags is turned into Anywhere, so a label
            // allowing everything joins the Anywhere pass in the stacking loops. Every other value
            // is returned unchanged.
            var index = preferred.PlacementAlongEdge;
            return index != (LabelAlongEdgePlacements.AtSource
                             | LabelAlongEdgePlacements.AtTarget
                             | LabelAlongEdgePlacements.AtCenter
                             | LabelAlongEdgePlacements.AtSourcePort
                             | LabelAlongEdgePlacements.AtTargetPort)
                ? index
                : LabelAlongEdgePlacements.Anywhere;
        }

        /// <summary>
        /// Shared comparer instances that hold no state besides their reverse flag.
        /// </summary>
        private static readonly IComparer<EQJ> forwardComparer = new PlacementComparer(false);

        private static readonly IComparer<EQJ> reverseComparer = new PlacementComparer(true);

        /// <summary>
        /// Computed once, for GetOctilinearOffset.
        /// </summary>
        private static readonly double Sqrt2 = System.Math.Sqrt(2);

        /// <summary>
        /// Orders labels by placement along the edge: AtSource first, AtTarget last, and other
        /// placements equal to each other. Within the same placement, left-of-edge comes before
        /// right-of-edge, which comes before any other side. reverse swaps the operands and so
        /// flips the whole order.
        /// </summary>
        internal sealed class PlacementComparer : IComparer<EQJ>
        {
            internal bool reverse;
            internal PlacementComparer(bool a){reverse=a;}
            public int Compare(EQJ a, EQJ b)
            {
                EdgeLabelPreferredPlacement fir;
                EdgeLabelPreferredPlacement sec;
                if (reverse)
                {
                    fir = b.pQF;
                    sec = a.pQF;
                }
                else
                {
                    fir = a.pQF;
                    sec = b.pQF;
                }
                var efir = fir.EdgeSide;
                var esec = sec.EdgeSide;
                var m1 = fir.PlacementAlongEdge;
                var m2 = sec.PlacementAlongEdge;
                if (m1 == m2)
                {
                    if (efir == esec)
                    {
                        return 0;
                    }
                    if (efir == LabelEdgeSides.LeftOfEdge)
                    {
                        return -1;
                    }
                    if (esec == LabelEdgeSides.LeftOfEdge)
                    {
                        return 1;
                    }
                    if (efir == LabelEdgeSides.RightOfEdge)
                    {
                        return -1;
                    }
                    if (esec == LabelEdgeSides.RightOfEdge)
                    {
                        return 1;
                    }
                    return 0;
                }
                // Different placements are ranked only by AtSource and AtTarget. E.g. AtCenter
                // against AtTarget gives -1, and AtCenter against Anywhere gives 0.
                if (m1 == LabelAlongEdgePlacements.AtSource)
                {
                    return -1;
                }
                if (m1 == LabelAlongEdgePlacements.AtTarget)
                {
                    return 1;
                }
                if (m2 == LabelAlongEdgePlacements.AtSource)
                {
                    return 1;
                }
                if (m2 == LabelAlongEdgePlacements.AtTarget)
                {
                    return -1;
                }
                return 0;
            }
        }
    }
}

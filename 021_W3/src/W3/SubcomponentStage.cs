/*
 * Lays out marked subcomponents of a LayoutGraph with each component's own algorithm and fits the
 * results into a hierarchical layout. ApplyLayoutImpl groups nodes by SubcomponentDescriptor and
 * records the edges that cross component borders. It then tries to give each component a single
 * outside anchor node and keeps the component beside that anchor when it fits. Components without
 * an anchor are represented in the core layout by their layout reference node, with crossing edges
 * routed to connector lines and dummy nodes. A layering-only pass in AssignLayers fixes layers
 * that a GivenLayersAssigner then enforces in the final core run, after which content is moved and
 * the split edges are joined again. Most fields hold per-run state or mappers borrowed from
 * graph.Context that Cleanup restores, so the private methods rely on the call order
 * ApplyLayoutImpl uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using RoutingStyle = zaldaNia.Layout.Router.RoutingStyle;

#nullable enable

namespace W3
{
    internal class SubcomponentStage : LayoutStageBase
    {
        /// <summary>
        /// Slack for the coordinate comparisons in CanIntegrate and in the border tests D7kv, S7kU,
        /// p7kn and E7kH. For example, a port at X = 100.00005 still counts as lying on a border at
        /// X = 100, while one at X = 100.001 does not.
        /// </summary>
        private const double Tolerance = 0.0001;
        /// <summary>
        /// Node to SubcomponentProxyData map published under B7ht. CreateSubcomponents creates it
        /// only when a layer or sequence constraint key or a layer or sequence index result key is
        /// present; Cleanup removes the key and clears the field.
        /// </summary>
        private IMapper<Node, SubcomponentProxyData>? proxyNodeData;
        /// <summary>
        /// Node port candidates fetched in ReplaceEdgeData; B7hA returns the entry for a node, or
        /// null when this data is absent.
        /// </summary>
        private IMapper<Node, NodePortCandidates>? nodePortCandidates;
        /// <summary>
        /// Supplies orientation, distances, descriptors and the core layout to almost every method
        /// and is dereferenced without checks, so it must be set before the stage runs.
        /// ApplyLayoutImpl and AssignLayers change some of its settings for one run and put them
        /// back afterwards.
        /// </summary>
        internal HierarchicalLayout hierarchicalLayout;
        /// <summary>
        /// Grouping copy made by CreateSubcomponents. It gives a nested component's layout
        /// reference node the members' common parent, is read by HasDifferentParents and IsBlocked,
        /// and is restored and cleared in Cleanup.
        /// </summary>
        private LayoutGraphGrouping? grouping;
        /// <summary>
        /// Writable label data that StoreLabelOffsets fills with label rectangles relative to the
        /// node center. It exists only when node labels are not placed with
        /// NodeLabelPlacement.Consider; Cleanup restores it.
        /// </summary>
        private DelegatingMapper<Node, EQJ[]>? labelOffsets;
        /// <summary>
        /// Writable grid cell mapper, fetched only when the graph has a layout grid;
        /// CreateSubcomponents copies a component's fixed cell onto its layout reference node.
        /// </summary>
        private DelegatingMapper<Node, LayoutGrid.CellDescriptor>? cellDescriptors;
        /// <summary>
        /// Writable source port candidates from ReplaceEdgeData. SetConnectorPortCandidates and
        /// RestoreConnectingEdges write into it, x7hm reads it, and Cleanup restores it without a
        /// null check, so it has to be set whenever subcomponents exist.
        /// </summary>
        internal DelegatingMapper<Edge, EdgePortCandidates>? U7hZ;
        /// <summary>
        /// Target-side counterpart of U7hZ, written, read and restored in the same places.
        /// </summary>
        internal DelegatingMapper<Edge, EdgePortCandidates>? H7hs;
        /// <summary>
        /// Optional group id mappers; each may be null and every use checks. GetGroupId prefers the
        /// edge group id over the port group id at the same end, and RestoreConnectingEdges
        /// rewrites ids at component ends.
        /// </summary>
        private DelegatingMapper<Edge, object?>? sourceEdgeGroupIds;
        private DelegatingMapper<Edge, object?>? targetEdgeGroupIds;
        private DelegatingMapper<Edge, object?>? sourcePortGroupIds;
        private DelegatingMapper<Edge, object?>? targetPortGroupIds;
        /// <summary>
        /// Writable hierarchical edge descriptors; GetEdgeDescriptor falls back to the layout
        /// default, and RelaxSegmentLengths stores relaxed copies here.
        /// </summary>
        private DelegatingMapper<Edge, HierarchicalLayoutEdgeDescriptor?>? edgeDescriptors;
        /// <summary>
        /// User-given layer indices, if present. CreateSubcomponents copies the index of a
        /// component's first node onto its layout reference node, so the whole component is layered
        /// as its first node asks.
        /// </summary>
        private MapperBase<Node, int>? givenLayerIndices;
        /// <summary>
        /// Layer of each node from the layering-only run in AssignLayers; member nodes get the
        /// layer of their layout reference node. GetLayerIndex feeds it to the final
        /// GivenLayersAssigner, and a missing entry reads as 0 there and in GetSourceLayer,
        /// GetTargetLayer and SpansLayer.
        /// </summary>
        private IMapper<Node, int?>? layerIndices;
        /// <summary>
        /// Per-node [first, last] layer pairs registered under s7hc during AssignLayers; SpansLayer
        /// uses a node's pair instead of its single index whenever one exists.
        /// </summary>
        private IMapper<Node, int[]>? layerSpans;
        /// <summary>
        /// One entry per edge whose endpoints lie in different components, or with exactly one
        /// endpoint in a component. IntegrateSubcomponents removes the entries leading to an
        /// accepted anchor, so only the rest get dummy nodes and connector routing.
        /// </summary>
        private List<ComponentConnectingEdge>? connectingEdges;
        /// <summary>
        /// Shared decision for same-layer connections between two components: the end handled first
        /// in GetDirectionForSameLayer stores a direction here and the other end derives its own
        /// from the stored value, so both ends agree.
        /// </summary>
        private DefaultingHashMap<ComponentConnectingEdge, Direction>? edgeDirections;
        /// <summary>
        /// Component of each node, null for nodes outside every component. Filled by
        /// CreateSubcomponents and disposed at the end of ApplyLayoutImpl in both branches.
        /// </summary>
        private IMapper<Node, SubcomponentInfo?>? subcomponentOfNode;
        /// <summary>
        /// Key under which AssignLayers registers layerSpans for the layering run.
        /// </summary>
        internal static NodeDataKey<int[]> s7hc = bXdP.aX2J;
        /// <summary>
        /// Key under which CreateSubcomponents publishes proxyNodeData; Cleanup removes it.
        /// </summary>
        internal static NodeDataKey<SubcomponentProxyData> B7ht = bXdP.RX2v;
        /// <summary>
        /// Level marker for nodes without a parent. It lets CreateSubcomponents detect a component
        /// that mixes top-level nodes with nodes of a group; it is compared by reference.
        /// </summary>
        private static readonly object RootMarker = new object();
        /// <summary>
        /// Value for "no fixed cell": nodes without a cell and nodes in a dynamic cell both map to
        /// it, so they count as sharing one cell.
        /// </summary>
        private static readonly LayoutGrid.CellDescriptor EmptyCell = new LayoutGrid.CellDescriptor(YList<LayoutGrid.Row>.EmptyList, YList<LayoutGrid.Column>.EmptyList, new LayoutGrid(0, 0, 0, 0, 0, 0));
        /// <summary>
        /// Key under which FindAnchors publishes integrationInfos; Cleanup removes it.
        /// </summary>
        internal static readonly ValueDataKey<Jyqe[]?> I7Vy = bXdP.CX2T;
        /// <summary>
        /// Node-to-node data that IntegrateSubcomponents fills when present, mapping each
        /// component's first node to its anchor.
        /// </summary>
        internal static readonly NodeDataKey<Node?> u7VN = bXdP.iX2U;
        /// <summary>
        /// One slot per component, indexed like the subcomponents array. FindAnchors allocates it
        /// at the first anchored component, and DiscardAnchor clears a slot when an anchor is given
        /// up.
        /// </summary>
        private Jyqe[]? integrationInfos;

        public SubcomponentStage() : base(null)
        {
        }

        /// <summary>
        /// Without subcomponents only the core layout runs. Otherwise the order below is required:
        /// anchors are tested before layering, layering comes before integration, integration
        /// before edges are split, and every mapper and engine change is undone before Cleanup.
        /// </summary>
        protected override void ApplyLayoutImpl(LayoutGraph graph)
        {
            IMapper<Node, SubcomponentDescriptor?> subcomponentDescriptors = graph.Context.GetItemData(HierarchicalLayout.SubcomponentDescriptorDataKey);
            IMapper<Node, HierarchicalLayoutNodeDescriptor?> nodeDescriptors = graph.Context.GetItemData(HierarchicalLayout.NodeDescriptorDataKey);
            // Created before CreateSubcomponents because that method fills it, and FindAnchors,
            // PreventsAnchoring and IsBlocked read it later.
            this.subcomponentOfNode = graph.CreateNodeDataMap<SubcomponentInfo?>();
            // Null when no descriptor mapper exists or no node has a descriptor; in that case only
            // the core layout runs.
            SubcomponentInfo[]? subcomponents = this.CreateSubcomponents(graph, subcomponentDescriptors);
            if (subcomponents != null)
            {
                // Group id mappers must be loaded before FindAnchors, whose PreventsAnchoring
                // reads them through SharesGroupWithOtherComponent.
                ReplaceEdgeData(graph);
                this.edgeDirections = new DefaultingHashMap<ComponentConnectingEdge, Direction>();
                // Label offsets are collected only when the core layout does not consider node
                // labels itself.
                if (hierarchicalLayout.NodeLabelPlacement != NodeLabelPlacement.Consider)
                {
                    this.labelOffsets = graph.Context.GetItemMapper(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey, true)!;
                }

                // Must precede FindAnchors, which walks connectingEdges to pick each component's
                // anchor.
                CollectConnectingEdges(graph);
                // A read-only view serves the anchor checks; a writable copy is made only once all
                // anchors are settled.
                LayoutGraphSequenceConstraints sequenceConstraints = LayoutGraphSequenceConstraints.CreateReadonlyView(graph);
                this.FindAnchors(graph, subcomponents, sequenceConstraints);
                // Each anchor maps to a two-slot array: the first component accepted beside it
                // takes slot 0 and a second one slot 1. CanIntegrate refuses a third component and
                // a second one on the same side.
                DefaultingHashMap<Node, SubcomponentInfo[]> componentsByAnchor = new DefaultingHashMap<Node, SubcomponentInfo[]>(subcomponents.Length);
                LayoutGraphHider hider = new LayoutGraphHider(graph);
                for (int i = 0; i < subcomponents.Length; i++)
                {
                    SubcomponentInfo subcomponent = subcomponents[i];
                    // Only anchored components are laid out now, with the anchor shown so their
                    // algorithm can place them next to it; the others wait until layers are known.
                    Node? anchor = subcomponent.GetReferenceNode();
                    if (anchor != null)
                    {
                        ShowSubcomponentWithAnchor(hider, subcomponent);
                        ApplySubcomponentLayout(graph, subcomponent);
                        // On success CanIntegrate records the chosen side with SetExternalPorts,
                        // which IsPlacedAfterAnchor reads below.
                        if (CanIntegrate(graph, subcomponent, componentsByAnchor))
                        {
                            if (!componentsByAnchor.VY7(anchor))
                            {
                                componentsByAnchor[anchor] = new[] { subcomponent, null };
                            }
                            else
                            {
                                componentsByAnchor[anchor][1] = subcomponent;
                            }

                            // For components that are not always integrated, the side must agree
                            // with sequence constraints. Placed after the anchor while some member
                            // has a Before constraint towards the anchor, or placed before it
                            // while the anchor has a Before constraint towards a member, drops the
                            // anchor.
                            if (!subcomponent.IsAlwaysIntegrated())
                            {
                                bool? placedAfter = this.IsPlacedAfterAnchor(subcomponent);
                                if (placedAfter != null && !sequenceConstraints.IsEmpty && sequenceConstraints.HasConstraints(anchor))
                                {
                                    if (placedAfter.Value && subcomponent.GetNodes().Any(node => sequenceConstraints.GetConstraintsBetween(node, anchor).Any(constraint => constraint.Type == OrderingConstraintType.Before)) ||
                                        !placedAfter.Value && subcomponent.GetNodes().Any(node => sequenceConstraints.GetConstraintsBetween(anchor, node).Any(constraint => constraint.Type == OrderingConstraintType.Before)))
                                    {
                                        // DiscardAnchor takes i because integrationInfos is
                                        // indexed like subcomponents.
                                        this.DiscardAnchor(graph, subcomponent, i);
                                    }
                                }
                            }

                            // DiscardAnchor may have cleared the anchor just above, so only
                            // components still anchored update their content bounds.
                            if (subcomponent.GetReferenceNode() != null)
                            {
                                subcomponent.UpdateContentBounds(graph);
                            }
                        }
                        else
                        {
                            this.DiscardAnchor(graph, subcomponent, i);
                        }

                        // Each component starts from a fully shown graph; the next
                        // ShowSubcomponentWithAnchor hides what it does not need.
                        hider.UnhideAll();
                    }
                }
                
                // The writable copy is kept only when it holds constraints; an empty one is
                // restored at once and set to null so the Restore after the core layout is
                // skipped.
                LayoutGraphSequenceConstraints? writableConstraints = LayoutGraphSequenceConstraints.CreateWritableCopy(graph);
                if (!writableConstraints.IsEmpty)
                {
                    // Member nodes' constraints are moved onto the anchor or layout reference node
                    // before the layering pass and the core layout use them.
                    AddSequenceConstraints(subcomponents, writableConstraints);
                }
                else
                {
                    writableConstraints.Restore();
                    writableConstraints = null;
                }

                // Layering has to run before IntegrateSubcomponents, whose IsBlocked compares
                // nodes by layer.
                this.AssignLayers(graph, subcomponents);

                // Integration removes the connections to accepted anchors from connectingEdges, so
                // it has to run before SplitConnectingEdges.
                IntegrateSubcomponents(graph, subcomponents, componentsByAnchor);

                this.SplitConnectingEdges(graph);

                // Components without an anchor are laid out alone now, their crossing edges routed
                // to the border, and the layout reference node prepared from the result.
                for (int i = 0; i < subcomponents.Length; i++)
                {
                    SubcomponentInfo component = subcomponents[i];
                    if (component.GetReferenceNode() == null)
                    {
                        YList<Node> nodes = component.GetNodes();
                        // The component's algorithm sees only the member nodes.
                        hider.ShowOnly(nodes);
                        ApplySubcomponentLayout(graph, component);
                        // The component's outgoing and incoming node lists are shown as well so
                        // RouteOuterEdges can route the crossing edges towards them.
                        YList<Node>? outDummies = component.GetOutgoingNodes();
                        if (outDummies != null && outDummies.Count != 0)
                        {
                            hider.UnhideNodes(outDummies, true);
                        }

                        YList<Node>? inDummies = component.GetIncomingNodes();
                        if (inDummies != null && inDummies.Count != 0)
                        {
                            hider.UnhideNodes(inDummies, true);
                        }

                        // RouteOuterEdges registers its own router descriptors under this key and
                        // removes the key when done, so any caller data is fetched first and added
                        // back afterwards.
                        IMapper<Edge, EdgeRouterEdgeDescriptor?>
                            routerDescriptors = graph.Context.GetItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
                        RouteOuterEdges(graph, component);
                        if (routerDescriptors != null)
                        {
                            graph.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, routerDescriptors);
                        }

                        // Alignment comes from the layout reference node's descriptor, or from the
                        // layout default when there is none.
                        double layerAlignment = GetLayerAlignment(component.GetLayoutReferenceNode(), nodeDescriptors);
                        component.PrepareReferenceNode(graph, hierarchicalLayout.LayoutOrientation, layerAlignment);
                        if (labelOffsets != null)
                        {
                            StoreLabelOffsets(component.GetLayoutReferenceNode());
                        }

                        hider.UnhideAll();
                        // Redirecting after UnhideAll makes sure edges that were hidden during the
                        // component layout are redirected too.
                        component.RedirectEdgesToReferenceNode(graph);
                    }
                }

                // The core layout must see only outside nodes and layout reference nodes, so every
                // member node and every node from the outgoing and incoming lists is hidden.
                for (int i = 0; i < subcomponents.Length; i++)
                {
                    SubcomponentInfo component = subcomponents[i];
                    hider.HideNodes(component.GetNodes());
                    YList<Node>? outDummies = component.GetOutgoingNodes();
                    if (outDummies != null && outDummies.Count != 0)
                    {
                        hider.HideNodes(outDummies);
                    }

                    YList<Node>? inDummies = component.GetIncomingNodes();
                    if (inDummies != null && inDummies.Count != 0)
                    {
                        hider.HideNodes(inDummies);
                    }
                }

                // Connecting edges are swapped back in place of their inner edges, with port
                // candidates fixed at component ends and group ids made per member node.
                RestoreConnectingEdges(graph);
                // The final layering is forced onto the layers found in AssignLayers:
                // GetLayerIndex feeds a GivenLayersAssigner, and any earlier data under that key
                // is put back after the core run.
                GivenLayersAssigner layerAssigner = new GivenLayersAssigner();
                IMapper<Node, int>? oldLayerIndices = graph.Context.GetItemData(GivenLayersAssigner.LayerIndexDataKey);
                graph.Context.AddItemData(GivenLayersAssigner.LayerIndexDataKey, new DataGetter<Node, int>(GetLayerIndex), null);
                bool fromSketch = hierarchicalLayout.FromSketchMode;
                GroupLayeringPolicy groupLayeringPolicy = hierarchicalLayout.GroupLayeringPolicy;
                ILayerAssigner? oldAssigner = null;
                // Group layering is switched off for the core run and restored right after it.
                hierarchicalLayout.GroupLayeringPolicy = GroupLayeringPolicy.IgnoreGroups;
                // Which assigner is swapped depends on the mode; in from-sketch mode the
                // "HierarchicLayouter.replaceLayerHints" property is also set for the run and
                // cleared afterwards.
                if (fromSketch)
                {
                    oldAssigner = hierarchicalLayout.Core.FixedElementsLayerAssigner;
                    hierarchicalLayout.Core.SetAlgorithmProperty("HierarchicLayouter.replaceLayerHints", true);
                    hierarchicalLayout.Core.FixedElementsLayerAssigner = layerAssigner;
                }
                else
                {
                    oldAssigner = hierarchicalLayout.Core.FromScratchLayerAssigner;
                    hierarchicalLayout.Core.FromScratchLayerAssigner = layerAssigner;
                }

                // Layer constraints were already applied in the AssignLayers run, so they are
                // hidden for the core run and restored after it.
                RestoreToken layerConstraintsToken = graph.Context.HideItemData(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
                // The pushed context layer drops any data added during the core layout.
                using (graph.Context.PushLayer())
                {
                    this.ApplyCoreLayout(graph);
                }

                layerConstraintsToken.Restore();
                hierarchicalLayout.GroupLayeringPolicy = groupLayeringPolicy;
                if (fromSketch)
                {
                    hierarchicalLayout.Core.SetAlgorithmProperty("HierarchicLayouter.replaceLayerHints", false);
                    hierarchicalLayout.Core.FixedElementsLayerAssigner = oldAssigner;
                }
                else
                {
                    hierarchicalLayout.Core.FromScratchLayerAssigner = oldAssigner;
                }

                if (oldLayerIndices != null)
                {
                    graph.Context.AddItemData(GivenLayersAssigner.LayerIndexDataKey, oldLayerIndices);
                }
                else
                {
                    graph.Context.Remove(GivenLayersAssigner.LayerIndexDataKey);
                }

                // Null when no sequence constraints existed.
                writableConstraints?.Restore();
                // Label layouts of connecting edges are saved because SaveLabelsAndRestoreEdges
                // removes those edges and RouteConnectingEdges reinserts them.
                DefaultingHashMap<EdgeLabel, IOrientedRectangle?> labelLayouts = new DefaultingHashMap<EdgeLabel, IOrientedRectangle?>();
                SaveLabelsAndRestoreEdges(graph, labelLayouts);
                hider.UnhideAll();
                // MoveContent, RedirectEdgesToOriginalNodes and RemoveLabelCandidates run for
                // every component only after all elements are shown again.
                for (int i = 0; i < subcomponents.Length; i++)
                {
                    SubcomponentInfo component = subcomponents[i];
                    component.MoveContent(graph);
                    component.RedirectEdgesToOriginalNodes(graph);
                    component.RemoveLabelCandidates(graph);
                }

                // Joining needs the edges around the dummy nodes; Cleanup removes the dummies only
                // afterwards.
                this.RouteConnectingEdges(graph);
                RestoreLabelLayouts(labelLayouts);
                Cleanup(graph, subcomponents);
            }
            else
            {
                // No subcomponents: the core layout runs alone.
                this.ApplyCoreLayout(graph);
            }
            
            // Disposed in both branches because the map was created before the check.
            graph.DisposeDataMap(this.subcomponentOfNode);
        }

        /// <summary>
        /// Turns the side chosen in CanIntegrate into the sequence order relative to the anchor.
        /// Left means after for every orientation except TopToBottom, Right only for TopToBottom,
        /// Top only for LeftToRight, and Bottom for every orientation except LeftToRight; for
        /// example TopToBottom with Left gives false. Any other side value throws, so the nullable
        /// result is never null.
        /// </summary>
        private bool? IsPlacedAfterAnchor(SubcomponentInfo subcomponent)
        {
            LayoutOrientation orientation = hierarchicalLayout.LayoutOrientation;
            if (subcomponent.GetExternalPorts() == PortSides.Left)
            {
                return orientation != LayoutOrientation.TopToBottom;
            }

            if (subcomponent.GetExternalPorts() == PortSides.Right)
            {
                return orientation == LayoutOrientation.TopToBottom;
            }

            if (subcomponent.GetExternalPorts() == PortSides.Top)
            {
                return orientation == LayoutOrientation.LeftToRight;
            }

            if (subcomponent.GetExternalPorts() == PortSides.Bottom)
            {
                return orientation != LayoutOrientation.LeftToRight;
            }

            throw new InvalidOperationException("Unexpected component side: " + subcomponent.GetExternalPorts());
        }

        /// <summary>
        /// Shows the member nodes plus the anchor and hides the anchor's self-loops found among its
        /// out edges. Used for the anchored layout and for label candidate placement; callers call
        /// UnhideAll afterwards.
        /// </summary>
        private void ShowSubcomponentWithAnchor(LayoutGraphHider hider, SubcomponentInfo subcomponent)
        {
            YList<Node> nodes = subcomponent.GetNodes();
            hider.ShowOnly(nodes);
            Node anchor = subcomponent.GetReferenceNode()!;
            hider.Unhide(anchor);
            foreach (Edge edge in anchor.OutEdges)
            {
                if (edge.SelfLoop)
                {
                    hider.Hide(edge);
                }
            }
        }

        /// <summary>
        /// True when the layer lies strictly inside the edge's layer range. An endpoint with a span
        /// in layerSpans contributes its [first, last] pair, otherwise its layer index, with a
        /// missing index read as 0. Example: source in layer 1 and target spanning [3, 5] give
        /// range 1..5, so layer 3 is spanned while layer 1 and layer 5 are not.
        /// </summary>
        private bool SpansLayer(Edge edge, int layer)
        {
            Node source = edge.Source;
            Node target = edge.Target;
            int[]? sourceSpan = this.layerSpans![source];
            int[]? targetSpan = this.layerSpans[target];
            bool hasSourceSpan = sourceSpan != null;
            bool hasTargetSpan = targetSpan != null;
            int 
                minLayer, 
                maxLayer;
            if (hasSourceSpan && hasTargetSpan)
            {
                minLayer = Math.Min(sourceSpan![0], targetSpan![0]);
                maxLayer = Math.Max(sourceSpan[1], targetSpan[1]);
            }
            else if (hasSourceSpan)
            {
                minLayer = Math.Min(sourceSpan![0], this.layerIndices![target].GetValueOrDefault());
                maxLayer = Math.Max(sourceSpan[1], this.layerIndices[target].GetValueOrDefault());
            }
            else if (hasTargetSpan)
            {
                minLayer = Math.Min(this.layerIndices![source].GetValueOrDefault(), targetSpan![0]);
                maxLayer = Math.Max(this.layerIndices[source].GetValueOrDefault(), targetSpan[1]);
            }
            else
            {
                minLayer = Math.Min(this.layerIndices![source].GetValueOrDefault(), this.layerIndices[target].GetValueOrDefault());
                maxLayer = Math.Max(this.layerIndices[source].GetValueOrDefault(), this.layerIndices[target].GetValueOrDefault());
            }

            return minLayer < layer && maxLayer > layer;
        }

        /// <summary>
        /// Tests whether an anchored component, laid out together with its anchor, can be attached
        /// on one side of the anchor. On success the chosen side is stored with SetExternalPorts. For
        /// top-to-bottom and bottom-to-top layouts the test runs on X, otherwise on Y.
        /// </summary>
        private bool CanIntegrate(LayoutGraph graph, SubcomponentInfo subcomponent, DefaultingHashMap<Node, SubcomponentInfo[]?> componentsByAnchor)
        {
            // Always-integrated components pass without geometric checks and without
            // SetExternalPorts.
            if (subcomponent.IsAlwaysIntegrated())
            {
                return true;
            }

            Node anchor = subcomponent.GetReferenceNode()!;
            // For vertical orientations the side is tested on X, so only Left or Right can result;
            // otherwise on Y with Top or Bottom.
            bool horizontal = hierarchicalLayout.LayoutOrientation == LayoutOrientation.TopToBottom ||
                              hierarchicalLayout.LayoutOrientation == LayoutOrientation.BottomToTop;
            double anchorMin, anchorMax;
            NodeLayout anchorLayout = anchor.Layout;
            if (horizontal)
            {
                anchorMin = anchorLayout.X;
                anchorMax = anchorLayout.X + anchorLayout.Width;
            }
            else
            {
                anchorMin = anchorLayout.Y;
                anchorMax = anchorLayout.Y + anchorLayout.Height;
            }

            bool before;
            // Only the component and its anchor are shown here, so the first node that is not the
            // anchor decides the side for all others.
            ICursor<Node> cursor = graph.Create_Node_Cursor();
            Node first = cursor.Current;
            if (first == anchor)
            {
                cursor.Next();
                first = cursor.Current;
            }

            double[] firstExtent = this.GetExtent(first, horizontal);
            double limit;
            // Example with the anchor at X 100..140: a first node whose extent, labels included,
            // is X 20..80 gives Left with limit 100; X 150..190 gives Right with limit 140; X
            // 90..130 overlaps the anchor and fails.
            if (firstExtent[1] <= anchorMin)
            {
                before = true;
                subcomponent.SetExternalPorts(horizontal ? PortSides.Left : PortSides.Top);
                limit = anchorMin;
            }
            else if (firstExtent[0] >= anchorMax)
            {
                before = false;
                subcomponent.SetExternalPorts(horizontal ? PortSides.Right : PortSides.Bottom);
                limit = anchorMax;
            }
            else
            {
                return false;
            }

            // At most two components per anchor, and never two on the same side.
            SubcomponentInfo[]? existing = componentsByAnchor[anchor];
            if (existing != null)
            {
                if (existing[0] != null && existing[1] != null)
                {
                    return false;
                }

                if (existing[0]!.GetExternalPorts() == subcomponent.GetExternalPorts())
                {
                    return false;
                }
            }

            // Every further node, labels included, must stay on the chosen side of the limit
            // within Tolerance.
            cursor.Next();
            while (cursor.Ok)
            {
                Node node = cursor.Current;
                if (node != anchor)
                {
                    double[] extent = this.GetExtent(node, horizontal);
                    double value = before ? extent[1] : extent[0];
                    if (before)
                    {
                        if (value - Tolerance > limit)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (value + Tolerance < limit)
                        {
                            return false;
                        }
                    }
                }

                cursor.Next();
            }

            // The edges shown now are either inside the component or touch the anchor.
            foreach (Edge edge in graph.Edges)
            {
                double extreme = before ? double.MinValue : double.MaxValue;
                PointD[] points = edge.CalculatePathPoints();
                // An edge at the anchor whose port or path end lies on any other border of the
                // anchor blocks the chosen side.
                if (edge.Source == anchor && this.HasPortOnOtherSide(edge, anchorLayout, points, subcomponent.GetExternalPorts(), true))
                {
                    return false;
                }

                if (edge.Target == anchor && this.HasPortOnOtherSide(edge, anchorLayout, points, subcomponent.GetExternalPorts(), false))
                {
                    return false;
                }

                // extreme records the furthest reach of path points and labels towards the anchor;
                // starting at MinValue or MaxValue it can only move towards the limit.
                foreach (PointD point in points)
                {
                    double coordinate = horizontal ? point.X : point.Y;
                    if (before)
                    {
                        extreme = Math.Max(extreme, coordinate);
                    }
                    else
                    {
                        extreme = Math.Min(extreme, coordinate);
                    }
                }

                foreach (EdgeLabel label in edge.Labels)
                {
                    RectD bounds = label.Layout.GetBounds();
                    double labelMin = horizontal ? bounds.X : bounds.Y;
                    double labelMax = labelMin + (horizontal ? bounds.Width : bounds.Height);
                    if (before)
                    {
                        extreme = Math.Max(extreme, labelMax);
                    }
                    else
                    {
                        extreme = Math.Min(extreme, labelMin);
                    }
                }

                // Example for a component before the anchor with limit 100: an edge reaching X
                // 100.00005 passes, one reaching X 101 fails the whole test.
                if (before)
                {
                    if (!(extreme - Tolerance > limit))
                    {
                        continue;
                    }

                    return false;
                }

                if (!(extreme + Tolerance < limit))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// For every border except the given side, checks the port location and the path end at
        /// that edge end; D7kv tests the right border, S7kU the left, E7kH the bottom and p7kn the
        /// top. A corner point lies on two borders, so a port at the top-right corner fails side
        /// Right through the top test.
        /// </summary>
        private bool HasPortOnOtherSide(Edge edge, NodeLayout layout, PointD[] points, PortSides side, bool atSource)
        {
            PointD port = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
            PointD end = atSource ? points[0] : points[points.Length - 1];
            if (side != PortSides.Right)
            {
                if (SubcomponentStage.D7kv(port, layout) || SubcomponentStage.D7kv(end, layout))
                {
                    return true;
                }
            }

            if (side != PortSides.Left)
            {
                if (SubcomponentStage.S7kU(port, layout) || SubcomponentStage.S7kU(end, layout))
                {
                    return true;
                }
            }

            if (side != PortSides.Bottom)
            {
                if (SubcomponentStage.E7kH(port, layout) || SubcomponentStage.E7kH(end, layout))
                {
                    return true;
                }
            }

            if (side != PortSides.Top)
            {
                if (SubcomponentStage.p7kn(port, layout) || SubcomponentStage.p7kn(end, layout))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when a lies on b's right border: Y within b's vertical extent, bounds included, and
        /// X within Tolerance of b.X + b.Width. Example: b at X 10 with width 30 and a at X
        /// 40.00001 inside the Y range gives true.
        /// </summary>
        public static bool D7kv(PointD a, NodeLayout b)
        {
            return a.Y >= b.Y && a.Y <= b.Y + b.Height &&
                   Math.Abs(a.X - (b.X + b.Width)) < Tolerance;
        }

        /// <summary>
        /// Left border: Y within b's vertical extent and X within Tolerance of b.X.
        /// </summary>
        public static bool S7kU(PointD a, NodeLayout b)
        {
            return a.Y >= b.Y && a.Y <= b.Y + b.Height && Math.Abs(a.X - b.X) < Tolerance;
        }

        /// <summary>
        /// Top border: X within b's horizontal extent and Y within Tolerance of b.Y.
        /// </summary>
        public static bool p7kn(PointD a, NodeLayout b)
        {
            return a.X >= b.X && a.X <= b.X + b.Width && Math.Abs(a.Y - b.Y) < Tolerance;
        }

        /// <summary>
        /// Bottom border: X within b's horizontal extent and Y within Tolerance of b.Y + b.Height.
        /// </summary>
        public static bool E7kH(PointD a, NodeLayout b)
        {
            return a.X >= b.X && a.X <= b.X + b.Width &&
                   Math.Abs(a.Y - (b.Y + b.Height)) < Tolerance;
        }

        /// <summary>
        /// Returns [min, max] of the node along X when horizontal, else along Y, widened by the
        /// bounds of its labels. Example: a node at X 10 with width 20 and a label spanning X 5..15
        /// gives [5, 30].
        /// </summary>
        private double[] GetExtent(Node node, bool horizontal)
        {
            double[] extent = new double[2];
            if (horizontal)
            {
                extent[0] = node.Layout.X;
                extent[1] = extent[0] + node.Layout.Width;
            }
            else
            {
                extent[0] = node.Layout.Y;
                extent[1] = extent[0] + node.Layout.Height;
            }

            foreach (NodeLabel label in node.Labels)
            {
                RectD bounds = label.Layout.GetBounds();
                double labelMin = horizontal ? bounds.X : bounds.Y;
                double labelMax = labelMin + (horizontal ? bounds.Width : bounds.Height);
                extent[0] = Math.Min(labelMin, extent[0]);
                extent[1] = Math.Max(labelMax, extent[1]);
            }

            return extent;
        }

        /// <summary>
        /// The node's own descriptor wins; a null mapper or a null entry falls back to
        /// DefaultNodeDescriptor.
        /// </summary>
        private double GetLayerAlignment(Node node, IMapper<Node, HierarchicalLayoutNodeDescriptor?>? nodeDescriptors)
        {
            HierarchicalLayoutNodeDescriptor? descriptor = nodeDescriptors == null ? null : nodeDescriptors[node];
            if (descriptor != null)
            {
                return descriptor.LayerAlignment;
            }

            return hierarchicalLayout.DefaultNodeDescriptor.LayerAlignment;
        }

        /// <summary>
        /// Runs the core layout on a copy, stopping after layering, with member nodes hidden and
        /// each component represented by its layout reference node; afterwards every member node
        /// carries that node's layer. Edge endpoints, hints, constraints, hidden data and
        /// StopAfterLayering are all put back before returning.
        /// </summary>
        private void AssignLayers(LayoutGraph graph, SubcomponentInfo[] subcomponents)
        {
            // Endpoints inside a component are moved to its layout reference node so the layering
            // sees the component as one node; the loop at the end restores them from tytU and
            // gytH.
            for (int i = 0; i < this.connectingEdges!.Count; i++)
            {
                ComponentConnectingEdge connection = this.connectingEdges[i];
                Node source = connection.tytU();
                Node target = connection.gytH();
                SubcomponentInfo? sourceComponent = connection.Wyt9();
                if (sourceComponent != null)
                {
                    source = sourceComponent.GetLayoutReferenceNode()!;
                }

                SubcomponentInfo? targetComponent = connection.tytq();
                if (targetComponent != null)
                {
                    target = targetComponent.GetLayoutReferenceNode()!;
                }

                graph.ChangeEdge(connection.Jytb(), source, target);
            }

            IMapper<Node, IncrementalNodeHint>? hints = graph.Context.GetItemData(HierarchicalLayout.IncrementalNodeHintsDataKey);
            MapperBase<Node, IncrementalNodeHint>? proxyHints = null;
            // In from-sketch mode the layout reference node inherits the hint of the component's
            // first node; the writable mapper is restored after the run.
            if (hierarchicalLayout.FromSketchMode && hints != null)
            {
                proxyHints = graph.Context.GetItemMapper(HierarchicalLayout.IncrementalNodeHintsDataKey, true)!;
                foreach (SubcomponentInfo subcomponent in subcomponents)
                {
                    IncrementalNodeHint hint = hints[subcomponent.GetNodes().First];
                    proxyHints[subcomponent.GetLayoutReferenceNode()!] = hint;
                }
            }

            IMapper<Node, OrderingConstraintElement>? layerConstraintData = graph.Context.GetItemData(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            LayoutGraphLayerConstraints? layerConstraints = null;
            // Constraints on member nodes are retargeted to the layout reference node on a
            // writable copy that is restored after the run.
            if (layerConstraintData != null)
            {
                layerConstraints = LayoutGraphLayerConstraints.CreateWritableCopy(graph);
                foreach (SubcomponentInfo subcomponent in subcomponents)
                {
                    foreach (Node node in subcomponent.GetNodes())
                    {
                        Node proxy = subcomponent.GetLayoutReferenceNode()!;
                        if (proxy != null)
                        {
                            layerConstraints.UpdateElementData(node, proxy);
                        }
                    }
                }
            }

            // Member nodes are hidden; layout reference nodes stay shown.
            LayoutGraphHider hider = new LayoutGraphHider(graph);
            for (int i = 0; i < subcomponents.Length; i++)
            {
                hider.HideNodes(subcomponents[i].GetNodes());
            }

            // The core stops after layering during this run; the previous value is set back
            // afterwards.
            bool stopAfterLayering = hierarchicalLayout.Core.StopAfterLayering;
            hierarchicalLayout.Core.StopAfterLayering = true;
            // Sequence index results are hidden during the run and restored afterwards.
            RestoreToken sequenceIndexToken = graph.Context.HideItemData(HierarchicalLayout.SequenceIndexResultDataKey);
            using (graph.Context.PushLayer())
            {
                // Both mappers are registered inside the pushed layer so the run fills them; the
                // fields keep them past the layer until Cleanup disposes them.
                this.layerIndices = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int?>();
                graph.Context.AddItemData(HierarchicalLayout.LayerIndexResultDataKey, this.layerIndices);
                this.layerSpans = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int[]>();
                graph.Context.AddItemData(s7hc, this.layerSpans);
                // The core runs on a copy built by LayoutGraph.CreateCopy; the results are then
                // read by the nodes of graph itself.
                CoreLayout.ApplyLayout(LayoutGraph.CreateCopy(graph));
                // Example: a layout reference node in layer 3 makes every member node layer 3; a
                // null layer is copied as null.
                for (int i = 0; i < subcomponents.Length; i++)
                {
                    SubcomponentInfo subcomponent = subcomponents[i];
                    int? layer = this.layerIndices[subcomponent.GetLayoutReferenceNode()!];
                    foreach (Node node in subcomponent.GetNodes())
                    {
                        this.layerIndices[node] = layer;
                    }
                }
            }

            sequenceIndexToken.Restore();
            layerConstraints?.Restore();
            hierarchicalLayout.Core.StopAfterLayering = stopAfterLayering;
            hider.UnhideAll();
            if (proxyHints != null)
            {
                proxyHints.Restore();
            }

            for (int i = 0; i < this.connectingEdges.Count; i++)
            {
                ComponentConnectingEdge connection = this.connectingEdges[i];
                graph.ChangeEdge(connection.Jytb(), connection.tytU(), connection.gytH());
            }
        }

        /// <summary>
        /// Moves each member node's sequence constraints onto the component's anchor, or onto its
        /// layout reference node when it has none; components for which IsMarked is true are left
        /// unchanged.
        /// </summary>
        private static void AddSequenceConstraints(SubcomponentInfo[] subcomponents, LayoutGraphSequenceConstraints constraints)
        {
            if (!constraints.IsEmpty)
            {
                foreach (SubcomponentInfo subcomponent in subcomponents.Where(subcomponent => !subcomponent.IsMarked()))
                {
                    if (subcomponent.GetReferenceNode() != null)
                    {
                        foreach (Node node in subcomponent.GetNodes())
                        {
                            constraints.UpdateElementData(node, subcomponent.GetReferenceNode()!);
                        }
                    }
                    else
                    {
                        foreach (Node node in subcomponent.GetNodes())
                        {
                            constraints.UpdateElementData(node, subcomponent.GetLayoutReferenceNode()!);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the edge data that later steps write into. Port candidates and edge descriptors
        /// are requested with true and group ids with false; the group id mappers may be null,
        /// while U7hZ, H7hs and edgeDescriptors are restored in Cleanup without checks.
        /// </summary>
        private void ReplaceEdgeData(LayoutGraph graph)
        {
            this.U7hZ = graph.Context.GetItemMapper(EdgePortCandidates.SourcePortCandidatesDataKey, true);
            this.H7hs = graph.Context.GetItemMapper(EdgePortCandidates.TargetPortCandidatesDataKey, true);
            this.nodePortCandidates = graph.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);
            this.sourceEdgeGroupIds = graph.Context.GetItemMapper(LayoutKeys.SourceEdgeGroupIdDataKey, false);
            this.targetEdgeGroupIds = graph.Context.GetItemMapper(LayoutKeys.TargetEdgeGroupIdDataKey, false);
            this.sourcePortGroupIds = graph.Context.GetItemMapper(LayoutKeys.SourcePortGroupIdDataKey, false);
            this.targetPortGroupIds = graph.Context.GetItemMapper(LayoutKeys.TargetPortGroupIdDataKey, false);
            this.edgeDescriptors = graph.Context.GetItemMapper(HierarchicalLayout.EdgeDescriptorDataKey, true);
        }

        /// <summary>
        /// Removes what the stage added and restores what it borrowed. The outgoing and incoming
        /// node lists are emptied with Pop, a layout reference node is removed only if still in the
        /// graph because IntegrateSubcomponents already removed those of anchored components, and
        /// per-run fields are set to null for the next call.
        /// </summary>
        private void Cleanup(LayoutGraph graph, SubcomponentInfo[] subcomponents)
        {
            for (int i = 0; i < subcomponents.Length; i++)
            {
                SubcomponentInfo subcomponent = subcomponents[i];
                YList<Node>? outDummies = subcomponent.GetOutgoingNodes();
                if (outDummies != null)
                {
                    while (outDummies.Count != 0)
                    {
                        graph.Remove(outDummies.Pop());
                    }
                }

                YList<Node>? inDummies = subcomponent.GetIncomingNodes();
                if (inDummies != null)
                {
                    while (inDummies.Count != 0)
                    {
                        graph.Remove(inDummies.Pop());
                    }
                }

                if (graph.Contains(subcomponent.GetLayoutReferenceNode()!))
                {
                    graph.Remove(subcomponent.GetLayoutReferenceNode()!);
                }
            }

            graph.Context.Remove(I7Vy);
            if (labelOffsets != null)
            {
                labelOffsets.Restore();
                labelOffsets = null;
            }

            U7hZ!.Restore();
            H7hs!.Restore();
            edgeDescriptors!.Restore();
            if (sourceEdgeGroupIds != null)
            {
                sourceEdgeGroupIds.Restore();
            }

            if (targetEdgeGroupIds != null)
            {
                targetEdgeGroupIds.Restore();
            }

            if (sourcePortGroupIds != null)
            {
                sourcePortGroupIds.Restore();
            }

            if (targetPortGroupIds != null)
            {
                targetPortGroupIds.Restore();
            }

            if (grouping != null)
            {
                grouping.Restore();
                grouping = null;
            }

            if (cellDescriptors != null)
            {
                cellDescriptors.Restore();
                cellDescriptors = null;
            }

            if (proxyNodeData != null)
            {
                graph.Context.Remove(B7ht);
                this.proxyNodeData = null;
            }

            if (givenLayerIndices != null)
            {
                givenLayerIndices.Restore();
                givenLayerIndices = null;
            }

            if (this.layerIndices != null)
            {
                graph.DisposeDataMap(this.layerIndices);
                graph.DisposeDataMap(this.layerSpans!);
            }

            this.edgeDirections = null;
            this.integrationInfos = null;
            this.connectingEdges = null;
        }

        /// <summary>
        /// For each connection whose inner edge is in the graph, XytT puts the connecting edge in
        /// the inner edge's place. The inner edge's port locations are read first because they are
        /// applied again at the component ends.
        /// </summary>
        private void RestoreConnectingEdges(LayoutGraph graph)
        {
            bool hasSourceGroups = sourceEdgeGroupIds != null || sourcePortGroupIds != null;
            bool hasTargetGroups = targetEdgeGroupIds != null || targetPortGroupIds != null;
            for (int i = 0; i < this.connectingEdges!.Count; i++)
            {
                ComponentConnectingEdge connection = this.connectingEdges[i];
                Edge? innerEdge = connection.jytz();
                if (innerEdge != null && graph.Contains(innerEdge))
                {
                    PointD sourcePort = innerEdge.SourcePortLocation;
                    PointD targetPort = innerEdge.TargetPortLocation;
                    connection.XytT(graph, innerEdge);
                    Edge edge = connection.Jytb();
                    if (connection.Wyt9() != null)
                    {
                        edge.SourcePortLocation = sourcePort;
                        // The component end is bound to the connector's side candidate, shifted by
                        // the current port offset, so the core layout keeps the side chosen in
                        // RouteOuterEdges.
                        this.U7hZ![edge] = new EdgePortCandidates(connection.GytF!.WithOffset(edge.SourcePortOffset));
                        if (hasSourceGroups)
                        {
                            object? edgeGroupId = this.sourceEdgeGroupIds?[edge];
                            if (edgeGroupId != null)
                            {
                                // A group id at a component end gets the hash code of the member
                                // node appended; for example "g" becomes "g" followed by that
                                // number, so only edges at the same member node stay grouped.
                                this.sourceEdgeGroupIds![edge] = edgeGroupId.ToString() + connection.tytU().GetHashCode();
                            }

                            object? portGroupId = this.sourcePortGroupIds?[edge];
                            if (portGroupId != null)
                            {
                                this.sourcePortGroupIds![edge] = portGroupId.ToString() + connection.tytU().GetHashCode();
                            }
                        }
                    }

                    if (connection.tytq() != null)
                    {
                        edge.TargetPortLocation = targetPort;
                        this.H7hs![edge] = new EdgePortCandidates(connection.KytI!.WithOffset(edge.TargetPortOffset));
                        if (hasTargetGroups)
                        {
                            object? edgeGroupId = this.targetEdgeGroupIds?[edge];
                            if (edgeGroupId != null)
                            {
                                this.targetEdgeGroupIds![edge] = edgeGroupId.ToString() + connection.gytH().GetHashCode();
                            }

                            object? portGroupId = this.targetPortGroupIds?[edge];
                            if (portGroupId != null)
                            {
                                this.targetPortGroupIds![edge] = portGroupId.ToString() + connection.gytH().GetHashCode();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the label layouts of each connecting edge, then Tytv undoes XytT: the inner edge
        /// returns with the connecting edge's path, and the connecting edge goes back to its
        /// captured endpoints and is removed; RouteConnectingEdges reinserts it.
        /// </summary>
        private void SaveLabelsAndRestoreEdges(LayoutGraph graph, DefaultingHashMap<EdgeLabel, IOrientedRectangle?> labelLayouts)
        {
            for (int i = 0; i < this.connectingEdges!.Count; i++)
            {
                ComponentConnectingEdge connection = this.connectingEdges[i];
                foreach (EdgeLabel label in connection.Jytb().Labels)
                {
                    labelLayouts[label] = label.Layout;
                }

                connection.Tytv(graph);
            }
        }

        /// <summary>
        /// Rebuilds each connecting edge's path from the pieces around its dummy nodes and
        /// reinserts it. With both dummies, bends come in order from the edge into the source
        /// dummy, the inner edge and the edge out of the target dummy; bends (1, 1), (2, 2) and (3,
        /// 3) on those pieces yield that same sequence. With one dummy, its in and out edges are
        /// joined.
        /// </summary>
        private void RouteConnectingEdges(LayoutGraph graph)
        {
            for (int i = 0; i < this.connectingEdges!.Count; i++)
            {
                ComponentConnectingEdge connection = this.connectingEdges[i];
                Edge edge = connection.Jytb();
                Node? sourceDummy = connection.byt6;
                Node? targetDummy = connection.uyt4;
                if (sourceDummy != null && targetDummy != null)
                {
                    edge.SourcePortLocation = sourceDummy.FirstInEdge.SourcePortLocation;
                    edge.ClearBends();
                    SubcomponentStage.AppendBends(edge, sourceDummy.FirstInEdge);
                    SubcomponentStage.AppendBends(edge, sourceDummy.FirstOutEdge);
                    SubcomponentStage.AppendBends(edge, targetDummy.FirstOutEdge);
                    edge.TargetPortLocation = targetDummy.FirstOutEdge.TargetPortLocation;
                }
                else if (sourceDummy != null || targetDummy != null)
                {
                    Node dummy = (sourceDummy ?? targetDummy)!;
                    Edge inEdge = dummy.FirstInEdge;
                    Edge outEdge = dummy.FirstOutEdge;
                    edge.SourcePortLocation = inEdge.SourcePortLocation;
                    edge.ClearBends();
                    SubcomponentStage.AppendBends(edge, inEdge);
                    SubcomponentStage.AppendBends(edge, outEdge);
                    edge.TargetPortLocation = outEdge.TargetPortLocation;
                }

                graph.Reinsert(edge);
            }
        }

        /// <summary>
        /// Appends source's bends after target's existing ones, keeping their order.
        /// </summary>
        private static void AppendBends(Edge target, Edge source)
        {
            foreach (Bend bend in source.Bends)
            {
                target.AddBend(bend.X, bend.Y);
            }
        }

        /// <summary>
        /// Labels without a saved layout read as null and are left as they are.
        /// </summary>
        private void RestoreLabelLayouts(DefaultingHashMap<EdgeLabel, IOrientedRectangle?> labelLayouts)
        {
            for (int i = 0; i < this.connectingEdges!.Count; i++)
            {
                foreach (EdgeLabel label in this.connectingEdges[i].Jytb().Labels)
                {
                    IOrientedRectangle? layout = labelLayouts[label];
                    if (layout != null)
                    {
                        label.Layout = layout;
                    }
                }
            }
        }

        /// <summary>
        /// Routes one unanchored component's crossing edges from its nodes to four connector lines
        /// around it, snaps the ends onto a shared border and puts the dummy nodes back at those
        /// ends. Nothing happens when both node lists are null. Every temporary node, map and data
        /// key is removed before returning.
        /// </summary>
        private void RouteOuterEdges(LayoutGraph graph, SubcomponentInfo subcomponent)
        {
            YList<Node>? outDummies = subcomponent.GetOutgoingNodes();
            YList<Node>? inDummies = subcomponent.GetIncomingNodes();
            if (outDummies != null || inDummies != null)
            {
                IMapper<Node, Edge> dummyEdges = graph.CreateNodeDataMap<Edge>();
                IMapper<Edge, EdgeRouterEdgeDescriptor?> routerDescriptors = graph.CreateEdgeDataMap<EdgeRouterEdgeDescriptor?>();
                graph.Context.AddItemData(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey, routerDescriptors);
                SideConnector?[] connectors = this.CreateConnectors(graph, subcomponent, dummyEdges);
                List<YList<Edge>?>? mergedEdges = this.MergeGroupedEdges(graph, connectors);
                zaldaNia.Layout.Router.EdgeRouter router = new zaldaNia.Layout.Router.EdgeRouter();
                EdgeRouterEdgeDescriptor defaultDescriptor = router.DefaultEdgeDescriptor;
                // The defaults start at zero; ConfigureEdgeDescriptors copies them and sets only
                // the minimum at the component end.
                defaultDescriptor.MinimumFirstSegmentLength = 0;
                defaultDescriptor.MinimumLastSegmentLength = 0;
                router.MinimumNodeToEdgeDistance = hierarchicalLayout.NodeToEdgeDistance;
                router.NodeLabelPlacement =
                    (EdgeRouterNodeLabelPlacement) (hierarchicalLayout.NodeLabelPlacement == NodeLabelPlacement.Consider ? 2 : 0);
                router.EdgeLabelPlacement =
                    (EdgeRouterEdgeLabelPlacement) (hierarchicalLayout.EdgeLabelPlacement == EdgeLabelPlacement.Integrated ? 1 : 0);
                // Marks connector nodes so RouteEdges routes only edges touching one of them.
                IMapper<Node, bool> connectorNodes = graph.CreateNodeDataMap<bool>();
                int[] styleCounts = new int[4];
                for (int i = 0; i < connectors.Length; i++)
                {
                    if (connectors[i] != null)
                    {
                        connectorNodes[connectors[i]!.Node] = true;
                        this.ConfigureEdgeDescriptors(connectors[i]!, defaultDescriptor, routerDescriptors, styleCounts);
                    }
                }

                // The default style follows the most common hierarchical routing style among the
                // connections, ties going to index 0 (Orthogonal) and then index 3 (Curved); index
                // 1 or 2 winning gives Octilinear. Example: counts [2, 1, 0, 2] give Orthogonal,
                // [0, 1, 3, 0] Octilinear.
                if (styleCounts[0] >= styleCounts[3] && styleCounts[0] >= styleCounts[2] && styleCounts[0] >= styleCounts[1])
                {
                    defaultDescriptor.RoutingStyle = RoutingStyle.Orthogonal;
                }
                else if (styleCounts[3] >= styleCounts[2] && styleCounts[3] >= styleCounts[1])
                {
                    defaultDescriptor.RoutingStyle = RoutingStyle.Curved;
                }
                else
                {
                    defaultDescriptor.RoutingStyle = RoutingStyle.Octilinear;
                }

                RouteEdges(graph, router, connectorNodes);
                // Alignment reads the routed bends, so it comes after routing.
                this.AlignConnectorPorts(subcomponent, connectors);
                for (int i = 0; i < connectors.Length; i++)
                {
                    if (connectors[i] != null)
                    {
                        RelaxSegmentLengths(connectors[i]!);
                    }
                }

                // Merged group members get the representative's path before the dummy nodes are
                // attached again.
                RestoreGroupedEdges(graph, mergedEdges);
                // Outgoing dummies become edge targets, incoming ones edge sources.
                ReconnectDummyNodes(graph, dummyEdges, outDummies, true);
                ReconnectDummyNodes(graph, dummyEdges, inDummies, false);
                for (int i = 0; i < connectors.Length; i++)
                {
                    if (connectors[i] != null)
                    {
                        graph.Remove(connectors[i]!.Node);
                    }
                }

                graph.DisposeDataMap(connectorNodes);
                graph.DisposeDataMap(dummyEdges);
                graph.Context.Remove(zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey);
                graph.DisposeDataMap(routerDescriptors);
            }
        }

        /// <summary>
        /// Builds a box around the routed edges from far ports, bends and, only along each
        /// connector's length, the near ports, unites it with the component's representative
        /// bounds, and pushes the border on the flow side at least MinimumLayerDistance away. Every
        /// near port is then moved onto the box border of its connector's side.
        /// </summary>
        private void AlignConnectorPorts(SubcomponentInfo subcomponent, SideConnector?[] connectors)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            for (int i = 0; i < connectors.Length; i++)
            {
                SideConnector connector = connectors[i]!;
                Node node = connector.Node;
                foreach (Edge edge in node.Edges)
                {
                    PointD farPort = edge.Source == node ? edge.TargetPortLocation : edge.SourcePortLocation;
                    foreach (PointD point in (new[] { farPort }).Concat(edge.Bends.Select(bend => bend.Location)))
                    {
                        minX = Math.Min(minX, point.X);
                        maxX = Math.Max(maxX, point.X);
                        minY = Math.Min(minY, point.Y);
                        maxY = Math.Max(maxY, point.Y);
                    }

                    PointD
                        nearPort = edge.Source == node ? edge.SourcePortLocation : edge.TargetPortLocation;
                    if (Direction.Up.Equals(connector.Side) || Direction.Down.Equals(connector.Side))
                    {
                        minX = Math.Min(minX, nearPort.X);
                        maxX = Math.Max(maxX, nearPort.X);
                    }
                    else
                    {
                        minY = Math.Min(minY, nearPort.Y);
                        maxY = Math.Max(maxY, nearPort.Y);
                    }
                }
            }

            RectD
                bounds = subcomponent.GetRepresentativeBounds();
            minX = Math.Min(minX, bounds.X);
            maxX = Math.Max(maxX, bounds.X + bounds.Width);
            minY = Math.Min(minY, bounds.Y);
            maxY = Math.Max(maxY, bounds.Y + bounds.Height);
            double
                layerDistance = hierarchicalLayout.MinimumLayerDistance;
            // Example for TopToBottom, which takes the default branch: bounds Y 0..100, routed
            // reach maxY 120 and layer distance 50 give 120 - 100 = 20 < 50, so maxY becomes 150
            // and ports on the Down connector end at Y 150.
            switch (hierarchicalLayout.LayoutOrientation)
            {
                case LayoutOrientation.RightToLeft:
                    if (bounds.X - minX < layerDistance)
                    {
                        minX = bounds.X - layerDistance;
                    }

                    break;
                case LayoutOrientation.LeftToRight:
                    if (maxX - (bounds.X + bounds.Width) < layerDistance)
                    {
                        maxX = bounds.X + bounds.Width + layerDistance;
                    }

                    break;
                case LayoutOrientation.BottomToTop:
                    if (bounds.Y - minY < layerDistance)
                    {
                        minY = bounds.Y - layerDistance;
                    }

                    break;
                default:
                    if (maxY - (bounds.Y + bounds.Height) < layerDistance)
                    {
                        maxY = bounds.Y + bounds.Height + layerDistance;
                    }

                    break;
            }

            for (int i = 0; i < connectors.Length; i++)
            {
                SideConnector connector = connectors[i]!;
                Node node = connector.Node;
                foreach (Edge edge in node.Edges)
                {
                    bool atSource = edge.Source == node;
                    PointD port = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
                    if (Direction.Up.Equals(connector.Side))
                    {
                        if (atSource)
                        {
                            edge.SourcePortLocation = new PointD(port.X, minY);
                        }
                        else
                        {
                            edge.TargetPortLocation = new PointD(port.X, minY);
                        }
                    }
                    else if (Direction.Down.Equals(connector.Side))
                    {
                        if (atSource)
                        {
                            edge.SourcePortLocation = new PointD(port.X, maxY);
                        }
                        else
                        {
                            edge.TargetPortLocation = new PointD(port.X, maxY);
                        }
                    }
                    else if (Direction.Left.Equals(connector.Side))
                    {
                        if (atSource)
                        {
                            edge.SourcePortLocation = new PointD(minX, port.Y);
                        }
                        else
                        {
                            edge.TargetPortLocation = new PointD(minX, port.Y);
                        }
                    }
                    else if (atSource)
                    {
                        edge.SourcePortLocation = new PointD(maxX, port.Y);
                    }
                    else
                    {
                        edge.TargetPortLocation = new PointD(maxX, port.Y);
                    }
                }
            }
        }

        /// <summary>
        /// Before routing, collapses routed edges of one connector that share the member node and
        /// the group id into one representative, so a group is routed once. Returns null when no
        /// group mapper exists; otherwise one list per group of two or more, where the edge
        /// returned by Pop stays in the graph, the others are removed and it is added back with
        /// AddFirst.
        /// </summary>
        private List<YList<Edge>?>? MergeGroupedEdges(LayoutGraph graph, SideConnector?[] connectors)
        {
            if (sourceEdgeGroupIds == null && targetEdgeGroupIds == null && sourcePortGroupIds == null && targetPortGroupIds == null)
            {
                return null;
            }

            List<YList<Edge>?> merged = new List<YList<Edge>?>();
            for (int i = 0; i < connectors.Length; i++)
            {
                SideConnector connector = connectors[i]!;
                if (!CollectionOps.IsNullOrEmpty(connector.GetConnections()))
                {
                    Myk<SubcomponentStage.GroupKey, YList<Edge>?> groups = new Myk<SubcomponentStage.GroupKey, YList<Edge>?>();
                    List<SubcomponentStage.GroupKey> keys = new List<SubcomponentStage.GroupKey>();
                    foreach (SubcomponentStage.ConnectorEdge connection in connector.GetConnections())
                    {
                        // The routed edge's end away from the connector is the member node, which
                        // is part of the group key.
                        Node opposite = connection.GetRoutedEdge().Opposite(connector.Node);
                        object? groupId;
                        // A routed edge leaving the connector belongs to an incoming connection,
                        // so the group id is read at the connecting edge's target end; otherwise
                        // at its source end.
                        if (connection.GetRoutedEdge().Source == connector.Node)
                        {
                            groupId = this.GetGroupId(connection.GetOriginalEdge(), false);
                        }
                        else
                        {
                            groupId = this.GetGroupId(connection.GetOriginalEdge(), true);
                        }

                        if (groupId != null)
                        {
                            SubcomponentStage.GroupKey key = new SubcomponentStage.GroupKey(opposite, groupId);
                            if (!groups.ContainsKey(key))
                            {
                                groups[key] = new YList<Edge>();
                                keys.Add(key);
                            }

                            groups[key]!.Add(connection.RoutedEdge);
                        }
                    }

                    if (!groups.RyI())
                    {
                        foreach (SubcomponentStage.GroupKey key in keys)
                        {
                            YList<Edge>? group = groups[key];
                            if (group!.Count >= 2)
                            {
                                Edge representative = group.Pop();
                                foreach (Edge edge in group)
                                {
                                    graph.Remove(edge);
                                }

                                group.AddFirst(representative);
                                merged.Add(group);
                            }
                        }
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// Reinserts the removed group members and gives each the representative's path, reversed
        /// for members whose source differs from the representative's; the reversed list is built
        /// at most once per group.
        /// </summary>
        private void RestoreGroupedEdges(LayoutGraph graph, List<YList<Edge>?>? mergedEdges)
        {
            if (mergedEdges != null && !CollectionOps.IsNullOrEmpty(mergedEdges))
            {
                for (int i = 0; i < mergedEdges.Count; i++)
                {
                    YList<Edge> group = mergedEdges[i]!;
                    Edge representative = group.Pop();
                    YList<PointD> path = GraphPathHelpers.GetPathList(representative);
                    YList<PointD>? reversedPath = null;
                    foreach (Edge edge in group)
                    {
                        graph.Reinsert(edge);
                        if (representative.Source == edge.Source)
                        {
                            GraphPathHelpers.SetPath(edge, path);
                        }
                        else
                        {
                            if (reversedPath == null)
                            {
                                reversedPath = new YList<PointD>(path);
                                reversedPath.Reverse();
                            }

                            GraphPathHelpers.SetPath(edge, reversedPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: an edge with source edge group id "a" and source port group id "b" yields "a"
        /// for atSource; with only "b" it yields "b"; with neither, null.
        /// </summary>
        private object? GetGroupId(Edge edge, bool atSource)
        {
            DelegatingMapper<Edge, object?>? edgeGroupIds = atSource ? this.sourceEdgeGroupIds : this.targetEdgeGroupIds;
            if (edgeGroupIds != null)
            {
                object? edgeGroupId = edgeGroupIds[edge];
                if (edgeGroupId != null)
                {
                    return edgeGroupId;
                }
            }

            DelegatingMapper<Edge, object?>? portGroupIds = atSource ? this.sourcePortGroupIds : this.targetPortGroupIds;
            if (portGroupIds != null)
            {
                object? portGroupId = portGroupIds[edge];
                if (portGroupId != null)
                {
                    return portGroupId;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: a node at (10, 20) of size 40 × 20 has center (30, 30), so a label at (25, 45)
        /// is stored at (-5, 15). One EQJ per label is written into labelOffsets under the node.
        /// </summary>
        private void StoreLabelOffsets(Node node)
        {
            NodeLayout layout = node.Layout;
            NodeLabel[] labels = node.Labels.ToArray();
            EQJ[] offsets = new EQJ[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                IOrientedRectangle labelLayout = labels[i].Layout;
                offsets[i] = new EQJ(RectangleOps.Translated(labelLayout, -(layout.X + layout.Width * 0.5), -(layout.Y + layout.Height * 0.5)),
                    labels[i], null);
            }

            this.labelOffsets![node] = offsets;
        }

        /// <summary>
        /// Gives each routed edge of the connector its own copy of the default router descriptor
        /// and counts the edge's hierarchical routing style for the vote in RouteOuterEdges.
        /// </summary>
        private void ConfigureEdgeDescriptors(SideConnector connector, EdgeRouterEdgeDescriptor defaultDescriptor, IMapper<Edge, EdgeRouterEdgeDescriptor?> routerDescriptors, int[] styleCounts)
        {
            foreach (SubcomponentStage.ConnectorEdge connection in connector.GetConnections())
            {
                Edge original = connection.GetOriginalEdge();
                EdgeRouterEdgeDescriptor descriptor = (EdgeRouterEdgeDescriptor) defaultDescriptor.CreateCopy();
                HierarchicalLayoutEdgeDescriptor hierarchicalDescriptor = this.GetEdgeDescriptor(original);
                zaldaNia.Layout.Hierarchical.RoutingStyle style = hierarchicalDescriptor.RoutingStyleDescriptor.DefaultRoutingStyle;
                styleCounts[(int) style]++;
                // A source whose Graph is null is not in the currently shown graph, so the member
                // node is at the target end and the last segment gets the hierarchical minimum;
                // otherwise the first segment does.
                if (original.Source.Graph == null)
                {
                    descriptor.MinimumLastSegmentLength = hierarchicalDescriptor.MinimumLastSegmentLength;
                }
                else
                {
                    descriptor.MinimumFirstSegmentLength = hierarchicalDescriptor.MinimumFirstSegmentLength;
                }

                routerDescriptors[connection.GetRoutedEdge()] = descriptor;
            }
        }

        /// <summary>
        /// Example: with a minimum last segment of 20 and a routed last segment of 35, the
        /// connecting edge gets a descriptor copy with minimum last segment 0; a segment of 15
        /// leaves the descriptor unchanged. The segment is measured from the port to the nearest
        /// bend, or to the other port when there are no bends.
        /// </summary>
        private void RelaxSegmentLengths(SideConnector connector)
        {
            foreach (SubcomponentStage.ConnectorEdge connection in connector.GetConnections())
            {
                Edge original = connection.GetOriginalEdge();
                Edge routed = connection.GetRoutedEdge();
                ILinkedItemEnumerable<Bend> bends = routed.Bends;
                HierarchicalLayoutEdgeDescriptor
                    descriptor = this.GetEdgeDescriptor(original);
                if (original.Source.Graph == null)
                {
                    PointD
                        port = routed.TargetPortLocation;
                    PointD
                        previous = bends.Count > 0 ? bends.Last!.Location : routed.SourcePortLocation;
                    if (port.DistanceTo(previous) > descriptor.MinimumLastSegmentLength)
                    {
                        HierarchicalLayoutEdgeDescriptor
                            relaxed = (HierarchicalLayoutEdgeDescriptor) descriptor.CreateCopy();
                        relaxed.MinimumLastSegmentLength = 0;
                        this.edgeDescriptors![original] = relaxed;
                    }
                }
                else
                {
                    PointD
                        port = routed.SourcePortLocation;
                    PointD
                        next = bends.Count > 0 ? bends.First!.Location : routed.TargetPortLocation;
                    if (port.DistanceTo(next) > descriptor.MinimumFirstSegmentLength)
                    {
                        HierarchicalLayoutEdgeDescriptor
                            relaxed = (HierarchicalLayoutEdgeDescriptor) descriptor.CreateCopy();
                        relaxed.MinimumFirstSegmentLength = 0;
                        this.edgeDescriptors![original] = relaxed;
                    }
                }
            }
        }

        /// <summary>
        /// Reinserts each dummy removed in CreateConnectors, centers it on the routed port and
        /// makes it that edge's end. The port is saved before ChangeEdge and set again afterwards
        /// so it stays where routing put it. Nothing happens when the map or list is null or the
        /// list is empty.
        /// </summary>
        private static void ReconnectDummyNodes(LayoutGraph graph, IMapper<Node, Edge>? dummyEdges, YList<Node>? dummies, bool asTarget)
        {
            if (dummyEdges != null && dummies != null && dummies.Count != 0)
            {
                foreach (Node dummy in dummies)
                {
                    graph.Reinsert(dummy);
                    Edge edge = dummyEdges[dummy];
                    if (asTarget)
                    {
                        PointD port = edge.TargetPortLocation;
                        dummy.Layout.SetCenter(port.X, port.Y);
                        graph.ChangeEdge(edge, edge.Source, dummy);
                        edge.TargetPortLocation = port;
                    }
                    else
                    {
                        PointD port = edge.SourcePortLocation;
                        dummy.Layout.SetCenter(port.X, port.Y);
                        graph.ChangeEdge(edge, dummy, edge.Target);
                        edge.SourcePortLocation = port;
                    }
                }
            }
        }

        /// <summary>
        /// Inside a pushed context layer only edges touching a connector node are selected for
        /// routing; the selection disappears with the layer.
        /// </summary>
        private static void RouteEdges(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter router, IMapper<Node, bool> connectorNodes)
        {
            using (graph.Context.PushLayer())
            {
                graph.Context.AddItemData(LayoutKeys.RouteEdgesDataKey,
                    Mappers.FromDelegate<Edge, bool>(edge => connectorNodes[edge.Source] || connectorNodes[edge.Target], null));
                router.ApplyLayout(graph);
            }
        }

        /// <summary>
        /// Creates four connector nodes at indices 0 Up, 1 Right, 2 Down, 3 Left, the order
        /// GetPreferredDirection maps back, and moves each connection's dummy edge from its dummy
        /// to the connector of its chosen side. Without connections all four slots stay null.
        /// Grouped connections share a direction and port candidate; the others follow their
        /// layers.
        /// </summary>
        private SideConnector?[] CreateConnectors(LayoutGraph graph, SubcomponentInfo subcomponent, IMapper<Node, Edge> dummyEdges)
        {
            List<ComponentConnectingEdge>? outgoing = subcomponent.GetOutgoing();
            List<ComponentConnectingEdge>? incoming = subcomponent.GetIncoming();
            List<ComponentConnectingEdge> connections = new List<ComponentConnectingEdge>();
            if (outgoing != null)
            {
                CollectionOps.AddAll(connections, outgoing);
            }

            if (incoming != null)
            {
                CollectionOps.AddAll(connections, incoming);
            }

            SideConnector?[] connectors = new SideConnector[4];
            if (!CollectionOps.IsNullOrEmpty(connections))
            {
                connectors[0] = new SideConnector(graph.CreateNode()!, Direction.Up);
                connectors[1] = new SideConnector(graph.CreateNode()!, Direction.Right);
                connectors[2] = new SideConnector(graph.CreateNode()!, Direction.Down);
                connectors[3] = new SideConnector(graph.CreateNode()!, Direction.Left);
                Myk<SubcomponentStage.GroupKey, List<ComponentConnectingEdge>?> groups = new Myk<SubcomponentStage.GroupKey, List<ComponentConnectingEdge>?>();
                List<List<ComponentConnectingEdge>?> groupLists = new List<List<ComponentConnectingEdge>?>();
                foreach (ComponentConnectingEdge connection in connections)
                {
                    // Group key: the member node at the component end plus that end's group id;
                    // connections without a group id stay ungrouped.
                    SubcomponentStage.GroupKey? key;
                    if (connection.Wyt9() == subcomponent)
                    {
                        object? sourceGroupId = this.GetGroupId(connection.Jytb(), true);
                        key = sourceGroupId != null ? new SubcomponentStage.GroupKey(connection.tytU(), sourceGroupId) : null;
                    }
                    else
                    {
                        object? targetGroupId = this.GetGroupId(connection.Jytb(), false);
                        key = targetGroupId != null ? new SubcomponentStage.GroupKey(connection.gytH(), targetGroupId) : null;
                    }

                    if (key != null)
                    {
                        if (!groups.ContainsKey(key))
                        {
                            groups[key] = new List<ComponentConnectingEdge>();
                            groupLists.Add(groups[key]);
                        }

                        groups[key]!.Add(connection);
                    }
                }

                DefaultingHashMap<ComponentConnectingEdge, SubcomponentStage.PortInfo?>? sharedInfos = null;
                if (!CollectionOps.IsNullOrEmpty(groupLists))
                {
                    sharedInfos = new DefaultingHashMap<ComponentConnectingEdge, SubcomponentStage.PortInfo?>();
                    foreach (List<ComponentConnectingEdge>? group in groupLists)
                    {
                        // A group of two or more votes on a side: same-layer connections count a
                        // stored or flow-derived direction, others count the flow direction when
                        // heading to a later layer and the reverse flow direction otherwise.
                        if (group!.Count >= 2)
                        {
                            int[] counts = new int[4];
                            int flow = (int) this.GetFlowDirection();
                            int reverse = (int) this.GetReverseFlowDirection();
                            foreach (ComponentConnectingEdge connection in group)
                            {
                                bool isOutgoing = connection.Wyt9() == subcomponent;
                                int
                                    sourceLayer = this.GetSourceLayer(connection);
                                int
                                    targetLayer = this.GetTargetLayer(connection);
                                if (sourceLayer == targetLayer)
                                {
                                    if (this.edgeDirections!.VY7(connection))
                                    {
                                        Direction direction = this.edgeDirections[connection];
                                        if (isOutgoing)
                                        {
                                            counts[(int) direction]++;
                                        }
                                        else
                                        {
                                            counts[(int) KPz.MO2(direction)]++;
                                        }
                                    }
                                    else
                                    {
                                        counts[(int) KPz.BOW(this.GetFlowDirection())]++;
                                    }
                                }
                                else if (isOutgoing)
                                {
                                    counts[sourceLayer < targetLayer ? flow : reverse]++;
                                }
                                else
                                {
                                    counts[sourceLayer > targetLayer ? flow : reverse]++;
                                }
                            }

                            // The shared candidate comes from the first member whose own candidate
                            // is bound to a specific side or is concrete; without such a member
                            // the shared Candidate stays null.
                            SubcomponentStage.PortInfo shared = new SubcomponentStage.PortInfo(null, null, this.GetPreferredDirection(counts));
                            foreach (ComponentConnectingEdge connection in group)
                            {
                                bool isOutgoing = connection.Wyt9() == subcomponent;
                                SubcomponentStage.PortInfo? info = this.GetPortInfo(connection.Jytb(), isOutgoing);
                                if (info != null)
                                {
                                    if (!info.Candidate!.IsOnAnySide(null) ||
                                        info.Candidate.IsConcrete)
                                    {
                                        shared.Candidate = info.Candidate;
                                        shared.OriginalCandidate = info.OriginalCandidate;
                                        break;
                                    }
                                }
                            }

                            foreach (ComponentConnectingEdge connection in group)
                            {
                                sharedInfos[connection] = shared;
                            }
                        }
                    }
                }

                foreach (ComponentConnectingEdge connection in connections)
                {
                    bool isOutgoing = connection.Wyt9() == subcomponent;
                    Node dummy = isOutgoing ? connection.byt6! : connection.uyt4!;
                    SubcomponentStage.PortInfo? info = null;
                    Direction?
                        direction;
                    Edge
                        dummyEdge;
                    if (sharedInfos != null && sharedInfos.VY7(connection))
                    {
                        info = sharedInfos[connection];
                        direction = info!.PreferredDirection;
                    }
                    else
                    {
                        info = this.GetPortInfo(connection.Jytb(), isOutgoing);
                        int
                            sourceLayer = this.GetSourceLayer(connection);
                        int
                            targetLayer = this.GetTargetLayer(connection);
                        // Example for TopToBottom: an outgoing connection from layer 2 to layer 5
                        // leaves Down, one from layer 2 to layer 1 leaves Up; for incoming
                        // connections the comparison is mirrored.
                        if (sourceLayer == targetLayer)
                        {
                            direction = this.GetDirectionForSameLayer(connection, isOutgoing, info);
                        }
                        else if (isOutgoing)
                        {
                            direction = sourceLayer < targetLayer ? this.GetFlowDirection() : this.GetReverseFlowDirection();
                        }
                        else
                        {
                            direction = sourceLayer > targetLayer ? this.GetFlowDirection() : this.GetReverseFlowDirection();
                        }
                    }

                    // Connectors are indexed by the direction's int value.
                    SideConnector
                        connector = connectors[(int) direction.Value]!;
                    // For outgoing connections the edge from the member node into the dummy is
                    // turned to end at the connector; for incoming ones the edge out of the dummy
                    // starts there. The dummy is then removed, and dummyEdges lets
                    // ReconnectDummyNodes find its edge later.
                    if (isOutgoing)
                    {
                        dummyEdge = dummy.FirstInEdge;
                        graph.ChangeEdge(dummyEdge, dummyEdge.Source, connector.Node);
                    }
                    else
                    {
                        dummyEdge = dummy.FirstOutEdge;
                        graph.ChangeEdge(dummyEdge, connector.Node, dummyEdge.Target);
                    }

                    dummyEdges[dummy] = dummyEdge;
                    this.SetConnectorPortCandidates(connection, isOutgoing, dummyEdge, info, connector);
                    connector.AddConnection(connection.Jytb(), dummyEdge);
                    graph.Remove(dummy);
                }

                this.PlaceConnectors(subcomponent, connectors);
            }
            
            return connectors;
        }

        /// <summary>
        /// Picks the index with the highest count, starting from the flow direction so ties keep
        /// it; any other index wins only with a strictly higher count. Example with the flow at
        /// index 2: [2, 0, 2, 0] gives index 2 (Down) and [1, 0, 1, 2] gives index 3 (Left).
        /// </summary>
        private Direction GetPreferredDirection(int[] counts)
        {
            int
                flow = (int) this.GetFlowDirection(),
                maxCount = counts[flow],
                best = flow;
            for (int i = 0; i < counts.Length; i++)
            {
                if (counts[i] > maxCount)
                {
                    maxCount = counts[i];
                    best = i;
                }
            }

            if (best == 0)
            {
                return Direction.Up;
            }

            if (best == 1)
            {
                return Direction.Right;
            }

            if (best == 2)
            {
                return Direction.Down;
            }

            return Direction.Left;
        }

        /// <summary>
        /// When the other end is also in a component, the first end to ask stores the flow-derived
        /// preferred direction and gets it when outgoing, or the alternative when incoming; the
        /// other end reuses the stored value, as is when outgoing and through KPz.MO2 when
        /// incoming. Otherwise a port candidate on one of those two sides is followed, falling back
        /// to preferred.
        /// </summary>
        private Direction GetDirectionForSameLayer(ComponentConnectingEdge connection, bool isOutgoing, SubcomponentStage.PortInfo? info)
        {
            Direction
                alternative = KPz.lOd(this.GetFlowDirection()),
                preferred = KPz.BOW(this.GetFlowDirection());
            if ((isOutgoing ? connection.tytq() : connection.Wyt9()) != null)
            {
                if (this.edgeDirections!.VY7(connection))
                {
                    Direction stored = this.edgeDirections[connection];
                    if (isOutgoing)
                    {
                        return stored;
                    }

                    return KPz.MO2(stored);
                }

                this.edgeDirections[connection] = preferred;
                if (isOutgoing)
                {
                    return preferred;
                }

                return alternative;
            }

            if (info != null)
            {
                Direction sideDirection = SideToDirection(info.Candidate!.Side);
                if (sideDirection.Equals(alternative) || sideDirection.Equals(preferred))
                {
                    return sideDirection;
                }
            }

            return preferred;
        }

        /// <summary>
        /// TopToBottom and any value not listed give Down.
        /// </summary>
        private Direction GetFlowDirection()
        {
            switch (hierarchicalLayout.LayoutOrientation)
            {
                case LayoutOrientation.RightToLeft:
                    return Direction.Left;
                case LayoutOrientation.LeftToRight:
                    return Direction.Right;
                case LayoutOrientation.BottomToTop:
                    return Direction.Up;
                default:
                    return Direction.Down;
            }
        }

        /// <summary>
        /// Opposite of GetFlowDirection; TopToBottom and any value not listed give Up.
        /// </summary>
        private Direction GetReverseFlowDirection()
        {
            switch (hierarchicalLayout.LayoutOrientation)
            {
                case LayoutOrientation.RightToLeft:
                    return Direction.Right;
                case LayoutOrientation.LeftToRight:
                    return Direction.Left;
                case LayoutOrientation.BottomToTop:
                    return Direction.Down;
                default:
                    return Direction.Up;
            }
        }

        /// <summary>
        /// A missing layer reads as 0; GetTargetLayer below works the same way for the target end.
        /// </summary>
        private int GetSourceLayer(ComponentConnectingEdge connection)
        {
            if (connection.Wyt9() != null)
            {
                return this.layerIndices![connection.Wyt9()!.GetLayoutReferenceNode()!].GetValueOrDefault();
            }

            return this.layerIndices![connection.tytU()].GetValueOrDefault();
        }

        private int GetTargetLayer(ComponentConnectingEdge connection)
        {
            if (connection.tytq() != null)
            {
                return this.layerIndices![connection.tytq()!.GetLayoutReferenceNode()!].GetValueOrDefault();
            }

            return this.layerIndices![connection.gytH()].GetValueOrDefault();
        }

        /// <summary>
        /// Tests each candidate in list order against Any, Top, Bottom, Left and Right relative to
        /// the layout direction; the first hit returns a copy fixed to that side plus the candidate
        /// itself, without a preferred direction. An earlier candidate wins even if a later one is
        /// on Any. Null when the edge has no candidates or none matches.
        /// </summary>
        private SubcomponentStage.PortInfo? GetPortInfo(Edge edge, bool atSource)
        {
            EdgePortCandidates? candidates = this.x7hm(edge, atSource);
            if (candidates == null)
            {
                return null;
            }

            Direction direction = SubcomponentStage.ToDirection(hierarchicalLayout.LayoutOrientation);
            foreach (LayoutPortCandidate candidate in candidates.portCandidates)
            {
                if (candidate.IsOnAnySide(direction))
                {
                    return new SubcomponentStage.PortInfo(candidate.WithSide(PortSides.Any), candidate, null);
                }

                if (candidate.IsOnSide(PortSides.Top, direction))
                {
                    return new SubcomponentStage.PortInfo(candidate.WithSide(PortSides.Top), candidate, null);
                }

                if (candidate.IsOnSide(PortSides.Bottom, direction))
                {
                    return new SubcomponentStage.PortInfo(candidate.WithSide(PortSides.Bottom), candidate, null);
                }

                if (candidate.IsOnSide(PortSides.Left, direction))
                {
                    return new SubcomponentStage.PortInfo(candidate.WithSide(PortSides.Left), candidate, null);
                }

                if (candidate.IsOnSide(PortSides.Right, direction))
                {
                    return new SubcomponentStage.PortInfo(candidate.WithSide(PortSides.Right), candidate, null);
                }
            }

            return null;
        }

        /// <summary>
        /// Same mapping as GetFlowDirection, but an orientation not listed throws
        /// ArgumentException.
        /// </summary>
        private static Direction ToDirection(LayoutOrientation orientation)
        {
            switch (orientation)
            {
                case LayoutOrientation.TopToBottom:
                    return Direction.Down;
                case LayoutOrientation.LeftToRight:
                    return Direction.Right;
                case LayoutOrientation.BottomToTop:
                    return Direction.Up;
                case LayoutOrientation.RightToLeft:
                    return Direction.Left;
                default:
                    throw new ArgumentException(string.Format("Invalid layout orientation: {0}", orientation));
            }
        }

        /// <summary>
        /// Same mapping again, throwing InvalidOperationException for an orientation not listed.
        /// </summary>
        internal Direction w7hL()
        {
            switch (hierarchicalLayout.LayoutOrientation)
            {
                case LayoutOrientation.TopToBottom:
                    return Direction.Down;
                case LayoutOrientation.LeftToRight:
                    return Direction.Right;
                case LayoutOrientation.BottomToTop:
                    return Direction.Up;
                case LayoutOrientation.RightToLeft:
                    return Direction.Left;
                default:
                    throw new InvalidOperationException("The layout orientation is invalid:");
            }
        }

        /// <summary>
        /// Port candidates at the requested end, or null when that mapper is not set.
        /// </summary>
        internal EdgePortCandidates? x7hm(Edge edge, bool atSource)
        {
            DelegatingMapper<Edge, EdgePortCandidates>? candidates = atSource ? this.U7hZ : this.H7hs;
            if (candidates != null)
            {
                return candidates[edge];
            }

            return null;
        }

        internal NodePortCandidates? B7hA(Node node)
        {
            return this.nodePortCandidates?[node];
        }

        /// <summary>
        /// Example: an Up connector lies above the component, so the dummy edge meets it on its
        /// Bottom side while Top is stored on the connection for RestoreConnectingEdges. The other
        /// directions mirror this.
        /// </summary>
        private void SetConnectorPortCandidates(ComponentConnectingEdge connection, bool isOutgoing, Edge dummyEdge, SubcomponentStage.PortInfo? info, SideConnector connector)
        {
            LayoutPortCandidate candidate, oppositeCandidate;
            if (Direction.Up.Equals(connector.Side))
            {
                candidate = LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1);
                oppositeCandidate = LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1);
            }
            else if (Direction.Right.Equals(connector.Side))
            {
                candidate = LayoutPortCandidate.CreateFree(PortSides.Right, 0.0, 1);
                oppositeCandidate = LayoutPortCandidate.CreateFree(PortSides.Left, 0.0, 1);
            }
            else if (Direction.Down.Equals(connector.Side))
            {
                candidate = LayoutPortCandidate.CreateFree(PortSides.Bottom, 0.0, 1);
                oppositeCandidate = LayoutPortCandidate.CreateFree(PortSides.Top, 0.0, 1);
            }
            else
            {
                candidate = LayoutPortCandidate.CreateFree(PortSides.Left, 0.0, 1);
                oppositeCandidate = LayoutPortCandidate.CreateFree(PortSides.Right, 0.0, 1);
            }

            if (isOutgoing)
            {
                connection.GytF = candidate;
            }
            else
            {
                connection.KytI = candidate;
            }

            DelegatingMapper<Edge, EdgePortCandidates>? portCandidates = isOutgoing ? this.U7hZ : this.H7hs;
            // The component end keeps the edge's own candidate when one exists; a concrete
            // candidate also fixes the port, using the offset of the edge's own candidate or,
            // without one, the connecting edge's current port location.
            if (info != null && info.Candidate != null)
            {
                if (info.Candidate.IsConcrete)
                {
                    if (info.OriginalCandidate != null)
                    {
                        PointD offset = info.OriginalCandidate.Offset;
                        if (isOutgoing)
                        {
                            dummyEdge.SourcePortOffset = offset;
                        }
                        else
                        {
                            dummyEdge.TargetPortOffset = offset;
                        }
                    }
                    else if (isOutgoing)
                    {
                        dummyEdge.SourcePortLocation = connection.Jytb().SourcePortLocation;
                    }
                    else
                    {
                        dummyEdge.TargetPortLocation = connection.Jytb().TargetPortLocation;
                    }
                }

                portCandidates![dummyEdge] = new EdgePortCandidates(info.Candidate);
            }

            if (isOutgoing)
            {
                this.H7hs![dummyEdge] = new EdgePortCandidates(oppositeCandidate);
            }
            else
            {
                this.U7hZ![dummyEdge] = new EdgePortCandidates(oppositeCandidate);
            }
        }

        /// <summary>
        /// Example for TopToBottom with nodes spanning X 0..200 and Y 0..100 and
        /// MinimumLayerDistance 80: the box is X -60..260 and Y -60..180, Up and Down are 320 × 1
        /// lines at Y -60 and 180, Left and Right 1 × 240 lines at X -60 and 260. The
        /// representative bounds ignore labels.
        /// </summary>
        private void PlaceConnectors(SubcomponentInfo subcomponent, SideConnector?[] connectors)
        {
            SideConnector
                up = connectors[(int) Direction.Up]!,
                down = connectors[(int) Direction.Down]!,
                left = connectors[(int) Direction.Left]!,
                right = connectors[(int) Direction.Right]!;
            double
                minX = double.MaxValue,
                maxX = double.MinValue,
                minY = double.MaxValue,
                maxY = double.MinValue;
            foreach (Node node in subcomponent.GetNodes())
            {
                NodeLayout layout = node.Layout;
                minX = Math.Min(layout.X, minX);
                maxX = Math.Max(layout.X + layout.Width, maxX);
                minY = Math.Min(layout.Y, minY);
                maxY = Math.Max(layout.Y + layout.Height, maxY);
            }

            subcomponent.SetRepresentativeBounds(new RectD(minX, minY, maxX - minX, maxY - minY));
            switch (hierarchicalLayout.LayoutOrientation)
            {
                case LayoutOrientation.RightToLeft:
                    minX -= Math.Max(60, hierarchicalLayout.MinimumLayerDistance);
                    maxX += 60;
                    minY -= 60;
                    maxY += 60;
                    break;
                case LayoutOrientation.LeftToRight:
                    minX -= 60;
                    maxX += Math.Max(60, hierarchicalLayout.MinimumLayerDistance);
                    minY -= 60;
                    maxY += 60;
                    break;
                case LayoutOrientation.BottomToTop:
                    minX -= 60;
                    maxX += 60;
                    minY -= Math.Max(60, hierarchicalLayout.MinimumLayerDistance);
                    maxY += 60;
                    break;
                default:
                    minX -= 60;
                    maxX += 60;
                    minY -= 60;
                    maxY += Math.Max(60, hierarchicalLayout.MinimumLayerDistance);
                    break;
            }

            double width = maxX - minX, height = maxY - minY;
            up.Node.Layout.SetSize(width, 1);
            down.Node.Layout.SetSize(width, 1);
            left.Node.Layout.SetSize(1, height);
            right.Node.Layout.SetSize(1, height);
            up.Node.Layout.SetLocation(minX, minY);
            down.Node.Layout.SetLocation(minX, maxY);
            left.Node.Layout.SetLocation(minX, minY);
            right.Node.Layout.SetLocation(maxX, minY);
        }

        /// <summary>
        /// Falls back to DefaultEdgeDescriptor when the edge has no entry.
        /// </summary>
        private HierarchicalLayoutEdgeDescriptor GetEdgeDescriptor(Edge edge)
        {
            return this.edgeDescriptors![edge] ?? hierarchicalLayout.DefaultEdgeDescriptor;
        }

        /// <summary>
        /// Bottom and any value not listed give Down.
        /// </summary>
        private static Direction SideToDirection(PortSides side)
        {
            switch (side)
            {
                case PortSides.Right:
                    return Direction.Right;
                case PortSides.Left:
                    return Direction.Left;
                case PortSides.Top:
                    return Direction.Up;
                default:
                    return Direction.Down;
            }
        }

        /// <summary>
        /// Runs the descriptor's own algorithm on the currently shown graph; without one the nodes
        /// keep their positions. During the run the descriptor data, the three constraint keys and,
        /// with a grid, the cell data are hidden, the anchor or null is set as connector node, and
        /// a pushed context layer drops data the algorithm adds; everything is restored afterwards.
        /// </summary>
        private void ApplySubcomponentLayout(LayoutGraph graph, SubcomponentInfo subcomponent)
        {
            ILayoutAlgorithm? algorithm = subcomponent.descriptor.LayoutAlgorithm;
            if (algorithm == null)
            {
                return;
            }

            RestoreToken descriptorToken = graph.Context.HideItemData(HierarchicalLayout.SubcomponentDescriptorDataKey);
            subcomponent.descriptor.SetConnectorNode(subcomponent.GetReferenceNode());
            RestoreToken firstConstraintToken = graph.Context.HideItemData(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            RestoreToken secondConstraintToken = graph.Context.HideItemData(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
            RestoreToken thirdConstraintToken = graph.Context.HideItemData(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
            IDisposable? cellToken = null;
            if (cellDescriptors != null)
            {
                cellToken = graph.Context.HideItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            }

            using (graph.Context.PushLayer())
            {
                algorithm.ApplyLayout(graph);
            }

            descriptorToken.Restore();
            subcomponent.descriptor.SetConnectorNode(null);
            if (cellToken != null)
            {
                cellToken.Dispose();
            }

            firstConstraintToken.Restore();
            secondConstraintToken.Restore();
            thirdConstraintToken.Restore();
        }

        /// <summary>
        /// Null for nodes outside every component.
        /// </summary>
        internal SubcomponentInfo? GetSubcomponent(Node node)
        {
            return this.subcomponentOfNode![node];
        }

        /// <summary>
        /// Groups nodes by descriptor in the order descriptors first appear in graph.Nodes, which
        /// fixes each component's index in every array of the stage. Throws ArgumentException when
        /// a component's nodes lie in different fixed grid cells or on different group levels, when
        /// a group child is in another component, or when a member group has a descendant outside
        /// it. The layout reference node receives the common parent, fixed cell, first node's given
        /// layer and proxy data.
        /// </summary>
        private SubcomponentInfo[]? CreateSubcomponents(LayoutGraph graph, IMapper<Node, SubcomponentDescriptor?>? subcomponentDescriptors)
        {
            if (subcomponentDescriptors == null)
            {
                return null;
            }

            Myk<SubcomponentDescriptor, YList<Node>?> nodesByDescriptor = new Myk<SubcomponentDescriptor, YList<Node>?>();
            List<SubcomponentDescriptor> descriptors = new List<SubcomponentDescriptor>();
            foreach (Node node in graph.Nodes)
            {
                SubcomponentDescriptor? descriptor = subcomponentDescriptors[node];
                if (descriptor != null)
                {
                    if (!nodesByDescriptor.ContainsKey(descriptor))
                    {
                        nodesByDescriptor[descriptor] = new YList<Node>();
                        descriptors.Add(descriptor);
                    }

                    nodesByDescriptor[descriptor]!.Add(node);
                }
            }

            // A descriptor mapper exists but no node uses a descriptor.
            if (CollectionOps.IsNullOrEmpty(descriptors))
            {
                return null;
            }

            bool fromSketch = hierarchicalLayout.FromSketchMode;
            YList<Node>? groupNodes = null;
            if (GraphPathHelpers.HasLayoutGrid(graph))
            {
                this.grouping = LayoutGraphGrouping.CopyGrouping(graph);
                groupNodes = new YList<Node>();
            }

            if (GraphPathHelpers.GetLayoutGrid(graph) != null)
            {
                this.cellDescriptors = graph.Context.GetItemMapper(LayoutGrid.LayoutGridCellDescriptorDataKey, false);
            }

            if (graph.Context.GetItemData(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey) != null ||
                graph.Context.GetItemData(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey) != null ||
                graph.Context.GetItemData(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey) != null ||
                graph.Context.GetItemData(HierarchicalLayout.LayerIndexResultDataKey) != null ||
                graph.Context.GetItemData(HierarchicalLayout.SequenceIndexResultDataKey) != null)
            {
                this.proxyNodeData = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, SubcomponentProxyData>();
                graph.Context.AddItemData(B7ht, this.proxyNodeData);
            }

            this.givenLayerIndices = graph.Context.GetItemMapper(GivenLayersAssigner.LayerIndexDataKey, false);
            SubcomponentInfo[] subcomponents = new SubcomponentInfo[descriptors.Count];
            for (int i = 0; i < descriptors.Count; i++)
            {
                SubcomponentDescriptor descriptor = descriptors[i];
                YList<Node>? nodes = nodesByDescriptor[descriptor];
                SubcomponentInfo subcomponent = new SubcomponentInfo(descriptor, graph, nodes, fromSketch);
                subcomponents[i] = subcomponent;
                // The first node's fixed cell is the reference; a dynamic cell counts as none.
                LayoutGrid.CellDescriptor cell = EmptyCell;
                LayoutGrid.CellDescriptor? firstCell = this.cellDescriptors?[nodes.First!];
                if (firstCell != null && !firstCell.IsDynamic)
                {
                    cell = firstCell;
                }

                object? level = null;
                foreach (Node node in nodes)
                {
                    this.subcomponentOfNode![node] = subcomponent;
                    LayoutGrid.CellDescriptor nodeCell = EmptyCell;
                    LayoutGrid.CellDescriptor? cellOfNode = this.cellDescriptors?[node];
                    if (cellOfNode != null && !cellOfNode.IsDynamic)
                    {
                        nodeCell = cellOfNode;
                    }

                    // Example: the first node in a fixed cell and another node in a dynamic cell;
                    // the second maps to EmptyCell, the cells differ and the method throws.
                    if (!cell.Equals(nodeCell))
                    {
                        throw new ArgumentException(
                            "Nodes in subcomponent need to be in the same layout grid cell");
                    }

                    if (grouping != null)
                    {
                        if (grouping.IsGroupNode(node))
                        {
                            groupNodes!.Add(node);
                        }

                        // Only nodes whose parent is outside every component decide the level; a
                        // node whose parent is a member group must share that group's descriptor.
                        Node?
                            parent = grouping.GetParent(node);
                        if (parent == null || subcomponentDescriptors[parent] == null)
                        {
                            object
                                nodeLevel = parent ?? RootMarker;
                            if (level == null)
                            {
                                level = nodeLevel;
                            }
                            else if (level != nodeLevel)
                            {
                                throw new ArgumentException(
                                    "Nodes in subcomponent must all belong to the same group hierarchy level");
                            }
                        }
                        else if (!descriptor.Equals(subcomponentDescriptors[parent]))
                        {
                            throw new ArgumentException(
                                "Group node must not be in different subcomponent than child node");
                        }
                    }
                }

                // A component nested in a group gets that group as the parent of its layout
                // reference node.
                if (level != null && level != RootMarker && grouping != null)
                {
                    grouping.SetParent(subcomponent.GetLayoutReferenceNode()!, (Node) level);
                }

                if (cell != EmptyCell && cellDescriptors != null)
                {
                    cellDescriptors[subcomponent.GetLayoutReferenceNode()!] = cell;
                }

                // The first node's given layer is copied onto the layout reference node.
                if (givenLayerIndices != null)
                {
                    int layerIndex = givenLayerIndices[nodes.First!];
                    givenLayerIndices[subcomponent.GetLayoutReferenceNode()!] = layerIndex;
                }

                if (proxyNodeData != null)
                {
                    proxyNodeData[subcomponent.GetLayoutReferenceNode()!] = new SubcomponentProxyData(nodes);
                }
            }

            // Group membership is checked once every node has been assigned.
            if (groupNodes != null && groupNodes.Count != 0)
            {
                foreach (Node groupNode in groupNodes)
                {
                    SubcomponentDescriptor groupDescriptor = subcomponentDescriptors[groupNode]!;
                    foreach (Node descendant in grouping!.GetDescendants(groupNode))
                    {
                        if (!groupDescriptor.Equals(subcomponentDescriptors[descendant]))
                        {
                            throw new
                                ArgumentException("Group is part of a subcomponent but not all descendants are in " +
                                                  "the same subcomponent");
                        }
                    }
                }
            }

            return subcomponents;
        }

        /// <summary>
        /// An edge is collected when its endpoints map to different components, null counting as
        /// its own value; edges inside one component or entirely outside are skipped.
        /// </summary>
        private void CollectConnectingEdges(LayoutGraph graph)
        {
            this.connectingEdges = new List<ComponentConnectingEdge>();
            foreach (Edge edge in graph.Edges)
            {
                SubcomponentInfo? sourceComponent = this.GetSubcomponent(edge.Source);
                SubcomponentInfo? targetComponent = this.GetSubcomponent(edge.Target);
                if (sourceComponent != targetComponent)
                {
                    this.connectingEdges.Add(new ComponentConnectingEdge(edge, sourceComponent, targetComponent));
                }
            }
        }

        /// <summary>
        /// Replaces each remaining connecting edge with a chain through 1 × 1 dummy nodes and
        /// removes the edge itself. Example: a in C1 to b in C2 becomes a→s, s→t, t→b with s→t as
        /// inner edge; a in C1 to outside b becomes a→d with inner edge d→b; outside a to b in C2
        /// becomes inner edge a→d and d→b.
        /// </summary>
        private void SplitConnectingEdges(LayoutGraph graph)
        {
            for (int i = 0; i < this.connectingEdges!.Count; i++)
            {
                ComponentConnectingEdge connection = this.connectingEdges[i];
                Edge edge = connection.Jytb();
                SubcomponentInfo? sourceComponent = connection.Wyt9();
                SubcomponentInfo? targetComponent = connection.tytq();
                if (sourceComponent != null && targetComponent != null)
                {
                    Node sourceDummy = graph.CreateNode();
                    Node targetDummy = graph.CreateNode();
                    sourceDummy.Layout.SetSize(1, 1);
                    targetDummy.Layout.SetSize(1, 1);
                    connection.byt6 = sourceDummy;
                    connection.uyt4 = targetDummy;
                    sourceComponent.AddOutgoing(connection);
                    targetComponent.AddIncoming(connection);
                    graph.CreateEdge(edge.Source, sourceDummy);
                    Edge innerEdge = graph.CreateEdge(sourceDummy, targetDummy);
                    connection.Iyqd(innerEdge);
                    graph.CreateEdge(targetDummy, edge.Target);
                }
                else
                {
                    Node dummy = graph.CreateNode(1, 1);
                    if (sourceComponent != null)
                    {
                        connection.byt6 = dummy;
                        graph.CreateEdge(edge.Source, dummy);
                        Edge innerEdge = graph.CreateEdge(dummy, edge.Target);
                        connection.Iyqd(innerEdge);
                        sourceComponent.AddOutgoing(connection);
                    }
                    else if (targetComponent != null)
                    {
                        connection.uyt4 = dummy;
                        Edge innerEdge = graph.CreateEdge(edge.Source, dummy);
                        connection.Iyqd(innerEdge);
                        graph.CreateEdge(dummy, edge.Target);
                        targetComponent.AddIncoming(connection);
                    }
                }

                graph.Remove(edge);
            }
        }

        /// <summary>
        /// A component's anchor is the single node at the far end of its connections. A second
        /// distinct far node or a failing PreventsAnchoring check calls rejected.hYP; IsIsolated
        /// components are never considered; afterwards mismatched grid cells and, in from-sketch
        /// mode, IsOutsideAnchorRange can add more. Components not rejected get the anchor, its
        /// top-left, the connections to it and an integration entry.
        /// </summary>
        private void FindAnchors(LayoutGraph graph, SubcomponentInfo[] subcomponents, LayoutGraphSequenceConstraints constraints)
        {
            DefaultingHashMap<SubcomponentInfo, Node>
                anchors = new DefaultingHashMap<SubcomponentInfo, Node>();
            FYu<SubcomponentInfo>
                rejected = new FYu<SubcomponentInfo>();
            DefaultingHashMap<SubcomponentInfo, List<ComponentConnectingEdge>> anchorConnections = new DefaultingHashMap<SubcomponentInfo, List<ComponentConnectingEdge>>();
            foreach (ComponentConnectingEdge connection in this.connectingEdges!)
            {
                Node
                    source = connection.tytU(),
                    target = connection.gytH();
                SubcomponentInfo? sourceComponent = connection.Wyt9(),
                    targetComponent = connection.tytq();
                if (sourceComponent != null && !rejected.JYr(sourceComponent) && !sourceComponent.IsIsolated())
                {
                    if (this.PreventsAnchoring(sourceComponent, target, source, connection, constraints))
                    {
                        rejected.hYP(sourceComponent);
                    }
                    else
                    {
                        // The first connection fixes the candidate; a connection to a different
                        // node rejects the component, one to the same node joins the list.
                        Node? existingAnchor = anchors[sourceComponent];
                        if (existingAnchor == null)
                        {
                            anchors[sourceComponent] = target;
                            List<ComponentConnectingEdge> list = new List<ComponentConnectingEdge>();
                            list.Add(connection);
                            anchorConnections[sourceComponent] = list;
                        }
                        else if (target != existingAnchor)
                        {
                            rejected.hYP(sourceComponent);
                        }
                        else
                        {
                            anchorConnections[sourceComponent].Add(connection);
                        }
                    }
                }

                if (targetComponent != null && !rejected.JYr(targetComponent) && !targetComponent.IsIsolated())
                {
                    if (this.PreventsAnchoring(targetComponent, source, target, connection, constraints))
                    {
                        rejected.hYP(targetComponent);
                    }
                    else
                    {
                        Node? existingAnchor = anchors[targetComponent];
                        if (existingAnchor == null)
                        {
                            anchors[targetComponent] = source;
                            List<ComponentConnectingEdge> list = new List<ComponentConnectingEdge>();
                            list.Add(connection);
                            anchorConnections[targetComponent] = list;
                        }
                        else if (source != existingAnchor)
                        {
                            rejected.hYP(targetComponent);
                        }
                        else
                        {
                            anchorConnections[targetComponent].Add(connection);
                        }
                    }
                }
            }

            IMapper<Node, LayoutGrid.CellDescriptor>? cells = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            // Anchor and the component's first node must share a grid cell, compared with AreEqual
            // so two null cells count as equal.
            if (anchors.fY5() > 0 && cells != null)
            {
                for (int i = 0; i < subcomponents.Length; i++)
                {
                    SubcomponentInfo subcomponent = subcomponents[i];
                    Node anchor = anchors[subcomponent];
                    if (!rejected.JYr(subcomponent) && anchor != null && !subcomponent.IsAlwaysIntegrated())
                    {
                        LayoutGrid.CellDescriptor?
                            anchorCell = cells[anchor];
                        LayoutGrid.CellDescriptor
                            componentCell = cells[subcomponent.GetNodes().First!];
                        if (!AreEqual(anchorCell, componentCell))
                        {
                            rejected.hYP(subcomponent);
                        }
                    }
                }
            }

            bool fromSketch = hierarchicalLayout.FromSketchMode;
            if (anchors.fY5() > 0 & fromSketch)
            {
                IMapper<Node, IncrementalNodeHint>?
                    hints = graph.Context.GetItemData(HierarchicalLayout.IncrementalNodeHintsDataKey);
                foreach (SubcomponentInfo subcomponent in subcomponents)
                {
                    Node?
                        anchor = anchors[subcomponent];
                    if (!rejected.JYr(subcomponent) && anchor != null && !subcomponent.IsAlwaysIntegrated() && this.IsOutsideAnchorRange(subcomponent, anchor, hints))
                    {
                        rejected.hYP(subcomponent);
                    }
                }
            }

            for (int i = 0; i < subcomponents.Length && anchors.fY5() > 0; i++)
            {
                SubcomponentInfo
                    subcomponent = subcomponents[i];
                if (!rejected.JYr(subcomponent))
                {
                    Node?
                        anchor = anchors[subcomponent];
                    subcomponent.SetLayoutReferenceNode(anchor);
                    List<ComponentConnectingEdge> connectionsToAnchor = new List<ComponentConnectingEdge>();
                    if (anchor != null)
                    {
                        // The anchor's top-left is captured before any layout has moved it.
                        subcomponent.referencePosition = anchor.Layout.TopLeft;
                        List<ComponentConnectingEdge> collected = anchorConnections[subcomponent];
                        for (int j = 0; j < collected.Count; j++)
                        {
                            connectionsToAnchor.Add(collected[j]);
                        }

                        subcomponent.SetOverwriteRouting(connectionsToAnchor);
                        // Allocated once and published under I7Vy; slot i belongs to
                        // subcomponents[i].
                        if (this.integrationInfos == null)
                        {
                            this.integrationInfos = new Jyqe[subcomponents.Length];
                            graph.Context.AddData(I7Vy, this.integrationInfos);
                        }

                        this.integrationInfos[i] = new Jyqe();
                        this.integrationInfos[i].fyqx = anchor;
                        this.integrationInfos[i].oyq8 = subcomponent.GetLayoutReferenceNode();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the far node must not be the anchor: it lies in a component, layer
        /// constraints set the two apart, sequence constraints conflict, their parents differ, or
        /// grouped edges at the outside node are shared with elements beyond this component.
        /// </summary>
        private bool PreventsAnchoring(SubcomponentInfo subcomponent, Node anchor, Node node, ComponentConnectingEdge connection, LayoutGraphSequenceConstraints constraints)
        {
            if (this.subcomponentOfNode![anchor] != null)
            {
                return true;
            }

            IMapper<Node, OrderingConstraintElement>? layerConstraintData = connection.Jytb().Graph.Context.GetItemData(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            SubcomponentInfo?
                ownComponent;
            if (layerConstraintData != null)
            {
                OrderingConstraintElement? anchorData = layerConstraintData[anchor];
                OrderingConstraintElement? nodeData = layerConstraintData[node];
                if (anchorData != null && nodeData != null)
                {
                    // If either element's H7wi is true, a Before constraint between the two in
                    // either direction, or the anchor carrying AtTail or AtHead that the node
                    // lacks, prevents anchoring.
                    if (anchorData.H7wi() || nodeData.H7wi())
                    {
                        if (anchorData.G7wG()!.g7Em(anchorData, nodeData).Any(constraint => constraint.Type == OrderingConstraintType.Before) ||
                            nodeData.G7wG()!.g7Em(nodeData, anchorData).Any(constraint => constraint.Type == OrderingConstraintType.Before))
                        {
                            return true;
                        }

                        if (anchorData.Y7ww.Any(constraint => constraint.Type == OrderingConstraintType.AtTail) &&
                            !nodeData.Y7ww.Any(constraint => constraint.Type == OrderingConstraintType.AtTail) ||
                            anchorData.Y7ww.Any(constraint => constraint.Type == OrderingConstraintType.AtHead) &&
                            !nodeData.Y7ww.Any(constraint => constraint.Type == OrderingConstraintType.AtHead))
                        {
                            return true;
                        }
                    }
                }
            }

            if (!constraints.IsEmpty && this.HasConflictingConstraints(constraints, subcomponent, anchor, node))
            {
                return true;
            }

            if (this.HasDifferentParents(node, anchor))
            {
                return true;
            }

            // Shared grouping at the outside node prevents anchoring unless the component is
            // always integrated.
            ownComponent = this.GetSubcomponent(node);
            return !ownComponent!.IsAlwaysIntegrated() && this.SharesGroupWithOtherComponent(this.subcomponentOfNode, ownComponent, connection);
        }

        /// <summary>
        /// ORs together the constraint type flags at the anchor and over all member nodes; when
        /// both sides have some and the two sets differ, they conflict, e.g. a member using a type
        /// the anchor never uses. Before constraints in both directions between anchor and node
        /// conflict too.
        /// </summary>
        private bool HasConflictingConstraints(LayoutGraphSequenceConstraints constraints, SubcomponentInfo subcomponent, Node anchor, Node node)
        {
            sbyte anchorTypes = 0;
            foreach (OrderingConstraint constraint in constraints.GetConstraints(anchor))
            {
                anchorTypes |= (sbyte) constraint.Type;
            }

            sbyte
                componentTypes = 0;
            foreach (Node componentNode in subcomponent.GetNodes())
            {
                foreach (OrderingConstraint constraint in constraints.GetConstraints(componentNode))
                {
                    componentTypes |= (sbyte) constraint.Type;
                }
            }

            if (componentTypes != 0 && anchorTypes != 0 && anchorTypes != componentTypes)
            {
                return true;
            }

            bool anchorFirst = constraints.GetConstraintsBetween(anchor, node).Any(constraint => constraint.Type == OrderingConstraintType.Before),
                nodeFirst = constraints.GetConstraintsBetween(node, anchor).Any(constraint => constraint.Type == OrderingConstraintType.Before);
            if (anchorFirst & nodeFirst)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With hints, a member marked LayerIncrementally keeps the component in range, and
        /// otherwise an anchor so marked puts it out of range. Without either, the member nodes'
        /// bounds must overlap the anchor along the layering axis. Example for TopToBottom: anchor
        /// Y 100..140 and component Y 90..130 are in range; a component at Y 200..260 is not.
        /// </summary>
        private bool IsOutsideAnchorRange(SubcomponentInfo subcomponent, Node anchor, IMapper<Node, IncrementalNodeHint>? hints)
        {
            YList<Node> nodes = subcomponent.GetNodes();
            if (hints != null)
            {
                if (HasLayerIncrementalNode(subcomponent, hints))
                {
                    return false;
                }

                if (hints[anchor] == IncrementalNodeHint.LayerIncrementally)
                {
                    return true;
                }
            }

            NodeLayout anchorLayout = anchor.Layout;
            RectD bounds = LayoutGeometry.GetNodeBounds(nodes.ToArray());
            return !this.Overlaps(anchorLayout, bounds);
        }

        /// <summary>
        /// Uses Y for vertical orientations and X otherwise, with closed intervals.
        /// </summary>
        private bool Overlaps(NodeLayout layout, RectD bounds)
        {
            bool vertical = hierarchicalLayout.LayoutOrientation == LayoutOrientation.TopToBottom ||
                            hierarchicalLayout.LayoutOrientation == LayoutOrientation.BottomToTop;
            double layoutMin = vertical ? layout.Y : layout.X, layoutMax = vertical ? layout.Y + layout.Height : layout.X + layout.Width, boundsMin = vertical ? bounds.Y : bounds.X,
                boundsMax = vertical ? RectangleOps.MaxY(bounds) : RectangleOps.MaxX(bounds);
            return IntervalsOverlap(layoutMin, layoutMax, boundsMin, boundsMax);
        }

        /// <summary>
        /// Touching ends count: [0, 10] and [10, 20] overlap.
        /// </summary>
        private static bool IntervalsOverlap(double firstMin, double firstMax, double secondMin, double secondMax)
        {
            return secondMin <= firstMax && secondMax >= firstMin;
        }

        /// <summary>
        /// Only in from-sketch mode, and only for components without incremental members that are
        /// not always integrated: true when the sketch position of the component contradicts its
        /// chosen side, or a same-layer node or an edge crossing the anchor's layer sits between
        /// component and anchor. IntegrateSubcomponents then discards the anchor.
        /// </summary>
        private bool IsBlocked(LayoutGraph graph, SubcomponentInfo subcomponent, IMapper<Node, IncrementalNodeHint>? hints,
            IMapper<Edge, IncrementalEdgeHint>? edgeHints)
        {
            if (!hierarchicalLayout.FromSketchMode || HasIncrementalNode(subcomponent, hints))
            {
                return false;
            }

            if (subcomponent.IsAlwaysIntegrated())
            {
                return false;
            }

            bool horizontal = hierarchicalLayout.LayoutOrientation == LayoutOrientation.TopToBottom ||
                              hierarchicalLayout.LayoutOrientation == LayoutOrientation.BottomToTop;
            RectD bounds = subcomponent.originalBounds;
            Node anchor = subcomponent.GetReferenceNode()!;
            int? anchorLayer = this.layerIndices![anchor];
            double layerMin = double.MaxValue;
            double layerMax = double.MinValue;
            bool expectedBefore, actualBefore;
            // Example for TopToBottom with side Left: the component is expected before the anchor
            // and is so when its center X is smaller than the anchor's; a mismatch blocks.
            if (hierarchicalLayout.LayoutOrientation == LayoutOrientation.TopToBottom)
            {
                expectedBefore = subcomponent.GetExternalPorts() == PortSides.Left;
                actualBefore = RectangleOps.CenterX(bounds) < anchor.Layout.CenterX;
            }
            else if (hierarchicalLayout.LayoutOrientation == LayoutOrientation.BottomToTop)
            {
                expectedBefore = subcomponent.GetExternalPorts() == PortSides.Right;
                actualBefore = RectangleOps.CenterX(bounds) > anchor.Layout.CenterX;
            }
            else if (hierarchicalLayout.LayoutOrientation == LayoutOrientation.LeftToRight)
            {
                expectedBefore = subcomponent.GetExternalPorts() == PortSides.Bottom;
                actualBefore = RectangleOps.CenterY(bounds) > anchor.Layout.CenterY;
            }
            else
            {
                expectedBefore = subcomponent.GetExternalPorts() == PortSides.Top;
                actualBefore = RectangleOps.CenterY(bounds) < anchor.Layout.CenterY;
            }

            if (expectedBefore != actualBefore)
            {
                return true;
            }

            // The gap spans from the component's far border to the anchor's near border, e.g. side
            // Left with bounds X 0..50 and the anchor at X 100..140 gives 0..100.
            double gapStart, gapEnd;
            if (horizontal)
            {
                bool onLeft = subcomponent.GetExternalPorts() == PortSides.Left;
                gapStart = onLeft ? bounds.X : anchor.Layout.X + anchor.Layout.Width;
                gapEnd = onLeft ? anchor.Layout.X : RectangleOps.MaxX(bounds);
            }
            else
            {
                bool onTop = subcomponent.GetExternalPorts() == PortSides.Top;
                gapStart = onTop ? bounds.Y : anchor.Layout.Y + anchor.Layout.Height;
                gapEnd = onTop ? anchor.Layout.Y : RectangleOps.MaxY(bounds);
            }

            double layerCenter;
            foreach (Node node in graph.Nodes)
            {
                // Candidates are nodes outside this component, other than its layout reference
                // node, not incremental, not group nodes, and in the anchor's layer: equal values
                // with the same null state.
                if (this.subcomponentOfNode![node] != subcomponent && node != subcomponent.GetLayoutReferenceNode() && !IsIncremental(node, hints) &&
                    (this.grouping == null || !this.grouping.IsGroupNode(node)))
                {
                    int? nodeLayer = this.layerIndices![node], expectedLayer = anchorLayer;
                    if (nodeLayer.GetValueOrDefault() == expectedLayer.GetValueOrDefault() & (nodeLayer != null) == (expectedLayer != null))
                    {
                        NodeLayout layout = node.Layout;
                        layerMin = Math.Min(layerMin, horizontal ? layout.Y : layout.X);
                        layerMax = Math.Max(layerMax, horizontal ? layout.Y + layout.Height : layout.X + layout.Width);
                        if (node != anchor)
                        {
                            // Example for TopToBottom with side Left: anchor center X 120 and
                            // component center X 25; a same-layer node with center X 70 is left of
                            // the anchor and right of the component center, so it blocks.
                            bool nodeBefore = this.IsBefore(horizontal, anchor, node);
                            if (expectedBefore == nodeBefore)
                            {
                                if (expectedBefore && this.IsBeforeBounds(horizontal, bounds, node))
                                {
                                    return true;
                                }

                                if (!expectedBefore && !this.IsBeforeBounds(horizontal, bounds, node))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // Throws when no node of the anchor's layer passed the filter.
            if (layerMin == double.MaxValue)
            {
                throw new InvalidOperationException("Found no node on the integrated component's layer");
            }

            // Center of the anchor's layer across the layering axis.
            layerCenter = (layerMin + layerMax) * 0.5;
            foreach (Edge edge in graph.Edges)
            {
                // Example: a layer at Y 100..140 has center 120; a segment from (60, 80) to (60,
                // 200) of an edge spanning that layer crosses Y 120 at X 60, inside the gap
                // 0..100, so it blocks.
                if (this.subcomponentOfNode![edge.Source] != subcomponent && this.subcomponentOfNode[edge.Target] != subcomponent && !IsSequencedIncrementally(edge, edgeHints) &&
                    !IsIncremental(edge.Source, hints) && !IsIncremental(edge.Target, hints))
                {
                    int? anchorLayerIndex = this.layerIndices![anchor];
                    if (this.SpansLayer(edge, anchorLayerIndex.GetValueOrDefault()))
                    {
                        foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
                        {
                            double minX = Math.Min(segment.FirstEndPoint.X, segment.SecondEndPoint.X);
                            double maxX = Math.Max(segment.FirstEndPoint.X, segment.SecondEndPoint.X);
                            double minY = Math.Min(segment.FirstEndPoint.Y, segment.SecondEndPoint.Y);
                            double maxY = Math.Max(segment.FirstEndPoint.Y, segment.SecondEndPoint.Y);
                            if ((horizontal ? minY : minX) <= layerCenter)
                            {
                                if ((horizontal ? maxY : maxX) >= layerCenter)
                                {
                                    if (IntervalsOverlap(gapStart, gapEnd, horizontal ? minX : minY, horizontal ? maxX : maxY))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        private static bool HasIncrementalNode(SubcomponentInfo subcomponent, IMapper<Node, IncrementalNodeHint>? hints)
        {
            if (hints == null)
            {
                return false;
            }

            foreach (Node node in subcomponent.GetNodes())
            {
                if (SubcomponentStage.IsIncremental(node, hints))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// LayerIncrementally and SequenceIncrementally both count; null hints mean no node is
        /// incremental.
        /// </summary>
        private static bool IsIncremental(Node node, IMapper<Node, IncrementalNodeHint>? hints)
        {
            if (hints == null)
            {
                return false;
            }

            IncrementalNodeHint hint = hints[node];
            return hint == IncrementalNodeHint.LayerIncrementally || hint == IncrementalNodeHint.SequenceIncrementally;
        }

        /// <summary>
        /// Only SequenceIncrementally counts; null hints mean false.
        /// </summary>
        private static bool IsSequencedIncrementally(Edge edge, IMapper<Edge, IncrementalEdgeHint>? edgeHints)
        {
            if (edgeHints == null)
            {
                return false;
            }

            return edgeHints[edge] == IncrementalEdgeHint.SequenceIncrementally;
        }

        /// <summary>
        /// Unlike HasIncrementalNode, only LayerIncrementally counts here.
        /// </summary>
        private static bool HasLayerIncrementalNode(SubcomponentInfo subcomponent, IMapper<Node, IncrementalNodeHint>? hints)
        {
            return hints != null && subcomponent.GetNodes().
                Any(node => hints[node] == IncrementalNodeHint.LayerIncrementally);
        }

        /// <summary>
        /// True when the bounds' center precedes the node's center according to Precedes.
        /// </summary>
        private bool IsBeforeBounds(bool horizontal, RectD bounds, Node node)
        {
            double nodeCenter = horizontal ? node.Layout.CenterX : node.Layout.CenterY, boundsCenter = horizontal ? RectangleOps.CenterX(bounds) : RectangleOps.CenterY(bounds);
            return this.Precedes(nodeCenter, boundsCenter);
        }

        /// <summary>
        /// True when the node's center precedes the reference node's center according to Precedes.
        /// </summary>
        private bool IsBefore(bool horizontal, Node reference, Node node)
        {
            double referenceCenter = horizontal ? reference.Layout.CenterX : reference.Layout.CenterY, nodeCenter = horizontal ? node.Layout.CenterX : node.Layout.CenterY;
            return this.Precedes(referenceCenter, nodeCenter);
        }

        /// <summary>
        /// A smaller coordinate counts as earlier for TopToBottom and RightToLeft, the fallback; a
        /// larger one for BottomToTop and LeftToRight. Example for TopToBottom: reference 10 and
        /// value 5 give true.
        /// </summary>
        private bool Precedes(double reference, double value)
        {
            if (hierarchicalLayout.LayoutOrientation == LayoutOrientation.TopToBottom)
            {
                return value < reference;
            }

            if (hierarchicalLayout.LayoutOrientation == LayoutOrientation.BottomToTop)
            {
                return value > reference;
            }

            if (hierarchicalLayout.LayoutOrientation == LayoutOrientation.LeftToRight)
            {
                return value > reference;
            }

            return value < reference;
        }

        /// <summary>
        /// Reads the group id at the outside end of the connection; with one, any other in or out
        /// edge at the outside node whose other end is not in this component and whose id at the
        /// outside end's opposite side matches counts as sharing. No group id means false.
        /// </summary>
        private bool SharesGroupWithOtherComponent(IMapper<Node, SubcomponentInfo?> componentOfNode, SubcomponentInfo subcomponent, ComponentConnectingEdge connection)
        {
            Edge edge = connection.Jytb();
            bool fromComponent = componentOfNode[edge.Source] == subcomponent;
            Node outside = fromComponent ? edge.Target : edge.Source;
            object? groupId = fromComponent ? GetGroupId(edge, false) : GetGroupId(edge, true);
            if (groupId == null)
            {
                return false;
            }

            foreach (Edge inEdge in outside.InEdges)
            {
                Node source = inEdge.Source;
                if (componentOfNode[source] != subcomponent && groupId.Equals(GetGroupId(inEdge, false)))
                {
                    return true;
                }
            }

            foreach (Edge outEdge in outside.OutEdges)
            {
                Node target = outEdge.Target;
                if (componentOfNode[target] != subcomponent && groupId.Equals(GetGroupId(outEdge, true)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops anchors that IsBlocked rejects, hands each remaining anchor's valid components to
        /// n7ku together with layerIndices, then detaches integrated components: their anchor
        /// connections leave connectingEdges, label candidates are placed and the layout reference
        /// node is removed. Does nothing when FindAnchors anchored no component.
        /// </summary>
        private void IntegrateSubcomponents(LayoutGraph graph, SubcomponentInfo[] subcomponents, DefaultingHashMap<Node, SubcomponentInfo[]?> componentsByAnchor)
        {
            if (this.integrationInfos == null)
            {
                return;
            }

            IMapper<Node, IncrementalNodeHint>? hints = graph.Context.GetItemData(HierarchicalLayout.IncrementalNodeHintsDataKey);
            IMapper<Edge, IncrementalEdgeHint>? edgeHints =
                graph.Context.GetItemData(HierarchicalLayout.IncrementalEdgeHintsDataKey);
            IMapper<Node, Node?>? anchorOfFirstNode = graph.Context.GetItemData(u7VN);
            int count = subcomponents.Length;
            YList<Node> anchors = new YList<Node>();
            for (int i = 0; i < count; i++)
            {
                SubcomponentInfo
                    subcomponent = subcomponents[i];
                Node
                    anchor = subcomponent.GetReferenceNode()!;
                if (anchor != null)
                {
                    // IsBlocked compares by layer, so this needs the layers from AssignLayers.
                    if (IsBlocked(graph, subcomponent, hints, edgeHints))
                    {
                        DiscardAnchor(graph, subcomponent, i);
                    }
                    else
                    {
                        anchors.Add(anchor);
                    }
                }
            }

            NodePortSideRestriction integrator = new NodePortSideRestriction(graph, this);
            foreach (Node anchor in anchors)
            {
                SubcomponentInfo?[]? components = componentsByAnchor[anchor];
                if (components != null)
                {
                    SubcomponentInfo? first = null, second = null;
                    // A slot is valid when its component is still anchored to this anchor and not
                    // always integrated; a valid slot 1 alone moves up to first.
                    bool firstValid = components[0] != null && components[0]!.GetReferenceNode() == anchor && !components[0]!.IsAlwaysIntegrated();
                    bool
                        secondValid = components[1] != null && components[1]!.GetReferenceNode() == anchor && !components[1]!.IsAlwaysIntegrated();
                    if (firstValid)
                    {
                        first = components[0];
                        second = secondValid ? components[1] : null;
                    }
                    else if (secondValid)
                    {
                        first = components[1];
                    }

                    if (first != null)
                    {
                        integrator.n7ku(anchor, first, second, this.layerIndices!);
                    }

                    componentsByAnchor.zY2(anchor);
                }
            }

            LayoutGraphHider
                hider = new LayoutGraphHider(graph);
            for (int i = 0; i < count; i++)
            {
                SubcomponentInfo subcomponent = subcomponents[i];
                if (subcomponent.GetReferenceNode() != null)
                {
                    List<ComponentConnectingEdge>
                        anchorConnections = subcomponent.GetOverwriteRouting();
                    // Connections to the anchor leave connectingEdges so they get no dummies and
                    // no connector routing.
                    for (int j = 0; j < anchorConnections.Count; j++)
                    {
                        this.connectingEdges!.Remove(anchorConnections[j]);
                    }

                    ShowSubcomponentWithAnchor(hider, subcomponent);
                    // Label candidates are placed with only the component and its anchor shown.
                    subcomponent.PlaceLabelCandidates(graph);
                    if (labelOffsets != null)
                    {
                        StoreLabelOffsets(subcomponent.GetReferenceNode()!);
                    }

                    hider.UnhideAll();
                    // An integrated component sits beside its anchor, so its layout reference node
                    // is removed from the graph.
                    graph.Remove(subcomponent.GetLayoutReferenceNode()!);
                }

                // The first node maps to its anchor, or to null for components without one.
                if (anchorOfFirstNode != null)
                {
                    anchorOfFirstNode[subcomponent.GetNodes().First!] = subcomponent.GetReferenceNode()!;
                }
            }
        }

        /// <summary>
        /// Finds the integration entry whose oyq8 is this component's layout reference node and
        /// discards that anchor; only the first match is handled, and nothing happens when none
        /// matches.
        /// </summary>
        internal void U7hH(LayoutGraph graph, SubcomponentInfo subcomponent)
        {
            for (int i = 0; i < this.integrationInfos!.Length; i++)
            {
                if (this.integrationInfos[i] != null && this.integrationInfos[i]!.oyq8 == subcomponent.GetLayoutReferenceNode())
                {
                    this.DiscardAnchor(graph, subcomponent, i);
                    return;
                }
            }
        }

        /// <summary>
        /// RestoreOriginalLocations runs first, then the anchor data set in FindAnchors is dropped
        /// and the integration slot cleared; index must be the component's position in the
        /// subcomponents array.
        /// </summary>
        private void DiscardAnchor(LayoutGraph graph, SubcomponentInfo subcomponent, int index)
        {
            subcomponent.RestoreOriginalLocations(graph);
            subcomponent.SetLayoutReferenceNode(null);
            subcomponent.SetOverwriteRouting(null);
            this.integrationInfos![index] = null;
        }

        /// <summary>
        /// Without grouping nothing differs; a group node as anchor always counts as different;
        /// otherwise the parents are compared with AreEqual, two nulls being equal.
        /// </summary>
        private bool HasDifferentParents(Node node, Node anchor)
        {
            if (this.grouping == null)
            {
                return false;
            }

            if (this.grouping.IsGroupNode(anchor))
            {
                return true;
            }

            Node?
                nodeParent = this.grouping.GetParent(node),
                anchorParent = this.grouping.GetParent(anchor);
            if (!AreEqual(nodeParent, anchorParent))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reference equality first, then Equals; two nulls are equal, null and non-null are not.
        /// </summary>
        private static bool AreEqual(object? first, object? second)
        {
            return first == second || first != null && first.Equals(second);
        }

        /// <summary>
        /// Delegate behind the GivenLayersAssigner data; a node without a layer gets 0.
        /// </summary>
        private int GetLayerIndex(Node node)
        {
            return this.layerIndices![node].GetValueOrDefault();
        }

        /// <summary>
        /// Entry published under I7Vy: FindAnchors sets fyqx to the anchor and oyq8 to the
        /// component's layout reference node, and U7hH matches on oyq8.
        /// </summary>
        internal sealed class Jyqe
        {
            public Node fyqx;
            public Node oyq8;
        }
        
        /// <summary>
        /// Value key of node and group id used in Myk maps; two keys are equal when both parts are
        /// equal under Equals, with a matching hash from HashCode.Combine. Example: two connections
        /// at the same member node with group id "g" share a key.
        /// </summary>
        private class GroupKey
        {
            private readonly Node node;
            private readonly object groupId;

            public GroupKey(Node node, object groupId)
            {
                this.node = node;
                this.groupId = groupId;
            }

            public override bool Equals(object? obj)
            {
                if (this == obj)
                {
                    return true;
                }

                if (obj == null || this.GetType() != obj.GetType())
                {
                    return false;
                }

                SubcomponentStage.GroupKey other = (SubcomponentStage.GroupKey) obj;
                if (this.node != null
                    ? !this.node.Equals(other.node)
                    : other.node != null)
                {
                    return false;
                }

                if (this.groupId != null
                    ? !this.groupId.Equals(other.groupId)
                    : other.groupId != null)
                {
                    return false;
                }

                return true;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(this.node, this.groupId);
            }
        }

        /// <summary>
        /// One of the four connector nodes around a component together with its side; each
        /// connection pairs the connecting edge with the dummy edge routed to this node.
        /// </summary>
        private sealed class SideConnector
        {
            internal readonly Node Node;
            internal readonly Direction Side;
            private readonly List<SubcomponentStage.ConnectorEdge> connections;

            internal SideConnector(Node node, Direction side)
            {
                this.Node = node;
                this.Side = side;
                this.connections = new List<SubcomponentStage.ConnectorEdge>();
            }

            internal void AddConnection(Edge originalEdge, Edge routedEdge)
            {
                this.connections.Add(new SubcomponentStage.ConnectorEdge(originalEdge, routedEdge));
            }

            internal List<SubcomponentStage.ConnectorEdge> GetConnections()
            {
                return this.connections;
            }
        }

        /// <summary>
        /// Pairs the connecting edge, whose descriptors and group ids apply, with the edge actually
        /// routed.
        /// </summary>
        private sealed class ConnectorEdge
        {
            private readonly Edge originalEdge;
            internal readonly Edge RoutedEdge;

            internal ConnectorEdge(Edge originalEdge, Edge routedEdge)
            {
                this.originalEdge = originalEdge;
                this.RoutedEdge = routedEdge;
            }

            internal Edge GetOriginalEdge()
            {
                return this.originalEdge;
            }

            internal Edge GetRoutedEdge()
            {
                return this.RoutedEdge;
            }
        }

        /// <summary>
        /// Record of one crossing edge. Endpoints are captured at construction, so tytU and gytH
        /// still return them after ChangeEdge moves the edge; byt6 and uyt4 hold the dummy nodes,
        /// GytF and KytI the connector candidates, and XytT and Tytv swap the edge with its inner
        /// edge and back.
        /// </summary>
        internal sealed class ComponentConnectingEdge
        {
            /// <summary>
            /// Inner edge taken out by XytT; non-null only between XytT and Tytv.
            /// </summary>
            private Edge? replacedEdge;
            private readonly Node source;
            private readonly Node target;
            private readonly Edge edge;
            private SubcomponentInfo? sourceComponent;
            private SubcomponentInfo? targetComponent;

            internal ComponentConnectingEdge(Edge edge, SubcomponentInfo? sourceComponent, SubcomponentInfo? targetComponent)
            {
                source = edge.Source;
                target = edge.Target;
                this.edge = edge;
                qytc(sourceComponent);
                Gytk(targetComponent);
            }

            internal Node tytU()
            {
                return source;
            }

            internal Node gytH()
            {
                return target;
            }

            internal Edge Jytb()
            {
                return edge;
            }

            internal SubcomponentInfo? Wyt9()
            {
                return sourceComponent;
            }

            internal void qytc(SubcomponentInfo? component)
            {
                sourceComponent = component;
            }

            internal SubcomponentInfo? tytq()
            {
                return targetComponent;
            }

            internal void Gytk(SubcomponentInfo? component)
            {
                targetComponent = component;
            }

            internal LayoutPortCandidate?
                GytF { get; set; }

            internal LayoutPortCandidate?
                KytI { get; set; }

            internal Node?
                byt6 { get; set; }

            internal Node?
                uyt4 { get; set; }

            internal Edge?
                jytz()
            {
                return innerEdge;
            }

            internal void Iyqd(Edge edge)
            {
                innerEdge = edge;
            }

            /// <summary>
            /// Moves the connecting edge onto the replacement's endpoints, reinserts it and removes
            /// the replacement, remembering it for Tytv.
            /// </summary>
            internal void XytT(LayoutGraph graph, Edge replacement)
            {
                replacedEdge = replacement;
                graph.ChangeEdge(Jytb(), replacement.Source, replacement.Target);
                graph.Reinsert(Jytb());
                graph.Remove(replacement);
            }

            /// <summary>
            /// Undoes XytT: the replacement comes back with the connecting edge's current path, and
            /// the connecting edge returns to its captured endpoints and is removed. Does nothing
            /// without a prior XytT.
            /// </summary>
            internal void Tytv(LayoutGraph graph)
            {
                if (replacedEdge != null)
                {
                    graph.Reinsert(replacedEdge);
                    GraphPathHelpers.SetPath(replacedEdge, GraphPathHelpers.GetPathList(Jytb()));
                    graph.ChangeEdge(Jytb(), this.tytU(), this.gytH());
                    graph.Remove(Jytb());
                    replacedEdge = null;
                }
            }

            /// <summary>
            /// Set by SplitConnectingEdges through Iyqd and read by RestoreConnectingEdges through
            /// jytz.
            /// </summary>
            private Edge? innerEdge;
        }

        /// <summary>
        /// Candidate is the side-fixed candidate used at the component end, OriginalCandidate the
        /// edge's own one whose offset concrete ports keep; PreferredDirection is set only for
        /// infos shared by a group.
        /// </summary>
        private sealed class PortInfo
        {
            internal LayoutPortCandidate?
                Candidate,
                OriginalCandidate;

            internal readonly Direction? PreferredDirection;

            internal PortInfo(LayoutPortCandidate? candidate, LayoutPortCandidate? originalCandidate, Direction? preferredDirection)
            {
                this.Candidate = candidate;
                this.OriginalCandidate = originalCandidate;
                this.PreferredDirection = preferredDirection;
            }
        }
    }
}

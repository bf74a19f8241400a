/*
 * Finds nodes of degree one whose single edge has an edge directedness of exactly 0 and that are
 * not group nodes. It hides the ones that may be split from their neighbour, then puts them back
 * once the layers exist, either in a layer next to the neighbour's layer or in the neighbour's own
 * layer. Dg4Q must run first: it fills the candidate, parent and constraint state and hides the
 * nodes. Tg4b then builds one SplitScheme per neighbour and places the nodes that go to other
 * layers, plus the non-immediate same-layer ones. tg4a uses the immediate schemes that Tg4b
 * collected, so it must come after Tg4b. Hg4h applies ReverseEdge again to the edges reversed
 * during placement, in the same order.
 */
namespace W3 {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Grid;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;
    
    /// <summary>
    /// The phase methods share their state through the fields below; every phase after Dg4Q returns
    /// early when hasCandidates is still false.
    /// </summary>
    internal sealed class DegreeOneNodeHandler {
        /// <summary>
        /// Created in Dg4Q only when undirected degree-one nodes exist; every later hide and unhide
        /// of a candidate goes through this one instance.
        /// </summary>
        private zaldaNia.Layout.Graph.LayoutGraphHider hider;
        private readonly LayerEdgeReverser layoutStage;
        private readonly zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext hlContext;
        private readonly GroupingSupport orderer;
        /// <summary>
        /// Stays null until the first reversal in AssignToOpenLayer; a null list makes Hg4h do
        /// nothing.
        /// </summary>
        private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversedEdges;
        /// <summary>
        /// Null unless some layer, node sequence or edge sequence constraint data is present; when
        /// it exists, it holds entries only for the undirected degree-one nodes.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, OrderInfo> orderInfos;
        /// <summary>
        /// Set once at least one node passes IsSplittable; it gates Tg4b and tg4a.
        /// </summary>
        private bool hasCandidates;
        /// <summary>
        /// Filled by Tg4b with the schemes whose same-layer nodes can all be placed directly next
        /// to their parent; tg4a reads it.
        /// </summary>
        private zaldaNia.Utils.YList<SplitScheme> immediateSchemes;
        /// <summary>
        /// Maps each neighbour to the splittable degree-one nodes attached to it; parents keeps the
        /// neighbours in the order they were first met, so Tg4b visits them in that order.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>> childrenByParent;
        private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> parents;
        /// <summary>
        /// Set if any layer constraint of type AtHead exists anywhere in the graph; the AtTail flag
        /// below works the same way. They make SelectClassifications keep nodes out of the layer
        /// beyond the first or last layer.
        /// </summary>
        private bool hasAtHeadConstraint;
        private bool hasAtTailConstraint;
        /// <summary>
        /// Read once in the constructor; a null map is read by IsMergeable as "every edge is
        /// mergeable".
        /// </summary>
        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> mergeableEdges;
        /// <summary>
        /// Only created when node or edge sequence constraint data exist; layer constraint data
        /// alone leaves it null, and then every Before check returns false.
        /// </summary>
        private zaldaNia.Layout.Hierarchical.LayoutGraphSequenceConstraints sequenceConstraints;
        internal DegreeOneNodeHandler(LayerEdgeReverser layoutStage, GroupingSupport orderer, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext hlContext
            , zaldaNia.Layout.Graph.LayoutGraph graph) {
            mergeableEdges = graph.Context.GetItemData<bool>(d7IJ.R7ZL);
            this.layoutStage = layoutStage;
            this.orderer = orderer;
            this.hlContext = hlContext;
        }
        /// <summary>
        /// Collects the candidates and hides the splittable ones; incrementalHints may be null, and
        /// then the incremental rule in IsSplittable is skipped.
        /// </summary>
        internal void Dg4Q(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<Node, IncrementalNodeHint> incrementalHints) {
            var directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            // Without directedness data no edge can count as undirected, so the handler stays
            // inactive for the rest of the run.
            if (directedness == null) {
                return;
            }
            
            LayoutGraphGrouping lgGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            YList<Node> nc = new YList<Node>();
            foreach (var node in graph.Nodes) {
                int degree = node.Degree;
                // A node of degree zero gets a null edge, but the degree test stops the condition
                // before IsUndirected would read it.
                var edge = degree > 0 ? node.FirstEdge : null;
                if (!lgGrouping.IsGroupNode(node) && degree == 1 && IsUndirected(edge, directedness)) {
                    nc.Add(node);
                }
            }
            if (nc.Count != 0) {
                var gridData = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
                var npcData = graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
                var spcData = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
                var tpcData = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);

                // Must run before the IsSplittable loop, because the order and sequence checks
                // read orderInfos and sequenceConstraints, which are set up here.
                SetConstraintData(graph, nc);
                hider = new LayoutGraphHider(graph);
                childrenByParent = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Node>>();
                parents = new YList<Node>();
                var ns = new YList<Node>();
                // Nothing is hidden inside this loop, so every neighbour degree seen by
                // IsSplittable is that of the full graph. For example, two degree-one nodes joined
                // to each other both see a neighbour of degree 1 and both stay in place.
                foreach (Node node in nc) {
                    if (IsSplittable(node, lgGrouping, gridData, incrementalHints, npcData, spcData, tpcData)) {
                        ns.Add(node);
                        // The node has degree one, so the cursor's current element is its only
                        // neighbour, the same node as FirstEdge.Opposite.
                        Node pn = node.GetNeighborCursor().Current;
                        YList<Node> ncs = childrenByParent[pn];
                        // A null list means this neighbour is seen for the first time, so it is
                        // recorded in parents exactly once.
                        if (ncs == null) {
                            ncs = new YList<Node>();
                            childrenByParent[pn] = ncs;
                            parents.Add(pn);
                        }
                        ncs.Add(node);
                        hasCandidates = true;
                    }
                }
                // Hides all the accepted nodes together after the checks; each parent's list of
                // children is complete at this point.
                hider.HideNodes(ns);
            }
        }
        
        /// <summary>
        /// Unhides the node only long enough to read its edge labels, and hides it again before the
        /// decision. Any label whose preferred placement allows the source or target end forbids
        /// direct placement. A null label array counts as no labels and gives true.
        /// </summary>
        private bool CanPlaceImmediately(zaldaNia.Layout.Graph.LayoutGraph graph, HierarchicalEdgeLabelHandler bends, Node node) {
            hider.Unhide(node, true);
            Edge edge = node.FirstEdge;

            EQJ[] ells = bends.o7Ls(graph, edge, true);

            hider.Hide(node);
            if (ells != null) {
                for (int j = 0; j < ells.Length; j++) {
                    EdgeLabelPreferredPlacement edgePlacement = ells[j].pQF;
                    if (edgePlacement.AllowsSource() || edgePlacement.AllowsTarget()) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Builds an OrderInfo only for the candidate nodes; looking up any other node yields null.
        /// That null is how the loop below tells whether each constraint endpoint is a candidate.
        /// </summary>
        private void SetConstraintData(zaldaNia.Layout.Graph.LayoutGraph graph, YList<Node> nc) {
            var constraintData = graph.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            var orderingData = graph.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
            var sequenceData = graph.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
            if (constraintData != null || orderingData != null || sequenceData != null) {
                orderInfos = zaldaNia.Utils.Mappers.CreateMapper<Node, OrderInfo>();
                foreach (Node node in nc) {
                    orderInfos[node] = new OrderInfo();
                }
                if (constraintData != null) {
                    LayoutGraphLayerConstraints graphLayerConstraints = LayoutGraphLayerConstraints.CreateReadonlyView(graph);
                    
                    // Walks every node of the graph, because a constraint declared on a
                    // non-candidate node can still name a candidate as its target.
                    foreach (Node node in graph.Nodes) {
                        OrderInfo sdNode = orderInfos[node];
                        foreach (Tuple<OrderingConstraint, Node> con in graphLayerConstraints.GetConstraintsWithTargets(node)) {
                            OrderingConstraint type = con.Item1;
                            Node other = con.Item2;
                            OrderInfo soNode = null;
                            if (other != null) {
                                soNode = orderInfos[other];
                            }
                            
                            // The head and tail flags are set for any such constraint, whether or
                            // not a candidate is involved.
                            if (type.Type == OrderingConstraintType.AtHead) {
                                hasAtHeadConstraint = true;
                            }
                            if (type.Type == OrderingConstraintType.AtTail) {
                                hasAtTailConstraint = true;
                            }
                            if (sdNode != null || soNode != null) {
                                // Any constraint type other than Before marks each candidate
                                // endpoint as absolutely constrained. A Before constraint instead
                                // records the other endpoint as related. For example, candidate A
                                // Before parent P gives A the related list [P].
                                if (type.Type != OrderingConstraintType.Before) {
                                    if (sdNode != null) {
                                        sdNode.HasAbsoluteConstraint = true;
                                    }
                                    if (soNode != null) {
                                        soNode.HasAbsoluteConstraint = true;
                                    }
                                } else {
                                    if (sdNode != null) {
                                        sdNode.AddRelated(other);
                                    }
                                    if (soNode != null) {
                                        soNode.AddRelated(node);
                                    }
                                }
                            }
                        }
                    }
                }
                // The read-only view is shared by both sequence kinds; it is created if either one
                // has data.
                if (sequenceData != null || orderingData != null) {
                    sequenceConstraints = LayoutGraphSequenceConstraints.CreateReadonlyView(graph);
                }
            }
        }
        
        /// <summary>
        /// Applies the rules in order, and the first one that fails rejects the node; a node that
        /// passes all of them is split from its neighbour.
        /// </summary>
        private bool IsSplittable(Node node,
                          LayoutGraphGrouping lgGrouping,
                          zaldaNia.Utils.IMapper<Node, LayoutGrid.CellDescriptor> gridData,
                          zaldaNia.Utils.IMapper<Node, IncrementalNodeHint> incrementalHints,
                          zaldaNia.Utils.IMapper<Node, NodePortCandidates> npcData,
                          zaldaNia.Utils.IMapper<Edge, EdgePortCandidates> spcData,
                          zaldaNia.Utils.IMapper<Edge, EdgePortCandidates> tpcData) {
            Edge edge = node.FirstEdge;
            Node pn = edge.Opposite(node);
            if (pn.Degree == 1) {
                // a non-bend node connecting two dangling vertexes should remain in place
                return false;
            }

            if (lgGrouping.IsGroupNode(pn)) {
                // we can't split on group nodes
                return false;
            }

            if (lgGrouping.GetParent(node) != lgGrouping.GetParent(pn)) {
                // we can't split across hierarchy levels
                return false;
            }

            // The edge context's selected port candidates for the edge are checked here,
            // independently of the port candidate data maps passed in.
            if (HasFixedPortCandidates(edge)) {
                return false;
            }

            if (HasEdgeGroups(edge)) {
                return false;
            }

            // With hints present, only nodes hinted LayerIncrementally pass; with no hint map,
            // every node passes this rule.
            if (incrementalHints != null && incrementalHints[node] != IncrementalNodeHint.LayerIncrementally) {
                return false;
            }

            if (HasPortCandidates(edge, spcData) || HasPortCandidates(edge, tpcData) || HasNodePortCandidates(node, npcData)) {
                // the node cannot be object of the swap during crossing minimization phase.
                return false;
            }

            if (IsInFixedCell(node, pn, gridData)) {
                return false;
            }

            if (HasBlockingOrderConstraints(node, pn)) {
                return false;
            }

            if (HasBlockingSequenceConstraints(node, pn)) {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns true only when both ends have a selected candidate and both are on the top side,
        /// or both are on the bottom side. For example, source on top and target on bottom gives
        /// false, and a missing candidate at either end also gives false.
        /// </summary>
        private bool HasFixedPortCandidates(zaldaNia.Layout.Graph.Edge edge) {
            zaldaNia.Layout.Hierarchical.HierarchicalLayoutEdgeContext el_context = hlContext.GetEdgeContext(edge);
            LayoutPortCandidate targetPort = el_context.SelectedTargetPortCandidate;
            LayoutPortCandidate sourcePort = el_context.SelectedSourcePortCandidate;
            // if we have port candidates, we "know" where to connect
            if (targetPort == null || sourcePort == null) {
                return false;
            }
            // a fixed (here means not any side) port candidate is also an indication for not splitting
            if (targetPort.IsOnTopSide && sourcePort.IsOnTopSide || targetPort.IsOnBottomSide && sourcePort.IsOnBottomSide) {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Only consulted when the candidate or its neighbour has sequence constraints. A head or
        /// tail constraint on either node blocks, and so does a Before constraint between the two
        /// in either direction.
        /// </summary>
        private bool HasBlockingSequenceConstraints(Node node, Node pn) {
            if (sequenceConstraints != null) {
                if (sequenceConstraints.HasConstraints(node) || sequenceConstraints.HasConstraints(pn)) {
                    if (HasAbsoluteSequenceConstraint(pn) || HasAbsoluteSequenceConstraint(node)) {
                        return true;
                    }
                    if (HasBeforeConstraint(node, pn) || HasBeforeConstraint(pn, node)) {
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// True if any constraint of the node is AtHead or AtTail; a node without constraints gives
        /// false.
        /// </summary>
        private bool HasAbsoluteSequenceConstraint(Node node) {
            if (sequenceConstraints != null  &&  sequenceConstraints.HasConstraints(node)) {
                return sequenceConstraints.GetConstraints(node).Any(constraint => {
                    OrderingConstraintType type = constraint.Type;
                    return type == OrderingConstraintType.AtTail || type == OrderingConstraintType.AtHead;
                });
            }
            return false;
        }
        
        /// <summary>
        /// An absolute layer constraint on the candidate blocks it. Before constraints are
        /// tolerated only when every related node is the neighbour itself. For example, related [P]
        /// passes and [P, X] blocks.
        /// </summary>
        private bool HasBlockingOrderConstraints(Node node, Node pn) {
            if (orderInfos != null) {
                OrderInfo pcons = orderInfos[node];
                if (pcons != null) {
                    if (pcons.HasAbsoluteConstraint) {
                        // any absolute order constraint stops the bend conversion
                        return true;
                    } else {
                        YList<Node> nList = pcons.GetRelated();
                        if (nList != null  &&  nList.Any(tn => tn != pn)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        
        private bool HasEdgeGroups(Edge edge) {
            zaldaNia.Layout.Hierarchical.HierarchicalLayoutEdgeContext el_context = hlContext.GetEdgeContext(edge);
            if (el_context.SourceGroup != null ||
                el_context.TargetGroup != null ||
                el_context.SourcePortGroup != null ||
                el_context.TargetPortGroup != null) {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Blocks only when the candidate has a cell that is not dynamic and is a different cell
        /// object from the neighbour's cell. No grid data, no cell, a dynamic cell or the very same
        /// cell all pass.
        /// </summary>
        private static bool IsInFixedCell(Node node,
                                 Node pn,
                                 zaldaNia.Utils.IMapper<Node, LayoutGrid.CellDescriptor> gridData) {
            if (gridData != null) {
                LayoutGrid.CellDescriptor cd = gridData[node];
                LayoutGrid.CellDescriptor pcd = gridData[pn];
                return cd != null && !cd.IsDynamic && !ReferenceEquals(cd, pcd);
            }
            return false;
        }
        
        /// <summary>
        /// A missing directedness value is read as 1, so only an explicit 0 marks the edge as
        /// undirected.
        /// </summary>
        private static bool IsUndirected(Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double?> directedness) {
            double? d = directedness[edge];
            return (d ?? 1) == 0;
        }
       
        /// <summary>
        /// Used for both the source and the target map, whatever the parameter name; a null map or
        /// a null entry means no candidates.
        /// </summary>
        private static bool HasPortCandidates(Edge edge, zaldaNia.Utils.IMapper<Edge, EdgePortCandidates> spcData) {
            return spcData != null && spcData[edge] != null
                                   && spcData[edge].portCandidates.Any();
        }
        
        /// <summary>
        /// True only when a NodePortCandidates entry exists and its LTs count is positive.
        /// </summary>
        private static bool HasNodePortCandidates(Node node, zaldaNia.Utils.IMapper<Node, NodePortCandidates> npc) {
            return npc != null && npc[node] != null && npc[node].LTs() > 0;
        }
        
        /// <summary>
        /// Builds one scheme per parent, inserts a new top and/or bottom layer when some scheme has
        /// no adjacent regular layer, and places every node except the same-layer ones of immediate
        /// schemes.
        /// </summary>
        internal void Tg4b(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
            if (!hasCandidates) {
                return;
            }
            var layers = context.Layers;
            YList<SplitScheme> ns = new YList<SplitScheme>();
            immediateSchemes = new YList<SplitScheme>();
            HierarchicalEdgeLabelHandler bends = HierarchicalEdgeLabelHandler.GetHandler(graph);
            bool createdUpperLayer = false;
            bool createdLowerLayer = false;
            foreach (Node node in parents) {
                YList<Node> ncs = childrenByParent[node];
                if (ncs != null) {
                    SplitScheme scheme = SelectClassifications(graph, context, bends, node, ncs);
                    // The open layer candidates are looked up relative to the parent's current
                    // layer.
                    scheme.DetermineOpenLayerCandidates(layers, layers[scheme.NodeContext.Layer]);
                    // A scheme that needs a layer on one side but found none asks for a single
                    // shared new layer on that side.
                    if (scheme.PreviousLayerNodes.Count != 0) {
                        if (scheme.HigherOpenLayerCandidate == null) {
                            createdUpperLayer = true;
                        }
                    }
                    if (scheme.NextLayerNodes.Count != 0) {
                        if (scheme.LowerOpenLayerCandidate == null) {
                            createdLowerLayer = true;
                        }
                    }
                    ns.Add(scheme);
                    if (scheme.Immediate) {
                        immediateSchemes.Add(scheme);
                    }
                }
            }

            HierarchicalLayoutLayer upperNewLayer = null;
            if (createdUpperLayer) {
                // The new upper layer goes in at index 0, above all existing layers.
                upperNewLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, 0);
            }
            HierarchicalLayoutLayer lowerNewLayer = null;
            if (createdLowerLayer) {
                // The lower layer is inserted at the position given by layers.Count, which places
                // it after the last layer.
                lowerNewLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, layers.Count);
            }
            if (createdUpperLayer || createdLowerLayer) {
                // Every scheme with a null candidate receives the shared layer, even if it has no
                // nodes for that side; AssignToOpenLayer returns early for empty lists, so those
                // schemes are unaffected.
                foreach (SplitScheme scheme in ns) {
                    if (scheme.HigherOpenLayerCandidate == null) {
                        scheme.HigherOpenLayerCandidate = upperNewLayer;
                    }
                    if (scheme.LowerOpenLayerCandidate == null) {
                        scheme.LowerOpenLayerCandidate = lowerNewLayer;
                    }
                }    
            }
            // All nodes going to other layers are placed before any node goes into its parent's
            // layer.
            foreach (SplitScheme scheme in ns) {
                scheme.AssignToOpenLayers(graph);
            }
            foreach (SplitScheme scheme in ns) {
                // Immediate schemes are left for tg4a. The null same-layer edge support passed
                // here is only used when Immediate is true.
                if (!scheme.Immediate) {
                    scheme.AssignToOwnLayer(graph, layers, null);
                }
            }
            // start another stage that fixes up the layout in the other layers
            orderer.UpdateGroupLayers(context);
            orderer.RebuildStructure(context);
            orderer.ApplyGroupOrder(context);
        }
        
        /// <summary>
        /// Depends on immediateSchemes, which only Tg4b creates. Each immediate scheme is
        /// rebalanced first, then its same-layer nodes are inserted next to the parent and
        /// registered with sles.
        /// </summary>
        internal void tg4a(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context, SameLayerEdgeSupport sles) {
            if (!hasCandidates || immediateSchemes.Count == 0) {
                return;
            }

            foreach (SplitScheme scheme in immediateSchemes) {
                scheme.Rebalance();
                scheme.AssignToOwnLayer(graph, context.Layers, sles);
            }

            // start another stage that fixes up the layout in the other layers
            orderer.RebuildStructure(context);
            orderer.ApplyGroupOrder(context);
        }

        /// <summary>
        /// Returns whether to merge the two edges that are separated by this bend node (assuming that this one is removed)
        /// into one.
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <return>Whether to merge the two edges that are separated by this bend node (assuming that this one is removed)
        /// into one.</return>
        private bool IsMergeable(zaldaNia.Layout.Graph.Edge edge) {
            // When the map exists, its value for the edge decides.
            return mergeableEdges == null || mergeableEdges[edge];
        }

        /// <summary>
        /// Creates the preferred placement scheme for the split nodes of a node.
        /// </summary>
        /// <param name="graph">The graph.</param>
        /// <param name="context">The context.</param>
        /// <param name="bends">The bends.</param>
        /// <param name="node">The process node.</param>
        /// <param name="ncs">Process node's nodes.</param>
        private SplitScheme SelectClassifications(zaldaNia.Layout.Graph.LayoutGraph graph,
                                             zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context,
                                             HierarchicalEdgeLabelHandler bends,
                                             Node node,
                                             YList<Node> ncs) {
            // The scheme's layer is the parent's layer at the time of the call.
            var layers = context.Layers;
            SplitScheme scheme = new SplitScheme(this, node);
            int layer = scheme.NodeContext.Layer;
            
            // These are true only when such a constraint exists somewhere and the parent sits in
            // the last or first layer. They stop nodes from being put past that end.
            bool isLastLayer = hasAtTailConstraint && layer == layers.Count - 1;
            bool isFirstLayer = hasAtHeadConstraint && layer == 0;
            FYu<Node> processed = new FYu<Node>();
            
            // First pass: constraints and selected port candidates decide where each node goes;
            // the nodes they leave undecided are handled in the second pass.
            foreach (Node nc in ncs) {
                // show nodes again
                hider.Unhide(nc, true);
                Edge edge = nc.FirstEdge;
                // orderInfos is null when there was no constraint data, so pcsOfThisNode1 is null
                // and IsRelated is false.
                OrderInfo pcsOfThisNode1 = orderInfos?[nc];
                bool mergeable = IsMergeable(edge);

                // A node with a Before layer constraint toward its parent alternates between the
                // two same-layer lists, going to incoming only while incoming is shorter. For
                // example, with both lists empty the first goes to outgoing and the second to
                // incoming. These nodes are not marked, so Rebalance may move them.
                if (IsRelated(node, pcsOfThisNode1)) {
                    if (scheme.CommonIncoming.Count < scheme.CommonOutgoing.Count) {
                        scheme.CommonIncoming.Add(nc);
                    } else {
                        scheme.CommonOutgoing.Add(nc);
                    }
                    processed.hYP(nc);
                } else if (mergeable && HasBeforeConstraint(node, nc)) {
                    scheme.CommonIncoming.Add(nc);
                    processed.hYP(nc);
                    scheme.MarkBend(nc);
                } else if (mergeable && HasBeforeConstraint(nc, node)) {
                    scheme.CommonOutgoing.Add(nc);
                    processed.hYP(nc);
                    scheme.MarkBend(nc);
                } else if (ClassifyByPortCandidates(nc, scheme, isFirstLayer, isLastLayer, mergeable)) {
                    processed.hYP(nc);
                }
                // hide node
                hider.Hide(nc);
            }

            // Second pass: mergeable nodes first fill an empty outgoing list, then an empty
            // incoming list. The others go to adjacent layers, with the first and last layer rules
            // taking precedence over balancing. For example, three undecided mergeable nodes go to
            // outgoing, incoming, then the next layer, because 0 > 0 is false.
            foreach (Node nc in ncs) {
                if (!processed.JYr(nc)) {
                    // show nodes again
                    hider.Unhide(nc, true);
                    Edge edge = nc.FirstEdge;
                    hider.Hide(nc);

                    bool mergeable = IsMergeable(edge);

                    if (mergeable && (scheme.CommonOutgoing.Count == 0)) {
                        scheme.CommonOutgoing.Add(nc);
                    } else if (mergeable && (scheme.CommonIncoming.Count == 0)) {
                        scheme.CommonIncoming.Add(nc);
                    } else if (isLastLayer && isFirstLayer) {
                        scheme.CommonOutgoing.Add(nc); // prefer forward direction
                    } else if (isLastLayer) {
                        scheme.PreviousLayerNodes.Add(nc);
                    } else if (isFirstLayer) {
                        scheme.NextLayerNodes.Add(nc);
                    } else if (scheme.NextLayerNodes.Count > scheme.PreviousLayerNodes.Count) {
                        scheme.PreviousLayerNodes.Add(nc);
                    } else {
                        scheme.NextLayerNodes.Add(nc);
                    }
                } 
            }
            // The scheme is immediate only if every same-layer node passes CanPlaceImmediately;
            // checking stops at the first failure. A scheme with no same-layer nodes stays
            // immediate.
            scheme.Immediate = true;
            foreach (Node pNode in scheme.CommonIncoming) {
                if (!CanPlaceImmediately(graph, bends, pNode)) {
                    scheme.Immediate = false;
                    break;
                }
            }
            if (scheme.Immediate) {
                foreach (Node nNode in scheme.CommonOutgoing) {
                    if (!CanPlaceImmediately(graph, bends, nNode)) {
                        scheme.Immediate = false;
                        break;
                    }
                }
            }

            return scheme;
        }
        
        /// <summary>
        /// pcandidate is the selected port at the degree-one node's end of the edge and scandidate
        /// is the one at the parent's end. A candidate counts as restricted when it is not on any
        /// side. Returns false to leave the node for the second pass.
        /// </summary>
        private bool ClassifyByPortCandidates(Node node,
                          SplitScheme scheme,
                          bool isFirstLayer,
                          bool isLastLayer,
                          bool isMergeableEdgePair) {
            Edge edge = node.FirstEdge;
            zaldaNia.Layout.Hierarchical.HierarchicalLayoutEdgeContext el_context = hlContext.GetEdgeContext(edge);
            // the "restrictive" port - in case of undirected edges that is the one that has a
            // fixed port on one side and not so at the opposite side
            LayoutPortCandidate pcandidate = edge.Source == node ? el_context.SelectedSourcePortCandidate : el_context.SelectedTargetPortCandidate;
            LayoutPortCandidate scandidate = edge.Source == node ? el_context.SelectedTargetPortCandidate : el_context.SelectedSourcePortCandidate;
            bool hasRestrictedNodePPC = pcandidate != null && !pcandidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN);
            bool hasRestrictedNodeSPC = scandidate != null && !scandidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN);

            if (hasRestrictedNodePPC == false && hasRestrictedNodeSPC == false) {
                return false; // remaining in place
            }
            // Add to respective layer/queue - prefer 'restricted' candidates first
            if (!hasRestrictedNodePPC) {
                if (!isMergeableEdgePair) {
                    if (scandidate.IsOnLeftSide || scandidate.IsOnRightSide) {
                        return false;
                    }
                }
                if (scandidate.IsOnTopSide && !isFirstLayer) {
                    scheme.PreviousLayerNodes.Add(node);
                    return true;
                }
                if (scandidate.IsOnBottomSide && !isLastLayer) {
                    scheme.NextLayerNodes.Add(node);
                    return true;
                }
                if (scandidate.IsOnRightSide) {
                    scheme.CommonOutgoing.Add(node);
                    scheme.MarkBend(node);
                    return true;
                }
                scheme.CommonIncoming.Add(node);
                scheme.MarkBend(node);
                return true;
            }
            // Only the node's own end is restricted, and the mapping mirrors the one above. A top
            // port means the next layer, a bottom port the previous layer, a right port incoming,
            // and anything else outgoing.
            if (!hasRestrictedNodeSPC) {
                if (!isMergeableEdgePair) {
                    if (pcandidate.IsOnLeftSide || pcandidate.IsOnRightSide) {
                        return false;
                    }
                }
                if (pcandidate.IsOnTopSide && !isLastLayer) {
                    scheme.NextLayerNodes.Add(node);
                    return true;
                }
                if (pcandidate.IsOnBottomSide && !isFirstLayer) {
                    scheme.PreviousLayerNodes.Add(node);
                    return true;
                }
                if (pcandidate.IsOnRightSide) {
                    scheme.CommonIncoming.Add(node);
                    scheme.MarkBend(node);
                    return true;
                }
                scheme.CommonOutgoing.Add(node);
                scheme.MarkBend(node);
                return true;
            }
            // Both ends are restricted to the same horizontal side. The node goes to an adjacent
            // layer: the next one in the first layer, the previous one in the last layer, and
            // otherwise whichever list is shorter, with ties going to the next layer.
            if ((pcandidate.IsOnLeftSide && scandidate.IsOnLeftSide) ||
                (pcandidate.IsOnRightSide && scandidate.IsOnRightSide)) {
                // do either side when both are installed at left/right or top/bottom
                if (isFirstLayer) {
                    // in the first layer, prefer the next layer
                    scheme.NextLayerNodes.Add(node);
                    return true;
                }
                if (isLastLayer) {
                    scheme.PreviousLayerNodes.Add(node);
                    return true;
                }
                if (scheme.PreviousLayerNodes.Count < scheme.NextLayerNodes.Count) {
                    scheme.PreviousLayerNodes.Add(node);
                } else {
                    scheme.NextLayerNodes.Add(node);
                }
                return true;
            }
            // Vertical or mixed combinations go to the next or previous layer, except where the
            // first or last layer rule bars that direction.
            if (!isLastLayer) {
                // only consider incoming if not in last layer
                if ((pcandidate.IsOnTopSide && !scandidate.IsOnTopSide) ||
                    ((pcandidate.IsOnLeftSide && scandidate.IsOnBottomSide) ||
                     (pcandidate.IsOnRightSide && scandidate.IsOnBottomSide))) {
                    scheme.NextLayerNodes.Add(node);
                    return true;
                }
            }
            if (!isFirstLayer) {
                // only consider outgoing if not in first layer
                if ((pcandidate.IsOnBottomSide && !scandidate.IsOnBottomSide) ||
                    ((pcandidate.IsOnLeftSide && scandidate.IsOnTopSide) ||
                     (pcandidate.IsOnRightSide && scandidate.IsOnTopSide))) {
                    scheme.PreviousLayerNodes.Add(node);
                    return true;
                }
            }
            // Opposite horizontal sides on a mergeable edge keep the node in the parent's layer. A
            // left port on the node with a right port on the parent gives outgoing, which is
            // placed after the parent; the reverse gives incoming, placed before it.
            if (isMergeableEdgePair) {
                if (pcandidate.IsOnLeftSide && scandidate.IsOnRightSide) {
                    scheme.CommonOutgoing.Add(node);
                    scheme.MarkBend(node);
                    return true;
                }
                if (pcandidate.IsOnRightSide && scandidate.IsOnLeftSide) {
                    scheme.CommonIncoming.Add(node);
                    scheme.MarkBend(node);
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// True only when the layer constraints recorded the parent as related to this node.
        /// </summary>
        private bool IsRelated(Node node, OrderInfo info) {
            if (info != null && info.Related != null && info.Related.Contains(node)) {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Direction matters: the arguments are passed in order to GetConstraintsBetween, and only
        /// Before constraints count.
        /// </summary>
        private bool HasBeforeConstraint(Node node, Node nn) {
            if (sequenceConstraints != null) {
                return sequenceConstraints.GetConstraintsBetween(node, nn).Any(c => c.Type == OrderingConstraintType.Before);
            }
            return false;
        }
        
        /// <summary>
        /// Applies ReverseEdge again to every edge that AssignToOpenLayer reversed, in the order they were
        /// reversed.
        /// </summary>
        internal void Hg4h(zaldaNia.Layout.Graph.LayoutGraph graph) {
            // The list is created on the first reversal only, so null means nothing was reversed.
            if (reversedEdges != null) {
                foreach (Edge edge in reversedEdges) {
                    layoutStage.ReverseEdge(graph, hlContext, edge);
                }
            }
        }
        
        /// <summary>
        /// Copies the parent's column to the node only when the parent has one and the node has
        /// none; a column the node already has is kept.
        /// </summary>
        internal static void Mg4V(zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext nc,
                                                 zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext pnc) {
            if (pnc.Column != null && nc.Column == null) {
                nc.Column = pnc.Column;
            }
        }
        
        /// <summary>
        /// A preferred position scheme for a node being split from an edge at a particular layer.
        /// </summary>
        private sealed class SplitScheme {
            private readonly Node parentNode;
            
            internal readonly zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext NodeContext;
            
            /// <summary>
            /// When the scheme is immediate, outgoing nodes are inserted right after the parent in
            /// its layer and incoming nodes right before it; NextLayerNodes and PreviousLayerNodes
            /// go to the lower and higher open layer.
            /// </summary>
            internal readonly YList<Node> CommonOutgoing;
            
            internal readonly YList<Node> CommonIncoming;
            
            internal readonly YList<Node> NextLayerNodes;
            
            internal readonly YList<Node> PreviousLayerNodes;
            
            /// <summary>
            /// Null until DetermineOpenLayerCandidates finds a regular layer or Tg4b hands over a
            /// newly inserted layer.
            /// </summary>
            internal HierarchicalLayoutLayer HigherOpenLayerCandidate;
            
            internal HierarchicalLayoutLayer LowerOpenLayerCandidate;
            
            internal bool Immediate;
            
            /// <summary>
            /// Created on the first MarkBend call; marked nodes are never moved by Rebalance.
            /// </summary>
            private zaldaNia.Utils.IMapper<Node, bool> markedBends;
            private readonly DegreeOneNodeHandler owner;

            internal SplitScheme(DegreeOneNodeHandler owner, Node n) {
                this.owner = owner;
                CommonOutgoing = new YList<Node>();
                CommonIncoming = new YList<Node>();
                NextLayerNodes = new YList<Node>();
                PreviousLayerNodes = new YList<Node>();
                parentNode = n;
                NodeContext = this.owner.hlContext.GetNodeContext(n);
            }

            /// <summary>
            /// Determines the open layer candidates for the preferred positions.
            /// </summary>
            /// <param name="layers">The layers.</param>
            /// <param name="current">The current.</param>
            internal void DetermineOpenLayerCandidates(System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> layers, HierarchicalLayoutLayer current) {
                // With no nodes for adjacent layers, the candidates are left unchanged.
                if (PreviousLayerNodes.Count != 0 || NextLayerNodes.Count != 0) {
                    // A single layer has no neighbour layers, so both stay null and Tg4b creates
                    // new ones.
                    if (layers.Count == 1) {
                        HigherOpenLayerCandidate = null;
                        LowerOpenLayerCandidate = null;
                    } else {
                        int layerIndex = current.Index;
                        if (layerIndex == layers.Count - 1) {
                            //bottommost layer
                            HigherOpenLayerCandidate = FindHigherRegularLayer(layers, layerIndex);
                            LowerOpenLayerCandidate = null;
                        } else if (layerIndex == 0) {
                            //topmost layer
                            HigherOpenLayerCandidate = null;
                            LowerOpenLayerCandidate = FindLowerRegularLayer(layers, layerIndex);
                        } else {
                            HigherOpenLayerCandidate = FindHigherRegularLayer(layers, layerIndex);
                            LowerOpenLayerCandidate = FindLowerRegularLayer(layers, layerIndex);
                        }
                    }
                }
            }
            
            /// <summary>
            /// Scans upward from the layer just above, skipping layers that are not regular;
            /// returns null if none is found. FindLowerRegularLayer scans downward the same way.
            /// </summary>
            private HierarchicalLayoutLayer FindHigherRegularLayer(System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> layers, int layerIndex) {
                for (int j = layerIndex - 1; j >= 0; j--) {
                    HierarchicalLayoutLayer layer = layers[j];
                    if (layer.Type == HierarchicalLayoutLayerType.Regular) {
                        return layer;
                    }
                }
                return null;
            }
            
            private HierarchicalLayoutLayer FindLowerRegularLayer(System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> layers, int layerIndex) {
                for (int j = layerIndex + 1; j < layers.Count; j++) {
                    HierarchicalLayoutLayer layer = layers[j];
                    if (layer.Type == HierarchicalLayoutLayerType.Regular) {
                        return layers[j];
                    }
                }
                return null;
            }
            
            /// <summary>
            /// Shows the nodes again and puts them in the adjacent layer. An edge whose source ends
            /// up in a lower layer than its target is handed to ReverseEdge and recorded, so Hg4h can
            /// apply the same call again later.
            /// </summary>
            private void AssignToOpenLayer(zaldaNia.Layout.Graph.LayoutGraph graph, bool isNextStep) {
                YList<Node> yList = isNextStep ? NextLayerNodes : PreviousLayerNodes;
                if (yList.Count == 0) {
                    return;
                }
                owner.hider.UnhideNodes(yList, true);
                // The layer is non-null when this runs from Tg4b, which replaces null candidates
                // for any side that has nodes.
                HierarchicalLayoutLayer hLayer = isNextStep ? LowerOpenLayerCandidate : HigherOpenLayerCandidate;
                foreach (Node current in yList) {
                    hLayer.Add(current);
                    DegreeOneNodeHandler.Mg4V(owner.hlContext.GetNodeContext(current), NodeContext);
                    Edge edge = current.FirstEdge;
                    int sourceLayer = owner.hlContext.GetNodeContext(edge.Source).Layer;
                    int targetLayer = owner.hlContext.GetNodeContext(edge.Target).Layer;
                    // Layer indices grow downward. For example, a parent in layer 3 as source with
                    // its node placed in layer 2 as target gives 3 > 2, so the edge is reversed
                    // and recorded.
                    if (sourceLayer > targetLayer) {
                        owner.layoutStage.ReverseEdge(graph, owner.hlContext, edge);
                        if (owner.reversedEdges == null) {
                            owner.reversedEdges = new YList<Edge>();
                        }
                        owner.reversedEdges.Add(edge);
                    }
                }
            }
            
            private void AssignToOwnLayer(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> layers, SameLayerEdgeSupport sles, bool isNextStep) {
                // isNextStep selects the outgoing list, which goes after the parent; otherwise the
                // incoming list is used, which goes before it.
                YList<Node> yList = isNextStep ? CommonOutgoing : CommonIncoming;
                if (yList.Count == 0) {
                    return;
                }
                owner.hider.UnhideNodes(yList, true);
                // The same-layer nodes join the layer at the parent's current index.
                HierarchicalLayoutLayer current = layers[NodeContext.Layer];
                foreach (Node current2 in yList) { 
                    current.Add(current2);
                    DegreeOneNodeHandler.Mg4V(owner.hlContext.GetNodeContext(current2), NodeContext); // this will cause the node being layered in the same column as the source node of the bend node - used for directedness processing
                    // For immediate schemes the node is taken out of the order and inserted next
                    // to the parent. For example, with [X, P, Y] an outgoing node L goes to index
                    // 2, giving [X, P, L, Y], and an incoming one goes to index 1, giving [X, L,
                    // P, Y].
                    if (Immediate) {
                        YList<Node> nodes = current.Nodes;
                        nodes.Remove(current2);
                        int index = nodes.IndexOf(parentNode);
                        if (isNextStep) {
                            nodes.Insert(index + 1, current2);
                        } else {
                            nodes.Insert(index, current2);
                        }
                        current.SetNodeOrder(nodes);
                        // sles must be non-null on this path; only tg4a reaches it, since Tg4b
                        // passes null for non-immediate schemes only.
                        sles.p7bd(graph, current2.FirstEdge);
                    }
                }
            }
            
            /// <summary>
            /// Next-layer nodes are placed before previous-layer nodes, which fixes the order in
            /// which reversed edges are recorded.
            /// </summary>
            internal void AssignToOpenLayers(zaldaNia.Layout.Graph.LayoutGraph graph) {
                AssignToOpenLayer(graph, true);
                AssignToOpenLayer(graph, false);
            }
            
            internal void AssignToOwnLayer(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> layers, SameLayerEdgeSupport sles) {
                AssignToOwnLayer(graph, layers, sles, true);
                AssignToOwnLayer(graph, layers, sles, false);
            }
            
            /// <summary>
            /// Acts only when exactly one of the two same-layer lists has nodes and the parent has
            /// same-layer edges. It moves unmarked nodes to the empty side so that nodes and
            /// same-layer neighbours are spread over both sides of the parent.
            /// </summary>
            internal void Rebalance() {
                if ((CommonIncoming.Count == 0 && CommonOutgoing.Count == 0) ||
                        (CommonIncoming.Count != 0 && CommonOutgoing.Count != 0 || NodeContext.SameLayerEdgeCount == 0)) {
                    return;
                }
                int incomingCount = CommonIncoming.Count;
                int outgoingCount = CommonOutgoing.Count;
                bool hasNeighborBefore = false;
                bool hasNeighborAfter = false;
                int position = NodeContext.Position;
                // Counts same-layer neighbours on each side of the parent; any position not
                // greater than the parent's counts as before. Direct neighbours at a distance of
                // one are flagged.
                for (ListCell<Edge> edgeCell = NodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next) {
                    Node other = edgeCell.Info.Opposite(parentNode);
                    int otherPosition = owner.hlContext.GetNodeContext(other).Position;
                    if (otherPosition > position) {
                        outgoingCount++;
                    } else {
                        incomingCount++;
                    }
                    if (otherPosition - position == 1) {
                        hasNeighborAfter = true;
                    } else if (position - otherPosition == 1) {
                        hasNeighborBefore = true;
                    }
                }
                if (CommonIncoming.Count == 0) {
                    YList<ListCell<Node>> movable = null;
                    for (ListCell<Node> cell = CommonOutgoing.FirstCell; cell != null; cell = cell.Next) {
                        Node node = cell.Info;
                        if (!IsMarkedBend(node)) {
                            if (movable == null) {
                                movable = new YList<ListCell<Node>>();
                            }
                            movable.Add(cell);
                        }
                    }
                    if (movable != null) {
                        // With a direct neighbour only after the parent, one movable node moves
                        // before it. The balance rule then moves (outgoing + 1 − incoming) / 2
                        // more while incoming + 1 < outgoing. For example, with 4 outgoing nodes
                        // and one neighbour right after the parent, the counts go from 0/5 to 1/4,
                        // then 2 more move, giving 3/2.
                        if (!hasNeighborBefore && hasNeighborAfter) {
                            ListCell<Node> moved = movable.Pop();
                            CommonIncoming.Add(moved.Info);
                            incomingCount++;
                            CommonOutgoing.RemoveCell(moved);
                            outgoingCount--;
                        }
                        if (incomingCount + 1 < outgoingCount) {
                            int toMove = (outgoingCount + 1 - incomingCount) / 2;
                            for (int i = 0; i < toMove; i++) {
                                if (movable.Count <= 0) {
                                    break;
                                }
                                ListCell<Node> moved = movable.Pop();
                                CommonIncoming.Add(moved.Info);
                                incomingCount++;
                                CommonOutgoing.RemoveCell(moved);
                                outgoingCount--;
                            }
                        }
                    }
                } else if (CommonOutgoing.Count == 0) {
                    YList<ListCell<Node>> movable = null;
                    for (ListCell<Node> cell = CommonIncoming.FirstCell; cell != null; cell = cell.Next) {
                        Node node = cell.Info;
                        if (!IsMarkedBend(node)) {
                            if (movable == null) {
                                movable = new YList<ListCell<Node>>();
                            }
                            movable.Add(cell);
                        }
                    }
                    if (movable != null) {
                        // Mirror of the case above for when all same-layer nodes are incoming: a
                        // direct neighbour only before the parent moves one node after it, then
                        // the same halving rule applies.
                        if (!hasNeighborAfter && hasNeighborBefore) {
                            ListCell<Node> moved = movable.Pop();
                            CommonOutgoing.Add(moved.Info);
                            outgoingCount++;
                            CommonIncoming.RemoveCell(moved);
                            incomingCount--;
                        }
                        if (outgoingCount + 1 < incomingCount) {
                            int toMove = (incomingCount + 1 - outgoingCount) / 2;
                            for (int j = 0; j < toMove; j++) {
                                if (movable.Count <= 0) {
                                    break;
                                }
                                ListCell<Node> moved = movable.Pop();
                                CommonOutgoing.Add(moved.Info);
                                outgoingCount++;
                                CommonIncoming.RemoveCell(moved);
                                incomingCount--;
                            }
                        }
                    }
                }
            }

            internal bool IsMarkedBend(Node n) {
                return markedBends != null && markedBends[n];
            }

            internal void MarkBend(Node bend) {
                if (markedBends == null) {
                    markedBends = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
                }
                markedBends[bend] = true;
            }
        }
        
        /// <summary>
        /// HasAbsoluteConstraint is set by any non-Before layer constraint that involves the node.
        /// Related collects the other endpoints of its Before constraints and stays null until the
        /// first one is added.
        /// </summary>
        private sealed class OrderInfo {
            internal bool HasAbsoluteConstraint;

            internal YList<Node> Related;
            
            internal void AddRelated(Node node) {
                if (Related == null) {
                    Related = new YList<Node>();
                }
                Related.Add(node);
            }

            internal YList<Node> GetRelated() {
                return Related;
            }
        }
    }
}

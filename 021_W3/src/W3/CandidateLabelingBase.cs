/*
 * Places node and edge labels by building one variable per label with its candidate positions,
 * letting the abstract core method ONjT choose among them, and optionally post-processing the
 * result. ApplyLayoutImpl runs the core layout first, reads the optional selection keys and hands
 * over to Wg0n. CreateCandidateItems fixes labels that must keep their placement, fills per-edge
 * end costs for edges that have labels, and for reduction levels below 1 prunes candidates that
 * two overlap sweeps mark as hitting nodes or edges. The core method then runs only if some label
 * is still unsolved, followed by optional candidate storing and a LabelOverlapReducer pass. The
 * edgeEndCosts mapper is shared state that exists only while Wg0n runs and is cleared in its
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Base class for labeling algorithms that choose one of several label candidates for each node and edge label.
    /// </summary>
    internal abstract class CandidateLabelingBase : LayoutStageBase
    {
        /// <summary>
        /// Filled by StoreCandidates with every candidate of every variable, only when DgIc is set;
        /// lgIn returns it.
        /// </summary>
        internal YList<LabelCandidate> TgI9;
        /// <summary>
        /// Read by StoreCandidates to decide whether candidates are collected; false until kgIb
        /// sets it.
        /// </summary>
        internal bool DgIc;

        /// <summary>
        /// The candidates that have been created for each node label.
        /// </summary>
    	internal IMapper<NodeLabel, IEnumerable<LabelCandidate>> ugIk = zaldaNia.Utils.Mappers.CreateMapper<NodeLabel, IEnumerable<LabelCandidate>>();

        /// <summary>
        /// The candidates that have been created for each edge label.
        /// </summary>
    	internal IMapper<EdgeLabel, IEnumerable<LabelCandidate>> XgIh = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, IEnumerable<LabelCandidate>>();

        /// <summary>
        /// The costs used for edge labels and for the post-processing.
        /// </summary>
        internal LabelingCosts ugId() => edgeCosts;
        /// <summary>
        /// Every EdgeLabelVariable created in CreateCandidateItems receives these costs, and rNjJ
        /// hands them to the LabelOverlapReducer.
        /// </summary>
        internal void dgIW(LabelingCosts a) => edgeCosts = a;

        /// <summary>
        /// Starts with the Balanced strategy until dgIW replaces it.
        /// </summary>
        private LabelingCosts edgeCosts = new LabelingCosts(zaldaNia.Layout.Labeling.LabelingOptimizationStrategy.Balanced);
       
        /// <summary>
        /// The costs used for node labels.
        /// </summary>
        internal LabelingCosts AgIg() => nodeCosts;
        /// <summary>
        /// Every NodeLabelVariable created in CreateCandidateItems receives these costs.
        /// </summary>
        internal void agI7(LabelingCosts a) => nodeCosts = a;

        /// <summary>
        /// Starts with the Balanced strategy until agI7 replaces it.
        /// </summary>
        private LabelingCosts nodeCosts = new LabelingCosts(zaldaNia.Layout.Labeling.LabelingOptimizationStrategy.Balanced);

        /// <summary>
        /// When false, each node label for which wg0b returns true is marked solved in
        /// CreateCandidateItems.
        /// </summary>
        private bool relabelInteriorNodeLabels;

        /// <summary>
        /// Core layout algorithm that chooses the placements of the labels among their candidates.
        /// </summary>
        internal abstract void ONjT(LayoutGraph p0, LabelVariable[] p1);

        /// <summary>
        /// False by default, so rNjJ only runs once EgIA enables it.
        /// </summary>
        private bool postProcessing;

        /// <summary>
        /// The default of 1 disables reduction, because UpdateCandidates only runs for values below
        /// 1.
        /// </summary>
        private double candidateReductionLevel = 1d;
        private bool placeNodeLabels = true;
        private bool placeEdgeLabels = true;
        private EdgeLabelDataKey<bool> edgeLabelSelectionKey;
        /// <summary>
        /// The seed is a constant, and the source lives as long as the instance, so later runs
        /// continue the same random sequence instead of restarting it.
        /// </summary>
        private readonly RandomSource random = new RandomSource(28082024L);
        private NodeLabelDataKey<bool> nodeLabelSelectionKey;

        /// <summary>
        /// Creates a new labeling instance.
        /// </summary>
        protected CandidateLabelingBase() : base(null)
        {
        }

        /// <summary>
        /// Specifies whether node labels that lie inside their node, together with all their candidates, are placed anew.
        /// </summary>
        /// <remarks>
        /// If disabled, such labels keep their current placement.
        /// </remarks>
        public bool GgI5() => relabelInteriorNodeLabels;
        public void jgIy(bool value) => relabelInteriorNodeLabels = value;

        /// <summary>
        /// Determines whether the placement found by the core algorithm is post-processed.
        /// </summary>
        public bool ugIm() => postProcessing;
        public void EgIA(bool value) => postProcessing = value;

        /// <summary>
        /// The level of candidate reduction.
        /// </summary>
        /// <remarks>
        /// For values below 1, candidates that overlap nodes or edges are removed before the core algorithm runs.
        /// </remarks>
        public double VgIY() => candidateReductionLevel;
        /// <summary>
        /// The value is not checked. Values of 1 or more disable reduction, values in [0.5, 1) and
        /// values below 0.5 take different branches in ReduceCandidates.
        /// </summary>
        public void pgI1(double value) => candidateReductionLevel = value;

        /// <summary>
        /// Determines whether node labels are placed; otherwise they keep their current placement.
        /// </summary>
        public bool wgIu() => placeNodeLabels;
        public void BgIR(bool value) => placeNodeLabels = value;

        /// <summary>
        /// Determines whether edge labels are placed; otherwise they keep their current placement.
        /// </summary>
        public bool zgIM() => placeEdgeLabels;
        public void GgIx(bool value) => placeEdgeLabels = value;

        /// <summary>
        /// Key that determines which edge labels should be placed.
        /// </summary>
        /// <remarks>
        /// Edge labels that are mapped to <c>false</c> keep their current placement.
        /// If no key is set, all edge labels are placed.
        /// </remarks>
    	[CanBeNull]
        public EdgeLabelDataKey<bool> BgIi
        {
            get { return edgeLabelSelectionKey; }
            set { edgeLabelSelectionKey = value; }
        }

        /// <summary>
        /// Key that determines which node labels should be placed.
        /// </summary>
        /// <remarks>
        /// Node labels that are mapped to <c>false</c> keep their current placement.
        /// If no key is set, all node labels are placed.
        /// </remarks>
		[CanBeNull]
        public NodeLabelDataKey<bool> PgIw
        {
            get { return nodeLabelSelectionKey; }
            set { nodeLabelSelectionKey = value; }
        }

        /// <summary>
        /// Option that is passed on to the generic computation of edge label candidates.
        /// </summary>
        public bool qgIJ() => edgeCandidateOption;
        /// <summary>
        /// Read only when MergeCandidates falls back to the generic candidates of
        /// EdgeLabelCandidateHelper.RgFw.
        /// </summary>
        public void TgIv(bool value) => edgeCandidateOption = value;
    	bool edgeCandidateOption;

        /// <summary>
        /// Applies this stage by labeling the node and edge labels of the given graph.
        /// </summary>
        /// <param name="graph">The layout graph to be processed.</param>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // The core layout runs first, so candidates are built from the node and edge geometry
            // it produced.
            if (CoreLayout != null)
            {
                // apply the layout in the core layout graph
                CoreLayout.ApplyLayout(graph);
            }

            // Without a key the map stays null, and CreateCandidateItems then treats every node
            // label as selectable.
            IMapper<NodeLabel, bool> fixedNodeLabelMap = PgIw == null ? null : graph.Context.GetItemData(PgIw);
            IMapper<EdgeLabel, bool> fixedEdgeLabelMap = BgIi == null ? null : graph.Context.GetItemData(BgIi);

            Wg0n(graph, fixedNodeLabelMap, fixedEdgeLabelMap);
        }

        /// <summary>
        /// Receives the selection maps directly, so callers that already hold the maps can skip the
        /// key lookup of ApplyLayoutImpl.
        /// </summary>
        internal void Wg0n(LayoutGraph graph, IMapper<NodeLabel, bool> fixedNodeLabelMap, IMapper<EdgeLabel, bool> fixedEdgeLabelMap)
        {
            try
            {
                LabelVariable[] candidateItems = CreateCandidateItems(graph, fixedNodeLabelMap, fixedEdgeLabelMap);
                // When every label is fixed, or there are no labels, the core method, candidate
                // storing and post-processing are all skipped.
                if (HasCandidates(candidateItems))
                {
                    // determine label placements with the core labeling algorithm
                    ONjT(graph, candidateItems);

                    // Runs after the core method and before post-processing, so the stored list
                    // holds the candidates the core method worked with.
                    StoreCandidates(candidateItems);
                    // post-process the result
                    if (!graph.Context.LayoutAbortController.Check() && ugIm())
                    {
                        rNjJ(graph, fixedNodeLabelMap, fixedEdgeLabelMap, candidateItems.Length);
                    }
                }
            }
            finally
            {
                // Cleared even when an exception escapes, so wg0K returns null outside a run and
                // no end costs leak into the next run.
                edgeEndCosts = null;
            }
        }

        /// <summary>
        /// Returns true at the first unsolved variable; an empty array returns false.
        /// </summary>
        private static bool HasCandidates(LabelVariable[] candidateItems)
        {
            for (int i = 0; i < candidateItems.Length; i++)
            {
                if (!candidateItems[i].IsSolved())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the end costs built in CreateCandidateItems while Wg0n runs, and null otherwise.
        /// For each edge, entries 0 and 1 belong to the source end and entries 2 and 3 to the
        /// target end.
        /// </summary>
        internal IMapper<Edge, double[]> wg0K()
        {
            return edgeEndCosts;
        }

        /// <summary>
        /// The reducer setting grows with graph size: 300 nodes, 400 edges and 500 label variables
        /// give 1200, which is above 1000, so Kgst gets 10.
        /// </summary>
        internal virtual void rNjJ(LayoutGraph graph, IMapper<NodeLabel, bool> fixedNodeLabelMap, IMapper<EdgeLabel, bool> fixedEdgeLabelMap, int candidateItemsLength)
        {
            LabelOverlapReducer defaultLabeling = new LabelOverlapReducer(ugId());

            // scale the setting with the number of nodes, edges and labels
            int numberOfLabelsAndEdges = graph.Nodes.Count + graph.Edges.Count + candidateItemsLength;
            if (numberOfLabelsAndEdges > 5000)
            {
                defaultLabeling.Kgst(20);
            }
            else if (numberOfLabelsAndEdges > 1000)
            {
                defaultLabeling.Kgst(10);
            }
            else
            {
                defaultLabeling.Kgst(5);
            }

            defaultLabeling.fgsa(35.0);
            defaultLabeling.Xgsj(5.0);
            defaultLabeling.DgsT(true);
            defaultLabeling.Ugsn(true);
            // The same selection maps as the main run are passed on to the reducer.
            defaultLabeling.GgsA(graph, fixedNodeLabelMap, fixedEdgeLabelMap);
        }

        //returns whether the label and all of its candidates lie inside the node.
        internal static bool wg0b(Node node, NodeLabel label)
        {
            // Despite its wording, the test is overlap or touch and not containment. A label whose
            // current bounds do not reach the node returns false without looking at candidates.
            var nodeBounds = node.Layout.Bounds;
            RectD labelBounds = OrientedRectangleExtensions.GetBounds(label.Layout);
            if (!RectangleOps.OverlapsOrTouches(nodeBounds, labelBounds))
            {
                return false;
            }

            // Either the candidate lookup or the candidate model may be null; both count as having
            // no candidates.
            var modelCandidates = Ag0a(node.ownerGraph, label)?.BuildCandidates(label);
            if (modelCandidates == null)
            {
                // With no candidate model, touching the node with the current placement is enough.
                return true;
            }
            // All returns true for an empty candidate sequence, so an empty model also counts as
            // interior.
            return modelCandidates.All(candidate => RectangleOps.OverlapsOrTouches(nodeBounds, candidate.BoundingBox));
        }

        internal static NodeLabelCandidates Ag0a(LayoutGraph g, NodeLabel lp)
        {
            // Candidates registered for the label in the graph context take precedence; the
            // label's own candidates are used when no data is registered or the label maps to
            // null.
            return g.Context.GetItemData(GenericLabeling.NodeLabelCandidatesDataKey)?[lp] ?? lp.GetCandidates();
        }

        internal static EdgeLabelCandidates Bg09(LayoutGraph graph, EdgeLabel edgeLabel)
        {
            // Same precedence as Ag0a: context data first, then the label's own candidates.
            return graph.Context.GetItemData(GenericLabeling.EdgeLabelCandidatesDataKey)?[edgeLabel] ?? edgeLabel.Candidates;
        }

        internal static GenericLabeling.EdgeLabelCandidateProcessor Qg0c(LayoutGraph g, EdgeLabel lp)
        {
            // Returns null when no processor data is registered for the graph.
            return g.Context.GetItemData(GenericLabeling.EdgeLabelCandidateProcessorDataKey)?[lp];
        }

        internal static GenericLabeling.NodeLabelCandidateProcessor dg0q(LayoutGraph g, NodeLabel lp)
        {
            // Returns null when no processor data is registered for the graph.
            return g.Context.GetItemData(GenericLabeling.NodeLabelCandidateProcessorDataKey)?[lp];
        }

        private LabelVariable[] CreateCandidateItems(LayoutGraph graph, IMapper<NodeLabel, bool> fixedNodeLabelMap, IMapper<EdgeLabel, bool> fixedEdgeLabelMap)
        {
            // Slots are filled in order, node labels first and then edge labels, and each variable
            // is created with the index of its own slot.
            LabelVariable[] candidateItems = new LabelVariable[CountItems(graph)];
            int cix = 0;

            foreach (var node in graph.Nodes)
            {
                var nodeLabels = node.Labels.ToArray();
                for (var l = 0; l < nodeLabels.Length; l++)
                {
                    NodeLabelVariable nl = new NodeLabelVariable(cix, nodeLabels[l], AgIg());
                    candidateItems[cix] = nl;
                    var layout = nodeLabels[l].Layout;
                    // A label is fixed when node placement is off, when it is interior and
                    // relabeling is off, when the selection map yields false, or when its layout
                    // has no positive width or height.
                    var fixedLabel = !wgIu() || (!GgI5() && wg0b(node, nodeLabels[l])) || (fixedNodeLabelMap != null && !fixedNodeLabelMap[nodeLabels[l]]) || layout.Width <= 0 || layout.Height <= 0;
                    nl.setSolved(fixedLabel);
                    NodeLabelCandidates candidates = Ag0a(graph, nodeLabels[l]);
                    var nodeCandidates = FreeNodeLabelCandidates.gg6K(graph, node, nodeLabels[l], candidates, fixedLabel);
                    nl.SetCandidates(nodeCandidates);
                    // Each label gets one entry, so later lookups through ugIk see the same
                    // candidate list as the variable.
                    ugIk[nl.Label] = nodeCandidates;
                    cix++;
                }
            }

            // A fresh mapper per run keeps end costs from an earlier run out of this one.
            edgeEndCosts = zaldaNia.Utils.Mappers.CreateMapper<Edge, double[]>();
            // Marks nodes whose adjacent edges already got end costs, since an edge is visited
            // once per label and nodes are shared by many edges.
            IMapper<Node, bool> processedNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
            foreach (var edge in graph.Edges)
            {
                var edgeLabels = edge.Labels.ToArray();
                for (var l = 0; l < edgeLabels.Length; l++)
                {
                    EdgeLabelVariable el = new EdgeLabelVariable(cix, edgeLabels[l], ugId());
                    candidateItems[cix] = el;
                    var layout = edgeLabels[l].Layout;
                    var fixedLabel = !zgIM() || (fixedEdgeLabelMap != null && !fixedEdgeLabelMap[edgeLabels[l]]) || layout.Width <= 0 || layout.Height <= 0;
                    el.setSolved(fixedLabel);
                    EdgeLabelCandidates candidates = Bg09(graph, edgeLabels[l]);
                    // With edge placement off no end costs are computed, and the generic
                    // candidates get an empty end-cost mapper.
                    if (zgIM())
                    {
                        // Runs before MergeCandidates, so the end costs of this edge are in place
                        // when the generic candidates read them.
                        PrepareCandidates(graph, edge, edgeEndCosts, processedNodes, fixedEdgeLabelMap);
                    }
                    var edgeCandidates = MergeCandidates(graph, edge, edgeLabels[l], candidates, fixedLabel, qgIJ(), edgeEndCosts);

                    XgIh[el.label] = edgeCandidates;
                    el.SetCandidates(edgeCandidates);
                    cix++;
                }
            }

            // At the default level of 1 nothing is pruned.
            if (VgIY() < 1.0)
            {
                // remove candidates that overlap nodes or edges
                UpdateCandidates(graph, candidateItems);
            }
            return candidateItems;
        }

        /// <summary>
        /// A fixed label gets exactly one candidate at its current layout with weight 1.0.
        /// Otherwise the label's own candidates are used unless the model is null or builds no
        /// candidates, in which case the generic candidates are used.
        /// </summary>
        private static YList<LabelCandidate> MergeCandidates(LayoutGraph graph, Edge edge, EdgeLabel el,
            EdgeLabelCandidates candidates, bool fixedLabel, bool edgeCandidateOption, IMapper<Edge, double[]> endCosts)
        {
            YList<LabelCandidate> edgeCandidates = new YList<LabelCandidate>();
            if (fixedLabel)
            {
                edgeCandidates.Add(new LabelCandidate(el.Layout, 1.0));
            }
            else if (candidates == null || CollectionUtil.IsEmpty<LabelCandidate>(candidates.BuildCandidates(el)))
            {
                // use generic candidates
                edgeCandidates.AddAll((IEnumerable<LabelCandidate>)EdgeLabelCandidateHelper.RgFw(graph, edge, el, edgeCandidateOption, endCosts));
            }
            else
            {
                // use the specified candidates
                edgeCandidates.AddAll(candidates.BuildCandidates(el));
            }
            return edgeCandidates;
        }

        private void PrepareCandidates(LayoutGraph graph, Edge edge, IMapper<Edge, double[]> endCosts,
            IMapper<Node, bool> processedNodes, IMapper<EdgeLabel, bool> fixedEdgeLabelMap)
        {
            // Both end nodes are handled, each at most once per run because of processedNodes.
            PrepareCandidates(graph, edge.Source, fixedEdgeLabelMap, endCosts, processedNodes);
            PrepareCandidates(graph, edge.Target, fixedEdgeLabelMap, endCosts, processedNodes);
        }

        private void PrepareCandidates(LayoutGraph graph, Node node, IMapper<EdgeLabel, bool> fixedEdgeLabelMap, IMapper<Edge, double[]> endCosts, IMapper<Node, bool> processedNodes)
        {
            // A node is skipped once it has been marked at the end of this method.
            if (processedNodes[node])
            {
                return;
            }

            int numberOfSelfLoops = CountSelfLoopLabels(node, fixedEdgeLabelMap);
            // Padding only applies to nodes with more than one edge; degree 3 gives 30 here and 6
            // below.
            double paddingDueToSelfLoops = node.Degree > 1 ? node.Degree * 10 : 0;
            double paddingDueToInteriorSelfLoops = node.Degree > 1 ? node.Degree * 2 : 0;

            // Without preferred placement data every label is skipped, so labeled edges keep an
            // all-zero cost array.
            IMapper<EdgeLabel, EdgeLabelPreferredPlacement> preferredPlacements = graph.Context.GetItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
            foreach (var edge in node.Edges)
            {
                var edgeLabels = edge.Labels.ToArray();
                if (edgeLabels.Length == 0)
                {
                    continue;
                }
                // One array per edge is shared by both end nodes: the source end writes entries 0
                // and 1, the target end writes 2 and 3.
                var costs = endCosts[edge];
                if (costs == null)
                {
                    costs = new double[4];
                    endCosts[edge] = costs;
                }

                // Computed once per edge and node, and used below only for the port entries.
                double edgeLength = og0F(graph, edge);
                bool isSource = edge.Source == node;

                foreach (EdgeLabel label in edgeLabels)
                {
                    EdgeLabelPreferredPlacement ppdp = preferredPlacements?[label];

                    if (ppdp == null || (fixedEdgeLabelMap != null && !fixedEdgeLabelMap[label]))
                    {
                        continue;
                    }

                    if (isSource)
                    {
                        if (ppdp.AllowsSourcePort() || ppdp.AllowsSource())
                        {
                            // Example with 2 counted labels, degree 3 and length 400: entry 0
                            // becomes 50 × 2 × 0.5 + 6 = 56, entry 1 becomes max(100, 80) + 30 =
                            // 130. Later labels on the same edge recompute the same values.
                            if (ppdp.AllowsSource() && !ppdp.AllowsSourcePort())
                                costs[0] = 50 * numberOfSelfLoops * 0.5 + paddingDueToInteriorSelfLoops;
                            else
                            {
                                costs[1] = 100 * numberOfSelfLoops * 0.5;
                                costs[1] = Math.Max(costs[1], edgeLength * 0.20);
                                costs[1] += paddingDueToSelfLoops;
                            }
                        }
                    }
                    else
                    {
                        // The target end mirrors the source end, writing entry 2 or 3 with the
                        // same formulas.
                        if (ppdp.AllowsTargetPort() || ppdp.AllowsTarget())
                        {
                            if (ppdp.AllowsTarget() && !ppdp.AllowsTargetPort())
                                costs[2] = 50 * numberOfSelfLoops * 0.5 + paddingDueToInteriorSelfLoops;
                            else
                            {
                                costs[3] = 100 * numberOfSelfLoops * 0.5;
                                costs[3] = Math.Max(costs[3], edgeLength * 0.20);
                                costs[3] += paddingDueToSelfLoops;
                            }
                        }
                    }
                }
            }
            processedNodes[node] = true;
        }

        /// <summary>
        /// Adds up the lengths of the edge's path segments; an edge with no segments has length 0.
        /// </summary>
        internal static double og0F(LayoutGraph graph, Edge edge)
        {
            double edgeLength = 0d;
            foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(edge))
            {
                edgeLength += segment.Length();
            }
            return edgeLength;
        }

        /// <summary>
        /// Counts labels, not edges: each label of an adjacent edge whose preferred placement
        /// allows this end counts once, while labels without preferred placement or mapped to false
        /// are left out.
        /// </summary>
        private static int CountSelfLoopLabels(Node node, IMapper<EdgeLabel, bool> fixedEdgeLabelMap)
        {
            int numberOfSelfLoops = 0;
            IMapper<EdgeLabel, EdgeLabelPreferredPlacement> preferredPlacements = node.Graph.Context.GetItemData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
            foreach (var edge in node.Edges)
            {
                var isSource = edge.Source == node;
                foreach (EdgeLabel l in edge.Labels)
                {
                    EdgeLabelPreferredPlacement ppdp = preferredPlacements?[l];
                    if (ppdp == null || (fixedEdgeLabelMap != null && !fixedEdgeLabelMap[l]))
                    {
                        continue;
                    }

                    if (isSource)
                    {
                        if (ppdp.AllowsSourcePort() || ppdp.AllowsSource())
                        {
                            numberOfSelfLoops++;
                        }
                    }
                    else
                    {
                        if (ppdp.AllowsTargetPort() || ppdp.AllowsTarget())
                        {
                            numberOfSelfLoops++;
                        }
                    }
                }
            }
            return numberOfSelfLoops;
        }

        /// <summary>
        /// Both sweeps write into one map, and the edge sweep leaves out candidates the node sweep
        /// already marked, so each candidate is marked at most once.
        /// </summary>
        private void UpdateCandidates(LayoutGraph graph, LabelVariable[] candidateItems)
        {
            //candidates that overlap nodes or edges are marked
            IMapper<LabelCandidate, bool> overlappingCandidates = zaldaNia.Utils.Mappers.CreateMapper<LabelCandidate, bool>();

            //mark candidates that overlap nodes
            MarkNodeOverlaps(graph, candidateItems, overlappingCandidates);

            //mark candidates that overlap edges
            MarkEdgeOverlaps(graph, candidateItems, overlappingCandidates);

            foreach (var candidateItem in candidateItems)
            {
                ReduceCandidates(candidateItem, overlappingCandidates);
            }
        }

        /// <summary>
        /// Splits the candidates into marked and unmarked cells, keeping list order, and never
        /// removes candidates while 10 or fewer remain.
        /// </summary>
        private void ReduceCandidates(LabelVariable item, IMapper<LabelCandidate, bool> overlappingCandidates)
        {
            List<ListCell<LabelCandidate>> fullyOverlappingCandidates = new List<ListCell<LabelCandidate>>();
            List<ListCell<LabelCandidate>> otherCandidates = new List<ListCell<LabelCandidate>>();
            bool reduceOverlappingCandidates = VgIY() >= 0.5;
            foreach (ListCell<LabelCandidate> cell in item.GetCandidates().ListCells)
            {
                if (overlappingCandidates[cell.Info])
                {
                    fullyOverlappingCandidates.Add(cell);
                }
                else
                {
                    otherCandidates.Add(cell);
                }
            }

            if (reduceOverlappingCandidates)
            {
                // In this branch an item without marked candidates keeps all its candidates.
                if (fullyOverlappingCandidates.Count == 0)
                {
                    return;
                }

                // This maps the level range [0.5, 1) onto a fraction in [0, 1). A level of 0.5
                // gives 0, which removes every overlapping candidate. A level of 0.75 gives 0.5,
                // which removes about half of them. A level of 1 never reaches this code, because
                // the caller only runs the reduction for values below 1.
                double overlapCandidateReduction = (VgIY() - 0.5) / 0.5;
                // With a fraction of 0, SelectCandidates returns the whole list and the shuffle is
                // skipped, so the cells are removed in list order, as below 0.5.
                if (overlapCandidateReduction > 0)
                {
                    Shuffle(fullyOverlappingCandidates);
                }
                // SelectCandidates returns the cells to remove, not the cells to keep. Each
                // returned cell is unlinked from the item's candidate list while more than 10
                // candidates remain, as below 0.5.
                foreach (ListCell<LabelCandidate> cell in SelectCandidates(fullyOverlappingCandidates, overlapCandidateReduction))
                {
                    if (item.GetCandidates().Count <= 10)
                    {
                        return;
                    }
                    item.GetCandidates().RemoveCell(cell);
                }
            }
            else
            {
                // Below 0.5 every marked candidate is removed first, in list order, until only 10
                // remain.
                foreach (ListCell<LabelCandidate> cell in fullyOverlappingCandidates)
                {
                    if (item.GetCandidates().Count <= 10)
                    {
                        return;
                    }
                    item.GetCandidates().RemoveCell(cell);
                }
                // This maps [0, 0.5) onto [0, 1): a level of 0.25 gives 0.5. The first 10 shuffled
                // unmarked cells are never removed, and of the rest about half are removed at 0.5,
                // while a factor of 0 removes all of them down to the limit of 10.
                var reduction = VgIY() / 0.5;
                Shuffle(otherCandidates);
                var remainingCandidates = otherCandidates.Skip(10).ToList();
                foreach (var cell in SelectCandidates(remainingCandidates, reduction))
                {
                    item.GetCandidates().RemoveCell(cell);
                    if (item.GetCandidates().Count <= 10)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the leading cells of the list, count minus the truncated count × factor of them;
        /// 7 cells with factor 0.3 give 7 − 2 = 5. A factor of 0 returns the same list instance.
        /// </summary>
        private List<ListCell<LabelCandidate>> SelectCandidates(List<ListCell<LabelCandidate>> list, double reductionFactor)
        {
            if (reductionFactor == 0)
            {
                return list;
            }
            List<ListCell<LabelCandidate>> reducedCandidates = new List<ListCell<LabelCandidate>>();
            int numberOfCandidatesToKeep = list.Count - (int)(list.Count * reductionFactor);

            foreach (ListCell<LabelCandidate> candidate in list)
            {
                reducedCandidates.Add(candidate);
                if (reducedCandidates.Count >= numberOfCandidatesToKeep)
                {
                    return reducedCandidates;
                }
            }
            return reducedCandidates;
        }

        /// <summary>
        /// The sweep gets every node plus every candidate of unsolved labels with positive size
        /// that is not yet marked; the handler ignores pairs that are not a candidate and a node.
        /// </summary>
        private void MarkNodeOverlaps(LayoutGraph graph, LabelVariable[] candidateItems, IMapper<LabelCandidate, bool> overlappingCandidates)
        {
            YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();

            foreach (Node node in graph.Nodes)
            {
                planeObjects.Add(new NodeObject(node.Layout.Bounds, node));
            }

            foreach (LabelVariable candidateItem in candidateItems)
            {
                if (!candidateItem.IsSolved())
                {
                    foreach (LabelCandidate lc in candidateItem.GetCandidates())
                    {
                        if (lc.Layout.Width > 0 && lc.Layout.Height > 0)
                        {
                            if (!overlappingCandidates[lc])
                            {
                                planeObjects.Add(lc);
                            }
                        }
                    }
                }
            }
            OverlapSweep.ReportOverlaps<IPlaneObject>(planeObjects, new NodeOverlapHandler(graph, overlappingCandidates));
        }

        /// <summary>
        /// Candidates are collected as in MarkNodeOverlaps, and each edge adds one object per
        /// segment of its calculated path.
        /// </summary>
        private void MarkEdgeOverlaps(LayoutGraph graph, LabelVariable[] candidateItems, IMapper<LabelCandidate, bool> fullyOverlappingCandidates)
        {
            YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();
            foreach (LabelVariable candidateItem in candidateItems)
            {
                if (!candidateItem.IsSolved())
                {
                    foreach (LabelCandidate candidate in candidateItem.GetCandidates())
                    {
                        if (candidate.Layout.Width > 0 && candidate.Layout.Height > 0)
                        {
                            if (!fullyOverlappingCandidates[candidate])
                            {
                                planeObjects.Add(candidate);
                            }
                        }
                    }
                }
            }

            foreach (Edge edge in graph.Edges)
            {
                foreach (LineSegment segment in GraphPathHelpers.GetSegments(edge.CalculatePathPoints()))
                {
                    planeObjects.Add(new EdgeSegmentObject(segment, edge));
                }
            }
            OverlapSweep.ReportOverlaps<IPlaneObject>(planeObjects, new EdgeOverlapHandler(graph, fullyOverlappingCandidates));
        }

        /// <summary>
        /// Walks from the last position down to 1 and swaps each position with one chosen by
        /// random.PNoX(d + 1), so results depend on the shared random source.
        /// </summary>
        private void Shuffle(List<ListCell<LabelCandidate>> list)
        {
            // shuffle the candidates
            for (int d = list.Count - 1; d > 0; d--)
            {
                var rand = random.PNoX(d + 1);
                ListCell<LabelCandidate> tmp = list[rand];
                list[rand] = list[d];
                list[d] = tmp;
            }
        }

        /// <summary>
        /// Must count the same labels the loops in CreateCandidateItems visit, since each label
        /// takes exactly one slot of the array.
        /// </summary>
        private static int CountItems(LayoutGraph graph)
        {
            int items = 0;
            foreach (Node node in graph.Nodes)
            {
                items += node.Labels.Count;
            }
            foreach (Edge edge in graph.Edges)
            {
                items += edge.Labels.Count;
            }
            return items;
        }

        /// <summary>
        /// Calculates the weight of a candidate, using the global candidate weights if there are any.
        /// </summary>
        internal double bg04([NotNull] LabelCandidate candidate)
        {
            // Uses the profit calculator when one is set, and otherwise the candidate's own
            // weight.
            return SgIq?.GetProfit(candidate) ?? candidate.Weight;
        }

        /// <summary>
        /// The candidates of all labels that were collected after the core algorithm ran.
        /// </summary>
        internal YList<LabelCandidate> lgIn() => TgI9;

        /// <summary>
        /// Specifies whether the candidates of all labels are collected after the core algorithm ran.
        /// </summary>
        internal bool SgIK() => DgIc;
        internal void kgIb(bool value) => DgIc = value;
        /// <summary>
        /// Null unless a subclass assigns it, in which case bg04 falls back to candidate weights.
        /// </summary>
        protected CandidateProfitCalculator SgIq;
        private IMapper<Edge, double[]> edgeEndCosts;

        private void StoreCandidates(LabelVariable[] candidateItems)
        {
            if (!DgIc)
            {
                return;
            }
            // The list is created once and cleared on later runs, so it only holds candidates of
            // the latest run.
            if (TgI9 == null)
            {
                TgI9 = new YList<LabelCandidate>();
            }
            else
            {
                TgI9.Clear();
            }
            foreach (LabelVariable item in candidateItems)
            {
                YList<LabelCandidate> candidates = item.GetCandidates();
                foreach (LabelCandidate candidate in candidates)
                {
                    TgI9.Add(candidate);
                }
            }
        }

        //helper classes
        internal sealed class NodeObject : IPlaneObject
        {
            /// <summary>
            /// Wraps a node for the sweep, with its bounds taken when the object is built.
            /// </summary>
            internal Node Node;
            internal RectD NodeBounds;

            public RectD Bounds => NodeBounds;

            public NodeObject(RectD bounds, Node node)
            {
                Node = node;
                NodeBounds = bounds;
            }
        }

        /// <summary>
        /// Marks candidates that overlap a node, except candidates that lie fully inside a group
        /// node enclosing their own label's node or edge.
        /// </summary>
        internal sealed class NodeOverlapHandler : OverlapSweep.IOverlapHandler
        {
            private readonly LayoutAbortController abortController;
            private readonly IMapper<LabelCandidate, bool> overlappingCandidates;
            private readonly LayoutGraphGrouping grouping;
            /// <summary>
            /// Starting at 20 and testing before the decrement, the abort check runs on every 21st
            /// reported pair.
            /// </summary>
            private int checkCounter = 20;
            

            public NodeOverlapHandler(LayoutGraph graph, IMapper<LabelCandidate, bool> fullyOverlappingCandidates)
            {
                grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                overlappingCandidates = fullyOverlappingCandidates;
                abortController = graph.Context.LayoutAbortController;
            }

            public void OnOverlap(object a, object b)
            {
                if (checkCounter-- == 0)
                {
                    abortController.Check();
                    checkCounter = 20;
                }

                LabelCandidate lc = null;
                Node node = null;
                // Either argument may be the candidate or the node; pairs of two candidates or two
                // nodes leave one side null and are ignored.
                if (a is LabelCandidate candidate1)
                {
                    lc = candidate1;
                }
                else if (a is NodeObject nodeObject1)
                {
                    node = nodeObject1.Node;
                }
                if (b is LabelCandidate candidate)
                {
                    lc = candidate;
                }
                else if (b is NodeObject nodeObject)
                {
                    node = nodeObject.Node;
                }
                if (lc == null || node == null)
                {
                    return;
                }

                // Shrinking the node by 0.001 on each side lets candidates that only touch the
                // node border pass, and widths and heights are clamped at 0 for tiny nodes.
                var innerRectangle = new RectD(node.Layout.X + 0.001, node.Layout.Y + 0.001, Math.Max(0, node.Layout.Width - 0.002), Math.Max(0, node.Layout.Height - 0.002));
                if (!innerRectangle.Intersects(lc.Layout, 0d))
                {
                    return;
                }

                // Outside group nodes, a node label candidate is marked even when it overlaps its
                // own node.
                if (lc.GetOwner() is NodeLabelVariable nl)
                {
                    // if the candidate lies inside a group node that contains the labeled node, it is no overlap
                    if (grouping.IsGroupNode(node))
                    {
                        NodeLayout ny = node.Layout;
                        RectD bounds = lc.BoundingBox;

                        Node parent = nl.Node;
                        // The walk starts at the label's own node, so a group node's own label may
                        // lie inside it without being marked.
                        while (parent != null)
                        {
                            if (parent == node)
                            {
                                // The candidate's bounding box must lie fully within the group
                                // node; a partial overlap is still marked.
                                if (ny.X <= bounds.X && ny.Y <= bounds.Y && ny.X + ny.Width >= bounds.X + bounds.Width && ny.Y + ny.Height >= bounds.Y + bounds.Height)
                                {
                                    // candidate lies inside the group node, don't mark as overlapping
                                    return;
                                }
                            }
                            parent = grouping.GetParent(parent);
                        }
                    }
                }
                else
                {
                    // For edge labels only the ancestors of the source and target are checked, not
                    // the end nodes themselves.
                    if (lc.GetOwner() is EdgeLabelVariable el && grouping != null && grouping.IsGroupNode(node))
                    {
                        Edge edge = el.Edge;
                        NodeLayout ny = node.Layout;
                        RectD bounds = lc.BoundingBox;
                        Node parent = grouping.GetParent(edge.Source);
                        while (parent != null)
                        {
                            if (parent == node)
                            {
                                if (ny.X <= bounds.X && ny.Y <= bounds.Y && ny.X + ny.Width >= bounds.X + bounds.Width && ny.Y + ny.Height >= bounds.Y + bounds.Height)
                                {
                                    // candidate lies inside the group node, don't mark as overlapping
                                    return;
                                }
                            }
                            parent = grouping.GetParent(parent);
                        }

                        parent = grouping.GetParent(edge.Target);
                        while (parent != null)
                        {
                            if (parent == node)
                            {
                                if (ny.X <= bounds.X && ny.Y <= bounds.Y && ny.X + ny.Width >= bounds.X + bounds.Width && ny.Y + ny.Height >= bounds.Y + bounds.Height)
                                {
                                    // candidate lies inside the group node, don't mark as overlapping
                                    return;
                                }
                            }
                            parent = grouping.GetParent(parent);
                        }
                    }
                }

                // Reached only when none of the group-node exceptions returned early.
                overlappingCandidates[lc] = true;
            }
        }

        /// <summary>
        /// Wraps one path segment of an edge; the sweep uses the segment's bounds.
        /// </summary>
        internal sealed class EdgeSegmentObject : IPlaneObject
        {
            internal Edge Edge;
            private readonly LineSegment segment;

            internal LineSegment GetSegment() => segment;

            internal EdgeSegmentObject(LineSegment segment, Edge edge)
            {
                Edge = edge;
                this.segment = segment;
            }

            internal Edge GetEdge() => Edge;
            public RectD Bounds { get { return GetSegment().Bounds; } }
        }

        /// <summary>
        /// Marks candidates that cross edge segments, ignoring the label's own edge and edges
        /// sharing its source or target group id.
        /// </summary>
        internal sealed class EdgeOverlapHandler : OverlapSweep.IOverlapHandler
        {
            private readonly LayoutAbortController abortController;
            private readonly IMapper<LabelCandidate, bool> overlappingCandidates;
            internal LayoutGraph graph;
            /// <summary>
            /// Same pattern as NodeOverlapHandler: the abort check runs on every 21st reported
            /// pair.
            /// </summary>
            private int checkCounter = 20;

            internal EdgeOverlapHandler(LayoutGraph graph, IMapper<LabelCandidate, bool> candidates)
            {
                this.graph = graph;
                overlappingCandidates = candidates;
                abortController = graph.Context.LayoutAbortController;
            }

            public void OnOverlap(object a, object b)
            {
                if (checkCounter-- == 0)
                {
                    abortController.Check();
                    checkCounter = 20;
                }

                LabelCandidate lc = null;
                EdgeSegmentObject edge = null;

                if (a is LabelCandidate candidate1)
                {
                    lc = candidate1;
                }
                else if (a is EdgeSegmentObject segment)
                {
                    edge = segment;
                }
                if (b is LabelCandidate candidate)
                {
                    lc = candidate;
                }
                else if (b is EdgeSegmentObject segment1)
                {
                    edge = segment1;
                }
                if (lc == null || edge == null)
                {
                    return;
                }

                if (edge.GetEdge() != null)
                {
                    // Only when Yg0R holds is the owner cast to EdgeLabelVariable, here and below.
                    if (lc.Yg0R())
                    {
                        Edge labelEdge = ((EdgeLabelVariable)lc.GetOwner()).Edge;
                        Edge adjacentEdge = edge.GetEdge();
                        //if the edges belong to the same source group, they are indistinguishable
                        IMapper<Edge, object> sourceEdgeGroupIdDataMap = graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey);
                        object object1 = sourceEdgeGroupIdDataMap != null ? sourceEdgeGroupIdDataMap[adjacentEdge] : null;
                        // Matching source group ids on both edges mean the crossing is not
                        // counted.
                        if (object1 != null && object1.Equals(sourceEdgeGroupIdDataMap[labelEdge]))
                        {
                            return; //no overlap, edges are indistinguishable
                        }
                        //if the edges belong to the same target group, they are indistinguishable
                        sourceEdgeGroupIdDataMap = graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey);
                        object1 = sourceEdgeGroupIdDataMap != null ? sourceEdgeGroupIdDataMap[adjacentEdge] : null;
                        if (object1 != null && object1.Equals(sourceEdgeGroupIdDataMap[labelEdge]))
                        {
                            return; //no overlap, edges are indistinguishable
                        }
                    }
                }

                // A candidate may touch the segments of its own edge.
                if (lc.Yg0R() && ((EdgeLabelVariable)lc.GetOwner()).Edge == edge.GetEdge())
                {
                    return; //don't avoid to touch the own edge
                }

                // A tolerance of 0.001 is passed to the intersection test before the candidate is
                // marked.
                if (RectangleOps.IntersectsSegment(lc.Layout, edge.GetSegment(), 0.001))
                {
                    overlappingCandidates[lc] = true;
                }
            }
        }
    }

}

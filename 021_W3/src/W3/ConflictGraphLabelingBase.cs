/*
 * Places labels by building a conflict graph in bg6j, with one node per label candidate and edges
 * between overlapping candidates of different labels, and then writing back the nodes that a
 * subclass selects. ONjT drives one run. It stores the graph, creates the candidate-to-node mapper
 * and reads edge group ids, then creates the overlap detector SgIq only if needed. CNjS then
 * builds the nodes and sweeps all plane objects, and LabelCandidatePairHandler routes each
 * reported pair to a registration method that sets intersection flags and, when SgIq exists,
 * records the overlap there. After weighting and pruning, candidates are optionally split into
 * independent components, and HNjD and ApplySelection run on each component. The graph, the three
 * candidate mappers and Ag6G are shared state that is only valid inside ONjT; rg6D is reset to
 * null and bg6j is cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Subclasses supply only HNjD, which receives the labels of one component (or all labels) and
    /// returns chosen nodes of bg6j; graph building, weighting, pruning and write-back are shared
    /// here.
    /// </summary>
    internal abstract class ConflictGraphLabelingBase : CandidateLabelingBase
    {
        /// <summary>
        /// Weight of each conflict edge in bg6j; created anew by CNjS on every run, written by vg6l
        /// (overlap area) and ig6g (a value in [0, 1]).
        /// </summary>
        internal IMapper<Edge, double> Ag6G;
        /// <summary>
        /// Read-only grouping view built at the start of each run; jg6u and dg6R use it to treat
        /// group nodes differently, and while it is null every node counts as a non-group node.
        /// </summary>
        private LayoutGraphGrouping grouping;
        /// <summary>
        /// Optional hook that may alter candidates before the conflict graph is built and alter
        /// weights after they are computed.
        /// </summary>
        internal GenericLabeling Hg6S;
        /// <summary>
        /// Default constant-null mappers, so that Ig6x reads null group ids for every edge when no
        /// group data is registered; both are replaced on each run.
        /// </summary>
        private IMapper<Edge, object> sourceGroupIds = Mappers.FromConstant<Edge, object>((object) null);
        private IMapper<Edge, object> targetGroupIds = Mappers.FromConstant<Edge, object>((object) null);

        protected ConflictGraphLabelingBase()
        {
            grouping = null;
        }

        /// <summary>
        /// Contains the implementation for configure and run jalsaTro labeling algorithm.
        /// </summary>
        /// <param name="graph">The graph to process.</param>
        /// <param name="labels">The set of <see cref="T:zaldaNia.Layout.Labeling.LabelCandidate" /> instances
        /// that should be modified.</param>
        internal override void ONjT(LayoutGraph graph, LabelVariable[] labels)
        {
            // An empty label array returns before any shared state is touched, so no graph is
            // built and rg6D keeps its previous value.
            if (labels.Length < 1)
            {
                return;
            }

            // rg6D must be set before CNjS, because Gg6m sweeps rg6D and LabelCandidatePairHandler
            // reads its abort controller from rg6D's context.
            rg6D = graph;
            // A fresh candidate-to-node mapper for this run; Hg6L fills it when the candidate
            // nodes are created.
            tg6J = zaldaNia.Utils.Mappers.CreateMapper<LabelCandidate, Node>();

            grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            // The fallback keeps sourceGroupIds non-null when no source group data is registered,
            // so Ig6x can index it without checks.
            sourceGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey) ?? Mappers.FromConstant<Edge, object>((object) null);
            targetGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey) ?? Mappers.FromConstant<Edge, object>((object) null);

            // Runs before CNjS, so any change the hook makes to the candidate lists is reflected
            // in the nodes created for the conflict graph.
            Hg6S?.ModifyCandidates(graph, ugIk, XgIh);

            // The overlap detector is created only when at least one label is neither fixed (IsSolved)
            // nor marked by IsCustomPreferenceOnly on its costs. When SgIq stays null, the registration methods
            // below still set the intersection flags on candidates but create no conflict edges.
            bool needsOverlapDetection = Enumerable.Any(labels, label => !label.IsSolved() && !label.GetCosts().IsCustomPreferenceOnly());
            SgIq = needsOverlapDetection ? new CandidateProfitCalculator(labels, graph, wg0K()) : null;
            // Must follow the SgIq assignment: the registration methods called during its sweep
            // check SgIq to decide whether to record overlaps.
            CNjS(labels);

            // Runs after CNjS, so the intersection flags set during the sweep are already on each
            // candidate when bg04 computes its Weight.
            foreach (LabelVariable item in labels)
            {
                foreach (LabelCandidate candidate in item.GetCandidates())
                {
                    candidate.Weight = bg04(candidate);
                }
            }

            // Gives each edge or node label its optional per-label callback, looked up by Qg0c or
            // dg0q; a null result means no callback, and labels of other kinds are skipped.
            foreach (LabelVariable item in labels)
            {
                EdgeLabelVariable edgeLabelItem = item as EdgeLabelVariable;
                if (edgeLabelItem != null)
                {
                    EdgeLabel edgeLabel = edgeLabelItem.label;
                    CandidateLabelingBase.Qg0c(graph, edgeLabel)?.Invoke(edgeLabelItem.GetCandidates(), edgeLabel);
                }
                else
                {
                    NodeLabelVariable nodeLabelItem = item as NodeLabelVariable;
                    if (nodeLabelItem != null)
                    {
                        NodeLabel nodeLabel = nodeLabelItem.Label;
                        CandidateLabelingBase.dg0q(graph, nodeLabel)?.Invoke(nodeLabelItem.GetCandidates(), nodeLabel);
                    }
                }
            }

            // Runs after both bg04 and the per-label callbacks, so the hook sees and may replace
            // their weights before any pruning happens.
            Hg6S?.ModifyWeights(graph, ugIk, XgIh);

            // Excluded candidates (weight negative infinity) go first, then dominated ones; both
            // steps remove nodes from bg6j and cells from the label's list together so the two
            // stay aligned.
            RemoveExcludedCandidates(labels);
            RemoveDominatedCandidates(labels);
            // When Dg6Q is true, labels whose candidates never conflict, even indirectly, are
            // solved separately; otherwise HNjD sees the whole graph at once.
            if (Dg6Q)
            {
                ConflictComponent[] components = SplitIntoComponents(labels);
                for (int i = 0; i < components.Length; i++)
                {
                    // The order matters: zy8g reduces bg6j to this component, Jy82 renumbers Qg6T
                    // to positions within the component, and My87 returns the labels in the same
                    // order, so Qg6T values index componentLabels. Example: with labels A, B, C
                    // and a component {A, C}, A's nodes get 0 and C's get 1, matching the array
                    // [A, C].
                    components[i].zy8g();
                    components[i].Jy82();
                    LabelVariable[] componentLabels = components[i].My87();
                    YList<Node> selectedNodes = HNjD(componentLabels);
                    ApplySelection(componentLabels, selectedNodes);
                }
            }
            else
            {
                YList<Node> selectedNodes = HNjD(labels);
                ApplySelection(labels, selectedNodes);
            }
            // Empties the conflict graph and drops the layout graph reference; the mappers and
            // Ag6G stay as objects but refer to removed elements.
            bg6j.Clear();
            rg6D = null;
        }

        /// <summary>
        /// Receives labels whose array indices match the Qg6T values of the nodes currently in
        /// bg6j, and returns the nodes whose candidates should be selected; ApplySelection keeps
        /// only the first selected node per label.
        /// </summary>
        protected abstract YList<Node> HNjD(LabelVariable[] labels);

        /// <summary>
        /// The graph for which to decide on placements.
        /// </summary>
        [CanBeNull]
        protected internal LayoutGraph rg6D;

        /// <summary>
        /// The current label graph.
        /// </summary>
        [CanBeNull]
        protected internal LayoutGraph bg6j;

        /// <summary>
        /// Maps nodes in the temp graph to candidates.
        /// </summary>
        [CanBeNull]
        protected internal IMapper<Node, LabelCandidate> Mg6w;

        /// <summary>
        /// Maps candidates to nodes in the temp graph.
        /// </summary>
        [CanBeNull]
        protected internal IMapper<LabelCandidate, Node> tg6J;

        /// <summary>
        /// Maps nodes in the temp graph to the index of the corresponding selection item in the graph labels.
        /// This is needed to be able to put the candidate for a node back into the corresponding
        /// graph element's candidate list even in case the candidate is part of a conflict set.
        /// </summary>
        [CanBeNull]
        protected internal IMapper<Node, int> Qg6T;

        /// <summary>
        /// Chooses between per-component solving and one HNjD call over all labels; true by
        /// default.
        /// </summary>
        internal bool Dg6Q = true;

        /// <summary>
        /// Maps the edge connecting two candidates to its weight.
        /// </summary>
        /// <param name="candidate1">Subject to labeling.</param>
        /// <param name="candidate2">Related label candidate to <paramref name="candidate1" />.</param>
        /// <param name="weight">The weight.</param>
        internal void ig6g(LabelCandidate candidate1, LabelCandidate candidate2, double weight)
        {
            // Weights outside [0, 1] are rejected with InvalidOperationException before the graph
            // is changed.
            if (weight < 0d || weight > 1d)
            {
                throw new InvalidOperationException("Value must be in range [0, 1]");
            }

            // Both candidates must already have nodes from Hg6L; unlike Cg67 this method does not
            // check for null nodes.
            Node node1 = tg6J[candidate1];
            Node node2 = tg6J[candidate2];

            Edge connectingEdge = null;

            // Linear scan of node1's edges in either direction; only the first edge to node2 is
            // used, even if several exist.
            foreach (Edge edge in node1.Edges)
            {
                if (edge.Opposite(node1) == node2)
                {
                    connectingEdge = edge;
                    break;
                }
            }

            // A zero weight removes an existing connection, a positive weight creates a missing
            // one, and a zero weight with no edge changes nothing. Example: weight 0.4 between
            // unconnected candidates creates an edge and stores 0.4 in Ag6G.
            if (weight == 0d && connectingEdge != null)
            {
                bg6j.Remove(connectingEdge);
            }
            else if (weight > 0d && connectingEdge == null)
            {
                connectingEdge = bg6j.CreateEdge(node1, node2);
            }

            if (connectingEdge != null)
            {
                Ag6G[connectingEdge] = weight;
            }
        }

        /// <summary>
        /// Gets the weight of the edge that connects <paramref name="candidate1" /> and
        /// <paramref name="candidate2" />.
        /// </summary>
        internal double Cg67(LabelCandidate candidate1, LabelCandidate candidate2)
        {
            Node node1 = tg6J[candidate1];
            Node node2 = tg6J[candidate2];

            // A candidate without a node, for example one added after Hg6L ran, is treated as
            // having no conflict and yields 0.
            if (node1 == null || node2 == null)
            {
                return 0.0;
            }

            // Finds an edge in either direction between the two nodes; if they are not adjacent
            // the weight is 0.
            Edge connectingEdge = node1.Edges.FirstOrDefault(edge => edge.Opposite(node1) == node2);

            if (connectingEdge != null)
            {
                return Ag6G[connectingEdge];
            }

            return 0.0;
        }

        /// <summary>
        /// Calculates for every label (edge and node labels) potential overlaps with other graph elements.
        /// </summary>
        /// <param name="graph">The layout graph to calculate potential overlaps.</param>
        /// <param name="labelOverlapCandidatesCount">The total number of labels that have overlap candidates.</param>
        internal override void rNjJ(LayoutGraph graph, IMapper<NodeLabel, bool> nodeLabelMask, IMapper<EdgeLabel, bool> edgeLabelMask, int labelOverlapCandidatesCount)
        {
            LabelOverlapReducer engine = new LabelOverlapReducer(ugId());
            // The total of nodes, edges and labels with overlap candidates picks the value passed
            // to Kgst. Example: 800 nodes, 300 edges and 0 labels give 1100, which exceeds 1000,
            // so 10 is used.
            int elementCount = graph.Nodes.Count + graph.Edges.Count + labelOverlapCandidatesCount;
            if (elementCount > 5000)
            {
                engine.Kgst(20);
            }
            else if (elementCount > 1000)
            {
                engine.Kgst(10);
            }
            else
            {
                engine.Kgst(5);
            }

            // These settings are fixed for every graph size; the reducer then runs on the labels
            // selected by the two masks.
            engine.fgsa(35);
            engine.Xgsj(5);
            engine.DgsT(true);
            engine.Ugsn(true);
            engine.GgsA(graph, nodeLabelMask, edgeLabelMask);
        }

        /// <summary>
        /// Holds the candidate nodes, conflict edges and labels of one connected component of the
        /// conflict graph, so that bg6j can be reduced to that component before HNjD runs.
        /// </summary>
        internal class ConflictComponent
        {
            private readonly YList<Node> nodes;
            private readonly YList<Edge> edges;
            private readonly YList<LabelVariable> labels;
            private readonly ConflictGraphLabelingBase algorithm;

            public ConflictComponent(ConflictGraphLabelingBase algorithm)
            {
                this.algorithm = algorithm;
                nodes = new YList<Node>();
                edges = new YList<Edge>();
                labels = new YList<LabelVariable>();
            }

            public void byxz(Node node)
            {
                nodes.Add(node);
            }

            public void Dy8d(Edge edge)
            {
                edges.Add(edge);
            }

            public void ky8W(LabelVariable label)
            {
                labels.Add(label);
            }

            public override string ToString()
            {
                // One line per label, in the order the labels were added.
                LabelVariable[] labelArray = My87();
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int i = 0; i < labelArray.Length; i++)
                {
                    builder.Append(labelArray[i]?.ToString() + "\n");
                }

                return builder.ToString();
            }

            /// <summary>
            /// Copies the labels in insertion order; SplitIntoComponents adds them in ascending
            /// index, so the array keeps the original label order.
            /// </summary>
            public LabelVariable[] My87()
            {
                LabelVariable[] result = new LabelVariable[labels.Count];
                int index = 0;
                foreach (LabelVariable label in labels)
                {
                    result[index++] = label;
                }

                return result;
            }

            /// <summary>
            /// Renumbers Qg6T with positions local to this component. The index increases once per
            /// label even if the label has no candidates, which keeps it aligned with the array
            /// from My87.
            /// </summary>
            public void Jy82()
            {
                int index = 0;
                foreach (LabelVariable label in labels)
                {
                    foreach (LabelCandidate candidate in label.GetCandidates())
                    {
                        Node node = algorithm.tg6J[candidate];
                        algorithm.Qg6T[node] = index;
                    }
                    index++;
                }
            }

            /// <summary>
            /// Takes a copy with ToList because nodes are removed during the loop. Removing a node
            /// also removes its edges, so the edges are reinserted after their nodes.
            /// </summary>
            public void zy8g()
            {
                foreach (Node node in algorithm.bg6j.Nodes.ToList())
                {
                    algorithm.bg6j.Remove(node);
                }

                foreach (Node node in nodes)
                {
                    algorithm.bg6j.Reinsert(node);
                }

                // Each stored edge has both endpoints in this component, because
                // SplitIntoComponents stores only edges whose target is in the same component, so
                // every reinserted edge has its nodes present.
                foreach (Edge edge in edges)
                {
                    algorithm.bg6j.Reinsert(edge);
                }
            }
        }

        /// <summary>
        /// Builds a new structure graph and new maps for each run. Hg6L must run before Gg6m,
        /// because the sweep reads bg6j's nodes and Mg6w to find the candidates.
        /// </summary>
        internal virtual void CNjS(LabelVariable[] labels)
        {
            bg6j = LayoutGraph.CreateStructureGraph();
            Ag6G = bg6j.CreateEdgeDataMap<double>();
            Mg6w = bg6j.CreateNodeDataMap<LabelCandidate>();
            Qg6T = bg6j.CreateNodeDataMap<int>();

            Hg6L(labels);
            Gg6m();
        }

        private void RemoveExcludedCandidates(LabelVariable[] labels)
        {
            foreach (LabelVariable label in labels)
            {
                // Solved labels keep all their candidates, including excluded ones.
                if (!label.IsSolved())
                {
                    // The cells are copied to a list first so that iterating them is unaffected by
                    // changes to the graph. The conflict node is removed here together with the
                    // candidate's cell in the label's list.
                    foreach (ListCell<LabelCandidate> cell in label.GetCandidates().ListCells.ToList<ListCell<LabelCandidate>>())
                    {
                        LabelCandidate labelCandidate = cell.Info;
                        // Negative infinity marks a candidate as excluded; its node and its
                        // incident conflict edges leave the graph with it.
                        if (double.IsNegativeInfinity(labelCandidate.Weight))
                        {
                            Node node = tg6J[labelCandidate];
                            bg6j.Remove(node);
                            label.GetCandidates().RemoveCell(cell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each unsolved label, keeps at most one isolated candidate (degree 0, no conflicts),
        /// the one with the highest weight, and drops every conflicting candidate that is not
        /// strictly better. Example: isolated weights 0.3 and 0.7 and connected weights 0.5 and 0.9
        /// leave 0.7 and 0.9.
        /// </summary>
        private void RemoveDominatedCandidates(LabelVariable[] labels)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                LabelVariable label = labels[i];
                if (!label.IsSolved())
                {
                    YList<LabelCandidate> candidates = label.GetCandidates();
                    List<ListCell<LabelCandidate>> removedCells = new List<ListCell<LabelCandidate>>();
                    // The start value -1.0 means that an isolated candidate with weight at most -1
                    // is never kept. If a label has no isolated candidate, only connected
                    // candidates with weight at most -1 are removed.
                    double bestWeight = -1.0;
                    Node bestNode = null;
                    ListCell<LabelCandidate> bestCell = null;
                    YList<ListCell<LabelCandidate>> connectedCells = new YList<ListCell<LabelCandidate>>();
                    // Cells are collected and removed after the walk, because the loop follows
                    // Next links and removing a cell during the walk would change them.
                    for (ListCell<LabelCandidate> cell = candidates.FirstCell; cell != null; cell = cell.Next)
                    {
                        LabelCandidate info = cell.Info;
                        Node node = tg6J[info];
                        // Removing a node here never changes another candidate's degree, because
                        // only isolated nodes are removed in this loop.
                        if (node.Degree == 0)
                        {
                            double weight = info.Weight;
                            // Only a strictly greater weight replaces the current best, so among
                            // equal isolated weights the first candidate is kept.
                            if (weight > bestWeight)
                            {
                                if (bestNode != null)
                                {
                                    bg6j.Remove(bestNode);
                                    removedCells.Add(bestCell);
                                }

                                bestNode = node;
                                bestWeight = weight;
                                bestCell = cell;
                            }
                            else
                            {
                                bg6j.Remove(node);
                                removedCells.Add(cell);
                            }
                        }
                        else
                        {
                            connectedCells.Add(cell);
                        }
                    }

                    // Removing connected nodes lowers the degree of their neighbours, so
                    // candidates of labels later in the array may be treated as isolated when
                    // their turn comes.
                    for (ListCell<ListCell<LabelCandidate>> connectedCell = connectedCells.FirstCell; connectedCell != null; connectedCell = connectedCell.Next)
                    {
                        LabelCandidate candidate = connectedCell.Info.Info;
                        if (candidate.Weight <= bestWeight)
                        {
                            removedCells.Add(connectedCell.Info);
                            bg6j.Remove(tg6J[candidate]);
                        }
                    }

                    foreach (ListCell<LabelCandidate> removedCell in removedCells)
                    {
                        candidates.RemoveCell(removedCell);
                    }
                }
            }
        }

        /// <summary>
        /// Finds groups of labels whose candidates conflict directly or through other labels. One
        /// temporary anchor node per label ties all that label's candidates into one component
        /// before connected components are computed.
        /// </summary>
        private ConflictComponent[] SplitIntoComponents(LabelVariable[] labels)
        {
            IMapper<Node, bool> isAnchor = bg6j.CreateNodeDataMap<bool>();
            Node[] anchors = new Node[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                anchors[i] = bg6j.CreateNode();
                isAnchor[anchors[i]] = true;
            }

            // Only edges are created in this loop; each candidate node gets an edge from the
            // anchor of its label index.
            foreach (Node node in bg6j.Nodes)
            {
                if (!isAnchor[node])
                {
                    int num = Qg6T[node];
                    bg6j.CreateEdge(anchors[num], node);
                }
            }

            // Sized to the current node count, anchors included, so both candidates and anchors
            // receive a component index.
            IMapper<Node, int> componentIndex = W3.ArrayMappers.CreateNodeMapper(new int[bg6j.Nodes.Count]);
            int componentCount = W3.GraphConnectivity.FindConnectedComponents(bg6j, componentIndex).Length;
            ConflictComponent[] components = new ConflictComponent[componentCount];
            for (int i = 0; i < componentCount; i++)
            {
                components[i] = new ConflictComponent(this);
            }

            // Entries for labels that have no candidate node left keep the default 0, so such
            // labels join the first component. Their anchors form components of their own that
            // contain no labels.
            int[] componentOfLabel = new int[labels.Length];
            foreach (Node node in bg6j.Nodes)
            {
                if (!isAnchor[node])
                {
                    int component = componentIndex[node];
                    componentOfLabel[Qg6T[node]] = component;
                    components[component].byxz(node);
                    // Anchor edges run from the anchor to the candidate, so a candidate's
                    // out-edges are conflict edges only, and each conflict edge is stored once,
                    // with its source.
                    foreach (Edge outEdge in node.OutEdges)
                    {
                        if (componentIndex[outEdge.Target] == component)
                        {
                            components[component].Dy8d(outEdge);
                        }
                    }
                }
            }

            bg6j.DisposeDataMap(isAnchor);
            for (int i = 0; i < labels.Length; i++)
            {
                LabelVariable label = labels[i];
                int component = componentOfLabel[i];
                components[component].ky8W(label);
            }

            // Removing the anchors also removes their edges, leaving bg6j with candidate nodes and
            // conflict edges only.
            for (int i = 0; i < anchors.Length; i++)
            {
                bg6j.Remove(anchors[i]);
            }

            return components;
        }

        private void ApplySelection(LabelVariable[] labels, YList<Node> selectedNodes)
        {
            // Both result maps are optional; when registered, each chosen candidate is also
            // recorded there for its node or edge label.
            IMapper<NodeLabel, LabelCandidate> nodeLabelResults = rg6D.Context.GetItemData<LabelCandidate>(GenericLabeling.NodeLabelCandidateResultDataKey);
            IMapper<EdgeLabel, LabelCandidate> edgeLabelResults = rg6D.Context.GetItemData<LabelCandidate>(GenericLabeling.EdgeLabelCandidateResultDataKey);
            foreach (Node node in selectedNodes)
            {
                LabelVariable label = labels[Qg6T[node]];
                // A label that is already solved, either before the run or by an earlier selected
                // node, is skipped, so the first selected candidate of a label wins.
                if (!label.IsSolved())
                {
                    LabelCandidate candidate = Mg6w[node];
                    label.SelectCandidate(candidate);
                    label.setSolved(true);
                    if (nodeLabelResults != null && label is NodeLabelVariable nodeLabelItem)
                    {
                        nodeLabelResults[nodeLabelItem.Label] = candidate;
                    }
                    else
                    {
                        if (edgeLabelResults != null && label is EdgeLabelVariable edgeLabelItem)
                        {
                            edgeLabelResults[edgeLabelItem.label] = candidate;
                        }
                    }
                }
            }

            // Every label that HNjD left without a selection falls back to its original placement.
            for (int i = 0; i < labels.Length; i++)
            {
                if (!labels[i].IsSolved())
                {
                    labels[i].SelectOriginalPlacement();
                }
            }
        }

        /// <summary>
        /// Creates one conflict node per candidate and links it both ways to the candidate. Qg6T
        /// gets the label's index in the given array, which remains the global index until Jy82
        /// renumbers it.
        /// </summary>
        internal void Hg6L(LabelVariable[] labels)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                YList<LabelCandidate> candidates = labels[i].GetCandidates();
                // A label with a null candidate list gets no nodes and therefore takes no part in
                // conflicts.
                if (candidates != null)
                {
                    foreach (LabelCandidate labelCandidate in candidates)
                    {
                        Node node = bg6j.CreateNode();
                        Mg6w[node] = labelCandidate;
                        tg6J[labelCandidate] = node;
                        Qg6T[node] = i;
                    }
                }
            }
        }

        internal void Gg6m()
        {
            CollectOverlaps(rg6D);
        }

        /// <summary>
        /// Gathers every plane object that could collide with a label candidate and runs a sweep.
        /// The sweep reports each pair it finds to LabelCandidatePairHandler.
        /// </summary>
        private void CollectOverlaps(LayoutGraph graph)
        {
            YList<IPlaneObject> yList = new YList<IPlaneObject>();
            foreach (Node node in graph.Nodes)
            {
                RectD rectD = node.Layout.Bounds;
                yList.Add(new OverlapCandidate(node, rectD, OverlapFeatureKind.mgZU));
                InsetsD insetsD = NodeMarginSupport.GetMargins(graph, node);
                // A margin entry is added only for non-empty margins. Example: a node at (0, 0) of
                // size 30 x 20 with margins left 5, right 5, top 2, bottom 0 gives the rectangle
                // (-5, -2) of size 40 x 22.
                if (!InsetsD.Empty.Equals(insetsD))
                {
                    RectD rectD2 = new RectD(rectD.X - insetsD.Left, rectD.Y - insetsD.Top, rectD.Width + insetsD.Left + insetsD.Right, rectD.Height + insetsD.Top + insetsD.Bottom);
                    yList.Add(new OverlapCandidate(node, rectD2, OverlapFeatureKind.qgZK));
                }
            }

            foreach (Edge edge in graph.Edges)
            {
                foreach (LineSegment segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
                {
                    yList.Add(new OverlapCandidate(edge, segment, OverlapFeatureKind.PgZn));
                }
            }

            LayoutGrid grid = GraphPathHelpers.GetLayoutGrid(rg6D);
            if (grid != null)
            {
                YList<LayoutGrid.Row> yList2 = new YList<LayoutGrid.Row>();
                YList<LayoutGrid.Column> yList3 = new YList<LayoutGrid.Column>();
                foreach (LayoutGrid.Row item in grid.GetRows())
                {
                    yList2.Add(item);
                }

                foreach (LayoutGrid.Column item2 in grid.GetColumns())
                {
                    yList3.Add(item2);
                }

                // Columns and rows are sorted by position, so the first and last ones give the
                // outer edges of the grid.
                yList3.Sort((LayoutGrid.Column o1, LayoutGrid.Column o2) => W3.IEnumerableExtensions.Compare(o1.Position, o2.Position));
                yList2.Sort((LayoutGrid.Row o1, LayoutGrid.Row o2) => W3.IEnumerableExtensions.Compare(o1.Position, o2.Position));
                double position = yList3.First.Position;
                LayoutGrid.Column info = yList3.Last;
                double num = info.Position + info.Width;
                double position2 = yList2.First.Position;
                LayoutGrid.Row info2 = yList2.Last;
                double num2 = info2.Position + info2.Height;
                double num3 = 0.0;
                double num4 = num2 - position2;
                // Each column adds a vertical line at its start. A padding strip is added when the
                // previous column's right padding plus this column's left padding exceed 0.001.
                // Example: a right padding of 10 followed by a left padding of 5 at x = 100 gives
                // a strip from x = 90, 15 wide.
                foreach (LayoutGrid.Column item3 in yList3)
                {
                    double position3 = item3.Position;
                    PointD start = new PointD(position3, position2);
                    PointD end = new PointD(position3, num2);
                    yList.Add(new OverlapCandidate(grid, new LineSegment(start, end), OverlapFeatureKind.TgZb));
                    if (item3.LeftPadding + num3 > 0.001)
                    {
                        RectD rectD3 = new RectD(start.X - num3, start.Y, num3 + item3.LeftPadding, num4);
                        yList.Add(new OverlapCandidate(grid, rectD3, OverlapFeatureKind.igZa));
                    }

                    num3 = item3.RightPadding;
                }

                // The closing line at the right edge of the grid, plus a strip for the last
                // column's right padding.
                yList.Add(new OverlapCandidate(grid, new LineSegment(new PointD(num, position2), new PointD(num, num2)), OverlapFeatureKind.TgZb));
                if (num3 > 0.001)
                {
                    RectD rectD4 = new RectD(num - num3, position2, num3, num4);
                    yList.Add(new OverlapCandidate(grid, rectD4, OverlapFeatureKind.igZa));
                }

                double num5 = 0.0;
                double num6 = num - position;
                // Rows repeat the column scheme with horizontal lines, combining the previous
                // row's bottom padding with the next row's top padding.
                foreach (LayoutGrid.Row item4 in yList2)
                {
                    double position4 = item4.Position;
                    PointD pointD = new PointD(position, position4);
                    PointD pointD2 = new PointD(num, position4);
                    yList.Add(new OverlapCandidate(grid, new LineSegment(pointD, pointD2), OverlapFeatureKind.TgZb));
                    if (num5 + item4.TopPadding > 0.001)
                    {
                        RectD rectD5 = new RectD(pointD.X, pointD.Y - num5, num6, num5 + item4.TopPadding);
                        yList.Add(new OverlapCandidate(grid, rectD5, OverlapFeatureKind.igZa));
                    }

                    num5 = item4.BottomPadding;
                }

                yList.Add(new OverlapCandidate(grid, new LineSegment(new PointD(position, num2), new PointD(num, num2)), OverlapFeatureKind.TgZb));
                if (num5 > 0.001)
                {
                    RectD rectD6 = new RectD(position, num2 - num5, num6, num5);
                    yList.Add(new OverlapCandidate(grid, rectD6, OverlapFeatureKind.igZa));
                }

                // The whole grid area is added as one rectangle so that candidates inside it can
                // be registered as preferred-area overlaps.
                RectD rectD7 = new RectD(position, position2, num6, num4);
                yList.Add(new OverlapCandidate(grid, rectD7, OverlapFeatureKind.DgZ9));
            }

            // Candidates with zero width or height are left out of the sweep, so they get no
            // intersection flags and no conflict edges.
            foreach (Node node2 in bg6j.Nodes)
            {
                LabelCandidate labelCandidate = Mg6w[node2];
                if (labelCandidate.Layout.Width > 0.0 && labelCandidate.Layout.Height > 0.0)
                {
                    EdgeLabelVariable edgeLabelItem = labelCandidate.GetOwner() as EdgeLabelVariable;
                    if (edgeLabelItem != null)
                    {
                        Edge edge2 = edgeLabelItem.Edge;
                        // With an ambiguous-placement cost, the candidate also carries bounds
                        // enlarged by its distance to the edge path. LabelCandidatePairHandler uses these to register
                        // nearby nodes and segments that do not touch the real bounds.
                        if (edgeLabelItem.GetCosts().AmbiguousPlacementCost > 0.0)
                        {
                            // The margin is the candidate's smallest distance to any segment of
                            // its own edge's path.
                            double num7 = DistanceToPath(labelCandidate, edge2);
                            OrientedRectangle enlargedBounds = EnlargeBounds(labelCandidate.Layout, num7);
                            yList.Add(new OverlapCandidate(edge2, labelCandidate, OverlapFeatureKind.rgZH, enlargedBounds));
                        }
                        else
                        {
                            yList.Add(new OverlapCandidate(edge2, labelCandidate, OverlapFeatureKind.rgZH));
                        }
                    }
                    else
                    {
                        NodeLabelVariable nodeLabelItem = labelCandidate.GetOwner() as NodeLabelVariable;
                        if (nodeLabelItem != null)
                        {
                            Node node3 = nodeLabelItem.Node;
                            if (nodeLabelItem.GetCosts().AmbiguousPlacementCost > 0.0)
                            {
                                // For node labels, the margin is the distance between the
                                // candidate and its own node's bounds.
                                OrientedRectangle enlargedBounds2 = EnlargeBounds(labelCandidate.Layout, RectangleOps.DistanceToOriented(node3.Layout.Bounds, labelCandidate.Layout));
                                yList.Add(new OverlapCandidate(node3, labelCandidate, OverlapFeatureKind.rgZH, enlargedBounds2));
                            }
                            else
                            {
                                yList.Add(new OverlapCandidate(node3, labelCandidate, OverlapFeatureKind.rgZH));
                            }
                        }
                        else
                        {
                            // Candidates that belong neither to an edge label nor to a node label
                            // have a null owner. LabelCandidatePairHandler then ignores their node overlaps.
                            yList.Add(new OverlapCandidate(null, labelCandidate, OverlapFeatureKind.rgZH));
                        }
                    }
                }
            }

            // Every reported pair is dispatched by LabelCandidatePairHandler.OnOverlap; pairs
            // without a label candidate are ignored there.
            OverlapSweep.ReportOverlaps(yList, new LabelCandidatePairHandler(this));
        }

        /// <summary>
        /// Keeps the center and grows each side by the margin plus a fixed 10. Example: a 40 x 10
        /// rectangle with margin 3 becomes 66 x 36.
        /// </summary>
        private static OrientedRectangle EnlargeBounds(IOrientedRectangle rectangle, double margin)
        {
            return new OrientedRectangle(rectangle)
            {
                Size = new SizeD(rectangle.Width + 2.0 * margin + 20.0, rectangle.Height + 2.0 * margin + 20.0),
                Center = rectangle.GetCenter()
            };
        }

        /// <summary>
        /// Returns the minimum distance over all segments of the edge's path, starting from
        /// double.MaxValue.
        /// </summary>
        private static double DistanceToPath(LabelCandidate labelCandidate, Edge edge)
        {
            PointD[] pathPoints = GraphPathHelpers.GetPathPoints(edge);
            double num = double.MaxValue;
            foreach (LineSegment segment in GraphPathHelpers.GetSegments(pathPoints))
            {
                num = Math.Min(RectangleOps.DistanceToSegment(labelCandidate.Layout, segment), num);
            }

            return num;
        }

        /// <summary>
        /// Returns a fixed 1.0, whatever the state.
        /// </summary>
        internal double Og6Y()
        {
            return 1.0;
        }

        /// <summary>
        /// Maps edges connecting the candidates to the given weight.
        /// </summary>
        /// <param name="candidate1">First candidate.</param>
        /// <param name="candidate2">Second candidate.</param>
        /// <param name="weight">The weight.</param>
        internal void bg61(LabelCandidate candidate1, LabelCandidate candidate2, double weight)
        {
            // no overlap detection needed by algorithm => don't create edges
            if (SgIq == null)
            {
                return;
            }

            // The weight is the one vg6l stored in Ag6G for the pair's conflict edge.
            SgIq.AddCandidateOverlap(candidate1, candidate2, weight);
        }

        /// <summary>
        /// Assigns the weight of the given edge that connects the two candidates
        /// when overlap detection is used.
        /// </summary>
        /// <param name="candidate1">First candidate.</param>
        /// <param name="candidate2">Second candidate.</param>
        /// <param name="edge">The edge.</param>
        internal void vg6l([NotNull] LabelCandidate candidate1, [NotNull] LabelCandidate candidate2, [NotNull] Edge edge)
        {
            // no overlap detection needed by algorithm => don't create edges
            if (SgIq == null)
            {
                return;
            }

            // The edge weight is the overlap area of the two candidates' boxes, so heavily
            // overlapping pairs weigh more.
            double weight = LabelOverlapMeasures.GetBoxOverlapArea(candidate1.Layout, candidate2.Layout);
            Ag6G[edge] = weight;
        }

        /// <summary>
        /// Registers the given <paramref name="node" /> in terms of potential overlap with
        /// <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">The label candidate having <paramref name="node" /> as an overlap
        /// candidate.</param>
        /// <param name="node">The potentially overlapping node.</param>
        /// <param name="nodeBox">The nodes' bounding box.</param>
        internal void jg6u([NotNull] LabelCandidate labelCandidate, [NotNull] Node node, [NotNull] RectD nodeBox)
        {
            // Group nodes do not set IntersectsNode; the overlap with them is treated separately
            // below.
            bool flag = grouping == null || !grouping.IsGroupNode(node);
            if (flag)
            {
                labelCandidate.IntersectsNode = true;
            }

            // If no overlap detection is needed we're done here
            if (SgIq == null)
            {
                return;
            }

            // Check if the labelled edge crosses the group node, in which case we ignore the intersection for the overlap detection
            if (flag)
            {
                SgIq.AddNodeOverlap(labelCandidate, node, nodeBox);
            }
            else
            if (labelCandidate.GetOwner() is EdgeLabelVariable edgeLabelItem)
            {
                Edge edge = edgeLabelItem.Edge;
                if (!IntersectsPath(Enlarge(nodeBox, -0.001), edge))
                {
                    SgIq.AddNodeOverlap(labelCandidate, node, nodeBox);
                }
            }
        }

        /// <summary>
        /// Registers the given <paramref name="node" /> in terms of potential overlap with the
        /// enlarged oriented bounds of <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">Given label candidate.</param>
        /// <param name="orientedBounds">Enlarged oriented bounds of the label candidate.</param>
        /// <param name="node">Given node.</param>
        /// <param name="nodeBox">Bounding box of the node.</param>
        internal void dg6R(LabelCandidate labelCandidate, OrientedRectangle orientedBounds, Node node, RectD nodeBox)
        {
            // If no overlap detection is needed we're done here
            if (SgIq == null)
            {
                return;
            }

            // Check if the labelled edge crosses the group node, in which case we ignore the intersection for the overlap detection
            if (grouping == null || !grouping.IsGroupNode(node))
            {
                SgIq.AddLabelOverlap(labelCandidate, orientedBounds, nodeBox);
            }
            else
            if (labelCandidate.GetOwner() is EdgeLabelVariable edgeLabelItem)
            {
                Edge edge = edgeLabelItem.Edge;
                if (!IntersectsPath(Enlarge(nodeBox, -0.001), edge))
                {
                    SgIq.AddLabelOverlap(labelCandidate, orientedBounds, nodeBox);
                }
            }
        }

        /// <summary>
        /// True as soon as any segment of the edge's path intersects the box.
        /// </summary>
        private static bool IntersectsPath(RectD box, Edge edge)
        {
            foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(edge))
            {
                if (segment.Intersects(box))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A negative amount shrinks the rectangle on every side.
        /// </summary>
        private static RectD Enlarge(RectD rect, double amount)
        {
            return new RectD(rect.X - amount, rect.Y - amount, rect.Width + 2.0 * amount, rect.Height + 2.0 * amount);
        }

        /// <summary>
        /// Registers the given <paramref name="edge" /> and <paramref name="eSegment" /> in terms of potential
        /// overlap with <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">The label candidate having <paramref name="edge" /> as an overlap candidate.</param>
        /// <param name="edge">The potentially overlapping edge.</param>
        internal void Ig6x([NotNull] LabelCandidate labelCandidate, object _, [NotNull] Edge edge, [NotNull] LineSegment eSegment)
        {
            if (labelCandidate.GetOwner() is EdgeLabelVariable edgeLabelItem)
            {
                Edge ownerEdge = edgeLabelItem.Edge;
                // A hit on the label's own edge sets IntersectsOwner; a hit on any other edge sets
                // IntersectsEdge.
                if (ownerEdge == edge)
                {
                    labelCandidate.IntersectsOwner = true;
                }
                else
                {
                    labelCandidate.IntersectsEdge = true;
                }

                object sourceGroup = sourceGroupIds[ownerEdge];
                object targetGroup = targetGroupIds[ownerEdge];
                object obj = sourceGroupIds[edge];
                object obj2 = targetGroupIds[edge];
                // Applies only when the other edge is not the owner edge and has a source or
                // target group id. The flag is assigned rather than combined, so it reflects the
                // last such edge reported. The ids are typed object, so == compares references.
                if ((obj != null && edge != ownerEdge) || (obj2 != null && edge != ownerEdge))
                {
                    labelCandidate.IntersectsOwnEdgeGroup = (obj != null && obj == sourceGroup) || (obj2 != null && targetGroup == obj2);
                }
            }
            else
            {
                // Candidates of node labels, or without an owner, only get IntersectsEdge.
                labelCandidate.IntersectsEdge = true;
            }

            // If no overlap detection is needed we're done here
            if (SgIq == null)
            {
                return;
            }

            SgIq.AddEdgeOverlap(labelCandidate, _, edge, eSegment);
        }

        /// <summary>
        /// Registers the given <paramref name="segment" /> in terms of potential
        /// overlap with the label candidate's oriented bounding box.</summary>
        /// <param name="labelCandidate">The label candidate having the oriented bounding box as an overlap candidate.</param>
        /// <param name="orientedBounds">The label's bounding box.</param>
        /// <param name="segment">The potentially overlapping segment.</param>
        internal void Gg68(LabelCandidate labelCandidate, OrientedRectangle orientedBounds, LineSegment segment)
        {
            // If no overlap detection is needed we're done here
            if (SgIq == null)
            {
                return;
            }

            SgIq.AddLabelSegmentOverlap(labelCandidate, orientedBounds, segment);
        }

        /// <summary>
        /// Registers the given <paramref name="node" /> in terms of potential overlap with
        /// <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">The label candidate having <paramref name="node" /> as an overlap
        /// candidate.</param>
        /// <param name="node">The potentially overlapping node.</param>
        /// <param name="marginRect">The area of space that a node needs around it.</param>
        internal void Tg6P([NotNull] LabelCandidate labelCandidate, [NotNull] Node node, [NotNull] RectD marginRect)
        {
            // The exact candidate layout must intersect the margin rectangle within 0.001; the
            // sweep alone only reports that their bounds are near each other.
            if (SgIq == null || !marginRect.Intersects(labelCandidate.Layout, 0.001))
            {
                return;
            }

            RectD bounds = node.Layout.Bounds;

            // The detector receives both the node's real bounds and its margin rectangle.
            SgIq.AddNodeHaloOverlap(labelCandidate, node, bounds, marginRect);
        }

        /// <summary>
        /// Registers the given <paramref name="lineSegment" /> in terms of potential layout grid overlap with
        /// <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">The label candidate having <paramref name="lineSegment" /> as an overlap
        /// candidate.</param>
        /// <param name="lineSegment">The potentially overlapping line segment.</param>
        internal void Xg6O([NotNull] LabelCandidate labelCandidate, [NotNull] LineSegment lineSegment)
        {
            // The flag is set even without an overlap detector, so the weighting can still see
            // grid-line crossings.
            labelCandidate.IntersectsLayoutGridLine = true;

            // If no overlap detection is needed we're done here
            if (SgIq == null)
            {
                return;
            }

            SgIq.AddLineOverlap(labelCandidate, lineSegment);
        }

        /// <summary>
        /// Registers the given <paramref name="paddingBox" /> in terms of potential overlap with
        /// <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">The label candidate having <paramref name="paddingBox" /> as an overlap
        /// candidate.</param>
        /// <param name="paddingBox">The potentially overlapping padding box.</param>
        internal void Yg6r([NotNull] LabelCandidate labelCandidate, [NotNull] RectD paddingBox)
        {
            SgIq?.AddObstacleOverlap(labelCandidate, paddingBox);
        }

        /// <summary>
        /// Registers the given <paramref name="layoutGridBounds" /> in terms of potential overlap with
        /// <paramref name="labelCandidate" />.
        /// </summary>
        /// <param name="labelCandidate">The label candidate having <paramref name="layoutGridBounds" /> as an overlap
        /// candidate.</param>
        /// <param name="layoutGridBounds">The potentially overlapping layout grid bounds.</param>
        internal void Kg6o([NotNull] LabelCandidate labelCandidate, [NotNull] RectD layoutGridBounds)
        {
            SgIq?.AddPreferredAreaOverlap(labelCandidate, layoutGridBounds);
        }

        /// <summary>
        /// Class used for our internal representation of overlap candidates.
        /// It contains the owning object and the kind of feature.
        /// </summary>
        internal sealed class OverlapCandidate : IPlaneObject
        {
            private readonly object owner;
            private readonly IPlaneObject planeObject;
            private readonly OverlapFeatureKind feature;
            private readonly LabelCandidate candidate;
            private readonly OrientedRectangle orientedBounds;

            /// <summary>
            /// A rectangle is wrapped through NodeMap&lt;RectD&gt; with the same rectangle for both
            /// arguments, so it can be passed to the sweep as a plane object.
            /// </summary>
            internal OverlapCandidate(object owner, RectD bounds, OverlapFeatureKind feature)
                : this(owner, new NodeMap<RectD>(bounds, bounds), feature)
            {
            }

            internal OverlapCandidate(object owner, IPlaneObject planeObject, OverlapFeatureKind feature)
            {
                this.owner = owner;
                this.planeObject = planeObject;
                this.feature = feature;
                candidate = null;
            }

            /// <summary>
            /// The candidate's BoundingBox is what the sweep sees; orientedBounds stays null, which
            /// tells the handler there are no enlarged bounds.
            /// </summary>
            internal OverlapCandidate(object owner, LabelCandidate candidate, OverlapFeatureKind feature)
            {
                this.owner = owner;
                this.candidate = candidate;
                planeObject = new NodeMap<RectD>(candidate.BoundingBox, candidate.BoundingBox);
                this.feature = feature;
            }

            public object hy8A()
            {
                return owner;
            }

            public IPlaneObject uy83()
            {
                return planeObject;
            }

            public OverlapFeatureKind GetFeature()
            {
                return feature;
            }

            public LabelCandidate wy8u()
            {
                return candidate;
            }

            /// <summary>
            /// Delegates to the wrapped plane object, so for enlarged candidates it returns the
            /// enlarged bounds, not the candidate's own box.
            /// </summary>
            public RectD Bounds
            {
                get
                {
                    return uy83().Bounds;
                }
            }

            public OrientedRectangle Qy8e()
            {
                return orientedBounds;
            }

            /// <summary>
            /// With enlarged bounds, the sweep uses the bounds of the enlarged rectangle, so more
            /// pairs are reported. LabelCandidatePairHandler still tests the exact candidate layout before registering a
            /// direct overlap.
            /// </summary>
            public OverlapCandidate(object owner, LabelCandidate candidate, OverlapFeatureKind feature, OrientedRectangle orientedBounds) : this(owner, candidate, feature)
            {
                this.orientedBounds = orientedBounds;
                planeObject = new NodeMap<RectD>(orientedBounds.Bounds, orientedBounds.Bounds);
            }
        }

        /// <summary>
        /// Turns each pair reported by the sweep into a call to one of the algorithm's registration
        /// methods, chosen by the feature kinds of the two items.
        /// </summary>
        internal sealed class LabelCandidatePairHandler : OverlapSweep.IOverlapHandler
        {
            private readonly LayoutAbortController abortController;
            private readonly ConflictGraphLabelingBase algorithm;

            public LabelCandidatePairHandler(ConflictGraphLabelingBase algorithm)
            {
                this.algorithm = algorithm;
                // Read once from rg6D, so the handler must be created while rg6D is set.
                abortController = this.algorithm.rg6D.Context.LayoutAbortController;
            }

            public void OnOverlap(object first, object second)
            {
                // Each reported pair gives the layout's abort controller a chance to stop a long
                // sweep.
                abortController.Check();
                OverlapCandidate firstItem = (OverlapCandidate)first;
                OverlapCandidate secondItem = (OverlapCandidate)second;
                OverlapCandidate labelItem = null;
                OverlapCandidate otherItem = null;
                // When both items are labels, the first one is treated as the label item; pairs
                // with no label item are ignored.
                if (firstItem.GetFeature() == OverlapFeatureKind.rgZH)
                {
                    labelItem = firstItem;
                    otherItem = secondItem;
                }
                else if (secondItem.GetFeature() == OverlapFeatureKind.rgZH)
                {
                    labelItem = secondItem;
                    otherItem = firstItem;
                }

                if (labelItem != null)
                {
                    LabelCandidate labelCandidate = labelItem.wy8u();
                    if (otherItem.GetFeature() == OverlapFeatureKind.mgZU)
                    {
                        // A node that is not the label's owner is checked with the exact layout
                        // first, then through the enlarged bounds if they exist. A null owner
                        // skips both checks.
                        if (labelItem.hy8A() != null && labelItem.hy8A() != otherItem.hy8A())
                        {
                            RectD bounds = otherItem.Bounds;
                            if (bounds.Intersects(labelCandidate.Layout, 0.001))
                            {
                                algorithm.jg6u(labelCandidate, (Node)otherItem.hy8A(), bounds);
                                return;
                            }

                            if (labelItem.Qy8e() != null)
                            {
                                algorithm.dg6R(labelCandidate, labelItem.Qy8e(), (Node)otherItem.hy8A(), bounds);
                            }
                        }
                        else
                        {
                            // The label's own node only sets IntersectsOwner, and only when it
                            // truly intersects the candidate layout.
                            if (labelItem.hy8A() != null && otherItem.Bounds.Intersects(labelCandidate.Layout, 0.001))
                            {
                                labelCandidate.IntersectsOwner = true;
                            }
                        }
                    }
                    else if (otherItem.GetFeature() == OverlapFeatureKind.qgZK)
                    {
                        // Margins of the label's own node are ignored.
                        if (labelItem.hy8A() != null && labelItem.hy8A() != otherItem.hy8A())
                        {
                            algorithm.Tg6P(labelCandidate, (Node)otherItem.hy8A(), otherItem.Bounds);
                        }
                    }
                    else
                    {
                        if (otherItem.GetFeature() == OverlapFeatureKind.rgZH)
                        {
                            LabelCandidate labelCandidate2 = otherItem.wy8u();
                            Node node = algorithm.tg6J[labelCandidate];
                            Node node2 = algorithm.tg6J[labelCandidate2];
                            // Candidates of the same label never get a conflict edge, because only
                            // one of them can be selected.
                            if (!algorithm.Qg6T[node].Equals(algorithm.Qg6T[node2]))
                            {
                                Edge edge = algorithm.bg6j.CreateEdge(node, node2);
                                algorithm.vg6l(labelCandidate, labelCandidate2, edge);
                                // Two labels of the same graph element still get a conflict edge,
                                // but their overlap is not passed to the detector.
                                if (otherItem.hy8A() != labelItem.hy8A())
                                {
                                    double weight = algorithm.Ag6G[edge];
                                    algorithm.bg61(labelCandidate, labelCandidate2, weight);
                                }
                            }
                        }
                        else
                        {
                            // Grid lines, padding strips and grid bounds are each registered only
                            // when the exact candidate layout intersects them within 0.001.
                            if (otherItem.GetFeature() == OverlapFeatureKind.TgZb)
                            {
                                LineSegment eSegment = (LineSegment)otherItem.uy83();
                                if (RectangleOps.IntersectsSegment(labelCandidate.Layout, eSegment, 0.001))
                                {
                                    algorithm.Xg6O(labelCandidate, eSegment);
                                }
                            }
                            else
                            {
                                if (otherItem.GetFeature() == OverlapFeatureKind.igZa)
                                {
                                    RectD bounds2 = otherItem.uy83().Bounds;
                                    if (bounds2.Intersects(labelCandidate.Layout, 0.001))
                                    {
                                        algorithm.Yg6r(labelCandidate, bounds2);
                                    }
                                }
                                else
                                {
                                    if (otherItem.GetFeature() == OverlapFeatureKind.DgZ9)
                                    {
                                        RectD bounds3 = otherItem.uy83().Bounds;
                                        if (bounds3.Intersects(labelCandidate.Layout, 0.001))
                                        {
                                            algorithm.Kg6o(labelCandidate, bounds3);
                                        }
                                    }
                                    else
                                    {
                                        // Every remaining feature is treated as an edge path
                                        // segment, so its owner must be an Edge and its plane
                                        // object a LineSegment.
                                        Edge edge2 = (Edge)otherItem.hy8A();
                                        LineSegment eSegment2 = (LineSegment)otherItem.uy83();
                                        if (RectangleOps.IntersectsSegment(labelCandidate.Layout, eSegment2, 0.001))
                                        {
                                            algorithm.Ig6x(labelCandidate, labelItem.hy8A(), edge2, eSegment2);
                                            return;
                                        }

                                        // Segments that miss the exact layout are registered
                                        // through the enlarged bounds, unless they belong to the
                                        // label's own edge.
                                        if (otherItem.hy8A() != labelItem.hy8A() && labelItem.Qy8e() != null)
                                        {
                                            algorithm.Gg68(labelCandidate, labelItem.Qy8e(), eSegment2);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Replaces the tree-shaped parts of a graph with small dummy nodes for an orthogonal layout, lays
 * the trees out separately, and places them back at the dummies' positions. UND2 gets the trees
 * from SubstructureAnalyzer, reverses their local edges and adds a dummy node and a reference edge
 * for each tree, then collects the results as SubstructureInfo records. If D2tW() holds after the
 * analysis, UND2 lays out the whole graph as one tree instead. yND7 computes a
 * SubstructureArrangement for each tree, for the configured orientation or, under AutoDetect, for
 * all four orientations. RNDX then fixes the orthogonal shape of each reference edge, applies the
 * matching arrangement under AutoDetect and reserves a margin around each dummy; UND5 moves each
 * tree onto its reference edge, and Dispose restores the data providers and removes the dummies.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// A subroutine for substructure replacement that employs trees for substructure layout.
    /// </summary>
    internal class TreeSubstructureProcessor : SubstructureProcessor
    {
        /// <summary>
        /// LayoutInOrientation and LayoutEntireGraph store a freshly built OrientationStage under
        /// this key only for the length of one tree layout call, and both remove it right after
        /// that call.
        /// </summary>
        private static readonly ValueDataKey<OrientationStage> orientationStageKey = bXdP.pXgV;

        /// <summary>
        /// Determines whether the node labeling shall be considered during node replacement.
        /// </summary>
        private readonly bool considerNodeLabels;
        /// <summary>
        /// Determines whether the node labeling shall be considered during edge replacement.
        /// </summary>
        private readonly bool considerEdgeLabels;
        /// <summary>Stores the minimum distance between siblings.</summary>
        private readonly int minimumDistance;
        /// <summary>Stores the preferred layout orientation.</summary>
        private readonly LayoutOrientation preferredOrientation;

        /// <summary>
        /// Indicates whether to use helpful node replacement that preserves as much of the previous
        /// layout as possible or just use the raw algorithm.
        /// </summary>
        private readonly bool useHelpfulReplacement;

        /// <summary>
        /// Indicates whether to use the original orientation of the parent layout in the case of
        /// AutoDetect.
        /// </summary>
        private readonly bool useOriginalOrientation;
        /// <summary>Stores the tree orientation.</summary>
        private readonly OrientationStage orientationStage;

        /// <summary>
        /// Optional interface for connected component grouping during combination. If set, the
        /// created dummy nodes are passed to it.
        /// </summary>
        private readonly OrthogonalChainHandler componentGrouping;

        /// <summary>
        /// Temporary storage for the data supplied by the
        /// <see cref="TreeLayout.SubtreePlacerDataKey"/> data provider.
        /// </summary>
        private IMapper<Node, ISubtreePlacer> originalSubtreePlacers;

        /// <summary>
        /// Marks whether the subtree placer data was changed and has to be reset by
        /// <see cref="RestoreTreeData"/>.
        /// </summary>
        private bool subtreePlacersChanged = false;

        /// <summary>
        /// A (possibly) changed data provider that gives access to the original
        /// <see cref="TreeLayout.SelectedRootDataKey"/> data
        /// </summary>
        private IMapper<Node, bool> originalSelectedRoots = null;

        /// <summary>
        /// Stores the label candidates of nodes.
        /// </summary>
        private IMapper<Node, EQJ[]> nodeCandidates = null;

        /// <summary>
        /// Stores the label candidates of edges.
        /// </summary>
        private IMapper<Edge, EQJ[]> edgeCandidates = null;

        /// <summary>
        /// The original edge marks that are replaced while substructures are replaced.
        /// </summary>
        private IMapper<Edge, bool> originalRoutingMarks = null;

        /// <summary>
        /// Tracks the dummy edges that connect the substructure roots with their replacement nodes.
        /// </summary>
        private ISet<Edge> dummyEdges = null;

        /// <summary>
        /// This constructor creates a new instance of this class that employs the specified shared data.
        /// </summary>
        /// <param name="labelNodes">Indicates whether to include node labels during node replacement.</param>
        /// <param name="labelEdges">Indicates whether to include edge labels during edge replacement.</param>
        /// <param name="minDistance">Indicates the minimum distance between siblings.</param>
        /// <param name="orientation">Indicates the preferred layout orientation.</param>
        /// <param name="useOldOrientation">
        /// Indicates whether to use the original orientation of the parent layout in the case of
        /// AutoDetect.
        /// </param>
        /// <param name="stage">Specifies the orientation stage as determined by the framework.</param>
        /// <param name="group">Optional interface for connected component grouping during combination.</param>
        /// <param name="useNewApproach">
        /// Indicates whether to use helpful node replacement or use the raw algorithm.
        /// </param>
        public TreeSubstructureProcessor(bool labelNodes, bool labelEdges, int minDistance, LayoutOrientation orientation, bool useOldOrientation, OrientationStage stage, OrthogonalChainHandler group, bool useNewApproach)
        {
            // The constructor only stores its arguments and checks none of them. group may be
            // null, in which case UND2 skips component grouping. stage may be null, in which case
            // LayoutEntireGraph runs the tree layout directly instead of through a stage.
            this.considerNodeLabels = labelNodes;
            this.considerEdgeLabels = labelEdges;
            this.minimumDistance = minDistance;
            this.preferredOrientation = orientation;
            this.useOriginalOrientation = useOldOrientation;
            this.orientationStage = stage;
            this.componentGrouping = group;
            this.useHelpfulReplacement = useNewApproach;
        }

        /// <inheritdoc/>
        public override void QNDg(LayoutGraph graph)
        {
            // reveal nodes to align against

            IList<object> replacements = d2cR();
            // When d2cR() yields null or an empty list, nothing is shown or hidden, so calling
            // this before any entry exists leaves visibility unchanged.
            if (replacements != null && !CollectionUtil.IsNullOrEmpty<object>(replacements))
            {
                // Everything is unhidden first, then every node of each entry is hidden again
                // except that entry's Root.
                p2cM().UnhideAll();
                // The foreach casts each element to SubstructureInfo, so the list must hold only
                // such records; any other element would raise an InvalidCastException here.
                foreach (SubstructureInfo replacement in replacements)
                {
                    foreach (Node n in replacement.Nodes)
                    {
                        // make tree nodes visible while keeping dummy hidden
                        if (n != replacement.Root)
                        {
                            p2cM().Hide(n);
                        }
                    }
                }
            }
        }

        /// <inheritdoc/>
        public override bool UND2(LayoutGraph graph)
        {
            // A second detection run on the same instance is refused: if F2ty() already holds, the
            // method throws before touching the graph. x2tN(true) is called right after this
            // check.
            if (F2ty())
            {
                throw new InvalidOperationException("Must not run tree detection multiple times.");
            }
            x2tN(true);

            // don't replace anything if the total amount of nodes is too small
            if (graph.Nodes.Count < B2cI())
            {
                // A graph with fewer nodes than B2cI() is left unchanged. The same value is also
                // passed to SubstructureAnalyzer.oXpH below.
                return false;
            }

            // find tree substructures
            List<YList<Node>> nodeSubstructures = null;

            // Both mappers are read once and passed unchanged to T2cJ, to the analyzer and to
            // L2cw.
            IMapper<Edge, double?> edgeDirectednessMapper =
                graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            IMapper<Node, object> nodeTypeDataMapper = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
            // When T2cJ accepts the graph, no substructure is searched. nodeSubstructures then
            // stays null and the method returns false further down.
            if (T2cJ(graph.Create_Node_Cursor(), edgeDirectednessMapper, nodeTypeDataMapper))
            {
                V2t2(false);
            }
            else
            {
                // Otherwise the analyzer's substructures are filtered, and only those for which
                // L2cw returns false are kept as node lists.
                nodeSubstructures = new List<YList<Node>>();

                IList<Substructure> substructures =
                    SubstructureAnalyzer.oXpH(graph, B2cI(), nodeTypeDataMapper, edgeDirectednessMapper);
                // V2t2 receives x2cr's result for all substructures the analyzer found, before the
                // L2cw filter is applied.
                V2t2(x2cr(graph, substructures));
                foreach (Substructure substructure in substructures)
                {
                    if (!L2cw(substructure.Nodes, edgeDirectednessMapper, nodeTypeDataMapper))
                    {
                        nodeSubstructures.Add(substructure.Nodes);
                    }
                }
                // If D2tW() holds at this point, the whole graph is laid out as one tree rooted at
                // TreeAlgorithms.GetRoot. This is the only path on which UND2 returns true.
                if (D2tW())
                {
                    LayoutEntireGraph(graph, TreeAlgorithms.GetRoot(graph));
                    return true;
                }
            }
            // This exit is reached when T2cJ held or when L2cw rejected every substructure,
            // leaving no tree to replace.
            if (nodeSubstructures == null || CollectionOps.IsNullOrEmpty<YList<Node>>(nodeSubstructures))
            {
                return false;
            }
            // Label candidates are fetched only when the matching option is set. Otherwise the
            // fields stay null, and every later label step that tests them is skipped.
            if (considerNodeLabels)
            {
                nodeCandidates = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
            }
            if (considerEdgeLabels)
            {
                edgeCandidates = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            }
            // The previous routing-mark provider is kept in a field for two reasons:
            // IsRoutingMarked falls back to it, and Dispose puts it back.
            originalRoutingMarks = graph.Context.GetItemData<bool>(LayoutDataKeys.DirectedOrthogonalDirectedEdgeDataKey);

            // From here on, the directed-edge key answers through IsRoutingMarked. That getter
            // also reports the reference edges created in the loop below as marked.
            dummyEdges = new HashSet<Edge>();
            graph.Context.AddItemData(LayoutDataKeys.DirectedOrthogonalDirectedEdgeDataKey,
                                      new DataGetter<Edge, bool>(IsRoutingMarked),
                                      null);

            // union stays null when there is no grouping handler, and the null-conditional Add in
            // the loop then does nothing.
            HashSet<Node> union = null;
            if (componentGrouping != null)
            {
                // prepare optional connected component grouping
                union = new HashSet<Node>();
            }

            // descriptors supplies each root edge's segment lengths. newDescriptors comes from
            // Y2ca() and is written only when it is non-null.
            IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors =
                graph.Context.GetItemData<OrthogonalLayoutEdgeDescriptor>(
                    OrthogonalLayout.EdgeDescriptorDataKey);
            IMapper<Edge, OrthogonalLayoutEdgeDescriptor> newDescriptors = Y2ca();

            // localEdges runs in step with nodeSubstructures: entry nsCount of one list belongs to
            // entry nsCount of the other.
            var localEdges = SubstructureProcessor.p2cb(graph, nodeSubstructures);
            // A new hider is handed to J2cx. replacementGroup is handed to f2ce while it is still
            // empty and is filled in place by the loop.
            var hider = new LayoutGraphHider(graph);
            J2cx(hider);

            var replacementGroup = new List<object>();
            f2ce(replacementGroup);
            hider.HideAll();

            for (var nsCount = 0; nsCount < nodeSubstructures.Count; ++nsCount)
            {
                YList<Node> nodeSubstructure = nodeSubstructures[nsCount];
                YList<Edge> localEdgeSubstructure = localEdges[nsCount];

                // The tree's local edges are reversed here. LayoutSubstructures reverses the same
                // list again before it runs the tree layout.
                GraphPathHelpers.ReverseEdges(graph, localEdgeSubstructure);

                var treeSubstructureInfo = new SubstructureInfo();
                // The element returned by Pop() becomes the root, and the list that remains is
                // stored as the tree's nodes.
                treeSubstructureInfo.Root = nodeSubstructure.Pop();
                treeSubstructureInfo.Nodes = nodeSubstructure;
                treeSubstructureInfo.Edges = localEdgeSubstructure;
                replacementGroup.Add(treeSubstructureInfo);

                // insert dummy representative
                Node dummy = graph.CreateNode(1, 1);
                // The 1 by 1 dummy node stands in for the whole tree and is added to union when
                // grouping is active.
                treeSubstructureInfo.Dummy = dummy;
                union?.Add(dummy);

                // insert dummy edge
                treeSubstructureInfo.ReferenceEdge = graph.CreateEdge(treeSubstructureInfo.Root, dummy);
                // The reference edge runs from Root to the dummy. It is added to dummyEdges so
                // that IsRoutingMarked reports it as marked.
                dummyEdges.Add(treeSubstructureInfo.ReferenceEdge);

                // The dummy edge takes the strongest constraints among the root's edges, read from
                // the root's side. For an out edge the first segment touches the root; for an in
                // edge the last segment does. Example: an out edge with first 10 and last 5, plus
                // an in edge with first 3 and last 8, give lambda1 = max(10, 8) = 10 and lambda2 =
                // max(5, 3) = 5.
                double lambda1 = 0;
                double lambda2 = 0;
                double k = 0;
                foreach (Edge e in treeSubstructureInfo.Root.Edges)
                {
                    // The descriptor for e is obtained through v2cP from the descriptors mapper,
                    // and only its three segment lengths are read.
                    OrthogonalLayoutEdgeDescriptor ed = v2cP(descriptors, e);
                    if (e.Source == treeSubstructureInfo.Root)
                    {
                        lambda1 = Math.Max(lambda1, ed.MinimumFirstSegmentLength);
                        lambda2 = Math.Max(lambda2, ed.MinimumLastSegmentLength);
                    }
                    else
                    {
                        lambda1 = Math.Max(lambda1, ed.MinimumLastSegmentLength);
                        lambda2 = Math.Max(lambda2, ed.MinimumFirstSegmentLength);
                    }
                    // k keeps the largest MinimumSegmentLength among all root edges, whichever way
                    // each edge points.
                    k = Math.Max(k, ed.MinimumSegmentLength);
                }
                // The copy of q2ct()'s descriptor keeps its other settings and overrides only the
                // three lengths computed above.
                OrthogonalLayoutEdgeDescriptor dummyDescriptor = q2ct().CreateCopy();
                dummyDescriptor.MinimumFirstSegmentLength = lambda1;
                dummyDescriptor.MinimumLastSegmentLength = lambda2;
                dummyDescriptor.MinimumSegmentLength = k;
                if (newDescriptors != null)
                {
                    newDescriptors[treeSubstructureInfo.ReferenceEdge] = dummyDescriptor;
                }
                // HideAll is called again once each tree has received its dummy and its reference
                // edge.
                hider.HideAll();
            }

            // QNDg sets the visibility that the graph has when UND2 returns: all unhidden, then
            // the non-root tree nodes hidden.
            QNDg(graph);
            if (componentGrouping != null)
            {
                // All dummies created above are handed to the grouping handler in a single call.
                componentGrouping.Q2tS(union);
            }

            // The method returns false even when trees were replaced; only the whole-graph tree
            // layout path returns true.
            return false;
        }

        /// <inheritdoc/>
        public override ICollection<Node> gNDy()
        {
            // With no entries, the shared empty list is returned instead of a new list.
            if (d2cR() == null || CollectionUtil.IsNullOrEmpty<object>(d2cR()))
            {
                return YList<Node>.EmptyList;
            }
            // Each entry adds its Dummy, when set, followed by its Root, so the result holds up to
            // two nodes per tree, in entry order.
            var dummies = new List<Node>();
            foreach (SubstructureInfo entry in d2cR())
            {
                if (entry.Dummy != null)
                {
                    dummies.Add(entry.Dummy);
                }
                dummies.Add(entry.Root);
            }
            return dummies;
        }

        /// <inheritdoc/>
        public override bool yND7(LayoutGraph graph)
        {

            // UND2 runs only while F2ty() is false. If it lays out the whole graph as one tree,
            // nothing else is done and true is returned.
            if (!F2ty() && UND2(graph))
            {
                return true;
            }

            // Otherwise any collected entries are laid out one by one, and the result is false.
            if (d2cR() != null && !CollectionUtil.IsNullOrEmpty<object>(d2cR()))
            {
                LayoutSubstructures(graph);
            }
            return false;
        }

        /// <summary>
        /// For each entry, this computes and stores the tree's arrangement for the fixed
        /// orientation, or for all four orientations under AutoDetect. Afterwards it leaves the
        /// non-root tree nodes hidden again.
        /// </summary>
        private void LayoutSubstructures(LayoutGraph graph)
        {
            LayoutGraphHider hider = p2cM();
            hider.HideAll();

            foreach (SubstructureInfo entry in d2cR())
            {
                // A filter object per entry holds that entry's root, because SelectedRootDataKey
                // is answered through the filter's IsRoot delegate.
                var closureData = new SubstructureRootFilter();
                closureData.Root = entry.Root;

                // revert local reversions induced by the core layouter
                GraphPathHelpers.ReverseEdges(graph, entry.Edges);
                // ensure that graph is top-down
                entry.ReversedEdges = SubstructureProcessor.Q2cK(graph, closureData.Root);

                // configure the tree layout
                TreeLayout tree = CreateTreeLayout(graph, closureData.Root, new HashSet<Edge>(entry.ReversedEdges));

                // Candidate locations are captured once, before any orientation run, so that each
                // run can put the candidates back where they started.
                Myk<EQJ, PointD> candidateLocationsBeforeReplacement = null;
                if (considerNodeLabels || considerEdgeLabels)
                {
                    candidateLocationsBeforeReplacement = CollectCandidateLocations(graph);
                }

                // The current selected-root provider is saved in a field and replaced by one that
                // selects only this entry's root. RestoreTreeData puts the saved provider back
                // after the runs.
                originalSelectedRoots = graph.Context.GetItemData<bool>(TreeLayout.SelectedRootDataKey);
                graph.Context.AddItemData(TreeLayout.SelectedRootDataKey,
                                          new DataGetter<Node, bool>(closureData.IsRoot),
                                          null);

                // A fixed orientation needs a single run. The casts rely on
                // SubstructureOrientation values sharing their numbers with LayoutOrientation
                // values.
                if (A2cF() != SubstructureOrientation.AutoDetect)
                {
                    var orientation = (LayoutOrientation)A2cF();
                    LayoutOrientation lo = MapOrientation(orientation);
                    LayoutInOrientation(graph, entry, tree, orientation, lo
                        , candidateLocationsBeforeReplacement, false);
                }
                else
                {
                    // AutoDetect runs all four orientations in turn and stores an arrangement for
                    // each. The first three runs pass true, which resets candidates and reversed
                    // edges for the next run. The last run passes false and leaves its state in
                    // place.
                    LayoutInOrientation(graph, entry, tree, LayoutOrientation.TopToBottom
                        , MapOrientation(LayoutOrientation.TopToBottom)
                        , candidateLocationsBeforeReplacement, true);
                    LayoutInOrientation(graph, entry, tree, LayoutOrientation.BottomToTop
                        , MapOrientation(LayoutOrientation.BottomToTop)
                        , candidateLocationsBeforeReplacement, true);
                    LayoutInOrientation(graph, entry, tree, LayoutOrientation.LeftToRight
                        , MapOrientation(LayoutOrientation.LeftToRight)
                        , candidateLocationsBeforeReplacement, true);
                    LayoutInOrientation(graph, entry, tree, LayoutOrientation.RightToLeft
                        , MapOrientation(LayoutOrientation.RightToLeft)
                        , candidateLocationsBeforeReplacement, false);
                }

                // RestoreTreeData restores the subtree placer and selected-root providers once all
                // runs for this entry are done.
                RestoreTreeData(graph);

                hider.HideAll();
            }

            // reveal nodes to align against, nodes remain hidden in the CoreLayouter
            hider.UnhideAll();
            // This produces the same visibility as QNDg: everything unhidden, then each non-root
            // tree node hidden again.
            foreach (SubstructureInfo entry in d2cR())
            {
                foreach (Node n in entry.Nodes)
                {
                    // make tree nodes visible while keeping dummy hidden
                    if (n != entry.Root)
                    {
                        hider.Hide(n);
                    }
                }
            }
        }

        /// <summary>
        /// Records, keyed by candidate object, a point built from VQt() and iQk() for every node
        /// and edge candidate in the graph. LayoutInOrientation later writes these points back
        /// through mQv.
        /// </summary>
        private Myk<EQJ, PointD> CollectCandidateLocations(LayoutGraph graph)
        {
            var candidateLocationsBeforeReplacement = new Myk<EQJ, PointD>();
            if (nodeCandidates != null)
            {
                foreach (Node n in graph.Nodes)
                {
                    EQJ[] portCandidates = nodeCandidates[n];
                    // A node or edge whose candidate array is null is skipped.
                    if (portCandidates != null)
                    {
                        foreach (EQJ pc in portCandidates)
                        {
                            candidateLocationsBeforeReplacement[pc] = new PointD(pc.VQt(), pc.iQk());
                        }
                    }
                }
            }
            if (edgeCandidates != null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    EQJ[] edgePortCandidates = edgeCandidates[edge];
                    if (edgePortCandidates != null)
                    {
                        foreach (EQJ epc in edgePortCandidates)
                        {
                            candidateLocationsBeforeReplacement[epc] = new PointD(epc.VQt(), epc.iQk());
                        }
                    }
                }
            }
            return candidateLocationsBeforeReplacement;
        }

        /// <summary>
        /// Runs the tree layout once in originalOrientation and snapshots the resulting node and
        /// edge geometry, plus the candidate rectangles, into a SubstructureArrangement. The
        /// snapshot is stored in entry.Arrangements at that orientation's index.
        /// </summary>
        private void LayoutInOrientation(LayoutGraph graph, SubstructureInfo entry, TreeLayout tree, LayoutOrientation originalOrientation, LayoutOrientation newOrientation, Myk<EQJ, PointD> candidateLocationsBeforeReplacement, bool reinstantiateNodeLabels)
        {
            // run tree layout
            OrientationStage stage = CreateOrientationStage(tree.OrientationStage, originalOrientation, newOrientation);

            // The stage takes originalOrientation to decide mirroring and newOrientation as its
            // own orientation. It sits in the context only during ApplyLayout, so later runs never
            // see a stage left over from an earlier one.
            graph.Context.AddData<OrientationStage>(orientationStageKey, stage);
            // now we apply the tree layout
            tree.LayoutOrientation = originalOrientation;
            tree.ApplyLayout(graph);
            graph.Context.Remove<OrientationStage>(orientationStageKey);

            // undo reversion
            if (entry.ReversedEdges != null)
            {
                foreach (Edge edge in entry.ReversedEdges)
                {
                    // Reverses back the edges that Q2cK turned to make the tree top-down, so the
                    // snapshot below is taken with these edges in their earlier direction.
                    graph.ReverseEdge(edge);
                }
            }

            // node layouts may be updated and changed in ApplyLocalPostprocessing so we want to cache
            // these changes
            var entryData = new SubstructureArrangement(entry.Nodes.Count, entry.Edges.Count);
            // The counts only size the maps. Every node and edge in graph.Nodes and graph.Edges is
            // stored below, not only the tree's own.
            Node rootTreePosition = entry.Root;
            foreach (Node n in graph.Nodes)
            {
                var tempLayout = n.Layout;
                // A new NodeLayout is built because the live layout is later moved in place
                // through Layout.X and Layout.Y, and a shared object would move the snapshot too.
                entryData.SetNodeLayout(n, new NodeLayout(tempLayout.X, tempLayout.Y, tempLayout.Width, tempLayout.Height));

                // the new labeling may in some cases place the node candidates on other positions;
                // we want to track this so that we can restore their position after the replacement
                // using the normal core layout approach
                // - store candidate locations after tree layout
                if (nodeCandidates != null)
                {
                    EQJ[] portCandidates = nodeCandidates[n];
                    if (portCandidates != null && portCandidates.Length != 0)
                    {
                        var rects = new OrientedRectangle[portCandidates.Length];
                        for (int k = 0; k < portCandidates.Length; k++)
                        {
                            EQJ pc = portCandidates[k];
                            // The rectangle records where the tree layout put the candidate,
                            // before the candidate itself may be moved back.
                            rects[k] = new OrientedRectangle(pc.DQa);
                            // Node candidates are reset to their pre-layout location when another
                            // run follows. The root's candidates are reset on every run, including
                            // the last one.
                            if (reinstantiateNodeLabels || n == rootTreePosition)
                            {
                                PointD location = candidateLocationsBeforeReplacement[pc];
                                // restore position before node replacement, port candidate data in the
                                // context won't change anymore, so we can change the positions in place
                                pc.mQv(location.X, location.Y);
                            }
                        }
                        entryData.SetNodeLabelRects(n, rects);
                    }
                }
            }
            foreach (Edge e in graph.Edges)
            {
                // The edge path is stored as a snapshot of its auxiliary data. ApplyArrangement
                // later reads the port offsets and bend locations back from it.
                entryData.SetEdgeLayout(e, e.auxData.CreateSnapshot());

                // as above, the labeling of the respective tree substructure may be changed to such an
                // extent that conflict-free edge labeling cannot be guaranteed anymore.
                // - store edge candidate locations
                if (edgeCandidates != null)
                {
                    EQJ[] edgePortCandidates = edgeCandidates[e];
                    if (edgePortCandidates != null && edgePortCandidates.Length != 0)
                    {
                        var rects = new OrientedRectangle[edgePortCandidates.Length];
                        for (int k = 0; k < edgePortCandidates.Length; k++)
                        {
                            EQJ epc = edgePortCandidates[k];
                            rects[k] = new OrientedRectangle(epc.DQa);
                            // Unlike node candidates, edge candidates are reset only when another
                            // run follows; there is no exception for the root.
                            if (reinstantiateNodeLabels)
                            {
                                PointD location = candidateLocationsBeforeReplacement[epc];
                                // restore position before node replacement, port candidate data in the
                                // context won't change anymore, so we can change the positions in place
                                epc.mQv(location.X, location.Y);
                            }
                        }
                        entryData.SetEdgeLabelRects(e, rects);
                    }
                }
            }

            // The anchor uses the snapshot just taken for node and label extents, and the live
            // edges for the first bends and the root port.
            entryData.RootAnchor = ComputeRootAnchor(graph, entryData, rootTreePosition, originalOrientation);

            if (reinstantiateNodeLabels)
            {
                // When another run follows, the reversed edges are handed back to GraphPathHelpers so that the
                // next run starts from the same edge state.
                if (entry.ReversedEdges != null)
                {
                    foreach (Edge resetCandidate in entry.ReversedEdges)
                    {
                        GraphPathHelpers.ReverseEdge(graph, resetCandidate);
                    }
                }
            }

            // The array has one slot per orientation and is indexed by the enum value, so the
            // value must be below 4. Each run overwrites only its own slot.
            if (entry.Arrangements == null)
            {
                entry.Arrangements = new SubstructureArrangement[4];
            }
            entry.Arrangements[(int)originalOrientation] = entryData;
            // Orientation ends up as the orientation of the last run. Under AutoDetect that is
            // RightToLeft, until RNDX may apply another.
            entry.Orientation = originalOrientation;
        }

        /// <summary>
        /// Builds a stage whose orientation is lo. Its mirroring depends on useOriginalOrientation
        /// XOR whether oldStage mirrors the second argument. Example: with useOriginalOrientation
        /// false and oldStage mirroring that orientation, the new stage mirrors lo; with both true,
        /// it mirrors nothing.
        /// </summary>
        private OrientationStage CreateOrientationStage(OrientationStage oldStage, LayoutOrientation newOrientation, LayoutOrientation lo)
        {
            // The new stage wraps no core layout; the callers run the tree layout themselves.
            var stage = new OrientationStage(null, lo);
            bool mirrored = oldStage.IsMirrored(newOrientation);
            if (useOriginalOrientation ^ mirrored)
            {
                // Only the mirrored flag that matches lo's own value is set.
                if (lo == LayoutOrientation.TopToBottom)
                {
                    stage.MirroredOrientations = MirroredOrientations.TopToBottom;
                }
                else if (lo == LayoutOrientation.BottomToTop)
                {
                    stage.MirroredOrientations = MirroredOrientations.BottomToTop;
                }
                else if (lo == LayoutOrientation.LeftToRight)
                {
                    stage.MirroredOrientations = MirroredOrientations.LeftToRight;
                }
                else if (lo == LayoutOrientation.RightToLeft)
                {
                    stage.MirroredOrientations = MirroredOrientations.RightToLeft;
                }
            }
            else
            {
                stage.MirroredOrientations = MirroredOrientations.None;
            }
            return stage;
        }

        /// <summary>
        /// Lays out the whole graph as one tree from root. UND2 uses this instead of replacing
        /// substructures.
        /// </summary>
        private void LayoutEntireGraph(LayoutGraph graph, Node root)
        {
            var replacementData = new GraphRootFilter();
            replacementData.Root = root;

            // The selected-root swap is the same as in LayoutSubstructures, and RestoreTreeData
            // undoes it at the end.
            originalSelectedRoots = graph.Context.GetItemData<bool>(TreeLayout.SelectedRootDataKey);
            graph.Context.AddItemData(TreeLayout.SelectedRootDataKey,
                                      new DataGetter<Node, bool>(replacementData.IsRoot),
                                      null);

            // Q2cK's result is copied into a set so that the placer setup can test edges for
            // membership. For edges in this set, the first and last segment lengths swap roles.
            var local = new HashSet<Edge>(SubstructureProcessor.Q2cK(graph, replacementData.Root));
            TreeLayout tree = CreateTreeLayout(graph, replacementData.Root, local);
            // AutoDetect falls back to TopToBottom here, because only one run is made.
            LayoutOrientation lo =
                (LayoutOrientation)(A2cF() == SubstructureOrientation.AutoDetect
                        ? SubstructureOrientation.TopToBottom
                        : A2cF());

            tree.LayoutOrientation = lo;
            OrientationStage oldStage = tree.OrientationStage;
            // Here lo decides the stage's mirroring, and MapOrientation(lo) gives the stage's
            // orientation.
            graph.Context.AddData<OrientationStage>(orientationStageKey, CreateOrientationStage(oldStage, lo, MapOrientation(lo)));

            // With an orientation stage from the constructor, the tree layout runs as that stage's
            // core layout; without one, it runs directly.
            if (orientationStage != null)
            {
                orientationStage.CoreLayout = tree;
                orientationStage.ApplyLayout(graph);
            }
            else
            {
                tree.ApplyLayout(graph);
            }

            graph.Context.Remove<OrientationStage>(orientationStageKey);
            RestoreTreeData(graph);
        }

        /// <summary>
        /// Translates a tree orientation into the orientation the stage should use, relative to
        /// preferredOrientation. Example with preferred LeftToRight: TopToBottom maps to
        /// LeftToRight in helpful mode or RightToLeft in raw mode, LeftToRight maps to BottomToTop,
        /// and RightToLeft maps to TopToBottom.
        /// </summary>
        private LayoutOrientation MapOrientation(LayoutOrientation o)
        {
            // In each branch, any o other than the first three is treated like RightToLeft. Any
            // preferred orientation other than the first three takes the last branch.
            if (preferredOrientation == LayoutOrientation.TopToBottom)
            {
                if (o == LayoutOrientation.TopToBottom)
                {
                    // Under a TopToBottom preference, helpful mode keeps the vertical orientations
                    // and raw mode swaps them; horizontal ones pass through unchanged.
                    return useHelpfulReplacement ? LayoutOrientation.TopToBottom : LayoutOrientation.BottomToTop;
                }
                else if (o == LayoutOrientation.BottomToTop)
                {
                    return useHelpfulReplacement ? LayoutOrientation.BottomToTop : LayoutOrientation.TopToBottom;
                }
                else if (o == LayoutOrientation.LeftToRight)
                {
                    return LayoutOrientation.LeftToRight;
                }
                else
                {
                    return LayoutOrientation.RightToLeft;
                }
            }
            else if (preferredOrientation == LayoutOrientation.BottomToTop)
            {
                if (o == LayoutOrientation.TopToBottom)
                {
                    // Under BottomToTop, helpful mode swaps the vertical pair and raw mode keeps
                    // it, the reverse of the TopToBottom case.
                    return useHelpfulReplacement ? LayoutOrientation.BottomToTop : LayoutOrientation.TopToBottom;
                }
                else if (o == LayoutOrientation.BottomToTop)
                {
                    return useHelpfulReplacement ? LayoutOrientation.TopToBottom : LayoutOrientation.BottomToTop;
                }
                else if (o == LayoutOrientation.LeftToRight)
                {
                    return LayoutOrientation.LeftToRight;
                }
                else
                {
                    return LayoutOrientation.RightToLeft;
                }
            }
            else if (preferredOrientation == LayoutOrientation.LeftToRight)
            {
                if (o == LayoutOrientation.TopToBottom)
                {
                    // Under LeftToRight, every input is moved onto the other axis. Only the
                    // vertical inputs depend on useHelpfulReplacement.
                    return useHelpfulReplacement ? LayoutOrientation.LeftToRight : LayoutOrientation.RightToLeft;
                }
                else if (o == LayoutOrientation.BottomToTop)
                {
                    return useHelpfulReplacement ? LayoutOrientation.RightToLeft : LayoutOrientation.LeftToRight;
                }
                else if (o == LayoutOrientation.LeftToRight)
                {
                    return LayoutOrientation.BottomToTop;
                }
                else
                {
                    return LayoutOrientation.TopToBottom;
                }
            }
            else
            {
                if (o == LayoutOrientation.TopToBottom)
                {
                    // This branch matches the LeftToRight branch, with the result on each line
                    // exchanged for its partner on the same axis.
                    return useHelpfulReplacement ? LayoutOrientation.RightToLeft : LayoutOrientation.LeftToRight;
                }
                else if (o == LayoutOrientation.BottomToTop)
                {
                    return useHelpfulReplacement ? LayoutOrientation.LeftToRight : LayoutOrientation.RightToLeft;
                }
                else if (o == LayoutOrientation.LeftToRight)
                {
                    return LayoutOrientation.TopToBottom;
                }
                else
                {
                    return LayoutOrientation.BottomToTop;
                }
            }
        }

        /// <summary>
        /// Configures the layouter that shall be used to lay out substructures that are trees.
        /// </summary>
        /// <param name="local">The local edges of the substructure as computed by a previous step.</param>
        private TreeLayout CreateTreeLayout(LayoutGraph graph, Node root, ISet<Edge> local)
        {
            // Grouping support is switched on, while component layout and the parallel-edge and
            // self-loop routers are switched off.
            var tree = new TreeLayout();
            tree.SetGroupingSupported(true);
            tree.SetComponentLayoutEnabled(false);
            tree.SetParallelEdgeRouterEnabled(false);
            tree.SetSelfLoopRouterEnabled(false);

            // The casts choose enum value 1 when the matching label option is set, and 0 when it
            // is not.
            tree.NodeLabelPlacement = (NodeLabelPlacement)(considerNodeLabels ? 1 : 0);
            tree.EdgeLabelPlacement = (EdgeLabelPlacement)(considerEdgeLabels ? 1 : 0);

            // The style from w2ch() picks the placer. A style other than the three handled here
            // leaves the tree layout's own default placer.
            TreeSubstructureStyle style = w2ch();
            if (style == TreeSubstructureStyle.Default)
            {
                ConfigureDefaultPlacer(graph, tree, local);
            }
            else if (style == TreeSubstructureStyle.AspectRatio)
            {
                ConfigureAspectRatioPlacer(graph, root, tree);
            }
            else if (style == TreeSubstructureStyle.Compact)
            {
                ConfigureCompactPlacer(graph, tree, local);
            }
            return tree;
        }

        private void ConfigureCompactPlacer(LayoutGraph graph, TreeLayout tree, ISet<Edge> local)
        {
            // The compact placer gets aspect ratio 1 and minimumDistance in both directions. Its
            // first and last segment lengths come from ComputeSegmentLengths over the local edges.
            var placer = new CompactSubtreePlacer();
            placer.PreferredAspectRatio = 1;
            placer.HorizontalDistance = minimumDistance;
            placer.VerticalDistance = minimumDistance;
            double[] lambdas = ComputeSegmentLengths(graph, local);
            placer.MinimumFirstSegmentLength = lambdas[0];
            placer.MinimumLastSegmentLength = lambdas[1];
            tree.DefaultSubtreePlacer = placer;
        }

        private void ConfigureAspectRatioPlacer(LayoutGraph graph, Node root, TreeLayout tree)
        {
            // Unlike the other styles, this one sets no segment lengths and replaces the per-node
            // placer provider, so subtreePlacersChanged is set for RestoreTreeData.
            var placer = new AspectRatioSubtreePlacer(ChildArrangementPolicy.Vertical, 1,
                                                          AspectRatioChildAlignmentPolicy.Left
                , minimumDistance, minimumDistance);
            tree.DefaultSubtreePlacer = placer;
            // The previous provider is saved before a fresh, empty mapper takes its place in the
            // context.
            originalSubtreePlacers = graph.Context.GetItemData<ISubtreePlacer>(TreeLayout.SubtreePlacerDataKey);
            subtreePlacersChanged = true;
            var mapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, ISubtreePlacer>();
            graph.Context.AddItemData<ISubtreePlacer>(TreeLayout.SubtreePlacerDataKey, mapper);
            // degree-2 nodes other than the root get a single layer placer
            foreach (Node node in graph.Nodes)
            {
                // Each node of degree two, other than the root, gets its own single-layer placer,
                // centred on its children and routed orthogonally at the root. Other nodes get no
                // entry in the new mapper.
                if (node.Degree == 2 && node != root)
                {
                    var sing = new SingleLayerSubtreePlacer(SubtreeTransform.None
                        , SingleLayerSubtreePlacerRootAlignment.Center
                        , SingleLayerSubtreePlacerRoutingStyle.Orthogonal
                        , 20, 20, 20, 20, 0.1, 0)
                        {
                            RootAlignment =
                                SingleLayerSubtreePlacerRootAlignment.CenterOfChildren,
                            EdgeRoutingStyle =
                                SingleLayerSubtreePlacerRoutingStyle.OrthogonalAtRoot
                        };
                    mapper[node] = sing;
                }
            }
        }

        private void ConfigureDefaultPlacer(LayoutGraph graph, TreeLayout tree, ISet<Edge> local)
        {
            // After construction, both distances are overwritten with minimumDistance and
            // RootAlignment is set to Center.
            var single = new SingleLayerSubtreePlacer(SubtreeTransform.None
                , SingleLayerSubtreePlacerRootAlignment.Center
                , SingleLayerSubtreePlacerRoutingStyle.Orthogonal
                , 20, 20, 20, 20, 0.1, 0);
            single.HorizontalDistance = minimumDistance;
            single.VerticalDistance = minimumDistance;
            single.RootAlignment = SingleLayerSubtreePlacerRootAlignment.Center;
            // lambdas[0] and lambdas[1] become the placer's first and last minimum segment
            // lengths.
            var lambdas = ComputeSegmentLengths(graph, local);
            single.MinimumFirstSegmentLength = lambdas[0];
            single.MinimumLastSegmentLength = lambdas[1];
            tree.DefaultSubtreePlacer = single;
        }

        /// <summary>
        /// Collects the maximum minimal segment length constraints of the edges, swapping first and
        /// last segment for the given local edges.
        /// </summary>
        private double[] ComputeSegmentLengths(LayoutGraph graph, ISet<Edge> local)
        {
            // Returns {first, last}, where each value is the largest of the relevant end-segment
            // lengths and the MinimumSegmentLength values over all edges. Example: a local edge
            // with first 4, last 12 and middle 6, plus another edge with first 9, last 2 and
            // middle 3, give first = max(12, 6, 9, 3) = 12 and last = max(4, 6, 2, 3) = 6.
            double lambda = 0;
            double lambda2 = 0;
            // graph.Edges is iterated, so every edge in it counts, not only the tree's edges.
            var e = graph.Context.GetItemData<OrthogonalLayoutEdgeDescriptor>(
                OrthogonalLayout.EdgeDescriptorDataKey);
            foreach (Edge edge in graph.Edges)
            {
                OrthogonalLayoutEdgeDescriptor ed = v2cP(e, edge);
                double k = ed.MinimumSegmentLength;
                double length1 =
                    local.Contains(edge) ? ed.MinimumLastSegmentLength : ed.MinimumFirstSegmentLength;
                lambda = Math.Max(lambda, Math.Max(length1, k));
                double length2 =
                    local.Contains(edge) ? ed.MinimumFirstSegmentLength : ed.MinimumLastSegmentLength;
                lambda2 = Math.Max(lambda2, Math.Max(length2, k));
            }
            return new double[] { lambda, lambda2 };
        }

        /// <summary>
        /// Returns the leftmost point reached by the target of a root out edge. This is the node's
        /// left side minus its left margin, moved further left by the label rectangles of the edge
        /// and of the node. Example: X = 50 with a left margin of 5 gives 45, and an edge label at
        /// X = 40 lowers it to 40.
        /// </summary>
        private static double GetMinX(SubstructureArrangement arrangement, Edge e, IMapper<Node, InsetsD?> nim)
        {
            Node node = e.Target;
            // A null mapper, or a margin without a value, counts as empty insets.
            InsetsD? insets = nim != null && nim[node].HasValue ? nim[node] : InsetsD.Empty;

            double minX = arrangement.GetNodeLayout(node).X - insets.Value.Left;
            var edgeRects = arrangement.GetEdgeLabelRects(e);
            if (edgeRects != null)
            {
                for (int k = 0; k < edgeRects.Length; k++)
                {
                    minX = Math.Min(minX, edgeRects[k].Bounds.X);
                }
            }
            var nodeRects2 = arrangement.GetNodeLabelRects(node);
            if (nodeRects2 != null)
            {
                for (int k = 0; k < nodeRects2.Length; k++)
                {
                    minX = Math.Min(minX, nodeRects2[k].Bounds.X);
                }
            }
            return minX;
        }

        /// <summary>
        /// Counterpart of GetMinX for the right side. Example: X = 50, width 30 and a right margin
        /// of 4 give 84, and a node label ending at 90 raises the result to 90.
        /// </summary>
        private static double GetMaxX(SubstructureArrangement arrangement, Edge e, IMapper<Node, InsetsD?> nim)
        {
            Node node = e.Target;
            InsetsD? insets = nim != null && nim[node].HasValue ? nim[node] : InsetsD.Empty;

            NodeLayout tempLayout = arrangement.GetNodeLayout(node);
            double maxX = tempLayout.X + tempLayout.Width + insets.Value.Right;
            OrientedRectangle[] edgeRects = arrangement.GetEdgeLabelRects(e);
            if (edgeRects != null)
            {
                foreach (OrientedRectangle edgeRect in edgeRects)
                {
                    RectD edgeBounds = edgeRect.Bounds;
                    maxX = Math.Max(maxX, edgeBounds.X + edgeBounds.Width);
                }
            }
            var nodeRects1 = arrangement.GetNodeLabelRects(node);
            if (nodeRects1 != null)
            {
                foreach (OrientedRectangle nodeRect in nodeRects1)
                {
                    RectD nodeBounds = nodeRect.Bounds;
                    maxX = Math.Max(maxX, nodeBounds.X + nodeBounds.Width);
                }
            }
            return maxX;
        }

        /// <summary>
        /// Same as GetMinX along the y axis: the node's Y minus its top margin, lowered by any
        /// label rectangle that starts higher.
        /// </summary>
        private static double GetMinY(SubstructureArrangement arrangement, Edge e, IMapper<Node, InsetsD?> nim)
        {
            Node node = e.Target;
            InsetsD? insets = nim != null && nim[node].HasValue ? nim[node] : InsetsD.Empty;
            double minY = arrangement.GetNodeLayout(node).Y - insets.Value.Top;
            var edgeRects = arrangement.GetEdgeLabelRects(e);
            if (edgeRects != null)
            {
                for (int k = 0; k < edgeRects.Length; k++)
                {
                    minY = Math.Min(minY, edgeRects[k].Bounds.Y);
                }
            }
            var nodeRects2 = arrangement.GetNodeLabelRects(node);
            if (nodeRects2 != null)
            {
                for (int k = 0; k < nodeRects2.Length; k++)
                {
                    minY = Math.Min(minY, nodeRects2[k].Bounds.Y);
                }
            }
            return minY;
        }

        /// <summary>
        /// Same as GetMaxX along the y axis: Y plus height plus the bottom margin, raised by any
        /// label rectangle that reaches further down.
        /// </summary>
        private static double GetMaxY(SubstructureArrangement arrangement, Edge e, IMapper<Node, InsetsD?> nim)
        {
            Node node = e.Target;
            InsetsD? insets = (nim != null && nim[node].HasValue) ? nim[node] : InsetsD.Empty;
            NodeLayout tempLayout = arrangement.GetNodeLayout(node);
            double maxY = tempLayout.Y + tempLayout.Height + insets.Value.Bottom;
            OrientedRectangle[] edgeRects = arrangement.GetEdgeLabelRects(e);
            if (edgeRects != null)
            {
                foreach (OrientedRectangle edgeRect in edgeRects)
                {
                    RectD edgeBounds = edgeRect.Bounds;
                    maxY = Math.Max(maxY, edgeBounds.Y + edgeBounds.Height);
                }
            }
            var nodeRects1 = arrangement.GetNodeLabelRects(node);
            if (nodeRects1 != null)
            {
                foreach (OrientedRectangle nodeRect in nodeRects1)
                {
                    RectD nodeBounds = nodeRect.Bounds;
                    maxY = Math.Max(maxY, nodeBounds.Y + nodeBounds.Height);
                }
            }
            return maxY;
        }

        /// <summary>
        /// Finds the extent of the root's children along the growth axis: the smallest coordinate
        /// over all root out edges for TopToBottom and LeftToRight, and the largest for the other
        /// two. The other coordinate comes from the root's first out edge source port. Example for
        /// TopToBottom: children with tops at 120 and 95 and a first bend at 60 give the anchor
        /// (port X, 60).
        /// </summary>
        private PointD ComputeRootAnchor(LayoutGraph graph, SubstructureArrangement arrangement, Node root, LayoutOrientation orientation)
        {
            // secondary selects minimum rather than maximum, and horizontal selects x rather than
            // y.
            bool secondary = orientation == LayoutOrientation.TopToBottom
                             || orientation == LayoutOrientation.LeftToRight;
            bool horizontal = orientation == LayoutOrientation.LeftToRight
                              || orientation == LayoutOrientation.RightToLeft;

            // The search starts at the opposite extreme, so the first edge's value always replaces
            // it.
            double optimum = secondary ? double.MaxValue : double.MinValue;
            IMapper<Node, InsetsD?> nim = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
            foreach (Edge edge in root.OutEdges)
            {
                optimum = secondary ? Math.Min(optimum, horizontal ? GetMinX(arrangement, edge, nim) : GetMinY(arrangement, edge, nim)) : Math.Max(
                    optimum, horizontal ? GetMaxX(arrangement, edge, nim) : GetMaxY(arrangement, edge, nim));
                // The first bend of the live edge also counts, so a bend nearer the root than any
                // child moves the anchor onto that bend.
                if (edge.Bends.Count > 0)
                {
                    PointD location = edge.Bends.First.Location;
                    optimum = secondary
                                  ? Math.Min(optimum, horizontal ? location.X : location.Y)
                                  : Math.Max(optimum, horizontal ? location.X : location.Y);
                }
            }

            // root.FirstOutEdge is read here, so the root must have at least one out edge when
            // this runs.
            return horizontal
                       ? new PointD(optimum, root.FirstOutEdge.SourcePortLocation.Y)
                       : new PointD(root.FirstOutEdge.SourcePortLocation.X, optimum);
        }

        /// <inheritdoc/>
        public override void UND5(LayoutGraph graph, OrthogonalRepresentation graphView)
        {
            // With no entries there is nothing to move.
            if (d2cR() == null || CollectionUtil.IsNullOrEmpty<object>(d2cR()))
            {
                return;
            }

            LayoutGraphHider hider = p2cM();
            // Everything is unhidden first, so the trees are moved within the full graph.
            hider.UnhideAll();

            foreach (SubstructureInfo entry in d2cR())
            {
                // transform tree and relink with target substructure edges
                Edge refEdge = entry.ReferenceEdge;

                var local = refEdge.Bends.ToArray();
                // The reference edge was created from Root to Dummy, so Root is its target only if
                // the edge was reversed since then. The bend list is reversed only in the other
                // case, which puts it in dummy-to-root order either way before the bends are
                // handed to AddFirstBend.
                bool refTarget = refEdge.Target == entry.Root;
                if (!refTarget)
                {
                    Array.Reverse(local);
                }

                // portLocation is the reference edge's end at the root, and portAnchor is its end
                // at the dummy.
                PointD portLocation = refTarget ? refEdge.TargetPortLocation : refEdge.SourcePortLocation;
                PointD portAnchor = refTarget ? refEdge.SourcePortLocation : refEdge.TargetPortLocation;

                LayoutOrientation orientation = entry.Orientation;
                // The tree is shifted so that its stored root anchor lands on the dummy end of the
                // reference edge. Example: an anchor at (40, 60) and a dummy end at (200, 300)
                // give a delta of (160, 240).
                PointD value = entry.Arrangements[(int)orientation].RootAnchor;
                // translate the tree substructure to target nodes as given by relinking edge
                var delta = new PointD(portAnchor.X - value.X, portAnchor.Y - value.Y);

                // TransformArranged moves the entry's nodes, the bends of its edges and their
                // label candidates by this delta.
                TransformArranged(entry, delta.X, delta.Y);

                foreach (Edge otherEdge in entry.Edges)
                {
                    // Only tree edges that leave the root take the root-end port location and the
                    // reference edge's bends.
                    if (otherEdge.Source == entry.Root)
                    {
                        otherEdge.SourcePortLocation = portLocation;
                        // The bends are appended after the edge's own bends, through GraphPathHelpers.
                        if (local.Length != 0)
                        {
                            foreach (Bend p in local)
                            {
                                GraphPathHelpers.AddFirstBend(otherEdge, p.X, p.Y);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts every node of the entry, every bend of its edges, and each of their label
        /// candidates by (deltaX, deltaY). Node layouts are changed in place.
        /// </summary>
        private void TransformArranged(SubstructureInfo substructure, double deltaX, double deltaY)
        {
            foreach (Node tan in substructure.Nodes)
            {
                tan.Layout.X += deltaX;
                tan.Layout.Y += deltaY;

                if (nodeCandidates != null)
                {
                    EQJ[] candidates = nodeCandidates[tan];
                    if (candidates != null)
                    {
                        for (int k = 0; k < candidates.Length; k++)
                        {
                            EQJ x = candidates[k];
                            // A candidate is moved by reading its point through VQt() and iQk()
                            // and writing the shifted point back through mQv.
                            x.mQv(x.VQt() + deltaX, x.iQk() + deltaY);
                        }
                    }
                }
            }
            foreach (Edge e in substructure.Edges)
            {
                foreach (Bend bend in e.Bends)
                {
                    bend.X = bend.X + deltaX;
                    bend.Y = bend.Y + deltaY;
                }
                if (edgeCandidates != null)
                {
                    EQJ[] tans = edgeCandidates[e];
                    if (tans != null)
                    {
                        for (int k = 0; k < tans.Length; k++)
                        {
                            EQJ j = tans[k];
                            j.mQv(j.VQt() + deltaX, j.iQk() + deltaY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes a safe margin for a substructure so that we can compute collision-free edge
        /// routings. This entails the computation of a bounding box where labels may be placed and
        /// storing it as margin of the dummy.
        /// </summary>
        private void ComputeSafeMargin(LayoutGraph graph, SubstructureInfo entry)
        {
            // Reads the arrangement for the entry's current orientation, so it has to run after
            // any ApplyArrangement call that changes that orientation.
            SubstructureArrangement arrangement = entry.Arrangements[(int)entry.Orientation];
            // RNDX binds the margin key to GetNodeMargin before calling this, so nim returns the
            // original margins with the replacement margins as a fallback.
            var nim = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
            // l, t, r and b start at opposite extremes and grow into the bounding box of the
            // tree's nodes with their margins, node labels, edge paths and edge labels.
            double l = double.MaxValue;
            double t = double.MaxValue;
            double r = double.MinValue;
            double b = double.MinValue;
            // aggregate internal labels in safety margin
            foreach (Node node in entry.Nodes)
            {
                var nodeLayout = arrangement.GetNodeLayout(node);
                // A null margin counts as empty insets.
                InsetsD? insets = nim[node] != null ? nim[node] : InsetsD.Empty;
                l = Math.Min(l, nodeLayout.X - insets.Value.Left);
                t = Math.Min(t, nodeLayout.Y - insets.Value.Top);
                r = Math.Max(r, nodeLayout.X + nodeLayout.Width + insets.Value.Right);
                b = Math.Max(b, nodeLayout.Y + nodeLayout.Height + insets.Value.Bottom);
                OrientedRectangle[] nodeRects = arrangement.GetNodeLabelRects(node);
                if (nodeRects != null)
                {
                    for (int i = 0; i < nodeRects.Length; i++)
                    {
                        RectD bounds = nodeRects[i].Bounds;
                        l = Math.Min(l, bounds.X);
                        t = Math.Min(t, bounds.Y);
                        r = Math.Max(r, bounds.X + bounds.Width);
                        b = Math.Max(b, bounds.Y + bounds.Height);
                    }
                }
            }
            // compute safety margin on root that accounts for the
            // area where edge labels of former incident edges are located
            Node root = entry.Root;
            bool horizontal = entry.Orientation == LayoutOrientation.LeftToRight
                        || entry.Orientation == LayoutOrientation.RightToLeft;
            foreach (Edge edge in entry.Edges)
            {
                var sourceLayout = arrangement.GetNodeLayout(edge.Source);
                var targetLayout = arrangement.GetNodeLayout(edge.Target);
                // GetVisiblePath combines the live edge path with the arrangement's end-node
                // layouts to give the points added to the box.
                PointD[] bendPositions = LayoutGeometry.GetVisiblePath(edge.auxData.CreateSnapshot(), sourceLayout, targetLayout, 0);
                bool skipSourceHard = false;
                bool skipSourceRelaxed = false;

                // For an edge leaving the root, the first path point lies at the root. It is left
                // out of x when the tree grows sideways and out of y when it grows vertically, so
                // the root itself does not stretch the box along the growth axis.
                if (edge.Source == root)
                {
                    if (horizontal)
                    {
                        skipSourceHard = true;
                    }
                    else
                    {
                        skipSourceRelaxed = true;
                    }
                }

                // Example in TopToBottom: a root edge path (40, 0), (40, 30), (80, 30) adds x
                // values 40, 40 and 80, but only the y values 30 and 30.
                for (int i = 0; i < bendPositions.Length; i++)
                {
                    PointD bend = bendPositions[i];
                    if (i > 0 || !skipSourceHard)
                    {
                        l = Math.Min(l, bend.X);
                        r = Math.Max(r, bend.X);
                    }
                    if (i > 0 || !skipSourceRelaxed)
                    {
                        t = Math.Min(t, bend.Y);
                        b = Math.Max(b, bend.Y);
                    }

                }
                OrientedRectangle[] edgeRects = arrangement.GetEdgeLabelRects(edge);
                if (edgeRects != null)
                {
                    for (int i = 0; i < edgeRects.Length; i++)
                    {
                        RectD bounds = edgeRects[i].Bounds;
                        l = Math.Min(l, bounds.X);
                        t = Math.Min(t, bounds.Y);
                        r = Math.Max(r, bounds.X + bounds.Width);
                        b = Math.Max(b, bounds.Y + bounds.Height);
                    }
                }
            }
            // The box is turned into insets around the root anchor. Along the growth axis, the
            // root side gets 0 and the far side gets the whole extent; across it, each side gets
            // its distance from the anchor. Negative values are clamped to 0 when stored for the
            // dummy. Example in TopToBottom: l 0, t 0, r 100, b 80 and anchor x 40 give top 0,
            // bottom 80, left 40 and right 60.
            PointD loc = arrangement.RootAnchor;
            double top = 0;
            double left = 0;
            double right = 0;
            double bottom = 0;

            // LeftToRight puts the whole width on the right and RightToLeft puts it on the left.
            // The final else serves BottomToTop and any other value.
            if (entry.Orientation == LayoutOrientation.LeftToRight)
            {
                left = 0;
                right = r - l;
                top = loc.Y - t;
                bottom = b - loc.Y;
            }
            else if (entry.Orientation == LayoutOrientation.TopToBottom)
            {
                top = 0;
                bottom = b - t;
                left = loc.X - l;
                right = r - loc.X;
            }
            else if (entry.Orientation == LayoutOrientation.RightToLeft)
            {
                right = 0;
                left = r - l;
                top = loc.Y - t;
                bottom = b - loc.Y;
            }
            else
            {
                bottom = 0;
                top = b - t;
                left = loc.X - l;
                right = r - loc.X;
            }
            // and assign the safe margin for this replacement
            replacementMargins[entry.Dummy] = new InsetsD(Math.Max(0, left), Math.Max(0, top)
                , Math.Max(0, right), Math.Max(0, bottom));
        }

        /// <inheritdoc/>
        public override void RNDX(LayoutGraph graph, OrthogonalRepresentation graphView, PlanarizationInfo routingData)
        {
            // Runs only when there are entries. The node margin provider is swapped for
            // GetNodeMargin, backed by a fresh node map for the dummies; Dispose later releases
            // that map and restores the original provider.
            if (d2cR() != null && !CollectionUtil.IsNullOrEmpty<object>(d2cR()))
            {
                originalNodeMargins = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
                replacementMargins = graph.CreateNodeDataMap<InsetsD?>();
                graph.Context.AddItemData(LayoutKeys.NodeMarginDataKey,
                                          new DataGetter<Node, InsetsD?>(GetNodeMargin),
                                          null);

                foreach (SubstructureInfo entry in d2cR())
                {
                    // The dummy's first in-edge serves as the reference edge here. It is marked
                    // original in routingData when its source is the root.
                    Edge edge = entry.Dummy.FirstInEdge;
                    if (edge.Source == entry.Root)
                    {
                        routingData.MarkOriginal(edge);
                    }

                    // which orientation is the replaced subtree currently on?
                    string string3 = graphView.GetShape(edge);
                    // The direction is read from the last character of the edge's shape string, so
                    // the shape must not be empty.
                    OrthogonalDirection subtreeOrientation = OrthogonalDirection.FromCharacter(string3[string3.Length - 1]);

                    // is the replaced subtree currently not on the demanded orientation?
                    if (A2cF() != SubstructureOrientation.AutoDetect)
                    {

                        // capture current edge direction
                        Edge e = routingData.GetOuterFace().GetEdges().First;
                        // C2cS turns the configured orientation into a direction. The outer face
                        // edge e is captured before any shape change, so the outer face can be
                        // found again after CalculateFaces.
                        OrthogonalDirection desiredOrientation =
                            SubstructureProcessor.C2cS((LayoutOrientation)A2cF());

                        if (desiredOrientation != subtreeOrientation)
                        {
                            // bypassAnchor is the node at the end of the reference edge opposite
                            // the dummy.
                            Node bypassAnchor = edge.Opposite(entry.Dummy);
                            // When that node is original, the shape is extended at its end. If the
                            // current direction is one turn away from the desired one, the desired
                            // direction is appended; if it is opposite, a clockwise turn of the
                            // current direction is appended first, then the desired one. Example:
                            // current Down and desired Up append Down turned clockwise, followed
                            // by Up.
                            if (graphView.IsOriginal(bypassAnchor))
                            {
                                string string2 = graphView.GetShape(edge);
                                OrthogonalDirection subtreeOrientation2 = OrthogonalDirection.FromCharacter(string2[string2.Length - 1]);
                                if ((desiredOrientation.TurnClockwise() == subtreeOrientation2
                                     || desiredOrientation.TurnCounterClockwise() == subtreeOrientation2))
                                {
                                    graphView.SetShape(edge, string2 + desiredOrientation);
                                }
                                else
                                {
                                    graphView.SetShape(edge,
                                                 string2 + subtreeOrientation2.TurnClockwise() + desiredOrientation);
                                }
                                // The reverse edge's shape is updated to match, and bypassAnchor
                                // is marked as a bend.
                                graphView.UpdateReverseShape(edge);
                                graphView.SetBend(bypassAnchor);
                            }
                            else
                            {
                                Edge actual = null;
                                bool reverseThroughEndOfReferencedEdges;
                                // A non-original anchor with a single out edge only needs the
                                // orientation forced and the angle set to 4. Otherwise, the
                                // reference edge and its reverse are taken out, g2cO is called for
                                // bypassAnchor, and both edges are reinserted.
                                if (bypassAnchor.OutDegree == 1)
                                {
                                    subtreeOrientation = desiredOrientation;
                                    graphView.SetAngle(edge, 4);
                                    reverseThroughEndOfReferencedEdges = true;
                                }
                                else
                                {
                                    RemoveReferenceEdges(graph, edge, graphView);
                                    // The two one-element arrays receive extra results from g2cO,
                                    // which are read back into subtreeOrientation and
                                    // reverseThroughEndOfReferencedEdges.
                                    var parsedSubtreeOrientation = new OrthogonalDirection[1];
                                    var reverseThroughEndOfReferencedEdges2 = new bool[1];
                                    actual = g2cO(bypassAnchor, graphView, routingData, parsedSubtreeOrientation,
                                                  reverseThroughEndOfReferencedEdges2);
                                    graph.Reinsert(edge);
                                    graph.Reinsert(routingData.GetReverse(edge));
                                    if (actual != null)
                                    {
                                        // r2cj is called only when g2cO returned an edge.
                                        SubstructureProcessor.r2cj(bypassAnchor, edge, actual, false);
                                    }
                                    subtreeOrientation = parsedSubtreeOrientation[0];
                                    reverseThroughEndOfReferencedEdges = reverseThroughEndOfReferencedEdges2[0];
                                }
                                // mark the route for the reversion loop
                                if (subtreeOrientation.IsSameAs(OrthogonalDirection.Left))
                                {
                                    // For each of the four directions, the shape becomes the bare
                                    // direction character when reverseThroughEndOfReferencedEdges
                                    // holds, and a three-character shape otherwise. Any other
                                    // direction throws.
                                    if (reverseThroughEndOfReferencedEdges)
                                    {
                                        graphView.SetShape(edge, "<");
                                    }
                                    else
                                    {
                                        graphView.SetShape(edge, "<^<");
                                    }
                                }
                                else if (subtreeOrientation.IsSameAs(OrthogonalDirection.Right))
                                {
                                    if (reverseThroughEndOfReferencedEdges)
                                    {
                                        graphView.SetShape(edge, ">");
                                    }
                                    else
                                    {
                                        graphView.SetShape(edge, ">_>");
                                    }
                                }
                                else if (subtreeOrientation.IsSameAs(OrthogonalDirection.Up))
                                {
                                    if (reverseThroughEndOfReferencedEdges)
                                    {
                                        graphView.SetShape(edge, "^");
                                    }
                                    else
                                    {
                                        graphView.SetShape(edge, "^>^");
                                    }
                                }
                                else
                                {
                                    if (subtreeOrientation.IsSameAs(OrthogonalDirection.Down))
                                    {
                                        if (reverseThroughEndOfReferencedEdges)
                                        {
                                            graphView.SetShape(edge, "_");
                                        }
                                        else
                                        {
                                            graphView.SetShape(edge, "_<_");
                                        }
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException(
                                            "Unknown direction of reference edge");
                                    }
                                }
                                
                                graphView.UpdateReverseShape(edge);
                                // The reference edge's angle is set to 0 only when three things
                                // hold: a route was found, no reversion through the end occurred,
                                // and that route's angle is 4. In every other case bypassAnchor is
                                // marked as a bend.
                                if (actual != null && !reverseThroughEndOfReferencedEdges
                                    && graphView.GetAngle(actual) == 4)
                                {
                                    graphView.SetAngle(edge, 0);
                                }
                                else
                                {
                                    graphView.SetBend(bypassAnchor);
                                }
                            }
                            // The reverse edge always gets angle 4. The faces are then recomputed,
                            // and the outer face is restored through the edge captured earlier.
                            graphView.SetAngle(graphView.GetReverseEdge(edge), 4);
                            routingData.CalculateFaces();
                            routingData.SetOuterFace(routingData.GetFace(e));

                        }
                    }
                    // Under AutoDetect, the stored arrangement matching the direction the core
                    // layout gave the reference edge is applied, converted through u2cD.
                    if (A2cF() == SubstructureOrientation.AutoDetect)
                    {
                        // if we allow all orientations then it is crucial to use the
                        // layout orientation as used during replacement
                        ApplyArrangement(entry, SubstructureProcessor.u2cD(subtreeOrientation));
                    }
                    // The margin is computed after any arrangement change, so it matches the
                    // orientation now applied.
                    ComputeSafeMargin(graph, entry);
                }
            }
        }

        private void RemoveReferenceEdges(LayoutGraph graph, Edge edge, OrthogonalRepresentation graphView)
        {
            // The cyclically next out edge absorbs the removed edge's angle; for example, angles 1
            // and 2 leave the neighbour with 3. The reverse edge is removed first and the edge
            // second, and RNDX reinserts both afterwards.
            Edge local = graphView.GetPlanarInformation().GetCyclicNextOutEdge(edge);
            graphView.SetAngle(local, graphView.GetAngle(edge) + graphView.GetAngle(local));
            graph.Remove(graphView.GetReverseEdge(edge));
            graph.Remove(edge);
        }

        /// <summary>
        /// Applies the arrangement that was computed for the given orientation to the nodes, edges
        /// and label candidates of the substructure.
        /// </summary>
        private void ApplyArrangement(SubstructureInfo entry, LayoutOrientation orientation)
        {
            // Copies the snapshot for the given orientation back onto the live graph. This covers
            // node layouts as new objects, edge port offsets and bend lists, and candidate
            // rectangles by index.
            SubstructureArrangement nsd = entry.Arrangements[(int)orientation];
            foreach (Node node in entry.Nodes)
            {
                var nodeLayout = nsd.GetNodeLayout(node);
                // A node without a stored layout keeps its current one.
                if (nodeLayout != null)
                {
                    node.Layout = new NodeLayout(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height);
                }
                if (nodeCandidates != null)
                {
                    EQJ[] nodeCands = nodeCandidates[node];
                    var nodeCandLocations = nsd.GetNodeLabelRects(node);
                    // LayoutInOrientation captured these rectangles in order from the same
                    // candidate arrays, so index i refers to the same candidate here.
                    if (nodeCands != null && nodeCandLocations != null)
                    {
                        for (int i = 0; i < nodeCands.Length; i++)
                        {
                            nodeCands[i].DQa = nodeCandLocations[i];
                        }
                    }
                }
            }
            foreach (Edge edge in entry.Edges)
            {
                EdgePathSnapshot edgeLayoutData = nsd.GetEdgeLayout(edge);
                if (edgeLayoutData != null)
                {
                    edge.SourcePortOffset = edgeLayoutData.sourcePortOffset;
                    edge.TargetPortOffset = edgeLayoutData.targetPortOffset;
                    // Existing bends are cleared before the stored ones are added, so the path is
                    // replaced rather than extended.
                    edge.ClearBends();
                    for (int k = 0; k < edgeLayoutData.bendLocations.Length; k++)
                    {
                        PointD bend = edgeLayoutData.bendLocations[k];
                        edge.AddBend(bend.X, bend.Y);
                    }
                }
                if (edgeCandidates != null)
                {
                    EQJ[] edgeCands = edgeCandidates[edge];
                    OrientedRectangle[] edgeCandLocations = nsd.GetEdgeLabelRects(edge);
                    if (edgeCands != null && edgeCandLocations != null)
                    {
                        for (int i = 0; i < edgeCands.Length; i++)
                        {
                            edgeCands[i].DQa = edgeCandLocations[i];
                        }
                    }
                }
            }
            // The applied orientation is recorded so that ComputeSafeMargin reads the matching
            // arrangement.
            entry.Orientation = orientation;
        }

        /// <summary>
        /// Cleans up data providers and replacement elements.
        /// </summary>
        public override void Dispose(LayoutGraph graph)
        {
            // Work is done only when entries exist.
            IList<object> replacementGroup = d2cR();
            if (replacementGroup != null && !CollectionUtil.IsNullOrEmpty<object>(replacementGroup))
            {

                IMapper<Edge, bool> routingMarks =
                    graph.Context.GetItemData<bool>(SubstructureProcessor.P2tm);
                // When a P2tm provider exists, every tree edge is set to true in it.
                if (routingMarks != null)
                {
                    foreach (object object2 in replacementGroup)
                    {
                        foreach (Edge edge in ((SubstructureInfo)object2).Edges)
                        {
                            routingMarks[edge] = true;
                        }
                    }
                }

                foreach (object o in replacementGroup)
                {
                    // fetch representative and remove it from graph
                    var data = (SubstructureInfo)o;
                    // Each dummy is removed from the graph.
                    graph.Remove(data.Dummy);

                    // revert the edge reversions of the substructure
                    YList<Edge> reversedEdges = data.ReversedEdges;
                    // Edges are reverted only when the list exists and its tRP is non-zero.
                    if (reversedEdges != null && reversedEdges.tRP != 0)
                    {
                        RevertEdges(graph, reversedEdges);
                    }
                }

                // The directed-edge key gets its earlier provider back, or is removed if there was
                // none, which detaches IsRoutingMarked.
                if (originalRoutingMarks != null)
                {
                    graph.Context.AddItemData(LayoutDataKeys.DirectedOrthogonalDirectedEdgeDataKey, originalRoutingMarks);
                }
                else
                {
                    graph.Context.Remove<bool>(LayoutDataKeys.DirectedOrthogonalDirectedEdgeDataKey);
                }
            }

            // After a whole-graph tree layout, every edge is set to true in the P2tm provider,
            // when one exists.
            if (D2tW())
            {
                IMapper<Edge, bool> allRoutingMarks =
                    graph.Context.GetItemData<bool>(SubstructureProcessor.P2tm);
                if (allRoutingMarks != null)
                {
                    foreach (Edge edge in graph.Edges)
                    {
                        allRoutingMarks[edge] = true;
                    }
                }
            }

            // replacementMargins is assigned only in RNDX, so the margin provider is restored only
            // if RNDX swapped it.
            if (replacementMargins != null)
            {
                graph.DisposeDataMap(replacementMargins);
                if (originalNodeMargins != null)
                {
                    graph.Context.AddItemData(LayoutKeys.NodeMarginDataKey, originalNodeMargins);
                }
                else
                {
                    graph.Context.Remove<InsetsD?>(LayoutKeys.NodeMarginDataKey);
                }
            }
            f2ce(null);
        }

        /// <summary>Reverts a list of reversed edges.</summary>
        /// <remarks>
        /// The revert is ordered.
        /// </remarks>
        private static void RevertEdges(LayoutGraph graph, YList<Edge> reversed)
        {
            // Each edge is reversed once with graph.ReverseEdge, in list order.
            foreach (Edge e in reversed)
            {
                graph.ReverseEdge(e);
            }
        }
        
        /// <summary>
        /// The original data provider for node margins.
        /// </summary>
        private IMapper<Node, InsetsD?> originalNodeMargins = null;

        /// <summary>
        /// The node margins computed for the replacement dummies.
        /// </summary>
        private IMapper<Node, InsetsD?> replacementMargins = null;

        /// <summary>
        /// Reference edges always count as marked. Other edges follow the provider that was in
        /// place before UND2, and count as unmarked when there was none.
        /// </summary>
        private bool IsRoutingMarked(Edge edge)
        {
            return dummyEdges.Contains(edge) || originalRoutingMarks != null && originalRoutingMarks[edge];
        }

        /// <summary>
        /// The placer provider is touched only if ConfigureAspectRatioPlacer replaced it. The flag
        /// and the saved provider are then cleared, so a later call leaves the provider alone.
        /// </summary>
        private void RestoreTreeData(LayoutGraph graph)
        {
            // undo replacement exclusive changes to graph
            if (subtreePlacersChanged)
            {

                if (originalSubtreePlacers != null)
                {
                    graph.Context.AddItemData(TreeLayout.SubtreePlacerDataKey, originalSubtreePlacers);
                }
                else
                {
                    graph.Context.Remove<ISubtreePlacer>(TreeLayout.SubtreePlacerDataKey);
                }
                subtreePlacersChanged = false;
                originalSubtreePlacers = null;
            }
            // The selected-root provider is always restored, or removed when none was saved.
            if (originalSelectedRoots != null)
            {
                graph.Context.AddItemData(TreeLayout.SelectedRootDataKey, originalSelectedRoots);
            }

            else
            {
                graph.Context.Remove<bool>(TreeLayout.SelectedRootDataKey);
            }
        }

        /// <summary>
        /// An original margin that has a value wins. Otherwise the replacement margin is returned,
        /// and ComputeSafeMargin writes such margins only for dummies.
        /// </summary>
        private InsetsD? GetNodeMargin(Node node)
        {
            return originalNodeMargins != null && originalNodeMargins[node].HasValue
                       ? originalNodeMargins[node]
                       : replacementMargins[node];
        }

        /// <summary>
        /// Groups node and edge layout data to allow for quick alignment during edge
        /// replacement phase.
        /// </summary>
        private sealed class SubstructureArrangement
        {
            /// <summary>
            /// The counts come from the tree, while LayoutInOrientation stores entries for every
            /// node and edge of the graph.
            /// </summary>
            internal SubstructureArrangement(int numNodes, int numEdges)
            {
                nodeLabelRects = new DefaultingHashMap<Node, OrientedRectangle[]>(numNodes);
                nodeLayouts = new DefaultingHashMap<Node, NodeLayout>(numNodes);
                edgeLabelRects = new DefaultingHashMap<Edge, OrientedRectangle[]>(numEdges);
                edgeLayouts = new DefaultingHashMap<Edge, EdgePathSnapshot>(numEdges);
            }

            public PointD RootAnchor
            {
                get
                {
                    return rootAnchor;
                }
                set
                {
                    rootAnchor = value;
                }
            }

            public void SetEdgeLabelRects(Edge edge, OrientedRectangle[] rects)
            {
                edgeLabelRects[edge] = rects;
            }

            public OrientedRectangle[] GetEdgeLabelRects(Edge edge)
            {
                return edgeLabelRects[edge];
            }

            public void SetNodeLabelRects(Node node, OrientedRectangle[] rects)
            {
                nodeLabelRects[node] = rects;
            }

            public OrientedRectangle[] GetNodeLabelRects(Node node)
            {
                return nodeLabelRects[node];
            }

            public void SetNodeLayout(Node node, NodeLayout nl)
            {
                nodeLayouts[node] = nl;
            }

            public void SetEdgeLayout(Edge edge, EdgePathSnapshot el)
            {
                edgeLayouts[edge] = el;
            }

            public NodeLayout GetNodeLayout(Node node)
            {
                return nodeLayouts[node];
            }

            public EdgePathSnapshot GetEdgeLayout(Edge edge)
            {
                return edgeLayouts[edge];
            }

            /// <summary>
            /// ApplyArrangement and the margin helpers check looked-up values for null before using
            /// them.
            /// </summary>
            private readonly DefaultingHashMap<Node, OrientedRectangle[]> nodeLabelRects;
            private readonly DefaultingHashMap<Edge, OrientedRectangle[]> edgeLabelRects;
            private readonly DefaultingHashMap<Node, NodeLayout> nodeLayouts;

            private readonly DefaultingHashMap<Edge, EdgePathSnapshot> edgeLayouts;

            private PointD rootAnchor;
        }

        /// <summary>
        /// A local data class that tracks all substructure information that must be resolved after the
        /// core layouter was run.
        /// </summary>
        private sealed class SubstructureInfo
        {
            /// <summary>The dummy node that represents the substructure.</summary>
            internal Node Dummy;

            /// <summary>
            /// The replacement edge that connects the substructure root with the dummy.
            /// </summary>
            internal Edge ReferenceEdge;

            /// <summary>Root node of the substructure tree.</summary>
            internal Node Root;

            /// <summary>All nodes of the substructure tree.</summary>
            internal YList<Node> Nodes;

            /// <summary>All edges of the substructure tree.</summary>
            internal YList<Edge> Edges;

            /// <summary>
            /// Tree edges that have to be reverted to arrive at a top-down structure in graph space.
            /// </summary>
            internal YList<Edge> ReversedEdges;

            /// <summary>
            /// Storage for the substructure arrangement per orientation. Initialized lazily.
            /// </summary>
            internal SubstructureArrangement[] Arrangements;

            /// <summary>
            /// Current orientation of this substructure.
            /// </summary>
            internal LayoutOrientation Orientation;
        }

        /// <summary>
        /// Holds one entry's root so that its IsRoot method can serve as the selected-root getter,
        /// which is true for that single node only.
        /// </summary>
        private sealed class SubstructureRootFilter
        {
            public Node Root;

            internal bool IsRoot(Node node)
            {
                return node == this.Root;
            }
        }

        /// <summary>
        /// Works like SubstructureRootFilter, but holds the whole-graph root used by
        /// LayoutEntireGraph.
        /// </summary>
        private sealed class GraphRootFilter
        {
            public Node Root;

            internal bool IsRoot(Node node)
            {
                return node == this.Root;
            }
        }
    }
}

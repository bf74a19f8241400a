/*
 * Builds and bundles the comparers that order the edges leaving or entering the nodes of a layered
 * graph. CreateFromLayers walks the context's layers once. For each layered node it writes the
 * layer and in-layer position, gives each out-edge and in-edge end a side code from its selected
 * port, and ranks concrete ports on one side by their offset. It then hands these arrays to
 * Create, which picks side, adjustment and alignment comparers from three enum settings. The
 * resulting instance hands out source- and target-oriented comparers that chain node position,
 * side, adjustment and alignment, with detours when an end node has a negative layer index. Four
 * further comparers order edges by float keys built from port side, port offset and node position.
 */
namespace W3 {
    using System;
    using System.Collections.Generic;
    using zaldaNia.Layout;
    using zaldaNia.Geometry;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;
    
    /// <summary>
    /// Holds the comparers that rank the edges at a node. They work on shared per-node and per-edge
    /// arrays indexed by GetRawIndex() and BXXZ(). Those arrays are held by reference and never copied, so
    /// changes the caller makes later show through.
    /// </summary>
    sealed class EdgeOrderComparers {
        /// <summary>
        /// Orders nodes by their entry in the positions array, looked up by raw index. The edge
        /// comparers below use it whenever the two edges being compared end at different nodes.
        /// </summary>
        readonly IComparer<Node> nodePositionComparer;
        /// <summary>
        /// Ranks edges by the source side code stored per edge index: -2 unknown, -1 left, 0
        /// neither left nor right, 1 right. Where -2 lands depends on the straightening policy
        /// given to Create.
        /// </summary>
        readonly IComparer<Edge> sourceSideComparer;
        /// <summary>
        /// Same as the source side comparer, but reads the target side codes.
        /// </summary>
        readonly IComparer<Edge> targetSideComparer;
        /// <summary>
        /// Ranks source ends by the adjustment rank stored per edge index. Values of zero or less
        /// count as unset, and where they go depends on the self-loop placement setting.
        /// </summary>
        readonly IComparer<Edge> sourceAdjustmentComparer;
        readonly IComparer<Edge> targetAdjustmentComparer;
        /// <summary>
        /// Last criterion among ends at one node. It is never null after construction, because the
        /// constructor substitutes an all-equal comparer.
        /// </summary>
        readonly IComparer<Edge> sourceAlignmentComparer;
        readonly IComparer<Edge> targetAlignmentComparer;
        /// <summary>
        /// Layer index per node raw index; this is the coordinates array passed to Create. A
        /// negative entry makes the comparers below treat that node as unlayered and route around
        /// it.
        /// </summary>
        readonly int[] layerIndices;
        /// <summary>
        /// Picks one comparer per criterion from the three settings and builds it for both ends, so
        /// source and target ends always follow the same policy. Array lengths are not checked. The
        /// side and adjustment arrays must cover every edge index, and the coordinates and
        /// positions arrays every node raw index, that the comparers will later be asked about.
        /// </summary>
        public static EdgeOrderComparers Create(int[] coordinates, int[] positions, sbyte[] sourceSideByEdge, int[] sourceAdjustments, Func<Edge, int> sourceSelfLoopAlignmentPosition, sbyte[] targetSideByEdge, int[] targetAdjustments, Func<Edge, int> targetSelfLoopAlignmentPosition, EdgeStraighteningPolicy edgeStraighteningPolicy, SelfLoopPlacement selfLoopPlacement, EdgeGroupingStrategy edgeGroupingStrategy) {
            IComparer<Edge> compSourceOffset;
            IComparer<Edge> compTargetOffset;
            // The default label shares the first branch, so any policy value not listed puts
            // unknown sides first.
            switch (edgeStraighteningPolicy) {
                case EdgeStraighteningPolicy.bg4A:
                default:
                    // Unknown (-2) ends sort before known ones. Because -2 is below -1, 0 and 1,
                    // this agrees with plain numeric order of the codes.
                    compSourceOffset = new UnknownSideFirstComparer(sourceSideByEdge);
                    compTargetOffset = new UnknownSideFirstComparer(targetSideByEdge);
                    break;
                case EdgeStraighteningPolicy.xg4E:
                    // Unknown ends sort after left, neither and right ends.
                    compSourceOffset = new UnknownSideLastComparer(sourceSideByEdge);
                    compTargetOffset = new UnknownSideLastComparer(targetSideByEdge);
                    break;
                case EdgeStraighteningPolicy.Xg4m:
                    // Unknown ends are compared as if they had code 0, so they sit between left
                    // and right. E.g. -2 against 1 yields Compare(0, 1), which is negative, and -2
                    // against 0 yields 0.
                    compSourceOffset = new UnknownSideCenterComparer(sourceSideByEdge);
                    compTargetOffset = new UnknownSideCenterComparer(targetSideByEdge);
                    break;
                case EdgeStraighteningPolicy.Mg43:
                    // Any pair with an unknown end compares equal, which leaves the decision to
                    // the next criterion in the chain.
                    compSourceOffset = new UnknownSideNeutralComparer(sourceSideByEdge);
                    compTargetOffset = new UnknownSideNeutralComparer(targetSideByEdge);
                    break;
            }
            IComparer<Edge> compSourceRing, compTargetRing;
            // The default label is shared with t7Zr further down, so unlisted placement values put
            // unset adjustments first.
            switch (selfLoopPlacement) {
                case SelfLoopPlacement.x7Zo:
                    // Adjustments of zero or less count as unset, and these ends sort after every
                    // ranked end.
                    compSourceRing = new UnsetAdjustmentLastComparer(sourceAdjustments);
                    compTargetRing = new UnsetAdjustmentLastComparer(targetAdjustments);
                    break;
                case SelfLoopPlacement.R7ZG:
                    // Any pair in which one end has an unset adjustment compares equal.
                    compSourceRing = new UnsetAdjustmentNeutralComparer(sourceAdjustments);
                    compTargetRing = new UnsetAdjustmentNeutralComparer(targetAdjustments);
                    break;
                case SelfLoopPlacement.t7Zr:
                default:
                    // Unset adjustments sort before every ranked end. E.g. ranks 0, 8, 4 come out
                    // as 0, 4, 8.
                    compSourceRing = new UnsetAdjustmentFirstComparer(sourceAdjustments);
                    compTargetRing = new UnsetAdjustmentFirstComparer(targetAdjustments);
                    break;
            }
            IComparer<Edge> compSelfLoopSource, compSelfLoopTarget;
            // The default label shares the dgC4 branch, so unlisted strategies use the strict
            // alignment comparer.
            switch (edgeGroupingStrategy) {
                case EdgeGroupingStrategy.dgC4:
                default:
                    // AlignmentComparer throws ArgumentNullException for a null function. Under
                    // this strategy both alignment functions must therefore be supplied.
                    compSelfLoopSource = new AlignmentComparer(sourceSelfLoopAlignmentPosition);
                    compSelfLoopTarget = new AlignmentComparer(targetSelfLoopAlignmentPosition);
                    break;
                case EdgeGroupingStrategy.fgCz:
                    // Here an alignment of 0 on either edge makes the pair equal. The function is
                    // stored without a null check and is first called during comparison.
                    compSelfLoopSource = new UnsetAlignmentNeutralComparer(sourceSelfLoopAlignmentPosition);
                    compSelfLoopTarget = new UnsetAlignmentNeutralComparer(targetSelfLoopAlignmentPosition);
                    break;
            }
            // The coordinates array becomes the layer index table, and the positions array feeds
            // the node comparer.
            return new EdgeOrderComparers(coordinates,
                new PositionComparer(positions),
                compSourceOffset, compSourceRing, compSelfLoopSource,
                compTargetOffset, compTargetRing, compSelfLoopTarget);
        }
    
        /// <summary>
        /// Fills coordinates and positions from the context's layers, then computes side codes and
        /// adjustment ranks for the out-edges and in-edges of each layered node, and finally
        /// delegates to Create. Null side or adjustment arrays are allocated with one slot per
        /// edge. Coordinates and positions are never allocated, so the caller must size them for
        /// all node raw indices. Side arrays are always reset to -2. Adjustment arrays passed in
        /// are not cleared, so ends that get no rank here keep their previous values.
        /// </summary>
        public static EdgeOrderComparers CreateFromLayers(LayoutGraph layoutGraph, HierarchicalLayoutContext context, int[] coordinates, int[] positions, sbyte[] sourceSideByEdge, int[] sourceAdjustments, Func<Edge, int> sourceSelfLoopAlignmentPosition, sbyte[] targetSideByEdge, int[] targetAdjustments, Func<Edge, int> targetSelfLoopAlignmentPosition, EdgeStraighteningPolicy edgeStraighteningPolicy, SelfLoopPlacement selfLoopPlacement, EdgeGroupingStrategy edgeGroupingStrategy) {
            layoutGraph.Call_resetChanges();
    
            // init list cache
            Edge[] edges=new Edge[layoutGraph.Edges.Count];
            // init cached collections
            List<Edge> onSourceSide = new List<Edge>(31);
            List<Edge> onTargetSide = new List<Edge>(31);
            List<Edge> onLayerSide = new List<Edge>(31);
    
            // init comparator objects
            IComparer<Edge> offsPred = new PortOffsetComparer(layoutGraph, true, true);
            // The arguments are (graph, source end, use X). offsPred and offtPred compare X
            // offsets, and offsSucc and offtSucc compare Y offsets. All four sort in descending
            // order, because PortOffsetComparer swaps its operands.
            IComparer<Edge> offsSucc = new PortOffsetComparer(layoutGraph, true, false);
            IComparer<Edge> offtPred = new PortOffsetComparer(layoutGraph, false, true);
            IComparer<Edge> offtSucc = new PortOffsetComparer(layoutGraph, false, false);
    
            // initialize with safe negative values
            if (sourceSideByEdge == null) {
                sourceSideByEdge = new sbyte[layoutGraph.Edges.Count];
            }
            // Every source side code starts at -2. Ends of nodes outside the layers, and ends with
            // a missing or all-sides port, therefore read as unknown.
            ArrayOps.Fill(sourceSideByEdge, -2);
            if (sourceAdjustments==null) {
                // A freshly allocated int array is all zeros, which the adjustment comparers treat
                // as unset.
                sourceAdjustments = new int[layoutGraph.Edges.Count];
            }
            if (targetSideByEdge == null) {
                targetSideByEdge = new sbyte[layoutGraph.Edges.Count];
            }
            ArrayOps.Fill(targetSideByEdge, -2);
            if (targetAdjustments == null) {
                targetAdjustments = new int[layoutGraph.Edges.Count];
            }
    
            var layers = context.Layers;
            // pos counts nodes within the current layer and restarts at zero for each layer.
            // Positions are therefore only comparable between nodes of the same layer.
            for (var li = 0; li < layers.Count; li++) {
                var layer = layers[li];
                int pos = 0;
                for (var current = layer.Nodes.FirstCell; current != null; current = current.Next) {
                    Node node = current.Info;
                    // coordinates and positions are indexed by node raw index, while the side and
                    // adjustment arrays below are indexed by edge.Index.
                    int index = node.GetRawIndex();
    
                    // store layer/position of node
                    coordinates[index] = li;
                    positions[index] = pos;
    
                    // The three buckets are reused for every node and cleared here, so ranks never
                    // mix the edges of two nodes.
                    onSourceSide.Clear();
                    onTargetSide.Clear();
                    onLayerSide.Clear();
                    // nodeSize is the step between consecutive ranks. Every rank assigned here is
                    // therefore at least 1 and never equals the unset value 0. E.g. a node of
                    // degree 3 gives its distinct offsets ranks 4, 8, 12.
                    int nodeSize = node.Degree + 1;
    
                    // Out-edges are walked through Next. The edge comparers rely on this same
                    // chain when they look for a sibling out-edge of an unlayered source.
                    for (Edge adjEdge = node.FirstOutEdge; adjEdge != null; adjEdge = adjEdge.Next) {
                        int index2 = adjEdge.Index;
    
                        // get ports
                        LayoutPortCandidate sourcePort = context.GetEdgeContext(adjEdge).SelectedSourcePortCandidate;
                        // A missing port, or one for which IsOnAllSides holds, leaves the edge at -2, the
                        // unknown side.
                        if (sourcePort == null || sourcePort.IsOnAllSides) {
                            sourceSideByEdge[index2] = -2;
                        } else if (sourcePort != null) {
                            // Only ports for which IsConcrete holds are put into a bucket and get an
                            // adjustment. The other ports record a side only, so their adjustment
                            // stays unset.
                            if (sourcePort.IsConcrete) {
                                // The bucket names do not match the sides: right ports go to
                                // onSourceSide, left ports to onLayerSide, and ports on neither
                                // side to onTargetSide.
                                if (sourcePort.IsOnRightSide) {
                                    sourceSideByEdge[index2] = 1;
                                    onSourceSide.Add(adjEdge);
                                } else if (sourcePort.IsOnLeftSide) {
                                    sourceSideByEdge[index2] = -1;
                                    onLayerSide.Add(adjEdge);
                                } else {
                                    sourceSideByEdge[index2] = 0;
                                    onTargetSide.Add(adjEdge);
                                }
                            } else {
                                // These ends still get a side code, so side ordering applies to
                                // them, but their adjustment slot is not written.
                                if (sourcePort.IsOnRightSide) {
                                    sourceSideByEdge[index2] = 1;
                                } else if(sourcePort.IsOnLeftSide){
                                    sourceSideByEdge[index2] = -1;
                                } else {
                                    // no preference
                                    sourceSideByEdge[index2] = 0;
                                }
                            }
                        }
                    }
                    // Right-side source ends are sorted by Y offset, highest first, and walked
                    // forwards, so the highest Y gets the smallest rank. E.g. with step 4 and Y
                    // offsets 5, 5, -2, the ranks are 4, 4, 8; equal offsets sit next to each
                    // other after sorting and share a rank.
                    if (onSourceSide.Count > 0) {
                        // The scratch array has one slot per edge, so any bucket fits. Only its
                        // first Count slots are sorted, and anything after them is ignored.
                        CollectionOps.si<Edge>(onSourceSide, edges);
                        ArrayOps.StableSortRange<Edge>(edges, 0, onSourceSide.Count, offsSucc);
                        var value = 0;
                        // lastY starts at double.MinValue, so the first edge opens a new rank.
                        double lastY = double.MinValue;
                        for (int i = 0; i < onSourceSide.Count; i++) {
                            Edge e = edges[i];
                            double currentY = e.SourcePortOffset.Y;
                            if (currentY != lastY) {
                                lastY = currentY;
                                value += nodeSize;
                            }
                            sourceAdjustments[e.Index] = value;
                        }
                    }
                    // Left-side source ends use the same descending Y sort but are walked
                    // backwards, so the lowest Y gets the smallest rank. E.g. with step 2 and Y
                    // offsets 7, 1, the ranks are 2 for Y 1 and 4 for Y 7.
                    if (onLayerSide.Count > 0) {
                        CollectionOps.si<Edge>(onLayerSide, edges);
                        ArrayOps.StableSortRange<Edge>(edges, 0, onLayerSide.Count, offsSucc);
                        var value = 0;
                        double lastY = double.MinValue;
                        for (int i = onLayerSide.Count - 1; i >= 0; i--) {
                            Edge e = edges[i];
                            double currentY = e.SourcePortOffset.Y;
                            if (currentY != lastY) {
                                lastY = currentY;
                                value += nodeSize;
                            }
                            sourceAdjustments[e.Index] = value;
                        }
                    }
                    // Source ends on neither side are sorted by X offset, highest first, and
                    // walked backwards, so ranks grow with X. E.g. with step 3 and X offsets 10,
                    // -4, X -4 gets rank 3 and X 10 gets rank 6.
                    if (onTargetSide.Count > 0) {
                        CollectionOps.si<Edge>(onTargetSide, edges);
                        ArrayOps.StableSortRange<Edge>(edges, 0, onTargetSide.Count, offsPred);
                        var value = 0;
                        double lastX = double.MinValue;
                        for (int i = onTargetSide.Count - 1; i >= 0; i--) {
                            Edge e = edges[i];
                            double currentX = e.SourcePortOffset.X;
                            if (currentX != lastX) {
                                lastX = currentX;
                                value += nodeSize;
                            }
                            sourceAdjustments[e.Index] = value;
                        }
                    }
    
                    // clear buckets for target edges
                    onSourceSide.Clear();
                    onTargetSide.Clear();
                    onLayerSide.Clear();
    
                    // determine the sides of the ports to which the target edges should be attached
                    for (Edge inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked) {
                        // The in-edge loop follows NextLinked, the same chain the comparers use to
                        // find a sibling in-edge of an unlayered target.
                        int index1 = inEdge.Index;
    
                        // get target ports
                        LayoutPortCandidate targetPort = context.GetEdgeContext(inEdge).SelectedTargetPortCandidate;
                        // Target ends are classified exactly like source ends, but the results go
                        // to the target arrays.
                        if (targetPort == null || targetPort.IsOnAllSides) {
                            targetSideByEdge[index1] = -2;
                        } else if (targetPort != null) {
                            if (targetPort.IsConcrete) {
                                if (targetPort.IsOnRightSide) {
                                    targetSideByEdge[index1] = 1;
                                    onSourceSide.Add(inEdge);
                                } else if (targetPort.IsOnLeftSide) {
                                    targetSideByEdge[index1] = -1;
                                    onLayerSide.Add(inEdge);
                                } else {
                                    targetSideByEdge[index1] = 0;
                                    onTargetSide.Add(inEdge);
                                }
                            } else {
                                if (targetPort.IsOnRightSide) {
                                    targetSideByEdge[index1] = 1;
                                } else if (targetPort.IsOnLeftSide) {
                                    targetSideByEdge[index1] = -1;
                                } else {
                                    // no preference
                                    targetSideByEdge[index1] = 0;
                                }
                            }
                        }
                    }
    
                    // reverse
                    if (onSourceSide.Count > 0) {
                        // Right-side target ends are ranked opposite to right-side source ends.
                        // The descending Y sort is walked backwards, so the lowest Y gets the
                        // smallest rank.
                        CollectionOps.si<Edge>(onSourceSide, edges);
                        ArrayOps.StableSortRange<Edge>(edges, 0, onSourceSide.Count, offtSucc);
                        var value = 0;
                        double lastY = double.MinValue;
                        for (int i = onSourceSide.Count - 1; i >= 0; i--) {
                            Edge e = edges[i];
                            double currentY = e.TargetPortOffset.Y;
                            if (currentY != lastY) {
                                lastY = currentY;
                                value += nodeSize;
                            }
                            targetAdjustments[e.Index] = value;
                        }
                    }
                    // normal
                    if (onLayerSide.Count > 0) {
                        // Left-side target ends are walked forwards, so the highest Y gets the
                        // smallest rank. This is the mirror of left-side source ends.
                        CollectionOps.si<Edge>(onLayerSide, edges);
                        ArrayOps.StableSortRange<Edge>(edges, 0, onLayerSide.Count, offtSucc);
                        var value = 0;
                        double lastY = double.MinValue;
                        for (int i = 0; i < onLayerSide.Count; i++) {
                            Edge e = edges[i];
                            double currentY = e.TargetPortOffset.Y;
                            if (currentY != lastY) {
                                lastY = currentY;
                                value += nodeSize;
                            }
                            targetAdjustments[e.Index] = value;
                        }
                    }
                    // reverse
                    if (onTargetSide.Count > 0) {
                        // Target ends on neither side get ranks that grow with X, the same as
                        // source ends on neither side.
                        CollectionOps.si<Edge>(onTargetSide, edges);
                        ArrayOps.StableSortRange<Edge>(edges, 0, onTargetSide.Count, offtPred);
                        var value = 0;
                        double lastX = double.MinValue;
                        for (int i = onTargetSide.Count - 1; i >= 0; i--) {
                            Edge e = edges[i];
                            double currentX = e.TargetPortOffset.X;
                            if (currentX != lastX) {
                                lastX = currentX;
                                value += nodeSize;
                            }
                            targetAdjustments[e.Index] = value;
                        }
                    }
                    // pos advances only after both passes, so every node's position equals its
                    // index within its layer.
                    pos++;
                }
            }
            // Create applies the three settings. The arrays filled above are the data its
            // comparers read.
            return Create(coordinates, positions, sourceSideByEdge, sourceAdjustments, sourceSelfLoopAlignmentPosition, targetSideByEdge, targetAdjustments, targetSelfLoopAlignmentPosition, edgeStraighteningPolicy, selfLoopPlacement, edgeGroupingStrategy);
        }
        /// <summary>
        /// Stores the shared tables and comparers. The first argument becomes the layer index table
        /// that all edge comparers consult.
        /// </summary>
        EdgeOrderComparers(int[] layers, IComparer<Node> nodeComparer, IComparer<Edge> sourceSide, IComparer<Edge> sourceAdjustment, IComparer<Edge> sourceAlignment, IComparer<Edge> targetSide, IComparer<Edge> targetAdjustment, IComparer<Edge> targetAlignment) {
            this.layerIndices = layers;
            this.nodePositionComparer = nodeComparer;
            this.sourceSideComparer = sourceSide;
            this.targetSideComparer = targetSide;
            this.sourceAdjustmentComparer = sourceAdjustment;
            this.targetAdjustmentComparer = targetAdjustment;
            IComparer<Edge> sourceAlignmentOrZero = sourceAlignment;
            // A null alignment comparer is replaced by one that reports every pair equal, so the
            // Compare methods can call it without a null check.
            if (sourceAlignment == null) {
                sourceAlignmentOrZero = W3.IEnumerableExtensions.CreateComparer<Edge>((edge1, edge2) => 0);
            }
            this.sourceAlignmentComparer = sourceAlignmentOrZero;
            IComparer<Edge> targetAlignmentOrZero = targetAlignment;
            if (targetAlignment == null) {
                targetAlignmentOrZero = W3.IEnumerableExtensions.CreateComparer<Edge>((edge1, edge2) => 0);
            }
            this.targetAlignmentComparer = targetAlignmentOrZero;
        }
    
        /// <summary>
        /// The source variant orders edges by their source end and the target variant by their
        /// target end. Each call returns a new object that reads the same shared tables.
        /// </summary>
        public IComparer<Edge> CreateEdgeComparer(bool forSource) {
            if (forSource) {
                return new SourceEdgeComparer(layerIndices, nodePositionComparer, sourceSideComparer, sourceAdjustmentComparer, sourceAlignmentComparer);
            }
            else {
                return new TargetEdgeComparer(layerIndices, nodePositionComparer, targetSideComparer, targetAdjustmentComparer, targetAlignmentComparer);
            }
        }
    
        /// <summary>
        /// Context comparers also receive the opposite end's comparers and the context. The context
        /// lets HasSelectedPort decide whether side ranking applies to an edge that has an
        /// unlayered end.
        /// </summary>
        public IComparer<Edge> CreateContextComparer(bool forSource, HierarchicalLayoutContext context) {
            if (forSource) {
                return new SourceContextComparer(layerIndices, nodePositionComparer, sourceSideComparer, sourceAdjustmentComparer, sourceAlignmentComparer, targetSideComparer, targetAdjustmentComparer, targetAlignmentComparer, context);
            }
            else {
                return new TargetContextComparer(layerIndices, nodePositionComparer, targetSideComparer, targetAdjustmentComparer, targetAlignmentComparer, sourceSideComparer, sourceAdjustmentComparer, sourceAlignmentComparer, context);
            }
        }
    
        /// <summary>
        /// Order comparers follow the same chain as context comparers, but without the leading
        /// side, adjustment and alignment steps and without the final edge-index tie-break.
        /// </summary>
        public IComparer<Edge> CreateOrderComparer(bool forSource) {
            if (forSource) {
                return new SourceOrderComparer(layerIndices, nodePositionComparer, sourceSideComparer, sourceAdjustmentComparer, sourceAlignmentComparer, targetSideComparer, targetAdjustmentComparer, targetAlignmentComparer);
            }
            else {
                return new TargetOrderComparer(layerIndices, nodePositionComparer, targetSideComparer, targetAdjustmentComparer, targetAlignmentComparer, sourceSideComparer, sourceAdjustmentComparer, sourceAlignmentComparer);
            }
        }
    
        /// <summary>
        /// Returns 0 when either edge has an end with a negative layer index and no selected port;
        /// otherwise the result comes from regularComparer. E.g. an edge into an unlayered node
        /// whose ports are missing compares equal here to any other edge, so the decision falls to
        /// later criteria.
        /// </summary>
        internal static int CompareUnlessUnlayered(Edge edge1, Edge edge2, IComparer<Edge> regularComparer, int[] layers, HierarchicalLayoutContext context) {
            if((HasUnlayeredEnd(edge1, layers) && !HasSelectedPort(edge1, context)) || (HasUnlayeredEnd(edge2, layers) && !HasSelectedPort(edge2, context))) {
                return 0;
            }
    
            return regularComparer.Compare(edge1, edge2);
        }
        /// <summary>
        /// True when the layer entry of the source or of the target is negative.
        /// </summary>
        static bool HasUnlayeredEnd(Edge edge, int[] layers) {
            return layers[edge.Source.GetRawIndex()] < 0 ||
                layers[edge.Target.GetRawIndex()] < 0;
        }
        static bool HasSelectedPort(Edge edge, HierarchicalLayoutContext context) {
            // A null context, or an edge without an edge context, counts as having no selected
            // port.
            if (context == null || context.GetEdgeContext(edge) == null) {
                return false;
            }
            // Because && binds tighter than || in the return expression below, one end with a
            // usable port is enough.
            HierarchicalLayoutEdgeContext hierarchicalLayoutEdgeContext = context.GetEdgeContext(edge);
            LayoutPortCandidate sourcePort = hierarchicalLayoutEdgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetPort = hierarchicalLayoutEdgeContext.SelectedTargetPortCandidate;
            // A port that exists but for which IsOnAllSides holds counts as not selected. This matches
            // the test used when the sides are assigned.
            return sourcePort != null && !sourcePort.IsOnAllSides || targetPort != null && !targetPort.IsOnAllSides;
        }
        /// <summary>
        /// Orders out-edges by source node and, within one source, by side, adjustment and
        /// alignment. An edge whose source has a negative layer index is placed by the target of a
        /// sibling out-edge instead of by its own source.
        /// </summary>
        private sealed class SourceEdgeComparer : IComparer<Edge> {
            internal readonly int[] layerIndices;
            internal readonly IComparer<Node> nodeComparer;
            internal readonly IComparer<Edge> sideComparer;
            internal readonly IComparer<Edge> adjustmentComparer;
            internal readonly IComparer<Edge> alignmentComparer;
            internal SourceEdgeComparer(int[] layers, IComparer < Node > nodes, IComparer <Edge> side, IComparer <Edge> adjustment, IComparer<Edge> alignment) {
                this.layerIndices = layers;
                this.nodeComparer = nodes;
                this.sideComparer = side;
                this.adjustmentComparer = adjustment;
                this.alignmentComparer = alignment;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                Node source = edge.Source;
                Node source2 = edge2.Source;
                // When both edges share a source node, the side code decides first, then the
                // adjustment rank, then the alignment position.
                if (source == source2) {
                    var val = this.sideComparer.Compare(edge, edge2);
                    if (val != 0) {
                        return val;
                    }
                    var val2 = this.adjustmentComparer.Compare(edge, edge2);
                    if (val2 != 0) {
                        return val2;
                    }
                    return this.alignmentComparer.Compare(edge, edge2);
                } else {
                    // An unlayered source is placed through a neighbouring out-edge, found via
                    // Next, or via Previous when the edge is the last one. This relies on the
                    // source having at least two out-edges.
                    if (this.layerIndices[source.GetRawIndex()] < 0) {
                        Edge edge3 = edge.Next ?? edge.Previous;
                        Node target = edge3.Target;
                        if (this.layerIndices[source2.GetRawIndex()] < 0) {
                            Edge edge4 = edge2.Next ?? edge2.Previous;
                            Node target2 = edge4.Target;
                            // num and num2 tell, for each edge, whether its own target sits before
                            // or after its sibling's target. E.g. num = -1 with num2 = 1 returns
                            // 1, which puts the second edge first. num >= 0 with num2 < 0 returns
                            // -1.
                            var num = this.nodeComparer.Compare(edge.Target, target);
                            var num2 = this.nodeComparer.Compare(edge2.Target, target2);
                            if (num < 0 ) {
                                if (num2 > 0) {
                                    return 1;
                                }
                            }
                            else if (num2 < 0) {
                                return -1;
                            }
                            // When that test does not decide, the sibling targets are compared
                            // with the operands swapped, which gives descending position. The
                            // siblings' side and adjustment follow, also swapped.
                            var source3 = this.nodeComparer.Compare(target2, target);
                            if (source3 != 0) {
                                return source3;
                            }
                            var num3 = this.sideComparer.Compare(edge4, edge3);
                            if (num3 != 0) {
                                return num3;
                            }
                            var num4 = this.adjustmentComparer.Compare(edge4, edge3);
                            if (num4 != 0) {
                                return num4;
                            }
                            if (this.alignmentComparer.Compare(edge4, edge3) != 0) {
                                return num4;
                            }
                            // The last tie-break is the raw index of the sources, with its sign
                            // taken from num. When num is 0, the result is 0.
                            return W3.IEnumerableExtensions.Compare(source.GetRawIndex(), source2.GetRawIndex()) * num;
                        }
                        // Only the first source is unlayered. The result is the first edge's
                        // sibling target compared with its own target, and the second edge does
                        // not enter the comparison.
                        return this.nodeComparer.Compare(target, edge.Target);
                    } else {
                        // Only the second source is unlayered. The result is the second edge's own
                        // target compared with its sibling's target, and the first edge is
                        // ignored.
                        if (this.layerIndices[source2.GetRawIndex()] < 0) {
                            Node a2 = edge2.Next == null ? edge2.Previous.Target : edge2.Next.Target;
                            return this.nodeComparer.Compare(edge2.Target, a2);
                        }
                        // Both sources are layered and distinct, so the pair is ordered by source
                        // position.
                        return this.nodeComparer.Compare(source, source2);
                    }
                }
            }
        }
        /// <summary>
        /// Orders edges for the source end using the context. The source end's side, adjustment and
        /// alignment come first, even when the sources differ, then the target node, then the
        /// target end's side, adjustment and alignment, and finally edge index. An edge whose
        /// target has a negative layer index is placed by the source of a sibling in-edge.
        /// </summary>
        private sealed class SourceContextComparer : IComparer<Edge> {
            private readonly IComparer<Node> nodeComparer;
            private readonly IComparer<Edge> sideComparer;
            private readonly IComparer<Edge> adjustmentComparer;
            private readonly IComparer<Edge> alignmentComparer;
            private readonly IComparer<Edge> oppositeSideComparer;
            private readonly IComparer<Edge> oppositeAlignmentComparer;
            private readonly int[] layerIndices;
            private readonly HierarchicalLayoutContext context;
            private readonly IComparer<Edge> oppositeAdjustmentComparer;
            internal SourceContextComparer(int[] layers, IComparer<Node> nodes, IComparer<Edge> side, IComparer<Edge> adjustment, IComparer<Edge> alignment, IComparer<Edge> oppositeSide, IComparer<Edge> oppositeAdjustment, IComparer<Edge> oppositeAlignment, HierarchicalLayoutContext layoutContext) {
                this.layerIndices = layers;
                this.context = layoutContext;
                this.nodeComparer = nodes;
                this.sideComparer = side;
                this.adjustmentComparer = adjustment;
                this.alignmentComparer = alignment;
                this.oppositeSideComparer = oppositeSide;
                this.oppositeAdjustmentComparer = oppositeAdjustment;
                this.oppositeAlignmentComparer = oppositeAlignment;
            }
            /// <summary>
            /// Returns the adjustment comparer for the target end; Compare reads it through this
            /// method.
            /// </summary>
            public IComparer<Edge> GetOppositeAdjustmentComparer() {
                return this.oppositeAdjustmentComparer;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                Node source = edge.Source;
                Node source2 = edge2.Source;
                // Side ranking is skipped when either edge has an unlayered end and no selected
                // port.
                var val = EdgeOrderComparers.CompareUnlessUnlayered(edge, edge2, this.sideComparer, this.layerIndices, this.context);
                if (val != 0) {
                    return val;
                }
                var val2 = this.adjustmentComparer.Compare(edge, edge2);
                if (val2 != 0) {
                    return val2;
                }
                var val3 = this.alignmentComparer.Compare(edge, edge2);
                if (val3 != 0) {
                    return val3;
                }
                Node target = edge.Target;
                Node target2 = edge2.Target;
                // For an unlayered target, a neighbouring in-edge is found via NextLinked, or via
                // PreviousLinked when the edge is the last one, and that sibling's source stands
                // in. The target must have at least two in-edges.
                if (this.layerIndices[target.GetRawIndex()] < 0) {
                    Edge edge3 = edge.NextLinked ?? edge.PreviousLinked;
                    Node source3 = edge3.Source;
                    if (this.layerIndices[target2.GetRawIndex()] < 0) {
                        Edge edge4 = edge2.NextLinked ?? edge2.PreviousLinked;
                        Node source4 = edge4.Source;
                        // num and num2 compare each edge's own source with its sibling's source.
                        // Opposite signs decide the pair at once: the second edge goes first when
                        // num < 0 and num2 > 0.
                        var num = this.nodeComparer.Compare(source, source3);
                        var num2 = this.nodeComparer.Compare(source2, source4);
                        if (num < 0) {
                            if (num2 > 0) {
                                return 1;
                            }
                        }
                        else if (num2 < 0) {
                            return -1;
                        }
                        // Remaining ties use the siblings in swapped order: first the sibling
                        // sources' positions, then their side, adjustment and alignment.
                        var source5 = this.nodeComparer.Compare(source4, source3);
                        if (source5 != 0) {
                            return source5;
                        }
                        var num3 = this.sideComparer.Compare(edge4, edge3);
                        if (num3 != 0) {
                            return num3;
                        }
                        var num4 = this.adjustmentComparer.Compare(edge4, edge3);
                        if (num4 != 0) {
                            return num4;
                        }
                        var source6 = this.alignmentComparer.Compare(edge4, edge3);
                        if (source6 != 0) {
                            return source6;
                        }
                        // The raw index of the targets, with its sign taken from num. The result
                        // is 0 when num is 0.
                        return W3.IEnumerableExtensions.Compare(target.GetRawIndex(), target2.GetRawIndex()) * num;
                    }
                    // Only the first target is unlayered. The first edge's sibling source is
                    // compared with its own source, and the second edge is not consulted.
                    return this.nodeComparer.Compare(source3, source);
                }
                else {
                    // Only the second target is unlayered. The second edge's own source is
                    // compared with its sibling's source.
                    if (this.layerIndices[target2.GetRawIndex()] < 0) {
                        Node a2 = edge2.NextLinked == null ? edge2.PreviousLinked.Source : edge2.NextLinked.Source;
                        return this.nodeComparer.Compare(source2, a2);
                    }
                    // Both targets are layered. Target position comes first, then the target end's
                    // side, adjustment and alignment.
                    var num5 = this.nodeComparer.Compare(target, target2);
                    if (num5 != 0) {
                        return num5;
                    }
                    var source7 = this.oppositeSideComparer.Compare(edge, edge2);
                    if (source7 != 0) {
                        return source7;
                    }
                    var source8 = this.GetOppositeAdjustmentComparer().Compare(edge, edge2);
                    if (source8 != 0) {
                        return source8;
                    }
                    var source9 = this.oppositeAlignmentComparer.Compare(edge, edge2);
                    if (source9 != 0) {
                        return source9;
                    }
                    // Edge index ends the chain, so two edges with different indices that reach
                    // this point are never reported equal.
                    return W3.IEnumerableExtensions.Compare(edge.Index, edge2.Index);
                }
            }
        }
        /// <summary>
        /// Uses the same target-based chain as SourceContextComparer, but without the leading
        /// source-end criteria and without the edge-index tie-break, so fully tied pairs return 0.
        /// </summary>
        internal sealed class SourceOrderComparer : IComparer<Edge> {
            private readonly IComparer<Node> nodeComparer;
            private readonly IComparer<Edge> sideComparer;
            private readonly IComparer<Edge> adjustmentComparer;
            private readonly IComparer<Edge> alignmentComparer;
            private readonly IComparer<Edge> oppositeSideComparer;
            /// <summary>
            /// Unlike the other comparer fields this one is not readonly, so
            /// SetOppositeAdjustmentComparer can swap it.
            /// </summary>
            private IComparer<Edge> oppositeAdjustmentComparer;
            private readonly IComparer<Edge> oppositeAlignmentComparer;
            private readonly int[] layerIndices;
            internal IComparer<Edge> GetOppositeAdjustmentComparer() {
                return this.oppositeAdjustmentComparer;
            }
            /// <summary>
            /// Replaces the comparer used for the target end's adjustment step. Compare calls made
            /// afterwards use the new comparer.
            /// </summary>
            internal void SetOppositeAdjustmentComparer(IComparer<Edge> comparer) {
                this.oppositeAdjustmentComparer = comparer;
            }
            internal SourceOrderComparer(int[] layers, IComparer<Node> nodes, IComparer<Edge> side, IComparer<Edge> adjustment, IComparer<Edge> alignment, IComparer<Edge> oppositeSide, IComparer<Edge> oppositeAdjustment, IComparer<Edge> oppositeAlignment) {
                this.layerIndices = layers;
                this.nodeComparer = nodes;
                this.sideComparer = side;
                this.adjustmentComparer = adjustment;
                this.alignmentComparer = alignment;
                this.oppositeAdjustmentComparer = oppositeAdjustment;
                this.oppositeSideComparer = oppositeSide;
                this.oppositeAlignmentComparer = oppositeAlignment;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                Node source = edge.Source;
                Node source2 = edge2.Source;
                Node target = edge.Target;
                Node target2 = edge2.Target;
                // An unlayered target is placed through the source of a sibling in-edge, as in the
                // context comparer, and needs at least two in-edges at that target.
                if (this.layerIndices[target.GetRawIndex()] < 0) {
                    Edge edge3 = edge.NextLinked ?? edge.PreviousLinked;
                    Node source3 = edge3.Source;
                    if (this.layerIndices[target2.GetRawIndex()] < 0) {
                        Edge edge4 = edge2.NextLinked ?? edge2.PreviousLinked;
                        Node source4 = edge4.Source;
                        var num = this.nodeComparer.Compare(source, source3);
                        var num2 = this.nodeComparer.Compare(source2, source4);
                        if (num < 0) {
                            if (num2 > 0) {
                                return 1;
                            }
                        } else if (num2 < 0) {
                            return -1;
                        }
                        var source5 = this.nodeComparer.Compare(source4, source3);
                        if (source5 != 0) {
                            return source5;
                        }
                        var num3 = this.sideComparer.Compare(edge4, edge3);
                        if (num3 != 0) {
                            return num3;
                        }
                        var num4 = this.adjustmentComparer.Compare(edge4, edge3);
                        if (num4 != 0) {
                            return num4;
                        }
                        var source6 = this.alignmentComparer.Compare(edge4, edge3);
                        if (source6 != 0) {
                            return source6;
                        }
                        // There is no raw-index tie-break here, so pairs tied on every sibling
                        // criterion compare equal.
                        return 0;
                    } else {
                        return this.nodeComparer.Compare(source3, source);
                    }
                } else {
                    if (this.layerIndices[target2.GetRawIndex()] < 0) {
                        Node a2 = edge2.NextLinked == null ? edge2.PreviousLinked.Source : edge2.NextLinked.Source;
                        return this.nodeComparer.Compare(source2, a2);
                    }
                    // Both targets are layered. Target position comes first, then the target end's
                    // side, the replaceable adjustment comparer and alignment.
                    var num5 = this.nodeComparer.Compare(target, target2);
                    if (num5 != 0) {
                        return num5;
                    }
                    var num6 = this.oppositeSideComparer.Compare(edge, edge2);
                    if (num6 != 0) {
                        return num6;
                    }
                    var num7 = this.oppositeAdjustmentComparer.Compare(edge, edge2);
                    if (num7 != 0) {
                        return num7;
                    }
                    var num8 = this.oppositeAlignmentComparer.Compare(edge, edge2);
                    if (num8 != 0) {
                        return num8;
                    }
                    return 0;
                }
            }
        }
    
        /// <summary>
        /// Mirror of SourceEdgeComparer for in-edges. Edges are ordered by target node, and within
        /// one target by side, adjustment and alignment. An unlayered target is placed by the
        /// source of a sibling in-edge found via NextLinked or PreviousLinked.
        /// </summary>
        private sealed class TargetEdgeComparer : IComparer<Edge> {
            internal readonly IComparer<Node> nodeComparer;
            internal readonly IComparer<Edge> sideComparer;
            internal readonly IComparer<Edge> adjustmentComparer;
            internal readonly IComparer<Edge> alignmentComparer;
           internal readonly int[] layerIndices;
            internal TargetEdgeComparer(int[] layers, IComparer<Node> nodes, IComparer<Edge> side, IComparer<Edge> adjustment, IComparer<Edge> alignment) {
                layerIndices = layers;
                nodeComparer = nodes;
                sideComparer = side;
                adjustmentComparer = adjustment;
                alignmentComparer = alignment;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                Node target = edge.Target;
                Node target2 = edge2.Target;
                // When both edges share a target node, the target end's side decides first, then
                // the adjustment rank, then alignment.
                if (target == target2) {
                    var comparer = sideComparer.Compare(edge, edge2);
                    if (comparer != 0) {
                        return comparer;
                    }
                    var comparer2 = adjustmentComparer.Compare(edge, edge2);
                    if (comparer2 != 0) {
                        return comparer2;
                    }
                    return alignmentComparer.Compare(edge, edge2);
                }
                if (layerIndices[target.GetRawIndex()] < 0) {
                    Edge edge3 = edge.NextLinked ?? edge.PreviousLinked;
                    Node source = edge3.Source;
                    if (layerIndices[target2.GetRawIndex()] < 0) {
                        Edge edge4 = edge2.NextLinked ?? edge2.PreviousLinked;
                        Node source2 = edge4.Source;
                        // Each edge's own source is compared with its sibling's source, and
                        // opposite signs decide the pair directly.
                        int num = nodeComparer.Compare(edge.Source, source);
                        int num2 = nodeComparer.Compare(edge2.Source, source2);
                        if(num < 0) {
                            if (num2 > 0) {
                                return 1;
                            }
                        } else if(num2 < 0) {
                            return -1;
                        }
                        // Next come the sibling sources in descending position, then the siblings'
                        // side and adjustment, all with operands swapped.
                        int num4 = nodeComparer.Compare(source2, source);
                        if (num4 != 0) {
                            return num4;
                        }
                        int num5 = sideComparer.Compare(edge4, edge3);
                        if (num5 != 0) {
                            return num5;
                        }
                        int num6 = adjustmentComparer.Compare(edge4, edge3);
                        if (num6 != 0) {
                            return num6;
                        }
                        if ( alignmentComparer.Compare(edge4, edge3) != 0) {
                            return num6;
                        }
                        // The raw index of the targets, with its sign taken from num.
                        return W3.IEnumerableExtensions.Compare(target.GetRawIndex(), target2.GetRawIndex()) * num;
                    }
                    // Only the first target is unlayered. The first edge's sibling source is
                    // compared with its own source.
                    return nodeComparer.Compare(source, edge.Source);
                } else {
                    // Only the second target is unlayered. The second edge's own source is
                    // compared with its sibling's source.
                    if (layerIndices[target2.GetRawIndex()] < 0) {
                        Node a2 = edge2.NextLinked == null ? edge2.PreviousLinked.Source : edge2.NextLinked.Source;
                        return nodeComparer.Compare(edge2.Source, a2);
                    }
                    // Both targets are layered and distinct, so the pair is ordered by target
                    // position.
                    return nodeComparer.Compare(target, target2);
                }
            }
        }
        /// <summary>
        /// Mirror of SourceContextComparer for the target end. The target end's side comes first
        /// (skipped for unlayered ends without a selected port), then its adjustment and alignment,
        /// then source position, then the source end's criteria, then edge index. An unlayered
        /// source is placed by the target of a sibling out-edge.
        /// </summary>
        private sealed class TargetContextComparer : IComparer<Edge> {
            private readonly IComparer<Node> nodeComparer;
            private readonly IComparer<Edge> sideComparer;
            private readonly IComparer<Edge> adjustmentComparer;
            private readonly IComparer<Edge> alignmentComparer;
            private readonly IComparer<Edge> oppositeSideComparer;
            private readonly IComparer<Edge> oppositeAlignmentComparer;
            private readonly int[] layerIndices;
            private readonly HierarchicalLayoutContext context;
            private readonly IComparer<Edge> oppositeAdjustmentComparer;
            internal TargetContextComparer(int[] layers, IComparer<Node> nodes, IComparer<Edge> side, IComparer<Edge> adjustment, IComparer<Edge> alignment, IComparer<Edge> oppositeSide, IComparer<Edge> oppositeAdjustment, IComparer<Edge> oppositeAlignment, HierarchicalLayoutContext layoutContext) {
                this.layerIndices = layers;
                this.context = layoutContext;
                this.nodeComparer = nodes;
                this.sideComparer = side;
                this.adjustmentComparer = adjustment;
                this.alignmentComparer = alignment;
                this.oppositeSideComparer = oppositeSide;
                this.oppositeAdjustmentComparer = oppositeAdjustment;
                this.oppositeAlignmentComparer = oppositeAlignment;
            }
            public IComparer<Edge> GetOppositeAdjustmentComparer() {
                return this.oppositeAdjustmentComparer;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                Node target = edge.Target;
                Node target2 = edge2.Target;
                var val = EdgeOrderComparers.CompareUnlessUnlayered(edge, edge2, this.sideComparer, this.layerIndices, this.context);
                if (val != 0) {
                    return val;
                }
                var val2 = this.adjustmentComparer.Compare(edge, edge2);
                if (val2 != 0) {
                    return val2;
                }
                var val3 = this.alignmentComparer.Compare(edge, edge2);
                if (val3 != 0) {
                    return val3;
                }
                Node source = edge.Source;
                Node source2 = edge2.Source;
                // For an unlayered source, a sibling out-edge is found via Next or Previous, and
                // its target stands in for the source.
                if (this.layerIndices[source.GetRawIndex()] < 0) {
                    Edge edge3 = edge.Next ?? edge.Previous;
                    Node target3 = edge3.Target;
                    if (this.layerIndices[source2.GetRawIndex()] < 0) {
                        Edge edge4 = edge2.Next ?? edge2.Previous;
                        Node target4 = edge4.Target;
                        // Each edge's own target is compared with its sibling's target, and
                        // opposite signs decide at once.
                        var num = this.nodeComparer.Compare(target, target3);
                        var num2 = this.nodeComparer.Compare(target2, target4);
                        if (num < 0) {
                            if (num2 > 0) {
                                return 1;
                            }
                        }
                        else if (num2 < 0) {
                            return -1;
                        }
                        var source3 = this.nodeComparer.Compare(target4, target3);
                        if (source3 != 0) {
                            return source3;
                        }
                        var num3 = this.sideComparer.Compare(edge4, edge3);
                        if (num3 != 0) {
                            return num3;
                        }
                        var num4 = this.adjustmentComparer.Compare(edge4, edge3);
                        if (num4 != 0) {
                            return num4;
                        }
                        var source4 = this.alignmentComparer.Compare(edge4, edge3);
                        if (source4 != 0) {
                            return source4;
                        }
                        // The raw index of the sources, with its sign taken from num.
                        return W3.IEnumerableExtensions.Compare(source.GetRawIndex(), source2.GetRawIndex()) * num;
                    }
                    return this.nodeComparer.Compare(target3, target);
                }
                else {
                    if (this.layerIndices[source2.GetRawIndex()] < 0) {
                        Node a2 = edge2.Next == null ? edge2.Previous.Target : edge2.Next.Target;
                        return this.nodeComparer.Compare(edge2.Target, a2);
                    }
                    // Both sources are layered. Source position comes first, then the source end's
                    // side, adjustment and alignment, and edge index last.
                    var num5 = this.nodeComparer.Compare(source, source2);
                    if (num5 != 0) {
                        return num5;
                    }
                    var source5 = this.oppositeSideComparer.Compare(edge, edge2);
                    if (source5 != 0) {
                        return source5;
                    }
                    var source6 = this.GetOppositeAdjustmentComparer().Compare(edge, edge2);
                    if (source6 != 0) {
                        return source6;
                    }
                    var source7 = this.oppositeAlignmentComparer.Compare(edge, edge2);
                    if (source7 != 0) {
                        return source7;
                    }
                    return W3.IEnumerableExtensions.Compare(edge.Index, edge2.Index);
                }
            }
        }
        /// <summary>
        /// Uses the same source-based chain as TargetContextComparer, but without the leading
        /// target-end criteria and without an edge-index tie-break. The comparer for the source
        /// end's adjustment can be replaced.
        /// </summary>
        internal sealed class TargetOrderComparer : IComparer<Edge> {
            private readonly IComparer<Node> nodeComparer;
            private readonly IComparer<Edge> sideComparer;
            private readonly IComparer<Edge> adjustmentComparer;
            private readonly IComparer<Edge> alignmentComparer;
            private readonly IComparer<Edge> oppositeSideComparer;
            /// <summary>
            /// Not readonly, so SetOppositeAdjustmentComparer can replace it between comparisons.
            /// </summary>
            private IComparer<Edge> oppositeAdjustmentComparer;
            private readonly IComparer<Edge> oppositeAlignmentComparer;
            private readonly int[] layerIndices;
            internal TargetOrderComparer(int[] layers, IComparer<Node> nodes, IComparer<Edge> side, IComparer<Edge> adjustment, IComparer<Edge> alignment, IComparer<Edge> oppositeSide, IComparer<Edge> oppositeAdjustment, IComparer<Edge> oppositeAlignment) {
                this.layerIndices = layers;
                this.nodeComparer = nodes;
                this.sideComparer = side;
                this.adjustmentComparer = adjustment;
                this.alignmentComparer = alignment;
                this.oppositeAdjustmentComparer = oppositeAdjustment;
                this.oppositeSideComparer = oppositeSide;
                this.oppositeAlignmentComparer = oppositeAlignment;
            }
            internal IComparer<Edge> GetOppositeAdjustmentComparer() {
                return this.oppositeAdjustmentComparer;
            }
            /// <summary>
            /// Replaces the source-end adjustment comparer used in the layered branch of Compare.
            /// </summary>
            internal void SetOppositeAdjustmentComparer(IComparer<Edge> comparer) {
                this.oppositeAdjustmentComparer = comparer;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                Node target = edge.Target;
                Node target2 = edge2.Target;
                Node source = edge.Source;
                Node source2 = edge2.Source;
                if (this.layerIndices[source.GetRawIndex()] < 0) {
                    Edge edge3 = edge.Next ?? edge.Previous;
                    Node target3 = edge3.Target;
                    if (this.layerIndices[source2.GetRawIndex()] < 0) {
                        Edge edge4 = edge2.Next ?? edge2.Previous;
                        Node target4 = edge4.Target;
                        var num = this.nodeComparer.Compare(target, target3);
                        var num2 = this.nodeComparer.Compare(target2, target4);
                        if (num < 0) {
                            if (num2 > 0) {
                                return 1;
                            }
                        }
                        else if (num2 < 0) {
                            return -1;
                        }
                        var source3 = this.nodeComparer.Compare(target4, target3);
                        if (source3 != 0) {
                            return source3;
                        }
                        var num3 = this.sideComparer.Compare(edge4, edge3);
                        if (num3 != 0) {
                            return num3;
                        }
                        var num4 = this.adjustmentComparer.Compare(edge4, edge3);
                        if (num4 != 0) {
                            return num4;
                        }
                        var source4 = this.alignmentComparer.Compare(edge4, edge3);
                        if (source4 != 0) {
                            return source4;
                        }
                        // Pairs tied on every sibling criterion compare equal.
                        return 0;
                    }
                    return this.nodeComparer.Compare(target3, target);
                }
                else {
                    if (this.layerIndices[source2.GetRawIndex()] < 0) {
                        Node a2 = edge2.Next == null ? edge2.Previous.Target : edge2.Next.Target;
                        return this.nodeComparer.Compare(edge2.Target, a2);
                    }
                    // Both sources are layered. Source position comes first, then the source end's
                    // side, the replaceable adjustment comparer and alignment.
                    var num5 = this.nodeComparer.Compare(source, source2);
                    if (num5 != 0) {
                        return num5;
                    }
                    var num6 = this.oppositeSideComparer.Compare(edge, edge2);
                    if (num6 != 0) {
                        return num6;
                    }
                    var num7 = this.oppositeAdjustmentComparer.Compare(edge, edge2);
                    if (num7 != 0) {
                        return num7;
                    }
                    var num8 = this.oppositeAlignmentComparer.Compare(edge, edge2);
                    if (num8 != 0) {
                            return num8;
                    }
                    return 0;
                }
            }
        }
        /// <summary>
        /// Compares nodes by their position entry, looked up by raw index. With positions filled by
        /// CreateFromLayers, nodes in different layers can share a position value and then compare
        /// equal.
        /// </summary>
        internal sealed class PositionComparer : IComparer<Node> {
            internal readonly int[] positions;
            internal PositionComparer(int[] nodePositions) {
                positions = nodePositions;
            }
            public int Compare(Node first, Node second) {
                return W3.IEnumerableExtensions.Compare(positions[first.GetRawIndex()], positions[second.GetRawIndex()]);
            }
        }
        /// <summary>
        /// If either edge has the unknown side code (-2), the pair compares equal. Other codes
        /// compare numerically, so left (-1) precedes neither (0), which precedes right (1).
        /// </summary>
        internal sealed class UnknownSideNeutralComparer : IComparer<Edge> {
            internal readonly sbyte[] sides;
            internal UnknownSideNeutralComparer(sbyte[] sideByEdge) {
                sides = sideByEdge;
            }
            public int Compare(Edge first, Edge second) {
                sbyte num = sides[first.Index];
                sbyte num2 = sides[second.Index];
                if (num == -2 || num2 == -2) {
                    return 0;
                }
                return W3.IEnumerableExtensions.Compare(num, num2);
            }
        }
        /// <summary>
        /// The unknown side (-2) comes first, and the remaining codes follow in numeric order.
        /// </summary>
        private sealed class UnknownSideFirstComparer : IComparer<Edge> {
            internal readonly sbyte[] sides;
            internal UnknownSideFirstComparer(sbyte[] sideByEdge) {
                sides = sideByEdge;
            }
            public int Compare(Edge first, Edge second) {
                sbyte num = sides[first.Index];
                sbyte num2 = sides[second.Index];
                if (num == -2) {
                    if (num2 == -2) {
                        return 0;
                    }
                    return -1;
                }
                else {
                    if (num2 == -2) {
                        return 1;
                    }
                    return W3.IEnumerableExtensions.Compare(num, num2);
                }
            }
        }
        /// <summary>
        /// The unknown side (-2) comes last, after right (1). E.g. codes -2, 1, -1 sort as -1, 1,
        /// -2.
        /// </summary>
        private sealed class UnknownSideLastComparer : IComparer<Edge> {
            internal readonly sbyte[] sides;
            internal UnknownSideLastComparer(sbyte[] sideByEdge) {
                sides = sideByEdge;
            }
            public int Compare(Edge first, Edge second) {
                sbyte num = sides[first.Index];
                sbyte num2 = sides[second.Index];
                if (num == -2) {
                    if (num2 == -2) {
                        return 0;
                    }
                    return 1;
                }
                else {
                    if (num2 == -2) {
                        return -1;
                    }
                    return W3.IEnumerableExtensions.Compare(num, num2);
                }
            }
        }
        /// <summary>
        /// Two unknown ends are equal. A single unknown end is compared as code 0, so -2 against -1
        /// is positive and -2 against 0 is equal.
        /// </summary>
        internal sealed class UnknownSideCenterComparer : IComparer<Edge> {
            internal readonly sbyte[] sides;
            internal UnknownSideCenterComparer(sbyte[] sideByEdge) {
                sides = sideByEdge;
            }
            public int Compare(Edge first, Edge second) {
                sbyte num = sides[first.Index];
                sbyte num2 = sides[second.Index];
                if (num == -2) {
                    if (num2 == -2) {
                        return 0;
                    }
                    return W3.IEnumerableExtensions.Compare(0, num2);
                }
                else {
                    if (num2 == -2) {
                        return W3.IEnumerableExtensions.Compare(num, 0);
                    }
                    return W3.IEnumerableExtensions.Compare(num, num2);
                }
            }
        }
        /// <summary>
        /// Ranks of zero or less on either edge make the pair equal. Arrays allocated by
        /// CreateFromLayers start at 0 for ends that receive no rank.
        /// </summary>
        private sealed class UnsetAdjustmentNeutralComparer : IComparer<Edge> {
            internal readonly int[] adjustments;
            internal UnsetAdjustmentNeutralComparer(int[] adjustmentByEdge) {
                adjustments = adjustmentByEdge;
            }
            public int Compare(Edge first, Edge second) {
                int num = adjustments[first.Index];
                int num2 = adjustments[second.Index];
                if (num <= 0 || num2 <= 0) {
                    return 0;
                }
                return W3.IEnumerableExtensions.Compare(num, num2);
            }
        }
        /// <summary>
        /// Ends with rank zero or less come first, and ranked ends compare by rank.
        /// </summary>
        private sealed class UnsetAdjustmentFirstComparer : IComparer<Edge> {
            internal readonly int[] adjustments;
            internal UnsetAdjustmentFirstComparer(int[] adjustmentByEdge) {
                adjustments = adjustmentByEdge;
            }
            public int Compare(Edge first, Edge second) {
                int num = adjustments[first.Index];
                int num2 = adjustments[second.Index];
                if (num <= 0) {
                    if (num2 <= 0) {
                        return 0;
                    }
                    return -1;
                }
                else {
                    if (num2 <= 0) {
                        return 1;
                    }
                    return W3.IEnumerableExtensions.Compare(num, num2);
                }
            }
        }
        /// <summary>
        /// Ends with rank zero or less come last. E.g. ranks 0, 8, 4 sort as 4, 8, 0.
        /// </summary>
        private sealed class UnsetAdjustmentLastComparer : IComparer<Edge> {
            internal readonly int[] adjustments;
            internal UnsetAdjustmentLastComparer(int[] adjustmentByEdge) {
                adjustments = adjustmentByEdge;
            }
            public int Compare(Edge first, Edge second) {
                int num = adjustments[first.Index];
                int num2 = adjustments[second.Index];
                if (num <= 0) {
                    if (num2 <= 0) {
                        return 0;
                    }
                    return 1;
                }
                else {
                    if (num2 <= 0) {
                        return -1;
                    }
                    return W3.IEnumerableExtensions.Compare(num, num2);
                }
            }
        }
        /// <summary>
        /// Compares the integers returned by the alignment function. The null check fails fast with
        /// ArgumentNullException at construction.
        /// </summary>
        private sealed class AlignmentComparer : IComparer<Edge> {
            private readonly Func<Edge, int> alignmentPosition;
            internal AlignmentComparer(Func<Edge, int> position) {
                if (position == null) {
                    throw new ArgumentNullException("alignmentPosition");
                }
                alignmentPosition = position;
            }
            public int Compare(Edge first, Edge second) {
                return W3.IEnumerableExtensions.Compare(alignmentPosition(first), alignmentPosition(second));
            }
        }
        /// <summary>
        /// An alignment of 0 on either edge makes the pair equal, and other values compare
        /// numerically.
        /// </summary>
        private sealed class UnsetAlignmentNeutralComparer : IComparer<Edge> {
            private readonly Func<Edge, int> alignmentPosition;
            internal UnsetAlignmentNeutralComparer(Func<Edge, int> position) {
                alignmentPosition = position;
            }
            public int Compare(Edge first, Edge second) {
                int num = alignmentPosition(first);
                int num2 = alignmentPosition(second);
                if (num == 0 || num2 == 0) {
                    return 0;
                }
                return W3.IEnumerableExtensions.Compare(num, num2);
            }
        }
    
        /// <summary>
        /// Compares one offset coordinate at one port end, chosen by the two flags. Because the
        /// operands are swapped, larger offsets sort first. E.g. Y offsets 5 and -2 sort as 5, -2.
        /// </summary>
        private sealed class PortOffsetComparer : IComparer<Edge> {
            internal readonly bool forSource;
            internal readonly bool horizontal;
            internal LayoutGraph graph;
            internal PortOffsetComparer(LayoutGraph layoutGraph, bool sourceEnd, bool useX) {
                this.forSource = sourceEnd;
                this.graph = layoutGraph;
                this.horizontal = useX;
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = second;
                Edge edge2 = first;
                if (this.forSource) {
                    if (this.horizontal) {
                        return W3.IEnumerableExtensions.Compare(edge.SourcePortOffset.X, edge2.SourcePortOffset.X);
                    }
                    return W3.IEnumerableExtensions.Compare(edge.SourcePortOffset.Y, edge2.SourcePortOffset.Y);
                } else {
                    if (this.horizontal) {
                        return W3.IEnumerableExtensions.Compare(edge.TargetPortOffset.X, edge2.TargetPortOffset.X);
                    }
                    return W3.IEnumerableExtensions.Compare(edge.TargetPortOffset.Y, edge2.TargetPortOffset.Y);
                }
            }
        }
        /// <summary>
        /// Precomputes a float key per out-edge: the source node's position within its layer plus a
        /// fraction derived from the port. E.g. position 2 with a right port at Y = 50 gives 2 +
        /// 0.3 - 0.005 = 2.295. A left port at Y = 50 gives 2 - 0.3 + 0.005 = 1.705.
        /// </summary>
        internal sealed class SourcePortOrderComparer : IComparer<Edge> {
            private readonly float[] keys;
            public SourcePortOrderComparer(LayoutGraph layoutGraph, HierarchicalLayoutContext context) {
                this.keys = new float[layoutGraph.Edges.Count];
                var layers = context.Layers;
                // Positions restart at zero in each layer. Out-edges of nodes outside the layers
                // keep key 0.
                for (var li = 0; li < layers.Count; li++) {
                    var layer = layers[li];
                    var pos = 0;
                    for (var current = layer.Nodes.FirstCell; current != null; current = current.Next) {
                        var node = current.Info;
                        for (var edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                            var port = context.GetEdgeContext(edge).SelectedSourcePortCandidate;
                            float num;
                            PointD point3 = edge.SourcePortOffset;
                            // A missing or all-sides port uses the X fraction, the same as a port
                            // on neither left nor right.
                            if (port == null || port.IsOnAllSides) {
                                num = (float)(point3.X / 10000.0);
                            } else if (port.Side == PortSides.Left || port.Side == PortSides.Right) {
                                // On the right side a larger Y gives a smaller key, while on the
                                // left side a larger Y gives a larger key.
                                num = port.Side == PortSides.Right ? (0.3f - (float)(point3.Y / 10000.0)) : (-0.3f + (float)(point3.Y / 10000.0));
                            } else {
                                num = (float)(point3.X / 10000.0);
                            }
                            this.keys[edge.Index] = pos + num;
                        }
                        pos++;
                    }
                }
            }
            /// <summary>
            /// Plain float comparison of the precomputed keys, indexed by edge.Index.
            /// </summary>
            public int Compare(Edge first, Edge second) {
                return W3.IEnumerableExtensions.Compare(this.keys[first.Index], this.keys[second.Index]);
            }
        }
    
        /// <summary>
        /// Computes the same key as SourcePortOrderComparer on every call. The position comes from
        /// the source's node context, so the key reflects the context at comparison time.
        /// </summary>
        internal sealed class SourcePortKeyComparer : IComparer<Edge> {
            private readonly HierarchicalLayoutContext context;
            public SourcePortKeyComparer(HierarchicalLayoutContext layoutContext) {
                this.context = layoutContext;
            }
            internal float GetKey(Edge edge) {
                LayoutPortCandidate port = context.GetEdgeContext(edge).SelectedSourcePortCandidate;
                float num;
                PointD point3 = edge.SourcePortOffset;
                if (port == null || port.IsOnAllSides) {
                    num = (float)(point3.X / 10000.0);
                } else if (port.Side == PortSides.Left || port.Side == PortSides.Right) {
                    num = port.Side == PortSides.Right ? (0.3f - (float)(point3.Y / 10000.0)) : (-0.3f + (float)(point3.Y / 10000.0));
                } else {
                    num = (float)(point3.X / 10000.0);
                }
                // The node position is added to the fraction. E.g. position 4 and an X offset of
                // 2500 give 4.25.
                return (context.GetNodeContext(edge.Source).Position + num);
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                // Only the first edge's target is checked. If it is a group begin or group end
                // node, an edge whose source has that same type goes ahead for a group begin and
                // behind for a group end, relative to an edge whose source does not.
                if (context.GetNodeContext(edge.Target).Type == HierarchicalLayoutNodeType.GroupBegin || context.GetNodeContext(edge.Target).Type == HierarchicalLayoutNodeType.GroupEnd) {
                    bool groupStart = context.GetNodeContext(edge.Target).Type == HierarchicalLayoutNodeType.GroupBegin;
                    HierarchicalLayoutNodeType type = context.GetNodeContext(edge.Target).Type;
                    HierarchicalLayoutNodeContext firstContext = context.GetNodeContext(edge.Source);
                    HierarchicalLayoutNodeContext secondContext = context.GetNodeContext(edge2.Source);
                    if (type == firstContext.Type && type != secondContext.Type) {
                        return groupStart ? -1 : 1;
                    }
                    if (type != firstContext.Type && type == secondContext.Type) {
                        return groupStart ? 1 : -1;
                    }
                }
                // Otherwise, including when both sources or neither source has the type, the keys
                // decide.
                return W3.IEnumerableExtensions.Compare(GetKey(edge), GetKey(edge2));
            }
        }
        /// <summary>
        /// Precomputes a key per in-edge: the target node's layer position plus a port fraction,
        /// with the Y sign flipped compared with the source version. E.g. position 1 with a right
        /// port at Y = 100 gives 1 + 0.3 + 0.01 = 1.31.
        /// </summary>
        internal sealed class TargetPortOrderComparer : IComparer<Edge> {
            private readonly float[] keys;
            public TargetPortOrderComparer(LayoutGraph layoutGraph, HierarchicalLayoutContext context) {
                this.keys = new float[layoutGraph.Edges.Count];
                var layers = context.Layers;
                for (var li = 0; li < layers.Count; li++) {
                    var layer = layers[li];
                    var pos = 0;
                    for (var current = layer.Nodes.FirstCell; current != null; current = current.Next) {
                        var node = current.Info;
                        // In-edges are walked through NextLinked, and each key is stored under the
                        // edge's Index.
                        for (var inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked) {
                            LayoutPortCandidate port = context.GetEdgeContext(inEdge).SelectedTargetPortCandidate;
                            float num;
                            PointD point3 = inEdge.TargetPortOffset;
                            if (port == null || port.IsOnAllSides) {
                                num = (float)(point3.X / 10000.0);
                            } else if (port.Side == PortSides.Left || port.Side == PortSides.Right) {
                                // On the right side a larger Y raises the key, while on the left
                                // side a larger Y lowers it.
                                num = port.Side == PortSides.Right ? (0.3f + (float)(point3.Y / 10000.0)) : (-0.3f - (float)(point3.Y / 10000.0));
                            } else {
                                num = (float)(point3.X / 10000.0);
                            }
                            this.keys[inEdge.Index] = pos + num;
                        }
                        pos++;
                    }
                }
            }
            /// <summary>
            /// Plain float comparison of the precomputed target keys.
            /// </summary>
            public int Compare(Edge first, Edge second) {
                return W3.IEnumerableExtensions.Compare(this.keys[first.Index], this.keys[second.Index]);
            }
        }
    
        /// <summary>
        /// Target-end counterpart of SourcePortKeyComparer. It recomputes the key per call and
        /// takes the position from the target's node context.
        /// </summary>
        internal sealed class TargetPortKeyComparer : IComparer<Edge> {
            private readonly HierarchicalLayoutContext context;
            public TargetPortKeyComparer(HierarchicalLayoutContext layoutContext) {
                this.context = layoutContext;
            }
            internal float GetKey(Edge edge) {
                LayoutPortCandidate port = context.GetEdgeContext(edge).SelectedTargetPortCandidate;
                float num;
                PointD point3 = edge.TargetPortOffset;
                if (port == null || port.IsOnAllSides) {
                    num = (float)(point3.X / 10000.0);
                } else if (port.Side == PortSides.Left || port.Side == PortSides.Right) {
                    num = port.Side == PortSides.Right ? (0.3f + (float)(point3.Y / 10000.0)) : (-0.3f - (float)(point3.Y / 10000.0));
                } else {
                    num = (float)(point3.X / 10000.0);
                }
                return (context.GetNodeContext(edge.Target).Position + num);
            }
            public int Compare(Edge first, Edge second) {
                Edge edge = first;
                Edge edge2 = second;
                // Only the first edge's source decides whether the group rule runs. An edge whose
                // target matches that type goes behind for a group begin and ahead for a group
                // end, the reverse of the source version.
                if (context.GetNodeContext(edge.Source).Type == HierarchicalLayoutNodeType.GroupBegin || context.GetNodeContext(edge.Source).Type == HierarchicalLayoutNodeType.GroupEnd) {
                    bool groupStart = context.GetNodeContext(edge.Source).Type == HierarchicalLayoutNodeType.GroupBegin;
                    HierarchicalLayoutNodeType type = context.GetNodeContext(edge.Source).Type;
                    HierarchicalLayoutNodeContext firstContext = context.GetNodeContext(edge.Target);
                    HierarchicalLayoutNodeContext secondContext = context.GetNodeContext(edge2.Target);
                    if (type == firstContext.Type && type != secondContext.Type) {
                        return groupStart ? 1 : -1;
                    }
                    if (type != firstContext.Type && type == secondContext.Type) {
                        return groupStart ? -1 : 1;
                    }
                }
                // When the group rule does not decide, the target keys are compared as floats.
                return W3.IEnumerableExtensions.Compare(GetKey(edge), GetKey(edge2));
            }
        }
    }
}

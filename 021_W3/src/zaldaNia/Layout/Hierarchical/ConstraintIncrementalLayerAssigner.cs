/*
 * Assigns layers for a hierarchical layout while keeping ordering constraints, grid rows,
 * additional edge weights and any layers that already exist in the layout context. AssignLayers
 * first tries to hand the whole job to the wrapped core assigner. Otherwise it builds a separate
 * layerGraph in which each existing layer, each top, bottom or grid-row anchor and each newly
 * placed node is one node, and each edge carries a minimum length and a weight.
 * BuildConstraintGraph, ComputeInitialLayering, CreateEdgeConstraints and LayerConstraintGraph
 * must run in that order, because each one fills fields the next one reads. The resulting ranks
 * are normalized, may be shifted to match grid rows, and then become inserted layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{

    /// <summary>
    ///  Layers the given graph by using the incremental ordering constraints specified in the layout context for nodes or nodes and edges.
    /// </summary>
    public class ConstraintIncrementalLayerAssigner : ILayerAssigner
    {
        /// <summary>
        /// When true, HasSameLayerEdges always answers false. AssignLayers then skips the
        /// separation pass, so an input edge may end with both of its ends in one layer.
        /// </summary>
        public bool AllowSameLayerEdges
        {
            get
            {
                return allowSameLayerEdges;
            }
            set
            {
                allowSameLayerEdges = value;
            }
        }

        /// <summary>
        /// Time budget for the rank assignment. The default TimeSpan.MaxValue means no limit, and
        /// GetRemainingDuration passes it through unchanged. Zero is accepted; only negative values
        /// throw.
        /// </summary>
        public TimeSpan StopDuration
        {
            get
            {
                return stopDuration;
            }
            set
            {
                if (value.Ticks < 0)
                {
                    throw new ArgumentException("Negative stop duration");
                }
                stopDuration = value;
            }
        }


        /// <summary>
        /// Anchor node of layerGraph created by BuildConstraintGraph. Components are linked below
        /// it, its initial index is -1, and MergeNodes replaces it with the keeper when it is
        /// merged away.
        /// </summary>
        private Node topNode;

        /// <summary>
        /// Anchor node at the other end. It gets the index one past the largest initial layer, and
        /// MergeNodes may also replace it.
        /// </summary>
        private Node bottomNode;

        /// <summary>
        /// Nodes made by CreateDummyEdgeNode, one per constrained input edge whose ends share grid
        /// rows. Each is created with two out-edges, and SeparateSameLayerEdges reads their targets
        /// back as the edge's ends.
        /// </summary>
        private YList<Node> edgeDummyNodes;

        /// <summary>
        /// Optional marker for nodes to leave out. Marked nodes are hidden during layering and
        /// skipped in nodesToLayout and in the same-layer check; null means no node is left out.
        /// </summary>
        private IMapper<Node, bool> helperNodes;

        /// <summary>
        /// Zero-length edges from topNode or into bottomNode, plus the direct top-to-bottom edge
        /// when there is no multi-row grid. AlignComponentsWithGridRows removes them so that groups
        /// tied together only through the anchors fall apart into separate components.
        /// </summary>
        private List<Edge> outerRowEdges;

        /// <summary>
        /// Holds topNode, then one node per boundary between grid rows, then bottomNode. A member
        /// of grid row r hangs below rowNodes[r] and above rowNodes[r + 1].
        /// </summary>
        private Node[] rowNodes;

        private LayoutGraphLayerConstraints layerConstraints;

        /// <summary>
        /// True only when there are no ordering constraints and no grid data. If additional edge
        /// weights are also missing, AssignLayers skips the constraint graph entirely.
        /// </summary>
        private bool noLayerConstraints;

        /// <summary>
        /// Auxiliary graph whose nodes stand for groups of input nodes (see representedNodes) and
        /// whose edges carry minimumLengths and edgeWeights for RankAssignment.
        /// </summary>
        private LayoutGraph layerGraph;

        /// <summary>
        /// Weight given to RankAssignment for each layerGraph edge. Anchoring edges to row, top and
        /// bottom nodes use 0.
        /// </summary>
        private IMapper<Edge, int> edgeWeights;

        /// <summary>
        /// Minimum rank difference for each layerGraph edge. Steps between existing layers use 2,
        /// so a node can get a rank strictly between two neighbouring existing layers. A value of 0
        /// lets both ends share a rank.
        /// </summary>
        private IMapper<Edge, int> minimumLengths;

        /// <summary>
        /// Lists the input nodes each layerGraph node stands for. Anchors start with empty lists,
        /// and row nodes and edge dummy nodes have none, which is why readers check for null.
        /// </summary>
        private IMapper<Node, YList<Node>> representedNodes;

        /// <summary>
        /// First layering of layerGraph nodes, from ComputeInitialLayering. AddEdgeConstraint uses
        /// it to choose the direction of edges whose ends share rows.
        /// </summary>
        private IMapper<Node, int> initialLayerIndex;

        /// <summary>
        /// Maps an input node to the layerGraph node that stands for it. Existing-layer nodes are
        /// filled up front; all other nodes are filled lazily by GetRepresentative.
        /// </summary>
        private IMapper<Node, Node> representatives;

        /// <summary>
        /// Optional per-edge weights from the context. When this is null, GetEdgeWeight gives every
        /// edge weight 1.
        /// </summary>
        private IMapper<Edge, double> additionalEdgeWeights;

        /// <summary>
        /// Weight put on the edges of dummy nodes. It accumulates 10, every accepted Before
        /// constraint weight and every constrained input edge weight, so it exceeds all of them
        /// together.
        /// </summary>
        private int dummyEdgeWeight;

        /// <summary>
        /// Input edges touching a node to lay out whose representatives lay in different components
        /// of layerGraph before any input edge was copied in.
        /// </summary>
        private YList<Edge> crossComponentEdges;

        /// <summary>
        /// Input edges touching a node to lay out whose representatives lay in the same component
        /// before the copies were added.
        /// </summary>
        private YList<Edge> innerComponentEdges;

        /// <summary>
        /// Maps each edge dummy node to the input edge it models.
        /// </summary>
        private IMapper<Node, Edge> dummyNodeEdges;

        private DateTime startTime;

        private bool allowSameLayerEdges;

        /// <summary>
        /// MaxValue is the marker GetRemainingDuration treats as unlimited.
        /// </summary>
        private TimeSpan stopDuration = TimeSpan.MaxValue;

        private readonly ILayerAssigner coreAssigner;

        /// <summary>
        /// Key under which ComputeInitialLayering registers, on layerGraph, the input edge each
        /// copied edge was made from.
        /// </summary>
        [NotNull]
        private static readonly EdgeDataKey<Edge> OriginalEdgeDataKey = bXdP.yXWb;

        /// <summary>
        /// Public key for optional double weights per edge. Its presence forces the constraint
        /// path. Each value is truncated toward zero and floored at 0 before it is used as a
        /// weight.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<double> AdditionalEdgeWeightDataKey = bXdP.mXWK;

        /// <summary>
        /// Rejects a null core assigner. helperNodes starts as null, meaning no node is left out.
        /// </summary>
        public ConstraintIncrementalLayerAssigner([NotNull] ILayerAssigner coreLayerAssigner)
        {
            helperNodes = null;
            if (coreLayerAssigner == null)
            {
                throw new ArgumentException("Core layerer must not be null!");
            }
            coreAssigner = coreLayerAssigner;
        }

        /// <summary>
        /// Returns the core assigner passed to the constructor; every delegation below goes through
        /// it.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal ILayerAssigner X7dx()
        {
            return coreAssigner;
        }

        /// <summary>
        /// Gives the helper-node marker that AssignLayers reads at call time.
        /// </summary>
        internal IMapper<Node, bool> xgzs()
        {
            return helperNodes;
        }

        /// <summary>
        /// Replaces the helper-node marker; null means every node takes part.
        /// </summary>
        internal void Kgz6(IMapper<Node, bool> a)
        {
            helperNodes = a;
        }

        /// <summary>
        ///  Lays out the given graph accordingly to the ordering constraints specified in the layout context for nodes or nodes and edges.
        /// </summary>
        /// <param name="graph"> the input graph where layer is written and without class nodes.
        ///  </param>
        /// <param name="layoutContext"> context information about the layout. Beside main classes this context holds information
        ///  about a existing layer constraints for nodes or nodes and edges.
        ///  </param>
        public virtual void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // Records the start time so GetRemainingDuration can subtract the elapsed time from
            // StopDuration.
            startTime = TimeLimitClock.Start();
            // Graphs with multiple directed edges go entirely to GivenLayersLayouter, which wraps
            // the core assigner. The constraint graph below is never built for them.
            if (HierarchicalLayoutCore.ContainsMultipleDirectedEdges(graph))
            {
                IMapper<Edge, double> additionalWeights = graph.Context.GetItemData(AdditionalEdgeWeightDataKey);
                W3.GivenLayersLayouter componentAssigner = new W3.GivenLayersLayouter(X7dx());
                componentAssigner.SetIgnoredNodes(helperNodes);
                componentAssigner.SetSplitEdgeWeights(additionalWeights);
                // Without grid data, a component-splitting core assigner temporarily gets
                // componentAssigner as its per-component assigner, and componentAssigner gets the
                // old one, so each component passes through both. The old assigner is put back
                // after the call.
                bool noGrid = !HasGridData(graph);
                if (noGrid && X7dx() is AspectRatioComponentLayerAssigner aspectRatioAssigner)
                {
                    ILayerAssigner singleComponentAssigner = aspectRatioAssigner.SingleComponentLayerAssigner;
                    aspectRatioAssigner.SingleComponentLayerAssigner = componentAssigner;
                    componentAssigner.SetSingleComponentAssigner(singleComponentAssigner);
                    X7dx().AssignLayers(graph, layoutContext);
                    aspectRatioAssigner.SingleComponentLayerAssigner = singleComponentAssigner;
                    return;
                }
                // The same swap, for a MultiComponentLayerAssigner core.
                if (noGrid && X7dx() is MultiComponentLayerAssigner multiComponentAssigner)
                {
                    ILayerAssigner singleComponentAssigner = multiComponentAssigner.SingleComponentLayerAssigner;
                    multiComponentAssigner.SingleComponentLayerAssigner = componentAssigner;
                    componentAssigner.SetSingleComponentAssigner(singleComponentAssigner);
                    X7dx().AssignLayers(graph, layoutContext);
                    multiComponentAssigner.SingleComponentLayerAssigner = singleComponentAssigner;
                    return;
                }
                // With grid data, or with any other core assigner, componentAssigner lays out the
                // whole graph itself.
                componentAssigner.AssignLayers(graph, layoutContext);
                return;
            }

            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
            // An empty layer list means layering from scratch. Otherwise the existing layers stay
            // and only incremental nodes are added to them.
            bool createLayers = layers.Count == 0;
            List<Node> nodesToLayout = new List<Node>(64);
            IMapper<Node, bool> isNodeToLayout;
            if (createLayers)
            {
                // From scratch, every node not marked as a helper is to be laid out, and
                // isNodeToLayout records the choice for each node.
                isNodeToLayout = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
                foreach (Node n in graph.Nodes)
                {
                    if (helperNodes == null || !helperNodes[n])
                    {
                        nodesToLayout.Add(n);
                        isNodeToLayout[n] = true;
                    }
                    else
                    {
                        isNodeToLayout[n] = false;
                    }
                }
                // This shortcut needs a layout grid whose row order the core layering already
                // follows. Without a grid, the same delegation still happens further down when
                // there are no constraints or weights.
                if (nodesToLayout.Count == graph.Nodes.Count && graph.Context.GetItemData(AdditionalEdgeWeightDataKey) == null && IsCoreLayeringCompatibleWithGrid(graph, X7dx()))
                {
                    AssignWithCoreAssigner(graph, layoutContext);
                    return;
                }
            }
            else
            {
                // An explicitly set incremental map wins over the context data. With neither,
                // there is nothing to add and the existing layers are left unchanged.
                isNodeToLayout = incrementalNodes ?? graph.Context.GetItemData(HierarchicalLayoutCore.IncrementalNodesDataKey);
                if (isNodeToLayout != null)
                {
                    foreach (Node n in graph.Nodes)
                    {
                        if (isNodeToLayout[n])
                        {
                            nodesToLayout.Add(n);
                        }
                    }
                }
                else
                {
                    return;
                }
            }

            // Ordering constraints are only read from this view. BuildConstraintGraph asks it for
            // each node's constraints and their other nodes.
            layerConstraints = LayoutGraphLayerConstraints.CreateReadonlyView(graph);
            noLayerConstraints = layerConstraints.IsEmpty && !HasGridData(graph);

            // build super structure
            // each layer is represented by a node
            // ordering constraints are modeled as arcs between layer nodes
            layerGraph = new LayoutGraph();
            layerGraph.Context.LayoutAbortController = graph.Context.LayoutAbortController;
            additionalEdgeWeights = graph.Context.GetItemData(AdditionalEdgeWeightDataKey);
            representatives = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            representedNodes = layerGraph.CreateNodeDataMap<YList<Node>>();
            // Reset because the field accumulates within one call, in both BuildConstraintGraph
            // and CreateEdgeConstraints.
            dummyEdgeWeight = 0;
            edgeWeights = layerGraph.CreateEdgeDataMap<int>();
            minimumLengths = layerGraph.CreateEdgeDataMap<int>();
            // layerNodes[i] will stand for existing layer i in layerGraph.
            Node[] layerNodes = new Node[layers.Count];
            IMapper<Node, LayerPosition> layerPositions = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayerPosition>();
            IMapper<Edge, bool> isLayerChainEdge = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            // Each existing layer becomes one layerGraph node that represents all its members.
            // Consecutive layer nodes are chained so that their order survives the rank
            // assignment.
            for (int layerIdx = 0; layerIdx < layerNodes.Length; layerIdx++)
            {
                Node layerNode = layerGraph.CreateNode(null);
                layerNodes[layerIdx] = layerNode;
                // every node of an existing layer is associated with the layer node
                int inDegreeSum = 0;
                for (ListCell<Node> cell = layers[layerIdx].Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node n = cell.Info;
                    // Sums the input in-degrees of the layer's members for the weight of the chain
                    // arc into this layer. For example, members with in-degrees 2, 0 and 1 give
                    // weight 3.
                    inDegreeSum += n.InDegree;
                    representatives[n] = layerNode;
                    // assign layer position whether this is the very first layer or last layer or inner-layer
                    if (layerNodes.Length == 1)
                    {
                        layerPositions[n] = LayerPosition.K7ol;
                    }
                    else if (layerIdx == 0)
                    {
                        layerPositions[n] = LayerPosition.W7oY;
                    }
                    else if (layerIdx == layerNodes.Length - 1)
                    {
                        layerPositions[n] = LayerPosition.H7o1;
                    }
                    else
                    {
                        layerPositions[n] = LayerPosition.N7o3;
                    }
                }

                representedNodes[layerNode] = new YList<Node>(layers[layerIdx].Nodes);
                if (layerIdx > 0)
                {
                    Node previousLayerNode = layerNodes[layerIdx - 1];
                    Edge layerArc = layerGraph.CreateEdge(previousLayerNode, layerNode);

                    // mark edge of layer chain
                    isLayerChainEdge[layerArc] = true;

                    // the weight is the number of incoming edges of the layer
                    edgeWeights[layerArc] = inDegreeSum;

                    // Length 2 keeps existing layers apart and leaves a rank between them for
                    // nodes placed between two existing layers.
                    minimumLengths[layerArc] = 2;
                }
            }

            // The constraint graph, with its anchors, row nodes and constraint edges, is only
            // built when there are constraints, grid data or additional weights.
            if (!noLayerConstraints || additionalEdgeWeights != null)
            {
                BuildConstraintGraph(graph, layerPositions, isLayerChainEdge);
            }
            // Helper nodes stay hidden for the rest of the call, and both exits below unhide them
            // again.
            LayoutGraphHider graphHider = new LayoutGraphHider(graph);
            if (helperNodes != null)
            {
                foreach (Node n in graph.Nodes)
                {
                    if (helperNodes[n])
                    {
                        graphHider.Hide(n);
                    }
                }
            }

            // Without constraints or weights, a from-scratch run or an empty incremental run uses
            // the core assigner. Otherwise V700 places the incremental nodes into the existing
            // layers.
            if (noLayerConstraints && additionalEdgeWeights == null)
            {
                if (CollectionOps.IsNullOrEmpty(nodesToLayout) | createLayers)
                {
                    AssignWithCoreAssigner(graph, layoutContext);
                }
                else
                {
                    V700 fallbackAssigner = new V700();
                    fallbackAssigner.AssignLayers(graph, layoutContext);
                }
                graphHider.UnhideAll();
                return;
            }

            // Order matters here. ComputeInitialLayering needs the anchors and fills
            // initialLayerIndex and the inner and cross edge lists that CreateEdgeConstraints
            // reads. dummyNodeEdges must exist before CreateEdgeConstraints writes to it.
            ComputeInitialLayering(graph, isNodeToLayout);
            dummyNodeEdges = zaldaNia.Utils.Mappers.CreateMapper<Node, Edge>();
            CreateEdgeConstraints(graph);
            // tempIdMap receives the normalized layer index of every non-helper input node.
            IMapper<Node, int> tempIdMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            LayerConstraintGraph(graph, tempIdMap, helperNodes);
            // If an input edge still joins two nodes of one layer, the edge dummy nodes are
            // swapped for direct edges that demand distance. The ranks are then computed once
            // more, and that result is not checked again.
            if (HasSameLayerEdges(graph, tempIdMap, helperNodes))
            {
                SeparateSameLayerEdges(tempIdMap);
                LayerConstraintGraph(graph, tempIdMap, helperNodes);
            }

            // Shifts whole components toward the first layer of their grid row before the indexes
            // are turned into layers.
            AlignComponentsWithGridRows(graph, tempIdMap);

            int newLayersCount = 0;

            // create missing layers in front of the existing layers
            for (int i = 0; i < layerNodes.Length; i++)
            {
                Node aNode = representedNodes[layerNodes[i]].First;
                for (int j = tempIdMap[aNode]; j > newLayersCount; newLayersCount++)
                {
                    layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, newLayersCount);
                }
                newLayersCount++;
            }

            // finally add nodes to the layers
            foreach (Node n in nodesToLayout)
            {
                int aId = tempIdMap[n];
                while (aId >= layers.Count)
                {
                    layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, layers.Count);
                }
                HierarchicalLayoutLayer layer = layers[aId];
                layer.Add(n);
            }

            graphHider.UnhideAll();
        }

        /// <summary>
        /// True when the per-node ordering-constraint data map exists and at least one node has an
        /// entry in it.
        /// </summary>
        private static bool HasNodeGridInformation(LayoutGraph layoutGraph)
        {
            IMapper<Node, OrderingConstraintElement> gridInformation = layoutGraph.Context.GetItemData(W3.LayoutDataKeys.HierarchicalLayerConstraintsDataKey);
            return gridInformation != null && layoutGraph.Nodes.Any(node => gridInformation[node] != null);
        }

        /// <summary>
        /// MaxValue passes through to mean unlimited. Otherwise the rest of the budget is returned,
        /// clamped at zero; for example, a 5 s budget after 7 s gives zero.
        /// </summary>
        private TimeSpan GetRemainingDuration()
        {
            if (stopDuration == TimeSpan.MaxValue)
            {
                return stopDuration;
            }
            var result = stopDuration - TimeLimitClock.Elapsed(startTime);
            return result < TimeSpan.Zero ? TimeSpan.Zero : result;
        }

        /// <summary>
        ///  Reorganize the computed layer to respect the grid structure in such a way that all nodes are associated with their
        ///  simple grid cells or with the left or the right grid cell if they span them.
        /// </summary>
        /// <param name="graph"> </param>
        /// <param name="layerIndex"> </param>
        private void AlignComponentsWithGridRows(LayoutGraph graph, IMapper<Node, int> layerIndex)
        {
            // aMapper may be null, in which case no row is read and only row 0 gets a first layer.
            IMapper<Node, LayoutGrid.CellDescriptor> aMapper = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            // There is nothing to realign when BuildConstraintGraph has not run.
            if (outerRowEdges == null)
            {
                return;
            }
            if (rowNodes == null || rowNodes.Length < 2)
            {
                return;
            }

            // remove dummy edges and row nodes
            foreach (Edge dummyEdge in outerRowEdges)
            {
                if (layerGraph.Contains(dummyEdge))
                {
                    layerGraph.Remove(dummyEdge);
                }
            }
            for (int r = 1; r < rowNodes.Length - 1; r++)
            {
                layerGraph.Remove(rowNodes[r]);
            }

            // determine components of the layer graph
            YList<Node>[] components = W3.GraphConnectivity.FindConnectedComponents(layerGraph, null);

            // determine the represented nodes of each component
            YList<Node>[] componentsOriginalNodes = new YList<Node>[components.Length];
            for (int c = 0; c < components.Length; c++)
            {
                var component = components[c];
                componentsOriginalNodes[c] = new YList<Node>();
                foreach (Node n in component)
                {
                    // Row nodes and dummy nodes represent no input nodes, so only real members are
                    // collected for each component.
                    YList<Node> members = representedNodes[n];
                    if (members != null)
                    {
                        componentsOriginalNodes[c].AddAll(members);
                    }
                }
            }

            // determine the first layer of each grid row
            int[] gridRowToLayer = new int[rowNodes.Length - 1];
            for (int i = 0; i < gridRowToLayer.Length; i++)
            {
                gridRowToLayer[i] = int.MaxValue;
            }
            int maxLayerIndex = 0;
            foreach (Node n in graph.Nodes)
            {
                int layer = layerIndex[n];
                maxLayerIndex = Math.Max(maxLayerIndex, layer);
                LayoutGrid.CellDescriptor cell = aMapper?[n];
                if (cell != null && !cell.IsDynamic && cell.Row != null && cell.Row.Index >= 0)
                {
                    gridRowToLayer[cell.Row.Index] = Math.Min(gridRowToLayer[cell.Row.Index], layer);
                }
            }
            // Row 0 always starts at layer 0, even when its first fixed node lies lower.
            gridRowToLayer[0] = 0;
            // Maps each layer to the last row whose first layer is at or before it, skipping rows
            // without fixed nodes. For example, first layers [0, 3, MaxValue, 5] with a maximum
            // layer of 6 give rows 0,0,0,1,1,3,3 for layers 0 to 6.
            int[] layerToGridRow = new int[maxLayerIndex + 1];
            int lastLayer = -1;
            int gridRow = 0;
            for (int i = 0; i < gridRowToLayer.Length; i++)
            {
                int firstLayer = gridRowToLayer[i];
                if (firstLayer != int.MaxValue)
                {
                    for (int l = lastLayer + 1; l < firstLayer; l++)
                    {
                        layerToGridRow[l] = gridRow;
                    }
                    gridRow = i;
                    lastLayer = firstLayer - 1;
                }
            }
            for (int l = lastLayer + 1; l < layerToGridRow.Length; l++)
            {
                layerToGridRow[l] = gridRow;
            }

            // snap component to corresponding grid row
            for (int c = 0; c < components.Length; c++)
            {
                YList<Node> componentNodes = componentsOriginalNodes[c];
                if (componentNodes.Count == 0)
                {
                    continue;
                }
                int minimumLayerIndex = layerIndex[componentNodes.First];
                int oldGridRow = layerToGridRow[minimumLayerIndex];
                bool spansRows = false;
                foreach (Node n in componentNodes)
                {
                    int layer = layerIndex[n];
                    if (layerToGridRow[layer] != oldGridRow)
                    {
                        spansRows = true;
                        break;
                    }
                    minimumLayerIndex = Math.Min(minimumLayerIndex, layer);
                }
                if (spansRows)
                {
                    continue;
                }

                // determine layer shift without destroying ordering constraints
                int layerShift = minimumLayerIndex - gridRowToLayer[oldGridRow];
                if (layerShift > 0)
                {
                    foreach (Node n in componentNodes)
                    {
                        layerIndex[n] = layerIndex[n] - layerShift;
                    }
                }
            }
        }

        /// <summary>
        /// Edges with a helper node at either end are ignored. The first remaining edge whose ends
        /// share a layer index answers true.
        /// </summary>
        private bool HasSameLayerEdges(LayoutGraph graph, IMapper<Node, int> layerIndex, IMapper<Node, bool> isHelperNode)
        {
            if (AllowSameLayerEdges)
            {
                return false;
            }
            foreach (Edge edge in graph.Edges)
            {
                if (isHelperNode == null || (!isHelperNode[edge.Source] && !isHelperNode[edge.Target]))
                {
                    if (layerIndex[edge.Source] == layerIndex[edge.Target])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the edge constraints from the layering just computed. Every edge dummy node is
        /// removed, and each input edge becomes a direct edge from the lower to the higher index
        /// with a minimum length of twice their current difference. Ends that share a layer get an
        /// edge along a topological order with length 2, so the next rank assignment separates
        /// them.
        /// </summary>
        private void SeparateSameLayerEdges(IMapper<Node, int> layerIndex)
        {
            YList<Node> tempList = new YList<Node>();
            DefaultingHashMap<Node, Node> tempSource = new DefaultingHashMap<Node, Node>();
            DefaultingHashMap<Node, Node> tempTarget = new DefaultingHashMap<Node, Node>();

            // The two neighbours of each dummy node are the layerGraph ends of its input edge, and
            // they are saved before the dummy nodes are removed.
            foreach (Node v in edgeDummyNodes)
            {
                ICursor<Node> c = v.GetNeighborCursor();
                Node source = c.Current;
                c.Next();
                Node target = c.Current;
                tempSource[v] = source;
                tempTarget[v] = target;
            }
            foreach (Node v in edgeDummyNodes)
            {
                layerGraph.Remove(v);
            }
            // dummyIndex is built from outerRowEdges. An existing edge for which its JYr check
            // holds is left unchanged, and a separate new edge is created instead.
            FYu<Edge> dummyIndex = new FYu<Edge>(outerRowEdges);

            foreach (Node dummyEdgeNode in edgeDummyNodes)
            {
                Node sourceLayoutNode = tempSource[dummyEdgeNode];
                Node targetLayoutNode = tempTarget[dummyEdgeNode];
                // The current layer of a layerGraph node is read through its first represented
                // input node.
                int sourceIndex = layerIndex[representedNodes[sourceLayoutNode].First];
                int targetIndex = layerIndex[representedNodes[targetLayoutNode].First];
                // Input edges inside one representative need no constraint, as in
                // AddEdgeConstraint.
                if (sourceLayoutNode != targetLayoutNode)
                {
                    // Pairs that share a layer are decided later, once the order of the graph with
                    // all other edges is known.
                    if (sourceIndex == targetIndex)
                    {
                        tempList.Add(dummyEdgeNode);
                    }
                    else if (sourceIndex < targetIndex)
                    {
                        Edge forwardEdge = sourceLayoutNode.GetEdgeTo(targetLayoutNode);
                        if (forwardEdge == null || dummyIndex.JYr(forwardEdge))
                        {
                            forwardEdge = layerGraph.CreateEdge(sourceLayoutNode, targetLayoutNode);
                            // Two per layer of current difference keeps at least the present
                            // spacing; for example, indexes 1 and 4 give a minimum length of 6.
                            minimumLengths[forwardEdge] = 2 * (targetIndex - sourceIndex);
                            edgeWeights[forwardEdge] = 1;
                        }
                        else
                        {
                            // An existing edge keeps the stronger of the two requirements.
                            minimumLengths[forwardEdge] = Math.Max(minimumLengths[forwardEdge], 2 * (targetIndex - sourceIndex));
                            edgeWeights[forwardEdge] = Math.Max(edgeWeights[forwardEdge], 1);
                        }
                    }
                    else
                    {
                        Edge backwardEdge = targetLayoutNode.GetEdgeTo(sourceLayoutNode);
                        if (backwardEdge == null || dummyIndex.JYr(backwardEdge))
                        {
                            backwardEdge = layerGraph.CreateEdge(targetLayoutNode, sourceLayoutNode);
                            minimumLengths[backwardEdge] = 2 * (sourceIndex - targetIndex);
                            edgeWeights[backwardEdge] = 1;
                        }
                        else
                        {
                            minimumLengths[backwardEdge] = Math.Max(minimumLengths[backwardEdge], 2 * (sourceIndex - targetIndex));
                            edgeWeights[backwardEdge] = Math.Max(edgeWeights[backwardEdge], 1);
                        }
                    }
                }
            }

            IMapper<Node, int> subComponentLabelMapper = layerGraph.CreateNodeDataMap<int>();
            // Despite its name, the map here holds each node's position in a topological order of
            // layerGraph. An edge from an earlier to a later position cannot create a cycle, and
            // each edge added below keeps that order valid.
            W3.TopologicalSorting.StoreListOrder(W3.TopologicalSorting.SortTopologically(layerGraph), subComponentLabelMapper);

            foreach (Node n in tempList)
            {
                Node sourceNode = tempSource[n];
                int sourceSubComponentId = subComponentLabelMapper[sourceNode];
                Node targetNode = tempTarget[n];
                int targetSubComponentId = subComponentLabelMapper[targetNode];
                if (sourceSubComponentId <= targetSubComponentId)
                {
                    Edge edge = sourceNode.GetEdgeTo(targetNode);
                    if (edge == null || dummyIndex.JYr(edge))
                    {
                        edge = layerGraph.CreateEdge(sourceNode, targetNode);
                        minimumLengths[edge] = 2;
                        edgeWeights[edge] = 1;
                    }
                    else
                    {
                        minimumLengths[edge] = Math.Max(minimumLengths[edge], 2);
                    }
                }
                else
                {
                    Edge reversedEdge = targetNode.GetEdgeTo(sourceNode);
                    if (reversedEdge == null || dummyIndex.JYr(reversedEdge))
                    {
                        reversedEdge = layerGraph.CreateEdge(targetNode, sourceNode);
                        minimumLengths[reversedEdge] = 2;
                        edgeWeights[reversedEdge] = 1;
                    }
                    else
                    {
                        minimumLengths[reversedEdge] = Math.Max(minimumLengths[reversedEdge], 2);
                    }
                }
            }

            layerGraph.DisposeDataMap(subComponentLabelMapper);
        }

        /// <summary>
        /// Removes edges from g until it is acyclic and returns them; self-loops are always
        /// removed. With unequal priorities, every edge on a found cycle loses the cycle's smallest
        /// priority and edges that reach 0 are cut, so low priorities go first. For example, a
        /// cycle with priorities 1, 5 and 5 cuts the edge of priority 1 and leaves the others at 4.
        /// Cut edges are then reinserted, highest priority first, unless they would close a cycle
        /// again.
        /// </summary>
        internal static YList<Edge> g7dW(LayoutGraph g, IMapper<Edge, int> givenEdge2Priority)
        {
            YList<Edge> backEdges = new YList<Edge>();
            if (LayoutGraphAlgorithms.IsAcyclic(g))
            {
                return backEdges;
            }

            // Without given priorities every edge weighs 1, which makes the priorities equal and
            // cuts every edge of each found cycle.
            IMapper<Edge, int> e2p = givenEdge2Priority ?? Mappers.FromConstant<Edge, int>(1);

            // check if all edges have the same priority
            bool differentPriorities = false;
            IMapper<Edge, int> edge2Priority = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
            int firstPriority = e2p[g.Edges.First];
            foreach (Edge e in g.Edges)
            {
                if (e.SelfLoop)
                {
                    backEdges.Add(e);
                    g.Remove(e);
                }

                var priority = e2p[e];
                edge2Priority[e] = priority;
                if (priority != firstPriority)
                {
                    differentPriorities = true;
                }
            }

            // A node of degree at most one cannot lie on a directed cycle, so it is hidden to
            // shrink the search. As edges are cut, hider hides more such nodes among the cut
            // edges' sources.
            LayoutGraphHider graphHider = new LayoutGraphHider(g);
            foreach (Node n in g.Nodes)
            {
                if (n.Degree <= 1)
                {
                    graphHider.Hide(n);
                }
            }
            int priorityCounter = 1;
            YList<Edge> removedEdges = new YList<Edge>();
            LayoutGraphHider hider = new LayoutGraphHider(g);
            YList<Edge> outEdges;
            while ((outEdges = FeedbackEdgeSet.FindCycle(g, true)).tRP != 0)
            {
                int currentPrio;
                if (differentPriorities)
                {
                    currentPrio = int.MaxValue;
                    foreach (Edge e in outEdges)
                    {
                        int prio = edge2Priority[e];
                        if (prio < currentPrio)
                        {
                            currentPrio = prio;
                        }
                    }
                }
                else
                {
                    currentPrio = priorityCounter;
                }
                {
                    YList<Node> outSrcNodes = new YList<Node>();
                    foreach (Edge e in outEdges)
                    {
                        outSrcNodes.Add(e.Source);
                        if (differentPriorities)
                        {
                            // Each edge on the cycle pays the cycle's minimum priority, so at
                            // least one edge reaches 0 and is cut, and every round removes an
                            // edge.
                            int newPriority = edge2Priority[e] - currentPrio;
                            edge2Priority[e] = newPriority;
                            if (newPriority == 0)
                            {
                                removedEdges.Add(e);
                                g.Remove(e);
                            }
                        }
                        else
                        {
                            removedEdges.Add(e);
                            g.Remove(e);
                        }
                    }
                    foreach (Node n in outSrcNodes)
                    {
                        if (n.Degree <= 1)
                        {
                            hider.Hide(n);
                        }
                    }
                }
            }
            hider.UnhideAll();

            // Edges are reinserted by decreasing original priority, so the most important cut
            // edges get the first chance to return.
            if (differentPriorities)
            {
                // reversed order
                removedEdges.Sort((o1, o2) => -W3.IEnumerableExtensions.Compare(e2p[o1], e2p[o2]));
            }

            // order before we add the back edges
            int[] orderMapper = new int[g.Nodes.Count];
            W3.TopologicalSorting.IsAcyclic(g, orderMapper);
            foreach (Edge e in removedEdges)
            {
                g.Reinsert(e);
                // An edge that points forward in the current order cannot close a cycle. A
                // backward edge stays only if no path leads from its target to its source, and the
                // order is then recomputed.
                if (orderMapper[e.Source.Index] > orderMapper[e.Target.Index])
                {
                    if (PathExists(e.Target, e.Source, orderMapper))
                    {
                        // do not close a cycle
                        g.Remove(e);
                        backEdges.Add(e);
                    }
                    else
                    {
                        W3.TopologicalSorting.IsAcyclic(g, orderMapper);
                    }
                }
            }

            graphHider.UnhideAll();
            return backEdges;
        }

        /// <summary>
        /// Depth-first search from 'from' that only follows nodes ordered before 'to'. In a
        /// topological order, every inner node of a path to 'to' comes before it, so the other
        /// nodes are pruned. Equal nodes count as a path.
        /// </summary>
        private static bool PathExists(Node from, Node to, int[] orderMapper)
        {
            if (from == to)
            {
                return true;
            }

            int toOrder = orderMapper[to.Index];
            YList<Node> stack = new YList<Node>(from);
            FYu<Node> visitedNodes = new FYu<Node>();
            visitedNodes.hYP(from);
            while (stack.tRP != 0)
            {
                // while we have a node to visit
                foreach (Node successor in stack.Pop().Successors)
                {
                    if (successor == to)
                    {
                        // there is a path from 'from' to 'to'
                        return true;
                    }
                    if (orderMapper[successor.Index] < toOrder && !visitedNodes.JYr(successor))
                    {
                        // successors with smaller order need to be examined
                        visitedNodes.hYP(successor);
                        stack.Add(successor);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The total is raised by 10 plus every edge weight before any dummy node is created, so
        /// all dummy nodes share the final value. For example, a Before constraint of weight 2 and
        /// three edges of weight 1 give 2 + 10 + 3 = 15.
        /// </summary>
        private void CreateEdgeConstraints(LayoutGraph graph)
        {
            edgeDummyNodes = new YList<Node>();
            dummyEdgeWeight += 10;

            foreach (Edge innerEdge in innerComponentEdges)
            {
                dummyEdgeWeight += GetEdgeWeight(innerEdge);
            }
            foreach (Edge crossEdge in crossComponentEdges)
            {
                dummyEdgeWeight += GetEdgeWeight(crossEdge);
            }
            foreach (Edge innerEdge in innerComponentEdges)
            {
                AddEdgeConstraint(innerEdge, graph);
            }
            foreach (Edge crossEdge in crossComponentEdges)
            {
                AddEdgeConstraint(crossEdge, graph);
            }
        }

        /// <summary>
        /// Input edges inside one representative add nothing. The others become a direct edge when
        /// their row ranges are disjoint, or a dummy node when the ranges overlap.
        /// </summary>
        private void AddEdgeConstraint(Edge rEdge, LayoutGraph graph)
        {
            Node source = representatives[rEdge.Source];
            Node target = representatives[rEdge.Target];
            if (source == target)
            {
                return;
            }

            RowColumn sourceInfo = RowColumn.GetRowColumn(rEdge.Source, graph);
            RowColumn targetInfo = RowColumn.GetRowColumn(rEdge.Target, graph);
            // With disjoint row ranges, the edge points from the end in lower-numbered rows to the
            // other end, with length 2. For example, a source in rows 3 to 4 and a target in rows
            // 0 to 1 give an edge from target to source.
            if (sourceInfo.GetMinRow() > targetInfo.GetMaxRow() || targetInfo.GetMinRow() > sourceInfo.GetMaxRow())
            {
                Edge dummyEdge;
                if (sourceInfo.GetMinRow() > targetInfo.GetMaxRow())
                {
                    // reverse direction
                    dummyEdge = layerGraph.CreateEdge(target, source);
                }
                else
                {
                    dummyEdge = layerGraph.CreateEdge(source, target);
                }
                int weight = GetEdgeWeight(rEdge);
                edgeWeights[dummyEdge] = weight;
                minimumLengths[dummyEdge] = 2;
            }
            else
            {
                int sourceIndex = initialLayerIndex[source];
                int targetIndex = initialLayerIndex[target];
                if (sourceIndex < targetIndex)
                {
                    CreateDummyEdgeNode(source, target, rEdge, false);
                }
                else if (sourceIndex == targetIndex)
                {
                    CreateDummyEdgeNode(source, target, rEdge, true);
                }
                else
                {
                    // reverse direction
                    CreateDummyEdgeNode(target, source, rEdge, false);
                }
            }
        }

        /// <summary>
        /// A negative weight counts as 0 and a fractional one is truncated; for example, 2.7 gives
        /// 2 and -1.5 gives 0.
        /// </summary>
        private int GetEdgeWeight(Edge rEdge)
        {
            if (additionalEdgeWeights != null)
            {
                return Math.Max(0, (int)additionalEdgeWeights[rEdge]);
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        ///  Create dummy edges between the given nodes and lets ensure the order if order is set to true.
        /// </summary>
        /// <param name="first"> </param>
        /// <param name="second"> </param>
        /// <param name="graphEdge"> </param>
        /// <param name="order"> </param>
        private void CreateDummyEdgeNode(Node first, Node second, Edge graphEdge, bool order)
        {
            // create a new node between the two nodes
            Node aNode = layerGraph.CreateNode(null);
            edgeDummyNodes.Add(aNode);
            // Both edges leave the dummy node, so its rank may be no later than either end. With
            // order false, second must come at least 2 ranks after the dummy, so second can come
            // fewer than 2 ranks after first only when the dummy moves off first along an edge
            // carrying dummyEdgeWeight.
            dummyNodeEdges[aNode] = graphEdge;
            Edge dummyOne = layerGraph.CreateEdge(aNode, first);
            // edge between the dummy node and the first node
            edgeWeights[dummyOne] = dummyEdgeWeight;
            minimumLengths[dummyOne] = 0;
            Edge dummyTwo = layerGraph.CreateEdge(aNode, second);
            // edge between the dummy node and the second node
            int weight;
            if (order)
            {
                weight = dummyEdgeWeight;
            }
            else
            {
                weight = GetEdgeWeight(graphEdge);
            }
            edgeWeights[dummyTwo] = weight;
            minimumLengths[dummyTwo] = order ? 0 : 2;
        }

        /// <summary>
        /// Only these three assigner kinds, after unwrapping, are run directly on layerGraph. Any
        /// other core assigner is replaced there by a TopologicalLayerAssigner.
        /// </summary>
        private bool IsCoreAssignerReusable()
        {
            object obj = UnwrapLayerAssigner(X7dx());
            return obj is WeightedLayerAssigner || obj is TopologicalLayerAssigner || obj is BfsLayerAssigner;
        }

        /// <summary>
        /// Strips at most one MultiComponentLayerAssigner and then at most one
        /// LayerAssignerWrapper, through x7wY, in that order.
        /// </summary>
        private static object UnwrapLayerAssigner(ILayerAssigner layerer)
        {
            object obj = layerer;
            if (obj is MultiComponentLayerAssigner cs)
            {
                obj = cs.SingleComponentLayerAssigner;
            }
            if (obj is LayerAssignerWrapper wrapper)
            {
                obj = wrapper.x7wY();
            }
            return obj;
        }

        /// <summary>
        /// Runs the assigner on a copy so the input graph is left alone, then maps the copy's
        /// indexes back to the input nodes through the copy data. For a GivenLayersAssigner, the
        /// given index map from the context is returned directly, and a missing map makes
        /// AreLayersOrderedByRows answer false.
        /// </summary>
        private static IMapper<Node, int> ComputeCoreLayering(LayoutGraph graph, ILayerAssigner assigner)
        {
            if (assigner == null)
            {
                return null;
            }

            if (UnwrapLayerAssigner(assigner) is GivenLayersAssigner)
            {
                return graph.Context.GetItemData(GivenLayersAssigner.LayerIndexDataKey);
            }

            LayoutGraph layoutGraphCopy = LayoutGraph.CreateCopy(graph, null, null, false);
            IMapper<Node, int> layerIndex = layoutGraphCopy.CreateNodeDataMap<int>();
            // assign layer on layoutGraphCopy
            YList<Edge> backedges = new YList<Edge>();
            new StandaloneLayerAssigner(assigner).d7Sc(layoutGraphCopy, layerIndex, backedges, true);
            LayoutGraphCopyData copyRegistry = layoutGraphCopy.Context.GraphCopyData;
            IMapper<Node, int> inputIndex = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            foreach (Node n in graph.Nodes)
            {
                inputIndex[n] = layerIndex[copyRegistry.GetCopiedNode(n)];
            }
            return inputIndex;
        }


        /// <summary>
        ///  Checks whether grid-based level sorting can be performed and if so returns true. It is expected, that rows/columns
        ///  of the grid are processed from top to bottom and from left to right, that is, it is checked if nodes are ordered by
        ///  their position within the grid. To this end the hierarchical core layering algorithm is executed.
        /// </summary>
        /// <param name="g"> the graph to be layered. </param>
        /// <param name="currentAssigner"> the input layer assignment. </param>
        /// <returns> false if no grid is found, if nodes carry grid information, or if the layering of the core
        ///  assigner does not follow the row order of the grid. </returns>
        private static bool IsCoreLayeringCompatibleWithGrid(LayoutGraph g, ILayerAssigner currentAssigner)
        {
            // Per-node grid information rules out the shortcut even when a grid exists.
            if (GraphPathHelpers.GetLayoutGrid(g) == null || HasNodeGridInformation(g))
            {
                return false;
            }

            return AreLayersOrderedByRows(g, ComputeCoreLayering(g, currentAssigner));
        }

        /// <summary>
        /// Sorts nodes by layer and walks them, looking only at fixed cells: rows must never
        /// decrease, and one layer may not hold two rows. For example, layers 0, 0, 1 with rows 0,
        /// 0, 1 pass, while rows 0 and 1 within layer 0 fail.
        /// </summary>
        private static bool AreLayersOrderedByRows(LayoutGraph graph, IMapper<Node, int> layerIndex)
        {
            if (layerIndex == null)
            {
                return false;
            }

            IMapper<Node, LayoutGrid.CellDescriptor> aMapper = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            if (aMapper == null)
            {
                return false;
            }

            YList<Node> sortedNodes = graph.Nodes.ToYList();
            sortedNodes.Sort((x, y) => W3.IEnumerableExtensions.Compare(layerIndex[x], layerIndex[y]));

            int currentRow = -1;
            int currentLayer = -1;
            foreach (Node n in sortedNodes)
            {
                var c = aMapper[n];
                if (c != null && !c.IsDynamic)
                {
                    int layer = layerIndex[n];
                    int row = c.Row.Index;
                    if (row < currentRow || (layer == currentLayer && row != currentRow))
                    {
                        return false;
                    }
                    currentLayer = layer;
                    currentRow = row;
                }
            }
            return true;
        }

        /// <summary>
        /// Computes a first layering of layerGraph that includes the input edges. Copies of the
        /// input edges are added, cycles are broken with g7dW, every component is linked under
        /// topNode and StandaloneLayerAssigner runs, and then the copies are removed again. Inner
        /// and cross edges are classified by the components that existed before the copies, with
        /// anchor edges hidden so that the anchors do not join everything.
        /// </summary>
        private void ComputeInitialLayering(LayoutGraph graph, IMapper<Node, bool> isNodeToLayout)
        {
            initialLayerIndex = layerGraph.CreateNodeDataMap<int>();
            crossComponentEdges = new YList<Edge>();
            innerComponentEdges = new YList<Edge>();
            YList<Edge> reversedEdges = new YList<Edge>();
            YList<Edge> copiedEdges = new YList<Edge>();
            LayoutGraphHider successorHider = new LayoutGraphHider(layerGraph);
            if (topNode != null)
            {
                successorHider.HideEdges(topNode.Edges);
            }
            if (bottomNode != null)
            {
                successorHider.HideEdges(bottomNode.Edges);
            }
            IMapper<Node, int> componentIds = layerGraph.CreateNodeDataMap<int>();
            W3.GraphConnectivity.FindConnectedComponents(layerGraph, componentIds);
            IMapper<Edge, int> edgePriorityMapper = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            // Constraint edges already in layerGraph get priority edge count + 1 and copies get
            // priority 1, so g7dW cuts copied input edges before constraint edges.
            int defaultEdgePriority = graph.Edges.Count + 1;
            foreach (Edge memEdge in layerGraph.Edges)
            {
                edgePriorityMapper[memEdge] = defaultEdgePriority;
            }
            IMapper<Edge, Edge> edgeSrcDataMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<Edge>();
            layerGraph.Context.AddItemData(OriginalEdgeDataKey, edgeSrcDataMap);
            foreach (Edge edge in graph.Edges)
            {
                // Edges between two nodes that stay in existing layers are ignored, and edges
                // within one representative are skipped.
                if (isNodeToLayout[edge.Source] || isNodeToLayout[edge.Target])
                {
                    Node source = representatives[edge.Source];
                    Node target = representatives[edge.Target];
                    if (source == target)
                    {
                        continue;
                    }
                    int sourceComponent = componentIds[source];
                    int targetComponent = componentIds[target];
                    // create a new edge and store a pointer to the original edge
                    Edge copyEdge = layerGraph.CreateEdge(source, target);
                    edgeSrcDataMap[copyEdge] = edge;
                    edgePriorityMapper[copyEdge] = 1;
                    copiedEdges.Add(copyEdge);
                    if (sourceComponent != targetComponent)
                    {
                        crossComponentEdges.Add(edge);
                    }
                    else
                    {
                        innerComponentEdges.Add(edge);
                    }
                }
            }
            // compute an acyclic graph and an reversal set of edges
            g7dW(layerGraph, edgePriorityMapper);
            // connect each component with the top node
            foreach (YList<Node> component in W3.GraphConnectivity.FindConnectedComponents(layerGraph, null))
            {
                Node firstNode = component.First;
                if (firstNode != topNode)
                {
                    layerGraph.CreateEdge(topNode, firstNode);
                }
            }
            ILayerAssigner assigner;
            // A core assigner that cannot run on layerGraph is replaced by a
            // TopologicalLayerAssigner.
            if (!IsCoreAssignerReusable())
            {
                ILayerAssigner layerer = new TopologicalLayerAssigner();
                assigner = layerer;
            }
            else
            {
                assigner = X7dx();
            }
            StandaloneLayerAssigner longestPathLayerer = new StandaloneLayerAssigner(assigner);
            int maximalLayerIndex = longestPathLayerer.d7Sc(layerGraph, initialLayerIndex, reversedEdges, true);
            graph.Context.Remove(OriginalEdgeDataKey);
            // Edges the assigner reports as reversed are turned around, and all copies are then
            // removed, which leaves initialLayerIndex set for the remaining nodes.
            foreach (Edge edge in reversedEdges)
            {
                layerGraph.ChangeEdge(edge, edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
            }
            foreach (Edge e in copiedEdges)
            {
                if (layerGraph.Contains(e))
                {
                    layerGraph.Remove(e);
                }
            }
            successorHider.UnhideAll();
            // Anchors get indexes just outside the computed range; for example, a layering up to 4
            // gives topNode -1 and bottomNode 5.
            if (topNode != null)
            {
                initialLayerIndex[topNode] = -1;
            }
            if (bottomNode != null)
            {
                initialLayerIndex[bottomNode] = maximalLayerIndex + 1;
            }
            layerGraph.DisposeDataMap(componentIds);
        }

        /// <summary>
        /// Runs RankAssignment separately on each connected component of layerGraph, copies each
        /// node's rank to the non-helper input nodes it represents, and lets NormalizeLayerId turn
        /// these ranks into the indexes written to layerIndex.
        /// </summary>
        private void LayerConstraintGraph(LayoutGraph graph, IMapper<Node, int> layerIndex, IMapper<Node, bool> isHelperNode)
        {
            IMapper<Node, int> tempLayerIndex = layerGraph.CreateNodeDataMap<int>();
            IMapper<Node, int> layerIndexForCopy = graph.CreateNodeDataMap<int>();
            IMapper<Node, int> subComponentLabelMapper = layerGraph.CreateNodeDataMap<int>();

            int subComponentsCount = W3.GraphConnectivity.FindConnectedComponents(layerGraph, subComponentLabelMapper).Length;
            PartitionNodeHider<int> componentFilter = new PartitionNodeHider<int>(layerGraph, subComponentLabelMapper);

            for (int subComponentNumber = 0; subComponentNumber < subComponentsCount; subComponentNumber++)
            {
                componentFilter.GXNM(subComponentNumber);
                // Each component gets whatever time is left at that moment, so earlier components
                // can use up the budget of later ones.
                RankAssignment.AssignRanks(layerGraph, tempLayerIndex, edgeWeights, minimumLengths, GetRemainingDuration(), null, null, false);
                foreach (Node node in layerGraph.Nodes)
                {
                    int nodeLayer = tempLayerIndex[node];
                    YList<Node> members = representedNodes[node];
                    if (members != null)
                    {
                        foreach (Node copiedNode in members)
                        {
                            // only nodes to layout have to be layered
                            if (isHelperNode == null || !isHelperNode[copiedNode])
                            {
                                layerIndexForCopy[copiedNode] = nodeLayer;
                            }
                        }
                    }
                }
            }
            GivenLayersAssigner.NormalizeLayerId(graph, layerIndexForCopy, layerIndex);

            graph.DisposeDataMap(layerIndexForCopy);
            layerGraph.DisposeDataMap(tempLayerIndex);
            layerGraph.DisposeDataMap(subComponentLabelMapper);
            componentFilter.YXNP();
        }

        /// <summary>
        /// Component-aware or given-layer core assigners run as they are; any other core assigner
        /// is wrapped in a MultiComponentLayerAssigner first.
        /// </summary>
        private void AssignWithCoreAssigner(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            if (X7dx() is MultiComponentLayerAssigner || X7dx() is GivenLayersAssigner)
            {
                X7dx().AssignLayers(graph, context);
            }
            else
            {
                new MultiComponentLayerAssigner(X7dx()).AssignLayers(graph, context);
            }
        }

        /// <summary>
        /// Either a layout grid or per-node grid entries count as grid data.
        /// </summary>
        private static bool HasGridData(LayoutGraph graph)
        {
            if (GraphPathHelpers.GetLayoutGrid(graph) != null)
            {
                return true;
            }
            if (HasNodeGridInformation(graph))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the layerGraph nodes to merge so that first and second share a rank. A path from
        /// one to the other with total minimum length 0 is returned whole, while a path that needs
        /// a positive distance makes merging impossible and yields null. With no path in either
        /// direction, just the two nodes are returned.
        /// </summary>
        private YList<Node> FindMergePath(Node first, Node second)
        {
            if (first == null || second == null || first == second)
            {
                return null;
            }

            YList<Node> result = new YList<Node>();

            int longestPath = FindLongestPath(layerGraph, first, second, minimumLengths, result);
            if (result.tRP != 0)
            {
                if (longestPath <= 0)
                {
                    return result;
                }
                else
                {
                    return null;
                }
            }

            int longestPath2 = FindLongestPath(layerGraph, second, first, minimumLengths, result);
            if (result.tRP != 0)
            {
                if (longestPath2 <= 0)
                {
                    return result;
                }
                else
                {
                    return null;
                }
            }

            result.Add(first);
            result.Add(second);
            return result;
        }

        /// <summary>
        /// Longest-path search in topological order starting at source, where distance -1 marks
        /// unreached nodes and nodes before source are skipped. It returns the longest distance to
        /// target and fills result with that path, or 0 with an empty result when target is not
        /// reached. For example, edges s→a (2), a→t (0) and s→t (1) give 2 via a.
        /// </summary>
        private static int FindLongestPath(LayoutGraph graph, Node source, Node target, IMapper<Edge, int> edgePrio, YList<Node> result)
        {
            result.Clear();
            int[] distance = new int[graph.Nodes.Count];
            ArrayOps.Fill(distance, -1);
            distance[source.Index] = 0;
            Node[] predecessors = new Node[graph.Nodes.Count];
            ListCell<Node> cell = W3.TopologicalSorting.SortTopologically(graph).FirstCell;
            while (cell != null && cell.Info != source)
            {
                cell = cell.Next;
            }
            while (cell != null)
            {
                Node n = cell.Info;
                if (distance[n.Index] < 0)
                {
                    if (n == target)
                    {
                        return 0;
                    }
                }
                else
                {
                    if (n == target)
                    {
                        // reverse path
                        Node currentNode = target;
                        while (currentNode != null)
                        {
                            result.AddFirst(currentNode);
                            currentNode = predecessors[currentNode.Index];
                        }
                        return distance[n.Index]; // length
                    }

                    foreach (Edge edge in n.OutEdges)
                    {
                        int succ = edge.Target.Index;
                        // The first edge into a node always sets it; later edges replace the
                        // predecessor only when they give a strictly longer distance.
                        if (predecessors[succ] == null || distance[n.Index] + edgePrio[edge] > distance[succ])
                        {
                            predecessors[succ] = n;
                            distance[succ] = distance[n.Index] + edgePrio[edge];
                        }
                    }
                }
                cell = cell.Next;
            }
            return 0;
        }


        /// <summary>
        ///  Builds the constraint graph: adds top, bottom and row nodes, connects the nodes with them and realizes the
        ///  ordering constraints.
        /// </summary>
        /// <param name="graph"> </param>
        private void BuildConstraintGraph(LayoutGraph graph, IMapper<Node, LayerPosition> assignment, IMapper<Edge, bool> isLayerChainEdge)
        {
            topNode = layerGraph.CreateNode(null); // start
            representedNodes[topNode] = new YList<Node>();
            bottomNode = layerGraph.CreateNode(null); // end
            representedNodes[bottomNode] = new YList<Node>();
            outerRowEdges = new List<Edge>();

            LayoutGrid g = GraphPathHelpers.GetLayoutGrid(graph);
            rowNodes = null;
            int rows;
            // A grid with several rows gets a chain of topNode, boundary nodes and bottomNode,
            // where the first and last links need length 1 and inner links need 2. For example, 3
            // rows give [top, r1, r2, bottom] with lengths 1, 2, 1.
            if (g != null && g.GetRows().Count > 1)
            {
                rows = g.GetRows().Count;
                rowNodes = new Node[rows + 1];
                rowNodes[0] = topNode;
                rowNodes[rows] = bottomNode;
                for (int i = 1; i < rows; i++)
                {
                    rowNodes[i] = layerGraph.CreateNode(null);
                    Edge dummyEdge = layerGraph.CreateEdge(rowNodes[i - 1], rowNodes[i]);
                    if (i == 1)
                    {
                        minimumLengths[dummyEdge] = 1;
                    }
                    else
                    {
                        minimumLengths[dummyEdge] = 2;
                    }
                    edgeWeights[dummyEdge] = 0;
                }
                Edge dummyEdgefromRowN = layerGraph.CreateEdge(rowNodes[rows - 1], rowNodes[rows]);
                minimumLengths[dummyEdgefromRowN] = 1;
                edgeWeights[dummyEdgefromRowN] = 0;
            }
            else
            {
                // Without such a grid, one row spans topNode to bottomNode through a zero-length
                // edge. The edge is recorded as outer so AlignComponentsWithGridRows can drop it.
                rowNodes = new Node[2];
                rowNodes[0] = topNode;
                rowNodes[1] = bottomNode;
                Edge dummyEdge = layerGraph.CreateEdge(rowNodes[0], rowNodes[1]);
                outerRowEdges.Add(dummyEdge);
                minimumLengths[dummyEdge] = 0;
                edgeWeights[dummyEdge] = 0;
                rows = 1;
            }

            YList<OrderingConstraintPair> outList = new YList<OrderingConstraintPair>();
            YList<OrderingConstraintPair> inList = new YList<OrderingConstraintPair>();
            // Every input node, helpers included, gets a representative, which GetRepresentative
            // creates for nodes outside existing layers. The representative is tied below the row
            // node of its first row and above the one after its last row. Links to topNode or
            // bottomNode use length 0 and count as outer, and the others need length 1.
            foreach (Node n in graph.Nodes)
            {
                LayerPosition position = assignment[n];
                Node representative = GetRepresentative(n);
                RowColumn memberInfo = RowColumn.GetRowColumn(n, graph);
                Node rowNode = rowNodes[memberInfo.GetMinRow()];
                // create a direct connection between the row node and the representative
                if (rowNode != representative)
                {
                    Edge topEdge = layerGraph.CreateEdge(rowNode, representative);
                    int minLength;
                    if (memberInfo.GetMinRow() == 0)
                    {
                        minLength = 0;
                        outerRowEdges.Add(topEdge);
                    }
                    else
                    {
                        minLength = 1;
                    }
                    minimumLengths[topEdge] = minLength;
                    edgeWeights[topEdge] = 0;
                }
                Node nextRowNode = rowNodes[memberInfo.GetMaxRow() + 1];
                if (nextRowNode != representative)
                {
                    Edge bottomEdge = layerGraph.CreateEdge(representative, nextRowNode);
                    int minLength;
                    if (memberInfo.GetMaxRow() == rowNodes.Length - 2)
                    {
                        minLength = 0;
                        outerRowEdges.Add(bottomEdge);
                    }
                    else
                    {
                        minLength = 1;
                    }
                    minimumLengths[bottomEdge] = minLength;
                    edgeWeights[bottomEdge] = 0;
                }

                if (layerConstraints != null)
                {
                    IEnumerable<Tuple<OrderingConstraint, Node>> constraints = layerConstraints.GetConstraintsWithTargets(n);
                    if (constraints != null)
                    {
                        OrderingConstraint head = null;
                        OrderingConstraint tail = null;
                        foreach (Tuple<OrderingConstraint, Node> tuple in constraints)
                        {
                            OrderingConstraint constraint = tuple.Item1;
                            Node otherNode = tuple.Item2; // other node part of ordering constraint
                            OrderingConstraintType consType = constraint.Type;
                            switch (consType)
                            {
                                // Same and Before are only collected when either node has the
                                // default position. Same also needs overlapping row ranges, and
                                // Before needs the other node's first row to be no later than this
                                // node's last row; the weight of each collected Before constraint
                                // is added to dummyEdgeWeight.
                                case OrderingConstraintType.Same:
                                case OrderingConstraintType.Before:
                                {
                                    if (otherNode != null)
                                    {
                                        if (assignment[otherNode] == default(LayerPosition) || position == default(LayerPosition))
                                        {
                                            RowColumn otherInfo = RowColumn.GetRowColumn(otherNode, graph);
                                            if (consType == OrderingConstraintType.Same)
                                            {
                                                int firstCommonRow = Math.Max(memberInfo.GetMinRow(), otherInfo.GetMinRow());
                                                int lastCommonRow = Math.Min(memberInfo.GetMaxRow(), otherInfo.GetMaxRow());
                                                if (firstCommonRow <= lastCommonRow)
                                                {
                                                    // the two nodes share rows
                                                    outList.Add(new OrderingConstraintPair(n, constraint, otherNode));
                                                }
                                            }
                                            else if (otherInfo.GetMinRow() <= memberInfo.GetMaxRow())
                                            {
                                                inList.Add(new OrderingConstraintPair(n, constraint, otherNode));
                                                dummyEdgeWeight += constraint.Weight;
                                            }
                                        }
                                    }
                                    break;
                                }
                                // AtHead counts only for positions q7oE, W7oY and K7ol and only in
                                // the first grid row, and among several the highest priority wins.
                                // The continue statement moves on to the next constraint.
                                case OrderingConstraintType.AtHead:
                                {
                                    switch (position)
                                    {
                                        case LayerPosition.q7oE:
                                            break;
                                        case LayerPosition.W7oY:
                                            break;
                                        default:
                                        {
                                            if (position != LayerPosition.K7ol)
                                            {
                                                continue;
                                            }
                                            break;
                                        }
                                    }
                                    if (memberInfo.GetMinRow() == 0)
                                    {
                                        // first row
                                        if (head == null)
                                        {
                                            head = constraint;
                                        }
                                        else if (head.Priority < constraint.Priority)
                                        {
                                            head = constraint;
                                        }
                                    }
                                    break;
                                }
                                // AtTail counts only for positions q7oE, H7o1 and K7ol and only in
                                // the last grid row, and again the highest priority wins.
                                case OrderingConstraintType.AtTail:
                                {
                                    switch (position)
                                    {
                                        case LayerPosition.q7oE:
                                            break;
                                        case LayerPosition.H7o1:
                                            break;
                                        default:
                                        {
                                            if (position != LayerPosition.K7ol)
                                            {
                                                continue;
                                            }
                                            break;
                                        }
                                    }
                                    if (memberInfo.GetMaxRow() == rows - 1)
                                    {
                                        // last row
                                        if (tail == null)
                                        {
                                            tail = constraint;
                                        }
                                        else if (tail.Priority < constraint.Priority)
                                        {
                                            tail = constraint;
                                        }
                                    }
                                    break;
                                }
                            }
                        }

                        // process orderings
                        if (tail == null || representative != topNode)
                        {
                            if (head == null || representative != bottomNode)
                            {
                                YList<Node> members = representedNodes[representative];
                                Node rowToMaintain = null;
                                // When both apply, the higher priority wins and ties go to the
                                // tail. All members of the representative join the anchor, so a
                                // whole existing layer moves with one constrained node.
                                if (head != null && tail != null)
                                {
                                    if (head.Priority > tail.Priority)
                                    {
                                        YList<Node> dest = representedNodes[topNode];
                                        if (members != null)
                                        {
                                            foreach (Node mem in members)
                                            {
                                                if (representatives[mem] != topNode)
                                                {
                                                    dest.Add(mem);
                                                    representatives[mem] = topNode;
                                                }
                                            }
                                        }
                                        rowToMaintain = topNode;
                                    }
                                    else
                                    {
                                        YList<Node> dest = representedNodes[bottomNode];
                                        if (members != null)
                                        {
                                            foreach (Node mem in members)
                                            {
                                                if (representatives[mem] != bottomNode)
                                                {
                                                    dest.Add(mem);
                                                    representatives[mem] = bottomNode;
                                                }
                                            }
                                        }
                                        rowToMaintain = bottomNode;
                                    }
                                }
                                else if (head != null)
                                {
                                    YList<Node> dest = representedNodes[topNode];
                                    if (members != null)
                                    {
                                        foreach (Node mem in members)
                                        {
                                            if (representatives[mem] != topNode)
                                            {
                                                dest.Add(mem);
                                                representatives[mem] = topNode;
                                            }
                                        }
                                    }
                                    rowToMaintain = topNode;
                                }
                                else if (tail != null)
                                {
                                    YList<Node> dest = representedNodes[bottomNode];
                                    if (members != null)
                                    {
                                        foreach (Node mem in members)
                                        {
                                            if (representatives[mem] != bottomNode)
                                            {
                                                dest.Add(mem);
                                                representatives[mem] = bottomNode;
                                            }
                                        }
                                    }
                                    rowToMaintain = bottomNode;
                                }

                                // For an existing layer, its chain arcs are redirected to the
                                // anchor so the layer order is kept, and the old representative is
                                // then removed unless it is an anchor itself.
                                if (rowToMaintain != null)
                                {
                                    if (position != default(LayerPosition))
                                    {
                                        // redirect the edges of the layer chain
                                        foreach (Edge chainEdge in representative.Edges)
                                        {
                                            if (isLayerChainEdge[chainEdge])
                                            {
                                                Node sourceNode = chainEdge.Source == representative ? rowToMaintain : chainEdge.Source;
                                                Node targetNode = chainEdge.Source == representative ? chainEdge.Target : rowToMaintain;
                                                layerGraph.ChangeEdge(chainEdge, sourceNode, targetNode, null, RelativePosition.After, null, RelativePosition.After);
                                            }
                                        }
                                    }
                                    if (representative != topNode && representative != bottomNode)
                                    {
                                        // do not remove the top or bottom node
                                        layerGraph.Remove(representative);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // realize ordering constraint "before"
            if (inList.tRP != 0)
            {
                // Each Before pair becomes an edge with length twice the constraint's
                // MinimumDistance and the constraint's weight; for example, distance 1 gives
                // length 2, one step between existing layers.
                IMapper<Edge, int> removeData = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
                int minPrio = 1;
                foreach (OrderingConstraintPair pair in inList)
                {
                    Node first = GetRepresentative(pair.FirstNode);
                    Node secondNode = pair.SecondNode;
                    Node second = GetRepresentative(secondNode);
                    if (first != second && second != null && pair.Constraint.Type == OrderingConstraintType.Before)
                    {
                        Edge edgeDummy = layerGraph.CreateEdge(first, second);
                        removeData[edgeDummy] = pair.GetPriority();
                        minPrio = Math.Max(minPrio, pair.GetPriority());
                        minimumLengths[edgeDummy] = pair.Constraint.MinimumDistance * 2;
                        edgeWeights[edgeDummy] = pair.Constraint.Weight;
                    }
                }
                // edges without ordering constraint get a higher priority than all constraint edges
                minPrio *= layerGraph.Edges.Count + 1;
                foreach (Edge dummyEdge in layerGraph.Edges)
                {
                    if (removeData[dummyEdge] == 0)
                    {
                        removeData[dummyEdge] = minPrio;
                    }
                }
                g7dW(layerGraph, removeData);
            }

            // realize ordering constraint "same"
            if (outList.tRP != 0)
            {
                // Pairs are handled by decreasing priority. Each successful FindMergePath
                // collapses the returned path into first, and g7dW then removes any cycle the
                // merge created.
                outList.Sort((o1, o2) => -W3.IEnumerableExtensions.Compare(o1.GetPriority(), o2.GetPriority()));
                foreach (OrderingConstraintPair pair in outList)
                {
                    Node first = GetRepresentative(pair.FirstNode);
                    Node secondNode = pair.SecondNode;
                    Node second = GetRepresentative(secondNode);
                    var tobehidden = FindMergePath(first, second);
                    if (tobehidden != null)
                    {
                        foreach (Node node in tobehidden)
                        {
                            if (node != first)
                            {
                                MergeNodes(first, node);
                            }
                        }
                        g7dW(layerGraph, null);
                    }
                }
            }
        }

        /// <summary>
        ///  Replace the second node by the first one and delete the second node. Therefore all incoming and outgoing edges are
        ///  redirected to processed node.
        /// </summary>
        /// <param name="keeper"> </param>
        /// <param name="removed"> </param>
        private void MergeNodes(Node keeper, Node removed)
        {
            foreach (Edge edge in removed.OutEdges.ToYList())
            {
                layerGraph.ChangeEdge(edge, keeper, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
            }

            foreach (Edge edge in removed.InEdges.ToYList())
            {
                layerGraph.ChangeEdge(edge, edge.Source, keeper, null, RelativePosition.After, null, RelativePosition.After);
            }

            // Members move only when both nodes have member lists, and each moved member's
            // representative becomes keeper.
            YList<Node> keeperMembers = representedNodes[keeper];
            YList<Node> removedMembers = representedNodes[removed];
            if (keeperMembers != null && removedMembers != null)
            {
                foreach (Node memNode in removedMembers)
                {
                    keeperMembers.Add(memNode);
                    representatives[memNode] = keeper;
                }
            }
            // A merged-away anchor is replaced by keeper, so later uses of topNode and bottomNode
            // still find a live node.
            if (removed == bottomNode)
            {
                bottomNode = keeper;
            }
            if (removed == topNode)
            {
                topNode = keeper;
            }
            layerGraph.Remove(removed);
        }

        /// <summary>
        /// Gives each input node outside existing layers its own layerGraph node with a one-element
        /// member list on first request, and returns null for null input.
        /// </summary>
        private Node GetRepresentative(Node n)
        {
            if (n == null)
            {
                return null;
            }

            Node nMainNode = representatives[n];
            if (nMainNode == null)
            {
                // create a layer graph node for the node
                nMainNode = layerGraph.CreateNode(null);
                representatives[n] = nMainNode;
                YList<Node> singleMembNode = new YList<Node>();
                singleMembNode.Add(n);
                representedNodes[nMainNode] = singleMembNode;
            }
            return nMainNode;
        }

        /// <summary>
        /// Pairs a node with one of its constraints and that constraint's other node. GetPriority
        /// forwards the constraint's priority for sorting and cycle breaking.
        /// </summary>
        internal sealed class OrderingConstraintPair
        {
            internal readonly Node FirstNode;

            internal readonly OrderingConstraint Constraint;

            internal readonly Node SecondNode;

            internal OrderingConstraintPair(Node node, OrderingConstraint constraint, Node theOtherNode)
            {
                FirstNode = node;
                Constraint = constraint;
                SecondNode = theOtherNode;
            }

            internal int GetPriority()
            {
                return Constraint.Priority;
            }
        }

        /// <summary>
        /// When not null, this map takes precedence over the context's incremental-node data; it is
        /// only read when layers already exist.
        /// </summary>
        private IMapper<Node, bool> incrementalNodes;

        /// <summary>The nodes to place into existing layers; when not set, the core's incremental-node data is read.</summary>
        internal void SetIncrementalNodes(IMapper<Node, bool> nodes) => incrementalNodes = nodes;
    }
}

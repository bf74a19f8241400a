/*
 * Orders the nodes inside each layer of a layered graph so that edges between neighbouring layers
 * cross as little as possible, then writes that order back into the context's layers.
 * SequenceNodeLayers drives the whole run. It gathers grouping, constraint, column-filter, bus and
 * recursive-edge helpers from the graph context and builds the sequencing data and crossing
 * counter. It then alternates layer-by-layer sweeps (barycenter or median weights, or insertion of
 * incremental nodes among fixed ones) with swaps of adjacent nodes, keeping the cheapest order
 * seen through SaveSequence and RestoreSequence. Working fields are filled at the start of each
 * call and several are cleared at its end, so the private helpers only make sense during
 * SequenceNodeLayers, and options must be set before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class CrossingMinimizingSequencer : zaldaNia.Layout.Hierarchical.ISequencer
    {
        /// <summary>
        /// Set just before the sweeps start and reset to null in the finally block;
        /// TransposeForward, TransposeBackward, SweepOnce and GetExtraRounds read it, so they are
        /// only valid inside SequenceNodeLayers.
        /// </summary>
        private LayoutGraph currentGraph;
        private HierarchicalLayoutContext currentContext;
        /// <summary>
        /// Per-run sequencing state: the mutable layer lists, every node's sequence index, the sort
        /// weights, the edge port values and the saved best order. SequenceNodeLayers creates it
        /// and drops it once the order has been copied back.
        /// </summary>
        private LayerSequencingData layoutData;
        /// <summary>
        /// Counts weighted crossings between adjacent layers, using GetEdgePairWeight for each pair
        /// of edges; it reads the same sequence indices that the sweeps keep rewriting.
        /// </summary>
        private LayerCrossingCounter crossingCounter;
        /// <summary>
        /// Taken when optimisation begins; HasTimeLeft measures elapsed time against
        /// maximumDuration from this point.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Per layer, the nodes the incremental mapper marks; a layer without any stays null, and
        /// the sweeps and transposition use that null to skip the layer.
        /// </summary>
        private Node[][] incrementalNodes;
        /// <summary>
        /// Per layer, the unmarked nodes in their layer order, filled only for layers that also
        /// hold incremental nodes; the insertion scan walks them left to right and
        /// SortFixedNodeWeights and EnsureIncreasingWeights rely on that order.
        /// </summary>
        private Node[][] fixedNodes;
        /// <summary>
        /// Inclusive range of layers the incremental sweep visits; it starts as int.MaxValue and 0
        /// and is widened by CollectIncrementalNodes and CollectMarkedLayers.
        /// </summary>
        private int firstLayer;
        private int lastLayer;
        /// <summary>
        /// Number of incremental nodes; IsIncremental treats every node whose Index is below this
        /// count as incremental, so a value of 0 makes every node fixed.
        /// </summary>
        private int incrementalNodeCount;
        private bool incrementalMode;
        /// <summary>
        /// Count of nodes for which J7wK.HasAlignedPortsAtNodeForGraph holds; together with a zero
        /// incremental count it makes an incremental run return before doing any work.
        /// </summary>
        private int markedNodeCount;
        /// <summary>
        /// Column index per node Index, -1 where a node has none; non-null only when
        /// InitializeColumns succeeded, which happens only without sequence constraints.
        /// </summary>
        private int[] columnIndices;
        /// <summary>
        /// Per-layer highest column index, initially the same value in every entry and possibly
        /// adjusted by the grouping support; columnless nodes are scaled by it so they spread over
        /// the full column range.
        /// </summary>
        private int[] maxColumns;
        /// <summary>
        /// Comparison built from columnIndices; once set it is reapplied after random reorders and
        /// in the finally block so column order survives every step.
        /// </summary>
        private Comparison<Node> columnComparison;
        private IHierarchicalConstraintSupport sequenceConstraints;
        /// <summary>
        /// Optional helper; when present, transposition only tries pairs for which HaveSameColumn
        /// holds, and it re-sorts layers after each reorder.
        /// </summary>
        private i7fV swapFilter;
        private RecursiveEdgeSupport layerListener;
        private BusBundleHandler blockHandler;
        private GroupingSupport groupingSupport;
        /// <summary>
        /// Taken from the graph context; Sweep stops immediately and HasTimeLeft fails as soon as
        /// Check reports an abort.
        /// </summary>
        private LayoutAbortController abortController;
        /// <summary>
        /// Tracks crossings among edges within a layer; its count is added to every cost, and
        /// InsertIncrementalNodes recounts one layer after each reinsertion.
        /// </summary>
        private SameLayerCrossingCounter sameLayerCrossings;
        private SequencerWeightHeuristic weightHeuristic;

        /// <summary>
        /// Copies recognised entries of an option map onto this sequencer. The heuristic, duration
        /// and round count are applied only when the stored value is IConvertible, so a null entry
        /// fails the test and is skipped, while transposition needs a boxed bool. The duration
        /// value is read as milliseconds.
        /// </summary>
        internal void W7Vm(Myk<object, object> options)
        {
            if (options["SubgraphLayerSequencer.weightHeuristic"] is IConvertible)
            {
                s7Vs((SequencerWeightHeuristic)options["SubgraphLayerSequencer.weightHeuristic"]);
            }
            if (options["SubgraphLayerSequencer.maximalDuration"] is IConvertible)
            {
                x7VC(TimeSpan.FromMilliseconds((long)options["SubgraphLayerSequencer.maximalDuration"]));
            }

            object obj = options["SubgraphLayerSequencer.transpositionEnabled"];

            if (obj is bool)
            {
                bool val = (bool)obj;
                t7VV(val);
            }

            if (options["SubgraphLayerSequencer.randomizationRounds"] is IConvertible)
            {
                E7pd((int)options["SubgraphLayerSequencer.randomizationRounds"]);
            }
        }
        /// <summary>
        /// Whether adjacent-node transposition runs after each sorted layer, after every sweep and
        /// once at the end of optimisation; true unless changed.
        /// </summary>
        public bool j7Vh()
        {
            return transpositionEnabled;
        }

        public void t7VV(bool
            value)
        {
            this.transpositionEnabled = value;
        }

        /// <summary>
        /// Passed as the third argument of CreateSequencingData; true unless changed.
        /// </summary>
        public bool w7Vf()
        {
            return layoutDataOption;
        }

        public void c7V0(bool
            value)
        {
            this.layoutDataOption = value;
        }

        /// <summary>
        /// Chooses barycenter or median weights in SweepFromAbove and SweepFromBelow; a value
        /// matching neither case leaves each node's weight as it was before the tie-break term is
        /// added.
        /// </summary>
        public SequencerWeightHeuristic N7VZ()
        {
            return weightHeuristic;
        }

        public void s7Vs(SequencerWeightHeuristic value)
        {
            this.weightHeuristic = value;
        }

        /// <summary>
        /// Upper bound on optimisation time, TimeSpan.MaxValue unless set; HasTimeLeft checks it
        /// and it also caps availableMilliseconds.
        /// </summary>
        public TimeSpan l7VB()
        {
            return maximumDuration;
        }

        public void x7VC(TimeSpan value)
        {
            this.maximumDuration = value;
        }

        /// <summary>
        /// Number of randomized restart rounds after the first sweep, 250 unless set;
        /// SequenceNodeLayers lowers it to 50 when sequence constraints are present.
        /// </summary>
        public int o7Vz()
        {
            return randomizationRounds;
        }

        public void E7pd(int value)
        {
            this.randomizationRounds = value;
        }

        /// <summary>
        /// Weight of a crossing between two edges is the product of the counter's per-edge values,
        /// so an edge with value 0 makes all its crossings free; values 2 and 3 make that one
        /// crossing count 6.
        /// </summary>
        private double GetEdgePairWeight(Edge first, Edge second, HierarchicalLayoutContext layoutContext)
        {
            return crossingCounter.y7cH(first.Index) * crossingCounter.y7cH(second.Index);
        }

        /// <summary>
        /// Runs transposition over every layer from the top; outside incremental runs
        /// incrementalNodes is null and this returns without swapping.
        /// </summary>
        private TransposeResult TransposeAllLayers()
        {
            return TransposeLayers(0, layoutData.Layers.Length - 1);
        }

        /// <summary>
        /// Repeats adjacent swaps over the layers between the two indices, walking downward in
        /// index when fromLayer is greater than toLayer. Because of the pre-decrement at most 19
        /// passes run; a further pass starts only when the flag taken from the most recent visited
        /// layer's result has the F7tu bit. Results of all visited layers are OR-combined into the
        /// return value.
        /// </summary>
        private TransposeResult TransposeLayers(int fromLayer, int toLayer)
        {
            TransposeResult result = TransposeResult.D7tR;
            if (incrementalNodes == null)
            {
                return result;
            }

            if (fromLayer <= toLayer)
            {
                bool changed = true;
                int remaining = 20;
                while (changed && --remaining > 0)
                {
                    changed = false;
                    for (int i = fromLayer; i <= toLayer; i++)
                    {
                        if (incrementalNodes[i] != null)
                        {
                            YList<Node> layer = layoutData.Layers[i];
                            // Incident edges are re-sorted by port order before the swaps, so
                            // crossing counts use the neighbour order produced by earlier passes.
                            HierarchicalLayoutUtil.SortIncidentEdges(layer, layoutData, layoutData.TargetPortComparison, layoutData.SourcePortComparison);
                            TransposeResult layerResult = TransposeLayer(i, layer, true, true);
                            changed = (layerResult & TransposeResult.F7tu) != 0;
                            result |= layerResult;
                        }
                    }
                }

                return result;
            }

            bool changed2 = true;
            int remaining2 = 20;
            while (changed2 && --remaining2 > 0)
            {
                changed2 = false;
                for (int j = fromLayer; j >= toLayer; j--)
                {
                    if (incrementalNodes[j] != null)
                    {
                        YList<Node> layer2 = layoutData.Layers[j];
                        HierarchicalLayoutUtil.SortIncidentEdges(layer2, layoutData, layoutData.TargetPortComparison, layoutData.SourcePortComparison);
                        TransposeResult layerResult2 = TransposeLayer(j, layer2, true, true);
                        changed2 = (layerResult2 & TransposeResult.F7tu) != 0;
                        result |= layerResult2;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tries swaps left to right and then right to left over one layer; in incremental mode a
        /// layer without incremental nodes is left alone. considerAbove and considerBelow tell x7c4
        /// which neighbouring layers' crossings to weigh.
        /// </summary>
        private TransposeResult TransposeLayer(int layerIndex, YList<Node> layer, bool considerAbove, bool considerBelow)
        {
            if (incrementalMode && incrementalNodes[layerIndex] == null)
            {
                return TransposeResult.D7tR;
            }

            TransposeResult forwardResult = TransposeForward(layer, considerAbove, considerBelow);
            TransposeResult backwardResult = TransposeBackward(layer, considerAbove, considerBelow);

            return forwardResult | backwardResult;
        }

        /// <summary>
        /// Walks the adjacent pairs of a layer from the left, skipping pairs that the swap filter
        /// keeps in different columns. The blocked flag is recomputed per pair by p7ty from the
        /// left node and the previous pair's flag, so a bus block can carry over to following
        /// pairs. A pair that is not blocked and passes CanSwap is handed with both cells to x7c4,
        /// and its result bits are accumulated.
        /// </summary>
        private TransposeResult TransposeForward(YList<Node> layer, bool considerAbove, bool considerBelow)
        {
            TransposeResult result = TransposeResult.D7tR;
            ListCell<Node> cell = layer.FirstCell;
            bool blocked = false;
            currentGraph.MXLr();
            // A layer of n nodes has n-1 adjacent pairs; an empty or single-node layer runs no
            // iterations.
            for (int i = 0; i < layer.Count - 1; i++)
            {
                ListCell<Node> previousCell = cell;
                cell = previousCell.Next;
                Node left = previousCell.Info;
                Node right = cell.Info;
                if (swapFilter != null && !swapFilter.HaveSameColumn(left, right))
                {
                    continue;
                }

                blocked = blockHandler != null && HierarchicalLayoutUtil.p7ty(left.Index, blocked, layoutData, groupingSupport, blockHandler);
                if (!blocked && CanSwap(left, right))
                {
                    result |= HierarchicalLayoutUtil.x7c4(previousCell, cell, considerAbove, considerBelow, layoutData, crossingCounter, layoutData.SourcePortComparison, layoutData.TargetPortComparison, sameLayerCrossings, false);
                }
            }

            return result;
        }

        /// <summary>
        /// Mirror of TransposeForward starting from the right end: the pair is (cell, nextCell),
        /// the blocked test uses X7tN on the right node, and x7c4 receives true as its last
        /// argument.
        /// </summary>
        private TransposeResult TransposeBackward(YList<Node> layer, bool considerAbove, bool considerBelow)
        {
            TransposeResult result = TransposeResult.D7tR;
            ListCell<Node> cell = layer.LastCell;
            bool blocked = false;
            currentGraph.MXLr();
            for (int i = layer.Count - 2; i >= 0; i--)
            {
                ListCell<Node> nextCell = cell;
                cell = cell.Previous;
                Node left = cell.Info;
                Node right = nextCell.Info;
                if (swapFilter != null && !swapFilter.HaveSameColumn(left, right))
                {
                    continue;
                }

                blocked = blockHandler != null && HierarchicalLayoutUtil.X7tN(right.Index, blocked, layoutData, groupingSupport, blockHandler);
                if (!blocked && CanSwap(left, right))
                {
                    result |= HierarchicalLayoutUtil.x7c4(cell, nextCell, considerAbove, considerBelow, layoutData, crossingCounter, layoutData.SourcePortComparison, layoutData.TargetPortComparison, sameLayerCrossings, true);
                }
            }

            return result;
        }

        /// <summary>
        /// Decides whether two neighbours may change places. In incremental mode two fixed nodes
        /// never swap. With sequence constraints XNjI on (first, second) vetoes the swap;
        /// otherwise, if columns are known, two nodes in different non-negative columns never swap,
        /// while -1 on either side allows it. With groups, both nodes must share a group node and
        /// neither may have type GroupBegin or GroupEnd.
        /// </summary>
        private bool CanSwap(Node first, Node second)
        {
            if (incrementalMode && !IsIncremental(first) && !IsIncremental(second))
            {
                return false;
            }

            int index = first.Index;
            int index2 = second.Index;
            if (sequenceConstraints != null)
            {
                if (sequenceConstraints.XNjI(currentGraph, first, second))
                {
                    return false;
                }
            }
            else if (columnIndices != null)
            {
                int column = columnIndices[index];
                int column2 = columnIndices[index2];
                if (column >= 0 && column2 >= 0 && column != column2)
                {
                    return false;
                }
            }

            if (groupingSupport.HasGroups)
            {
                if (layoutData.NodeContexts[index].GroupNode != layoutData.NodeContexts[index2].GroupNode)
                {
                    return false;
                }

                HierarchicalLayoutNodeType type = layoutData.NodeContexts[index].Type;
                HierarchicalLayoutNodeType type2 = layoutData.NodeContexts[index2].Type;
                if (type == HierarchicalLayoutNodeType.GroupBegin || type == HierarchicalLayoutNodeType.GroupEnd ||
                    type2 == HierarchicalLayoutNodeType.GroupBegin || type2 == HierarchicalLayoutNodeType.GroupEnd)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits every layer into incremental and fixed nodes using the mapper and calls
        /// Make_Subtree_Root on each incremental node. Layers without incremental nodes leave both
        /// entries null, and the fixed entry is null as well when a layer is entirely incremental.
        /// For layers [A*, B], [C], [D*] this gives incremental [[A], null, [D]], fixed [[B], null,
        /// null], a count of 2 and a range of 0 to 2. It always returns true, so any mapper turns
        /// on incremental mode.
        /// </summary>
        private bool CollectIncrementalNodes(LayoutGraph graph, IReadOnlyList<HierarchicalLayoutLayer> layers, IMapper<Node, bool> incrementalMapper)
        {
            Node[][] array = new Node[layers.Count][];
            Node[][] fixedArray = new Node[layers.Count][];
            int first = int.MaxValue;
            int last = 0;
            int count = 0;
            // Two scratch lists are reused for every layer and cleared at the start of each
            // iteration; only their arrays are stored.
            List<Node> list = new List<Node>(120);
            List<Node> list2 = new List<Node>(120);
            for (int i = 0; i < layers.Count; i++)
            {
                list.Clear();
                list2.Clear();
                for (ListCell<Node> cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    if (incrementalMapper[node])
                    {
                        list.Add(node);
                        graph.Make_Subtree_Root(node);
                    }
                    else
                    {
                        list2.Add(node);
                    }
                }

                if (list.Count <= 0)
                {
                    continue;
                }

                if (list2.Count > 0)
                {
                    Node[] array3 = list2.ToArray();
                    fixedArray[i] = array3;
                }

                if (i < first)
                {
                    first = i;
                }

                last = i;
                Node[] array2 = list.ToArray();
                array[i] = array2;
                count += array2.Length;
            }

            incrementalNodes = array;
            incrementalNodeCount = count;
            firstLayer = first;
            lastLayer = last;
            fixedNodes = fixedArray;
            return true;
        }

        /// <summary>
        /// Flags each layer holding a node for which HasAlignedPortsAtNodeForGraph holds and counts
        /// those nodes. When any exist the layer range is widened to cover them: an incremental
        /// range of 2 to 4 with a marked node in layer 6 becomes 2 to 6.
        /// </summary>
        private void CollectMarkedLayers(IReadOnlyList<HierarchicalLayoutLayer> layers)
        {
            int first = int.MaxValue;
            int last = 0;
            bool[] array = new bool[layers.Count];
            int count = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                for (ListCell<Node> cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    if (!J7wK.HasAlignedPortsAtNodeForGraph(cell.Info, currentContext))
                    {
                        continue;
                    }

                    count++;
                    array[i] = true;
                    if (first == int.MaxValue)
                    {
                        first = i;
                    }

                    last = i;
                }
            }

            markedNodeCount = count;
            layersWithMarkedNodes = array;
            if (count <= 0)
            {
                return;
            }

            firstLayer = System.Math.Min(first, firstLayer);
            lastLayer = System.Math.Max(last, lastLayer);
        }

        /// <summary>
        /// Relies on incremental nodes occupying the lowest node indices; outside incremental mode
        /// the count is 0 and every node is reported as fixed.
        /// </summary>
        private bool IsIncremental(Node node)
        {
            int index = node.Index;
            return index < incrementalNodeCount;
        }

        /// <summary>
        /// Computes a node order for every layer of context and stores it with SetNodeOrder. The
        /// steps run in order: helpers and incremental data, time budget, sequencing data and
        /// counter, a constraint or column presort, an initial ordering, one full Sweep, up to o7Vz
        /// randomized rounds keeping the best cost, and a final transposition. The finally block
        /// re-imposes constraint or column order and clears per-run fields even when an exception
        /// escapes.
        /// </summary>
        public void SequenceNodeLayers(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            groupingSupport = graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
            sequenceConstraints = graph.Context.GetData<IHierarchicalConstraintSupport>(W3.LayoutDataKeys.CoreConstraintSupportDataKey);
            swapFilter = i7fV.Get(graph);
            layerListener = RecursiveEdgeSupport.GetInstance(graph);
            blockHandler = BusBundleHandler.getFrom(graph);
            currentContext = context;
            IMapper<Node, bool> incrementalMapper = graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey);
            // Without the incremental mapper every node is free to move and the full sweeps of
            // SweepOnce are used.
            if (incrementalMapper != null)
            {
                incrementalMode = CollectIncrementalNodes(graph, layers, incrementalMapper);
                CollectMarkedLayers(layers);
            }
            else
            {
                incrementalMode = false;
            }

            // An incremental run with nothing incremental and nothing marked leaves the context's
            // layers exactly as they came in.
            if (incrementalMode && incrementalNodeCount == 0 && markedNodeCount == 0)
            {
                return;
            }

            abortController = graph.Context.LayoutAbortController;
            // The budget is the smaller of the controller's remaining time and maximumDuration; 80
            // ms remaining against a 5 s limit gives 80, which makes GetExtraRounds return 0.
            TimeSpan remainingTime = abortController.timeToStopTime();
            availableMilliseconds = ((remainingTime < maximumDuration) ? remainingTime.TotalMilliseconds : maximumDuration.TotalMilliseconds);
            layoutData = HierarchicalLayoutUtil.CreateSequencingData(graph, context, w7Vf(), false);
            crossingCounter = new LayerCrossingCounter(layoutData, GetEdgePairWeight);
            if (sequenceConstraints != null)
            {
                // LayersKey exists in the context only while mNjC runs and is removed right after.
                graph.Context.AddData(SequenceConstraintLayerer.LayersKey, layers);
                sequenceConstraints.mNjC(graph, context, true);
                graph.Context.Remove<IReadOnlyList<HierarchicalLayoutLayer>>(SequenceConstraintLayerer.LayersKey);
                sequenceConstraints.mNjZ(graph, layoutData.ConstraintIndices, layoutData.SecondaryConstraintIndices);
                // Layers are presorted with the constraint comparison, which also serves as the
                // base order for later constraint sorts.
                Comparison<Node> constraintComparison = sequenceConstraints.qNj6(graph, layoutData.Layers, layoutData.SequenceIndices, false);
                layoutData.SortLayers(constraintComparison);
            }
            else if (InitializeColumns(graph, layoutData.Layers, context))
            {
                columnComparison = new EdgeOrderComparers.PositionComparer(columnIndices).Compare;
                layoutData.SortLayers(columnComparison);
            }

            currentGraph = graph;
            // Built after the presort so it starts from the constrained or column order; it shares
            // the primary and secondary port values with the sequencing data and gets the
            // incremental mapper, which may be null.
            sameLayerCrossings = new SameLayerCrossingCounter(graph, context, layoutData.Layers, layoutData.SequenceIndices, sequenceConstraints, layoutData.PrimaryValues, layoutData.SecondaryValues, crossingCounter.U7ch, maximumDuration, abortController);
            sameLayerCrossings.s7jo(incrementalMapper);
            try
            {
                startTime = TimeLimitClock.Start();
                // One random source feeds every sweep direction pick and every randomized round of
                // this call.
                RandomSource random = new RandomSource(666L);
                // Initial ordering without randomness; the grouping, bus and filter helpers must
                // run after it because any reorder can break their arrangements, and the same
                // three calls follow each randomized round.
                HierarchicalLayoutUtil.k7t7(layoutData, null, CreateCellMover, sameLayerCrossings, sequenceConstraints, columnComparison, false, false);
                groupingSupport.SortLayers(layoutData.Layers, layoutData.SequenceIndices, true);
                blockHandler?.PrepareOrdering(layoutData.Layers, layoutData.SequenceIndices);
                swapFilter?.SortLayers(layoutData.Layers, layoutData.SequenceIndices);
                // Buffers holding the best order found so far, sized for all sequence indices and
                // all orientation ids.
                int[] bestPositions = new int[layoutData.SequenceIndices.Length];
                int[] bestGroupData = new int[layoutData.GroupInfo.OrientationIds.Length];
                ConfigurationCost best = Sweep(random);
                // The first sweep's result becomes the best order before any randomized round
                // runs.
                layoutData.SaveSequence(bestPositions, bestGroupData);
                if (HasTimeLeft())
                {
                    // Restart rounds run only while n7tP holds for the best cost, and the same
                    // test is repeated at the start of every round.
                    if (best.n7tP())
                    {
                        int rounds = ((sequenceConstraints == null) ? o7Vz() : System.Math.Min(o7Vz(), 50));
                        // When i7tM of the best cost is 0 the round limit follows improvements:
                        // with extraRounds 4, rounds 0 to 3 run, and an improvement at round 2
                        // moves the limit to round 6. Otherwise lastImprovement equals rounds and
                        // only time, n7tP and the round count end the loop.
                        int lastImprovement = ((best.i7tM() == 0.0) ? (-1) : rounds);
                        int extraRounds = GetExtraRounds();
                        for (int i = 0; i < rounds; i++)
                        {
                            if (!(HasTimeLeft() && best.n7tP() && i <= lastImprovement + extraRounds))
                            {
                                break;
                            }

                            ConfigurationCost current;
                            // Rounds cycle in fours: positions 0 and 1 of each cycle reorder
                            // through k7t7 with randomness, positions 2 and 3 assign random
                            // weights and re-sort layer by layer.
                            switch (i & 3)
                            {
                                case 0:
                                case 1:
                                    HierarchicalLayoutUtil.k7t7(layoutData, random, CreateCellMover, sameLayerCrossings, sequenceConstraints, columnComparison, false, false);
                                    break;
                                default:
                                    {
                                        for (int j = 0; j < layoutData.Layers.Length; j++)
                                        {
                                            if (!incrementalMode)
                                            {
                                                // Without columns or constraints every node gets a
                                                // purely random weight.
                                                if (columnIndices == null && sequenceConstraints == null)
                                                {
                                                    for (int k = 0; k < layoutData.NodeWeights.Length; k++)
                                                    {
                                                        layoutData.NodeWeights[k] = random.yEZ();
                                                    }
                                                }
                                                else if (columnIndices != null)
                                                {
                                                    // A node in column c gets 2(c+1) plus a random term,
                                                    // so column order dominates whenever that term stays
                                                    // below 2; a columnless node gets the random term
                                                    // scaled by 2(maxColumn+1), which spreads it over
                                                    // the whole column range.
                                                    for (int l = 0; l < layoutData.NodeWeights.Length; l++)
                                                    {
                                                        int column = columnIndices[l];
                                                        if (column < 0)
                                                        {
                                                            layoutData.NodeWeights[l] = random.yEZ() * (maxColumns[j] + 1) * 2f;
                                                        }
                                                        else
                                                        {
                                                            layoutData.NodeWeights[l] = random.yEZ() + (column + 1) * 2;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // With constraints the primary constraint index
                                                    // decides the order and the random term, scaled by
                                                    // the secondary index, only reorders nodes inside
                                                    // it.
                                                    for (int m = 0; m < layoutData.NodeWeights.Length; m++)
                                                    {
                                                        layoutData.NodeWeights[m] = random.yEZ() * (float)layoutData.SecondaryConstraintIndices[m] + (float)layoutData.ConstraintIndices[m];
                                                    }
                                                }

                                                layoutData.SortLayerByWeight(j);
                                                continue;
                                            }

                                            // Incremental mode keeps fixed nodes in their relative
                                            // order with weights step, 2 step, and so on, where
                                            // step = 1/(1 + layer size - incremental count), so
                                            // all fixed weights stay below 1 while incremental
                                            // nodes take random weights. Four nodes with one
                                            // incremental give step 0.25 and fixed weights 0.25,
                                            // 0.5 and 0.75.
                                            int fixedCount = 0;
                                            if (incrementalNodes[j] != null && incrementalNodes[j].Length != 0)
                                            {
                                                float step = 1f / (1 + layoutData.Layers[j].Count - incrementalNodes[j].Length);
                                                for (ListCell<Node> cell = layoutData.Layers[j].FirstCell; cell != null; cell = cell.Next)
                                                {
                                                    int index = cell.Info.Index;
                                                    if (index < incrementalNodeCount)
                                                    {
                                                        layoutData.NodeWeights[index] = random.yEZ();
                                                        continue;
                                                    }

                                                    fixedCount++;
                                                    layoutData.NodeWeights[index] = step * (float)fixedCount;
                                                }

                                                layoutData.SortLayerByWeight(j);
                                                // A column comparison, when present, is reapplied
                                                // after the weight sort so random weights cannot
                                                // move a node out of its column.
                                                if (columnIndices != null)
                                                {
                                                    layoutData.SortLayer(j, columnComparison);
                                                }
                                            }
                                        }

                                        // Incremental layers are re-sorted by a freshly built
                                        // constraint comparison so random weights cannot break
                                        // sequence constraints.
                                        if (incrementalMode && sequenceConstraints != null)
                                        {
                                            Comparison<Node> constraintComparison2 = sequenceConstraints.qNj6(graph, layoutData.Layers, layoutData.SequenceIndices, false);
                                            for (int n = 0; n < layoutData.Layers.Length; n++)
                                            {
                                                if (incrementalNodes[n] != null && incrementalNodes[n].Length != 0)
                                                {
                                                    layoutData.SortLayer(n, constraintComparison2);
                                                }
                                            }
                                        }

                                        break;
                                    }
                            }

                            groupingSupport.SortLayers(layoutData.Layers, layoutData.SequenceIndices, true);
                            blockHandler?.PrepareOrdering(layoutData.Layers, layoutData.SequenceIndices);
                            swapFilter?.SortLayers(layoutData.Layers, layoutData.SequenceIndices);
                            current = Sweep(random);
                            // The best order is replaced only when P7t8 holds for the new cost
                            // against the best one; equal or worse results are discarded by the
                            // restore below.
                            if (current.P7t8(best))
                            {
                                layoutData.SaveSequence(bestPositions, bestGroupData);
                                best = current;
                                if (best.i7tM() == 0.0)
                                {
                                    lastImprovement = i;
                                }
                            }
                        }

                        // Leaves the layers in the best order found, not in the order of the last
                        // round.
                        layoutData.RestoreSequence(bestPositions, bestGroupData);
                    }
                }

                // F7HZ runs once after optimisation, with the final sequence indices and the
                // incremental mapper.
                layerListener?.F7HZ(context, layoutData.SequenceIndices, layoutData.Layers, incrementalMapper);
                if (j7Vh())
                {
                    TransposeAllLayers();
                }
            }
            finally
            {
                // Runs even on exceptions, so the layers always end in constraint or column order
                // and per-run fields are reset for the next call.
                if (sequenceConstraints != null)
                {
                    Comparison<Node> constraintComparison3 = sequenceConstraints.qNj6(graph, layoutData.Layers, layoutData.SequenceIndices, false);
                    layoutData.SortLayers(constraintComparison3);
                    // FNjB is called with false here, after mNjC was called with true during
                    // setup.
                    sequenceConstraints.FNjB(graph, context, false);
                }
                else if (columnComparison != null)
                {
                    layoutData.SortLayers(columnComparison);
                }

                // Orientation ids are written to the context whether optimisation finished or was
                // interrupted.
                layoutData.GroupInfo.WriteOrientationIds(context);
                currentGraph = null;
                columnComparison = null;
                columnIndices = null;
            }

            // Restore runs only after a normal exit from the try block.
            layoutData.Restore();
            // With both a bus handler and constraints the bus ordering is prepared once more on
            // the final order.
            if (blockHandler != null && sequenceConstraints != null)
            {
                blockHandler!.PrepareOrdering(layoutData.Layers, layoutData.SequenceIndices);
            }

            // Copies each working layer back to its context layer in the same index order; the two
            // lists are expected to have equal length.
            for (int i2 = 0; i2 < layers.Count; i2++)
            {
                layers[i2].SetNodeOrder(layoutData.Layers[i2]);
            }

            // Group order and the filter's context layers are applied only after every layer has
            // its final node order.
            groupingSupport.ApplyGroupOrder(context);
            swapFilter?.SortContextLayers(context);
            crossingCounter = null;
            layoutData = null;
        }

        /// <summary>
        /// True while elapsed time is within maximumDuration and the abort controller has not
        /// signalled.
        /// </summary>
        private bool HasTimeLeft()
        {
            return TimeLimitClock.Elapsed(startTime) <= maximumDuration && !abortController.Check();
        }

        /// <summary>
        /// Extra rounds allowed after the last zero-i7tM improvement: 0 for more than 3000 edges or
        /// under 100 ms of budget, 4 for more than 300 edges, otherwise 8; 500 edges with a 2 s
        /// budget gives 4.
        /// </summary>
        private int GetExtraRounds()
        {
            if (currentGraph.Edges.Count > 3000 || availableMilliseconds < 100.0)
            {
                return 0;
            }

            if (currentGraph.Edges.Count > 300)
            {
                return 4;
            }

            return 8;
        }

        /// <summary>
        /// Builds the per-node column table from the context's grid columns. Nodes with a column
        /// get its index; a fixed node without one inherits the column of the last fixed node with
        /// a column earlier in its layer, or -1. In layer [A fixed col 1, B fixed none, C
        /// incremental col 2, D fixed none], B and D get 1 and C gets 2, since incremental nodes
        /// never set the inherited column.
        /// </summary>
        private bool InitializeColumns(LayoutGraph graph, YList<Node>[] layers, HierarchicalLayoutContext context)
        {
            int[] columns = new int[graph.Nodes.Count];
            int columnNodeCount = 0;
            int maxColumn = -1;
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = -1;
            }

            for (int j = 0; j < layers.Length; j++)
            {
                YList<Node> layer = layers[j];
                int currentColumn = -1;
                for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    // Outside incremental mode the incremental count is 0, so every node counts as
                    // fixed here.
                    bool isFixed = !IsIncremental(node);
                    LayoutGrid.Column column = context.GetNodeContext(node).Column;
                    if (column != null)
                    {
                        columnNodeCount++;
                        int index = column.Index;
                        columns[node.Index] = index;
                        maxColumn = System.Math.Max(maxColumn, index);
                        if (isFixed)
                        {
                            currentColumn = index;
                        }
                    }
                    else if (isFixed)
                    {
                        columns[node.Index] = currentColumn;
                    }
                }
            }

            // Columns are used only if some node has one and the largest index is above 0; when
            // every node sits in column 0 the method returns false and no column ordering applies.
            if (columnNodeCount > 0 && maxColumn > 0)
            {
                columnIndices = columns;
                maxColumns = new int[layers.Length];
                for (int k = 0; k < maxColumns.Length; k++)
                {
                    maxColumns[k] = maxColumn;
                }

                if (groupingSupport != null && groupingSupport.HasGroups)
                {
                    // Group handling may adjust both the column table and the per-layer maximum.
                    groupingSupport.AdjustPositionsForGroups(layers, columns, maxColumns);
                }

                return true;
            }

            columnIndices = null;
            maxColumns = null;
            return false;
        }

        /// <summary>
        /// Factory handed to k7t7; each call creates a mover bound to this sequencer and the given
        /// cell and layer-number arrays.
        /// </summary>
        private CrossingMinimizingSequencer.IncrementalCellMover CreateCellMover(ListCell<Node>[] cells, int[] layerNumbers)
        {
            return new IncrementalCellMover(this, cells, layerNumbers);
        }

        /// <summary>
        /// Runs alternating sweeps, starting in a random direction, until two results are worse
        /// than the best, six are neither better nor worse, or n7tP no longer holds. Each
        /// improvement saves the order. If the last sweep ended worse than the best, the saved
        /// order is restored; otherwise the current order is kept. An abort before the first sweep
        /// returns a default cost without changing the layers.
        /// </summary>
        private ConfigurationCost Sweep(RandomSource random)
        {
            bool improved = false;
            ConfigurationCost best = new ConfigurationCost();
            ConfigurationCost candidate = null;
            if (abortController.Check())
            {
                return best;
            }

            int[] positions = new int[layoutData.SequenceIndices.Length];
            int[] groupData = new int[layoutData.GroupInfo.OrientationIds.Length];
            bool topDown = random.NEs();
            int otherCount = 0;
            int worseCount = 0;
            while (worseCount < 2 && otherCount < 6 && best.n7tP())
            {
                candidate = SweepOnce(topDown);
                if (candidate.P7t8(best))
                {
                    best = candidate;
                    improved = true;
                    // Saved into local buffers only; the caller keeps its own best copy across
                    // restart rounds.
                    layoutData.SaveSequence(positions, groupData);
                }
                else if (best.P7t8(candidate))
                {
                    worseCount++;
                }
                else
                {
                    otherCount++;
                }

                topDown = !topDown;
            }

            if (improved && best.P7t8(candidate))
            {
                layoutData.RestoreSequence(positions, groupData);
            }

            return best;
        }

        /// <summary>
        /// One pass over the layers in the given direction. In incremental mode only layers between
        /// firstLayer and lastLayer are touched, and only incremental or marked nodes get new
        /// weights. Otherwise every layer is resorted against its neighbour. The column cache is
        /// created per sweep and shared by all layer sorts of that sweep. The cost is measured
        /// after optional transposition.
        /// </summary>
        private ConfigurationCost SweepOnce(bool topDown)
        {
            currentGraph.MXLr();
            DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache = new DefaultingHashMap<Node, LayoutGrid.Column[]>();

            if (incrementalMode)
            {
                if (topDown)
                {
                    // Layer 0 has no layer above, so the top-down pass starts at index 1 and first
                    // processes the layer above it; firstLayer 0 processes layer 0 and sweeps 1 to
                    // lastLayer.
                    groupingSupport.ProcessLayer(System.Math.Max(1, firstLayer) - 1);
                    for (int i = System.Math.Max(1, firstLayer); i <= lastLayer; i++)
                    {
                        YList<Node> layer = layoutData.Layers[i];
                        YList<Node> layerAbove = layoutData.Layers[i - 1];
                        if (incrementalNodes[i] != null)
                        {
                            InsertIncrementalNodes(true, i, layer, layerAbove, layoutData.NodeWeights, layoutData.SequenceIndices, currentContext, columnCache);
                        }

                        if (layersWithMarkedNodes[i])
                        {
                            UpdateMemberWeights(true, layer, layerAbove.Count);
                        }
                    }
                }
                else
                {
                    // The bottom-up pass processes the lowest layer in range first and reinserts
                    // from the layer above it up to firstLayer, so incremental nodes of layer 0
                    // are only placed by this direction.
                    groupingSupport.ProcessLayer(Math.Min(layoutData.Layers.Length - 1, lastLayer));
                    for (int j = Math.Min(layoutData.Layers.Length - 1, lastLayer) - 1; j >= firstLayer; j--)
                    {
                        YList<Node> layer2 = layoutData.Layers[j];
                        YList<Node> layerBelow = layoutData.Layers[j + 1];
                        if (incrementalNodes[j] != null)
                        {
                            InsertIncrementalNodes(false, j, layer2, layerBelow, layoutData.NodeWeights, layoutData.SequenceIndices, currentContext, columnCache);
                        }

                        if (layersWithMarkedNodes[j])
                        {
                            UpdateMemberWeights(false, layer2, layerBelow.Count);
                        }
                    }
                }
            }
            else if (topDown)
            {
                // Full top-down pass: layer 0 keeps its order and each following layer is sorted
                // against the one above.
                groupingSupport.ProcessLayer(0);
                for (int k = 1; k < layoutData.Layers.Length; k++)
                {
                    SweepFromAbove(layoutData.Layers, k, currentContext, columnCache);
                }
            }
            else
            {
                groupingSupport.ProcessLayer(layoutData.Layers.Length - 1);
                for (int l = layoutData.Layers.Length - 2; l >= 0; l--)
                {
                    SweepFromBelow(layoutData.Layers, l, currentContext, columnCache);
                }
            }

            if (j7Vh())
            {
                TransposeAllLayers();
            }

            return GetCurrentCrossings();
        }

        /// <summary>
        /// Cost pairs the weighted crossing value from d7cj with the same-layer count, which is 0
        /// when no same-layer counter exists.
        /// </summary>
        private ConfigurationCost GetCurrentCrossings()
        {
            double crossings = crossingCounter.d7cj();
            int sameLayerCount = sameLayerCrossings?.Y7jk() ?? 0;
            return new ConfigurationCost(crossings, sameLayerCount);
        }

        /// <summary>
        /// Places the incremental nodes of one layer between its fixed nodes, then sorts and tidies
        /// the layer. Each incremental node gets a preferred position from its neighbours in the
        /// reference layer and is then tried beside every fixed node to find the gap with the
        /// lowest crossing change. Constraints or columns then override the weights before the
        /// layer is sorted, recounted and optionally transposed against the reference side only.
        /// </summary>
        private void InsertIncrementalNodes(bool fromAbove, int layerIndex, YList<Node> layer, YList<Node> referenceLayer, float[] weights, int[] positions, HierarchicalLayoutContext context, DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache)
        {
            // Renumbers the layer to odd positions 1, 3, 5 and weights 0, 2, 4, leaving even
            // positions free as gaps between neighbours; three nodes give positions 1, 3, 5 and
            // maxWeight 4.
            int layerSize = layer.Count;
            int scale = layerSize * 2;
            float maxWeight = 1f;
            int position = 0;
            for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
            {
                int index = cell.Info.Index;
                positions[index] = position + 1;
                weights[index] = position;
                if (maxWeight < weights[index])
                {
                    maxWeight = weights[index];
                }

                position += 2;
            }

            // Only edges toward the reference layer are re-sorted: incoming edges from above,
            // outgoing edges from below.
            if (fromAbove)
            {
                HierarchicalLayoutUtil.SortIncidentEdges(layer, layoutData, layoutData.TargetPortComparison, null);
            }
            else
            {
                HierarchicalLayoutUtil.SortIncidentEdges(layer, layoutData, null, layoutData.SourcePortComparison);
            }

            Node[] nodes = incrementalNodes[layerIndex];
            Node[] fixedLayerNodes = fixedNodes[layerIndex];
            float referenceCount = referenceLayer.Count;
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                int nodeIndex = node.Index;
                int degree = 0;
                float sum = 0f;
                float preferred;
                // Preferred position is the average neighbour position over the reference layer
                // size, rescaled by scale/degree, plus a tie-break from the node's own position.
                // Sources at 1 and 3, a reference layer of 4, scale 6 and degree 2 give 4/4 × 6/2
                // = 3, plus index/200.
                if (fromAbove)
                {
                    for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                    {
                        sum += GetSourcePosition(edge, layoutData.SequenceIndices, layerSize, scale);
                        degree++;
                    }

                    sum /= referenceCount;
                }
                else
                {
                    float outSum = 0f;
                    for (Edge edge2 = node.FirstOutEdge; edge2 != null; edge2 = edge2.Next)
                    {
                        outSum += GetTargetPosition(edge2, layoutData.SequenceIndices, layerSize, scale);
                        degree++;
                    }

                    sum += outSum / referenceCount;
                }

                // A node without edges to the reference layer keeps its current odd position as
                // its preference.
                if (degree == 0)
                {
                    preferred = layoutData.SequenceIndices[nodeIndex];
                }
                else
                {
                    sum = sum * (float)scale / (float)degree;
                    preferred = sum + (float)layoutData.SequenceIndices[nodeIndex] / 200f;
                }

                // The running delta sums crossing changes as the node moves right past each fixed
                // node; bestSlot -1 stands for the gap before the first fixed node.
                int bestDelta = 0;
                int delta = bestDelta;
                int bestSlot = -1;
                if (fixedLayerNodes != null && fixedLayerNodes.Length != 0)
                {
                    for (int j = 0; j < fixedLayerNodes.Length; j++)
                    {
                        Node fixedNode = fixedLayerNodes[j];
                        // XNjI(fixedNode, node) moves the slot just right of that fixed node and
                        // resets the running delta to the best value; XNjI(node, fixedNode) ends
                        // the scan, so no gap further right is tried.
                        if (sequenceConstraints != null)
                        {
                            if (sequenceConstraints.XNjI(node.Graph, fixedNode, node))
                            {
                                delta = bestDelta;
                                bestSlot = layoutData.SequenceIndices[fixedNode.Index] + 1;
                                continue;
                            }

                            if (sequenceConstraints.XNjI(node.Graph, node, fixedNode))
                            {
                                break;
                            }
                        }
                        else if (columnIndices != null && columnIndices[nodeIndex] >= 0 && columnIndices[fixedNode.Index] >= 0)
                        {
                            if (columnIndices[nodeIndex] > columnIndices[fixedNode.Index])
                            {
                                delta = bestDelta;
                                bestSlot = layoutData.SequenceIndices[fixedNode.Index] + 1;
                                continue;
                            }

                            if (columnIndices[nodeIndex] < columnIndices[fixedNode.Index])
                            {
                                break;
                            }
                        }

                        // Trial: the node is placed just left of the fixed node (slot = its index
                        // - 1) and o7cn is taken for that order, then just right (slot + 2) for
                        // the reverse; G7t2 reruns after each move. If o7cn gives 3 on the left
                        // and 1 on the right, change is -2 and the right side wins.
                        int slot = layoutData.SequenceIndices[fixedNode.Index] - 1;
                        int change = 0;
                        if (fromAbove)
                        {
                            positions[nodeIndex] = slot;
                            HierarchicalLayoutUtil.G7t2(node, layoutData.TargetPortComparison, null, true);
                            change -= crossingCounter.o7cn(node, fixedNode, layoutData.SequenceIndices);
                            positions[nodeIndex] += 2;
                            HierarchicalLayoutUtil.G7t2(node, layoutData.TargetPortComparison, null, true);
                            change += crossingCounter.o7cn(fixedNode, node, layoutData.SequenceIndices);
                        }
                        else
                        {
                            // Same trial toward the layer below, using source port order and t7cU
                            // instead.
                            positions[nodeIndex] = slot;
                            HierarchicalLayoutUtil.G7t2(node, null, layoutData.SourcePortComparison, true);
                            change -= crossingCounter.t7cU(node, fixedNode, layoutData.SequenceIndices);
                            positions[nodeIndex] += 2;
                            HierarchicalLayoutUtil.G7t2(node, null, layoutData.SourcePortComparison, true);
                            change += crossingCounter.t7cU(fixedNode, node, layoutData.SequenceIndices);
                        }

                        // A strictly lower delta moves the best gap; an equal delta moves it only
                        // when the gap lies closer to the preferred position.
                        delta += change;
                        if (delta < bestDelta)
                        {
                            bestSlot = slot;
                            bestDelta = delta;
                        }
                        else if (delta == bestDelta && Math.Abs(slot - preferred) < Math.Abs(bestSlot - preferred))
                        {
                            bestSlot = slot;
                        }
                    }

                    // The chosen gap decides the order and preferred/scale orders nodes landing in
                    // the same gap; bestSlot 4, preferred 3.2 and scale 6 give about 4.53.
                    weights[nodeIndex] = (float)bestSlot + preferred / (float)scale;
                }
                else
                {
                    weights[nodeIndex] = preferred;
                }

                if (maxWeight < weights[nodeIndex])
                {
                    maxWeight = weights[nodeIndex];
                }
            }

            // Constraint weights: a weight normalised by maxWeight is scaled by the secondary
            // index, floored at 0.0001 so a zero does not erase it, and offset by the primary
            // index; fixed nodes are then given ascending weights.
            if (sequenceConstraints != null)
            {
                for (ListCell<Node> cell2 = layer.FirstCell; cell2 != null; cell2 = cell2.Next)
                {
                    int index3 = cell2.Info.Index;
                    weights[index3] = weights[index3] / maxWeight * (float)Math.Max(layoutData.SecondaryConstraintIndices[index3], 0.0001f) + (float)layoutData.ConstraintIndices[index3];
                }

                SortFixedNodeWeights(weights, fixedLayerNodes);
            }
            else if (columnIndices != null)
            {
                // Column weights: columnScale is three times the layer size and a node in column c
                // gains (c+1) × columnScale, so with 4 nodes a column-1 node at weight 5 becomes
                // 29; columnless nodes are rescaled across all columns instead.
                float columnScale = layer.Count * 3;
                for (ListCell<Node> cell3 = layer.FirstCell; cell3 != null; cell3 = cell3.Next)
                {
                    int index4 = cell3.Info.Index;
                    int column = columnIndices[index4];
                    if (column >= 0)
                    {
                        weights[index4] += (float)(column + 1) * columnScale;
                    }
                    else
                    {
                        weights[index4] = weights[index4] / (float)(scale + 1) * (float)(maxColumns[layerIndex] + 1) * columnScale;
                    }
                }
            }

            // With groups the fixed nodes are first forced to strictly ascending weights so the
            // group sort cannot reorder them.
            if (groupingSupport.HasGroups)
            {
                EnsureIncreasingWeights(fixedLayerNodes, weights);
                groupingSupport.SortLayer(layer, layerIndex, weights, layoutData.SequenceIndices, true, columnCache);
            }
            else
            {
                layoutData.SortLayerByWeight(layerIndex);
            }

            LayerSweepDirection direction = (fromAbove ? LayerSweepDirection.TopDown : LayerSweepDirection.BottomUp);
            // Same-layer crossings of this layer are recounted for the sweep direction before the
            // next layer is handled.
            sameLayerCrossings.RecountLayer(layerIndex, direction, true);
            layerListener?.c7HF(layer, layoutData.SequenceIndices, context);
            blockHandler?.PrepareGroupOrdering(layer, layoutData.SequenceIndices, layerIndex);
            swapFilter?.SortLayers(layoutData.Layers, layoutData.SequenceIndices);
            // Transposition here weighs only crossings toward the reference layer the insertion
            // was based on.
            if (j7Vh())
            {
                if (fromAbove)
                {
                    TransposeLayer(layerIndex, layer, true, false);
                }
                else
                {
                    TransposeLayer(layerIndex, layer, false, true);
                }
            }
        }

        /// <summary>
        /// Insertion sort over the weight values only: the nodes keep their array order and the
        /// sorted weights are reassigned to them, so weights 3, 1, 2 become 1, 2, 3. Null or
        /// single-node input is left as is.
        /// </summary>
        private static void SortFixedNodeWeights(float[] weights, Node[] nodes)
        {
            if (nodes == null || nodes.Length < 2)
            {
                return;
            }

            for (int i = 1; i < nodes.Length; i++)
            {
                float weight = weights[nodes[i].Index];
                for (int j = i - 1; j >= 0; j--)
                {
                    float otherWeight = weights[nodes[j].Index];
                    if (otherWeight <= weight)
                    {
                        break;
                    }

                    weights[nodes[j].Index] = weight;
                    weights[nodes[j + 1].Index] = otherWeight;
                }
            }
        }

        /// <summary>
        /// For a layer with marked nodes, stores a barycenter for every split member of every node
        /// and then lets ArrangeGroups order them. fromAbove chooses incoming edges, so members are
        /// weighted by the layer the sweep came from.
        /// </summary>
        private void UpdateMemberWeights(bool fromAbove, YList<Node> layer, int referenceSize)
        {
            int layerSize = layer.Count;
            foreach (Node node in layer)
            {
                foreach (Node member in layoutData.GroupInfo.GetSplit(node).Nodes)
                {
                    float weight = GetMemberBarycenter(node, member, layerSize, !fromAbove, referenceSize, layoutData.SequenceIndices);
                    layoutData.GroupNodeWeights[member.Index] = weight;
                }
            }

            layoutData.ArrangeGroups(layer);
        }

        /// <summary>
        /// Raises any weight not above its predecessor to 0.0001 more, walking the nodes in array
        /// order; weights 2, 2, 1.5 become 2, 2.0001, 2.0002. Starting from -1 means a first weight
        /// of -1 or less becomes -0.9999.
        /// </summary>
        private static void EnsureIncreasingWeights(Node[] nodes, float[] weights)
        {
            if (nodes == null)
            {
                return;
            }

            float previous = -1f;
            for (int i = 0; i < nodes.Length; i++)
            {
                int index = nodes[i].Index;
                if (weights[index] <= previous)
                {
                    weights[index] = previous + 0.0001f;
                }

                previous = weights[index];
            }
        }

        /// <summary>
        /// Sorts one layer against the layer above it using the configured heuristic. Each weight
        /// gets a tie-break from the current position, then column or constraint adjustments,
        /// before ArrangeGroups and the group or weight sort. Bus, filter and recursive-edge
        /// helpers are updated afterwards, and transposition, if enabled, weighs only crossings
        /// toward the layer above.
        /// </summary>
        private void SweepFromAbove(YList<Node>[] layers, int layerIndex, HierarchicalLayoutContext context, DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache)
        {
            YList<Node> referenceLayer = layers[layerIndex - 1];
            YList<Node> layer = layers[layerIndex];
            int referenceSize = referenceLayer.Count;
            int layerSize = layer.Count;
            float maxWeight = 1f;
            for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
            {
                Node node = cell.Info;
                int index = node.Index;
                switch (N7VZ())
                {
                    case SequencerWeightHeuristic.Barycenter:
                        layoutData.NodeWeights[index] = GetBarycenter(node, layerSize, false, referenceSize, layoutData.SequenceIndices);
                        break;
                    case SequencerWeightHeuristic.Median:
                        layoutData.NodeWeights[index] = GetMedian(node, layerSize, false, referenceSize, layoutData.SequenceIndices);
                        UpdateMemberMedians(node, layerSize, false, referenceSize, layoutData.SequenceIndices);
                        break;
                }

                // Tie-break keeps the current order among equal weights: with a reference layer of
                // 5, index 4 adds 4/1000 = 0.004.
                layoutData.NodeWeights[index] += (float)layoutData.SequenceIndices[index] / (float)(referenceSize * 200);
                // A node in column c gains (c+1)(referenceSize+1)×2, which is 36 for column 2 with
                // a reference size of 5; a columnless node's weight is stretched by 2(maxColumn+1)
                // across all columns.
                if (columnIndices != null)
                {
                    int column = columnIndices[index];
                    if (column < 0)
                    {
                        layoutData.NodeWeights[index] = 2f * layoutData.NodeWeights[index] * (maxColumns[layerIndex] + 1);
                    }
                    else
                    {
                        layoutData.NodeWeights[index] += (float)((column + 1) * (referenceSize + 1) * 2);
                    }
                }

                if (maxWeight < layoutData.NodeWeights[index])
                {
                    maxWeight = layoutData.NodeWeights[index];
                }
            }

            // Constraint order dominates: the weight, normalised by the largest weight in the
            // layer, is scaled by the secondary index and added to the primary index.
            if (sequenceConstraints != null)
            {
                for (ListCell<Node> cell2 = layer.FirstCell; cell2 != null; cell2 = cell2.Next)
                {
                    int index2 = cell2.Info.Index;
                    layoutData.NodeWeights[index2] = layoutData.NodeWeights[index2] / maxWeight * (float)layoutData.SecondaryConstraintIndices[index2] + (float)layoutData.ConstraintIndices[index2];
                }
            }

            // Group members are arranged before the layer itself is sorted.
            layoutData.ArrangeGroups(layer);
            if (groupingSupport.HasGroups)
            {
                groupingSupport.SortLayer(layer, layerIndex, layoutData.NodeWeights, layoutData.SequenceIndices, true, columnCache);
            }
            else
            {
                layoutData.SortLayerByWeight(layerIndex);
            }

            layerListener?.c7HF(layer, layoutData.SequenceIndices, context);
            blockHandler?.PrepareGroupOrdering(layer, layoutData.SequenceIndices, layerIndex);
            swapFilter?.SortLayer(layer, layoutData.SequenceIndices, layerIndex);
            if (j7Vh())
            {
                HierarchicalLayoutUtil.SortIncidentEdges(layer, layoutData, layoutData.TargetPortComparison, null);
                TransposeLayer(layerIndex, layer, true, false);
            }
        }

        /// <summary>
        /// Mirror of SweepFromAbove that sorts one layer against the layer below using outgoing
        /// edges; the group sort receives false for the direction.
        /// </summary>
        private void SweepFromBelow(YList<Node>[] layers, int layerIndex, HierarchicalLayoutContext context, DefaultingHashMap<Node, LayoutGrid.Column[]> columnCache)
        {
            YList<Node> referenceLayer = layers[layerIndex + 1];
            YList<Node> layer = layers[layerIndex];
            int referenceSize = referenceLayer.Count;
            int layerSize = layer.Count;
            float maxWeight = 1f;
            for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
            {
                Node node = cell.Info;
                int index = node.Index;
                switch (N7VZ())
                {
                    case SequencerWeightHeuristic.Barycenter:
                        layoutData.NodeWeights[index] = GetBarycenter(node, layerSize, true, referenceSize, layoutData.SequenceIndices);
                        break;
                    case SequencerWeightHeuristic.Median:
                        layoutData.NodeWeights[index] = GetMedian(node, layerSize, true, referenceSize, layoutData.SequenceIndices);
                        UpdateMemberMedians(node, layerSize, true, referenceSize, layoutData.SequenceIndices);
                        break;
                }

                layoutData.NodeWeights[index] += (float)layoutData.SequenceIndices[index] / (float)(referenceSize * 200);
                if (columnIndices != null)
                {
                    int column = columnIndices[index];
                    if (column < 0)
                    {
                        layoutData.NodeWeights[index] = 2f * layoutData.NodeWeights[index] * (maxColumns[layerIndex] + 1);
                    }
                    else
                    {
                        layoutData.NodeWeights[index] += (float)((column + 1) * (referenceSize + 1) * 2);
                    }
                }

                if (maxWeight < layoutData.NodeWeights[index])
                {
                    maxWeight = layoutData.NodeWeights[index];
                }
            }

            if (sequenceConstraints != null)
            {
                for (ListCell<Node> cell2 = layer.FirstCell; cell2 != null; cell2 = cell2.Next)
                {
                    int index2 = cell2.Info.Index;
                    layoutData.NodeWeights[index2] = layoutData.NodeWeights[index2] / maxWeight * (float)layoutData.SecondaryConstraintIndices[index2] + (float)layoutData.ConstraintIndices[index2];
                }
            }

            layoutData.ArrangeGroups(layer);
            if (groupingSupport.HasGroups)
            {
                groupingSupport.SortLayer(layer, layerIndex, layoutData.NodeWeights, layoutData.SequenceIndices, false, columnCache);
            }
            else
            {
                layoutData.SortLayerByWeight(layerIndex);
            }

            layerListener?.c7HF(layer, layoutData.SequenceIndices, context);
            blockHandler?.PrepareGroupOrdering(layer, layoutData.SequenceIndices, layerIndex);
            swapFilter?.SortLayer(layer, layoutData.SequenceIndices, layerIndex);
            if (j7Vh())
            {
                HierarchicalLayoutUtil.SortIncidentEdges(layer, layoutData, null, layoutData.SourceEdgeComparison);
                TransposeLayer(layerIndex, layer, false, true);
            }
        }

        /// <summary>
        /// Position of an edge's source as seen from the target layer: the source's sequence index
        /// plus fractional side, port and group shifts. A source with a negative layer index is
        /// bridged through the neighbouring edge in its list, whose target position is projected
        /// onto the target scale and given the offsets with opposite sign.
        /// </summary>
        private float GetSourcePosition(Edge edge, int[] positions, int layerSize, int targetSize)
        {
            int sourceIndex = edge.Source.GetRawIndex();
            if (layoutData.LayerIndices[sourceIndex] < 0)
            {
                Edge other = edge.Next ?? edge.Previous;
                return (float)((targetSize - 1) * positions[other.Target.GetRawIndex()]) / (float)(layerSize - 1) - GetTargetSideOffset(other) - GetTargetShift(other) - GetTargetGroupShift(other);
            }

            return positions[sourceIndex] + GetSourceSideOffset(edge) + GetSourceShift(edge) + GetSourceGroupShift(edge);
        }

        /// <summary>
        /// Counterpart of GetSourcePosition for an edge's target; a target with a negative layer
        /// index is bridged through the neighbouring linked edge and that edge's source position is
        /// projected.
        /// </summary>
        private float GetTargetPosition(Edge edge, int[] positions, int layerSize, int targetSize)
        {
            int targetIndex = edge.Target.GetRawIndex();
            if (layoutData.LayerIndices[targetIndex] < 0)
            {
                Edge other = edge.NextLinked ?? edge.PreviousLinked;
                return (float)((targetSize - 1) * positions[other.Source.GetRawIndex()]) / (float)(layerSize - 1) - GetSourceSideOffset(other) - GetSourceShift(other) - GetSourceGroupShift(edge);
            }

            return positions[targetIndex] + GetTargetSideOffset(edge) + GetTargetShift(edge) + GetTargetGroupShift(edge);
        }

        /// <summary>
        /// Source-side flag of -1 moves the position left by 0.3, a flag of 1 moves it right by
        /// 0.3, and any other value adds nothing.
        /// </summary>
        private float GetSourceSideOffset(Edge edge)
        {
            sbyte side = layoutData.PrimaryFlags[edge.Index];
            if (side != -1)
            {
                if (side == 1)
                {
                    return 0.3f;
                }
            }
            else
            {
                return -0.3f;
            }

            return 0f;
        }

        /// <summary>
        /// Same mapping as GetSourceSideOffset, applied to the target-side flag.
        /// </summary>
        private float GetTargetSideOffset(Edge edge)
        {
            sbyte side = layoutData.SecondaryFlags[edge.Index];
            if (side != -1)
            {
                if (side == 1)
                {
                    return 0.3f;
                }
            }
            else
            {
                return -0.3f;
            }

            return 0f;
        }

        /// <summary>
        /// Each unit of the source port value shifts the position by 0.01, so edges leaving the
        /// same node are ordered by port without reaching the next whole position.
        /// </summary>
        private float GetSourceShift(Edge edge)
        {
            return (float)layoutData.PrimaryValues[edge.Index] * 0.01f;
        }

        private float GetTargetShift(Edge edge)
        {
            return (float)layoutData.SecondaryValues[edge.Index] * 0.01f;
        }

        private float GetSourceGroupShift(Edge edge)
        {
            return (float)layoutData.GroupInfo.GetSourceOrientationId(edge) * 0.01f;
        }

        private float GetTargetGroupShift(Edge edge)
        {
            return (float)layoutData.GroupInfo.GetTargetOrientationId(edge) * 0.01f;
        }

        /// <summary>
        /// Median of the neighbour positions on one side, collected into the shared DegreeBuffer,
        /// which must hold at least as many entries as the node's degree. A node without such edges
        /// is placed by its own position: the first slot gives -1, the last gives targetSize,
        /// others are scaled, so position 1 in a layer of 3 against 5 gives 4 × 1 / 2 = 2.
        /// </summary>
        private float GetMedian(Node node, int layerSize, bool useOutEdges, int targetSize, int[] positions)
        {
            int count = 0;
            if (useOutEdges)
            {
                for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    layoutData.DegreeBuffer[count] = GetTargetPosition(edge, positions, layerSize, targetSize);
                    count++;
                }
            }
            else
            {
                for (Edge edge2 = node.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
                {
                    layoutData.DegreeBuffer[count] = GetSourcePosition(edge2, positions, layerSize, targetSize);
                    count++;
                }
            }

            if (count == 0)
            {
                int position = positions[node.Index];
                if (position == 0)
                {
                    return -1f;
                }

                if (position >= layerSize - 1)
                {
                    return targetSize;
                }

                return (float)((targetSize - 1) * positions[node.Index]) / (float)(layerSize - 1);
            }

            return HierarchicalLayoutUtil.Median(layoutData.DegreeBuffer, count);
        }

        /// <summary>
        /// When splits exist, stores a median for each member of the node's split in
        /// GroupNodeWeights; without splits nothing is written.
        /// </summary>
        private void UpdateMemberMedians(Node node, int layerSize, bool useOutEdges, int targetSize, int[] positions)
        {
            if (!layoutData.GroupInfo.HasSplits)
            {
                return;
            }

            foreach (Node member in layoutData.GroupInfo.GetSplit(node).Nodes)
            {
                layoutData.GroupNodeWeights[member.Index] = GetMemberMedian(node, member, useOutEdges, layerSize, targetSize, positions);
            }
        }

        /// <summary>
        /// Median for one split member over its mapped original edges; a member with no edge on
        /// that side falls back to the parent node's scaled position.
        /// </summary>
        private float GetMemberMedian(Node node, Node member, bool useOutEdges, int layerSize, int targetSize, int[] positions)
        {
            if ((useOutEdges ? member.OutDegree : member.InDegree) == 0)
            {
                return (float)((targetSize - 1) * positions[node.GetRawIndex()]) / (float)(layerSize - 1);
            }

            int count = 0;
            if (useOutEdges)
            {
                for (Edge edge = member.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    Edge mappedEdge = layoutData.GroupInfo.GetOriginalEdge(edge);
                    layoutData.DegreeBuffer[count++] = GetTargetPosition(mappedEdge, positions, layerSize, targetSize);
                }
            }
            else
            {
                for (Edge edge2 = member.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
                {
                    Edge mappedEdge2 = layoutData.GroupInfo.GetOriginalEdge(edge2);
                    layoutData.DegreeBuffer[count++] = GetSourcePosition(mappedEdge2, positions, layerSize, targetSize);
                }
            }

            return HierarchicalLayoutUtil.Median(layoutData.DegreeBuffer, count);
        }

        /// <summary>
        /// Barycenter of a node on one side. A node without edges there is placed like in
        /// GetMedian. Without splits it is the plain average of neighbour positions. With splits
        /// each member's barycenter is stored and the result is their degree-weighted mean: members
        /// of degree 2 at 3 and degree 1 at 6, node degree 3, give (6 + 6) / 3 = 4.
        /// </summary>
        private float GetBarycenter(Node node, int layerSize, bool useOutEdges, int targetSize, int[] positions)
        {
            node.Graph.MXLr();
            int degree = (useOutEdges ? node.OutDegree : node.InDegree);
            if (degree == 0)
            {
                int position = positions[node.GetRawIndex()];
                if (position == 0)
                {
                    return -1f;
                }

                if (position >= layerSize - 1)
                {
                    return targetSize;
                }

                return (float)((targetSize - 1) * positions[node.GetRawIndex()]) / (float)(layerSize - 1);
            }

            if (!layoutData.GroupInfo.HasSplits)
            {
                return GetMemberBarycenter(node, node, layerSize, useOutEdges, targetSize, positions);
            }

            PortAlignmentSplitter.NodeSplit members = layoutData.GroupInfo.GetSplit(node);
            float sum = 0f;
            foreach (Node member in members.Nodes)
            {
                float weight = GetMemberBarycenter(node, member, layerSize, useOutEdges, targetSize, positions);
                int memberDegree = (useOutEdges ? member.OutDegree : member.InDegree);
                layoutData.GroupNodeWeights[member.GetRawIndex()] = weight;
                sum += (float)memberDegree * weight;
            }

            return sum / (float)degree;
        }

        /// <summary>
        /// Average neighbour position of one member over its mapped original edges, divided by the
        /// member's degree; a member without edges on that side takes the parent's scaled position.
        /// </summary>
        private float GetMemberBarycenter(Node node, Node member, int layerSize, bool useOutEdges, int targetSize, int[] positions)
        {
            int degree = (useOutEdges ? member.OutDegree : member.InDegree);
            if (degree == 0)
            {
                return (float)((targetSize - 1) * positions[node.GetRawIndex()]) / (float)(layerSize - 1);
            }

            float sum = 0f;
            if (useOutEdges)
            {
                for (Edge edge = member.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    Edge mappedEdge = layoutData.GroupInfo.GetOriginalEdge(edge);
                    sum += GetTargetPosition(mappedEdge, positions, layerSize, targetSize);
                }
            }
            else
            {
                for (Edge edge2 = member.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
                {
                    Edge mappedEdge2 = layoutData.GroupInfo.GetOriginalEdge(edge2);
                    sum += GetSourcePosition(mappedEdge2, positions, layerSize, targetSize);
                }
            }

            return sum / (float)degree;
        }

        private TimeSpan maximumDuration = TimeSpan.MaxValue;
        /// <summary>
        /// Smaller of the remaining abort time and maximumDuration in milliseconds, set per run;
        /// only GetExtraRounds reads it.
        /// </summary>
        private double availableMilliseconds = double.MaxValue;
        /// <summary>
        /// Replaced by CollectMarkedLayers in incremental runs; the incremental sweeps index it by
        /// layer.
        /// </summary>
        private bool[] layersWithMarkedNodes = new bool[0];
        private bool transpositionEnabled = true;
        private bool layoutDataOption = true;
        private int randomizationRounds = 250;

        public CrossingMinimizingSequencer()
        {
        }

        /// <summary>
        /// Depth-first visitor created by CreateCellMover for k7t7; it moves incremental nodes to
        /// the end of their working layer in visit order.
        /// </summary>
        private sealed class IncrementalCellMover : DepthFirstSearch
        {
            private readonly ListCell<Node>[] cells;
            private readonly int[] layerNumbers;
            private readonly CrossingMinimizingSequencer owner;

            public IncrementalCellMover(CrossingMinimizingSequencer owner, ListCell<Node>[] cells, int[] layerNumbers)
            {
                this.owner = owner;
                this.cells = cells;
                this.layerNumbers = layerNumbers;
            }

            /// <summary>
            /// Layer numbers here are 1-based: a number of 0 gives -1 and leaves the node where it
            /// is. An incremental node's existing cell is unlinked and appended, so later visits
            /// land further right.
            /// </summary>
            protected override void EnterNode(Node node, int value)
            {
                ListCell<Node> cell = cells[node.Index];
                int layerIndex = layerNumbers[node.Index] - 1;
                if (layerIndex >= 0 && owner.IsIncremental(node))
                {
                    YList<Node> layer = owner.layoutData.Layers[layerIndex];
                    layer.RemoveCell(cell);
                    layer.AddLastCell(cell);
                }
            }
        }
    }
}

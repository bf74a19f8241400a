/*
 * Orders the nodes inside each layer of an already layered graph so that the crossing counters
 * report few weighted crossings. SequenceNodeLayers builds the sequencing data and applies a first
 * order by side tendency, then by sequence constraints or grid columns. It then runs sweeps in
 * which each layer is sorted by barycenter or median weights taken from a neighboring layer that
 * is already ordered, and it can improve the result with adjacent swaps. Restart rounds
 * reinitialize the order, draw random weights or perturb the best order, and the best-scoring
 * sequence is kept until the rounds, the patience or the time run out. Afterwards chain nodes are
 * tidied, constraint or column orders are reapplied, and the orders are copied into the context
 * layers. All per-call state lives in instance fields, so one instance must not run two calls at
 * once.
 */
using System;
using System.Collections.Generic;
using GraphNode = zaldaNia.Layout.Graph.Node;
using GraphEdge = zaldaNia.Layout.Graph.Edge;
using NodeList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;
using NodeCell = zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node>;

namespace zaldaNia.Layout.Hierarchical
{
    public class DefaultSequencer : ISequencer
    {
        /// <summary>
        /// Sorting keys for chain nodes, built once for incoming and once for outgoing chains. A
        /// node is ranked by the position of the node the neighbor delegate returns, then by the
        /// side flag and group values of the edge chainEdge returns, and last by its own position,
        /// so equal keys keep the current order. Each Has predicate selects the nodes for which its
        /// deeper key applies, and SortRun uses them in order of increasing depth.
        /// </summary>
        private sealed class NeighborOrdering
        {
            /// <summary>
            /// Layer index per node, indexed by node index. A negative value means the node is in
            /// no layer, which HasLayeredNeighbor tests.
            /// </summary>
            private readonly int[] nodeLayers;
            /// <summary>
            /// Current position of each node within its layer. Every comparer reads it, so it must
            /// describe the order as it was before the sort began.
            /// </summary>
            private readonly int[] positions;
            /// <summary>
            /// Side flag per edge. The value -2 is the only one that HasSide excludes.
            /// </summary>
            private readonly sbyte[] edgeSides;
            /// <summary>
            /// Group value per edge. Only values above zero count in HasGroup.
            /// </summary>
            private readonly int[] edgeGroups;
            /// <summary>
            /// Second group value per edge. HasSecondaryGroup uses it only for edges whose
            /// edgeGroups value is not positive.
            /// </summary>
            private readonly Func<GraphEdge, int> secondaryGroup;
            /// <summary>
            /// Maps a node to its edge toward the neighbor. It is called on every node the
            /// predicates test, so each node in a sorted run needs an edge on that side.
            /// </summary>
            private readonly Func<GraphNode, GraphEdge> chainEdge;
            /// <summary>
            /// Maps a node to the node at the far end of that edge.
            /// </summary>
            private readonly Func<GraphNode, GraphNode> neighbor;

            public NeighborOrdering(int[] nodeLayers, int[] positions, sbyte[] edgeSides, int[] edgeGroups, Func<GraphEdge, int> secondaryGroup, Func<GraphNode, GraphEdge> chainEdge, Func<GraphNode, GraphNode> neighbor)
            {
                this.nodeLayers = nodeLayers;
                this.positions = positions;
                this.edgeSides = edgeSides;
                this.edgeGroups = edgeGroups;
                this.secondaryGroup = secondaryGroup;
                this.chainEdge = chainEdge;
                this.neighbor = neighbor;
            }

            /// <summary>
            /// Every deeper predicate calls this first, so only nodes whose neighbor lies in a
            /// layer take part in any sorting pass.
            /// </summary>
            public bool HasLayeredNeighbor(GraphNode node)
            {
                return this.nodeLayers[this.neighbor(node).Index] >= 0;
            }

            /// <summary>
            /// Key for the first pass: neighbor position, then own position. Example: nodes whose
            /// neighbors sit at 2 and 5 are ordered by those values, and two nodes that share
            /// neighbor position 2 fall back to their own positions.
            /// </summary>
            public int CompareByNeighbor(GraphNode first, GraphNode second)
            {
                GraphNode firstNeighbor = this.neighbor(first);
                GraphNode secondNeighbor = this.neighbor(second);
                int result = W3.IEnumerableExtensions.Compare(this.positions[firstNeighbor.Index], this.positions[secondNeighbor.Index]);
                if (result != 0)
                {
                    return result;
                }
                return W3.IEnumerableExtensions.Compare(this.positions[first.Index], this.positions[second.Index]);
            }

            /// <summary>
            /// True only for nodes that also pass HasLayeredNeighbor.
            /// </summary>
            public bool HasSide(GraphNode node)
            {
                if (!this.HasLayeredNeighbor(node))
                {
                    return false;
                }
                GraphEdge edge = this.chainEdge(node);
                // A flag of -2 marks an edge without a side. The values -1, 0 and 1 all qualify
                // and are compared as raw numbers in CompareByNeighborAndSide.
                return this.edgeSides[edge.Index] != -2;
            }

            /// <summary>
            /// Key for the second pass: neighbor position, then side flag, then own position. Only
            /// nodes that pass HasSide reach it, so no -2 flag is ever compared.
            /// </summary>
            public int CompareByNeighborAndSide(GraphNode first, GraphNode second)
            {
                GraphNode firstNeighbor = this.neighbor(first);
                GraphNode secondNeighbor = this.neighbor(second);
                int result = W3.IEnumerableExtensions.Compare(this.positions[firstNeighbor.Index], this.positions[secondNeighbor.Index]);
                if (result != 0)
                {
                    return result;
                }
                GraphEdge firstEdge = this.chainEdge(first);
                GraphEdge secondEdge = this.chainEdge(second);
                // Within one neighbor position, nodes are separated by the side their edge uses
                // before their own positions are considered.
                int sideResult = W3.IEnumerableExtensions.Compare(this.edgeSides[firstEdge.Index], this.edgeSides[secondEdge.Index]);
                if (sideResult != 0)
                {
                    return sideResult;
                }
                return W3.IEnumerableExtensions.Compare(this.positions[first.Index], this.positions[second.Index]);
            }

            /// <summary>
            /// Builds on HasSide, so a node with a group always has a side as well.
            /// </summary>
            public bool HasGroup(GraphNode node)
            {
                if (!this.HasSide(node))
                {
                    return false;
                }
                GraphEdge edge = this.chainEdge(node);
                // Zero and negative group values do not count as a group.
                return this.edgeGroups[edge.Index] > 0;
            }

            /// <summary>
            /// Key for the third pass: neighbor position, side flag, edgeGroups value, then own
            /// position.
            /// </summary>
            public int CompareByNeighborSideAndGroup(GraphNode first, GraphNode second)
            {
                GraphNode firstNeighbor = this.neighbor(first);
                GraphNode secondNeighbor = this.neighbor(second);
                int result = W3.IEnumerableExtensions.Compare(this.positions[firstNeighbor.Index], this.positions[secondNeighbor.Index]);
                if (result != 0)
                {
                    return result;
                }
                GraphEdge firstEdge = this.chainEdge(first);
                GraphEdge secondEdge = this.chainEdge(second);
                int sideResult = W3.IEnumerableExtensions.Compare(this.edgeSides[firstEdge.Index], this.edgeSides[secondEdge.Index]);
                if (sideResult != 0)
                {
                    return sideResult;
                }
                // Nodes with the same neighbor and side are kept together by group value.
                int groupResult = W3.IEnumerableExtensions.Compare(this.edgeGroups[firstEdge.Index], this.edgeGroups[secondEdge.Index]);
                if (groupResult != 0)
                {
                    return groupResult;
                }
                return W3.IEnumerableExtensions.Compare(this.positions[first.Index], this.positions[second.Index]);
            }

            /// <summary>
            /// Selects the nodes that have a side but no positive primary group, whose secondary
            /// group value is above zero.
            /// </summary>
            public bool HasSecondaryGroup(GraphNode node)
            {
                // This excludes every node HasGroup accepts, so each node is handled by at most
                // one of the two group passes: by its primary value when it is positive, otherwise
                // by its secondary value when that is positive.
                if (!this.HasSide(node) || this.HasGroup(node))
                {
                    return false;
                }
                GraphEdge edge = this.chainEdge(node);
                return this.secondaryGroup(edge) > 0;
            }

            /// <summary>
            /// Key for the fourth pass: the same as the third, but using the value from the
            /// secondaryGroup delegate instead of edgeGroups.
            /// </summary>
            public int CompareByNeighborSideAndSecondaryGroup(GraphNode first, GraphNode second)
            {
                GraphNode firstNeighbor = this.neighbor(first);
                GraphNode secondNeighbor = this.neighbor(second);
                int result = W3.IEnumerableExtensions.Compare(this.positions[firstNeighbor.Index], this.positions[secondNeighbor.Index]);
                if (result != 0)
                {
                    return result;
                }
                GraphEdge firstEdge = this.chainEdge(first);
                GraphEdge secondEdge = this.chainEdge(second);
                int sideResult = W3.IEnumerableExtensions.Compare(this.edgeSides[firstEdge.Index], this.edgeSides[secondEdge.Index]);
                if (sideResult != 0)
                {
                    return sideResult;
                }
                // The secondaryGroup delegate is called again for each comparison and is not
                // cached.
                int groupResult = W3.IEnumerableExtensions.Compare(this.secondaryGroup(firstEdge), this.secondaryGroup(secondEdge));
                if (groupResult != 0)
                {
                    return groupResult;
                }
                return W3.IEnumerableExtensions.Compare(this.positions[first.Index], this.positions[second.Index]);
            }
        }

        /// <summary>
        /// Chooses where Sweep starts: a drawn layer in the lower-indexed half, a drawn layer in
        /// the higher-indexed half, WidestLayer, or layer 0. RunSweeps replaces Random (-1) and
        /// AnyRandom with a drawn value before any sweep runs.
        /// </summary>
        private enum StartLayerMode
        {
            Random = -1,
            UpperHalf = 0,
            LowerHalf = 1,
            Designated = 2,
            First = 3,
            AnyRandom = 4,
        }

        /// <summary>
        /// Restart strategy for one round, chosen in SequenceNodeLayers as attempt / 2 capped at 2.
        /// Attempts 0 and 1 reinitialize, attempts 2 and 3 draw random weights, and higher attempts
        /// perturb the best order found.
        /// </summary>
        private enum RestartKind
        {
            Reinitialize = 0,
            RandomWeights = 1,
            PerturbBest = 2,
        }

        /// <summary>
        /// Cost of a crossing between two edges, handed to LayerCrossingCounter as a delegate. It
        /// is the product of crossingCounter.y7cH for the two edges; for example, values 2 and 3
        /// give 6. It reads the crossingCounter field, so it must not run before that field is
        /// assigned. Overriding it changes how every crossing is weighed.
        /// </summary>
        protected virtual double GetCrossingCost([zaldaNia.Annotations.NotNull] GraphEdge edge1, [zaldaNia.Annotations.NotNull] GraphEdge edge2, [zaldaNia.Annotations.NotNull] HierarchicalLayoutContext layoutContext)
        {
            return this.crossingCounter.y7cH(edge1.Index) * this.crossingCounter.y7cH(edge2.Index);
        }

        /// <summary>
        /// Records that RandomizationRounds was set explicitly. Only then does GetRoundCount skip
        /// its cap of 14 rounds, which depends on time and graph size.
        /// </summary>
        private bool randomizationRoundsSet;
        /// <summary>
        /// Default number of restart rounds when no cap applies.
        /// </summary>
        private int randomizationRounds = 50;
        /// <summary>
        /// Wall-clock budget checked by IsTimeLeft. TimeSpan.MaxValue sets no limit of its own.
        /// </summary>
        private System.TimeSpan stopDuration = System.TimeSpan.MaxValue;
        /// <summary>
        /// Milliseconds available for this call: the smaller of StopDuration and the time the abort
        /// controller has left. It is recomputed at the start of SequenceNodeLayers and read by
        /// GetRoundCount and GetPatience.
        /// </summary>
        private double maxDurationMillis = long.MaxValue;
        /// <summary>
        /// Start mode for the next RunSweeps call. Each restart strategy sets it before sweeping.
        /// </summary>
        private StartLayerMode startLayerMode = StartLayerMode.Random;
        private bool transposition = true;

        /// <summary>
        /// When true, adjacent-node swaps run after each layer is sorted in a sweep and after each
        /// full sweep. They run once more at the end when best.i7tM() is positive.
        /// </summary>
        public bool Transposition
        {
            get
            {
                return this.transposition;
            }
            set
            {
                this.transposition = value;
            }
        }

        /// <summary>
        /// Passed as the third argument to CreateSequencingData. Defaults to true.
        /// </summary>
        private bool dataCreationFlag = true;

        internal bool GetDataCreationFlag()
        {
            return this.dataCreationFlag;
        }

        internal void SetDataCreationFlag(bool value)
        {
            this.dataCreationFlag = value;
        }

        /// <summary>
        /// When false, SortChains returns at once, so chain nodes keep the order the sweeps left
        /// them in.
        /// </summary>
        private bool chainSorting = true;

        internal bool IsChainSortingEnabled()
        {
            return this.chainSorting;
        }

        internal void SetChainSortingEnabled(bool value)
        {
            this.chainSorting = value;
        }

        public DefaultSequencer() : base()
        {
        }

        /// <summary>
        /// Chain orderings keyed on the first in-edge and on the first out-edge.
        /// CreateNeighborOrderings rebuilds them on each call from the new sequencing arrays.
        /// </summary>
        private NeighborOrdering inNeighborOrdering;
        private NeighborOrdering outNeighborOrdering;
        /// <summary>
        /// Sequencing state for one call: layer lists, positions, weights and buffers. It is null
        /// outside SequenceNodeLayers.
        /// </summary>
        private W3.LayerSequencingData data;
        private W3.LayerCrossingCounter crossingCounter;
        private W3.IHierarchicalConstraintSupport sequenceConstraints;
        private W3.RecursiveEdgeSupport layerPostProcessor;
        /// <summary>
        /// Grid column index per node, with -1 for nodes without a column. It is non-null only when
        /// InitializeColumns found usable columns.
        /// </summary>
        private int[] nodeColumns;
        /// <summary>
        /// Highest column index per layer. It scales the weights of nodes without a column so that
        /// they spread across all column bands.
        /// </summary>
        private int[] layerColumnLimits;
        /// <summary>
        /// Column-based order, set only when columns are in use. The finally block sorts by it
        /// again so that the output respects the columns.
        /// </summary>
        private Comparison<GraphNode> columnComparison;
        private W3.BusBundleHandler fixedOrderHandler;
        private W3.TabularGroupSupport swapRestriction;
        /// <summary>
        /// Crossing tracker that is recounted per layer during sweeps. Its Y7jk value becomes the
        /// second component of each score.
        /// </summary>
        private W3.SameLayerCrossingCounter costTracker;
        private W3.GroupingSupport groupingSupport;
        /// <summary>
        /// Start of the restart phase. IsTimeLeft measures StopDuration from this point.
        /// </summary>
        private System.DateTime startTime;
        private zaldaNia.Layout.Graph.LayoutAbortController abortController;
        private zaldaNia.Layout.Graph.LayoutGraph graph;

        /// <summary>
        /// Selects how OrderByUpperLayer and OrderByLowerLayer compute node weights. Only
        /// Barycenter and Median have cases; any other value keeps the previous weight and only
        /// adds the tie-break and column terms.
        /// </summary>
        public SequencerWeightHeuristic WeightHeuristic
        {
            get
            {
                return this.weightHeuristic;
            }
            set
            {
                this.weightHeuristic = value;
            }
        }

        private SequencerWeightHeuristic weightHeuristic;

        public System.TimeSpan StopDuration
        {
            get
            {
                return this.stopDuration;
            }
            set
            {
                // Zero is allowed, and negative durations throw ArgumentException.
                if (value.Ticks < 0)
                {
                    throw new System.ArgumentException("Negative Stop Duration: " + value);
                }
                this.stopDuration = value;
            }
        }

        public int RandomizationRounds
        {
            get
            {
                return this.randomizationRounds;
            }
            set
            {
                // Zero is allowed and means that no restart rounds follow the first sweeps.
                if (value < 0)
                {
                    throw new System.ArgumentException("Negative Number of Randomized Rounds: " + value);
                }
                this.randomizationRounds = value;
                // Marks the value as explicit so that GetRoundCount returns it unchanged.
                this.randomizationRoundsSet = true;
            }
        }

        /// <summary>
        /// Must run after data is created, because the orderings capture the current arrays of data
        /// and a new data object needs new orderings. Incoming chains use the primary flags and
        /// values with source orientation ids. Outgoing chains use the secondary ones with target
        /// orientation ids.
        /// </summary>
        private void CreateNeighborOrderings()
        {
            this.inNeighborOrdering = new NeighborOrdering(this.data.LayerIndices, this.data.SequenceIndices, this.data.PrimaryFlags, this.data.PrimaryValues, this.data.GroupInfo.GetSourceOrientationId, node => node.FirstInEdge, node => node.FirstInEdge.Source);
            this.outNeighborOrdering = new NeighborOrdering(this.data.LayerIndices, this.data.SequenceIndices, this.data.SecondaryFlags, this.data.SecondaryValues, this.data.GroupInfo.GetTargetOrientationId, node => node.FirstOutEdge, node => node.FirstOutEdge.Target);
        }

        /// <summary>
        /// Transposes every layer, in index order.
        /// </summary>
        private W3.TransposeResult TransposeAll()
        {
            return this.Transpose(0, this.data.Layers.Length - 1);
        }

        /// <summary>
        /// Repeats passes over the layers from firstLayer to lastLayer, swapping adjacent nodes in
        /// each; it walks the indices downward when firstLayer is the larger value. Incident edges
        /// are sorted by port before each layer is transposed. The flags from every layer are
        /// combined with OR into the returned result.
        /// </summary>
        private W3.TransposeResult Transpose(int firstLayer, int lastLayer)
        {
            W3.TransposeResult result = W3.TransposeResult.D7tR;
            if (firstLayer <= lastLayer)
            {
                bool changed = true;
                // remaining is decremented before it is tested, so at most 19 passes run. A pass
                // ends the loop when changed is false at its end; changed is assigned from each
                // layer's result in turn, so the layer processed last decides.
                int remaining = 20;
                while (changed && (--remaining > 0))
                {
                    changed = false;
                    for (int layer = firstLayer; layer <= lastLayer; layer++)
                    {
                        NodeList nodes = this.data.Layers[layer];
                        W3.HierarchicalLayoutUtil.SortIncidentEdges(nodes, this.data, this.data.TargetPortComparison, this.data.SourcePortComparison);
                        W3.TransposeResult swaps = this.TransposeLayer(nodes, true, true);
                        changed = (swaps & W3.TransposeResult.F7tu) != 0;
                        result |= swaps;
                    }
                }
            }
            else
            {
                bool changed = true;
                int remaining = 20;
                while (changed && (--remaining > 0))
                {
                    changed = false;
                    for (int layer = firstLayer; layer >= lastLayer; layer--)
                    {
                        NodeList nodes = this.data.Layers[layer];
                        W3.HierarchicalLayoutUtil.SortIncidentEdges(nodes, this.data, this.data.TargetPortComparison, this.data.SourcePortComparison);
                        W3.TransposeResult swaps = this.TransposeLayer(nodes, true, true);
                        changed = (swaps & W3.TransposeResult.F7tu) != 0;
                        result |= swaps;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs one forward and one backward pass of adjacent swaps over a layer. up and down are
        /// passed to x7c4 unchanged: OrderByUpperLayer passes only up, OrderByLowerLayer only down,
        /// and full transposition passes both.
        /// </summary>
        private W3.TransposeResult TransposeLayer(NodeList nodes, bool up, bool down)
        {
            W3.TransposeResult forward = this.SwapForward(nodes, up, down);
            W3.TransposeResult backward = this.SwapBackward(nodes, up, down);
            return forward | backward;
        }

        /// <summary>
        /// Walks adjacent pairs from the front of the list. The blocked value from p7ty carries
        /// over from one pair to the next, so p7ty can keep several pairs in a row blocked; without
        /// a fixedOrderHandler no pair is blocked. Pairs that pass CanSwap go to x7c4, and its
        /// flags are collected.
        /// </summary>
        private W3.TransposeResult SwapForward(NodeList nodes, bool up, bool down)
        {
            W3.TransposeResult result = W3.TransposeResult.D7tR;
            NodeCell next = nodes.FirstCell;
            bool blocked = false;
            this.graph.MXLr();
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                NodeCell current = next;
                next = current.Next;
                GraphNode first = current.Info;
                GraphNode second = next.Info;
                blocked = this.fixedOrderHandler != null && W3.HierarchicalLayoutUtil.p7ty(first.Index, blocked, this.data, this.groupingSupport, this.fixedOrderHandler);
                if (!blocked && this.CanSwap(first, second))
                {
                    result |= W3.HierarchicalLayoutUtil.x7c4(current, next, up, down, this.data, this.crossingCounter, this.data.SourcePortComparison, this.data.TargetPortComparison, this.costTracker, true);
                }
            }
            return result;
        }

        /// <summary>
        /// Mirror of SwapForward, walking from the back of the list. X7tN receives the right-hand
        /// node of each pair, while the cells passed to x7c4 stay in left-to-right order.
        /// </summary>
        private W3.TransposeResult SwapBackward(NodeList nodes, bool up, bool down)
        {
            W3.TransposeResult result = W3.TransposeResult.D7tR;
            NodeCell previous = nodes.LastCell;
            bool blocked = false;
            this.graph.MXLr();
            for (int i = nodes.Count - 2; i >= 0; i--)
            {
                NodeCell current = previous;
                previous = previous.Previous;
                GraphNode first = previous.Info;
                GraphNode second = current.Info;
                blocked = this.fixedOrderHandler != null && W3.HierarchicalLayoutUtil.X7tN(second.Index, blocked, this.data, this.groupingSupport, this.fixedOrderHandler);
                if (!blocked && this.CanSwap(first, second))
                {
                    result |= W3.HierarchicalLayoutUtil.x7c4(previous, current, up, down, this.data, this.crossingCounter, this.data.SourcePortComparison, this.data.TargetPortComparison, this.costTracker, true);
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether two neighboring nodes may trade places; any failing rule forbids the
        /// swap. The checks run in this order: the swapRestriction column match, then sequence
        /// constraints through XNjI when present, otherwise grid columns, then groups.
        /// </summary>
        private bool CanSwap(GraphNode first, GraphNode second)
        {
            int firstIndex = first.Index;
            int secondIndex = second.Index;
            if (this.swapRestriction != null && !this.swapRestriction.HaveSameColumn(first, second))
            {
                return false;
            }
            if (this.sequenceConstraints != null)
            {
                if (this.sequenceConstraints.XNjI(this.graph, first, second))
                {
                    return false;
                }
            }
            else if (this.nodeColumns != null)
            {
                // A node with column -1 may swap with any node, but two nodes that both have
                // columns must share one. Example: columns 2 and 2 pass, 1 and 3 fail, -1 and 3
                // pass.
                int firstColumn = this.nodeColumns[firstIndex];
                int secondColumn = this.nodeColumns[secondIndex];
                if (firstColumn >= 0 && secondColumn >= 0 && firstColumn != secondColumn)
                {
                    return false;
                }
            }
            // Nodes that belong to different group nodes never swap, and GroupBegin or GroupEnd
            // nodes never move by swapping.
            if (this.groupingSupport.HasGroups)
            {
                if (this.data.NodeContexts[firstIndex].GroupNode != this.data.NodeContexts[secondIndex].GroupNode)
                {
                    return false;
                }
                HierarchicalLayoutNodeType firstType = this.data.NodeContexts[firstIndex].Type;
                HierarchicalLayoutNodeType secondType = this.data.NodeContexts[secondIndex].Type;
                if (firstType == HierarchicalLayoutNodeType.GroupBegin || firstType == HierarchicalLayoutNodeType.GroupEnd || secondType == HierarchicalLayoutNodeType.GroupBegin || secondType == HierarchicalLayoutNodeType.GroupEnd)
                {
                    return false;
                }
            }
            return true;
        }

        public virtual void SequenceNodeLayers(zaldaNia.Layout.Graph.LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            // The helpers come from the graph context. fixedOrderHandler, swapRestriction,
            // sequenceConstraints and layerPostProcessor may be null and are checked before use,
            // while groupingSupport is used without a check and so must be present.
            this.groupingSupport = graph.Context.GetData<W3.GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
            this.sequenceConstraints = graph.Context.GetData<W3.IHierarchicalConstraintSupport>(W3.LayoutDataKeys.CoreConstraintSupportDataKey);
            this.layerPostProcessor = W3.RecursiveEdgeSupport.GetInstance(graph);
            this.fixedOrderHandler = W3.BusBundleHandler.getFrom(graph);
            this.swapRestriction = W3.TabularGroupSupport.Get(graph);
            // These are the context layers, kept for the copy at the end; data.Layers holds the
            // working lists.
            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
            this.graph = graph;
            this.abortController = graph.Context.LayoutAbortController;
            System.TimeSpan remainingTime = this.abortController.timeToStopTime();
            // Example: 2 s left on the abort controller and a StopDuration of 5 s give 2000 ms.
            this.maxDurationMillis = remainingTime < this.stopDuration ? remainingTime.TotalMilliseconds : this.stopDuration.TotalMilliseconds;
            this.data = W3.HierarchicalLayoutUtil.CreateSequencingData(graph, layoutContext, this.GetDataCreationFlag(), true);
            this.CreateNeighborOrderings();
            // Built after data because it counts over data. GetCrossingCost is passed to it as the
            // cost delegate.
            this.crossingCounter = new W3.LayerCrossingCounter(this.data, this.GetCrossingCost);
            this.costTracker = new W3.SameLayerCrossingCounter(graph, layoutContext, this.data.Layers, this.data.SequenceIndices, this.sequenceConstraints, this.data.PrimaryValues, this.data.SecondaryValues, this.crossingCounter.U7ch, this.stopDuration, this.abortController);
            // First order, by side tendency. The constraint or column sort below is applied after
            // it.
            SortByTendency(this.data);
            if (this.sequenceConstraints != null)
            {
                // The context layers are published under LayersKey only while mNjC runs and are
                // removed right after it.
                graph.Context.AddData<IReadOnlyList<HierarchicalLayoutLayer>>(W3.SequenceConstraintLayerer.LayersKey, layers);
                this.sequenceConstraints.mNjC(graph, layoutContext, false);
                graph.Context.Remove<IReadOnlyList<HierarchicalLayoutLayer>>(W3.SequenceConstraintLayerer.LayersKey);
                // mNjZ receives ConstraintIndices and SecondaryConstraintIndices. The weight code
                // later uses them as the start and the width of each node's allowed range.
                this.sequenceConstraints.mNjZ(graph, this.data.ConstraintIndices, this.data.SecondaryConstraintIndices);
                this.data.SortLayers(this.sequenceConstraints.qNj6(graph, this.data.Layers, this.data.SequenceIndices, false));
            }
            else if (this.InitializeColumns(graph, this.data.Layers, layoutContext))
            {
                // Columns apply only when there are no sequence constraints. In that case the
                // layers are sorted by column before any sweep.
                this.columnComparison = new W3.EdgeOrderComparers.PositionComparer(this.nodeColumns).Compare;
                this.data.SortLayers(this.columnComparison);
            }
            try
            {
                this.startTime = W3.TimeLimitClock.Start();
                this.startLayerMode = StartLayerMode.Random;
                // Every call starts the generator from the same constant seed.
                W3.RandomSource random = new W3.RandomSource(666L);
                // First arrangement through k7t7 with no random source; Reinitialize rounds later
                // call it with the generator.
                W3.HierarchicalLayoutUtil.k7t7(this.data, null, this.CreateCellMover, this.costTracker, this.sequenceConstraints, this.columnComparison, true, true);
                // The grouping, bus-bundle and tabular orders are applied again after every
                // reordering and before sweeping; the restart loop does the same.
                this.groupingSupport.SortLayers(this.data.Layers, this.data.SequenceIndices, true);
                this.fixedOrderHandler?.PrepareOrdering(this.data.Layers, this.data.SequenceIndices);
                this.swapRestriction?.SortLayers(this.data.Layers, this.data.SequenceIndices);
                // Snapshot buffers for the best sequence found. SaveSequence and RestoreSequence
                // copy positions and orientation data through them.
                int[] bestPositions = new int[this.data.SequenceIndices.Length];
                int[] bestEdgeData = new int[this.data.GroupInfo.OrientationIds.Length];
                W3.ConfigurationCost best = this.RunSweeps(random, layoutContext);
                this.data.SaveSequence(bestPositions, bestEdgeData);
                // Restart rounds run only while time remains and best.n7tP() holds.
                if (this.IsTimeLeft() && best.n7tP())
                {
                    int attempt = 0;
                    // Length of the strategy cycle. Each Reinitialize lengthens it by one, so
                    // every cycle has two reinitializations, two random-weight rounds and a
                    // growing number of perturbations: R, R, W, W, P, P, then R, R, W, W, P, P, P,
                    // P, and so on.
                    int strategyCycle = 4;
                    int rounds = this.GetRoundCount();
                    // Patience applies only once best.i7tM() is zero. Otherwise lastImprovement
                    // equals rounds, and round > rounds + patience never holds. Example: with
                    // patience 4 and lastImprovement -1, rounds 0 to 3 run and round 4 breaks.
                    int lastImprovement = best.i7tM() == 0d ? -1 : rounds;
                    int patience = this.GetPatience();
                    for (int round = 0; round < rounds; round++)
                    {
                        if (!this.IsTimeLeft() || !best.n7tP() || round > lastImprovement + patience)
                        {
                            break;
                        }
                        // Example: attempt 3 gives 3 / 2 = 1, which is RandomWeights; attempt 5
                        // gives min(2, 2), which is PerturbBest.
                        RestartKind kind = (RestartKind)System.Math.Min(attempt / 2, 2);
                        if (kind == RestartKind.Reinitialize)
                        {
                            W3.HierarchicalLayoutUtil.k7t7(this.data, random, this.CreateCellMover, this.costTracker, this.sequenceConstraints, this.columnComparison, true, true);
                            this.startLayerMode = StartLayerMode.Random;
                            ++strategyCycle;
                        }
                        else if (kind == RestartKind.RandomWeights)
                        {
                            // Random weights must respect columns or constraints. Graphs with
                            // neither get plain draws, graphs with columns keep each column's
                            // band, and constrained graphs keep each node within its range.
                            if (this.nodeColumns == null && this.sequenceConstraints == null)
                            {
                                for (int i = 0; i < this.data.NodeWeights.Length; ++i)
                                {
                                    this.data.NodeWeights[i] = random.yEZ();
                                }
                            }
                            else if (this.nodeColumns != null)
                            {
                                for (int layer = 0; layer < this.data.Layers.Length; layer++)
                                {
                                    for (NodeCell cell = this.data.Layers[layer].FirstCell; cell != null; cell = cell.Next)
                                    {
                                        int index = cell.Info.Index;
                                        int column = this.nodeColumns[index];
                                        if (column < 0)
                                        {
                                            // Nodes without a column spread over the whole column
                                            // span, scaled by 2 * (limit + 1).
                                            this.data.NodeWeights[index] = random.yEZ() * (this.layerColumnLimits[layer] + 1) * 2.0f;
                                        }
                                        else
                                        {
                                            // Column c adds 2(c + 1), so a node in column 1 gets
                                            // its draw plus 4 and stays in that column's band.
                                            this.data.NodeWeights[index] = random.yEZ() + (column + 1) * 2;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < this.data.NodeWeights.Length; i++)
                                {
                                    // Draws a random weight inside each node's allowed range
                                    // starting at ConstraintIndices.
                                    this.data.NodeWeights[i] = random.yEZ() * this.data.SecondaryConstraintIndices[i] + this.data.ConstraintIndices[i];
                                }
                            }
                            // Split groups also get fresh random weights.
                            if (this.data.GroupInfo.HasSplits)
                            {
                                for (int i = 0; i < this.data.GroupNodeWeights.Length; ++i)
                                {
                                    this.data.GroupNodeWeights[i] = random.yEZ();
                                }
                            }
                            // Sorts every layer by the new weights, then runs ArrangeGroups.
                            this.data.SortLayers(this.data.WeightComparison);
                            this.data.ArrangeGroups();
                            this.startLayerMode = StartLayerMode.Random;
                        }
                        else
                        {
                            // Starts from the best order found so far. Every layer keeps its
                            // positions as weights, and only WidestLayer is jittered.
                            this.data.RestoreSequence(bestPositions, bestEdgeData);
                            for (int layer = 0; layer < this.data.Layers.Length; layer++)
                            {
                                NodeList nodes = this.data.Layers[layer];
                                for (NodeCell cell = nodes.FirstCell; cell != null; cell = cell.Next)
                                {
                                    int index = cell.Info.Index;
                                    if (layer != this.data.WidestLayer)
                                    {
                                        this.data.NodeWeights[index] = this.data.SequenceIndices[index];
                                    }
                                    else
                                    {
                                        // Shifts the position by -4 plus 9 times the draw.
                                        // Example: position 10 and a draw of 0.5 give 10.5.
                                        float jittered = this.data.SequenceIndices[index] - 4 + 9.0f * random.yEZ();
                                        if (this.nodeColumns != null)
                                        {
                                            int column = this.nodeColumns[index];
                                            // The jittered value is divided by the layer size
                                            // before the column terms are applied.
                                            float scaled = jittered / nodes.Count;
                                            if (column < 0)
                                            {
                                                this.data.NodeWeights[index] = scaled * (this.layerColumnLimits[layer] + 1) * 2.0f;
                                            }
                                            else
                                            {
                                                this.data.NodeWeights[index] = scaled + (column + 1) * 2;
                                            }
                                        }
                                        else if (this.sequenceConstraints != null)
                                        {
                                            // Clamps the floored weight to [ConstraintIndices, ConstraintIndices + SecondaryConstraintIndices] for
                                            // this node, so perturbing cannot move a node out of
                                            // its allowed range.
                                            this.data.NodeWeights[index] = System.Math.Max(this.data.ConstraintIndices[index], System.Math.Min(this.data.ConstraintIndices[index] + this.data.SecondaryConstraintIndices[index], (int)System.Math.Floor(jittered)));
                                        }
                                        else
                                        {
                                            this.data.NodeWeights[index] = (int)System.Math.Floor(jittered);
                                        }
                                    }
                                }
                                this.data.SortLayerByWeight(layer);
                            }
                            // The next sweeps start at WidestLayer, which is the layer that was
                            // just perturbed.
                            this.startLayerMode = StartLayerMode.Designated;
                        }
                        this.groupingSupport.SortLayers(this.data.Layers, this.data.SequenceIndices, true);
                        this.fixedOrderHandler?.PrepareOrdering(this.data.Layers, this.data.SequenceIndices);
                        this.swapRestriction?.SortLayers(this.data.Layers, this.data.SequenceIndices);
                        W3.ConfigurationCost score = this.RunSweeps(random, layoutContext);
                        // A new best is saved at once. lastImprovement moves only when the new
                        // best has i7tM() equal to zero.
                        if (score.P7t8(best))
                        {
                            this.data.SaveSequence(bestPositions, bestEdgeData);
                            best = score;
                            if (best.i7tM() == 0d)
                            {
                                lastImprovement = round;
                            }
                        }
                        // Advances the strategy index and wraps it at strategyCycle.
                        attempt = (attempt + 1) % strategyCycle;
                    }
                    // Ends on the best order found, whichever restart produced it.
                    this.data.RestoreSequence(bestPositions, bestEdgeData);
                }
                // Post-processing on the chosen order: chain sorting, the fixed orders and F7HZ.
                // Every layer is then recounted so that costTracker matches the final order before
                // the last transposition.
                this.SortChains();
                this.fixedOrderHandler?.PrepareOrdering(this.data.Layers, this.data.SequenceIndices);
                this.layerPostProcessor?.F7HZ(layoutContext, this.data.SequenceIndices, this.data.Layers, null);
                for (int layer = 0; layer < this.data.Layers.Length; ++layer)
                {
                    this.costTracker.RecountLayer(layer, W3.LayerSweepDirection.b7jx, false);
                }
                // A final transposition runs only when best.i7tM() is positive. Chain sorting is
                // repeated afterwards because the swaps can reorder chain nodes.
                if (this.Transposition && best.i7tM() > 0d)
                {
                    this.TransposeAll();
                    this.SortChains();
                }
            }
            finally
            {
                // Runs even when the sweeps throw, so the layers always end in constraint or
                // column order and the orientation ids are written to the context.
                if (this.sequenceConstraints != null)
                {
                    this.data.SortLayers(this.sequenceConstraints.qNj6(graph, this.data.Layers, this.data.SequenceIndices, false));
                    this.sequenceConstraints.FNjB(graph, layoutContext, false);
                }
                else if (this.columnComparison != null)
                {
                    this.data.SortLayers(this.columnComparison);
                }
                this.data.GroupInfo.WriteOrientationIds(layoutContext);
            }
            // Reached only on normal completion. Restore runs before the lists are copied into the
            // context layers.
            this.data.Restore();
            if (this.data.Layers != null)
            {
                if (this.fixedOrderHandler != null)
                {
                    // With constraints, the full fixed order is applied again. Otherwise only
                    // layers for which costTracker.j7jJ holds are handled, and only when n7jw
                    // holds.
                    if (this.sequenceConstraints != null)
                    {
                        this.fixedOrderHandler.PrepareOrdering(this.data.Layers, this.data.SequenceIndices);
                    }
                    else if (this.costTracker != null && this.costTracker.n7jw())
                    {
                        for (int layer = 0; layer < this.data.Layers.Length; ++layer)
                        {
                            if (this.costTracker.j7jJ(layer))
                            {
                                this.fixedOrderHandler.PrepareGroupOrdering(this.data.Layers[layer], this.data.SequenceIndices, layer);
                            }
                        }
                    }
                }
                // Copies each working list into the matching context layer, so data.Layers needs
                // at least as many entries as the context has layers.
                for (int layer = 0; layer < layers.Count; ++layer)
                {
                    layers[layer].SetNodeOrder(this.data.Layers[layer]);
                }
                this.groupingSupport.ApplyGroupOrder(layoutContext);
                this.swapRestriction?.SortContextLayers(layoutContext);
            }
            // Drops the references to per-call state so that the graph and the buffers are not
            // kept alive between calls.
            this.graph = null;
            this.inNeighborOrdering = null;
            this.outNeighborOrdering = null;
            this.columnComparison = null;
            this.nodeColumns = null;
            this.costTracker = null;
            this.groupingSupport = null;
            this.crossingCounter = null;
            this.data = null;
        }

        /// <summary>
        /// An explicit setting wins. Otherwise the count is 14 when less than 100 ms remain, or
        /// when the graph has more than 200 nodes and less than 10 s remain; in other cases it is
        /// the default of 50. Example: 300 nodes with 5 s left give 14.
        /// </summary>
        private int GetRoundCount()
        {
            if (this.randomizationRoundsSet)
            {
                return this.randomizationRounds;
            }
            if (this.maxDurationMillis < 100 || (this.graph.Nodes.Count > 200 && this.maxDurationMillis < 10000))
            {
                return 14;
            }
            return this.randomizationRounds;
        }

        /// <summary>
        /// Number of rounds allowed without improvement after i7tM() reaches zero: 0 for more than
        /// 3000 edges or under 100 ms, 4 for more than 300 edges or under 10 s, and 8 otherwise.
        /// Example: 500 edges with a minute left give 4.
        /// </summary>
        private int GetPatience()
        {
            if (this.graph.Edges.Count > 3000 || this.maxDurationMillis < 100)
            {
                return 0;
            }
            if (this.graph.Edges.Count > 300 || this.maxDurationMillis < 10000)
            {
                return 4;
            }
            return 8;
        }

        /// <summary>
        /// True while the time since startTime is at most StopDuration and the abort controller's
        /// Check returns false.
        /// </summary>
        private bool IsTimeLeft()
        {
            return W3.TimeLimitClock.Elapsed(this.startTime) <= this.stopDuration && !this.abortController.Check();
        }

        /// <summary>
        /// Gives each node a tendency from the side flags of its edges. It is 1 if every edge
        /// flagged ±1 has side 1, -1 if every such edge has side -1, and 0 when both sides appear
        /// or neither does. The layers are then sorted by tendency.
        /// </summary>
        private static void SortByTendency(W3.LayerSequencingData sequencingData)
        {
            int[] nodeTendency = new int[sequencingData.SequenceIndices.Length];
            foreach (GraphNode node in sequencingData.Graph.Nodes)
            {
                sbyte tendency = 0;
                foreach (GraphEdge edge in node.Edges)
                {
                    // -3 marks a node whose edges use both sides; no later edge can change that,
                    // so the loop stops.
                    if (tendency <= -3)
                    {
                        break;
                    }
                    // The flag comes from the primary array when the node is the edge's source,
                    // and from the secondary array otherwise.
                    sbyte side = edge.Source == node ? sequencingData.PrimaryFlags[edge.Index] : sequencingData.SecondaryFlags[edge.Index];
                    if (side == -1)
                    {
                        tendency = (sbyte)(tendency != 1 ? -1 : -3);
                        continue;
                    }
                    if (side == 1)
                    {
                        tendency = (sbyte)(tendency != -1 ? 1 : -3);
                    }
                }
                // The mixed value -3 becomes 0, the same as a node without flagged edges. Example:
                // sides 1, 0, 1 give 1; sides -1 then 1 give -3, stored as 0.
                nodeTendency[node.Index] = tendency < -1 ? 0 : tendency;
            }
            // The arguments are swapped compared with the other comparisons in this class, which
            // reverses the order.
            Comparison<GraphNode> byTendency = (first, second) => W3.IEnumerableExtensions.Compare(nodeTendency[second.Index], nodeTendency[first.Index]);
            sequencingData.SortLayers(byTendency);
        }

        /// <summary>
        /// Reads the grid column of each layered node. Columns are turned on only when some node
        /// has one and the highest column index is above 0, so a grid that uses only column 0 is
        /// ignored. Returns whether columns are active.
        /// </summary>
        private bool InitializeColumns(zaldaNia.Layout.Graph.LayoutGraph layoutGraph, NodeList[] layers, HierarchicalLayoutContext context)
        {
            int[] columns = new int[layoutGraph.Nodes.Count];
            int assignedCount;
            int maxColumn;
            for (int i = 0; i < columns.Length; ++i)
            {
                columns[i] = -1;
            }
            assignedCount = 0;
            maxColumn = -1;
            for (int layer = 0; layer < layers.Length; layer++)
            {
                for (NodeCell cell = layers[layer].FirstCell; cell != null; cell = cell.Next)
                {
                    GraphNode node = cell.Info;
                    zaldaNia.Layout.Grid.LayoutGrid.Column column = context.GetNodeContext(node).Column;
                    if (column != null)
                    {
                        ++assignedCount;
                        int columnIndex = column.Index;
                        columns[node.Index] = columnIndex;
                        maxColumn = System.Math.Max(maxColumn, columnIndex);
                    }
                }
            }
            if (assignedCount > 0 && maxColumn > 0)
            {
                this.nodeColumns = columns;
                this.layerColumnLimits = new int[layers.Length];
                for (int i = 0; i < this.layerColumnLimits.Length; i++)
                {
                    this.layerColumnLimits[i] = maxColumn;
                }
                if (this.groupingSupport != null && this.groupingSupport.HasGroups)
                {
                    this.groupingSupport.AdjustPositionsForGroups(layers, columns, this.layerColumnLimits);
                }
                return true;
            }
            // Both arrays are reset so that the later code sees columns as inactive.
            this.nodeColumns = null;
            this.layerColumnLimits = null;
            return false;
        }

        /// <summary>
        /// Factory passed to k7t7. Each mover appends cells to the end of their layer in visit
        /// order.
        /// </summary>
        private CellMover CreateCellMover(NodeCell[] cells, int[] layerIndices)
        {
            return new CellMover(this, cells, layerIndices);
        }

        /// <summary>
        /// Repeats sweeps from changing start layers until two sweeps score worse than the best,
        /// six score equal, or best.n7tP() fails. The best order is saved in local buffers and
        /// restored only when the last sweep did not reach it. If no sweep improves on the start,
        /// the order from the last sweep stays.
        /// </summary>
        private W3.ConfigurationCost RunSweeps(W3.RandomSource random, HierarchicalLayoutContext context)
        {
            bool improved = false;
            W3.ConfigurationCost best = new W3.ConfigurationCost();
            W3.ConfigurationCost current = null;
            int[] positions = new int[this.data.SequenceIndices.Length];
            int[] edgeData = new int[this.data.GroupInfo.OrientationIds.Length];
            // Resolves the start mode: AnyRandom draws PNoX(4), Random draws PNoX(2), and the
            // other modes are used as they are.
            StartLayerMode mode = (StartLayerMode)(this.startLayerMode == StartLayerMode.AnyRandom ? random.PNoX(4) : ((int)this.startLayerMode >= 0 ? (int)this.startLayerMode : random.PNoX(2)));
            // On abort it returns the default cost without sweeping.
            if (this.abortController.Check())
            {
                return best;
            }
            int equalCount = 0;
            int worseCount = 0;
            while (worseCount < 2 && equalCount < 6 && best.n7tP())
            {
                current = this.Sweep(mode, random, context);
                if (current.P7t8(best))
                {
                    best = current;
                    improved = true;
                    this.data.SaveSequence(positions, edgeData);
                }
                else if (best.P7t8(current))
                {
                    ++worseCount;
                }
                else
                {
                    ++equalCount;
                }
                // UpperHalf and LowerHalf alternate; after Designated or First, the next mode is
                // drawn with PNoX(2).
                mode = (StartLayerMode)((int)mode > 1 ? random.PNoX(2) : ((int)mode + 1) % 2);
            }
            // current holds the last sweep's score. If best is still better, the data holds a
            // worse order and is rolled back.
            if (improved && best.P7t8(current))
            {
                this.data.RestoreSequence(positions, edgeData);
            }
            return best;
        }

        /// <summary>
        /// One full sweep: orders the layers on both sides of a start layer, moving outward from
        /// it, each against its neighbor that is already ordered. It then optionally transposes all
        /// layers and scores the result.
        /// </summary>
        private W3.ConfigurationCost Sweep(StartLayerMode mode, W3.RandomSource random, HierarchicalLayoutContext context)
        {
            this.graph.MXLr();
            int startLayer;
            switch (mode)
            {
                // Example with 10 layers: a draw of 6 starts at layer 3 in UpperHalf mode and at
                // layer 8 in LowerHalf mode.
                case StartLayerMode.UpperHalf:
                    startLayer = random.PNoX(this.data.Layers.Length) / 2;
                    break;
                case StartLayerMode.LowerHalf:
                    startLayer = (this.data.Layers.Length + random.PNoX(this.data.Layers.Length)) / 2;
                    break;
                case StartLayerMode.Designated:
                    startLayer = this.data.WidestLayer;
                    break;
                // First and any other value start at layer 0.
                default:
                    startLayer = 0;
                    break;
            }
            this.groupingSupport.ProcessLayer(startLayer);
            this.costTracker.RecountLayer(startLayer, W3.LayerSweepDirection.b7jO, false);
            W3.DefaultingHashMap<GraphNode, zaldaNia.Layout.Grid.LayoutGrid.Column[]> columnCache = new W3.DefaultingHashMap<GraphNode, zaldaNia.Layout.Grid.LayoutGrid.Column[]>();
            // Lower-indexed layers are ordered outward from the start, each against layer + 1;
            // higher-indexed layers are ordered against layer - 1.
            for (int layer = startLayer - 1; layer >= 0; layer--)
            {
                this.OrderByLowerLayer(this.data.Layers, layer, context, columnCache);
            }
            for (int layer = startLayer + 1; layer < this.data.Layers.Length; layer++)
            {
                this.OrderByUpperLayer(this.data.Layers, layer, context, columnCache);
            }
            if (this.Transposition)
            {
                this.TransposeAll();
            }
            // Score made of the weighted crossings and costTracker's Y7jk value; scores are
            // compared with P7t8.
            return this.CreateScore();
        }

        /// <summary>
        /// costTracker is null-checked here, and a missing tracker counts as 0.
        /// </summary>
        private W3.ConfigurationCost CreateScore()
        {
            double crossings = this.crossingCounter.d7cj();
            int secondaryCost = this.costTracker?.Y7jk() ?? 0;
            return new W3.ConfigurationCost(crossings, secondaryCost);
        }

        /// <summary>
        /// Orders a layer against the fixed layer just before it. It computes a weight per node and
        /// adds a small tie-break from the current position plus column offsets or constraint
        /// ranges. It then sorts the layer, lets the helpers adjust it, and optionally swaps
        /// against the fixed layer.
        /// </summary>
        private void OrderByUpperLayer(NodeList[] layers, int layerIndex, HierarchicalLayoutContext context, W3.DefaultingHashMap<GraphNode, zaldaNia.Layout.Grid.LayoutGrid.Column[]> columnCache)
        {
            NodeList fixedLayer = layers[layerIndex - 1];
            NodeList nodes = layers[layerIndex];
            int fixedCount = fixedLayer.Count;
            int count = nodes.Count;
            // Starts at 1 so that the constraint scaling never divides by less than 1.
            float maxWeight = 1.0f;
            for (NodeCell cell = nodes.FirstCell; cell != null; cell = cell.Next)
            {
                GraphNode node = cell.Info;
                int index = node.Index;
                switch (this.WeightHeuristic)
                {
                    case SequencerWeightHeuristic.Barycenter:
                        this.data.NodeWeights[index] = this.BarycenterWeight(node, count, false, fixedCount, this.data.SequenceIndices);
                        break;
                    case SequencerWeightHeuristic.Median:
                        this.data.NodeWeights[index] = this.MedianWeight(node, count, false, fixedCount, this.data.SequenceIndices);
                        this.UpdateGroupMedianWeights(node, count, false, fixedCount, this.data.SequenceIndices);
                        break;
                }
                // Tie-break that keeps nodes with equal weights in their current order. Example: 5
                // nodes in the fixed layer and position 3 add 3 / 1000 = 0.003.
                this.data.NodeWeights[index] += (float)this.data.SequenceIndices[index] / (fixedCount * 200);
                if (this.nodeColumns != null)
                {
                    int column = this.nodeColumns[index];
                    if (column < 0)
                    {
                        // Nodes without a column are stretched across the whole column span.
                        this.data.NodeWeights[index] = 2.0f * this.data.NodeWeights[index] * (this.layerColumnLimits[layerIndex] + 1);
                    }
                    else
                    {
                        // Column c adds 2(c + 1)(fixedCount + 1). Example: column 2 with 5 fixed
                        // nodes adds 36, which moves the node into column 2's band.
                        this.data.NodeWeights[index] += (column + 1) * (fixedCount + 1) * 2;
                    }
                }
                if (maxWeight < this.data.NodeWeights[index])
                {
                    maxWeight = this.data.NodeWeights[index];
                }
            }
            if (this.sequenceConstraints != null)
            {
                for (NodeCell cell = nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    int index = cell.Info.Index;
                    // Normalizes the weight into [0, 1] and maps it onto this node's allowed range
                    // [ConstraintIndices, ConstraintIndices + SecondaryConstraintIndices].
                    this.data.NodeWeights[index] = this.data.NodeWeights[index] / maxWeight * this.data.SecondaryConstraintIndices[index] + this.data.ConstraintIndices[index];
                }
            }
            // ArrangeGroups runs on the new weights before the layer is sorted.
            this.data.ArrangeGroups(nodes);
            // With groups, GroupingSupport sorts the layer using the direction flag true and the
            // shared columnCache; otherwise the layer is sorted by weight.
            if (this.groupingSupport.HasGroups)
            {
                this.groupingSupport.SortLayer(nodes, layerIndex, this.data.NodeWeights, this.data.SequenceIndices, true, columnCache);
            }
            else
            {
                this.data.SortLayerByWeight(layerIndex);
            }
            // The recount follows the sort so that costTracker reflects the new order before the
            // helpers and the swaps run.
            this.costTracker.RecountLayer(layerIndex, W3.LayerSweepDirection.a7j8, true);
            this.layerPostProcessor?.c7HF(nodes, this.data.SequenceIndices, context);
            this.fixedOrderHandler?.PrepareGroupOrdering(nodes, this.data.SequenceIndices, layerIndex);
            this.swapRestriction?.SortLayer(nodes, this.data.SequenceIndices, layerIndex);
            // Only the target-port comparison is passed, and TransposeLayer gets up only;
            // OrderByLowerLayer uses the opposite pair.
            if (this.Transposition)
            {
                W3.HierarchicalLayoutUtil.SortIncidentEdges(nodes, this.data, this.data.TargetPortComparison, null);
                this.TransposeLayer(nodes, true, false);
            }
        }

        /// <summary>
        /// Mirror of OrderByUpperLayer with layer + 1 as the fixed layer. Weights come from
        /// out-edges (downward is true), the sort direction flag is false, and transposition uses
        /// the source-port comparison with down only.
        /// </summary>
        private void OrderByLowerLayer(NodeList[] layers, int layerIndex, HierarchicalLayoutContext context, W3.DefaultingHashMap<GraphNode, zaldaNia.Layout.Grid.LayoutGrid.Column[]> columnCache)
        {
            NodeList fixedLayer = layers[layerIndex + 1];
            NodeList nodes = layers[layerIndex];
            int fixedCount = fixedLayer.Count;
            int count = nodes.Count;
            float maxWeight = 1.0f;
            for (NodeCell cell = nodes.FirstCell; cell != null; cell = cell.Next)
            {
                GraphNode node = cell.Info;
                int index = node.Index;
                switch (this.WeightHeuristic)
                {
                    case SequencerWeightHeuristic.Barycenter:
                        this.data.NodeWeights[index] = this.BarycenterWeight(node, count, true, fixedCount, this.data.SequenceIndices);
                        break;
                    case SequencerWeightHeuristic.Median:
                        this.data.NodeWeights[index] = this.MedianWeight(node, count, true, fixedCount, this.data.SequenceIndices);
                        this.UpdateGroupMedianWeights(node, count, true, fixedCount, this.data.SequenceIndices);
                        break;
                }
                this.data.NodeWeights[index] += (float)this.data.SequenceIndices[index] / (fixedCount * 200);
                if (this.nodeColumns != null)
                {
                    int column = this.nodeColumns[index];
                    if (column < 0)
                    {
                        this.data.NodeWeights[index] = 2.0f * this.data.NodeWeights[index] * (this.layerColumnLimits[layerIndex] + 1);
                    }
                    else
                    {
                        this.data.NodeWeights[index] += (column + 1) * (fixedCount + 1) * 2;
                    }
                }
                if (maxWeight < this.data.NodeWeights[index])
                {
                    maxWeight = this.data.NodeWeights[index];
                }
            }
            if (this.sequenceConstraints != null)
            {
                for (NodeCell cell = nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    int index = cell.Info.Index;
                    this.data.NodeWeights[index] = this.data.NodeWeights[index] / maxWeight * this.data.SecondaryConstraintIndices[index] + this.data.ConstraintIndices[index];
                }
            }
            this.data.ArrangeGroups(nodes);
            if (this.groupingSupport.HasGroups)
            {
                this.groupingSupport.SortLayer(nodes, layerIndex, this.data.NodeWeights, this.data.SequenceIndices, false, columnCache);
            }
            else
            {
                this.data.SortLayerByWeight(layerIndex);
            }
            this.costTracker.RecountLayer(layerIndex, W3.LayerSweepDirection.y7jP, true);
            this.layerPostProcessor?.c7HF(nodes, this.data.SequenceIndices, context);
            this.fixedOrderHandler?.PrepareGroupOrdering(nodes, this.data.SequenceIndices, layerIndex);
            this.swapRestriction?.SortLayer(nodes, this.data.SequenceIndices, layerIndex);
            if (this.Transposition)
            {
                W3.HierarchicalLayoutUtil.SortIncidentEdges(nodes, this.data, null, this.data.SourcePortComparison);
                this.TransposeLayer(nodes, false, true);
            }
        }

        /// <summary>
        /// Median of the positions of the node's neighbors in the fixed layer, each shifted by
        /// small side and group offsets. The downward case reads out-edges and the upward case
        /// reads in-edges. When a neighbor lies in no layer, the code uses the far node of another
        /// edge at that neighbor, with the group offsets subtracted.
        /// </summary>
        private float MedianWeight(GraphNode node, int count, bool downward, int fixedCount, int[] positions)
        {
            int size = 0;
            if (downward)
            {
                for (GraphEdge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    int target = edge.Target.Index;
                    if (this.data.LayerIndices[target] < 0)
                    {
                        // Another in-edge of the same target, found through the linked list; the
                        // target needs a second in-edge for this step.
                        GraphEdge other = edge.NextLinked ?? edge.PreviousLinked;
                        GraphNode source = other.Source;
                        float weight = positions[source.Index];
                        weight += this.SourceSideOffset(other);
                        weight -= this.SourceGroupOffset(other);
                        weight -= this.SourceSecondaryOffset(other);
                        // DegreeBuffer is shared scratch space that every call overwrites, so it
                        // must hold at least the node's degree.
                        this.data.DegreeBuffer[size++] = weight;
                    }
                    else
                    {
                        float weight = positions[target];
                        weight += this.TargetSideOffset(edge);
                        weight += this.TargetGroupOffset(edge);
                        weight += this.TargetSecondaryOffset(edge);
                        this.data.DegreeBuffer[size++] = weight;
                    }
                }
            }
            else
            {
                for (GraphEdge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    int source = edge.Source.Index;
                    if (this.data.LayerIndices[source] < 0)
                    {
                        GraphEdge other = edge.Next ?? edge.Previous;
                        GraphNode target = other.Target;
                        float weight = positions[target.Index];
                        weight += this.TargetSideOffset(other);
                        weight -= this.TargetGroupOffset(other);
                        weight -= this.TargetSecondaryOffset(other);
                        this.data.DegreeBuffer[size++] = weight;
                    }
                    else
                    {
                        float weight = positions[source];
                        weight += this.SourceSideOffset(edge);
                        weight += this.SourceGroupOffset(edge);
                        weight += this.SourceSecondaryOffset(edge);
                        this.data.DegreeBuffer[size++] = weight;
                    }
                }
            }
            // With no edges on this side, the node's own position is scaled to the fixed layer's
            // span. Example: position 2 in a 5-node layer against a 9-node fixed layer gives 8 * 2
            // / 4 = 4.
            if (size == 0)
            {
                return (float)((fixedCount - 1) * positions[node.Index]) / (float)(count - 1);
            }
            return W3.HierarchicalLayoutUtil.Median(this.data.DegreeBuffer, size);
        }

        /// <summary>
        /// With split groups, stores a median weight in GroupNodeWeights for each member of the
        /// node's split; without splits it does nothing.
        /// </summary>
        private void UpdateGroupMedianWeights(GraphNode node, int count, bool downward, int fixedCount, int[] positions)
        {
            if (!this.data.GroupInfo.HasSplits)
            {
                return;
            }
            foreach (GraphNode member in this.data.GroupInfo.GetSplit(node).Nodes)
            {
                this.data.GroupNodeWeights[member.Index] = this.GroupMedianWeight(node, member, count, downward, fixedCount, positions);
            }
        }

        /// <summary>
        /// Median for one member over its own edges, each mapped to its original edge. A member
        /// with no edges on this side falls back to the scaled position of the whole node.
        /// </summary>
        private float GroupMedianWeight(GraphNode node, GraphNode member, int count, bool downward, int fixedCount, int[] positions)
        {
            if ((downward ? member.OutDegree : member.InDegree) == 0)
            {
                return (float)((fixedCount - 1) * positions[node.GetRawIndex()]) / (float)(count - 1);
            }
            int size = 0;
            if (downward)
            {
                foreach (GraphEdge edge in member.OutEdges)
                {
                    this.data.DegreeBuffer[size++] = this.OutEdgeTargetPosition(this.data.GroupInfo.GetOriginalEdge(edge), positions, count, fixedCount);
                }
            }
            else
            {
                foreach (GraphEdge edge in member.InEdges)
                {
                    this.data.DegreeBuffer[size++] = this.InEdgeSourcePosition(this.data.GroupInfo.GetOriginalEdge(edge), positions, count, fixedCount);
                }
            }
            return W3.HierarchicalLayoutUtil.Median(this.data.DegreeBuffer, size);
        }

        /// <summary>
        /// Mean neighbor position. Without splits it is NodeBarycenter of the node itself. With
        /// splits, each member's barycenter is stored in GroupNodeWeights, and the node weight is
        /// the degree-weighted sum over the members divided by the node's degree. Example: members
        /// with degrees 2 and 1 and barycenters 3 and 6, with node degree 3, give (6 + 6) / 3 = 4.
        /// </summary>
        private float BarycenterWeight(GraphNode node, int count, bool downward, int fixedCount, int[] positions)
        {
            node.Graph.MXLr();
            int degree = downward ? node.OutDegree : node.InDegree;
            if (degree == 0)
            {
                return (float)((fixedCount - 1) * positions[node.GetRawIndex()]) / (float)(count - 1);
            }
            if (!this.data.GroupInfo.HasSplits)
            {
                return this.NodeBarycenter(node, node, count, downward, fixedCount, positions);
            }
            W3.PortAlignmentSplitter.NodeSplit group = this.data.GroupInfo.GetSplit(node);
            float sum = 0f;
            foreach (GraphNode member in group.Nodes)
            {
                float weight = this.NodeBarycenter(node, member, count, downward, fixedCount, positions);
                int memberDegree = downward ? member.OutDegree : member.InDegree;
                this.data.GroupNodeWeights[member.GetRawIndex()] = weight;
                sum += memberDegree * weight;
            }
            return sum / degree;
        }

        /// <summary>
        /// Sum of the neighbor positions over the member's edges, divided by its degree; each edge
        /// is first mapped to its original. Example: neighbors at 1, 2 and 6 give 3.
        /// </summary>
        private float NodeBarycenter(GraphNode node, GraphNode member, int count, bool downward, int fixedCount, int[] positions)
        {
            int degree = downward ? member.OutDegree : member.InDegree;
            if (degree == 0)
            {
                return (float)((fixedCount - 1) * positions[node.GetRawIndex()]) / (float)(count - 1);
            }
            float sum = 0f;
            if (downward)
            {
                for (GraphEdge edge = member.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    sum += this.OutEdgeTargetPosition(this.data.GroupInfo.GetOriginalEdge(edge), positions, count, fixedCount);
                }
            }
            else
            {
                for (GraphEdge edge = member.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    sum += this.InEdgeSourcePosition(this.data.GroupInfo.GetOriginalEdge(edge), positions, count, fixedCount);
                }
            }
            return sum / degree;
        }

        /// <summary>
        /// Position of the source of an in-edge, read against the fixed layer. If the source lies
        /// in no layer, the code uses the target of another out-edge of that source. That position
        /// is scaled like the no-edge fallback, and the group offsets are subtracted.
        /// </summary>
        private float InEdgeSourcePosition(GraphEdge edge, int[] positions, int count, int fixedCount)
        {
            GraphEdge original = this.data.GroupInfo.GetOriginalEdge(edge);
            int source = original.Source.GetRawIndex();
            if (this.data.LayerIndices[source] < 0)
            {
                GraphEdge other = original.Next ?? original.Previous;
                GraphNode target = other.Target;
                return (float)((fixedCount - 1) * positions[target.GetRawIndex()]) / (float)(count - 1) + this.TargetSideOffset(other) - this.TargetGroupOffset(other) - this.TargetSecondaryOffset(other);
            }
            return positions[source] + this.SourceSideOffset(original) + this.SourceGroupOffset(original) + this.SourceSecondaryOffset(original);
        }

        /// <summary>
        /// Mirror of InEdgeSourcePosition for out-edges: when the target lies in no layer, it uses
        /// the source of another in-edge of that target.
        /// </summary>
        private float OutEdgeTargetPosition(GraphEdge edge, int[] positions, int count, int fixedCount)
        {
            GraphEdge original = this.data.GroupInfo.GetOriginalEdge(edge);
            int target = original.Target.GetRawIndex();
            if (this.data.LayerIndices[target] < 0)
            {
                GraphEdge other = original.NextLinked ?? original.PreviousLinked;
                GraphNode source = other.Source;
                return (float)((fixedCount - 1) * positions[source.GetRawIndex()]) / (float)(count - 1) + this.SourceSideOffset(other) - this.SourceGroupOffset(other) - this.SourceSecondaryOffset(other);
            }
            return positions[target] + this.TargetSideOffset(original) + this.TargetGroupOffset(original) + this.TargetSecondaryOffset(original);
        }

        /// <summary>
        /// Returns -0.3 for side flag -1, +0.3 for 1 and 0 otherwise. Example: a neighbor at
        /// position 4 with flag 1 and group value 2 gives 4 + 0.3 + 0.02 = 4.32.
        /// </summary>
        private float SourceSideOffset(GraphEdge edge)
        {
            sbyte side = this.data.PrimaryFlags[edge.Index];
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
            return 0.0f;
        }

        private float TargetSideOffset(GraphEdge edge)
        {
            sbyte side = this.data.SecondaryFlags[edge.Index];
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
            return 0.0f;
        }

        /// <summary>
        /// The group value is scaled by 0.01; for example, a value of 2 adds 0.02.
        /// </summary>
        private float SourceGroupOffset(GraphEdge edge)
        {
            return this.data.PrimaryValues[edge.Index] * 0.01f;
        }

        private float TargetGroupOffset(GraphEdge edge)
        {
            return this.data.SecondaryValues[edge.Index] * 0.01f;
        }

        /// <summary>
        /// The orientation id is scaled by 0.01; for example, id 3 adds 0.03.
        /// </summary>
        private float SourceSecondaryOffset(GraphEdge edge)
        {
            return this.data.GroupInfo.GetSourceOrientationId(edge) * 0.01f;
        }

        private float TargetSecondaryOffset(GraphEdge edge)
        {
            return this.data.GroupInfo.GetTargetOrientationId(edge) * 0.01f;
        }

        /// <summary>
        /// Runs two passes. From layer 1 onward, chains are sorted behind their predecessors; then,
        /// from the second-to-last layer back to 0, chains are sorted before their successors.
        /// </summary>
        private void SortChains()
        {
            if (!this.IsChainSortingEnabled())
            {
                return;
            }
            for (int layer = 1; layer < this.data.Layers.Length; layer++)
            {
                this.SortChainsByPredecessor(layer);
            }
            for (int layer = this.data.Layers.Length - 2; layer >= 0; layer--)
            {
                this.SortChainsBySuccessor(layer);
            }
        }

        private void SortChainsByPredecessor(int layer)
        {
            this.SortChainsInLayer(layer, this.FollowsPredecessor, this.inNeighborOrdering);
        }

        private void SortChainsBySuccessor(int layer)
        {
            this.SortChainsInLayer(layer, this.FollowsSuccessor, this.outNeighborOrdering);
        }

        /// <summary>
        /// y7cH value of the first in-edge, or 0 when there is no in-edge. The Follows predicates
        /// compare it with OutCrossingWeight.
        /// </summary>
        private double InCrossingWeight(GraphNode node)
        {
            if (node.InDegree <= 0)
            {
                return 0d;
            }
            return this.crossingCounter.y7cH(node.FirstInEdge.Index);
        }

        private double OutCrossingWeight(GraphNode node)
        {
            if (node.OutDegree <= 0)
            {
                return 0d;
            }
            return this.crossingCounter.y7cH(node.FirstOutEdge.Index);
        }

        /// <summary>
        /// Splits a layer into runs of consecutive chain nodes and sorts each run with SortRun. A
        /// run ends at a blocked node, at a node that fails isChainNode or is constrained by XNjI,
        /// or at a node that cannot swap with the run's first node. The node that ends a run starts
        /// a new one when it is itself a matching chain node.
        /// </summary>
        private void SortChainsInLayer(int layer, Predicate<GraphNode> isChainNode, NeighborOrdering ordering)
        {
            NodeList nodes = this.data.Layers[layer];
            NodeCell runStart = null;
            bool blocked = false;
            for (NodeCell cell = nodes.FirstCell; cell != null; cell = cell.Next)
            {
                GraphNode node = cell.Info;
                // The blocked value from p7ty carries over from node to node, as in SwapForward,
                // and a blocked node discards the open run without sorting it.
                blocked = this.fixedOrderHandler != null && W3.HierarchicalLayoutUtil.p7ty(node.GetRawIndex(), blocked, this.data, this.groupingSupport, this.fixedOrderHandler);
                if (blocked)
                {
                    runStart = null;
                }
                else if (runStart == null)
                {
                    // A run may start at any chain node; the XNjI constraint test applies only to
                    // the later members.
                    if (isChainNode(node))
                    {
                        runStart = cell;
                    }
                }
                else
                {
                    bool constrained = this.sequenceConstraints?.XNjI(this.graph, node) ?? false;
                    bool matches = isChainNode(node) && !constrained;
                    if (!matches || !this.CanSwap(runStart.Info, node))
                    {
                        this.SortRun(runStart, cell, ordering);
                        runStart = matches ? cell : null;
                    }
                }
            }
            // Sorts a run that is still open at the end of the layer; a null end means up to the
            // end of the list.
            if (runStart != null)
            {
                this.SortRun(runStart, null, ordering);
            }
        }

        /// <summary>
        /// Four stable passes over nested node sets. All nodes with a layered neighbor are sorted
        /// by neighbor position, then those with a side by side, then those with a positive group
        /// by group, and finally those with only a positive secondary group. Each pass rewrites
        /// only the cells of matching nodes, so the other nodes keep their places.
        /// </summary>
        private void SortRun(NodeCell start, NodeCell end, NeighborOrdering ordering)
        {
            int count = this.CollectMatching(start, end, ordering.HasLayeredNeighbor);
            W3.ArrayOps.StableSortRange<GraphNode>(this.data.NodeBuffer, 0, count, ordering.CompareByNeighbor, this.data.SortBuffer);
            this.WriteBack(count, start, ordering.HasLayeredNeighbor);
            count = this.CollectMatching(start, end, ordering.HasSide);
            W3.ArrayOps.StableSortRange<GraphNode>(this.data.NodeBuffer, 0, count, ordering.CompareByNeighborAndSide, this.data.SortBuffer);
            this.WriteBack(count, start, ordering.HasSide);
            count = this.CollectMatching(start, end, ordering.HasGroup);
            W3.ArrayOps.StableSortRange<GraphNode>(this.data.NodeBuffer, 0, count, ordering.CompareByNeighborSideAndGroup, this.data.SortBuffer);
            this.WriteBack(count, start, ordering.HasGroup);
            count = this.CollectMatching(start, end, ordering.HasSecondaryGroup);
            W3.ArrayOps.StableSortRange<GraphNode>(this.data.NodeBuffer, 0, count, ordering.CompareByNeighborSideAndSecondaryGroup, this.data.SortBuffer);
            this.WriteBack(count, start, ordering.HasSecondaryGroup);
        }

        /// <summary>
        /// Copies the nodes of [start, end) that match into NodeBuffer, in list order, and returns
        /// how many there are.
        /// </summary>
        private int CollectMatching(NodeCell start, NodeCell end, Predicate<GraphNode> predicate)
        {
            int count = 0;
            for (NodeCell cell = start; cell != end; cell = cell.Next)
            {
                GraphNode node = cell.Info;
                if (predicate(node))
                {
                    this.data.NodeBuffer[count++] = node;
                }
            }
            return count;
        }

        /// <summary>
        /// Writes the sorted buffer back into the cells whose current node matches, from start
        /// onward, and updates SequenceIndices. Positions count up from start's index by one per
        /// cell, so the indices along the list must be consecutive. None of the predicates reads
        /// positions, so rewriting the cells does not change which ones match. Example: cells a
        /// (match), b (no match) and c (match) at 4 to 6 with buffer [c, a] put c at 4 and a at 6.
        /// </summary>
        private void WriteBack(int count, NodeCell start, Predicate<GraphNode> predicate)
        {
            NodeCell cell = start;
            int position = this.data.SequenceIndices[start.Info.Index];
            int written = 0;
            while (written < count)
            {
                while (!predicate(cell.Info))
                {
                    cell = cell.Next;
                    ++position;
                }
                GraphNode node = this.data.NodeBuffer[written];
                cell.Info = node;
                this.data.SequenceIndices[node.Index] = position;
                cell = cell.Next;
                ++position;
                ++written;
            }
        }

        /// <summary>
        /// A chain node that follows its predecessor has exactly one in-edge, from a layered node,
        /// and at most one out-edge, and its in-edge weight is at least its out-edge weight.
        /// Example: in-edge weight 2 and out-edge weight 1 match; with no out-edge, the out weight
        /// is 0.
        /// </summary>
        private bool FollowsPredecessor(GraphNode node)
        {
            return node.InDegree == 1 && node.OutDegree <= 1
                && this.data.LayerIndices[node.FirstInEdge.Source.Index] >= 0 && this.InCrossingWeight(node) >= this.OutCrossingWeight(node);
        }

        /// <summary>
        /// Mirror of FollowsPredecessor: exactly one out-edge to a layered node, at most one
        /// in-edge, and an out-edge weight at least the in-edge weight.
        /// </summary>
        private bool FollowsSuccessor(GraphNode node)
        {
            return node.OutDegree == 1 && node.InDegree <= 1
                && this.data.LayerIndices[node.FirstOutEdge.Target.Index] >= 0 && this.OutCrossingWeight(node) >= this.InCrossingWeight(node);
        }

        /// <summary>
        /// Depth-first search that reorders layers by visit order. Each node it enters has its cell
        /// moved to the end of its layer, so every layer ends in the order in which the search
        /// entered its nodes.
        /// </summary>
        private sealed class CellMover : W3.DepthFirstSearch
        {
            private readonly NodeCell[] cells;
            private readonly int[] layerIndices;
            private readonly DefaultSequencer sequencer;

            public CellMover(DefaultSequencer sequencer, NodeCell[] cells, int[] layerIndices) : base()
            {
                this.sequencer = sequencer;
                this.cells = cells;
                this.layerIndices = layerIndices;
            }

            protected override void EnterNode(GraphNode node, int value)
            {
                NodeCell cell = this.cells[node.Index];
                // layerIndices holds the layer plus one, so values of zero or below leave the cell
                // where it is.
                int layer = this.layerIndices[node.Index] - 1;
                if (layer >= 0)
                {
                    NodeList nodes = this.sequencer.data.Layers[layer];
                    nodes.RemoveCell(cell);
                    nodes.AddLastCell(cell);
                }
            }
        }

        private bool reduceDoubleCrossings = true;

        /// <summary>Set by the core from its ReduceDoubleCrossings property (off when port groups are present).</summary>
        internal void SetReduceDoubleCrossings(bool value) => reduceDoubleCrossings = value;
    }
}

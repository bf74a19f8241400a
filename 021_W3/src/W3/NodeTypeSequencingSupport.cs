/*
 * Groups nodes of the same node type into contiguous runs within each layer of a hierarchical
 * layout by moving single cells of the layer lists and keeping the shared positions array in step.
 * The constructor reads the node types and decides whether any layer mixes types. It also sets a
 * time budget and, for tree graphs, spreads types to untyped neighbours before it records each
 * layer's distinct types. OptimizeLayer then merges the separate runs of each type and keeps a
 * move only when the layer's cost measure rises, undoing it otherwise. The same type data also
 * sorts edges by type rank, and a small adapter class turns a graph layerer's output into context
 * layers.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3 { 
    internal sealed class NodeTypeSequencingSupport { 
        /// <summary>
        /// Set by each OptimizeLayer call and read by MoveBlockTowards to decide which evaluator
        /// checks a candidate move must pass.
        /// </summary>
        private LayerSweepDirection checkMode; 
        /// <summary>
        /// Fixed in the constructor; when false, OptimizeLayer calls flagged as optional return at
        /// once.
        /// </summary>
        private readonly bool optionalPassesEnabled; 
        private readonly M7DO moveEvaluator; 
        private readonly YList<Node>[] layers; 
        /// <summary>
        /// Indexed by node index; holds each node's slot in its layer, and MoveCell keeps it equal
        /// to the cell order of the layer lists.
        /// </summary>
        private readonly int[] positions;      
        private IMapper<Node, object> nodeTypes; 
        private bool hasMixedTypes; 
        private List<object>[] layerTypes; 
        /// <summary>
        /// Counts nodes that had a type before propagation; it sizes the rank table of the edge
        /// comparer.
        /// </summary>
        private int typedNodeCount; 
        /// <summary>
        /// Per node index; holds the original types plus any added by propagation, and is what
        /// GetNodeType reads once it is set.
        /// </summary>
        private object[] nodeTypeCache; 
        private IMapper<Node, bool> movableNodes; 
        private readonly TimeSpan timeLimit;
        private readonly DateTime startTime; 
        private readonly LayoutAbortController abortController; 

        internal NodeTypeSequencingSupport(LayoutGraph graph, HierarchicalLayoutContext context, YList<Node>[] layers, int[] positions, IHierarchicalConstraintSupport constraintSupport, int[] indicesA, int[] indicesB, double[] values, TimeSpan maximumDuration, LayoutAbortController abortController) 
        { 
            int edgeCount = graph.Edges.Count; 
            var remainingTime = abortController.timeToStopTime(); 
            var availableTime = remainingTime < maximumDuration ? remainingTime : maximumDuration; 
            // Example: 300 ms left on the abort controller, a 2 s maximum and 150 edges give 300
            // ms available, which is neither above 500 ms nor paired with fewer than 100 edges, so
            // the limit is zero and IsWithinLimits fails as soon as any time is measured.
            timeLimit = availableTime.TotalMilliseconds > 500d || edgeCount < 100 ? maximumDuration : TimeSpan.Zero; 
            startTime = TimeLimitClock.Start(); 
            this.abortController = abortController; 
            if (IsWithinLimits()) { 
                nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey); 
                InitializeNodeTypes(graph, layers); 
                // Only mixed-type graphs get layers, positions and an evaluator; otherwise these
                // stay null, and the public entry points check HasMixedTypes before touching them.
                if (hasMixedTypes) { 
                    this.layers = layers; 
                    this.positions = positions; 
                    moveEvaluator = new M7DO(graph, positions, context, constraintSupport, indicesA, indicesB, values); 
                    // Hands over the current movable-node map, which is null unless
                    // SetMovableNodes has already been called.
                    moveEvaluator.u7Dh = movableNodes; 
                    var propagate = TreeAlgorithms.IsTree(graph, false); 
                    if (propagate) { 
                        PropagateTypes(); 
                    } 
                    // Runs after propagation, so that propagated types count as layer types.
                    CollectLayerTypes(); 
                    // && binds tighter than ||, so the last clause means fewer than 300 edges
                    // together with more than one second of available time.
                    optionalPassesEnabled = propagate || edgeCount < 50 || edgeCount < 300 && availableTime.TotalSeconds > 1d; 
                } 
            } 
        } 

        /// <summary>
        /// Also passes the map to the evaluator when one exists, so both sides judge movability the
        /// same way; a null map makes every node movable in ContainsFixedNode.
        /// </summary>
        internal void SetMovableNodes(IMapper<Node,bool> movableNodes) { 
            this.movableNodes = movableNodes; 
            if (moveEvaluator != null) { 
                moveEvaluator.u7Dh = movableNodes; 
            } 
        }

        /// <summary>
        /// Reads each node's type once into an array by node index and sets hasMixedTypes when some
        /// layer holds more than one kind, with untyped nodes counted as one extra kind.
        /// </summary>
        private void InitializeNodeTypes(LayoutGraph graph, YList<Node>[] layers) { 
            if (nodeTypes == null ) { 
                return; 
            } 
            var types = new object[graph.Nodes.Count]; 
            for (var layerIndex = 0; layerIndex < layers.Length; layerIndex++) { 
                YList<Node> layer = layers[layerIndex]; 
                var hasUntyped = false; 
                var distinctTypes = new HashSet<object>(); 
                foreach (Node node in layer) { 
                    var type = GetNodeType(node); 
                    types[node.Index] = type; 
                    if (type != null) { 
                        typedNodeCount++; 
                        distinctTypes.Add(type); 
                    } else { 
                        hasUntyped = true; 
                    } 
                } 
                // Example: a layer typed A, A, untyped gives 1 + 1 = 2 kinds, so it is mixed; a
                // layer of only B nodes gives 1 and is not.
                if (distinctTypes.Count + (hasUntyped ? 1 : 0) > 1) { 
                    hasMixedTypes = true; 
                } 
            } 
            if (!hasMixedTypes) { 
                // Without mixing there is nothing to group, so the mapper is dropped and
                // GetNodeType returns null for every node from then on.
                nodeTypes = null; 
                return; 
            } 
            nodeTypeCache = types; 
        } 

        /// <summary>
        /// Lists each layer's distinct non-null types in order of first appearance; the count of
        /// this list is the target number of runs for the layer.
        /// </summary>
        private void CollectLayerTypes() { 
            layerTypes = new List<object>[layers.Length]; 
            for (var layerIndex = 0; layerIndex < layers.Length; layerIndex++) { 
                var seen = new HashSet<object>(); 
                layerTypes[layerIndex] = new List<object>(5); 
                foreach (Node node in layers[layerIndex]) { 
                    var type = GetNodeType(node); 
                    if (type != null && seen.Add(type)) { 
                        layerTypes[layerIndex].Add(type); 
                    } 
                } 
            } 
        }

        /// <summary>
        /// Spreads types upward first, then downward, with one state array shared by both passes so
        /// a node that has seen a conflict stays untyped in the second pass.
        /// </summary>
        private void PropagateTypes() { 
            var states = new PropagationState[nodeTypeCache.Length]; 
            PropagateTypes(states, false); 
            PropagateTypes(states, true); 
        }

        private void PropagateTypes(PropagationState[] states, bool downward) { 
            // Walks the layers in the pass direction, so a type given to a neighbour in the next
            // layer is read back through GetNodeType and carried further along the same pass.
            for (var step = 0; step < layers.Length; step++) { 
                var layerIndex = downward ? step : layers.Length - 1 - step; 
                foreach (Node node in layers[layerIndex]) { 
                    var type = GetNodeType(node); 
                    if (type != null) { 
                        // && binds tighter than ||, so only typed nodes with edges in the pass
                        // direction pass their type on.
                        if (downward && node.OutDegree > 0 || !downward && node.InDegree > 0) { 
                            ILinkedItemEnumerable<Node> neighbors = downward ? node.Successors : node.Predecessors; 
                            AssignTypeToNeighbors(type, neighbors, states); 
                        } 
                    } 
                } 
            } 
        } 

        /// <summary>
        /// A neighbour gets a type only if it has none of its own and more than one edge, and it
        /// keeps that type only while every typed node that reaches it agrees; a second, different
        /// type clears it and marks it m7wE so it takes no further type.
        /// </summary>
        private void AssignTypeToNeighbors(object type, ILinkedItemEnumerable<Node> neighbors, PropagationState[] states) { 
            foreach (Node neighbor in neighbors) { 
                int index = neighbor.Index; 
                // A neighbour with exactly one edge is marked m7wE and never receives a propagated
                // type.
                if (neighbor.Degree == 1) { 
                    states[index] = PropagationState.m7wE; 
                } else if (states[index] == default(PropagationState)) { 
                    if (GetNodeType(neighbor) != null) { 
                        states[index] = PropagationState.m7wE;
                    } else { 
                        states[index] = PropagationState.U7wA; 
                        nodeTypeCache[index] = type; 
                    } 
                } else if (states[index] == PropagationState.U7wA) { 
                    if (!type.Equals(GetNodeType(neighbor))) { 
                        states[index] = PropagationState.m7wE; 
                        nodeTypeCache[index] = null; 
                    } 
                } 
            } 
        } 

        /// <summary>
        /// Both the elapsed time against timeLimit and the abort controller must allow further
        /// work.
        /// </summary>
        private bool IsWithinLimits() { 
            return TimeLimitClock.Elapsed(startTime) <= timeLimit && abortController.Check() == false;
        } 

        internal bool HasMixedTypes() { 
            return hasMixedTypes; 
        } 

        /// <summary>
        /// Needs layerTypes, which exists only for mixed-type graphs, so callers check
        /// HasMixedTypes first.
        /// </summary>
        internal bool HasTypes(int layerIndex) { 
            return !CollectionOps.IsNullOrEmpty(layerTypes[layerIndex]); 
        } 

        /// <summary>
        /// Skips layers without types, calls made after the time limit, and optional calls when
        /// optional passes are off.
        /// </summary>
        public void OptimizeLayer(int layerIndex, LayerSweepDirection mode, bool optional) { 
            if (!HasMixedTypes() || HasTypes(layerIndex) == false || IsWithinLimits() == false) {
                return; 
            } 
            if (optional && !optionalPassesEnabled) { 
                return; 
            } 
            checkMode = mode; 
            YList<Node> layer = layers[layerIndex]; 
            // A run count equal to the number of distinct types means each type already forms one
            // run, so the layer is left as it is.
            if (CountBlocks(layer) == layerTypes[layerIndex].Count) { 
                return; 
            } 
            GroupTypesInLayer(layer, layerIndex); 
        } 

        /// <summary>
        /// For each type in the layer, the first loop pulls every run toward the largest run and
        /// the second pulls each remaining run toward its nearest neighbour run; remaining counts
        /// the runs not yet emptied.
        /// </summary>
        private void GroupTypesInLayer(YList<Node> layer, int layerIndex) { 
            double cost = EvaluateCost(layer, layerIndex); 
            List<object> types = layerTypes[layerIndex]; 
            for (var typeIndex = 0; typeIndex < types.Count; typeIndex++) { 
                object type = types[typeIndex]; 
                List<Block> blocks = FindBlocks(layer, type); 
                var remaining = blocks.Count; 
                if (remaining >= 2) { 
                    Block previousTarget = null; 
                    // Stops once one run of this type is left.
                    for (var m = 0; m < blocks.Count && remaining > 1; m++) { 
                        Block block = blocks[m]; 
                        if (block.IsEmpty()) {
                            continue; 
                        } 
                        Block target = FindLargestBlock(blocks); 
                        // Skips the case where this run was the last target and the largest is the
                        // run just handled, so the pair is not merged back the other way;
                        // previousTarget is null at m = 0, so blocks[m - 1] is only read when m is
                        // at least 1.
                        if (block == previousTarget && target == blocks[m - 1]) { 
                            continue; 
                        } 
                        cost = MergeBlocks(block, target, cost, layer, layerIndex); 
                        previousTarget = target; 
                        if (block.IsEmpty() || target.IsEmpty()) { 
                            remaining--; 
                        } 
                        // double.MaxValue comes from EvaluateCost when every type in the layer
                        // forms exactly one run, so no further work is needed.
                        if (cost == double.MaxValue) { 
                            return; 
                        } 
                    }

                    Block previousNeighbor = null; 
                    for (var p = 0; p < blocks.Count && remaining > 1; p++) { 
                        Block block = blocks[p]; 
                        if (block.IsEmpty()) { 
                            continue; 
                        } 
                        Block nearest = FindNearestBlock(block, blocks); 
                        if (block == previousNeighbor && nearest == blocks[p - 1]) { 
                            continue; 
                        } 
                        cost = MergeBlocks(block, nearest, cost, layer, layerIndex); 
                        previousNeighbor = nearest; 
                        if (block.IsEmpty() || nearest.IsEmpty()) { 
                            remaining--; 
                        } 
                        if (cost == double.MaxValue) { 
                            return; 
                        } 
                    } 
                } 
            } 
        } 

        /// <summary>
        /// Walks the cells from First through Last inclusive; a null map treats every node as
        /// movable.
        /// </summary>
        private bool ContainsFixedNode(Block block) { 
            if (movableNodes == null) { 
                return false; 
            } 
            for (ListCell<Node> end = block.Last.Next, cell = block.First; cell != end; cell = cell.Next) { 
                if (!movableNodes[cell.Info]) { 
                    return true; 
                } 
            } 
            return false; 
        } 

        /// <summary>
        /// Returns the new cost, or the unchanged cost when nothing was kept. Two fixed runs cannot
        /// move. With one fixed run, the movable run goes to it. Otherwise the smaller run moves
        /// first, and the larger one follows only if part of the smaller one stayed behind.
        /// </summary>
        private double MergeBlocks(Block first, Block second, double cost, YList<Node> layer, int layerIndex) { 
            if (first == second) { 
                return cost; 
            } 
            var firstFixed = ContainsFixedNode(first); 
            var secondFixed = ContainsFixedNode(second); 
            if (firstFixed && secondFixed) { 
                return cost; 
            } 
            if (firstFixed || secondFixed) { 
                Block fixedBlock = firstFixed ? first : second; 
                Block movableBlock = firstFixed ? second : first; 
                return TryMoveBlock(movableBlock, fixedBlock, cost, layer, layerIndex); 
            } 
            // On equal sizes the second run counts as smaller and is moved first.
            Block smaller = first.Size() < second.Size() ? first : second; 
            Block larger = smaller == first ? second : first; 
            var result = cost; 
            result = TryMoveBlock(smaller, larger, result, layer, layerIndex); 
            if (!smaller.IsEmpty()) { 
                result = TryMoveBlock(larger, smaller, result, layer, layerIndex); 
            } 
            return result; 
        } 

        /// <summary>
        /// Applies the moves and keeps them only if the cost strictly rises; an equal or lower cost
        /// undoes every move, so the layer and positions return to their earlier state.
        /// </summary>
        private double TryMoveBlock(Block block, Block target, double cost, YList<Node> layer, int layerIndex) { 
            List<Move> moves = MoveBlockTowards(block, target, layer); 
            if (CollectionOps.IsNullOrEmpty(moves)) { 
                return cost; 
            } 
            double newCost = EvaluateCost(layer, layerIndex); 
            if (newCost > cost) { 
                return newCost; 
            } 
            UndoMoves(block, target, layer, moves); 
            return cost; 
        } 

        /// <summary>
        /// Moves each cell of the run into one of the target's candidate slots and returns the
        /// applied moves in order. A cell stays put if the evaluator rejects every slot, or if
        /// every slot has a positive check cost.
        /// </summary>
        private List<Move> MoveBlockTowards(Block block, Block target, YList<Node> layer) { 
            var moves = new List<Move>(); 
            if (block.IsEmpty() || block == target) { 
                return moves; 
            } 
            // True when the run lies right of the target, so cells travel left.
            var moveLeft = block.StartPosition() > target.EndPosition(); 
            // Cells are taken from the side facing the target: First onward when moving left, Last
            // backward when moving right; the list is a copy, so relinking cells during the loop
            // does not disturb it.
            foreach (ListCell<Node> cell in block.GetCells(!moveLeft)) { 
                // Recomputed for each cell because the previous move may have widened the target.
                int[] targetPositions = GetCandidatePositions(target, moveLeft); 
                var position = positions[cell.Info.Index]; 
                for (var l = 0; l < targetPositions.Length; l++) { 
                    var delta = targetPositions[l] - position; 
                    // A candidate the evaluator rejects for this cell and shift is skipped without
                    // any cost check.
                    if (!moveEvaluator.V7DG(cell, delta)) { 
                        continue; 
                    } 
                    double upperCost = 0d; 
                    double lowerCost = 0d; 
                    // b7jO skips the checks, the default value checks with both flag values, a7j8
                    // only with true and y7jP only with false; any positive result rejects the
                    // candidate.
                    if (checkMode != LayerSweepDirection.b7jO) { 
                        if (checkMode == default(LayerSweepDirection)) { 
                            upperCost = moveEvaluator.R7DS(cell, delta, true); 
                            lowerCost = moveEvaluator.R7DS(cell, delta, false); 
                        } else if (checkMode == LayerSweepDirection.a7j8) { 
                            upperCost = moveEvaluator.R7DS(cell, delta, true); 
                        } else if (checkMode == LayerSweepDirection.y7jP) { 
                            lowerCost = moveEvaluator.R7DS(cell, delta, false); 
                        } 
                    } 
                    if (upperCost > 0d || lowerCost > 0d) { 
                        continue; 
                    } 
                    MoveNode(block, target, layer, cell, delta); 
                    var move = new Move(); 
                    move.Delta = delta; 
                    move.Cell = cell; 
                    moves.Add(move); 
                    // The first accepted slot wins, and the slots are ordered from the target edge
                    // facing the run inward.
                    break; 
                } 
            } 
            return moves; 
        } 

        /// <summary>
        /// Example: a target at positions 4 to 6 with the run on its right gives 7, 6, 5, 4; with
        /// the run on its left it gives 3, 4, 5, 6.
        /// </summary>
        private int[] GetCandidatePositions(Block target, bool fromRight) { 
            int low = target.StartPosition() - (!fromRight ? 1 : 0); 
            int high = target.EndPosition() + (fromRight ? 1 : 0); 
            var result = new int[1 + (high - low)]; 
            var current = fromRight ? high : low; 
            for (var i = 0; i < result.Length; i++) { 
                result[i] = current; 
                if (fromRight) { 
                    current--; 
                } else { 
                    current++; 
                } 
            } 
            return result; 
        } 

        /// <summary>
        /// Uses a strict comparison, so the first of several equally large runs wins; empty runs
        /// have size 0 and are never chosen.
        /// </summary>
        private Block FindLargestBlock(List<Block> blocks) { 
            int maxSize = 0; 
            Block largest = null; 
            foreach (Block block in blocks) { 
                int size = block.Size(); 
                if (size <= maxSize) { 
                    continue; 
                } 
                largest = block; 
                maxSize = size; 
            } 
            return largest; 
        }

        /// <summary>
        /// Skips the run itself and emptied runs, keeping the first run at the smallest DistanceTo.
        /// </summary>
        private Block FindNearestBlock(Block block, List<Block> blocks) { 
            int minDistance = int.MaxValue; 
            Block nearest = null; 
            foreach (Block other in blocks) { 
                if (other == block || other.IsEmpty()) { 
                    continue; 
                } 
                var distance = block.DistanceTo(other); 
                if (distance >= minDistance) { 
                    continue; 
                } 
                nearest = other; 
                minDistance = distance; 
                // A distance of 2 means one node lies between the runs, so the search stops there.
                if (distance == 2) { 
                    return other; 
                } 
            } 
            return nearest; 
        } 

        /// <summary>
        /// Example: a cell at position 5 with delta -2 passes the nodes at 4 and 3, which shift to
        /// 5 and 4; the cell takes position 3 and is relinked before the last node it passed.
        /// </summary>
        private void MoveCell(YList<Node> layer, ListCell<Node> cell, int delta) { 
            if (delta == 0) { 
                return; 
            } 
            var backward = delta < 0; 
            var steps = Math.Abs(delta); 
            ListCell<Node> current = cell; 
            for (var i = 0; i < steps; i++) { 
                current = backward ? current.Previous : current.Next; 
                // A shift past either end of the layer throws, which leaves the positions already
                // shifted in this loop changed.
                if (current == null) { 
                    throw new ArgumentException("Cannot move cell by delta " + delta.ToString()); 
                } 
                if (backward) { 
                    positions[current.Info.Index]++; 
                } else { 
                    positions[current.Info.Index]--; 
                } 
            } 
            var index = cell.Info.Index; 
            // Passed nodes have shifted by one each, so the cell's own position changes by exactly
            // delta before it is relinked.
            positions[index] = positions[index] + delta;
            layer.RemoveCell(cell); 
            if (backward) { 
                layer.InsertCellBefore(cell, current); 
                return; 
            } 
            layer.InsertCellAfter(cell, current); 
        }

        /// <summary>
        /// The source run's new bounds are worked out before MoveCell because relinking changes
        /// Next and Previous; the target run then grows only when the cell lands right next to one
        /// of its ends, or when it was empty.
        /// </summary>
        private void MoveNode(Block from, Block to, YList<Node> layer, ListCell<Node> cell, int delta) { 
            var wasSingle = from.Size() == 1; 
            // Assumes the moved cell sits at one end of the source run, so only that end moves
            // inward.
            ListCell<Node> newFirst = cell == from.First ? cell.Next : from.First; 
            ListCell<Node> newLast = cell == from.Last ? cell.Previous : from.Last; 
            MoveCell(layer, cell, delta); 
            if (wasSingle) { 
                from.First = null; 
                from.Last = null; 
            } else { 
                from.First = newFirst; 
                from.Last = newLast; 
            } 
            if (to.Last == null || to.Last.Next == cell) { 
                to.Last = cell; 
            } 
            if (to.First == null || to.First.Previous == cell) { 
                to.First = cell; 
            } 
        } 

        /// <summary>
        /// Replays the moves backward with opposite shifts and swapped runs, because each later
        /// move was made on positions left by the earlier ones.
        /// </summary>
        private void UndoMoves(Block block, Block target, YList<Node> layer, List<Move> moves) { 
            for (var i = moves.Count - 1; i >= 0; i--) { 
                Move move = moves[i]; 
                MoveNode(target, block, layer, move.Cell, move.Delta * -1); 
            } 
        } 

        /// <summary>
        /// Sums, over all layers, how many more runs there are than distinct types; 0 means every
        /// type is contiguous in every layer.
        /// </summary>
        internal int CountSurplusBlocks() { 
            if (!HasMixedTypes()) { 
                return 0; 
            } 
            var total = 0; 
            for (var layerIndex = 0; layerIndex < layers.Length; layerIndex++) { 
                total += CountSurplusBlocks(layerIndex); 
            } 
            return total; 
        } 

        private int CountSurplusBlocks(int layerIndex) { 
            if (HasTypes(layerIndex) == false) { 
                return 0; 
            } 
            var blockCount = CountBlocks(layers[layerIndex]); 
            var typeCount = layerTypes[layerIndex].Count; 
            return blockCount - typeCount; 
        } 

        /// <summary>
        /// Example: types A, A, untyped, B, A give 3 runs and 1 adjacent equal pair, so the cost is
        /// 1 + (5 - 3) = 3; merging runs raises it, and full grouping returns double.MaxValue.
        /// </summary>
        private double EvaluateCost(YList<Node> layer, int layerIndex) { 
            int[] counts = CountBlocksAndAdjacencies(layer); 
            var blockCount = counts[0]; 
            var adjacentCount = counts[1]; 
            if (blockCount == layerTypes[layerIndex].Count) { 
                return double.MaxValue; 
            } 
            return adjacentCount + (layer.Count - blockCount); 
        } 

        /// <summary>
        /// Splits the layer into maximal runs, with untyped nodes forming their own runs, and
        /// returns those whose type Equals the given one; type must not be null.
        /// </summary>
        internal List<Block> FindBlocks(YList<Node> layer, object type) { 
            var blocks = new List<Block>(); 
            object previousType = null; 
            var index = 0; 
            ListCell<Node> blockStart = layer.FirstCell; 
            ListCell<Node> cell = layer.FirstCell; 
            while (cell != null) { 
                object currentType = GetNodeType(cell.Info); 
                // A run ends where the type changes, including a change to or from untyped; two
                // adjacent untyped nodes stay in one run.
                if (index > 0 && (previousType != null || currentType != null) && (currentType == null || !currentType.Equals(previousType))) {
                    if (type.Equals(previousType)) { 
                        var block = new Block(this); 
                        block.Type = previousType; 
                        block.First = blockStart; 
                        block.Last = cell.Previous; 
                        blocks.Add(block); 
                    } 
                    blockStart = cell; 
                } 
                previousType = currentType; 
                cell = cell.Next; 
                index++; 
            } 
            // The final run has no later cell to close it, so it is checked after the loop.
            if (type.Equals(previousType)) { 
                var lastBlock = new Block(this); 
                lastBlock.Type = previousType; 
                lastBlock.First = blockStart; 
                lastBlock.Last = layer.LastCell; 
                blocks.Add(lastBlock); 
            } 
            return blocks; 
        } 

        private int CountBlocks(YList<Node> layer) { 
            return CountBlocksAndAdjacencies(layer)[0]; 
        }

        /// <summary>
        /// Returns the count of maximal runs of typed nodes and the count of neighbouring pairs of
        /// equal type. Example: A, A, untyped, B, A gives 3 runs and 1 pair; a layer with no typed
        /// nodes gives 0 and 0.
        /// </summary>
        private int[] CountBlocksAndAdjacencies(YList<Node> layer) { 
            var blocks = 0; 
            var adjacent = 0; 
            object previous = null; 
            var index = 0; 
            ListCell<Node> cell = layer.FirstCell; 
            while (cell != null) { 
                object current = GetNodeType(cell.Info); 
                if (index > 0) { 
                    if (current != null && current.Equals(previous)) { 
                        adjacent++; 
                    } else if (previous != null && (current == null || !current.Equals(previous))) { 
                        blocks++; 
                    } 
                } 
                previous = current; 
                cell = cell.Next; 
                index++; 
            } 
            if (previous != null) { 
                blocks++; 
            } 
            return new int[] { blocks, adjacent }; 
        }

        /// <summary>
        /// Reads the cache when one was built, else the raw mapper; returns null for every node
        /// when there is no mapper.
        /// </summary>
        internal object GetNodeType(Node node) { 
            if (nodeTypeCache == null) { 
                return nodeTypes != null ? nodeTypes[node] : null; 
            } 
            return nodeTypeCache[node.Index]; 
        } 

        /// <summary>
        /// Wraps the given comparer only for mixed-type graphs; otherwise the given comparer is
        /// returned unchanged.
        /// </summary>
        internal IComparer<Edge> CreateEdgeComparer(IComparer<Edge> inner, bool useSource, RandomSource random) { 
            if (hasMixedTypes) { 
                return new NodeTypeEdgeComparer(this, inner, useSource, random); 
            } 
            return inner; 
        } 

        /// <summary>
        /// Records one applied cell move so that UndoMoves can reverse it.
        /// </summary>
        sealed class Move {
            internal ListCell<Node> Cell; 
            internal int Delta; 
        }

        /// <summary>
        /// One run of same-typed cells, given by its first and last cell; both are null once the
        /// run has been emptied.
        /// </summary>
        internal sealed class Block { 
            internal ListCell<Node> First; 
            internal ListCell<Node> Last; 
            internal object Type; 
            private readonly NodeTypeSequencingSupport owner; 
            /// <summary>
            /// Derives the size from the positions of the end cells, which is exact only while the
            /// run's cells occupy consecutive positions.
            /// </summary>
            internal int Size() { 
                return IsEmpty() ? 0 : 1 + (EndPosition() - StartPosition()); 
            } 

            internal bool IsEmpty() { 
                return First == null || Last == null; 
            } 

            internal int EndPosition() { 
                return owner.positions[Last.Info.Index];
            } 

            internal int StartPosition() { 
                return owner.positions[First.Info.Index]; 
            } 

            /// <summary>
            /// Copies the cells from First through Last inclusive into a new list; reversed
            /// prepends each cell, giving Last-to-First order.
            /// </summary>
            internal YList<ListCell<Node>> GetCells(bool reversed) { 
                ListCell<Node> start = First; 
                ListCell<Node> end = Last.Next; 
                var cells = new YList<ListCell<Node>>(); 
                for (ListCell<Node> cell = start; cell != end; cell = cell.Next) { 
                    if (reversed) { 
                        cells.AddFirst(cell); 
                    } else { 
                        cells.Add(cell); 
                    } 
                } 
                return cells; 
            } 

            /// <summary>
            /// Measures from the end of the earlier run to the start of the later one. Example:
            /// runs at 2 to 4 and 7 to 8 give 3 either way.
            /// </summary>
            internal int DistanceTo(Block other) { 
                return StartPosition() < other.StartPosition() ? other.StartPosition() - EndPosition() : StartPosition() - other.EndPosition(); 
            } 

            internal Block(NodeTypeSequencingSupport owner) { 
                this.owner = owner; 
            } 
        } 

        /// <summary>
        /// Defers to the inner comparer and breaks its ties by a rank of the source or target
        /// node's type.
        /// </summary>
        sealed class NodeTypeEdgeComparer : IComparer<Edge> {
            private readonly IComparer<Edge> inner; 
            private readonly bool useSource; 
            private readonly int[] typeRanks; 
            private readonly IMapper<object, int?> assignedRanks; 
            private int nextRank; 
            private readonly NodeTypeSequencingSupport owner; 

            internal NodeTypeEdgeComparer(NodeTypeSequencingSupport owner, IComparer<Edge> inner, bool useSource, RandomSource random) 
            { 
                this.owner = owner; 
                this.inner = inner; 
                this.useSource = useSource; 
                nextRank = 0; 
                assignedRanks = zaldaNia.Utils.Mappers.CreateMapper<object,int?>();
                if (random == null) { 
                    typeRanks = new int[owner.typedNodeCount]; 
                    for (var i = 0; i < typeRanks.Length; i++) { 
                        typeRanks[i] = i + 1; 
                    } 
                    return; 
                } 
                // With a random source, the rank table comes from its wRi call; otherwise ranks
                // are 1, 2, 3 and so on.
                typeRanks = random.wRi(owner.typedNodeCount * 2, 1, owner.typedNodeCount * 4); 
            } 

            /// <summary>
            /// A type gets the next table entry the first time it is seen and keeps it for the life
            /// of this comparer, so equal types always tie; untyped nodes rank 0.
            /// </summary>
            private int GetRank(Node node) { 
                object type = owner.GetNodeType(node); 
                if (type != null) { 
                    if (assignedRanks[type] == null) { 
                        assignedRanks[type] = typeRanks[nextRank++]; 
                    } 
                    return assignedRanks[type].Value; 
                }
                return 0;
            }

            public int Compare(Edge a, Edge b) { 
                if (inner != null) { 
                    var result = inner.Compare(a, b); 
                    if (result != 0) { 
                        return result; 
                    } 
                } 
                Node first = useSource ? a.Source : a.Target; 
                Node second = useSource ? b.Source : b.Target; 
                return W3.IEnumerableExtensions.Compare(GetRank(first), GetRank(second)); 
            } 
        }     
    } 

    /// <summary>
    /// Runs a graph layerer into a temporary layer map, then creates that many Regular layers in
    /// the context, adds each node to its layer, and reverses the edges the layerer reported.
    /// </summary>
    internal sealed class LayeringLayerAssigner : zaldaNia.Layout.Hierarchical.ILayerAssigner { 
        private IGraphLayerAssigner layerer; 

        public LayeringLayerAssigner(IGraphLayerAssigner layerer) { 
            if (layerer == null) { 
                throw new ArgumentException();
            } 
            this.layerer = layerer;
        }

        public void AssignLayers(LayoutGraph graph, HierarchicalLayoutContext context) { 
            var reversedEdges = new YList<Edge>(); 
            IMapper<Node, int> layerIds = graph.CreateNodeDataMap<int>(); 
            // The returned count must exceed every layer id stored in the map, since each id
            // indexes context.Layers.
            int layerCount = layerer.AssignLayers(graph, layerIds, reversedEdges);
            for (var layerIndex = 0; layerIndex < layerCount; layerIndex++) { 
                context.InsertLayer(HierarchicalLayoutLayerType.Regular, layerIndex); 
            } 
            foreach (Node node in graph.Nodes) {
                int layer = layerIds[node]; 
                context.Layers[layer].Add(node); 
            } 
            // Each reported edge is relinked with source and target swapped, so the graph ends up
            // matching the layering.
            for (ListCell<Edge> cell = reversedEdges.FirstCell; cell != null; cell = cell.Next) { 
                Edge edge = cell.Info; 
                graph.ChangeEdge(edge, edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
            } 
            // The temporary map is released once nodes are placed and edges reversed.
            graph.DisposeDataMap<int>(layerIds);
        } 

        /// <summary>
        /// Rejects null with ArgumentException, as the constructor does, so AssignLayers always has
        /// a layerer.
        /// </summary>
        public IGraphLayerAssigner Layerer { 
            get { 
                return layerer; 
            } 
            set { 
                if (value == null) { 
                    throw new ArgumentException(); 
                } 
                layerer = value; 
            } 
        } 
    } 
} 

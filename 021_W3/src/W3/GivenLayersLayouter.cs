/*
 * Assigns hierarchical layers to a graph while keeping the layers the layout context already
 * holds, by layering a separate constraint graph instead of the original. In that graph each given
 * layer becomes one node, and so do head, tail, grid-row and split nodes and one representative
 * per remaining node. Every layering rule becomes an edge with a weight and a minimum length.
 * AssignLayers drives everything. In plain cases it delegates to other assigners. Otherwise it
 * builds the constraint structure, adds direction edges, connects components, splits undirected
 * edges, ranks the graph, then moves nodes between layers to shorten weighted edges. The helpers
 * share the constraint graph and its maps through fields, so they only work in the order
 * AssignLayers calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Implementation of <see cref="ILayerAssigner"/> that keeps the layers already present in the layering context
    /// and assigns the remaining nodes. Layer constraints, edge directedness and port sides are respected by creating
    /// a constraint graph and layering it instead.
    /// </summary>
    internal class GivenLayersLayouter : ILayerAssigner
    {
        /// <summary>
        /// Key under which the graph context may hold a bool per edge. Once it is present, edges
        /// mapped to false count as unprotected, and AssignLayers tries to keep their end nodes out
        /// of the same layer. The key object itself comes from bXdP.BX2H.
        /// </summary>
        [NotNull]
        internal static readonly EdgeDataKey<bool> ProtectedEdgesDataKey = bXdP.BX2H;

        /// <summary>
        /// Source and sink of the constraint graph, created by CreateConstraintStructure.
        /// MergeNodes replaces either field with the surviving node when head or tail is merged
        /// into another node.
        /// </summary>
        private Node headNode;
        private Node tailNode;

        /// <summary>
        /// Nodes mapped to true are hidden for the whole AssignLayers call, never counted as new
        /// and never written into the layer maps; a null map means no node is ignored.
        /// </summary>
        internal IMapper<Node, bool> GetIgnoredNodes() => ignoredNodes;

        internal void SetIgnoredNodes(IMapper<Node, bool> nodes) => ignoredNodes = nodes;

        /// <summary>
        /// Optional weights for the two edges that split each undirected edge. Any non-null map
        /// forces the constraint path in AssignLayers even when RequiresConstraintLayering finds
        /// nothing; GetSplitWeight truncates each value to a non-negative int.
        /// </summary>
        internal void SetSplitEdgeWeights(IMapper<Edge, double> weights) => splitEdgeWeights = weights;

        private IMapper<Node, bool> ignoredNodes;

        /// <summary>
        /// Read only by DelegateLayering, which installs it on the core assigner for the duration
        /// of a single call and then puts this instance back.
        /// </summary>
        private ILayerAssigner singleComponentAssigner;

        /// <summary>
        /// Assigner that DelegateLayering forwards to when there are no given layers or no new
        /// nodes and the graph needs no constraint layering.
        /// </summary>
        readonly ILayerAssigner coreAssigner;

        /// <summary>
        /// Read-only view refreshed at the start of every AssignLayers call;
        /// RequiresConstraintLayering and CreateConstraintStructure read it, so it must be set
        /// before either runs.
        /// </summary>
        private LayoutGraphLayerConstraints layerConstraints;
        /// <summary>
        /// Created anew on every AssignLayers call; its node layers are what the method computes,
        /// and they are copied back to the original nodes through originalNodes.
        /// </summary>
        private LayoutGraph constraintGraph;
        /// <summary>
        /// Per constraint edge: the weight multiplies layer distance in GetLengthCost and in
        /// RankAssignment.AssignRanks, and the minimum length is the least layer gap from source to
        /// target. Each method that creates a constraint edge sets both entries, except the head
        /// edges made in ConnectComponents.
        /// </summary>
        private IMapper<Edge, int> edgeWeights;
        private IMapper<Edge, int> minimumLengths;
        /// <summary>
        /// Maps a constraint node to the original nodes it stands for. Head and tail start with
        /// empty lists, while row and split nodes have no entry. representatives is the inverse
        /// map, and every merge updates both so they stay consistent.
        /// </summary>
        private IMapper<Node, YList<Node>> originalNodes;
        private IMapper<Node, Node> representatives;
        private IMapper<Edge, double> splitEdgeWeights;
        /// <summary>
        /// Maps a split node to the original edge it splits; GetLengthCost treats a non-null entry
        /// as the sign of a split node.
        /// </summary>
        private IMapper<Node, Edge> splitEdges;

        /// <summary>
        /// Divides the node count before the square root that gives the minimum layer count for
        /// attaching isolated nodes; with 1.0, 50 nodes give floor(sqrt(50)) = 7 layers.
        /// </summary>
        readonly double layerCountDivisor = 1.0;

        /// <summary>
        /// Creates a new layer assigner.
        /// </summary>
        public GivenLayersLayouter(ILayerAssigner coreAssigner)
        {
            this.coreAssigner = coreAssigner;
        }

        /// <summary>
        /// Assigns the layers.
        /// </summary>
        public void AssignLayers(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // With no given layers, every node that is not ignored counts as new and the whole
            // graph is layered. Otherwise only nodes flagged under IncrementalNodesDataKey are
            // new, and the given layers stay as they are.
            var layers = context.Layers;
            var noGivenLayers = layers.Count == 0;
            IMapper<Node, bool> newNodeMap;
            var newNodes = new List<Node>(64);
            if (noGivenLayers)
            {
                newNodeMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
                foreach (var node in graph.Nodes)
                {
                    // A null ignore map means every node is new; ignored nodes are recorded as
                    // false so newNodeMap has an entry for each node.
                    if (ignoredNodes == null || !ignoredNodes[node])
                    {
                        newNodes.Add(node);
                        newNodeMap[node] = true;
                    }
                    else
                    {
                        newNodeMap[node] = false;
                    }
                }
            }
            else
            {
                // The incremental flags are the only source of which nodes still need a layer;
                // without that map the method returns and leaves the context untouched.
                newNodeMap = graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey);
                if (newNodeMap != null)
                {
                    foreach (var node in graph.Nodes)
                    {
                        if (newNodeMap[node])
                        {
                            newNodes.Add(node);
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            // Must run before RequiresConstraintLayering, which reads layerConstraints to choose
            // between the simple path and the constraint path.
            layerConstraints = LayoutGraphLayerConstraints.CreateReadonlyView(graph);
            bool simpleCase = !RequiresConstraintLayering(graph);
            constraintGraph = new LayoutGraph();
            // Gives the constraint graph the same abort controller as the graph being laid out.
            constraintGraph.Context.LayoutAbortController = graph.Context.LayoutAbortController;
            //we want to calculate a layering for this subgraph covering all nodes of the component
            representatives = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            originalNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Node>>();
            edgeWeights = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            minimumLengths = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            // Each given layer collapses into one constraint node that all its members map to, so
            // a given layer always moves as a block.
            var layerNodes = new Node[layers.Count];
            var layerPositions = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayerPosition>();
            var layerEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            for (var layerIndex = 0; layerIndex < layerNodes.Length; layerIndex++)
            {
                var layerNode = constraintGraph.CreateNode();
                layerNodes[layerIndex] = layerNode;
                // Sum of the in-degrees of this layer's members; it becomes the weight of the
                // chain edge entering this layer, e.g. members with in-degrees 2 and 3 give weight
                // 5.
                var inDegreeSum = 0;
                for (var cell = layers[layerIndex].Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    var node = cell.Info;
                    inDegreeSum += node.InDegree;
                    representatives[node] = layerNode;
                    // The position records where the member's layer lies in the given sequence:
                    // K7ol for a single layer, W7oY for the first, H7o1 for the last and N7o3 for
                    // those between. CreateConstraintStructure uses it for AtHead/AtTail
                    // eligibility and for moving layer edges on a merge.
                    if (layerNodes.Length == 1)
                    {
                        layerPositions[node] = LayerPosition.K7ol;
                    }
                    else if (layerIndex == 0)
                    {
                        layerPositions[node] = LayerPosition.W7oY;
                    }
                    else if (layerIndex == layerNodes.Length - 1)
                    {
                        layerPositions[node] = LayerPosition.H7o1;
                    }
                    else
                    {
                        layerPositions[node] = LayerPosition.N7o3;
                    }
                }
                // Member list of the layer node; later steps read its first entry to locate the
                // given layer in the final layering.
                originalNodes[layerNode] = new YList<Node>((IEnumerable<Node>)layers[layerIndex].Nodes);
                // Chain edges with minimum length 1 keep given layers in their original order and
                // at least one layer apart. They are marked in layerEdges so a head or tail merge
                // can re-attach them.
                if (layerIndex > 0)
                {
                    var previous = layerNodes[layerIndex - 1];
                    var layerEdge = constraintGraph.CreateEdge(previous, layerNode, null, RelativePosition.After, null, RelativePosition.After);
                    layerEdges[layerEdge] = true;
                    minimumLengths[layerEdge] = 1;
                    edgeWeights[layerEdge] = inDegreeSum;
                }
            }
            // Head, tail, rows and constraint edges are needed only on the constraint path; the
            // simple path below never reads them.
            if (!simpleCase || splitEdgeWeights != null)
            {
                CreateConstraintStructure(graph, layerPositions, layerEdges);
            }
            //hide meta nodes provided for clusters
            var graphHider = new LayoutGraphHider(graph);
            if (ignoredNodes != null)
            {
                foreach (var node in graph.Nodes)
                {
                    if (ignoredNodes[node])
                    {
                        graphHider.Hide(node);
                    }
                }
            }
            if (simpleCase && splitEdgeWeights == null)
            {
                //simple DAG case
                if (CollectionOps.IsNullOrEmpty<Node>(newNodes) || noGivenLayers)
                {
                    //delegate, but don't touch external nodes
                    DelegateLayering(graph, context);
                }
                else
                {
                    //standard hierarchic assigner
                    var assigner = new V700();
                    assigner.AssignLayers(graph, context);
                }
                graphHider.UnhideAll();
                return;
            }
            //phase one: remove cycles
            var constraintHider = new LayoutGraphHider(constraintGraph);
            //hide the edges of the head and tail nodes
            if (headNode != null)
            {
                constraintHider.HideEdges(headNode.Edges);
            }
            if (tailNode != null)
            {
                constraintHider.HideEdges(tailNode.Edges);
            }
            // Adds constraint edges for direction, ports and head/tail relations of edges touching
            // new nodes, and returns the edges left undirected; those are split below.
            var undirectedEdges = CreateDirectionEdges(graph, newNodeMap, context);
            var helperEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
            // e.g. 10 visible nodes give floor(sqrt(10)) = 3 layers that AttachIsolatedNodes tries
            // to provide.
            var minimumLayerCount = (int)Math.Floor(Math.Sqrt(graph.Nodes.Count / layerCountDivisor));
            ConnectComponents(undirectedEdges, helperEdges, minimumLayerCount);
            constraintHider.UnhideAll();
            //phase two: split the remaining edges
            splitEdges = zaldaNia.Utils.Mappers.CreateMapper<Node, Edge>();
            // Split nodes and their edges are marked as helper edges, so GetLayerRange ignores
            // them when bounding moves later.
            var splitNodes = SplitEdges(undirectedEdges, helperEdges);
            var nodeLayers = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            var constraintLayers = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            // nodeLayers receives a layer for every non-ignored original node and constraintLayers
            // one for every constraint node; the returned count is the largest one reported across
            // components.
            var layerCount = AssignConstraintLayers(nodeLayers, constraintLayers, ignoredNodes);
            // A null map means no protection data; then the same-layer check below and
            // CanMoveToLayer allow everything.
            var protectedEdges = graph.Context.GetItemData<bool>(ProtectedEdgesDataKey);
            //avoid non-region crossing inner nodes of regions if requested (this is not perfect)
            if (HasUnprotectedSameLayerEdges(graph, nodeLayers, ignoredNodes, protectedEdges))
            {
                // Replaces the split structure with fixed-distance and separator edges, then ranks
                // again, overwriting both layer maps and the layer count.
                SeparateUnprotectedEdges(nodeLayers, splitNodes, helperEdges, protectedEdges);
                layerCount = AssignConstraintLayers(nodeLayers, constraintLayers, ignoredNodes);
            }
            //phase three - four free layer assignment
            var layerSizes = new int[layerCount];
            var maxLayerSize = 0;
            foreach (var node in graph.Nodes)
            {
                var layer = nodeLayers[node];
                layerSizes[layer]++;
                maxLayerSize = Math.Max(maxLayerSize, layerSizes[layer]);
            }
            // First pass: every node appears once in random order, and its representative moves
            // only when the weighted length of its constraint edges strictly drops.
            var sequence = new RandomNodeSequence(graph, 1);
            while (sequence.HasNext())
            {
                var node = (Node)sequence.Next();
                var representative = representatives[node];
                // Helper edges are left out of the range, so only real constraint edges bound the
                // move; e.g. an in-edge from layer 2 with minimum length 1 and an out-edge to
                // layer 6 with minimum length 2 allow layers 3 to 4.
                var range = GetLayerRange(representative, constraintLayers, helperEdges);
                // A node whose representative has no slack is marked finished, so any later copies
                // of it in the sequence are skipped.
                if (range[1] > range[0])
                {
                    var currentLayer = constraintLayers[representative];
                    var members = originalNodes[representative];
                    var bestLayer = currentLayer;
                    var bestCost = GetLengthCost(representative, currentLayer, constraintLayers);
                    // layer < layerCount caps the scan because a representative without out-edges
                    // has int.MaxValue as its upper bound.
                    for (var layer = range[0]; layer <= range[1] && layer < layerCount; layer++)
                    {
                        // Every member of the representative must be able to enter the target
                        // layer; for a given layer that means all of its nodes.
                        if (layer != currentLayer && CanMoveToLayer(members, layer, nodeLayers, protectedEdges))
                        {
                            var cost = GetLengthCost(representative, layer, constraintLayers);
                            if (layerSizes[layer] < maxLayerSize && cost < bestCost)
                            {
                                bestLayer = layer;
                                bestCost = cost;
                            }
                        }
                    }
                    // A move updates both layer counts, the representative's layer (so later cost
                    // checks see it) and the layer of every member.
                    if (bestLayer != currentLayer)
                    {
                        layerSizes[currentLayer]--;
                        layerSizes[bestLayer]++;
                        constraintLayers[representative] = bestLayer;
                        foreach (var member in members)
                        {
                            nodeLayers[member] = bestLayer;
                        }
                    }
                }
                else
                {
                    sequence.MarkFinished();
                }
            }
            // Second pass: every node appears three times, and a candidate with equal cost wins if
            // its layer holds fewer nodes than the best so far.
            var finalSequence = new RandomNodeSequence(graph, 3);
            while (finalSequence.HasNext())
            {
                var node = (Node)finalSequence.Next();
                var representative = representatives[node];
                var range = GetLayerRange(representative, constraintLayers, helperEdges);
                if (range[1] > range[0])
                {
                    var currentLayer = constraintLayers[representative];
                    var members = originalNodes[representative];
                    var bestLayer = currentLayer;
                    var bestCost = GetLengthCost(representative, currentLayer, constraintLayers);
                    for (var layer = range[0]; layer <= range[1] && layer < layerCount; layer++)
                    {
                        if (layer != currentLayer && CanMoveToLayer(members, layer, nodeLayers, protectedEdges))
                        {
                            var cost = GetLengthCost(representative, layer, constraintLayers);
                            if (layerSizes[layer] < maxLayerSize)
                            {
                                // e.g. the current layer costs 4 and holds 5 nodes, and a
                                // candidate also costs 4 but holds 3: the candidate is chosen.
                                if (cost < bestCost || (cost == bestCost && layerSizes[layer] < layerSizes[bestLayer]))
                                {
                                    bestLayer = layer;
                                    bestCost = cost;
                                }
                            }
                        }
                    }
                    if (bestLayer != currentLayer)
                    {
                        layerSizes[currentLayer]--;
                        layerSizes[bestLayer]++;
                        constraintLayers[representative] = bestLayer;
                        foreach (var member in members)
                        {
                            nodeLayers[member] = bestLayer;
                        }
                    }
                }
                else
                {
                    finalSequence.MarkFinished();
                }
            }
            // finalLayers is filled from nodeLayers by GivenLayersAssigner.NormalizeLayerId; only
            // finalLayers is read from here on.
            var finalLayers = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            GivenLayersAssigner.NormalizeLayerId(graph, nodeLayers, finalLayers);
            // Walks the given layers in order and inserts regular layers in front of each until
            // its index matches the final layer of its first node. E.g. given layers ending in
            // final layers 1 and 3: insert at 0, skip 1, insert at 2, skip 3.
            var insertIndex = 0;
            for (var givenIndex = 0; givenIndex < layerNodes.Length; givenIndex++)
            {
                var firstNode = originalNodes[layerNodes[givenIndex]].First;
                for (var targetLayer = finalLayers[firstNode]; targetLayer > insertIndex; insertIndex++)
                {
                    context.InsertLayer(HierarchicalLayoutLayerType.Regular, insertIndex);
                }
                insertIndex++;
            }
            // New nodes go into their final layer, and regular layers are appended at the end
            // while the target index lies beyond the current count.
            foreach (var node in newNodes)
            {
                var targetLayer = finalLayers[node];
                while (targetLayer >= layers.Count)
                {
                    context.InsertLayer(HierarchicalLayoutLayerType.Regular, layers.Count);
                }
                layers[targetLayer].Add(node);
            }
            // Restores the ignored nodes hidden at the start.
            graphHider.UnhideAll();
        }

        internal void SetSingleComponentAssigner(ILayerAssigner assigner) => singleComponentAssigner = assigner;

        internal ILayerAssigner GetSingleComponentAssigner() => singleComponentAssigner;

        /// <summary>
        /// For each connected component id, calls GXNM on a partition hider and ranks the
        /// constraint graph into layering with the current weights and minimum lengths, keeping the
        /// largest count AssignRanks returns. AttachIsolatedNodes uses this for the layering
        /// without the nodes it has hidden. The component map is disposed and YXNP called
        /// afterwards.
        /// </summary>
        private int CalculateMinimalLayering(IMapper<Node, int> layering)
        {
            var componentIds = constraintGraph.CreateNodeDataMap<int>();
            var componentCount = GraphConnectivity.FindConnectedComponents(constraintGraph, componentIds).Length;
            var componentHider = new PartitionNodeHider<int>(constraintGraph, componentIds);
            var layerCount = 0;
            for (var component = 0; component < componentCount; component++)
            {
                componentHider.GXNM(component);
                layerCount = Math.Max(layerCount, RankAssignment.AssignRanks(constraintGraph, layering, edgeWeights, minimumLengths));
            }
            constraintGraph.DisposeDataMap(componentIds);
            componentHider.YXNP();
            return layerCount;
        }

        /// <summary>
        /// Places each isolated single-member node next to an already placed neighbour of its
        /// original node, preferring the adjacent layer with fewer nodes. It then fixes that
        /// placement with helper edges of minimum length 1 that the final ranking must respect.
        /// </summary>
        private void AttachIsolatedNodes(IMapper<Edge, bool> helperEdges, int minimumLayerCount)
        {
            //find the isolated nodes that stand for a single original node
            var isolatedNodes = new YList<Node>();
            foreach (var node in constraintGraph.Nodes)
            {
                var members = originalNodes[node];
                // Head and tail are excluded, and so is any node that stands for several
                // originals, such as a given layer with more than one node.
                if (node != headNode && node != tailNode && node.Degree == 0 && members.Count == 1)
                {
                    isolatedNodes.Add(node);
                }
            }
            //nothing to do if there are no isolated nodes
            if (isolatedNodes.Count == 0)
            {
                return;
            }
            var hider = new LayoutGraphHider(constraintGraph);
            //temporarily remove the isolated nodes to determine a new minimal layering
            hider.HideNodes(isolatedNodes);
            //calculate a new minimal layering
            IMapper<Node, int> layering = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            var layerCount = CalculateMinimalLayering(layering);
            //how many layers are we lacking?
            var missingLayers = Math.Max(0, minimumLayerCount - layerCount);
            //create the layer sizes
            var layerSizes = new int[layerCount + missingLayers];
            //where will be the first free layer?
            var offset = missingLayers / 2;
            //now assign the nodes to the respective layers
            var placed = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
            foreach (var node in constraintGraph.Nodes)
            {
                // Non-isolated nodes take their shifted layer. Head is then pinned to 0 and tail
                // to max(layerCount, 1) without the offset, and only the other nodes are counted
                // in layerSizes.
                var layer = layering[node] + offset;
                layering[node] = layer;
                placed[node] = true;
                if (headNode == node)
                {
                    layering[headNode] = 0;
                }
                else if (tailNode == node)
                {
                    layering[tailNode] = Math.Max(layerCount, 1);
                }
                else
                {
                    layerSizes[layer]++;
                }
            }
            hider.UnhideAll();
            // Each isolated node is queued with the node count minus the number of placed
            // neighbours of its original node, so the value shrinks as more of its neighbours are
            // placed.
            INodeIntPriorityQueue queue = new NodeBucketQueue(constraintGraph);
            foreach (var isolated in isolatedNodes)
            {
                var members = originalNodes[isolated];
                var placedNeighbors = 0;
                var original = members.First;
                foreach (var edge in original.Edges)
                {
                    var neighbor = representatives[edge.Opposite(original)];
                    if (placed[neighbor])
                    {
                        placedNeighbors++;
                    }
                }
                queue.Add(isolated, constraintGraph.Nodes.Count - placedNeighbors);
            }
            var anchors = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            while (!queue.Empty)
            {
                var isolated = queue.yNre();
                var bestLayer = 0;
                Node anchor = null;
                var members = originalNodes[isolated];
                // The first placed neighbour becomes the anchor, with the layer above it as
                // candidate (layer 0 at the top), replaced by the layer below when that layer
                // exists and holds fewer nodes. Later neighbours take over only when a layer next
                // to them is strictly emptier. Without a placed neighbour the node stays in layer
                // 0 with no anchor.
                foreach (var neighborOriginal in members.First.Neighbors)
                {
                    var neighbor = representatives[neighborOriginal];
                    if (placed[neighbor])
                    {
                        var neighborLayer = layering[neighbor];
                        if (anchor == null)
                        {
                            anchor = neighbor;
                            if (neighborLayer > 0)
                            {
                                bestLayer = neighborLayer - 1;
                            }
                            if (neighborLayer + 1 < layerSizes.Length && (bestLayer < 0 || layerSizes[neighborLayer + 1] < layerSizes[bestLayer]))
                            {
                                bestLayer = neighborLayer + 1;
                            }
                        }
                        else
                        {
                            if (neighborLayer > 0 && layerSizes[neighborLayer - 1] < layerSizes[bestLayer])
                            {
                                bestLayer = neighborLayer - 1;
                                anchor = neighbor;
                            }
                            if (neighborLayer + 1 < layerSizes.Length && layerSizes[neighborLayer + 1] < layerSizes[bestLayer])
                            {
                                bestLayer = neighborLayer + 1;
                                anchor = neighbor;
                            }
                        }
                    }
                }
                layering[isolated] = bestLayer;
                anchors[isolated] = anchor;
                // The chosen layer counts immediately, so later isolated nodes see it as fuller,
                // and the node counts as placed for its neighbours.
                layerSizes[bestLayer]++;
                placed[isolated] = true;
                // Neighbours still waiting get ANrM(neighbor) - 1 passed to gNrR, matching one
                // more placed neighbour in the value computed above.
                foreach (var neighborOriginal in members.First.Neighbors)
                {
                    var neighbor = representatives[neighborOriginal];
                    if (queue.Contains(neighbor))
                    {
                        queue.gNrR(neighbor, queue.ANrM(neighbor) - 1);
                    }
                }
            }
            // Each helper edge points from the upper to the lower of isolated node and anchor, so
            // the node must stay on that side of its anchor; a node without anchor is hung below
            // the head node instead.
            foreach (var isolated in isolatedNodes)
            {
                var anchor = anchors[isolated];
                Edge edge;
                if (anchor == null)
                {
                    edge = constraintGraph.CreateEdge(headNode, isolated, null, RelativePosition.After, null, RelativePosition.After);
                }
                else
                {
                    if (layering[isolated] < layering[anchor])
                    {
                        edge = constraintGraph.CreateEdge(isolated, anchor, null, RelativePosition.After, null, RelativePosition.After);
                    }
                    else
                    {
                        edge = constraintGraph.CreateEdge(anchor, isolated, null, RelativePosition.After, null, RelativePosition.After);
                    }
                }
                // Marked as helper edges so GetLayerRange later ignores them when bounding moves.
                helperEdges[edge] = true;
                minimumLengths[edge] = 1;
                edgeWeights[edge] = 1;
            }
        }


        /// <summary>
        /// Checks whether the given nodes can be moved to the given layer, i.e. whether none of them has an
        /// unprotected edge to a node that is already placed in that layer.
        /// If there are no protected edges, the move is always allowed.
        /// </summary>
        private bool CanMoveToLayer(YList<Node> nodes, int layer, IMapper<Node, int> layers, IMapper<Edge, bool> protectedEdges)
        {
            if (protectedEdges == null)//if no edge is protected, we are always safe
            {
                return true;
            }
            // Only the original members' edges are checked, against the current layers of their
            // original neighbours, so a given layer moves only if none of its nodes would share a
            // layer with an unprotected neighbour.
            foreach (var node in nodes)
            {
                foreach (var edge in node.Edges)
                {
                    //protected edges are insignificant here
                    if (!protectedEdges[edge] && layer == layers[edge.Opposite(node)])
                    {
                        return false;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Given a node and a layering, this returns the minimal and maximal layer this node can be moved to
        /// with respect to the minimum lengths of its incident edges that are not ignored.
        /// The result holds the minimal layer followed by the maximal layer.
        /// </summary>
        private int[] GetLayerRange(Node node, IMapper<Node, int> layers, IMapper<Edge, bool> ignoredEdges)
        {
            // Starts from [0, int.MaxValue]. Each in-edge raises the lower bound to its source
            // layer plus its minimum length, and each out-edge lowers the upper bound to its
            // target layer minus its minimum length. E.g. a source at layer 1 with length 0 gives
            // minimum 1.
            var minimum = 0;
            var maximum = int.MaxValue;
            foreach (var edge in node.Edges)
            {
                if (!ignoredEdges[edge])
                {
                    var opposite = edge.Opposite(node);
                    var oppositeLayer = layers[opposite];
                    if (opposite == edge.Source)
                    {
                        minimum = Math.Max(minimum, oppositeLayer + minimumLengths[edge]);
                    }
                    else
                    {
                        maximum = Math.Min(maximum, oppositeLayer - minimumLengths[edge]);
                    }
                }
            }
            return new int[]
            {
            minimum,
            maximum
            };
        }

        /// <summary>
        /// Sums weight times layer distance over the node's constraint edges as if the node sat at
        /// the given layer; e.g. weight 2 to layer 1 and weight 1 to layer 5 cost 2·2 + 1·2 = 6 at
        /// layer 3.
        /// </summary>
        private int GetLengthCost(Node node, int layer, IMapper<Node, int> layers)
        {
            var cost = 0;
            var iter = node.Edges.GetEnumerator();
            while (iter.MoveNext())
            {
                var edge = iter.Current;
                var opposite = edge.Opposite(node);
                int oppositeLayer;
                // SplitEdge gives a split node two out-edges, one per endpoint. The out-edge that
                // is not the current edge leads to the other endpoint, so the cost measures the
                // split edge's real length rather than the distance to the helper node.
                if (splitEdges[opposite] != null)
                {
                    //the opposite node splits an edge, so we actually have to find the detour
                    var firstEdge = opposite.FirstOutEdge;
                    var detourEnd = firstEdge == edge ? opposite.LastOutEdge.Target : firstEdge.Target;
                    oppositeLayer = layers[detourEnd];
                }
                else
                {
                    oppositeLayer = layers[opposite];
                }

                cost += Math.Abs(layer - oppositeLayer) * edgeWeights[edge];
            }
            return cost;
        }

        ///<summary>
        /// Connects the components of the constraint graph to the head node, taking the given edges into account
        /// while determining the components, and attaches the remaining isolated nodes afterwards.
        ///</summary>
        private void ConnectComponents(YList<Edge> edges, IMapper<Edge, bool> helperEdges, int minimumLayerCount)
        {
            // A constraint graph already connected without head and tail edges needs no extra
            // structure and no isolated-node handling.
            if (GraphConnectivity.IsConnected(constraintGraph))
            {
                return;
            }
            // Undirected edges are added temporarily, so representatives they join count as one
            // component and get a single head edge; they are removed again because split nodes
            // stand for them later.
            var temporaryEdges = new YList<Edge>();
            //temporarily connect the representatives of the given edges
            foreach (var edge in edges)
            {
                var source = representatives[edge.Source];
                var target = representatives[edge.Target];
                var temporaryEdge = constraintGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
                temporaryEdges.Add(temporaryEdge);
            }
            // The head gets one edge to the first node of every other component; these edges get
            // no entries in edgeWeights or minimumLengths.
            foreach (var component in GraphConnectivity.FindConnectedComponents(constraintGraph, null))
            {
                var first = component.First;
                if (first != headNode)
                {
                    constraintGraph.CreateEdge(headNode, first, null, RelativePosition.After, null, RelativePosition.After);
                }
            }
            foreach (var temporaryEdge in temporaryEdges)
            {
                constraintGraph.Remove(temporaryEdge);
            }
            AttachIsolatedNodes(helperEdges, minimumLayerCount);
        }

        ///<summary>
        /// Checks whether an unprotected edge between two nodes that are not ignored connects nodes of the same layer.
        ///</summary>
        ///<param name="graph">the graph to check.</param>
        ///<param name="layers">the layering to check.</param>
        ///<param name="ignored">the nodes to skip.</param>
        ///<param name="protectedEdges">the protected edges</param>
        ///<returns>true, if there are protected edges and such an unprotected edge exists, false otherwise</returns>
        private bool HasUnprotectedSameLayerEdges(LayoutGraph graph, IMapper<Node, int> layers, IMapper<Node, bool> ignored, IMapper<Edge, bool> protectedEdges)
        {
            // Without protection data nothing counts as unprotected, so no separation is needed.
            if (protectedEdges == null)
                return false;
            foreach (var edge in graph.Edges)
            {
                // An edge is checked when no node is ignored or when neither of its ends is
                // ignored.
                if (ignored == null || !ignored[edge.Source] && !ignored[edge.Target])
                {
                    if (!protectedEdges[edge] && layers[edge.Source] == layers[edge.Target])
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        ///<summary>
        /// Removes the split nodes and replaces each unprotected split edge by a direct constraint edge
        /// that keeps the current layer distance of its end nodes.
        ///</summary>
        private void SeparateUnprotectedEdges(IMapper<Node, int> layers, YList<Node> splitNodes, IMapper<Edge, bool> helperEdges, IMapper<Edge, bool> protectedEdges)
        {
            var priorities = new EdgePriorities();
            var sameLayerEdges = new YList<Edge>();
            IMapper<Edge, int> priorityMap;
            foreach (var splitNode in splitNodes)
            {
                // Every split node is removed, protected or not, so split edges stop pulling their
                // ends together; only unprotected edges between different representatives get a
                // replacement.
                constraintGraph.Remove(splitNode);
                var original = splitEdges[splitNode];
                if (protectedEdges != null && !protectedEdges[original])
                {
                    var source = representatives[original.Source];
                    var target = representatives[original.Target];
                    if (source != target)
                    {
                        var sourceLayer = layers[original.Source];
                        var targetLayer = layers[original.Target];
                        // The replacement keeps the current distance as its minimum length, e.g.
                        // source at layer 2 and target at 5 give an edge source→target of length
                        // 3.
                        if (sourceLayer < targetLayer)
                        {
                            var forward = constraintGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
                            helperEdges[forward] = true;
                            minimumLengths[forward] = targetLayer - sourceLayer;
                            edgeWeights[forward] = 1;
                        }
                        else if (targetLayer < sourceLayer)
                        {
                            var backward = constraintGraph.CreateEdge(target, source, null, RelativePosition.After, null, RelativePosition.After);
                            helperEdges[backward] = true;
                            minimumLengths[backward] = sourceLayer - targetLayer;
                            edgeWeights[backward] = 1;
                        }
                        else
                        {
                            sameLayerEdges.Add(original);
                        }
                    }
                }
            }
            priorities.Marked = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
            // forwardWeight sums the weights of the source's out-edges and the target's in-edges,
            // and backwardWeight the rest. The separator points target→source when forward is
            // larger, otherwise source→target, and requires a gap of 1; e.g. forward 5 and
            // backward 2 give target→source.
            foreach (var edge in sameLayerEdges)
            {
                //determine which incident node has less weight
                var source = representatives[edge.Source];
                var target = representatives[edge.Target];
                var forwardWeight = 0.0;
                var backwardWeight = 0.0;
                foreach (var incident in source.Edges)
                {
                    if (incident.Source == source)
                    {
                        forwardWeight += edgeWeights[incident];
                    }
                    else
                    {
                        backwardWeight += edgeWeights[incident];
                    }
                }
                foreach (var incident in target.Edges)
                {
                    if (incident.Source == target)
                    {
                        backwardWeight += edgeWeights[incident];
                    }
                    else
                    {
                        forwardWeight += edgeWeights[incident];
                    }
                }
                Edge separator;
                if (forwardWeight > backwardWeight)
                {
                    separator = constraintGraph.CreateEdge(target, source, null, RelativePosition.After, null, RelativePosition.After);
                    helperEdges[separator] = true;
                }
                else
                {
                    separator = constraintGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
                    helperEdges[separator] = true;
                }
                priorities.Marked[separator] = true;
                minimumLengths[separator] = 1;
                edgeWeights[separator] = 1;
            }
            // Separators get priority 1 and every other edge the edge count plus one, e.g. 41 with
            // 40 edges. The map goes to g7dW, and each edge it returns gets a reversed helper edge
            // with length 1 and weight 1.
            priorities.MarkedPriority = 1;
            priorities.DefaultPriority = constraintGraph.Edges.Count + 1;
            priorityMap = Mappers.FromDelegate<Edge, int>(priorities.GetPriority);
            var reversedEdges = ConstraintIncrementalLayerAssigner.g7dW(constraintGraph, priorityMap);
            foreach (var reversed in reversedEdges)
            {
                var replacement = constraintGraph.CreateEdge(reversed.Target, reversed.Source, null, RelativePosition.After, null, RelativePosition.After);
                helperEdges[replacement] = true;
                minimumLengths[replacement] = 1;
                edgeWeights[replacement] = 1;
            }
        }

        /// <summary>
        /// Replaces each undirected edge by a helper node with two out-edges of minimum length 0.
        /// The helper cannot sit below either endpoint, and at the upper endpoint's layer the pair
        /// costs weight·|layer difference| in either direction. E.g. endpoints at layers 4 and 1
        /// put it at 1, costing 3·weight.
        /// </summary>
        private YList<Node> SplitEdges(YList<Edge> edges, IMapper<Edge, bool> helperEdges)
        {
            //introduce helper nodes to split the edges
            var splitNodes = new YList<Node>();
            foreach (var edge in edges)
            {
                // Self-loops get no split node, and SplitEdge returns null for edges inside one
                // representative.
                if (!edge.SelfLoop)
                {
                    var splitNode = SplitEdge(edge);
                    if (splitNode != null)
                    {
                        splitNodes.Add(splitNode);
                        foreach (var splitPart in splitNode.Edges)
                        {
                            helperEdges[splitPart] = true;
                        }
                    }
                }
            }
            return splitNodes;
        }

        /// <summary>
        /// e.g. a stored weight of 2.7 gives 2 and -3 gives 0; without a weight map every split
        /// edge weighs 1.
        /// </summary>
        private int GetSplitWeight(Edge edge)
        {
            return splitEdgeWeights != null ? Math.Max(0, (int)splitEdgeWeights[edge]) : 1;
        }

        private Node SplitEdge(Edge edge)
        {
            var source = representatives[edge.Source];
            var target = representatives[edge.Target];

            // Both ends already share a constraint node, so no split is needed.
            if (source == target)
            {
                return null;
            }
            var splitNode = constraintGraph.CreateNode();
            splitEdges[splitNode] = edge;
            var weight = GetSplitWeight(edge);
            //two edges from the helper node with minimum length 0
            var first = constraintGraph.CreateEdge(splitNode, source, null, RelativePosition.After, null, RelativePosition.After);
            edgeWeights[first] = weight;
            minimumLengths[first] = 0;
            var second = constraintGraph.CreateEdge(splitNode, target, null, RelativePosition.After, null, RelativePosition.After);
            edgeWeights[second] = weight;
            minimumLengths[second] = 0;
            return splitNode;
        }

        /// <summary>
        /// A missing map or a null entry both count as fully directed, 1.
        /// </summary>
        private static double GetDirectedness(Edge edge, IMapper<Edge, double?> directedness)
        {
            if (directedness == null)
            {
                return 1;
            }
            var value = directedness[edge];
            if (value == null)
            {
                return 1;
            }
            return value.Value;
        }

        private YList<Edge> CreateDirectionEdges(LayoutGraph graph, IMapper<Node, bool> newNodeMap, HierarchicalLayoutContext context)
        {
            var undirectedEdges = new YList<Edge>();
            var priorities = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            var maxDirectedness = 0.0;
            //find the maximal weight
            IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            foreach (var edge in graph.Edges)
            {
                maxDirectedness = Math.Max(maxDirectedness, Math.Abs(GetDirectedness(edge, directedness)));
            }

            int undirectedPriority = 0;
            int priorityScale = 1000;
            //generate priorities as much greater than the normal edges as possible to preserve this layering under all circumstances
            int fixedPriority = graph.Edges.Count * priorityScale;
            // All edges already in the constraint graph (layer chain, rows, constraints) get the
            // fixed priority.
            foreach (var edge in constraintGraph.Edges)
            {
                priorities[edge] = fixedPriority;
            }
            foreach (var edge in graph.Edges)
            {
                // Only edges touching at least one new node add constraints; edges between fixed
                // nodes are already covered by the given layers.
                if (newNodeMap[edge.Source] || newNodeMap[edge.Target])
                {
                    // Without a directedness map every edge is treated as undirected (0), unlike
                    // GetDirectedness, which would report 1.
                    var edgeDirectedness = directedness == null ? 0 : GetDirectedness(edge, directedness);
                    var source = representatives[edge.Source];
                    var target = representatives[edge.Target];
                    // Edges whose ends share a representative add nothing, e.g. both ends in one
                    // given layer.
                    if (source != target)
                    {
                        // Edges touching head or tail are always oriented away from the head and
                        // toward the tail: an edge out of the tail or into the head is reversed.
                        var towardsTail = source == headNode || target == tailNode;
                        if (towardsTail || source == tailNode || target == headNode)
                        {
                            // Undirected head/tail edges get no direction edge and are split later
                            // like other undirected edges.
                            if (edgeDirectedness == 0)
                            {
                                //handled by normal algorithm
                                undirectedEdges.Add(edge);
                            }
                            else
                            {
                                Edge headTailEdge;
                                if (towardsTail)
                                {
                                    headTailEdge = constraintGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
                                }
                                else
                                {
                                    headTailEdge = constraintGraph.CreateEdge(target, source, null, RelativePosition.After, null, RelativePosition.After);
                                }
                                minimumLengths[headTailEdge] = 1;
                                edgeWeights[headTailEdge] = 1;
                                priorities[headTailEdge] = fixedPriority;
                            }
                        }
                        else
                        {
                            if (edgeDirectedness != 0)
                            {
                                Edge directedEdge;
                                if (edgeDirectedness < 0)
                                {
                                    directedEdge = constraintGraph.CreateEdge(target, source, null, RelativePosition.After, null, RelativePosition.After);
                                }
                                else
                                {
                                    directedEdge = constraintGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
                                }
                                minimumLengths[directedEdge] = 1;
                                edgeWeights[directedEdge] = 1;
                                //take directedness
                                var priority = (int)Math.Ceiling((priorityScale * Math.Abs(edgeDirectedness)) / maxDirectedness);
                                priorities[directedEdge] = priority;
                            }
                            else
                            {
                                // An edge is pointed target→source when one end is L7oM and the
                                // other is not default(PortDirection). Failing that, it points
                                // source→target when one end is default and the other is not L7oM.
                                // Port edges get priority 0, and the edge still counts as
                                // undirected.
                                var edgeContext = context.GetEdgeContext(edge);
                                var sourceDirection = GetPortDirection(edgeContext, true);
                                var targetDirection = GetPortDirection(edgeContext, false);

                                Edge portEdge = null;
                                if ((sourceDirection == PortDirection.L7oM && targetDirection != default(PortDirection)) || (targetDirection == PortDirection.L7oM && sourceDirection != default(PortDirection)))
                                {
                                    portEdge = constraintGraph.CreateEdge(target, source, null, RelativePosition.After, null, RelativePosition.After);
                                }
                                else if ((sourceDirection == default(PortDirection) && targetDirection != PortDirection.L7oM) || (targetDirection == default(PortDirection) && sourceDirection != PortDirection.L7oM))
                                {
                                    portEdge = constraintGraph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After);
                                }
                                if (portEdge != null)
                                {
                                    minimumLengths[portEdge] = 1;
                                    edgeWeights[portEdge] = 1;
                                    priorities[portEdge] = undirectedPriority;
                                }
                                undirectedEdges.Add(edge);
                            }
                        }
                    }
                }
            }
            // Each non-self-loop edge returned by g7dW gets a reversed replacement with minimum
            // length 1 and weight 1.
            foreach (var reversed in ConstraintIncrementalLayerAssigner.g7dW(constraintGraph, priorities))
            {
                if (!reversed.SelfLoop)
                {
                    var replacement = constraintGraph.CreateEdge(reversed.Target, reversed.Source, null, RelativePosition.After, null, RelativePosition.After);
                    minimumLengths[replacement] = 1;
                    edgeWeights[replacement] = 1;
                }
            }
            return undirectedEdges;
        }

        /// <summary>
        /// Returns P7ox when there are no candidates, any candidate is neither top nor bottom, or
        /// candidates disagree on side. Otherwise a shared top side gives L7oM for a source and
        /// d7oR for a target, and bottom gives the reverse.
        /// </summary>
        private static PortDirection GetCandidatesDirection(EdgePortCandidates candidates, bool isSource)
        {
            if (candidates == null || CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(candidates.portCandidates))
            {
                return PortDirection.P7ox;
            }
            PortSides? side = null;
            foreach (var candidate in candidates.portCandidates)
            {
                if (!candidate.IsOnTopSide && !candidate.IsOnBottomSide)
                {
                    return PortDirection.P7ox;
                }
                if (side != null)
                {
                    if (side != candidate.Side)
                    {
                        return PortDirection.P7ox;
                    }
                }
                else
                {
                    side = candidate.Side;
                }
            }
            return (side == PortSides.Top) != isSource ? PortDirection.d7oR : PortDirection.L7oM;
        }

        /// <summary>
        /// Top-side source and bottom-side target give L7oM; bottom-side source and top-side target
        /// give d7oR; other sides and null give P7ox.
        /// </summary>
        private static PortDirection GetCandidateDirection(LayoutPortCandidate candidate, bool isSource)
        {
            if (candidate == null)
            {
                return PortDirection.P7ox;
            }
            if (candidate.IsOnTopSide)
            {
                return isSource ? PortDirection.L7oM : PortDirection.d7oR;
            }
            if (candidate.IsOnBottomSide)
            {
                return !isSource ? PortDirection.L7oM : PortDirection.d7oR;
            }
            return PortDirection.P7ox;
        }

        /// <summary>
        /// A selected port candidate takes precedence over the set of candidates for that end.
        /// </summary>
        private static PortDirection GetPortDirection(HierarchicalLayoutEdgeContext edgeContext, bool isSource)
        {
            if (isSource)
            {
                var sourceCandidate = edgeContext.SelectedSourcePortCandidate;
                return (sourceCandidate != null) ? GetCandidateDirection(sourceCandidate, true) : GetCandidatesDirection(edgeContext.SourcePortCandidates, true);
            }
            else
            {
                var targetCandidate = edgeContext.SelectedTargetPortCandidate;
                return (targetCandidate != null) ? GetCandidateDirection(targetCandidate, false) : GetCandidatesDirection(edgeContext.TargetPortCandidates, false);
            }
        }

        /// <summary>
        /// For each component id, calls GXNM on the hider, ranks the constraint graph into
        /// constraintLayers and copies each constraint node's layer to its non-ignored members.
        /// Split and row nodes have no member list and are skipped. Returns the largest count
        /// reported.
        /// </summary>
        private int AssignConstraintLayers(IMapper<Node, int> layers, IMapper<Node, int> constraintLayers, IMapper<Node, bool> ignored)
        {
            var componentIds = constraintGraph.CreateNodeDataMap<int>();
            var componentCount = GraphConnectivity.FindConnectedComponents(constraintGraph, componentIds).Length;
            var componentHider = new PartitionNodeHider<int>(constraintGraph, componentIds);
            var layerCount = 0;
            for (var component = 0; component < componentCount; component++)
            {
                componentHider.GXNM(component);
                layerCount = Math.Max(layerCount, RankAssignment.AssignRanks(constraintGraph, constraintLayers, edgeWeights, minimumLengths));
                foreach (var node in constraintGraph.Nodes)
                {
                    var layer = constraintLayers[node];
                    var members = originalNodes[node];
                    if (members != null)
                    {
                        foreach (var member in members)
                        {
                            if (ignored == null || !ignored[member])
                            {
                                layers[member] = layer;
                            }
                        }
                    }
                }
            }
            constraintGraph.DisposeDataMap(componentIds);
            componentHider.YXNP();
            return layerCount;
        }

        private void DelegateLayering(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // The single-component assigner replaces the core assigner's
            // SingleComponentLayerAssigner for one call, and the property is then set to this
            // instance.
            if (coreAssigner is MultiComponentLayerAssigner multiComponent && singleComponentAssigner != null)
            {
                multiComponent.SingleComponentLayerAssigner = singleComponentAssigner;
                coreAssigner.AssignLayers(graph, context);
                multiComponent.SingleComponentLayerAssigner = this;
                return;
            }
            if (coreAssigner is AspectRatioComponentLayerAssigner aspectRatio && singleComponentAssigner != null)
            {
                aspectRatio.SingleComponentLayerAssigner = singleComponentAssigner;
                coreAssigner.AssignLayers(graph, context);
                aspectRatio.SingleComponentLayerAssigner = this;
                return;
            }
            // A multi-component core assigner without a single-component override runs as is; any
            // other core assigner is wrapped in a new MultiComponentLayerAssigner.
            if (coreAssigner is MultiComponentLayerAssigner)
            {
                coreAssigner.AssignLayers(graph, context);
                return;
            }
            new MultiComponentLayerAssigner(coreAssigner).AssignLayers(graph, context);
        }

        /// <summary>
        /// Throws an exception if the constraint graph contains a cycle.
        /// </summary>
        protected void CheckAcyclic()
        {
            if (!LayoutGraphAlgorithms.IsAcyclic(constraintGraph))
            {
                throw new ArgumentException("Circular constraints detected");
            }
        }

        /// <summary>
        /// Checks if the normal DAG layering algorithms are suitable or if the constraint graph is needed, i.e. whether
        /// the graph has a layout grid, non-positive or varying edge directedness, or layer constraints.
        /// </summary>
        /// <param name="graph">the graph to check</param>
        private bool RequiresConstraintLayering(LayoutGraph graph)
        {
            if (GraphPathHelpers.GetLayoutGrid(graph) != null)
            {
                return true;
            }
            // Directedness forces the constraint path when any edge value is zero or negative or
            // differs from the first edge's value; e.g. all 1.0 passes, while 1.0 and 0.5 together
            // do not.
            var directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            if (directedness != null && graph.Edges.Count > 0)
            {
                var firstValue = GetDirectedness(graph.Edges.First, directedness);
                foreach (var edge in graph.Edges)
                {
                    var value = GetDirectedness(edge, directedness);
                    if (value <= 0.0 || value != firstValue)
                    {
                        return true;
                    }
                }
            }
            // Without a constraint view, only grid and directedness can require constraint
            // layering.
            if (layerConstraints == null)
            {
                return false;
            }
            foreach (var node in graph.Nodes)
            {
                if (layerConstraints.GetConstraints(node) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds a longest path between the two nodes in the constraint graph, first from <paramref name="first"/> to
        /// <paramref name="second"/>, then in the opposite direction.
        /// </summary>
        /// <param name="first">the first node.</param>
        /// <param name="second">the second node.</param>
        /// <returns>the nodes of the path if its length is not positive, <c>null</c> if the path is longer or the nodes are equal or missing,
        /// and both nodes if there is no path.</returns>
        private YList<Node> FindPath(Node first, Node second)
        {
            if (first == null || second == null || first == second)
            {
                return null;
            }
            var path = new YList<Node>();
            // A forward path decides alone, and backward is tried only when none exists. A path of
            // total minimum length 0 lets all its nodes share a layer and is returned for merging;
            // a positive length rules the same-layer constraint out.
            var forwardLength = FindLongestPath(constraintGraph, first, second, minimumLengths, path);
            if (path.tRP != 0)
            {
                return forwardLength <= 0 ? path : null;
            }
            var backwardLength = FindLongestPath(constraintGraph, second, first, minimumLengths, path);
            if (path.tRP != 0)
            {
                return backwardLength <= 0 ? path : null;
            }
            // Unconnected nodes can always share a layer, so both are returned and merged.
            path.Add(first);
            path.Add(second);
            return path;
        }


        /// <summary>
        /// Finds a longest path from <paramref name="start"/> to <paramref name="end"/> respecting edge directions.
        /// The nodes of the path are stored in <paramref name="path"/>, which stays empty if there is no such path.
        /// </summary>
        /// <param name="graph">the graph to search.</param>
        /// <param name="start">the node to start from.</param>
        /// <param name="end">the node to reach.</param>
        /// <param name="lengths">the lengths of the edges.</param>
        /// <param name="path">receives the nodes of the path.</param>
        /// <returns>the length of the path, or 0 if there is none.</returns>
        private static int FindLongestPath(LayoutGraph graph, Node start, Node end, IMapper<Edge, int> lengths, YList<Node> path)
        {
            path.Clear();
            // -1 marks nodes not yet reached from start.
            var distances = new int[graph.Nodes.Count];
            ArrayOps.Fill(distances, -1);
            distances[start.Index] = 0;
            var predecessors = new Node[graph.Nodes.Count];
            var cell = W3.TopologicalSorting.SortTopologically(graph).FirstCell;
            // Nodes before start in topological order cannot be reached from it, so the scan
            // begins at start.
            for (; cell != null; cell = cell.NextUnchecked())
            {
                if (cell.Info == start)
                {
                    break;
                }
            }
            for (; cell != null; cell = cell.NextUnchecked())
            {
                var node = cell.Info;
                if (distances[node.Index] < 0)
                {
                    // Reaching end in order while it is unreached proves there is no path; path
                    // stays empty and 0 is returned.
                    if (node == end)
                    {
                        return 0;
                    }
                }
                else
                {
                    if (node == end)
                    {
                        // Backtracks through predecessors; start has none, so the loop ends after
                        // adding it.
                        var current = end;
                        while (current != null)
                        {
                            path.AddFirst(current);
                            current = predecessors[current.Index];
                        }
                        return distances[node.Index];
                    }
                    foreach (var edge in node.OutEdges)
                    {
                        var targetIndex = edge.Target.Index;
                        // Keeps the longest distance into each target, so the result is the
                        // largest total minimum length between the nodes.
                        if (predecessors[targetIndex] == null || distances[node.Index] + lengths[edge] > distances[targetIndex])
                        {
                            predecessors[targetIndex] = node;
                            distances[targetIndex] = distances[node.Index] + lengths[edge];
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Creates the head and tail nodes of the constraint graph (and the nodes for the grid rows in between),
        /// connects the representative of every node to them and applies the layer constraints of the graph.
        /// </summary>
        /// <param name="graph">the graph to layer</param>
        /// <param name="layerPositions">the position of each node within the given layers</param>
        /// <param name="layerEdges">the edges between the nodes of the given layers</param>
        private void CreateConstraintStructure(LayoutGraph graph, IMapper<Node, LayerPosition> layerPositions, IMapper<Edge, bool> layerEdges)
        {
            // Head and tail get empty member lists so AtHead/AtTail merges can append to them.
            headNode = constraintGraph.CreateNode();
            originalNodes[headNode] = new YList<Node>();
            tailNode = constraintGraph.CreateNode();
            originalNodes[tailNode] = new YList<Node>();

            //build layer structure
            var grid = GraphPathHelpers.GetLayoutGrid(graph);
            Node[] rowNodes = null;
            int rowCount;
            // With several grid rows, row nodes form a chain head → row 1 → … → tail with gaps of
            // 1. E.g. 3 rows give rowNodes head, r1, r2, tail, and a row-1 node gets r1 → node and
            // node → r2, both of length 1.
            if (grid != null && grid.GetRows().Count > 1)
            {
                rowCount = grid.GetRows().Count;
                rowNodes = new Node[rowCount + 1];
                rowNodes[0] = headNode;
                rowNodes[rowCount] = tailNode;
                for (int row = 1; row < rowCount; row++)
                {
                    rowNodes[row] = constraintGraph.CreateNode();
                    Edge rowEdge = constraintGraph.CreateEdge(rowNodes[row - 1], rowNodes[row], null, RelativePosition.After, null, RelativePosition.After);
                    minimumLengths[rowEdge] = 1;
                    edgeWeights[rowEdge] = 0;
                }
                Edge lastRowEdge = constraintGraph.CreateEdge(rowNodes[rowCount - 1], rowNodes[rowCount], null, RelativePosition.After, null, RelativePosition.After);
                minimumLengths[lastRowEdge] = 1;
                edgeWeights[lastRowEdge] = 0;
            }
            else
            {
                // Without rows, head and tail may share a layer (length 0), and every node lies
                // between them.
                rowNodes = new Node[2];
                rowNodes[0] = headNode;
                rowNodes[1] = tailNode;
                var rowEdge = constraintGraph.CreateEdge(rowNodes[0], rowNodes[1], null, RelativePosition.After, null, RelativePosition.After);
                minimumLengths[rowEdge] = 0;
                edgeWeights[rowEdge] = 0;
                rowCount = 1;
            }

            var sameLayerConstraints = new YList<ConstraintEntry>();
            var orderConstraints = new YList<ConstraintEntry>();
            var rowIndices = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();

            foreach (var node in graph.Nodes)
            {
                var position = layerPositions[node];
                // Creates representatives for nodes outside given layers; given-layer nodes
                // already map to their layer node.
                var representative = GetRepresentative(node);
                var range = RowColumn.GetRowColumn(node, graph);
                rowIndices[representative] = range.GetMinRow();

                var firstRowNode = rowNodes[range.GetMinRow()];
                if (firstRowNode != representative)
                {
                    var firstRowEdge = constraintGraph.CreateEdge(firstRowNode, representative, null, RelativePosition.After, null, RelativePosition.After);
                    // Row-0 nodes may share the head's layer and last-row nodes the tail's layer;
                    // nodes in other rows must lie strictly inside their row boundaries.
                    minimumLengths[firstRowEdge] = range.GetMinRow() == 0 ? 0 : 1;
                    edgeWeights[firstRowEdge] = 0;
                }
                var lastRowNode = rowNodes[range.GetMaxRow() + 1];
                if (lastRowNode != representative)
                {
                    var lastRowEdge = constraintGraph.CreateEdge(representative, lastRowNode, null, RelativePosition.After, null, RelativePosition.After);
                    minimumLengths[lastRowEdge] = range.GetMaxRow() == rowNodes.Length - 2 ? 0 : 1;
                    edgeWeights[lastRowEdge] = 0;
                }
                //give a node the correct ordering constraints
                OrderingConstraint headConstraint = null;
                OrderingConstraint tailConstraint = null;
                if (layerConstraints != null)
                {
                    IEnumerable<Tuple<OrderingConstraint, Node>> constraints = layerConstraints.GetConstraintsWithTargets(node);
                    if (constraints != null)
                    {
                        foreach (Tuple<OrderingConstraint, Node> entry in constraints)
                        {
                            var constraint = entry.Item1;
                            var type = constraint.Type;
                            Node other = entry.Item2;
                            // default(OrderingConstraintType) is collected as a same-layer
                            // constraint and Before as an ordering constraint; both are skipped
                            // when the other node is missing.
                            if (type == default(OrderingConstraintType) || type == OrderingConstraintType.Before)
                            {
                                if (other != null)
                                {
                                    // Skipped when both nodes have a non-default position, i.e.
                                    // both belong to given layers.
                                    if (layerPositions[other] != default(LayerPosition) && position != default(LayerPosition))
                                    {
                                        //both nodes belong to given layers
                                        continue;
                                    }

                                    var otherRange = RowColumn.GetRowColumn(other, graph);
                                    // Same-layer needs overlapping row ranges, e.g. rows 1–3 and
                                    // 2–5 overlap in 2–3; disjoint ranges are dropped.
                                    if (type == default(OrderingConstraintType))
                                    {
                                        //intersect
                                        var start = Math.Max(range.GetMinRow(), otherRange.GetMinRow());
                                        var end = Math.Min(range.GetMaxRow(), otherRange.GetMaxRow());
                                        if (start > end)
                                        {
                                            //unsatisfiable
                                            continue;
                                        }
                                        sameLayerConstraints.Add(new ConstraintEntry(node, constraint, other));
                                    }
                                    else if (type == OrderingConstraintType.Before)
                                    {
                                        // Before is dropped when the other node's first row lies
                                        // below this node's last row, e.g. this in rows 0–1 and
                                        // the other starting at row 2.
                                        if (otherRange.GetMinRow() > range.GetMaxRow())
                                        {
                                            //unsatisfiable
                                            continue;
                                        }
                                        orderConstraints.Add(new ConstraintEntry(node, constraint, other));
                                    }
                                }
                            }
                            // AtHead counts only for a node in row 0 whose position is q7oE, W7oY
                            // or K7ol; AtTail needs the last row and q7oE, H7o1 or K7ol. The
                            // highest priority wins in each case.
                            if (type == OrderingConstraintType.AtHead && (position == LayerPosition.q7oE || position == LayerPosition.W7oY || position == LayerPosition.K7ol) && range.GetMinRow() == 0)
                            {
                                if (headConstraint == null)
                                {
                                    headConstraint = constraint;
                                }
                                else if (headConstraint.Priority < constraint.Priority)
                                {
                                    headConstraint = constraint;
                                }
                            }
                            else if (type == OrderingConstraintType.AtTail && (position == LayerPosition.q7oE || position == LayerPosition.H7o1 || position == LayerPosition.K7ol) && range.GetMaxRow() == rowCount - 1)
                            {
                                if (tailConstraint == null)
                                {
                                    tailConstraint = constraint;
                                }
                                else if (tailConstraint.Priority < constraint.Priority)
                                {
                                    tailConstraint = constraint;
                                }
                            }
                        }
                        // Skipped when the representative already is head and a tail constraint
                        // exists, or already is tail and a head constraint exists.
                        if (tailConstraint == null || representative != headNode)
                        {
                            if (headConstraint == null || representative != tailNode)
                            {
                                var members = originalNodes[representative];
                                Node mergeTarget = null;
                                // With both constraints present, the higher priority decides, and
                                // a tie goes to the tail.
                                if (headConstraint != null && tailConstraint != null)
                                {
                                    if (headConstraint.Priority > tailConstraint.Priority)
                                    {
                                        var headMembers = originalNodes[headNode];

                                        // Comparing member lists avoids merging head into itself
                                        // when the node already belongs to it.
                                        if (members != headMembers)
                                        {
                                            if (members != null)
                                            {
                                                foreach (var member in members)
                                                {
                                                    headMembers.Add(member);
                                                    representatives[member] = headNode;
                                                }
                                            }
                                            mergeTarget = headNode;
                                        }
                                    }
                                    else
                                    {
                                        var tailMembers = originalNodes[tailNode];
                                        if (members != tailMembers)
                                        {
                                            if (members != null)
                                            {
                                                foreach (var member in members)
                                                {
                                                    tailMembers.Add(member);
                                                    representatives[member] = tailNode;
                                                }
                                            }
                                            mergeTarget = tailNode;
                                        }
                                    }
                                }
                                else if (headConstraint != null)
                                {
                                    //consider AtHead constraints
                                    var headMembers = originalNodes[headNode];
                                    if (members != headMembers)
                                    {
                                        if (members != null)
                                        {
                                            foreach (var member in members)
                                            {
                                                headMembers.Add(member);
                                                representatives[member] = headNode;
                                            }
                                        }
                                        mergeTarget = headNode;
                                    }
                                }
                                else if (tailConstraint != null)
                                {
                                    //consider AtTail constraints
                                    var tailMembers = originalNodes[tailNode];
                                    if (members != tailMembers)
                                    {
                                        if (members != null)
                                        {
                                            foreach (var member in members)
                                            {
                                                tailMembers.Add(member);
                                                representatives[member] = tailNode;
                                            }
                                        }
                                        mergeTarget = tailNode;
                                    }
                                }
                                //redirect edges of nodes to these nodes
                                if (mergeTarget != null)
                                {
                                    // For a given-layer node, the layer chain edges are moved onto
                                    // the merge target so the order of given layers survives the
                                    // removal.
                                    if (position != default(LayerPosition))
                                    {
                                        // The edge list is copied first because ChangeEdge alters
                                        // the representative's edges during the loop.
                                        var iter = representative.Edges.ToList().GetEnumerator();
                                        while (iter.MoveNext())
                                        {
                                            var edge = iter.Current;
                                            if (layerEdges[edge])
                                            {
                                                //added edge
                                                var newSource = edge.Source == representative ? mergeTarget : edge.Source;
                                                var newTarget = edge.Source == representative ? edge.Target : mergeTarget;
                                                constraintGraph.ChangeEdge(edge, newSource, newTarget, null, RelativePosition.After,
                                                    null, RelativePosition.After);
                                            }
                                        }
                                    }
                                    constraintGraph.Remove(representative);
                                }
                            }
                        }
                    }
                }
            }
            // Before constraints become edges from first to second with minimum length
            // MinimumDistance plus the row distance, e.g. 1 + |0 − 2| = 3. Edges without a
            // priority get maxPriority·(edge count + 1), e.g. 5·21 = 105 for 20 edges.
            if (orderConstraints.tRP != 0)
            {
                IMapper<Edge, int> priorities = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
                var maxPriority = 1;
                foreach (var entry in orderConstraints)
                {
                    var first = GetRepresentative(entry.Subject);
                    var other = entry.Other;
                    var second = GetRepresentative(other);
                    if (first != second)
                    {
                        if (second == null)
                        {
                            continue;
                        }
                        Edge constraintEdge = null;
                        if (entry.GetConstraintType() == OrderingConstraintType.Before)
                        {
                            constraintEdge = constraintGraph.CreateEdge(first, second, null, RelativePosition.After, null, RelativePosition.After);
                        }
                        if (constraintEdge != null)
                        {
                            priorities[constraintEdge] = entry.GetPriority();
                            maxPriority = Math.Max(maxPriority, entry.GetPriority());
                            var rowDistance = Math.Abs(rowIndices[first] - rowIndices[second]);
                            minimumLengths[constraintEdge] = entry.Constraint.MinimumDistance + rowDistance;
                            edgeWeights[constraintEdge] = entry.Constraint.Weight;
                        }
                    }
                }
                maxPriority *= (constraintGraph.Edges.Count + 1);
                foreach (Edge edge in constraintGraph.Edges)
                {
                    if (priorities[edge] == 0)
                    {
                        priorities[edge] = maxPriority;
                    }
                }
                ConstraintIncrementalLayerAssigner.g7dW(constraintGraph, priorities);
            }
            if (sameLayerConstraints.tRP != 0)
            {
                // Sorted by descending priority, so higher-priority same-layer constraints merge
                // first and lower ones may then find no valid path.
                sameLayerConstraints.Sort((left, right) =>
                {
                    return -IEnumerableExtensions.Compare(left.GetPriority(), right.GetPriority());
                });
                foreach (ConstraintEntry entry in sameLayerConstraints)
                {
                    var first = GetRepresentative(entry.Subject);
                    var other = entry.Other;
                    var second = GetRepresentative(other);

                    var path = FindPath(first, second);
                    if (path != null)
                    {
                        // Every path node is merged into first, so the whole path collapses to one
                        // constraint node and all its members share a layer.
                        foreach (var pathNode in path)
                        {
                            if (pathNode != first)
                            {
                                MergeNodes(first, pathNode);
                            }
                        }
                        ConstraintIncrementalLayerAssigner.g7dW(constraintGraph, null);
                    }
                }
            }
        }

        private void MergeNodes(Node target, Node merged)
        {
            //replace the merged node with the target node to keep the structure
            foreach (var outEdge in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList<Edge>(merged.OutEdges))
            {
                constraintGraph.ChangeEdge(outEdge, target, outEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
            }
            foreach (var inEdge in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList<Edge>(merged.InEdges))
            {
                constraintGraph.ChangeEdge(inEdge, inEdge.Source, target, null, RelativePosition.After, null, RelativePosition.After);
            }
            var targetMembers = originalNodes[target];
            var mergedMembers = originalNodes[merged];
            // Row and split nodes have no member lists; merging them moves their edges only.
            if (targetMembers != null && mergedMembers != null)
            {
                foreach (var member in mergedMembers)
                {
                    targetMembers.Add(member);
                    representatives[member] = target;
                }
            }
            // Head and tail fields follow the surviving node so later code still finds them.
            if (merged == tailNode)
            {
                tailNode = target;
            }
            if (merged == headNode)
            {
                headNode = target;
            }
            constraintGraph.Remove(merged);
        }

        /// <summary>
        /// Creates a representative on first use with a one-member list, so every original node
        /// later has a constraint node; null maps to null.
        /// </summary>
        private Node GetRepresentative(Node node)
        {
            if (node == null)
            {
                return null;
            }
            var representative = representatives[node];
            if (representative == null)
            {
                representative = constraintGraph.CreateNode();
                representatives[node] = representative;
                var members = new YList<Node>();
                members.Add(node);
                originalNodes[representative] = members;
            }
            return representative;
        }
        /// <summary>
        /// Yields graph nodes in shuffled order, each node repetitions times. Marking a node
        /// finished skips all its remaining copies, because finished is indexed by node index.
        /// </summary>
        private sealed class RandomNodeSequence
        {
            private readonly Node[] nodes;
            private readonly bool[] finished;
            private int position;

            internal RandomNodeSequence(LayoutGraph graph, int repetitions)
            {
                var list = new YList<Node>();
                foreach (var node in graph.Nodes)
                {
                    for (var i = 0; i < repetitions; i++)
                    {
                        list.Add(node);
                    }
                }
                // The list is turned into an array and passed to HRJ on a RandomSource built with
                // the list length.
                var random = new RandomSource(list.Count);
                nodes = list.ToArray();
                random.HRJ(nodes);
                finished = new bool[graph.Nodes.Count];
            }

            /// <summary>
            /// Throws once every remaining entry is finished.
            /// </summary>
            public object Next()
            {
                if (HasNext())
                {
                    return nodes[position++];
                }
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Marks the node returned by the last Next call; calling it before any Next throws.
            /// </summary>
            public void MarkFinished()
            {
                if (position == 0)
                {
                    throw new InvalidOperationException();
                }
                var node = nodes[position - 1];
                finished[node.Index] = true;
            }

            /// <summary>
            /// Advances past entries of finished nodes, so position always points at the next entry
            /// to return.
            /// </summary>
            public bool HasNext()
            {
                while (position < nodes.Length)
                {
                    var node = nodes[position];
                    if (!finished[node.Index])
                    {
                        return true;
                    }
                    position++;
                }

                return false;
            }
        }
        /// <summary>
        /// Pairs an ordering constraint with the node it was read from and its other node.
        /// CreateConstraintStructure collects these while visiting nodes and turns them into edges
        /// or merges after every node has a representative.
        /// </summary>
        private sealed class ConstraintEntry
        {
            internal readonly Node Subject;
            internal readonly OrderingConstraint Constraint;
            internal readonly Node Other;

            internal ConstraintEntry(Node subject, OrderingConstraint constraint, Node other)
            {
                Subject = subject;
                Constraint = constraint;
                Other = other;
            }

            internal OrderingConstraintType GetConstraintType()
            {
                return Constraint.Type;
            }

            internal int GetPriority()
            {
                return Constraint.Priority;
            }
        }
        /// <summary>
        /// Priority lookup passed to g7dW in SeparateUnprotectedEdges: edges marked in Marked get
        /// MarkedPriority, and every other edge gets DefaultPriority.
        /// </summary>
        private sealed class EdgePriorities
        {
            public IMapper<Edge, bool> Marked;
            public int MarkedPriority;
            public int DefaultPriority;
            internal int GetPriority(Edge edge)
            {
                return !Marked[edge] ? DefaultPriority : MarkedPriority;
            }
        }
    }
}

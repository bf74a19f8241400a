/*
 * Computes a layer for every node of a layout graph while honouring same-layer, before, head and
 * tail constraints read from the graph context. ReadConstraints builds a separate internal graph
 * with one copy per original node; copies that must share a layer are merged, and head and tail
 * nodes are linked to all other nodes, with _copies and _originals mapping between the two graphs.
 * If no constraint edge was created, the inner layerer handles each component of the original
 * graph directly. Otherwise the internal graph must be acyclic, gets an initial layering, gains
 * one stack node per original edge and is layered by weight. An optional second pass replaces the
 * stacks by direct edges and layers again, and back edges of the final layering are appended to
 * the caller's list.
 */
using System;
using zaldaNia.Analysis;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using System.Collections.Generic;
using W3;

namespace zaldaNia.Layout.Hierarchical.Layering
{
    /// <summary>
    /// Assigns layers to the nodes of a graph while respecting layer constraints.
    /// <para>
    /// Nodes that must be placed in the same layer are merged into a single node of an internal graph.
    /// Nodes that must be placed in the first or last layer are connected to a common top or bottom node.
    /// Each edge of the original graph is modeled by a stack node that connects the edge's end points.
    /// The weighted internal graph is then layered component by component and the result is transferred
    /// to the original nodes. If the graph holds no constraints, the inner layerer is applied to each
    /// component of the original graph directly.
    /// </para>
    /// </summary>
    internal class ConstraintLayerAssigner : IGraphLayerer, ILayerAssigner
    {
        /// <summary>
        /// Internal node that stands for all AtHead nodes once they are merged; null when no node
        /// has an AtHead constraint. ReadConstraints gives it an edge to every node outside the
        /// head group.
        /// </summary>
        private Node _headNode;
        /// <summary>
        /// Counterpart of _headNode for AtTail nodes; every node outside the tail group gets an
        /// edge into it.
        /// </summary>
        private Node _tailNode;
        /// <summary>
        /// Stack nodes made by CreateStack; each has exactly two out-edges, no in-edges and no
        /// entry in _originals.
        /// </summary>
        private YList<Node> _stackNodes;
        /// <summary>
        /// Used for the initial layering of the internal graph and, when there are no constraints,
        /// for each component of the original graph.
        /// </summary>
        private readonly IGraphLayerer _layerer;
        /// <summary>
        /// Internal graph, rebuilt on every call of Layer; it holds node copies, merged same-layer
        /// groups and stack nodes.
        /// </summary>
        private LayoutGraph _graph;
        /// <summary>
        /// Edge weights and minimum lengths of the internal graph, both handed to
        /// TopologicalLayering in LayerInternalGraph.
        /// </summary>
        private IMapper<Edge, int> _weights;
        private IMapper<Edge, int> _minLengths;
        /// <summary>
        /// Maps an internal node to all original nodes it represents; a merged node lists the
        /// originals of every copy merged into it.
        /// </summary>
        private IMapper<Node, YList<Node>> _originals;
        /// <summary>
        /// Layers from CreateInitialLayering; they only decide which way each stack is oriented.
        /// </summary>
        private IMapper<Node, int> _initialLayers;
        /// <summary>
        /// Maps an original node to its internal copy; ReadConstraints repoints entries when copies
        /// are merged.
        /// </summary>
        private IMapper<Node, Node> _copies;
        /// <summary>
        /// Weight of the heavy stack edges: one per Before constraint plus the original edge count
        /// plus 10.
        /// </summary>
        private int _stackWeight;
        /// <summary>
        /// Original edges split by whether their end points fall in different or the same
        /// components of the constraint-only graph.
        /// </summary>
        private YList<Edge> _interComponentEdges;
        private YList<Edge> _intraComponentEdges;
        private bool _skipStackRefinement;
        /// <summary>
        /// Set anew by each ReadConstraints call from the internal edge count.
        /// </summary>
        private bool _unconstrained = true;

        /// <summary>
        /// The given layerer does both the initial layering and the unconstrained per-component
        /// layering.
        /// </summary>
        internal ConstraintLayerAssigner(IGraphLayerer componentLayerer)
        {
            _layerer = componentLayerer;
        }

        /// <summary>
        /// Instantiates a new layer assigner that layers the components with a topological layer assigner.
        /// </summary>
        public ConstraintLayerAssigner() : this(new TopologicalLayerAssigner
            {
                RerankingPolicy = LayerRerankingPolicy.TightTree}) {}

        /// <summary>
        /// Gets or sets whether the second layering pass, which orders the end points of the
        /// stack nodes against each other, is skipped.
        /// </summary>
        public bool SkipStackRefinement
        {
            get => _skipStackRefinement;
            set => _skipStackRefinement = value;
        }

        /// <summary>
        /// Main method of the layer assignment.
        /// </summary>
        /// <returns>the number of layers assigned</returns>
        internal int Layer(LayoutGraph graph, IMapper<Node, int> map, YList<Edge> backedges)
        {
            // A fresh internal graph per call, so nothing from an earlier call survives; it shares
            // the original graph's abort controller.
            _graph = new LayoutGraph();
            _graph.Context.LayoutAbortController = graph.Context.LayoutAbortController;
            _copies = graph.CreateNodeDataMap<Node>();
            _originals = _graph.CreateNodeDataMap<YList<Node>>();
            // Reset because ReadConstraints adds one per Before constraint and CreateStacks adds
            // the edge count on top.
            _stackWeight = 0;
            ReadConstraints(graph);
            if (_unconstrained)
            {
                graph.DisposeDataMap(_copies);
                // The internal graph is not used further here; layers come straight from the inner
                // layerer.
                return LayerComponents(graph, map, backedges);
            }
            else
            {
                // Order matters: the acyclicity check must see the constraint edges before any
                // stacks exist, CreateInitialLayering fills _initialLayers, and CreateStacks needs
                // those layers to orient each stack.
                CheckAcyclic();
                CreateInitialLayering(graph);
                CreateStacks(graph);
                // First pass with stack nodes; the second pass result, when it runs, replaces max.
                int max = LayerInternalGraph(graph, map);
                if (!SkipStackRefinement)
                {
                    // Turns the stack nodes into direct edges that keep the relative order found
                    // by the first pass.
                    AddStackConstraints(map);
                    max = LayerInternalGraph(graph, map);
                }

                // Back edges are taken against the final layer map, after any second pass.
                AddBackEdges(graph, map, backedges);
                graph.DisposeDataMap(_copies);
                return max;
            }
        }

        /// <summary>
        /// Explicit interface entry point; delegates to Layer.
        /// </summary>
        int IGraphLayerer.AssignLayers(LayoutGraph graph, IMapper<Node, int> layers, YList<Edge> backEdges)
            => Layer(graph, layers, backEdges);

        /// <summary>
        /// Replaces the stack nodes by edges between their end points that keep the computed order of the end points.
        /// </summary>
        private void AddStackConstraints( IMapper<Node, int> layers)
        {
            YList<Node> affectedNodes = new YList<Node>();
            HashMap<Node, Node> leftNodes = new HashMap<Node, Node>(),
                rightNodes = new HashMap<Node, Node>();

            // remember both end points of each stack node
            foreach (Node node in _stackNodes)
            {
                // The first successor is taken as left and the second as right.
                ICursor<Node> c = node.GetSuccessorCursor();
                Node from = c.Current;
                c.Next();
                Node to = c.Current;
                leftNodes[node] = from;
                rightNodes[node] = to;
            }

            // remove stack nodes from graph
            foreach (Node node in _stackNodes)
            {
                // Removing the stack nodes also removes their edges, so the topological sort below
                // sees only constraint edges and the edges added in the loop that follows.
                _graph.Remove(node);
            }

            // connect end points in different layers, collect those in the same layer
            foreach (Node node in _stackNodes)
            {
                Node left = leftNodes[node];
                Node right = rightNodes[node];
                // Each end point's layer is read through its first original node; all originals of
                // one internal node received the same layer value in LayerInternalGraph.
                int ll = layers[_originals[left].First];
                int rl = layers[_originals[right].First];
                if (left == right)
                {
                    continue;
                }

                if (ll == rl)
                {
                    affectedNodes.Add(node);
                }
                else
                {
                    // The new edge runs from the lower to the higher layer with the current
                    // distance as minimum length: left in layer 2 and right in layer 5 gives left
                    // to right with length 3.
                    if (ll < rl)
                    {
                        if (left.GetEdgeTo(right) == null)
                        {
                            Edge edge = _graph.CreateEdge(left, right);
                            _minLengths[edge] = rl - ll;
                            _weights[edge] = 1;
                        }
                    }
                    else
                    {
                        if (right.GetEdgeTo(left) == null)
                        {
                            Edge edge = _graph.CreateEdge(right, left);
                            _minLengths[edge] = ll - rl;
                            _weights[edge] = 1;
                        }
                    }
                }
            } // foreach stack node

            // Topological indices of the graph without stacks, including the edges just added.
            IMapper<Node, int> stackNodes = _graph.CreateNodeDataMap<int>();
            TopologicalSorter.AssignIndices(TopologicalSorter.Sort(_graph), stackNodes);
            // order end points in the same layer by their topological order
            foreach (Node node in affectedNodes)
            {
                Node left = leftNodes[node];
                int ll = stackNodes[left];
                Node right = rightNodes[node];
                int rl = stackNodes[right];
                // An edge that follows the topological order cannot close a cycle. With indices 3
                // and 7 the edge runs left to right; minimum length 1 separates the pair by a
                // layer and weight 100 makes stretching it far costlier than the weight 1 edges
                // above.
                if (ll <= rl)
                {
                    if (left.GetEdgeTo(right) == null)
                    {
                        Edge edge = _graph.CreateEdge(left, right);
                        _minLengths[edge] = 1;
                        _weights[edge] = 100;
                    }
                }
                else
                {
                    if (right.GetEdgeTo(left) == null)
                    {
                        Edge edge = _graph.CreateEdge(right, left);
                        _minLengths[edge] = 1;
                        _weights[edge] = 100;
                    }
                }
            }
            // Only the temporary index map is freed; the edges added here stay for the second
            // layering.
            _graph.DisposeDataMap(stackNodes);
        }

        /// <summary>
        /// Collects the edges of the original graph that point against the computed layering.
        /// </summary>
        private void AddBackEdges( LayoutGraph graph,  IMapper<Node, int> map,  YList<Edge> backedges)
        {
            // Appends without clearing, so entries already in the caller's list are kept.
            backedges.AddAll(LayeringUtilities.FindBackEdges(graph, map));
        }

        /// <summary>
        /// Connects the end points of every original edge in the internal graph by a stack node.
        /// </summary>
        private void CreateStacks(LayoutGraph graph)
        {
            _stackNodes = new YList<Node>();
            // E.g. 3 Before constraints and 40 original edges give 3 + 40 + 10 = 53. Since there
            // are at most as many stacks as original edges, one heavy edge outweighs the weight 1
            // target edges of all stacks together.
            _stackWeight += graph.Edges.Count + 10;
            foreach (Edge edge in _intraComponentEdges)
            {
                // Every original node has a copy, because ReadConstraints calls GetCopy for each
                // node. Edges whose ends share one copy were left out of both lists.
                Node startNode = _copies[edge.Source];
                Node endNode = _copies[edge.Target];
                ConnectEndpoints(startNode, endNode);
            }

            foreach (Edge edge in _interComponentEdges)
            {
                Node startNode = _copies[edge.Source];
                Node endNode = _copies[edge.Target];
                ConnectEndpoints(startNode, endNode);
            }
        }

        /// <summary>
        /// Connects two internal nodes by a stack node that is oriented according to their initial layers,
        /// unless the nodes are already connected by an edge.
        /// </summary>
        private void ConnectEndpoints(Node from,  Node to)
        {
            int fromLayer = _initialLayers[from];
            int toLayer = _initialLayers[to];
            // An existing edge, such as a constraint edge, already links the pair, so no stack is
            // added; a weight-0 head or tail edge is raised to 1 instead.
            Edge edge = from.GetEdge(to);
            if (edge != null)
            {
                int currentWeight = Math.Max(1, _weights[edge]);
                _weights[edge] = currentWeight;
                return; // edge already existing
            }

            // Both ends merged into one internal node: nothing to connect.
            if (from == to)
            {
                return;
            }

            // The stack is oriented by the initial layers: the end in the lower layer becomes the
            // source and the later one the target. Equal layers give a stack with minimum length 0
            // on both sides.
            if (fromLayer < toLayer)
            {
                CreateStack(from, to, false);
                return;
            }

            if (fromLayer == toLayer)
            {
                CreateStack(from, to, true);
                return;
            }

            CreateStack(to, from, false);
        }

        /// <summary>
        /// Creates a stack node in the internal graph connecting from and to.
        /// </summary>
        private void CreateStack( Node from,  Node to,  bool equalTargetLayer)
        {
            // A node with only out-edges cannot take part in a cycle, so stacks never break the
            // acyclicity checked earlier.
            Node stackNode = _graph.CreateNode();
            _stackNodes.Add(stackNode);
            Edge edgeToSource = _graph.CreateEdge(stackNode, from);
            // Heavy edge with minimum length 0 to the source end point.
            _weights[edgeToSource] = _stackWeight;
            _minLengths[edgeToSource] = 0;

            Edge edgeToTarget = _graph.CreateEdge(stackNode, to);
            // For different layers the target needs at least one layer past the stack node at
            // weight 1; for equal layers both sides are heavy with length 0.
            _weights[edgeToTarget] = equalTargetLayer ? _stackWeight : 1;
            _minLengths[edgeToTarget] = !equalTargetLayer ? 1 : 0;
        }

        /// <summary>
        /// Temporarily copies the original edges into the internal graph, sorts them into edges
        /// within and between components and computes an initial layering of the internal graph.
        /// </summary>
        private void CreateInitialLayering(LayoutGraph graph)
        {
            _initialLayers = _graph.CreateNodeDataMap<int>();
            _interComponentEdges = new YList<Edge>();
            _intraComponentEdges = new YList<Edge>();
            YList<Edge> reversedEdges = new YList<Edge>();
            YList<Edge> pivotEdges = new YList<Edge>();
            // Head and tail edges are hidden so they neither join every node into one component
            // nor take part in the initial layering.
            LayoutGraphHider hider = new LayoutGraphHider(_graph);
            if (_headNode != null)
            {
                hider.HideEdges(_headNode.Edges);
            }

            if (_tailNode != null)
            {
                hider.HideEdges(_tailNode.Edges);
            }

            IMapper<Node, int> indices = _graph.CreateNodeDataMap<int>();
            // Components are computed before any original edge is copied in, so they reflect
            // constraint edges only; a node without constraints is a component of its own.
            GraphComponents.Create(_graph, indices);

            foreach (Edge oldEdge in graph.Edges)
            {
                Node startNode = _copies[oldEdge.Source];
                Node endNode = _copies[oldEdge.Target];
                // Edges whose ends were merged into one copy are skipped here and never stacked.
                if (startNode != endNode)
                {
                    int startComponent = indices[startNode];
                    int targetComponent = indices[endNode];
                    // Temporary copy of the original edge, collected in pivotEdges and removed
                    // after the initial layering.
                    Edge newEdge = _graph.CreateEdge(startNode, endNode);
                    pivotEdges.Add(newEdge);
                    if (startComponent != targetComponent)
                    {
                        _interComponentEdges.Add(oldEdge);
                    }
                    else
                    {
                        _intraComponentEdges.Add(oldEdge);
                    }
                }
            }

            // Edges returned by FindSimpleReversalEdges are also dropped after layering.
            pivotEdges.AddAll(GraphComponents.FindSimpleReversalEdges(_graph));
            // The returned layer count positions the tail node below.
            int count = _layerer.AssignLayers(_graph, _initialLayers, reversedEdges);

            foreach (Edge currentEdge in reversedEdges)
            {
                _graph.ChangeEdge(currentEdge, currentEdge.Target, currentEdge.Source);
            }

            // Removing the temporary edges leaves only constraint edges, and unhiding restores the
            // head and tail edges.
            foreach (Edge currentEdge in pivotEdges)
            {
                _graph.Remove(currentEdge);
            }
            hider.UnhideAll();

            if (_headNode != null)
            {
                // The head goes before every initial layer and the tail after them: with count 4
                // the tail gets 5, so stacks touching them point from head and toward tail.
                _initialLayers[_headNode] = -1;
            }

            if (_tailNode != null)
            {
                _initialLayers[_tailNode] = count + 1;
            }

            _graph.DisposeDataMap(indices);
        }

        /// <summary>
        /// Layers each component of the internal graph and transfers the result to the original nodes.
        /// </summary>
        private int LayerInternalGraph(LayoutGraph graph, IMapper<Node, int> layers)
        {
            // cheaplayers holds per-component results on internal nodes; pathLayers collects them
            // on original nodes before normalization.
            IMapper<Node, int> cheaplayers = _graph.CreateNodeDataMap<int>();
            IMapper<Node, int> pathLayers = graph.CreateNodeDataMap<int>();
            IMapper<Node, int> indices = _graph.CreateNodeDataMap<int>();
            // Components are recomputed because stacks and head or tail edges now connect nodes
            // that were separate in CreateInitialLayering.
            int componentCount = GraphComponents.Create(_graph, indices).Length;
            PartitionHider<int> componentHider = new PartitionHider<int>(_graph, indices);
            for (int currentComponent = 0; currentComponent < componentCount; currentComponent++)
            {
                // With only the current component shown, the node loop below handles that
                // component.
                componentHider.ShowPartition(currentComponent);
                // Layering that uses the weights and minimum lengths set by ReadConstraints,
                // CreateStacks and AddStackConstraints.
                TopologicalLayering.CalculateLayering(_graph, cheaplayers, _weights, _minLengths);

                //Copy the results to the actual layer mapper
                foreach (Node node in _graph.Nodes)
                {
                    int newLayer = cheaplayers[node];
                    YList<Node> copyList = _originals[node];
                    // Stack nodes have no list of originals and are skipped.
                    if (copyList == null)
                    {
                        continue;
                    }

                    foreach (Node copyNode in copyList)
                    {
                        pathLayers[copyNode] = newLayer;
                    }
                }
            }
            // Normalizes the per-component layers of the original graph into the caller's map and
            // returns the layer count.
            int newLayerCount = GivenLayersAssigner.NormalizeLayers(graph, pathLayers, layers);
            graph.DisposeDataMap(pathLayers);
            _graph.DisposeDataMap(cheaplayers);
            _graph.DisposeDataMap(indices);
            componentHider.UnhideAll();
            return newLayerCount;
        }

        /// <summary>
        /// Layers each component of the original graph with the inner layerer.
        /// </summary>
        private int LayerComponents(LayoutGraph graph, IMapper<Node, int> cheaplayers, YList<Edge> backedges)
        {
            // Components of the original graph, each layered on its own.
            IMapper<Node, int> indices = graph.CreateNodeDataMap<int>();
            int componentCount = GraphComponents.Create(graph, indices).Length;
            PartitionHider<int> componentHider = new PartitionHider<int>(graph, indices);
            int layerCount = 0;
            for (int currentComponent = 0; currentComponent < componentCount; currentComponent++)
            {
                componentHider.ShowPartition(currentComponent);
                // All components write into the same map and back-edge list; the result is the
                // largest count any component needed.
                layerCount = Math.Max(layerCount, _layerer.AssignLayers(graph, cheaplayers, backedges));
            }

            componentHider.UnhideAll();
            graph.DisposeDataMap(indices);
            return layerCount;
        }

        /// <summary>
        /// Checks whether the internal graph is acyclic. Circular constraints are not
        /// allowed.
        /// </summary>
        protected void CheckAcyclic()
        {
            // At this point the internal graph holds Before edges and head and tail edges between
            // merged nodes; e.g. Before constraints A to B and B to A raise this exception.
            if (!LayoutGraphAlgorithms.IsAcyclic(_graph))
            {
                throw new ArgumentException("Circular constraints detected");
            }
        }

        /// <summary>
        /// Reads the layer constraints from the specified graph and creates appropriate
        /// constraints in the internal graph that is used in the layering process. It is also
        /// checked whether layer constraints are present at all.
        /// </summary>
        private void ReadConstraints(LayoutGraph graph)
        {
            // Without this mapper no constraint is read and the graph counts as unconstrained.
            IMapper<Node, LayerConstraintData> layerConstraintMapper
                = graph.Context.GetItemData<LayerConstraintData>(HierarchicalLayout.LayerConstraintDataKey);
            LayoutGraphLayerConstraints constraints = null;
            if (layerConstraintMapper != null)
            {
                constraints = LayoutGraphLayerConstraints.CreateReadonlyView(graph);
            }

            // Maps created on the internal graph; ReadConstraints disposes all but _weights and
            // _minLengths when it finishes.
            IMapper<Edge, bool> sameLayerConstraint = _graph.CreateEdgeDataMap<bool>();
            _weights = _graph.CreateEdgeDataMap<int>();
            _minLengths = _graph.CreateEdgeDataMap<int>();
            YList<Edge> constantEdges = new YList<Edge>();

            IMapper<Node, bool> startsAtTail = _graph.CreateNodeDataMap<bool>();
            IMapper<Node, bool> endsAtHead = _graph.CreateNodeDataMap<bool>();
            IMapper<Node, bool> affectedNodes = _graph.CreateNodeDataMap<bool>();

            _headNode = null;
            _tailNode = null;
            int beforeEdges = _graph.Edges.Count;

            if (constraints != null)
            {
                foreach (Node node in graph.Nodes)
                {
                    // Called for every node, so each original node gets a copy even when it has no
                    // constraint.
                    Node sourceNode = GetCopy(node);
                    IEnumerable<Tuple<OrderingConstraint, Node>> c1 = constraints.SuccessorConstraints(node);
                    if (c1 != null)
                    {
                        foreach (var oc in c1)
                        {
                            var constr = oc.Item1;
                            Node succ = oc.Item2;
                            if (succ != null)
                            {
                                Node targetNode = GetCopy(succ);
                                switch (constr.Type)
                                {
                                    // Same-layer edges are only markers; they are merged away
                                    // below.
                                    case OrderingConstraintType.Same:
                                        if (sourceNode == null || targetNode == null)
                                        {
                                            break;
                                        }

                                        Edge sameEdge = _graph.CreateEdge(sourceNode, targetNode);
                                        constantEdges.Add(sameEdge);
                                        sameLayerConstraint[sameEdge] = true;
                                        break;
                                    case OrderingConstraintType.Before:
                                        if (sourceNode == null || targetNode == null)
                                        {
                                            break;
                                        }

                                        // Before constraints stay as real edges carrying their
                                        // minimum distance and weight, and each one raises
                                        // _stackWeight by one.
                                        int minDist = constr.MinimumDistance;
                                        Edge e = _graph.CreateEdge(sourceNode, targetNode);
                                        _minLengths[e] = minDist;
                                        _weights[e] = constr.Weight;
                                        _stackWeight++;
                                        break;
                                }
                            }
                            else
                            {
                                switch (constr.Type)
                                {
                                    // The first AtTail node becomes the tail and later ones get a
                                    // same-layer edge to it, so all of them merge into one node.
                                    case OrderingConstraintType.AtTail:
                                        if (sourceNode != null)
                                        {
                                            if (_tailNode == null)
                                            {
                                                _tailNode = sourceNode;
                                            }
                                            else
                                            {
                                                Edge currentEdge = _graph.CreateEdge(sourceNode, _tailNode);
                                                constantEdges.Add(currentEdge);
                                                sameLayerConstraint[currentEdge] = true;
                                            }

                                            startsAtTail[sourceNode] = true;
                                        }

                                        break;
                                    // Same scheme as AtTail, for the head.
                                    case OrderingConstraintType.AtHead:
                                        if (sourceNode != null)
                                        {
                                            if (_headNode == null)
                                            {
                                                _headNode = sourceNode;
                                            }
                                            else
                                            {
                                                Edge currentEdge = _graph.CreateEdge(sourceNode, _headNode);
                                                constantEdges.Add(currentEdge);
                                                sameLayerConstraint[currentEdge] = true;
                                            }

                                            endsAtHead[sourceNode] = true;
                                        }

                                        break;
                                }
                            }
                        }
                    }
                }
            }

            // Constraint edges are the only edges created before this point, so an unchanged edge
            // count means no constraint was read. The flag is set anew on every call.
            _unconstrained = beforeEdges == _graph.Edges.Count;

            if (_headNode != null)
            {
                // Nodes joined to an AtHead node by same-layer edges end up merged into the head
                // and must not get a head edge themselves.
                MarkSameLayerGroup(constantEdges, endsAtHead, affectedNodes);
                foreach (Node node in _graph.Nodes)
                {
                    if (!endsAtHead[node] && !affectedNodes[node])
                    {
                        // Minimum length 1 puts the node below the head; weight 0.
                        Edge e = _graph.CreateEdge(_headNode, node);
                        _minLengths[e] = 1;
                        _weights[e] = 0;
                    }
                }
            }

            if (_tailNode != null)
            {
                // affectedNodes is reused; MarkSameLayerGroup resets every mark before
                // propagating.
                MarkSameLayerGroup(constantEdges, startsAtTail, affectedNodes);
                foreach (Node node in _graph.Nodes)
                {
                    if (!startsAtTail[node] && !affectedNodes[node])
                    {
                        Edge e = _graph.CreateEdge(node, _tailNode);
                        _minLengths[e] = 1;
                        _weights[e] = 0;
                    }
                }
            }

            // Merges each same-layer edge's target into its source. Moved edges keep pointing at
            // the survivor, so chains merge: with A to B and B to C, B merges into A, the next
            // edge becomes A to C and C merges into A. With A to B and B to A, the second edge
            // becomes a self-loop and is skipped.
            foreach (Edge edge in constantEdges)
            {
                Node source = edge.Source;
                Node target = edge.Target;
                _graph.Remove(edge);
                if (source != target || !sameLayerConstraint[edge])
                {
                    // Snapshots are taken because ChangeEdge alters the edge lists being iterated.
                    foreach (Edge outEdge in target.OutEdges.Snapshot())
                    {
                        _graph.ChangeEdge(outEdge, source, outEdge.Target);
                    }

                    foreach (Edge inEdge in target.InEdges.Snapshot())
                    {
                        _graph.ChangeEdge(inEdge, inEdge.Source, source);
                    }

                    // The target's originals move to the source, and their _copies entries are
                    // repointed so later lookups find the survivor.
                    YList<Node> targetlist = _originals[target]!;
                    YList<Node> sourcelist = _originals[source]!;
                    if (targetlist != null)
                    {
                        foreach (Node currentNode in targetlist)
                        {
                            sourcelist.Add(currentNode);
                            _copies[currentNode] = source;
                        }
                    }

                    // The head and tail references follow the surviving node.
                    if (target == _tailNode)
                    {
                        _tailNode = source;
                    }

                    if (target == _headNode)
                    {
                        _headNode = source;
                    }

                    _graph.Remove(target);
                }
            }

            _graph.DisposeDataMap(sameLayerConstraint);
            _graph.DisposeDataMap(startsAtTail);
            _graph.DisposeDataMap(affectedNodes);
            _graph.DisposeDataMap(endsAtHead);
        }

        /// <summary>
        /// Marks every node that is joined to a pinned node through same-layer edges.
        /// </summary>
        private void MarkSameLayerGroup(YList<Edge> edges, IMapper<Node, bool> pinned, IMapper<Node, bool> marks)
        {
            foreach (Node node in _graph.Nodes)
            {
                // Marks start from the pinned nodes and spread across same-layer edges in either
                // direction.
                marks[node] = pinned[node];
            }

            bool changed = true;
            // Repeats until a full pass changes nothing: with A pinned and edges B to C then A to
            // B, the first pass marks B and the second pass marks C.
            while (changed)
            {
                changed = false;
                foreach (Edge edge in edges)
                {
                    if (marks[edge.Source] != marks[edge.Target])
                    {
                        marks[edge.Source] = true;
                        marks[edge.Target] = true;
                        changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a node to the internal graph and creates appropriate mappings etc.
        /// </summary>
        private Node GetCopy(Node node)
        {
            var store = this;
            if (node == null)
            {
                return null;
            }

            Node newStackTopNode = store._copies[node];
            // Copies are made lazily and reused, so every call for the same node returns one
            // internal node.
            if (newStackTopNode == null)
            {
                newStackTopNode = store._graph.CreateNode();
                store._copies[node] = newStackTopNode;
                YList<Node> tmp = new YList<Node>();
                tmp.Add(node);
                store._originals[newStackTopNode] = tmp;
            }

            return newStackTopNode;
        }

        /// <summary>
        /// Bridges the context-based assigner interface to this layerer through
        /// LayerAssignerAdapter.
        /// </summary>
        public void AssignLayers(LayoutGraph graph, HierarchicalLayoutContext context)
            => new LayerAssignerAdapter(this).AssignLayers(graph, context);
    }
}

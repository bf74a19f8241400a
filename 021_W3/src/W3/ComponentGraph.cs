/*
 * Contracts an input graph into a smaller reduced graph in which each node stands for a group of
 * input nodes. The groups come from partition data, node-based biconnected component ids, or
 * biconnected components kept apart from their articulation nodes. Create runs the whole build in
 * a fixed order: contraction fills representatives, the node hider wraps them, then connector
 * nodes are collected, auxiliary input edges are added, internal edges are collected and a root is
 * picked. componentNodes and representatives map between the two graphs in both directions, and
 * componentEdges lists the input edges each reduced edge bundles. Cleanup removes the added input
 * edges and disposes the input-graph maps.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    // Contracted graph whose nodes represent partitions or biconnected components of the input graph
    sealed class ComponentGraph
    {
        // Maps the node of the reduced graph to the nodes of the input graph represented by this node
        readonly IMapper<Node, YList<Node>> componentNodes;

        // Maps every node of the reduced graph to the edges of the input graph that connect two nodes of the component represented by this node.
        IMapper<Node, YList<Edge>> internalEdges;

        // Maps nodes of the input graph to nodes of the contracted graph.
        IMapper<Node, Node> representatives;

        // Maps nodes of the reduced graph to the nodes of their component that are incident to edges between components
        IMapper<Node, YList<Node>> connectorNodes;

        // Marks the nodes of the input graph that have already been added to the connector nodes
        IMapper<Node, Boolean> isConnector;

        // Maps the edges of the reduced graph to the edge of the input graph represented by this edge
        readonly IMapper<Edge, YList<Edge>> componentEdges;

        // Holds the edges that are temporarily added to the input graph
        IDictionary<Edge, Boolean> auxiliaryEdges;

        // Hides the edges of the contracted graph that were not selected by the weighted edge selection
        LayoutGraphHider unselectedEdgeHider;

        /// <summary>
        /// Built in Create from the filled representatives map. The Activate and Deactivate methods
        /// forward to it, and AddAuxiliaryEdges hands it representatives again after input edges
        /// were added.
        /// </summary>
        PartitionNodeHider<Node> nodeMapping;

        // Holds the hidden edges
        YList<Edge> unselectedEdges;

        readonly LayoutGraph reducedGraph;
        readonly LayoutGraph inputGraph;

        /// <summary>
        /// Set by DetermineRoot during Create; it is null when the reduced graph has no nodes.
        /// </summary>
        Node rootNode;

        /// <summary>
        /// Only the two readonly maps on the reduced graph are created here. The representatives,
        /// connector and internal-edge maps are created in Create, so their getters need Create to
        /// have run first.
        /// </summary>
        internal ComponentGraph(LayoutGraph graph) {
            inputGraph = graph;
            reducedGraph = new LayoutGraph();
            componentNodes = GetReducedGraph().CreateNodeDataMap<YList<Node>>();
            componentEdges = GetReducedGraph().CreateEdgeDataMap<YList<Edge>>();
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal LayoutGraph GetReducedGraph()
        {
            return reducedGraph;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal LayoutGraph GetInputGraph()
        {
            return inputGraph;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal ILinkedItemEnumerable<Node> GetReducedNodes()
        {
            return GetReducedGraph().Nodes;
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal ILinkedItemEnumerable<Edge> GetReducedEdges()
        {
            return GetReducedGraph().Edges;
        }

        internal YList<Node> GetComponentNodes(Node node)
        {
            return componentNodes[node];
        }

        internal void SetComponentNodes(Node node, YList<Node> nodes)
        {
            componentNodes[node] = nodes;
        }

        internal YList<Node> GetConnectorNodes(Node node)
        {
            return connectorNodes[node];
        }

        /// <summary>
        /// Gives every reduced node the input edges whose two ends both lie in its component. Each
        /// component's members get a fresh id, counting up from 1, before its edges are scanned, so
        /// an id left from an earlier component never matches and no reset is needed. Only
        /// out-edges are scanned, so each internal edge is listed once. The map is created on the
        /// first call and reused afterwards.
        /// </summary>
        internal void CollectInternalEdges()
        {
            if (internalEdges == null)
            {
                internalEdges = GetReducedGraph().CreateNodeDataMap<YList<Edge>>();
            }
            // Indexed by node.Index; 0 means the node has not been stamped yet.
            int[] componentIds = new int[GetInputGraph().Nodes.Count + 1];
            int componentId = 1;
            foreach (Node reducedNode in GetReducedGraph().Nodes)
            {
                YList<Node> nodes = GetComponentNodes(reducedNode);
                foreach (Node node in nodes)
                {
                    componentIds[node.Index] = componentId;
                }
                YList<Edge> edges;
                edges = new YList<Edge>();
                foreach (Node source in nodes)
                {
                    int sourceId = componentIds[source.Index];
                    foreach (Edge edge in source.OutEdges)
                    {
                        Node target = edge.Target;
                        if (componentIds[target.Index] == sourceId)
                        {
                            edges.Push(edge);
                        }
                    }
                }
                internalEdges[reducedNode] = edges;
                componentId++;
            }
        }

        /// <summary>
        /// Each input edge bundled by a reduced edge runs between two components, so both of its
        /// ends are connector nodes of their representatives. isConnector lets each input node
        /// enter a list at most once, even when it lies on several such edges. Example: with
        /// crossing edges u-v and u-w, u is added once to its representative's list, and v and w
        /// once each to theirs. Under BccIsolated an articulation node is its own representative,
        /// so it becomes a connector of its own reduced node.
        /// </summary>
        internal void CollectConnectorNodes()
        {
            connectorNodes = GetReducedGraph().CreateNodeDataMap<YList<Node>>();
            isConnector = GetInputGraph().CreateNodeDataMap<Boolean>();
            foreach (Node reducedNode in GetReducedGraph().Nodes)
            {
                connectorNodes[reducedNode] = new YList<Node>();
            }
            foreach (Edge reducedEdge in GetReducedGraph().Edges)
            {
                foreach (Edge edge in GetComponentEdges(reducedEdge))
                {
                    Node source = edge.Source;
                    Node target = edge.Target;
                    if (!isConnector[source])
                    {
                        Node sourceRepresentative = representatives[source];
                        GetConnectorNodes(sourceRepresentative).Add(source);
                        isConnector[source] = true;
                    }
                    if (!isConnector[target])
                    {
                        Node targetRepresentative = representatives[target];
                        GetConnectorNodes(targetRepresentative).Add(target);
                        isConnector[target] = true;
                    }
                }
            }
        }
        
        internal YList<Edge> GetInternalEdges(Node node)
        {
            return internalEdges[node];
        }

        internal YList<Edge> GetComponentEdges(Edge edge)
        {
            return componentEdges[edge];
        }

        internal void SetComponentEdges(Edge edge, YList<Edge> edges)
        {
            componentEdges[edge] = edges;
        }

        /// <summary>
        /// Partition data stored under CircularLayout.PartitionDataKey takes precedence over the
        /// policy. The steps after the switch depend on one another: the hider needs filled
        /// representatives, CollectConnectorNodes needs representatives and componentEdges, and
        /// CollectInternalEdges runs after AddAuxiliaryEdges so the added edges count as internal.
        /// The root is chosen last, from the final component sizes.
        /// </summary>
        internal void Create(zaldaNia.Layout.Circular.PartitioningPolicy policy)
        {
            representatives = GetInputGraph().CreateNodeDataMap<Node>();
            IMapper<Node, Object> partitionIds = GetInputGraph().Context.GetItemData<Object>(zaldaNia.Layout.Circular.CircularLayout.PartitionDataKey);
            if (partitionIds != null)
            {
                // construct the contracted graph according to the given grouping
                ContractByPartition(partitionIds);
            } else
            {
                switch (policy)
                {
                    case zaldaNia.Layout.Circular.PartitioningPolicy.BccCompact:
                        // These ids are ints and never null, so every node goes through the
                        // grouped branch of BuildContractedGraph. The map is only read during
                        // contraction and is disposed right after.
                        IMapper<Node, int> componentIds = GetInputGraph().CreateNodeDataMap<int>();
                        NodeClustering.BiconnectedComponentIds(GetInputGraph(), componentIds);

                        // construct the contracted graph
                        ContractByPartition(componentIds);

                        GetInputGraph().DisposeDataMap(componentIds);

                        break;
                    case zaldaNia.Layout.Circular.PartitioningPolicy.BccIsolated:
                        ContractBiconnectedComponents();
                        break;

                }
            }
            nodeMapping = new PartitionNodeHider<Node>(GetInputGraph(), representatives);
            CollectConnectorNodes();
            AddAuxiliaryEdges(policy, partitionIds);
            CollectInternalEdges();
            PrepareRoot();
        }

        /// <summary>
        /// Grouping by partition data or by BccCompact ids always ends with the spanning-tree step.
        /// In those modes only the selected reduced edges stay visible.
        /// </summary>
        void ContractByPartition<T>(IMapper<Node, T> partitionIds)
        {
            BuildContractedGraph(partitionIds);
            HideUnselectedEdges();
        }

        /// <summary>
        /// Nodes with the same non-null id share one reduced node, and a node whose id is null gets
        /// its own. Ids are keys of a local dictionary, with value-type ids boxed. Each input edge
        /// between different groups is then added to the reduced edge joining them, which is
        /// created on first use. Example: ids A, A, B on nodes 0, 1, 2 with edges 0-&gt;1, 0-&gt;2
        /// and 1-&gt;2 give reduced nodes A and B and one reduced edge A-&gt;B bundling 0-&gt;2 and
        /// 1-&gt;2.
        /// </summary>
        void BuildContractedGraph<T>(IMapper<Node, T> partitionIds)
        {
            Myk<Object, Node> partitionNodes = new Myk<Object, Node>();
            foreach (Node node in GetInputGraph().Nodes)
            {
                T id = partitionIds[node];
                if (id != null)
                {
                    if (!partitionNodes.ContainsKey(id))
                    {
                        Node newNode = GetReducedGraph().CreateNode(null);
                        partitionNodes[id] = newNode;
                        YList<Node> nodes = new YList<Node>();
                        componentNodes[newNode] = nodes;
                        nodes.Add(node);
                        representatives[node] = newNode;
                    }
                    else
                    {
                        Node existingNode = partitionNodes[id];
                        YList<Node> nodes = componentNodes[existingNode];
                        nodes.Add(node);
                        representatives[node] = existingNode;
                    }
                }
                else
                {
                    Node singleNode = GetReducedGraph().CreateNode(null);
                    YList<Node> nodes = new YList<Node>();
                    componentNodes[singleNode] = nodes;
                    nodes.Add(node);
                    representatives[node] = singleNode;
                }
            }
            foreach (Edge edge in GetInputGraph().Edges)
            {
                Node source = representatives[edge.Source];
                Node target = representatives[edge.Target];
                // Edges inside one group never become reduced edges; CollectInternalEdges lists
                // them later.
                if (source != target)
                {
                    // Reusing the connecting edge makes repeated crossings between the same two
                    // groups share one reduced edge whose list grows.
                    Edge reducedEdge = source.GetConnectingEdge(target);
                    if (reducedEdge == null)
                    {
                        reducedEdge = GetReducedGraph().CreateEdge(source, target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                        YList<Edge> edges = new YList<Edge>();
                        edges.Add(edge);
                        SetComponentEdges(reducedEdge, edges);
                    }
                    else
                    {
                        GetComponentEdges(reducedEdge).Add(edge);
                    }
                }
            }
        }
        /// <summary>
        /// Each reduced edge is weighted 1 / (bundled count squared), and a minimum spanning tree
        /// is kept, so groups joined by many input edges are preferred as tree neighbours. A bundle
        /// of 1 weighs 1.0, of 2 weighs 0.25 and of 3 about 0.111. All other reduced edges are
        /// listed in unselectedEdges and hidden through a LayoutGraphHider.
        /// </summary>
        void HideUnselectedEdges()
        {
            IMapper<Edge, Double> weights = GetReducedGraph().CreateEdgeDataMap<Double>();
            foreach (Edge edge in GetReducedGraph().Edges)
            {
                int count = GetComponentEdges(edge).Count;
                weights[edge] = 1.0 / (count * count);
            }
            System.Collections.Generic.List<Edge> selectedEdges = SpanningTrees.MinimumSpanningTree(GetReducedGraph(), weights);
            // Sized before anything is hidden, so every reduced edge index fits.
            bool[] selected = new bool[GetReducedGraph().Edges.Count];
            unselectedEdges = new YList<Edge>();
            foreach (Edge edge in selectedEdges)
            {
                selected[edge.Index] = true;
            }
            foreach (Edge edge in GetReducedGraph().Edges)
            {
                if (!selected[edge.Index])
                {
                    unselectedEdges.Add(edge);
                }
            }
            unselectedEdgeHider = new LayoutGraphHider(GetReducedGraph());
            unselectedEdgeHider.HideEdges(unselectedEdges);
            GetReducedGraph().DisposeDataMap(weights);
        }

        /// <summary>
        /// Creates one reduced node per articulation node and one per biconnected component. A
        /// reduced edge joins a component to each articulation node on it. A component that is a
        /// single edge between two articulation nodes gets no node; its edge becomes a direct
        /// reduced edge between those two articulation nodes. Members are only non-articulation
        /// nodes, so a component whose endpoints are all articulation nodes keeps an empty member
        /// list.
        /// </summary>
        void ContractBiconnectedComponents()
        {
            IMapper<Node, bool> isArticulation = GetInputGraph().CreateNodeDataMap<bool>();
            // Receives the component index of each input edge; GroupEdgesByComponent turns it into
            // one edge list per index.
            IMapper<Edge, int> edgeComponentIds = W3.ArrayMappers.CreateEdgeMapper<int>(new int[GetInputGraph().Edges.Count]);
            int componentCount = GraphConnectivity.FindBiconnectedComponents(GetInputGraph(), edgeComponentIds, isArticulation).Length;
            YList<Edge>[] components = GraphConnectivity.GroupEdgesByComponent(GetInputGraph(), edgeComponentIds, componentCount);
            var articulationNodes = new Myk<Node, Node>();
            bool[] assigned = new bool[GetInputGraph().Nodes.Count];
            foreach (Node node in GetInputGraph().Nodes)
            {
                if (isArticulation[node])
                {
                    Node newNode = GetReducedGraph().CreateNode(null);
                    YList<Node> nodes = new YList<Node>();
                    nodes.Add(node);
                    componentNodes[newNode] = nodes;
                    articulationNodes[node] = newNode;
                    representatives[node] = newNode;
                }
            }
            // Entries stay null for components turned into direct articulation-to-articulation
            // edges, and the second pass skips those.
            Node[] componentNodeArray = new Node[components.Length];
            for (int index = 0; index < components.Length; index++)
            {
                YList<Edge> component = components[index];
                if (component.Count == 1)
                {
                    Edge edge = component.First;
                    if (isArticulation[edge.Source] && isArticulation[edge.Target])
                    {
                        Edge reducedEdge = GetReducedGraph().CreateEdge(articulationNodes[edge.Source], articulationNodes[edge.Target], null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                        YList<Edge> edges = new YList<Edge>();
                        edges.Add(edge);
                        SetComponentEdges(reducedEdge, edges);
                        continue;
                    }
                }
                Node componentNode = GetReducedGraph().CreateNode(null);
                YList<Node> members = new YList<Node>();
                foreach (Edge edge in component)
                {
                    Node node = edge.Source;
                    // assigned keeps a node from being listed twice when it lies on several edges
                    // of the component.
                    if (!assigned[node.Index] && !isArticulation[node])
                    {
                        members.Add(node);
                        assigned[node.Index] = true;
                        representatives[node] = componentNode;
                    }
                    node = edge.Target;
                    if (!assigned[node.Index] && !isArticulation[node])
                    {
                        members.Add(node);
                        assigned[node.Index] = true;
                        representatives[node] = componentNode;
                    }
                }
                componentNodes[componentNode] = members;
                componentNodeArray[index] = componentNode;
            }
            // Maps an input edge index to its component's list, compared by reference below. It is
            // filled one component at a time, just before that component is scanned, so edges of
            // other components never match the current list.
            YList<Edge>[] edgeComponents = new YList<Edge>[GetInputGraph().Edges.Count];
            Node[] endpoints = new Node[2];
            for (int index = 0; index < components.Length; index++)
            {
                YList<Edge> component = components[index];
                Node componentNode = componentNodeArray[index];
                if (componentNode != null)
                {
                    foreach (Edge edge in component)
                    {
                        edgeComponents[edge.Index] = component;
                    }
                    foreach (Edge edge in component)
                    {
                        endpoints[0] = edge.Source;
                        endpoints[1] = edge.Target;
                        for (int end = 0; end < 2; end++)
                        {
                            Node endpoint = endpoints[end];
                            Node articulationNode = articulationNodes[endpoint];
                            // The GetConnectingEdge check keeps one reduced edge per component and articulation
                            // pair, even though the articulation node appears on several edges of
                            // the component.
                            if (isArticulation[endpoint] && articulationNode.GetConnectingEdge(componentNode) == null)
                            {
                                YList<Edge> connectingEdges = new YList<Edge>();
                                // Bundles only this articulation node's edges to non-articulation
                                // members of the current component. Its edges in other components,
                                // and its edges to other articulation nodes, stay out of this
                                // bundle.
                                foreach (Edge incident in endpoint.Edges)
                                {
                                    Node opposite = incident.Opposite(endpoint);
                                    if (!isArticulation[opposite] && edgeComponents[incident.Index] == component)
                                    {
                                        connectingEdges.Add(incident);
                                    }
                                }
                                // Runs from the component node to the articulation node;
                                // AddAuxiliaryEdges relies on the articulation node being the
                                // target.
                                Edge reducedEdge = GetReducedGraph().CreateEdge(componentNode, articulationNode, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                                SetComponentEdges(reducedEdge, connectingEdges);
                            }
                        }
                    }
                }
            }
            GetInputGraph().DisposeDataMap(isArticulation);
        }
        /// <summary>
        /// Only for BccIsolated without partition data. Every reduced edge bundling two or more
        /// input edges is then a component-to-articulation edge, and the far ends of its input
        /// edges are the articulation node's neighbours in that component. Consecutive neighbours
        /// in bundle order are joined by a new input edge unless GetConnectingEdge already finds
        /// one. Example: neighbours x, y, z of articulation a get edges x-y and y-z when not
        /// already present. Each new edge is recorded in auxiliaryEdges.
        /// </summary>
        void AddAuxiliaryEdges(zaldaNia.Layout.Circular.PartitioningPolicy policy, IMapper<Node, Object> partitionIds)
        {
            auxiliaryEdges = new Myk<Edge, Boolean>();
            if (policy == zaldaNia.Layout.Circular.PartitioningPolicy.BccIsolated && partitionIds == null)
            {
                foreach (Edge reducedEdge in GetReducedGraph().Edges)
                {
                    YList<Edge> edges = GetComponentEdges(reducedEdge);
                    if (edges.Count > 1)
                    {
                        zaldaNia.Utils.ICursor<Edge> cursor = edges.GetCursor();
                        // The target is an articulation reduced node whose member list holds just
                        // that articulation input node.
                        Node articulation = GetComponentNodes(reducedEdge.Target).First;
                        Node previous = cursor.Current.Opposite(articulation);
                        cursor.Next();
                        while (cursor.Ok)
                        {
                            Node current = cursor.Current.Opposite(articulation);
                            if (previous.GetConnectingEdge(current) == null)
                            {
                                Edge auxiliaryEdge = GetInputGraph().CreateEdge(previous, current, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                                auxiliaryEdges[auxiliaryEdge] = true;
                            }
                            previous = current;
                            cursor.Next();
                        }
                    }
                }
            }
            nodeMapping.aXNu(representatives);
        }
 
        /// <summary>
        /// Takes out of the input graph the edges recorded by AddAuxiliaryEdges.
        /// </summary>
        void RemoveAuxiliaryEdges()
        {
            foreach (Edge edge in GetInputGraph().Edges)
            {
                if (auxiliaryEdges.ContainsKey(edge))
                {
                    GetInputGraph().Remove(edge);
                }
            }
        }
        /// <summary>
        /// Call this once the layout no longer needs the contraction. Afterwards the input graph no
        /// longer has the auxiliary edges, and GetRepresentative can no longer be used because its
        /// map is disposed.
        /// </summary>
        internal void Cleanup()
        {
            RemoveAuxiliaryEdges();
            GetInputGraph().DisposeDataMap(representatives);
            GetInputGraph().DisposeDataMap(isConnector);
        }
        /// <summary>
        /// Picks the reduced node with the most member input nodes. The strict comparison keeps the
        /// first one found on ties, and starting at -1 lets a node with no members be chosen.
        /// Example: member counts 3, 5, 5 select the second node.
        /// </summary>
        void DetermineRoot()
        {
            int maxSize = -1;
            Node largest = null;
            foreach (Node node in GetReducedGraph().Nodes)
            {
                if (GetComponentNodes(node).Count > maxSize)
                {
                    largest = node;
                    maxSize = GetComponentNodes(node).Count;
                }
            }
            SetRoot(largest);
        }

        [System.Runtime.CompilerServices.SpecialName]
        internal Node GetRoot()
        {
            return rootNode;
        }

        [System.Runtime.CompilerServices.SpecialName]
        void SetRoot(Node node)
        {
            rootNode = node;
        }

        /// <summary>
        /// GetTreeEdges is called with the root set just before, so DetermineRoot must come first.
        /// </summary>
        void PrepareRoot()
        {
            DetermineRoot();
            TreeAlgorithms.GetTreeEdges(GetReducedGraph(), GetRoot());
        }
        internal void ActivateAllComponents()
        {
            nodeMapping.SXN8();
        }
        internal void DeactivateAllComponents()
        {
            nodeMapping.YXNP();
        }
        internal void ActivateComponent(Node node)
        {
            nodeMapping.uXNe(node);
        }
        internal void DeactivateComponent(Node node)
        {
            nodeMapping.JXNR(node);
        }
        /// <summary>
        /// Valid only between Create and Cleanup.
        /// </summary>
        internal Node GetRepresentative(Node node)
        {
            return representatives[node];
        }
    }
}

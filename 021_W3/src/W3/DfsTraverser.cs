using System;
using zaldaNia.Utils;
using layout = zaldaNia.Layout.Graph;

namespace W3
{
    class DfsTraverser
    {
        ///<summary>
        /// Generic graph traverser that processes all edges in depth first order. Handling of
        /// nodes, tree edges and back edges is up to a subclass.
        ///
        /// The traversal either follows the undirected graph or the direction of the edges,
        /// depending on <c>SetDirected</c>.
        ///
        /// The traversal works iteratively instead of recursively; all stack data are stored in
        /// temporary arrays.
        ///  </summary>
        public DfsTraverser()
        {
            // This one-element array is shared with NextEdge as an in/out slot for the adjacency
            // iteration state.
            edgeState = new sbyte[1];
            directed = false;
            processAllNodes = true;
            cancelled = false;
        }

        ///<summary>
        /// Controls the traversal mode. If <c>false</c>, the undirected graph is traversed.
        /// If <c>true</c>, edges are only followed from source to target.
        /// Default is <c>false</c>.
        ///  </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetDirected(bool value)
        {
            directed = value;
        }

        ///<summary>
        /// Controls whether the whole graph is processed (<c>true</c>) or only the nodes that are
        /// reachable from the start node. By default, the whole graph is traversed.
        ///  </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetProcessAllNodes(bool value)
        {
            processAllNodes = value;
        }

        ///<summary>
        /// Starts the traversal at the first node of the graph.
        ///  </summary>
        public virtual void Start([zaldaNia.Annotations.NotNull] layout::LayoutGraph graph)
        {
            if (graph.Nodes.Count == 0)
            {
                return;
            }
            this.Start(graph, graph.Nodes.First);
        }

        ///<summary>
        /// Starts the traversal at the given node.
        ///  </summary>
        public void Start([zaldaNia.Annotations.NotNull] layout::LayoutGraph graph, [zaldaNia.Annotations.CanBeNull] layout::Node start)
        {
            if (start == null)
            {
                return;
            }
            nodeStates = graph.CreateNodeDataMap<object>();
            if (!directed)
            {
                edgeVisited = graph.CreateEdgeDataMap<bool>();
            }
            dfsCounter = 0;
            finishCounter = 0;
            // The starting capacity is capped at 60. Push grows the arrays when a deeper path is
            // reached.
            TraversalStack stack = new TraversalStack(Math.Min(60, graph.Nodes.Count + 3));
            try
            {
                this.Traverse(stack, start);
                if (processAllNodes)
                {
                    foreach (layout::Node n in graph.Nodes)
                    {
                        // Cancel is checked between roots as well, so stopping halts the outer
                        // loop too and not only the current tree.
                        if (cancelled)
                        {
                            return;
                        }
                        layout::Node node = n;
                        if (nodeStates[node] == null)
                        {
                            EnterNewRoot(node);
                            Traverse(stack, node);
                        }
                    }
                    return;
                }
            }
            finally
            {
                stack = null;
                graph.DisposeDataMap<object>(nodeStates);
                nodeStates = null;
                if (!directed)
                {
                    graph.DisposeDataMap<bool>(edgeVisited);
                    edgeVisited = null;
                }
            }
        }

        /// <summary>
        /// States: 0 is not started, 1 is directed out-edges, 2 is undirected out-edges, and 3 is
        /// undirected in-edges. In undirected mode the out list is used up before moving on to the
        /// in list.
        /// </summary>
        private layout::Edge NextEdge(layout::Node node, layout::Edge currentEdge, sbyte[] state)
        {
            sbyte current = state[0];
            switch (current)
            {
                case 0:
                    if (directed)
                    {
                        state[0] = 1;
                        return node.FirstOutEdge;
                    }
                    layout::Edge edge = node.FirstOutEdge;
                    if (edge == null)
                    {
                        edge = node.FirstInEdge;
                        state[0] = 3;
                        return edge;
                    }
                    state[0] = 2;
                    return edge;
                case 1:
                    return currentEdge.Next;
                case 2:
                    layout::Edge edge2 = currentEdge.Next;
                    if (edge2 == null)
                    {
                        edge2 = node.FirstInEdge;
                        state[0] = 3;
                    }
                    return edge2;
                case 3:
                    return currentEdge.NextLinked;
                default:
                    throw new Exception();
            }
        }

        ///<summary>
        /// Performs the depth first traversal iteratively, starting at the given node. A stack
        /// holds the data that is needed to continue processing a node later on.
        ///  </summary>
        private void Traverse(TraversalStack stack, layout::Node root)
        {
            edgeState[0] = 0;
            layout::Node current = root;
            // The root is marked before its edges are scanned, so a self-loop or back edge to it
            // counts as a back edge.
            nodeStates[current] = StateVisited;
            // visit the initial node (it's left open!)
            EnterNode(current, ++dfsCounter);
            layout::Edge firstEdge = NextEdge(current, null, edgeState);
            stack.Push(current, firstEdge, edgeState[0], dfsCounter);
            while (!stack.IsEmpty() && !cancelled)
            {
                layout::Edge edge = stack.PeekEdge();
                edgeState[0] = stack.PeekEdgeState();
                while (edge != null)
                {
                    // Undirected mode marks every edge the first time it is used, so the reverse
                    // walk over the same edge is skipped and not reported as a back edge.
                    if (directed || !edgeVisited[edge])
                    {
                        layout::Node opposite;
                        if (!directed)
                        {
                            edgeVisited[edge] = true;
                            opposite = edge.Opposite(current);
                        }
                        else
                        {
                            opposite = edge.Target;
                        }
                        if (nodeStates[opposite] == null)
                        {
                            // EncounterEdge runs before the node is marked visited, so subclasses
                            // still see the old state for tree edges.
                            EncounterEdge(edge, opposite, true);
                            nodeStates[opposite] = StateVisited;
                            current = opposite;
                            EnterNode(current, ++dfsCounter);
                            edgeState[0] = 0;
                            edge = NextEdge(current, null, edgeState);
                            stack.Push(current, edge, edgeState[0], dfsCounter);
                        }
                        else
                        {
                            EncounterEdge(edge, opposite, false);
                            edge = NextEdge(current, edge, edgeState);
                            stack.UpdateTop(edge, edgeState[0]);
                        }
                    }
                    else
                    {
                        edge = NextEdge(current, edge, edgeState);
                        stack.UpdateTop(edge, edgeState[0]);
                    }
                }
                // A node is finished only once all its edges are used up, and only then does it
                // move from visited to finished.
                FinishNode(current, stack.PeekDfsNumber(), ++finishCounter);
                nodeStates[current] = StateFinished;
                stack.Pop();
                if (!stack.IsEmpty())
                {
                    // The parent's stored edge is the tree edge that led here. The parent then
                    // continues with the edge after it.
                    layout::Edge treeEdge = stack.PeekEdge();
                    LeaveEdge(treeEdge, current);
                    current = stack.PeekNode();
                    edgeState[0] = stack.PeekEdgeState();
                    layout::Edge nextEdge = NextEdge(current, treeEdge, edgeState);
                    stack.UpdateTop(nextEdge, edgeState[0]);
                }
            }
        }

        ///
        ///<summary>Called when a node is first visited, before any of its edges is considered.
        ///  </summary>
        ///  <param name="node">The visited node</param>
        ///  <param name="dfsNumber">The DFS number of the node</param>
        ///
        protected virtual void EnterNode([zaldaNia.Annotations.NotNull] layout::Node node, int dfsNumber)
        {
        }

        ///
        ///<summary>Called when a node is finished, that is after all its edges have been
        ///considered and all its children, if any, are finished.
        ///  </summary>
        ///  <param name="node">The finished node</param>
        ///  <param name="dfsNumber">The DFS number of the node</param>
        ///  <param name="finishNumber">The finish number of the node</param>
        ///
        protected virtual void FinishNode([zaldaNia.Annotations.NotNull] layout::Node node, int dfsNumber, int finishNumber)
        {
        }

        ///
        ///<summary>Called when an edge is traversed.
        ///  </summary>
        ///  <param name="edge">The traversed edge.</param>
        ///  <param name="node">Node which is reached via <var>edge</var>
        ///  </param>
        ///  <param name="treeEdge">Whether <var>node</var> has not been visited before.</param>
        ///
        protected virtual void EncounterEdge([zaldaNia.Annotations.NotNull] layout::Edge edge, [zaldaNia.Annotations.NotNull] layout::Node node, bool treeEdge)
        {
        }

        ///
        ///<summary>Called when the traversal returns over a tree edge after its target
        ///<var>node</var> is finished.
        ///  </summary>
        ///  <param name="edge">The tree edge that is left.</param>
        ///  <param name="node">The finished node that was reached via <var>edge</var>
        ///  </param>
        ///
        protected virtual void LeaveEdge([zaldaNia.Annotations.NotNull] layout::Edge edge, [zaldaNia.Annotations.NotNull] layout::Node node)
        {
        }

        ///
        ///<summary>Called before a traversal is started from an unvisited node that was not
        ///reached from the previous start nodes.
        ///  </summary>
        ///  <param name="v">The new start node.</param>
        protected virtual void EnterNewRoot([zaldaNia.Annotations.NotNull] layout::Node v)
        {
        }

        ///
        /// Stops the traversal.
        ///
        protected internal void Cancel()
        {
            cancelled = true;
        }

        [zaldaNia.Annotations.NotNull]
        protected static readonly object StateUnvisited = null;

        [zaldaNia.Annotations.NotNull]
        protected static readonly object StateVisited = new object();

        [zaldaNia.Annotations.NotNull]
        protected static readonly object StateFinished = new object();

        private IMapper<layout::Edge, bool> edgeVisited;

        private int dfsCounter;

        private int finishCounter;

        private bool processAllNodes;

        private bool directed;

        private bool cancelled;

        [zaldaNia.Annotations.CanBeNull]
        protected IMapper<layout::Node, object> nodeStates;

        private readonly sbyte[] edgeState;

        ///
        ///<summary>
        /// Stack that holds the state of the nodes that are currently being processed.
        ///</summary>
        ///
        internal sealed class TraversalStack
        {
            internal TraversalStack(int capacity)
            {
                this.dfsNumbers = new int[capacity];
                this.edges = new layout::Edge[capacity];
                this.edgeStates = new sbyte[capacity];
                this.nodes = new layout::Node[capacity];
            }

            internal bool IsEmpty()
            {
                return this.top < 0;
            }

            internal void Pop()
            {
                this.top -= 1;
            }

            internal layout::Node PeekNode()
            {
                return this.nodes[this.top];
            }

            internal layout::Edge PeekEdge()
            {
                return this.edges[this.top];
            }

            internal sbyte PeekEdgeState()
            {
                return this.edgeStates[this.top];
            }

            internal int PeekDfsNumber()
            {
                return this.dfsNumbers[this.top];
            }

            internal int Push(layout::Node node, layout::Edge edge, sbyte state, int dfsNumber)
            {
                this.top += 1;
                if (top == nodes.Length)
                {
                    // Capacity doubles from the overflowing size, for example from 60 slots to
                    // 122. All four arrays grow together so the indices stay aligned.
                    int size = (top + 1) * 2;
                    layout::Node[] newNodes = new layout::Node[size];
                    Array.Copy(nodes, 0, newNodes, 0, nodes.Length);
                    nodes = newNodes;
                    layout::Edge[] newEdges = new layout::Edge[size];
                    Array.Copy(edges, 0, newEdges, 0, edges.Length);
                    edges = newEdges;
                    int[] newDfsNumbers = new int[size];
                    Array.Copy(dfsNumbers, 0, newDfsNumbers, 0, dfsNumbers.Length);
                    dfsNumbers = newDfsNumbers;
                    sbyte[] newEdgeStates = new sbyte[size];
                    Array.Copy(edgeStates, 0, newEdgeStates, 0, edgeStates.Length);
                    edgeStates = newEdgeStates;
                }
                this.nodes[this.top] = node;
                this.edges[this.top] = edge;
                this.edgeStates[this.top] = state;
                return this.dfsNumbers[this.top] = dfsNumber;
            }

            internal void UpdateTop(layout::Edge edge, sbyte state)
            {
                this.edges[this.top] = edge;
                this.edgeStates[this.top] = state;
            }

            internal sbyte[] edgeStates;

            internal layout::Edge[] edges;

            internal int[] dfsNumbers;

            internal layout::Node[] nodes;

            internal int top = -1;
        }
    }
}

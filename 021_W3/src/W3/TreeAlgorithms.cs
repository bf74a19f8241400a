using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;

namespace W3 {
    /**
    * Utility methods to deal with trees or forests.
    */
    internal static class TreeAlgorithms {
      
        /**
        * Determines the edges of each tree of the specified forest.
        * @param graph the graph to use
        * @param treeNodes the nodes of each tree or null if the directed subtrees of the whole graph are considered
        * @return for each tree the edges that connect nodes of this tree
        */
        [NotNull]
        public static YList<Edge>[] GetSubtreeEdges(
                [NotNull] LayoutGraph graph, [CanBeNull] IEnumerable<Node>[] treeNodes = null
                ) {
            if (treeNodes == null) {
                treeNodes = GetDirectedSubtrees(graph);
            }
            YList<Edge>[] getTreeEdges = new YList<Edge>[treeNodes.Length];

            int[] stn = new int[graph.Nodes.Count];
            // A fresh stamp per tree avoids clearing stn between trees. It starts at 1 because 0
            // is the initial value and marks no tree.
            int visited = 1;
            for (int i = 0; i < treeNodes.Length; ++i) {
                Node[] treeNode = treeNodes[i].ToArray();

                YList<Edge> edges = new YList<Edge>();
                //mark all nodes of the tree with a value
                foreach (Node node in treeNode) {
                    // A node listed in two trees keeps only the stamp of the later tree.
                    stn[node.Index] = visited;
                }

                //collect the edges between nodes of the tree
                foreach (Node node in treeNode) {
                    foreach (Edge outEdge in node.OutEdges) {
                        // Only out-edges are scanned, so each edge between two tree nodes is
                        // collected exactly once. Self-loops never join a tree.
                        if (stn[outEdge.Opposite(node).Index] == visited && !outEdge.SelfLoop) {
                            //add the edge to the list
                            edges.Push(outEdge);
                        }
                    }
                }

                //assign tree to node
                getTreeEdges[i] = edges;
                ++visited;
            }
            return getTreeEdges;
        }

        [NotNull]
        public static YList<Node>[] GetSubtrees(
                [NotNull] LayoutGraph graph, bool directed
               ) {
            if (directed) {
                return GetDirectedSubtrees(graph);
            } else {
                return GetUndirectedSubtrees(graph);
            }
        }

        [NotNull]
        private static YList<Node>[] GetDirectedSubtrees(
                [NotNull] LayoutGraph graph
                ) {
            int[] outDegrees = new int[graph.Nodes.Count];

            //compute outdegree for each node in the graph
            YList<Node> leaves = new YList<Node>();
            Node node;
            foreach (Node n in graph.Nodes) {
                node = n;
                outDegrees[node.Index] = node.OutDegree;
                if (node.OutDegree == 0 && node.InDegree == 1) {
                    leaves.AddLast(node);
                }
            }

            //from each leaf, traverse all edges in the reversed direction
            //nodes with an outDegree of 0 will not be traversed, but their outDegree won't
            //get down to zero..., so they'll be visited later
            while (leaves.tRP != 0) {
                node = leaves.Pop();
                // A node with InDegree 0 has no parent to decrement, so it ends the chain here.
                if (node.InDegree > 0) {
                    Node source = node.FirstInEdge.Source;
                    --outDegrees[source.Index];
                    //check if source node should be inserted
                    if (source.InDegree <= 1 && outDegrees[source.Index] == 0) {
                        leaves.AddLast(source);
                    }
                }
            }

            //collect subtrees
            YList<Node> subtree;
            YList<YList<Node>> subtrees = new YList<YList<Node>>();
            foreach (Node n in graph.Nodes) {
                node = n;
                int outdeg = outDegrees[node.Index];
                // A root has all its children peeled but is not itself a single-parent child.
                // OutDegree > 0 excludes isolated nodes, which form no subtree.
                if (outdeg == 0 && node.InDegree != 1 && node.OutDegree > 0) {
                    //we have found the root of a tree, so build list containing all nodes of the tree
                    subtree = new YList<Node>();
                    subtree.AddLast(node);
                    TreeAlgorithms.CollectSubtreeNodes(node, subtree);
                    subtrees.AddLast(subtree);
                } else if (outdeg > 0 && outdeg < node.OutDegree) {
                    subtree = new YList<Node>();
                    subtree.AddLast(node);
                    foreach (Node child in node.Successors) {
                        // Only children that were fully peeled belong to this partial subtree.
                        if (outDegrees[child.Index] == 0 && child.InDegree == 1) {
                            subtree.AddLast(child);
                            TreeAlgorithms.CollectSubtreeNodes(child, subtree);
                        }
                    }
                    subtrees.AddLast(subtree);
                }
            }
            return subtrees.ToArray();
        }

        /**
         * This method determines the forest structure of the graph downwards, i.e., for every node of the graph 
         * the node's subtree nodes are determined.
         * @param graph the graph to generate the forest for.
         * @return an enumerable of subtree node sets of the forest that the specified graph represents,
         * the nodes are in pre-order, i.e. having the tree root at the first position of the node set
         */
        [NotNull]
        private static YList<Node>[] GetUndirectedSubtrees(
                [NotNull] LayoutGraph graph
                ) {
            return GetUndirectedSubtrees(graph, null);
        }

        /**
         * This method determines the forest structure of the graph downwards, i.e., for every node of the graph 
         * the node's subtree nodes are determined. The induced subgraph consists of all nodes of the graph and the
         * edges selected by <code>edgeSelector</code>.
         * @param graph the graph to generate the forest for.
         * @param edgeSelector specifies the edges that should be considered for the induced subgraph
         * @return an enumerable of subtree node sets of the forest that the specified graph represents,
         * the nodes are in pre-order, i.e. having the tree root at the first position of the node set
         */
        [NotNull]
        internal static YList<Node>[] GetUndirectedSubtrees(
                [NotNull] LayoutGraph graph, [CanBeNull] IMapper<Edge, bool> edgeSelector
                ) {

            YList<Node>[] subTreeNodes = new YList<Node>[graph.Nodes.Count];
            YList<Edge>[] edges = new YList<Edge>[graph.Nodes.Count];
            YList<YList<Node>> rooted = new YList<YList<Node>>();
            YList<Node> leaves = new YList<Node>();
            Node node;

            for (int i = 0; i < graph.Nodes.Count; i++) {
                //init the subtrees
                subTreeNodes[i] = new YList<Node>();
            }

            //init the lists
            foreach (Node n in graph.Nodes) {
                int idx = n.Index;
                // Each list is replaced here, so the loop above has no lasting effect on the
                // lists.
                subTreeNodes[idx] = new YList<Node>();
                edges[idx] = new YList<Edge>();
                foreach (Edge edge in n.Edges) {
                    // A null selector keeps every edge.
                    if (edgeSelector == null || edgeSelector[edge]) {
                        edges[idx].Add(edge);
                    }
                }
                if (edges[idx].Count == 1) {
                    leaves.AddLast(n);
                }
            }

            //repeatedly merge the leaves into their remaining neighbor
            while (leaves.tRP != 0) {
                //get the last element in the list
                node = leaves.Pop();
                // A leaf whose last edge was already taken by its neighbour, for example the
                // second node of an isolated edge, has nothing left to merge.
                if (edges[node.Index].Count == 0) {
                    continue;
                }

                Edge actEdge = edges[node.Index].GetCursor().Current;
                Node opp = actEdge.Opposite(node);

                //then do a union on the subtrees
                subTreeNodes[opp.Index].Splice(subTreeNodes[node.Index]);
                subTreeNodes[opp.Index].AddLast(node);

                //remove the edge
                edges[opp.Index].Remove(actEdge);
                // Only a node left with exactly one remaining edge becomes a leaf. Nodes on cycles
                // never reach that count and are never merged.
                if (edges[opp.Index].Count == 1) {
                    //we found a leaf
                    leaves.AddLast(opp);
                }
            }

            //remove unwanted entries and collect the subtree roots
            foreach (Node n in graph.Nodes) {
                int idx = n.Index;
                // Only nodes that absorbed others are reported. The node is prepended so each list
                // starts with its root, followed by the nodes it absorbed.
                if (subTreeNodes[idx].Count > 0) {
                    subTreeNodes[idx].AddFirst(n);
                    rooted.Add(subTreeNodes[idx]);
                }
            }
            return rooted.ToArray();
        }

        /**
         * Determines if the specified graph is a directed tree whose nodes have at most the given number of children.
         * @param graph the graph to test
         * @param maxOutDegree the maximum number of outgoing edges of each node
         * @return <code>true</code> if the graph is such a tree, <code>false</code> otherwise
         */
        public static bool IsTreeWithMaxOutDegree(
                [NotNull] LayoutGraph graph, int maxOutDegree
               ) {
            if (TreeAlgorithms.IsDirectedTree(graph)) {
                foreach (Node node in graph.Nodes) {
                    if (node.OutDegree > maxOutDegree) {
                        return false;
                    }
                }
                return true;
            }
            return false;

        }

        /**
         * Determines if the specified graph is a tree.
         * @param graph the graph to test
         * @param withSingleSource a boolean flag. If false, this method returns true if the undirected graph is a tree.
         * If true, the graph must be a directed tree with exactly one source node.
         * @return <code>true</code> if the graph is a tree, <code>false</code> otherwise
         */
        public static bool IsTree(
                [NotNull] LayoutGraph graph, bool withSingleSource
               ) {
            if (!withSingleSource) {
                return TreeAlgorithms.IsUndirectedTree(graph);
            } else {
                return TreeAlgorithms.IsDirectedTree(graph);
            }
        }

        /**
         * Determines if the specified graph is a tree.
         * @param graph the graph to test
         * @return <code>true</code> if the graph is a tree, <code>false</code> otherwise
         */
        private static bool IsDirectedTree(
                [NotNull] LayoutGraph graph
                ) {
            if (graph.IsEmpty) {
                return true;
            }
            // A tree on n nodes has exactly n - 1 edges. This cheap test rejects most non-trees
            // before any traversal.
            if (graph.Nodes.Count != graph.Edges.Count + 1) {
                return false;
            }
            //there should be exactly one source node (except if we have no edges at all)
            //(and of course no node should have InDegree > 1)
            bool foundSource = false;
            foreach (Node n in graph.Nodes) {
                if (n.InDegree == 0) {
                    if (foundSource) { //there is more than one source
                        return false;
                    } else {
                        foundSource = true;
                    }
                } else if (n.InDegree != 1) {
                    return false;
                }
            }

            //test if graph is not connected
            if (!GraphConnectivity.IsConnected(graph)) {
                return false;
            }
            // foundSource is false only when every node has InDegree 1, which also means a cycle.
            return foundSource;
        }


        /**
         * Determines if the undirected version of the specified graph is a tree, i.e. a connected cycle-free graph.
         * @param graph the graph to test
         * @return <code>true</code> if the graph is a tree, <code>false</code> otherwise
         */
        private static bool IsUndirectedTree(
                [NotNull] LayoutGraph graph
                ) {
            if (graph.IsEmpty) {
                return true;
            }
            // With n - 1 edges, connected and free of non-tree edges is equivalent to being a
            // tree.
            if (graph.Nodes.Count != graph.Edges.Count + 1) {
                return false;
            }
            try {
                //we can use a dfs embedded in a try construct
                //it fails with an exception if the graph is not a tree
                LayoutGraphAlgorithms.Dfs(graph, graph.Nodes.First, false, true, null, null,
                    new LayoutGraphAlgorithms.DfsEdgeTraversing((edge, node, treeEdge) =>
                {
                    //test if edge is tree edge, i.e. we found no cycle and no multi-edge
                    if (!treeEdge) {
                        throw new ArgumentException();
                    }
                }), null, new LayoutGraphAlgorithms.DfsNextTreeVisiting(node =>
                {
                    //signals that the graph is not connected
                    throw new ArgumentException();
                }));
                return true;
            } catch (ArgumentException) {
                return false;
            }
        }

        /**
         * Determines if the directed or undirected version of the graph is a forest.
         * @param graph the graph to test
         * @param withSingleSource  a boolean flag. If false, this method returns true if the undirected graph is a forest (cycle-free not necessarily connected graph).
         * If true, the graph must be acyclic and no node may have more than one incoming edge.
         * @return <code>true</code> if the graph is a forest, <code>false</code> otherwise
         */
        public static bool IsForest(
                [NotNull] LayoutGraph graph, bool withSingleSource = true
               ) {
            if (graph.IsEmpty) {
                return true;
            }
            if (withSingleSource) {
                foreach (Node input in graph.Nodes) {
                    // Acyclic with at most one in-edge per node means every component is a
                    // directed tree.
                    if (input.InDegree > 1) {
                        return false;
                    }
                }
                return LayoutGraphAlgorithms.IsAcyclic(graph);
            } else {
                return FeedbackEdgeSet.FindCycle(graph, false).tRP == 0;
            }
        }

        /**
         * Determines the leaf nodes of this tree.
         * @return a list that contains the leaves of this tree
         */
        [NotNull]
        public static YList<Node> GetLeaves(
                [NotNull] LayoutGraph tree, bool useDegree
               ) {
            YList<Node> leaves = new YList<Node>();
            foreach (Node node in tree.Nodes) {
                // With useDegree the sinks are returned, otherwise the nodes of degree 1. An
                // isolated node is a leaf only in the first case.
                if (useDegree && node.OutDegree == 0 || !useDegree && node.Degree == 1) {
                    leaves.Add(node);
                }
            }
            return leaves;
        }

        /**
         * Determines the root of this tree as the middle node of a longest path of the tree.
         * @return the root node of this tree
         */
        [NotNull]
        public static Node GetCenterRoot(
                [NotNull] LayoutGraph tree
               ) {
            // A single node has no path to measure and is its own centre.
            if (tree.Nodes.Count == 1) {
                return tree.Nodes.First;
            }

            //to find the middle of the graph we need to determine to nodes with maximum distance to each other
            //then the middle of this path is the root of the tree
            YList<Node> path = GetLongestPath(tree);
            // For an even node count the upper middle is taken. Example: a path of 4 nodes returns
            // index 2.
            return path[path.Count / 2];
        }

        /**
         * Determines a path between two nodes with maximum distance to each other.
         * @param tree the tree to find the path in
         * @return the nodes of the path
         */
        private static YList<Node> GetLongestPath(LayoutGraph tree) {
            //the farthest node from an arbitrary node is one end of the path
            YList<Node>[] layers = BfsLayerer.OXn1(tree, new YList<Node>(tree.Nodes.First), null, TraversalDirection.Undirected, 0);
            // The last layer of a breadth-first search holds the nodes farthest from the start. In
            // a tree, one of them is an end of a longest path.
            Node start = layers[layers.Length - 1].First;
            //the farthest node from this end is the other end of the path
            YList<Node>[] layersFromStart = BfsLayerer.OXn1(tree, new YList<Node>(start), null, TraversalDirection.Undirected, 0);
            Node end = layersFromStart[layersFromStart.Length - 1].First;
            return GraphPathSearch.PathNodes(GraphPathSearch.FindTreePath(tree, start, end, false));
        }

        /**
         * Determines the root of a directed tree.
         * If the tree has neither a single source nor a single sink, the center of the tree is determined.
         * @param tree the tree to find the root of
         * @return the root node of this tree
         */
        [NotNull]
        public static Node GetRoot(
                [NotNull] LayoutGraph tree
               ) {
            //first try to find single source, this is a lot faster than computing centers, also no need to check for single source here
            int sourceCount = 0;
            Node source = null;
            foreach (Node node in tree.Nodes) {
                if (node.InDegree == 0) {
                    source = node;
                    ++sourceCount;
                }
            }
            // A unique source is the natural root of a directed tree and costs one pass.
            if (sourceCount == 1) {
                return source;
            }
            //second try to find single target
            sourceCount = 0;
            foreach (Node node in tree.Nodes) {
                if (node.OutDegree == 0) {
                    source = node;
                    ++sourceCount;
                }
            }
            // sourceCount now counts sinks. A unique sink serves as root for trees directed toward
            // the root.
            if (sourceCount == 1) {
                return source;
            }
            // With no unique source or sink, the weight-based centre is used.
            return GetCenter(tree);
        }

        /**
         * Computes the center of the tree and stores the weight of each node in the specified <code>IMapper&lt;Node, Integer&gt;</code>.
         * @param tree the tree to compute the root for
         * @param weights the map that receives the weight of each node
         * @return the root of the given tree
         */
        [NotNull]
        public static Node GetCenter(
                [NotNull] LayoutGraph tree, [CanBeNull] IMapper<Node, int> weights = null
               ) {
            if (weights == null) {
                weights = W3.ArrayMappers.CreateNodeMapper<int>(new int[tree.Nodes.Count]);
            }

            Node start = tree.Nodes.First;
            //orient the tree edges starting at "start"
            int[] degs = new int[tree.Nodes.Count];
            // degs serves as the subtree size array of ComputeWeightsRecursive; every entry is
            // written before it is read.
            ArrayOps.Fill(degs, -1); //-1 is the filler!
            // This reverses edges of the graph in place. They must be reversed back before
            // returning, otherwise the caller's graph stays modified.
            YList<Edge> normalDirEdges = GetTreeEdges(tree, start);
            Node root;
            // Small graphs use recursion; above RECURSION_THRESHOLD the iterative version avoids
            // deep call stacks.
            if (tree.Nodes.Count <= RECURSION_THRESHOLD) {
                Node[] rootCandidate = new Node[1];
                ComputeWeightsRecursive(start, weights, rootCandidate, degs, -1);
                root = rootCandidate[0];
            } else {
                root = GetRootNodeAndWeight(start, weights);
            }

            //restore edges i.e. reverse edges that were modified
            foreach (Edge modifiedEdge in normalDirEdges) {
                GraphPathHelpers.ReverseEdge(tree, modifiedEdge);
            }

            return root;
        }

        /**
         * Orients the edges of the tree starting at the node <code>root</code> and returns the edges whose direction was reversed.
         * @param tree the graph containing the tree
         * @param root the node to start the search at
         * @return the edges whose direction was reversed
         */
        [NotNull]
        public static YList<Edge> GetTreeEdges(
                [NotNull] LayoutGraph tree, [CanBeNull] Node root = null
               ) {
            if (root == null) {
                root = GetRoot(tree);
            }

            YList<Edge> normalDirEdges = new YList<Edge>();
            TreeEdgeCollector dfs = new TreeEdgeCollector(normalDirEdges);
            //we don't want the edges to be normalized because then the output won't be correct for us (Edge orientation is messed up)
            dfs.SetDirected(false);
            dfs.Start(tree, root);

            //reverse the collected edges
            foreach (Edge modifiedEdge in normalDirEdges) {
                GraphPathHelpers.ReverseEdge(tree, modifiedEdge);
            }

            return normalDirEdges;
        }

        /**
         * Enumerates the subtree nodes of a rooted tree, starting at node <code>root</code>, depth-first manner (i.e. each path of the subtree is visited exhaustively and backtracks are
         * only happening leaf nodes).
         * @param root the subtree root node
         * @param subtreeNodes the collection of nodes of the subtree spanned by <code>root</code>,
         * excluding root
         */
        public static void CollectSubtreeNodes(
                [NotNull] Node root, [NotNull] ICollection<Node> subtreeNodes
               ) {
            // The choice depends on the size of the whole graph, not of the subtree below root.
            if (root.Graph.Nodes.Count > RECURSION_THRESHOLD) {
                //better: use iterative version because of high recursion depth
                CollectSubtreeNodesIterative(root, subtreeNodes);
            } else {
                CollectSubtreeNodesRecursive(root, subtreeNodes);
            }
        }

        private sealed class TreeEdgeCollector : DepthFirstSearch {
            private readonly YList<Edge> treeEdges;
            /// <summary>
            /// The list is filled by the caller's traversal in GetTreeEdges, so this object holds a
            /// reference to that list rather than its own copy.
            /// </summary>
            public TreeEdgeCollector(YList<Edge> list) {
                treeEdges = list;
            }

            protected override void EncounterEdge(Edge edge, Node via,
                    bool treeEdge) {
                // Only tree edges are recorded, and only those whose Source is the node they were
                // reached from; GetTreeEdges reverses exactly these edges.
                if (treeEdge) {
                    if (edge.Source == via) {
                        treeEdges.Push(edge);
                    }
                }
            }
        }

        private static void CollectSubtreeNodesRecursive(
                Node mother, ICollection<Node> subtreeNodes
               ) {
            foreach (Node node in mother.Successors) {
                subtreeNodes.Add(node);
                CollectSubtreeNodesRecursive(node, subtreeNodes);
            }
        }

        //recursion threshold, too high values -> StackOverflow, too low values -> too many iterations
        private static readonly int RECURSION_THRESHOLD = 100;

        /**
         * Iteratively enumerates the subtree nodes of a rooted tree, starting at node <code>mother</code>, depth-first manner (i.e. each path of the subtree is visited exhaustively and backtracks are
         * only happening leaf nodes).
         * @param mother the subtree root node
         * @param subtreeNodes the collection of nodes of the subtree spanned by <code>mother</code>,
         * excluding mother, nodes are enumerated in preOrder
         */
        private static void CollectSubtreeNodesIterative(
                Node mother, ICollection<Node> subtreeNodes
               ) {
            YList<Node> pending = LinkedItemEnumerableExtensions.ToYList<Node>(mother.Successors);
            Node u = null;
            // The pending list is used as a stack, so the nodes are added in depth-first
            // pre-order. The children of each node come out in reverse of the order they were
            // pushed.
            while (pending.tRP != 0) {
                u = pending.Pop();
                subtreeNodes.Add(u);
                for (Edge edge = u.LastOutEdge; edge != null; edge = edge.Previous) {
                    pending.Push(edge.Target);
                }
            }
        }

        /**
         * Determines the nearest common ancestor of the specified nodes in the tree rooted at <code>root</code>.
         * @param tree the tree
         * @param root the root of the tree
         * @param directedFromRoot whether the edges of the tree point away from the root
         * @param nodes the nodes to find the common ancestor for
         * @return the common ancestor or <code>null</code> if no nodes are given
         */
        [CanBeNull]
        public static Node GetCommonAncestor(
                [NotNull] LayoutGraph tree, [NotNull] Node root, bool directedFromRoot, [NotNull] IEnumerable<Node> nodes
               ) {
            List<Node> nodeList = nodes.ToList();
            if (nodeList.Count == 0) {
                return null;
            }
            // ranks numbers the path from the first node up to the root, from 1 upward. The root
            // gets the highest rank, and 0 means not yet visited.
            int[] ranks = new int[tree.Nodes.Count];
            Node node = SequenceEnds.FirstOrDefault<Node>(nodeList);
            // If the first node is the root, the root is the answer and no climbing is needed.
            if ((object)node == (object)root) {
                return root;
            }

            //number the path from the first node up to the root
            int rank = 1;
            for (; (object)node != (object)root; node = GetParent(node, directedFromRoot)) {
                ranks[node.Index] = rank++;
            }
            ranks[node.Index] = rank;

            Node ancestor = GetParent(SequenceEnds.FirstOrDefault<Node>(nodeList), directedFromRoot);
            // The search stops early once the ancestor is the root, since nothing can lie above
            // it.
            for (int i = 1; (object)ancestor != (object)root && i < nodeList.Count; i++) {
                node = nodeList[i];
                if ((object)node == (object)root) {
                    return root;
                }
                // A node already on the numbered path at or above the current ancestor lifts the
                // ancestor to that node's parent.
                if (ranks[node.Index] >= ranks[ancestor.Index]) {
                    ancestor = GetParent(node, directedFromRoot);
                } else {
                    //climb up until the numbered path or an already visited node is reached
                    while (ranks[node.Index] == 0) {
                        ranks[node.Index] = 1;
                        node = GetParent(node, directedFromRoot);
                    }
                    // A climb that ends on an already visited off-path node, with rank 1, cannot
                    // raise the ancestor.
                    if (ranks[node.Index] != 1 && ranks[node.Index] > ranks[ancestor.Index]) {
                        ancestor = node;
                    }
                }
            }
            return ancestor;
        }

        private static Node GetParent(Node node, bool directedFromRoot) {
            // The parent is reached against the edge direction when edges point away from the
            // root, and along it otherwise.
            if (directedFromRoot) {
                return node.FirstInEdge.Source;
            } else {
                return node.FirstOutEdge.Target;
            }
        }

        /**
         * Determines the <code>Node</code> that lies on the most paths between pairs of other nodes.
         * @param start the root of the tree
         * @param weights the map that receives the weight of each node
         * @return the center of the given tree
         */
        private static Node GetRootNodeAndWeight(
                Node start, IMapper<Node, int> weights
               ) {
            // Starting at -1 makes the first node always win, even when every weight is 0, as on a
            // single node.
            int maxWeight = -1;
            Node root = start;

            int numNodes = start.Graph.Nodes.Count;
            IMapper<Node, int> subtreeSize = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            //Compute subtree sizes for each node iteratively, starting from the leaves
            foreach (Node leaf in GetNodesRevDfsOrder(start)) {
                int sum = 0;
                int sumOfProducts = 0;
                for (Edge child = leaf.FirstOutEdge; child != null; child = child.Next) {
                    Node subtreeRoot = child.Target;
                    sum += subtreeSize[subtreeRoot];
                    for (Edge child2 = child.Next; child2 != null; child2 = child2.Next) {
                        Node subtreeRoot2 = child2.Target;
                        sumOfProducts += subtreeSize[subtreeRoot] * subtreeSize[subtreeRoot2];
                    }
                }
                // sum * (numNodes - 1 - sum) counts the pairs with one node inside a subtree
                // reached here and the other outside this node's whole subtree. The loop above
                // counts the pairs split between two different such subtrees. Example: a star of 4
                // nodes seen from its centre gives sum = 3, so 3 * 0 = 0, plus pair products 1 + 1
                // + 1 = 3.
                sumOfProducts += sum * (numNodes - 1 - sum);
                subtreeSize[leaf] = sum + 1;
                weights[leaf] = sumOfProducts;
                if (sumOfProducts > maxWeight) {
                    maxWeight = sumOfProducts;
                    root = leaf;
                }
            }
            return root;
        }

        /**
         * Recursively determines the <code>Node</code> that lies on the most paths between pairs of other nodes.
         * @param node the root of the subtree to process
         * @param weights the map that receives the weight of each node
         * @param root the array that receives the node with the highest weight
         * @param subtreeSize the array that receives the subtree size of each node
         * @param maxWeight the highest weight found so far
         * @return the highest weight found
         */
        private static int ComputeWeightsRecursive(
                Node node, IMapper<Node, int> weights, Node[] root, int[] subtreeSize, int maxWeight
               ) {
            int sum = 0;
            int sumOfProducts;
            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                Node subtreeRoot = edge.Target;
                int childMaxWeight = ComputeWeightsRecursive(subtreeRoot, weights, root, subtreeSize, maxWeight);
                if (childMaxWeight > maxWeight) {
                    maxWeight = childMaxWeight;
                }
                sum += subtreeSize[subtreeRoot.Index];
            }
            // Same pair counting as GetRootNodeAndWeight: pairs across this node's subtree
            // boundary plus pairs between distinct subtrees below it. Example: the middle node of
            // a 3-node path gets 1 * (3 - 1 - 1) = 1.
            sumOfProducts = sum * (node.Graph.Nodes.Count - 1 - sum);
            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                Node subtreeRoot = edge.Target;
                for (Edge edge2 = edge.Next; edge2 != null; edge2 = edge2.Next) {
                    Node subtreeRoot2 = edge2.Target;
                    sumOfProducts += subtreeSize[subtreeRoot.Index] * subtreeSize[subtreeRoot2.Index];
                }
            }
            weights[node] = sumOfProducts;
            subtreeSize[node.Index] = sum + 1;
            if (sumOfProducts > maxWeight) {
                maxWeight = sumOfProducts;
                root[0] = node;
            }
            return maxWeight;
        }

        /**
         * Uses iterative dfs to create an ordering of nodes in which each node comes after all nodes of its subtree.
         * @param start the node to start the dfs
         * @return the nodes of the given graph which have been processed in a dfs using the specified start node
         */
        private static YList<Node> GetNodesRevDfsOrder(
                Node start
               ) {
            YList<Node> ret = new YList<Node>();
            YList<Node> pending = new YList<Node>(start);
            while (pending.tRP != 0) {
                Node node = pending.Pop();
                // Prepending reverses the pre-order, so every node ends up after all nodes of its
                // subtree.
                ret.AddFirst(node);
                for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                    pending.Push(edge.Target);
                }
            }
            return ret;
        }

        /**
         * Computes the subtree size for each node of the tree.
         * @param tree the tree to compute the subtree sizes for
         * @param resultSubtreeSizes the map to store the result
         */
        public static void GetSubtreeSizes(
                [NotNull] LayoutGraph tree, [NotNull] IMapper<Node, int> resultSubtreeSizes
               ) {
            // The sizes follow the direction that GetRoot implies. If the root is the unique sink,
            // the recursion walks away from it along whatever edges the loops follow.
            Node root = GetRoot(tree);
            if (tree.Nodes.Count <= RECURSION_THRESHOLD) {
                GetSubtreeSizesRecursive(root, resultSubtreeSizes);
            } else {
                GetSubtreeSizesIterative(root, resultSubtreeSizes);
            }
        }

        /**
         * Determines the depth of each subtree of the tree. The depth is equal to
         * the number of nodes in the longest forward path of the subtree rooted at a specific node.

         * @param tree the tree to compute the subtree depths for
         * @param resultSubtreeDepths the map to store the result
         */
        public static void GetSubtreeDepths(
                [NotNull] LayoutGraph tree, [NotNull] IMapper<Node, int> resultSubtreeDepths
               ) {
            Node root = GetRoot(tree);
            if (tree.Nodes.Count <= RECURSION_THRESHOLD) {
                GetSubtreeDepthsRecursive(root, resultSubtreeDepths);
            } else {
                GetSubtreeDepthsIterative(root, resultSubtreeDepths);
            }
        }

        private static void GetSubtreeDepthsIterative(Node start, IMapper<Node, int> iMapper) {
            foreach (Node node in GetNodesRevDfsOrder(start)) {
                // The values in iMapper are assumed to start at 0. Children have already raised
                // this entry to their own largest depth, so adding 1 counts this node.
                iMapper[node] = iMapper[node] + 1;
                if (node.FirstInEdge != null) {
                    Node parent = node.FirstInEdge.Source;
                    // Children come before their parent in this order, so the parent only gathers
                    // the maximum depth among its children.
                    int max = System.Math.Max(iMapper[parent], iMapper[node]);
                    iMapper[parent] = max;
                }
            }
        }

        private static void GetSubtreeSizesIterative(Node start, IMapper<Node, int> iMapper) {
            foreach (Node node in GetNodesRevDfsOrder(start)) {
                // The values in iMapper are assumed to start at 0. Children have already added
                // their sizes here, so adding 1 counts the node itself.
                iMapper[node] = iMapper[node] + 1;
                if (node.FirstInEdge != null) {
                    Node parent = node.FirstInEdge.Source;
                    int max = iMapper[parent] + iMapper[node];
                    iMapper[parent] = max;
                }
            }
        }

        /**
         * Determines for a node n the size of the subtree spanned by n, includes the node n itself.
         * @param subtreeRoot the node where the subtree is spanned
         * @param subtreeSizes the map that is used to store the result for each node
         * @return a count for the nodes that are part of the subtree
         */
        private static int GetSubtreeSizesRecursive(Node subtreeRoot, IMapper<Node, int> subtreeSizes) {
            // Starting at 1 counts the subtree root. A leaf gets size 1.
            int sum = 1;
            for (Edge edge = subtreeRoot.FirstOutEdge; edge != null; edge = edge.Next) {
                Node node = edge.Target;
                sum += GetSubtreeSizesRecursive(node, subtreeSizes);
            }
            subtreeSizes[subtreeRoot] = sum;
            return sum;
        }

        /**
         * Determines for a node n the depth of the subtree rooted at node n. The depth is equal to
         * the number of nodes in the longest forward path of the subtree rooted at a specific node.
         * @param subtreeRoot the node where the subtree is rooted
         * @param subtreeDepths the map to store the result
         * @return the depth of the subtree
         */
        private static int GetSubtreeDepthsRecursive(
                Node subtreeRoot, IMapper<Node, int> subtreeDepths
                ) {
            int maxDepth = 0;
            for (Edge edge = subtreeRoot.FirstOutEdge; edge != null; edge = edge.Next) {
                Node node = edge.Target;
                maxDepth = System.Math.Max(maxDepth, GetSubtreeDepthsRecursive(node, subtreeDepths));
            }
            // A leaf gets depth 1, so depth counts nodes, not edges.
            subtreeDepths[subtreeRoot] = maxDepth + 1;
            return maxDepth + 1;
        }
    }
}

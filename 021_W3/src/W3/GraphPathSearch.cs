using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal static class GraphPathSearch
	{
        /// <summary>
        /// Uses a depth-first search to find a tree path between the start and target node.
        /// </summary>
        /// <param name="graph">The graph. It will not be modified.</param>
        /// <param name="startNode">The node to start.</param>
        /// <param name="endNode">The target node.</param>
        /// <param name="directed">Whether to operate in directed mode.</param>
        /// <returns>The path from <paramref name="startNode"/> to <paramref name="endNode"/> encoded in a list
        /// of edges in order from <paramref name="startNode"/> to <paramref name="endNode"/>. If the
        /// list is empty the nodes are not connected.</returns>
        [NotNull]
		internal static YList<Edge> FindTreePath([NotNull] LayoutGraph graph, [NotNull] Node startNode, [NotNull] Node endNode, bool
            directed)
		{
			var path = new YList<Edge>();

			// array, which stores the arc by which we arrived at that position
			var predecessor = graph.CreateNodeDataMap<Edge>();

			var search = new PredecessorSearch(predecessor);
			search.SetDirected(directed);
			search.SetLookFurther(false);
			search.Start(graph, startNode);

			// A null entry means the end node was never reached, or it is the node the search
			// began at, so the path stays empty.
			var lastEdge = predecessor[endNode];
			if (lastEdge != null)
			{
				path.Push(lastEdge);
                var curnode = lastEdge.Opposite(endNode);
				while (predecessor[curnode] != null)
				{
                    lastEdge = predecessor[curnode];
					// The loop condition has already checked this entry for null, so this test
					// always passes.
					if (lastEdge != null)
                    {
                        curnode = lastEdge.Opposite(curnode);
                        path.Push(lastEdge);
                    }
				}
                // the search may not have started at the start node
                if (curnode != startNode) {
                    // Reaching a node with no predecessor that is not the start node means the
                    // chain led back to some other root, so no start-to-end path exists.
                    path.Clear();
                }
            }
			// free the array
			graph.DisposeDataMap(predecessor);

			return path;
		}

        /// <summary>
		/// Computes the longest path in a tree.
        /// </summary>
        /// <param name="graph">The tree.</param>
        /// <returns>The edges of the longest path in order.</returns>
        [NotNull]
        internal static YList<Edge> LongestTreePath([NotNull] LayoutGraph graph)
        {
            // remember for each node the level it was reached on, and which
            // arcs were used to return from the respective node
            var data = new NodeDepthInfo[graph.Nodes.Count];
            // One entry per node, indexed by Node.Index, so node indices must run from 0 to Count
            // - 1.
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = new NodeDepthInfo();
            }

            var visit = new TreeDepthSearch(data);
            visit.SetDirected(false);

            visit.Start(graph);

            // compute the longest path in tree
            var maxLevel = -1;
            Node maxNode = null;
            // The longest path bends at the node whose two deepest branches give the largest sum.
            // Example: branches of depth 3 and 2 give a path of 5 edges through that node.
            foreach (var v in graph.Nodes)
            {
                var l = data[v.Index];
                if (l.LongestDepth + l.SecondDepth > maxLevel)
                {
                    maxLevel = l.LongestDepth + l.SecondDepth;
                    maxNode = v;
                }
            }

            var longestPath = new YList<Edge>();
            var node = maxNode;
            // i.e. the path back up
            var currentEdge = data[node.Index].LongestEdge;
            while (currentEdge != null)
            {
                longestPath.AddFirst(currentEdge);
                node = currentEdge.Opposite(node);
                currentEdge = data[node.Index].LongestEdge;
            }
            node = maxNode;
            // i.e. the other path down
            currentEdge = data[node.Index].SecondEdge;
            // The second branch is added at the back, so the final order runs from one leaf
            // through the bend node to the other leaf.
            while (currentEdge != null)
            {
                longestPath.AddLast(currentEdge);
                node = currentEdge.Opposite(node);
                // from here on the longest branch is followed
                currentEdge = data[node.Index].LongestEdge;
            }

            return longestPath;
        }

        /// <summary>
		/// Returns the maximal path length in a graph for each node. Searches for a topological sort and uses
		/// the dynamic programming technique to find the maximal level. Each edge may have a different
		/// weight (distance).
        /// </summary>
        /// <param name="graph">The graph.</param>
        /// <param name="startNode">The distance from the <paramref name="startNode"/> to each node is computed.</param>
        /// <param name="dist">Returns the individual distance of each edge.</param>
        /// <param name="maxDist">Here the computed max. distance is stored for each node.</param>
        /// <param name="predicate">Used to select a subset of the graph edges.</param>
        /// <remarks>
        /// The value for <paramref name="maxDist"/> <c>-100</c> indicates that the node has currently not been
        /// handled.
        /// </remarks>
        internal static void MaximalPathLengths([NotNull] LayoutGraph graph, [NotNull] Node startNode,
            [NotNull] IMapper<Edge, double> dist, [NotNull] IMapper<Node, double> maxDist,
            [NotNull] IMapper<Edge, bool> predicate)
        {
            // Relies on the graph being acyclic; nodes are processed in topological order, so each
            // node's distance is final before its out-edges are relaxed.
            var topsort = W3.TopologicalSorting.SortTopologically(graph);

            // initialize levelvalues
            foreach (var node in topsort)
            {
                // The value -100 marks a node as not yet handled. A node with this value does not
                // relax its out-edges, so only the start node and what it reaches get meaningful
                // distances.
                maxDist[node] = -100;
            }
            maxDist[startNode] = 0;

            // latest level computation
            foreach (var w in topsort)
            {
                var level = maxDist[w];
                if (level == -100)
                {
                    continue;
                }
                foreach (var edge in w.OutEdges)
                {
                    // Edges for which the predicate returns false are ignored completely.
                    if (predicate[edge] && level + dist[edge] > maxDist[edge.Target])
                    {
                        maxDist[edge.Target] = level + dist[edge];
                    }
                }
            }
        }

        [NotNull]
        internal static YList<Edge> YXti([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Edge, double> edgeLength = null)
        {
            // An empty edge set returns early. Without this, an edgeless graph would give an empty
            // result through the source-target detour anyway, but it would still modify the graph.
            if (graph.Edges.Count == 0)
            {
                return new YList<Edge>();
            }

            if (edgeLength == null)
            {
                // With no lengths given, each edge counts as 1, so the longest path is the one
                // with the most edges.
                edgeLength = Mappers.FromConstant<Edge, double>(1);
            }

            // These nodes are added to the caller's graph for the time being and are removed again
            // before returning.
            var source = graph.CreateNode();
            var target = graph.CreateNode();
            var pred = graph.CreateNodeDataMap<Edge>();
            var level = graph.CreateNodeDataMap<double>();
            var distance = graph.CreateEdgeDataMap<double>();

            // setup distance
            foreach (var edge in graph.Edges)
            {
                // Filled before the helper edges exist, so only real edges get lengths taken from
                // edgeLength.
                distance[edge] = edgeLength[edge];
            }

            // The source keeps the map's default level; target and real nodes start at -1, so any
            // path from the source beats them. The helper edges have length 0, so they add nothing
            // to the result.
            level[target] = -1;
            // compute some temporary edges and nodes
            foreach (var node in graph.Nodes)
            {
                if (node != source && node != target)
                {
                    level[node] = -1;
                    if (node.InDegree == 0)
                    {
                        var e = graph.CreateEdge(source, node);
                        // Source and target are left out because their own degrees change while
                        // these edges are being added.
                        distance[e] = 0;
                    }
                    if (node.OutDegree == 0)
                    {
                        var e = graph.CreateEdge(node, target);
                        distance[e] = 0;
                    }
                }
            }

            // compute level[w] as the max. value of level[v] + distance[edge(v,w)]
            // for all v -> for all w
            var topsort = W3.TopologicalSorting.SortTopologically(graph);
            while (topsort.tRP != 0)
            {
                var w = topsort.Pop();
                var currentLevel = level[w];
                foreach (var edge in w.OutEdges)
                {
                    var target1 = edge.Target;
                    var targetLevel = level[target1];
                    // Each pred entry keeps the edge that gave the current maximum, so walking
                    // pred back from the target traces one longest path.
                    if (currentLevel + distance[edge] > targetLevel)
                    {
                        level[target1] = currentLevel + distance[edge];
                        pred[target1] = edge;
                    }
                }
            }
            var longestPath = new YList<Edge>();

            // find path and remark the edges.
            var n = pred[target].Source;
            while (n != source)
            {
                var edge = pred[n];
                n = edge.Source;
                // The final edge that leaves the source is a helper edge and is left out, so only
                // real edges are returned.
                if (n != source)
                {
                    longestPath.AddFirst(edge);
                }
            }
            // now we can dispose source and target
            graph.Remove(source);
            graph.Remove(target);
            graph.DisposeDataMap(level);
            graph.DisposeDataMap(pred);
            graph.DisposeDataMap(distance);

            return longestPath;
        }

        /// <summary>
        /// Computes a list of nodes that defines a sequence of nodes that can be connected by
        /// using exactly the edges in the provided <paramref name="path"/>.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>A list of nodes connected by edges in the path.</returns>
        [NotNull]
        internal static YList<Node> PathNodes([NotNull] YList<Edge> path)
        {
            var nodes = new YList<Node>();
            if (path.tRP != 0)
            {
                var cell = path.FirstCell;

                var first = cell.Info;
                if (path.Count > 1)
                {
                    cell = cell.Next;
                    var second = cell.Info;

                    Node last = null;
                    // If the first edge's source is shared with the second edge, the path enters
                    // the first edge at its target, so the two nodes are listed in reverse order.
                    if (first.Source == second.Source ||
                        first.Source == second.Target)
                    {
                        // first edge is "reversed"
                        nodes.Add(first.Target);
                        nodes.Add(first.Source);
                        last = first.Source;
                    }
                    else
                    {
                        nodes.Add(first.Source);
                        nodes.Add(first.Target);
                        last = first.Target;
                    }
                    // Starts at the second edge; every later node is the far end of its edge as
                    // seen from the previous node.
                    while (cell != null)
                    {
                        first = cell.Info;
                        last = first.Opposite(last);
                        nodes.Add(last);
                        cell = cell.Next;
                    }
                }
                else
                {
                    nodes.Add(first.Source);
                    nodes.Add(first.Target);
                }
            }
            return nodes;
        }

        /// <summary>
		/// Determines whether node <paramref name="endNode"/> is reachable from node <paramref name="startNode"/>
		/// by only using the predicate edges.
        /// </summary>
        internal static bool IsReachable([NotNull] LayoutGraph graph, [NotNull] YList<Node> topSort, [NotNull] Node startNode,
            [NotNull] Node endNode, [NotNull] IMapper<Edge, bool> predicate)
        {
            var reachable = graph.CreateNodeDataMap<bool>();
            foreach (var node in graph.Nodes)
            {
                reachable[node] = false;
            }
            reachable[startNode] = true;

            foreach (var currentNode in topSort)
            {
                // Stopping here is allowed because, in topological order, nothing after endNode
                // can lead back to it.
                if (currentNode.Equals(endNode))
                {
                    break;
                }

                if (reachable[currentNode])
                {
                    foreach (var e in currentNode.OutEdges)
                    {
                        if (predicate[e])
                        {
                            reachable[e.Target] = true;
                        }
                    }
                }
            }

            var result = reachable[endNode];
            graph.DisposeDataMap(reachable);
            return result;
        }

        /// <summary>
		/// Selects the subset of the graph edges
		/// that lie on at least on path from <paramref name="startNode"/> to <paramref name="endNode"/>.
        /// </summary>
        /// <param name="graph">The graph.</param>
        /// <param name="startNode">The node to start.</param>
        /// <param name="endNode">The target node.</param>
        /// <param name="pathEdges">Returns whether an edge is on the path.</param>
        internal static void EdgesOnPaths([NotNull] LayoutGraph graph, [NotNull] Node startNode, [NotNull] Node endNode,
            [NotNull] IMapper<Edge, bool> pathEdges)
        {
            // associate forward informatio to nodes: nodes successor the start node are marked
            var forward = new bool[graph.Nodes.Count];
            // An edge lies on some start-to-end path exactly when its source can be reached from
            // the start and its target can reach the end.
            DFSFORWARD(startNode, forward);

            // associate backward informatio to nodes: nodes predecessor of the end node are marked
            var backward = new bool[graph.Nodes.Count];
            DFSBACKWARD(endNode, backward);

            foreach (var edge in graph.Edges)
            {
                // set edgeType
                pathEdges[edge] = (forward[edge.Source.Index] && backward[edge.Target.Index]);
            }
        }

        /// <summary>
		/// Partitions the graph into chains of nodes with two edges.
        /// </summary>
        [NotNull]
        internal static YList<Edge>[] FindChains([NotNull] LayoutGraph graph, bool
            directed)
        {
            var paths = new YList<YList<Edge>>();

            // Every node is tested at most once as a chain start; nodes already placed in a chain
            // are skipped.
            var visited = W3.ArrayMappers.CreateNodeMapper(new bool[graph.Nodes.Count]);

            foreach (var v in graph.Nodes)
            {
                if (!visited[v])
                {
                    // start a new chain at node v
                    var chain = new YList<Edge>();
                    if (IsChainCandidate(v, directed))
                    {
                        visited[v] = true;
                        // take one edge - which one doesn't matter
                        var currentEdge = OtherEdge(v, null);

                        // if we accidentally selected a selfloop - skip it
                        if (currentEdge.SelfLoop)
                        {
                            // The start node stays marked as visited, so it never starts a chain
                            // later.
                            continue;
                        }

                        // keep the other edge in mind, so we can come back to node v later
                        var firstEdge = OtherEdge(v, currentEdge);

                        var node = currentEdge.Opposite(v);

                        // create first the links that result from leaving node v
                        chain.AddFirst(currentEdge);
                        // as long as we "live in a chain", i.e. the current node
                        // has exactly one successor and exactly one predecessor and
                        // we didn't reach node v again, path is a closed cycle.
                        while (IsChainCandidate(node, directed) && !visited[node])
                        {
                            visited[node] = true;
                            currentEdge = OtherEdge(node, currentEdge);
                            chain.AddFirst(currentEdge);
                            node = currentEdge.Opposite(node);
                        }

                        // now go back to v and continue on the other side if necessary.
                        node = firstEdge.Opposite(v);
                        // If walking forward has already come back round to v's other neighbour,
                        // the chain is a cycle and the second side is skipped.
                        if (!visited[node])
                        {
                            chain.AddLast(firstEdge);
                            while (IsChainCandidate(node, directed) && !visited[node])
                            {
                                visited[node] = true;
                                firstEdge = OtherEdge(node, firstEdge);
                                chain.AddLast(firstEdge);
                                node = firstEdge.Opposite(node);
                            }
                        }
                    }

                    if (chain.Count > 0)
                    {
                        paths.Add(chain);
                    }
                }
            }
            return paths.ToArray();
        }

        /// <summary>
        /// In directed mode a node needs exactly one in-edge and one out-edge. In undirected mode a
        /// total degree of 2 is enough, so a node with two out-edges also qualifies.
        /// </summary>
        internal static bool IsChainCandidate(Node node, bool directed)
        {
            if (directed)
            {
                return node.InDegree == 1 && node.OutDegree == 1;
            }
            else
            {
                return node.Degree == 2;
            }
        }

        /// <summary>
        /// Returns the other edge than the one passed as second parameter.
        /// </summary>
        /// <param name="node">the node which edges we want</param>
        /// <param name="edge">the edge that may not be returned</param>
        internal static Edge OtherEdge([NotNull] Node node,
            [CanBeNull] Edge edge)
        {
            var res = node.FirstInEdge;
            if (res != null && res != edge)
            {
                return res;
            }
            res = node.FirstOutEdge;
            if (res != null && res != edge)
            {
                return res;
            }
            res = node.LastOutEdge;
            if (res != null && res != edge)
            {
                return res;
            }
            res = node.LastInEdge;
            if (res != null && res != edge)
            {
                return res;
            }
            // This is reached only when the node has no incident edge other than the excluded one.
            throw new InvalidOperationException("otherEdge failed");
        }

        private static void DFSFORWARD([NotNull] Node node, bool[] marks)
        {
            marks[node.Index] = true;
            // Uses an explicit stack instead of recursion, so long chains cannot overflow the call
            // stack. Each node is marked before it is pushed, so it is pushed at most once.
            var stack = new YList<Node>();
            stack.Push(node);

            while (stack.tRP != 0)
            {
                var n = stack.Pop();
                for (var e = n.LastOutEdge; e != null; e = e.Previous)
                {
                    var p = e.Target;
                    var index = p.Index;
                    if (!marks[index])
                    {
                        marks[index] = true;
                        stack.Push(p);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors DFSFORWARD but follows in-edges to their sources, marking every node that can
        /// reach the given node.
        /// </summary>
        private static void DFSBACKWARD(Node node, bool[] marks)
        {
            marks[node.Index] = true;
            var stack = new YList<Node>();
            stack.Push(node);

            while (stack.tRP != 0)
            {
                var n = stack.Pop();
                for (var e = n.LastInEdge; e != null; e = e.PreviousLinked)
                {
                    var p = e.Source;
                    var index = p.Index;
                    if (!marks[index])
                    {
                        marks[index] = true;
                        stack.Push(p);
                    }
                }
            }
        }

        /// <summary>
		/// Enumerates all paths between the start and target node.
        /// </summary>
        /// <param name="graph">The graph. It will not be modified.</param>
        /// <param name="startNode">The node to start.</param>
        /// <param name="endNode">The target node.</param>
		/// <param name="directed">Whether to operate in directed mode.</param>
		/// <returns>
		/// A list of paths from <paramref name="startNode"/> to <paramref name="endNode"/> encoded in a list
		/// of edges in order from <paramref name="startNode"/> to <paramref name="endNode"/>. If the
		/// set is empty the nodes are not connected.
		/// </returns>
        [NotNull]
        internal static YList<Edge>[] AllPaths([NotNull] LayoutGraph graph, [NotNull] Node startNode,
            [NotNull] Node endNode, bool
            directed)
        {
            return PathEnumeration.FindAllPaths(graph, startNode, endNode, !directed, null);
        }

        /// <summary>
		/// Lazily enumerates all paths between the <paramref name="startNode"/> and <paramref name="endNode"/>.
        /// </summary>
        /// <param name="graph">The graph. It will not be modified.</param>
        /// <param name="startNode">The node to start.</param>
        /// <param name="endNode">The target node.</param>
		/// <param name="directed">Whether to operate in directed mode.</param>
		/// <param name="filter">And optional filter to select which paths to return.</param>
		/// <returns>
		/// The paths from <paramref name="startNode"/> to <paramref name="endNode"/>, each encoded in a list
		/// of edges in order from <paramref name="startNode"/> to <paramref name="endNode"/>. If the
		/// set is empty the nodes are not connected.
		/// </returns>
		[NotNull]
        internal static IEnumerable<YList<Edge>> EnumeratePathsLazily([NotNull] LayoutGraph graph, [NotNull] Node startNode,
            [NotNull] Node endNode, bool directed, Predicate<YList<Edge>> filter = null)
        {
            // The enumeration is wrapped so that no search runs until the result is iterated.
            IEnumerator<YList<Edge>> paths = PathEnumeration.CreatePathEnumerator(graph, startNode, endNode, !directed, filter);
            while (paths.MoveNext())
            {
                yield return paths.Current;
            }
        }

        /// <summary>
		/// Enumerates all paths between the <paramref name="startNode"/> and <paramref name="endNode"/>.
        /// </summary>
        /// <param name="graph">The graph. It will not be modified.</param>
        /// <param name="startNode">The node to start.</param>
        /// <param name="endNode">The target node.</param>
		/// <param name="directed">Whether to operate in directed mode.</param>
		/// <param name="filter">And optional filter to select which paths to return.</param>
		/// <returns>
		/// A list of paths from <paramref name="startNode"/> to <paramref name="endNode"/> encoded in a list
		/// of edges in order from <paramref name="startNode"/> to <paramref name="endNode"/>. If the
		/// set is empty the nodes are not connected.
		/// </returns>
		[NotNull]
        internal static YList<Edge>[] EnumeratePaths([NotNull] LayoutGraph graph, [NotNull] Node startNode,
            [NotNull] Node endNode, bool directed, [CanBeNull] Predicate<YList<Edge>> filter)
        {
            return PathEnumeration.FindAllPaths(graph, startNode, endNode, !directed, filter);
        }

        /// <summary>
        /// Stores for each reached node the edge by which it was reached.
        /// </summary>
        private sealed class PredecessorSearch : DepthFirstSearch
        {
            private readonly IMapper<Node, Edge> predecessor;

            public PredecessorSearch(IMapper<Node, Edge> predecessor)
            {
                this.predecessor = predecessor;
            }

            protected override void LeaveEdge(Edge edge, Node node)
            {
                predecessor[node] = edge;
            }
        }

        /// <summary>
        /// Propagates the two deepest branches of each node to its parent.
        /// </summary>
        private sealed class TreeDepthSearch : DepthFirstSearch
        {
            private readonly NodeDepthInfo[] data;

            public TreeDepthSearch(NodeDepthInfo[] data)
            {
                this.data = data;
            }

            protected override void LeaveEdge(Edge edge, Node node)
            {
                var parent = edge.Opposite(node);
                var parentInfo = data[parent.Index];
                var nodeInfo = data[node.Index];
                if (nodeInfo.LongestDepth + 1 > parentInfo.LongestDepth)
                {
                    parentInfo.SecondDepth = parentInfo.LongestDepth;
                    parentInfo.SecondEdge = parentInfo.LongestEdge;
                    parentInfo.LongestDepth = nodeInfo.LongestDepth + 1;
                    parentInfo.LongestEdge = edge;
                    return;
                }
                if (nodeInfo.LongestDepth + 1 > parentInfo.SecondDepth)
                {
                    parentInfo.SecondDepth = nodeInfo.LongestDepth + 1;
                    parentInfo.SecondEdge = edge;
                }
            }
        }

        private sealed class NodeDepthInfo
        {
            internal Edge LongestEdge;
            internal Edge SecondEdge;
            internal int LongestDepth;
            internal int SecondDepth;
        }
    }
}

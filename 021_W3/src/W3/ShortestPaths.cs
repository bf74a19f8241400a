/*
 * Shortest-path routines over a LayoutGraph that work on arrays indexed by node and edge Index,
 * plus mapper wrappers that turn mapper costs into arrays with jXk1 or EXkl, run the array version
 * and copy results back through CopyToMapper. The array versions cover hop-count search (mXqk),
 * relaxation in topological order (CXqp), a priority-queue search with optional heuristic
 * (AStarSearch), a two-sided meet-in-the-middle search (BidirectionalSearch), round-based
 * relaxation that detects negative cycles (HXk2), and all-pairs reweighting (SXky) built on the
 * last two. ComputeShortestPaths chooses among them by acyclicity and cost sign. Unreached nodes
 * end with infinite dist and null pred, and a completed search leaves the start node's pred null,
 * which the path walkers lXkY and sXkE use to stop. SXky and kXkS add, reverse or hide graph
 * elements for a while and undo those changes before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Holds no fields; every method works only on its arguments, and the methods that change the
  /// graph put it back before they return.
  /// </summary>
  internal static class ShortestPaths 
  {
        /// <summary>
        /// Breadth-first search from s in which every edge counts as length 1: dist receives hop
        /// counts and pred the edge by which each node was first discovered. dist and pred need at
        /// least Nodes.Count entries; a null pred is replaced by a local array, so then only dist
        /// reaches the caller. With directed false, in-edges are followed as well, so a node can be
        /// reached against edge direction.
        /// </summary>
        internal static void mXqk([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, bool directed, [zaldaNia.Annotations.NotNull] double[] dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Edge[] pred = null)
        {
            if (pred == null) 
            {
                pred = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
            }
            int nodeCount = graph.Nodes.Count;
            // Capacity nodeCount + 1 is enough because a node goes to agx only while its pred
            // entry is null, and that entry is set in the same step, so each node is added at most
            // once.
            RingQueue<zaldaNia.Layout.Graph.Node> queue = new RingQueue<zaldaNia.Layout.Graph.Node>(nodeCount + 1);
            for (int index = 0; index < nodeCount; index++) 
            {
                pred[index] = null;
                dist[index] = double.PositiveInfinity;
            }
            dist[s.Index] = 0d;
            // A non-null placeholder marks s as discovered so no edge leading back into s can
            // overwrite its distance 0; it is cleared again at the end. With no edges First can be
            // null, but then no edge can lead back to s either.
            pred[s.Index] = graph.Edges.First;
            queue.agx(s);
            while (!queue.Empty) 
            {
                zaldaNia.Layout.Graph.Node node = queue.BgR();
                // Every neighbour found from node lies one hop further; for example neighbours
                // first found from a node at distance 2 get 3.
                double nextDist = dist[node.Index] + 1d;
                for (zaldaNia.Layout.Graph.Edge outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next) 
                {
                    int targetIndex = outEdge.Target.Index;
                    // Only undiscovered targets are taken, so a later edge to the same node never
                    // changes its pred or dist.
                    if (pred[targetIndex] == null) 
                    {
                        pred[targetIndex] = outEdge;
                        dist[targetIndex] = nextDist;
                        queue.agx(outEdge.Target);
                    }
                }
                if (!directed) 
                {
                    // The in-edge chain is walked through NextLinked, and the neighbour is the
                    // edge's Source rather than its Target.
                    for (zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked) 
                    {
                        int sourceIndex = inEdge.Source.Index;
                        if (pred[sourceIndex] == null) 
                        {
                            pred[sourceIndex] = inEdge;
                            dist[sourceIndex] = nextDist;
                            queue.agx(inEdge.Source);
                        }
                    }
                }
            }
            // Removing the placeholder lets path walkers such as lXkY stop at s.
            pred[s.Index] = null;
        }
        /// <summary>
        /// Mapper wrapper for mXqk: results go into fresh arrays and are then copied into dist and
        /// pred in node enumeration order; either mapper may be null to skip that output.
        /// </summary>
        internal static void SXqh([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, bool directed, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> pred) 
        {
            double[] distances = CreateDistanceArray(graph);
            zaldaNia.Layout.Graph.Edge[] predecessors = CreatePredecessorArray(graph);
            mXqk(graph, s, directed, distances, predecessors);
            CopyDistances(graph, distances, dist);
            CopyPredecessors(graph, predecessors, pred);
        }
        /// <summary>
        /// Shortest paths from s in an acyclic graph, relaxing each node's out-edges once in
        /// topological order; negative costs are fine because a node is relaxed only after every
        /// node that can precede it. Edge direction is always followed. cost is indexed by edge
        /// Index, dist and pred by node Index. Returns false without touching dist or pred when
        /// TopologicalSorting.IsAcyclic reports a cycle.
        /// </summary>
        internal static bool CXqp([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.NotNull] double[] dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Edge[] pred = null)
    {
      if (pred == null)
      {
        pred = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];     
      }
      int nodeCount = graph.Nodes.Count;
      int[] topOrder = new int[nodeCount];
      // IsAcyclic fills topOrder with each node's position, and the loop below inverts it:
      // topOrder[node.Index] = 0 puts that node first in orderedNodes.
      if (!W3.TopologicalSorting.IsAcyclic(graph, topOrder))
      {
                return false;       
      }
      zaldaNia.Layout.Graph.Node[] orderedNodes = new zaldaNia.Layout.Graph.Node[nodeCount];
      foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
      {
                orderedNodes[topOrder[node.Index]] = node;      
      }
      for (int index = 0; index < nodeCount; index++)
      {
                dist[index] = double.PositiveInfinity;
                pred[index] = null;     
      }
      dist[s.Index] = 0d;
      // The placeholder marks s as reached so its out-edges are relaxed; with no edges it is null,
      // which loses nothing since s then has no out-edges.
      pred[s.Index] =
                graph.Edges.Count == 0 ? null : graph.Edges.First;    
      for (int position = 0; position < nodeCount; position++)
      {
                zaldaNia.Layout.Graph.Node current = orderedNodes[position];
                int currentIndex = current.Index;
                // Nodes not reachable from s keep a null pred and are skipped, so their infinite
                // distance never enters a sum.
                if (pred[currentIndex] != null)
        {
                    double currentDist = dist[currentIndex];
                    for (zaldaNia.Layout.Graph.Edge edge = current.FirstOutEdge; edge != null; edge = edge.Next)
          {
                        int edgeIndex = edge.Index;
                        int targetIndex = edge.Target.Index;
                        // The first offer for a node is taken outright; after that only a strictly
                        // smaller sum replaces it. Example: reached with 5 through one edge, then
                        // offered 3 + 1 = 4 through another, the second edge becomes its pred.
                        if (pred[targetIndex] == null || currentDist + cost[edgeIndex] < dist[targetIndex])
            {
                            pred[targetIndex] = edge;
                            dist[targetIndex] = currentDist + cost[edgeIndex];
                        }
                    }
                }       
      }
      pred[s.Index] = null;
      return true;
    }
    /// <summary>
    /// Mapper wrapper for CXqp. Here a null cost mapper gives every edge cost 0, so each reachable
    /// node ends with distance 0. On a cycle the result is false and the mappers receive the fresh
    /// arrays, all zeros and nulls.
    /// </summary>
    internal static bool wXqF([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> cost, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> pred)
    {
      double[] costs = jXk1(graph, cost, 0d);
      double[] distances = CreateDistanceArray(graph);
      zaldaNia.Layout.Graph.Edge[] predecessors = CreatePredecessorArray(graph);
      bool result = CXqp(graph, s, costs, distances, predecessors);
      CopyDistances(graph, distances, dist);
      CopyPredecessors(graph, predecessors, pred);
      return result;
    }
    /// <summary>
    /// A* search from s toward t that returns the edge path rebuilt by uXk3, or an empty list when
    /// t is not reached. A null t makes AStarSearch explore everything and return infinity, so the
    /// list is then empty.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> dXqf([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Node t, bool directed, [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.CanBeNull] double[] heuristicCost)
        {
            zaldaNia.Layout.Graph.Edge[] predecessors = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
            double[] distances = new double[graph.Nodes.Count];
            double length = AStarSearch(graph, s, t, directed, cost, heuristicCost, distances, predecessors);
            if (length != double.PositiveInfinity)
      {
                return uXk3(s, t, predecessors);       
      }
      return new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
    }
    /// <summary>
    /// Mapper wrapper for dXqf. Missing edge costs default to 1 each, so without a cost mapper the
    /// path has the fewest edges; without a heuristic mapper the heuristic array stays null and
    /// AStarSearch adds 0.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> aXq0([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Node t, bool directed, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> cost, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> heuristicCost)
        {
            double[] costs = jXk1(graph, cost, 1d);
            double[] heuristics = (heuristicCost != null) ? EXkl(graph, heuristicCost, 0d) : null;
            return dXqf(graph, s, t, directed, costs, heuristics);
    }
        /// <summary>
        /// Runs AStarSearch with a scratch distance array, so the caller receives only the length
        /// (infinity when t is null or unreached) and pred.
        /// </summary>
        internal static double FXqI([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Node t, bool directed, [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.CanBeNull] double[] heuristicCost, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge[] pred)
        {
            double[] distances = new double[graph.Nodes.Count];
            return AStarSearch(graph, s, t, directed, cost, heuristicCost, distances, pred);
        }
        /// <summary>
        /// Mapper wrapper for FXqI with unit default costs; only pred is copied back, and the
        /// length is returned.
        /// </summary>
        internal static double BXqZ([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Node t, bool directed, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> cost, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> heuristicCost, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> pred)
        {
            double[] costs = jXk1(graph, cost, 1d);
            double[] heuristics = (heuristicCost != null) ? EXkl(graph, heuristicCost, 0d) : null;
            zaldaNia.Layout.Graph.Edge[] predecessors = CreatePredecessorArray(graph);
            double result = FXqI(graph, s, t, directed, costs, heuristics, predecessors);
            CopyPredecessors(graph, predecessors, pred);
            return result;
        }
        /// <summary>
        /// Priority-queue search from start keyed by distance plus heuristicCost of the node, or
        /// plain distance when heuristicCost is null, which is Dijkstra's method. Returns dist[t]
        /// as soon as t is removed from the queue; with t null, or t never removed, it runs until
        /// the queue is empty and returns positive infinity. dist and pred are overwritten for all
        /// nodes. The well-known conditions for exact results apply: nonnegative costs and a
        /// heuristic that never overestimates.
        /// </summary>
        private static double AStarSearch(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node start, zaldaNia.Layout.Graph.Node t, bool directed, double[] cost, double[] heuristicCost, double[] dist, zaldaNia.Layout.Graph.Edge[] pred)
        {
            SortedPriorityQueue queue = new SortedPriorityQueue(graph.Nodes.Count);
            int nodeCount = graph.Nodes.Count;
            // With no nodes there is no start to seed, so the search ends before touching dist or
            // pred.
            if (nodeCount == 0)
            {
                return double.PositiveInfinity;
            }
            for (int index = 0; index < nodeCount; index++)
            {
                pred[index] = null;
                dist[index] = double.PositiveInfinity;
            }
            dist[start.Index] = 0d;
            queue.Add(start, 0d);
            while (!queue.Empty)
            {
                zaldaNia.Layout.Graph.Node node = queue.RemoveFirst();
                // t is tested when removed, not when first reached, because a queued entry can
                // still lead to a cheaper route to t.
                if (t != null)
                {
                    if (t == node)
                    {
                        return dist[node.Index];
                    }
                }
                int nodeIndex = node.Index;
                double nodeDist = dist[nodeIndex];
                zaldaNia.Layout.Graph.Edge outEdge = node.FirstOutEdge;
                while (outEdge != null)
                {
                    zaldaNia.Layout.Graph.Node target = outEdge.Target;
                    int targetIndex = target.Index;
                    double newDist = nodeDist + cost[outEdge.Index];
                    // A null pred on a node other than start means not yet reached; start is
                    // excluded because its pred stays null throughout. Such a node is added with
                    // its tentative distance plus heuristic.
                    if (pred[targetIndex] == null && target != start)
                    {
                        dist[targetIndex] = newDist;
                        double heuristic = (heuristicCost != null) ? heuristicCost[targetIndex] : 0d;
                        queue.Add(target, newDist + heuristic);
                    }
                    else if (newDist < dist[targetIndex])
                    {
                        // A reached node with a strictly shorter route gets a lower key if still
                        // queued, or is queued again if already removed. Example: dist 7 improved
                        // to 5 with heuristic 2 gives key 7.
                        dist[targetIndex] = newDist;
                        double heuristic = (heuristicCost != null) ? heuristicCost[targetIndex] : 0d;
                        if (queue.Contains(target))
                        {
                            queue.DecreasePriority(target, newDist + heuristic);
                        }
                        else
                        {
                            queue.Add(target, newDist + heuristic);
                        }
                    }
                    else
                    {
                        // No improvement: pred stays as it is; the two branches above fall through
                        // to record outEdge as the new pred.
                        outEdge = outEdge.Next;
                        continue;
                    }
                    pred[targetIndex] = outEdge;
                    outEdge = outEdge.Next;
                }
                // Undirected: in-edges are relaxed by the same three-way rule, with the edge's
                // Source as the neighbour.
                if (!directed)
                {
                    zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge;
                    while (inEdge != null)
                    {
                        zaldaNia.Layout.Graph.Node source = inEdge.Source;
                        int sourceIndex = source.Index;
                        double newDist = nodeDist + cost[inEdge.Index];
                        if (pred[sourceIndex] == null && source != start)
                        {
                            dist[sourceIndex] = newDist;
                            double heuristic = (heuristicCost != null) ? heuristicCost[sourceIndex] : 0d;
                            queue.Add(source, newDist + heuristic);
                        }
                        else if (newDist < dist[sourceIndex])
                        {
                            dist[sourceIndex] = newDist;
                            double heuristic = (heuristicCost != null) ? heuristicCost[sourceIndex] : 0d;
                            if (queue.Contains(source))
                            {
                                queue.DecreasePriority(source, newDist + heuristic);
                            }
                            else
                            {
                                queue.Add(source, newDist + heuristic);
                            }
                        }
                        else
                        {
                            inEdge = inEdge.NextLinked;
                            continue;
                        }
                        pred[sourceIndex] = inEdge;
                        inEdge = inEdge.NextLinked;
                    }
                }
            }
            return double.PositiveInfinity;
        }
    /// <summary>
    /// Single-source Dijkstra from s over all nodes: AStarSearch with no target and no heuristic.
    /// Its return value, always infinity when t is null, is ignored; the result is in dist and
    /// pred.
    /// </summary>
    internal static void DXq6([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, bool directed, [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.NotNull] double[] dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Edge[] pred = null)
    {
      if (pred == null)
      {
        pred = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
      }
      AStarSearch(graph, s, null, directed, cost, null, dist, pred);
    }
    /// <summary>
    /// Mapper wrapper for DXq6 in which missing edge costs default to 1, so without a cost mapper
    /// distances are hop counts.
    /// </summary>
    internal static void tXqB([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source, bool directed = true, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeCosts = null, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> resultDistances = null, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> resultPredecessorEdges = null)
        {
            double[] costs = jXk1(graph, edgeCosts, 1d);
            double[] distances = CreateDistanceArray(graph);
            zaldaNia.Layout.Graph.Edge[] predecessors = CreatePredecessorArray(graph);
            DXq6(graph, source, directed, costs, distances, predecessors);
            CopyDistances(graph, distances, resultDistances);
            CopyPredecessors(graph, predecessors, resultPredecessorEdges);
        }
        /// <summary>
        /// Entry point to BidirectionalSearch; pred is written only along the found path (and at
        /// sink on failure), so other entries keep what the caller's array held.
        /// </summary>
        internal static double EXqC([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node sink, bool directed, [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge[] pred)
        {
            return BidirectionalSearch(graph, source, sink, directed, cost, pred);
        }
        [zaldaNia.Annotations.NotNull]
        internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> YXq4([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source,
            [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node sink, bool directed, [zaldaNia.Annotations.NotNull] double[] cost)
    {
      // A fresh array means every entry outside the written path is null, so the walk in uXk3
      // stops at source.
      zaldaNia.Layout.Graph.Edge[] predecessors = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
      double length = EXqC(graph, source, sink, directed, cost, predecessors);
      if (!double.IsPositiveInfinity(length))
      {
                return uXk3(source, sink, predecessors);       
      }
      return new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
    }
    /// <summary>
    /// Mapper wrapper for YXq4 with unit default costs; returns the edge path or an empty list.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>
                VXkd([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source,
                    [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node sink, bool directed = true, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeCosts = null)
        {
            double[] costs = jXk1(graph, edgeCosts, 1d);
            return YXq4(graph, source, sink, directed, costs);
        }
        /// <summary>
        /// Searches from source and sink together, with separate dists, preds and priority queues
        /// per side (0 from source, 1 from sink); when directed, side 1 walks in-edges, following
        /// routes into the sink backwards. bestLength holds the shortest total seen through any
        /// node reached by both sides. The search stops when a node removed on one side has been
        /// reached by the other side, is no longer queued there, and its two distances add up to
        /// bestLength; pred is then filled along that path and bestLength returned.
        /// </summary>
        private static double BidirectionalSearch(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node source, zaldaNia.Layout.Graph.Node sink, bool directed, double[] cost, zaldaNia.Layout.Graph.Edge[] pred)
        {
            zaldaNia.Layout.Graph.Node[] ends = new zaldaNia.Layout.Graph.Node[2];
            ends[0] = source;
            ends[1] = sink;
            // The code treats a null preds entry as not reached by that side and reads the end
            // nodes' distances as 0 from these arrays; no edge ever updates an end node's own
            // side.
            double[][] dists = ArrayOps.NewJaggedArray<double>(2, graph.Nodes.Count);
            zaldaNia.Layout.Graph.Edge[][] preds = ArrayOps.NewJaggedArray<zaldaNia.Layout.Graph.Edge>(2, graph.Nodes.Count);
            SortedPriorityQueue[] queues = new SortedPriorityQueue [2]; queues[0] = new SortedPriorityQueue(graph.Nodes.Count);
            queues[1] = new SortedPriorityQueue(graph.Nodes.Count);
            queues[0].Add(ends[0], 0d);
            queues[1].Add(ends[1], 0d);
            // With source equal to sink, length 0 is already a valid candidate. Trace: side 0
            // removes the node, but it is still in queue 1; side 1 then removes it, it is ends[0]
            // and absent from queue 0, and 0 + 0 equals bestLength, so 0 is returned.
            bool noCandidate = source != sink;
            double bestLength = 0d;
            // Each pass removes at most one node per side, source side first.
            while (!queues[0].Empty || !queues[1].Empty)
            {
                for (int side = 0; side < 2; side++)
                {
                    if (!queues[side].Empty)
                    {
                        zaldaNia.Layout.Graph.Node node = queues[side].RemoveFirst();
                        int nodeIndex = node.Index;
                        // Meeting test: the removed node is the other side's end or already has a
                        // pred on the other side.
                        if (node == ends[1 - side] || preds[1 - side][nodeIndex] != null)
                        {
                            // Both conditions must hold to stop; otherwise the node is expanded as
                            // usual.
                            if (!queues[1 - side].Contains(node) && dists[0][nodeIndex] + dists[1][nodeIndex] == bestLength)
                            {
                                zaldaNia.Layout.Graph.Node current = node;
                                int currentIndex = current.Index;
                                // First half: copy the source-side pred chain from the meeting
                                // node back to source into pred.
                                while (current != source)
                                {
                                    pred[currentIndex] = preds[0][currentIndex];
                                    current = pred[currentIndex].Opposite(current);
                                    currentIndex = current.Index;
                                }
                                current = node;
                                currentIndex = current.Index;
                                // Second half: follow sink-side preds from the meeting node toward
                                // sink, storing each edge as the pred of the node it leads to, so
                                // pred forms one chain from sink back to source. The walk ends at
                                // sink, whose sink-side pred is never set.
                                while (true)
                                {
                                    zaldaNia.Layout.Graph.Edge backEdge = preds[1][currentIndex];
                                    if (backEdge == null)
                                    {
                                        break;
                                    }
                                    current = backEdge.Opposite(current);
                                    currentIndex = current.Index;
                                    pred[currentIndex] = backEdge;
                                }
                                return bestLength;
                            }
                        }
                        // incoming records which list the current edge came from, which decides
                        // between Next and NextLinked when advancing.
                        bool incoming = false;
                        zaldaNia.Layout.Graph.Edge edge;
                        // Undirected: out-edges first, switching to in-edges when they run out
                        // (the same switch happens after each step below); a node with no
                        // out-edges starts on its in-edges.
                        if (!directed)
                        {
                            edge = node.FirstOutEdge;
                            if (edge == null)
                            {
                                edge = node.FirstInEdge;
                                incoming = true;
                            }
                        }
                        else
                        {
                            // Directed: the source side follows edges forwards and the sink side
                            // backwards; Opposite gives the far end in both cases.
                            if (side == 0)
                            {
                                edge = node.FirstOutEdge;
                            }
                            else
                            {
                                edge = node.FirstInEdge;
                                incoming = true;
                            }
                        }
                        while (edge != null)
                        {
                            int edgeIndex = edge.Index;
                            zaldaNia.Layout.Graph.Node opposite = edge.Opposite(node);
                            int oppositeIndex = opposite.Index;
                            double newDist = dists[side][nodeIndex] + cost[edgeIndex];
                            // Same reached test as in AStarSearch, with this side's own end
                            // excluded.
                            if (preds[side][oppositeIndex] == null && opposite != ends[side])
                            {
                                dists[side][oppositeIndex] = newDist;
                                queues[side].Add(opposite, newDist);
                            }
                            else if (newDist < dists[side][oppositeIndex])
                            {
                                // A shorter route for a reached node lowers its key and distance
                                // and then falls through to take this edge as its pred.
                                queues[side].DecreasePriority(opposite, newDist);
                                dists[side][oppositeIndex] = newDist;
                            }
                            else
                            {
                                // No improvement: advance without recording a pred or checking for
                                // a meeting.
                                edge = incoming ? edge.NextLinked : edge.Next;
                                if (edge == null && !directed && !incoming)
                                {
                                    edge = node.FirstInEdge;
                                    incoming = true;
                                }
                                continue;
                            }
                            preds[side][oppositeIndex] = edge;
                            // An edge reaching a node known to the other side offers the total
                            // through that node; the first offer is taken outright and later ones
                            // only if shorter. Example: 4 from source plus 3 from sink gives 7,
                            // replacing an earlier 9.
                            if (opposite == ends[1 - side] || preds[1 - side][oppositeIndex] != null)
                            {
                                if (noCandidate || dists[0][oppositeIndex] + dists[1][oppositeIndex] < bestLength)
                                {
                                    noCandidate = false;
                                    bestLength = dists[0][oppositeIndex] + dists[1][oppositeIndex];
                                }
                            }
                            edge = incoming ? edge.NextLinked : edge.Next;
                            if (edge == null && !directed && !incoming)
                            {
                                edge = node.FirstInEdge;
                                incoming = true;
                            }
                        }
                    }
                }
            }
            // Both queues ran dry without a meeting passing the stop test.
            pred[sink.Index] = null;
            return double.PositiveInfinity;
        }
        /// <summary>
        /// Queue-based round relaxation from s that allows negative costs: nodes are queued again
        /// when their distance drops, inQueue prevents duplicates, and a null entry separates
        /// rounds. Returns true when the queue empties within nodeCount rounds; reaching nodeCount
        /// rounds is taken as a negative cycle, and the method then rewrites parts of pred as below
        /// and returns false.
        /// </summary>
        internal static bool HXk2([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, bool directed, [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.NotNull] double[] dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Edge[] pred = null)
        {
            if (pred == null) 
            {
                pred = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
            }
            int nodeCount = graph.Nodes.Count;
            // An empty graph has nothing to relax.
            if (nodeCount == 0) 
            {
                return true;
            }
            int round = 0;
            // Capacity nodeCount + 1 covers each node at most once, as inQueue guarantees, plus
            // the single null separator.
            RingQueue<zaldaNia.Layout.Graph.Node> queue = new RingQueue<zaldaNia.Layout.Graph.Node>(nodeCount + 1);
            bool[] inQueue = new bool[nodeCount];
            for (int index = 0; index < nodeCount; index++) 
            {
                pred[index] = null;
                dist[index] = double.PositiveInfinity;
            }
            dist[s.Index] = 0d;
            queue.agx(s);
            inQueue[s.Index] = true;
            // The null after s closes round 0.
            queue.agx(null);

            while (round < nodeCount) {
            zaldaNia.Layout.Graph.Node node = queue.BgR();
            // A separator closes a round: if nothing was queued during it the distances are final;
            // otherwise a new separator follows. Example with nodeCount 3: when the third
            // separator is reached round becomes 3 and the loop ends.
            if (node == null) 
            {
                    round++;
                    if (queue.Empty) 
                    {
                        return true;
                    }
                    queue.agx(null);
            }
            else 
            {
                int nodeIndex = node.Index;
                inQueue[nodeIndex] = false;
                double nodeDist = dist[nodeIndex];
                for (zaldaNia.Layout.Graph.Edge outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next) 
                {
                    zaldaNia.Layout.Graph.Node target = outEdge.Target;
                    int targetIndex = target.Index;
                    double newDist = nodeDist + cost[outEdge.Index];
                    // && binds tighter than ||: a node other than s without a pred is taken at any
                    // distance, and any node, s included, takes a strictly shorter distance. s can
                    // gain a pred only through a cycle of negative total cost back to it.
                    if (pred[targetIndex] == null && target != s || newDist < dist[targetIndex]) 
                    {
                        dist[targetIndex] = newDist;
                        pred[targetIndex] = outEdge;
                        if (!inQueue[targetIndex]) 
                        {
                            queue.agx(target);
                            inQueue[targetIndex] = true;
                        }
                    }
                }

                if (!directed)
                {
                    for (zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked) 
                    {
                        zaldaNia.Layout.Graph.Node source = inEdge.Source;
                        int sourceIndex = source.Index;
                        double newDist = nodeDist + cost[inEdge.Index];
                        if (pred[sourceIndex] == null && source != s || newDist < dist[sourceIndex]) 
                        {
                            dist[sourceIndex] = newDist;
                            pred[sourceIndex] = inEdge;
                            if (!inQueue[sourceIndex]) 
                            {
                                queue.agx(source);
                                inQueue[sourceIndex] = true;
                            }
                        }
                    }
                }
            }
            }

            // A pred on s means its distance fell below 0 through such a cycle; false is returned
            // with the distances as they stand.
            if (pred[s.Index] != null) 
            {
                return false;
            }

            // nonTreeEdges flags each edge that is not the pred of its target and, when
            // undirected, also those that are not the pred of their source; it goes with s to
            // GraphConnectivity.FindReachableNodes, whose node flags are kept as affected.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge,bool> nonTreeEdges = W3.ArrayMappers.CreateEdgeMapper(new bool[graph.Edges.Count]);
            foreach (zaldaNia.Layout.Graph.Edge candidate in graph.Edges) 
            {
                var edge = candidate;
                if (edge != pred[edge.Target.Index]) 
                {
                    nonTreeEdges[edge] = true;
                }
            }
            if (!directed) 
            {
                foreach (zaldaNia.Layout.Graph.Edge candidate in graph.Edges) 
                {
                    var edge = candidate;
                    if (edge != pred[edge.Source.Index]) 
                    {
                        nonTreeEdges[edge] = true;
                    }
                }
            }
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> affected = GraphConnectivity.FindReachableNodes(graph, s, directed, nonTreeEdges);
            bool[] done = new bool[graph.Nodes.Count];
            // Each node still flagged inQueue when the rounds ran out starts a PropagateCycle walk
            // unless an earlier walk already visited it; done is shared by all walks.
            foreach (zaldaNia.Layout.Graph.Node candidate in graph.Nodes) {
                var current = candidate;
                int index = current.Index;
                if (inQueue[index] && !done[index]) {
                    PropagateCycle(current, directed, affected, done, pred);
                }
            }
            return false;
        }
    /// <summary>
    /// Mapper wrapper for HXk2 with unit default costs; returns its negative-cycle result.
    /// </summary>
    internal static bool eXkg([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, bool directed, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> cost, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> pred)
        {
            double[] costs = jXk1(graph, cost, 1d);
            double[] distances = CreateDistanceArray(graph);
            zaldaNia.Layout.Graph.Edge[] predecessors = CreatePredecessorArray(graph);
            bool result = HXk2(graph, s, directed, costs, distances, predecessors);
            CopyDistances(graph, distances, dist);
            CopyPredecessors(graph, predecessors, pred);
            return result;
        }
        /// <summary>
        /// Recursive depth-first walk from node over out-edges, and in-edges when undirected,
        /// visiting each unvisited neighbour once; for neighbours flagged in affected the
        /// connecting edge becomes their pred. Recursion depth can grow to the node count.
        /// </summary>
        private static void PropagateCycle([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node, bool directed,
                  [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> affected, [zaldaNia.Annotations.NotNull] bool[] visited, zaldaNia.Layout.Graph.Edge[] pred)
        {
            visited[node.Index] = true;
            for (zaldaNia.Layout.Graph.Edge outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
      {
                zaldaNia.Layout.Graph.Node target = outEdge.Target;
                int targetIndex = target.Index;
                if (!visited[targetIndex])
        {
                    if (affected[target])
          {
                        pred[targetIndex] = outEdge;
                    }
                    PropagateCycle(target, directed, affected, visited, pred);
                }
            }
            if (!directed)
      {
                for (zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked)
        {
                    zaldaNia.Layout.Graph.Node source = inEdge.Source;
                    int sourceIndex = source.Index;
                    if (!visited[sourceIndex])
          {
                        if (affected[source])
            {
                            pred[sourceIndex] = inEdge;
                        }
                        PropagateCycle(source, directed, affected, visited, pred);
                    }
                }
            }
        }
        /// <summary>
        /// Picks an algorithm: directed graphs first try CXqp, which handles negative costs on
        /// acyclic graphs; otherwise DXq6 runs when no cost is negative and HXk2 when some are.
        /// Only the HXk2 route can return false. Example: a directed cycle with one cost of -1
        /// fails CXqp, fails the sign scan and ends in HXk2.
        /// </summary>
        private static bool ComputeShortestPaths([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph,
                [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, bool directed, [zaldaNia.Annotations.NotNull] double[] cost,
                [zaldaNia.Annotations.NotNull] double[] dist, [zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.Graph.Edge[] pred = null)
    {
      if (pred == null) {
        pred = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
      }
      // A false from CXqp leaves dist and pred untouched; the algorithms tried next set them up
      // themselves.
      if (directed && CXqp(graph, s, cost, dist, pred)) {
        return true;
      }
      bool nonNegative = true;
      foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
        if (cost[edge.Index] < 0d) {
          nonNegative = false;
          break;
        }
      }
      if (nonNegative) {
        DXq6(graph, s, directed, cost, dist, pred);
        return true;
      }
      return HXk2(graph, s, directed, cost, dist, pred);
    }
    /// <summary>
    /// Mapper wrapper for ComputeShortestPaths with unit default costs; returns false only when a
    /// negative cycle was found.
    /// </summary>
    internal static bool XXk5([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, 
            [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source, bool directed = true, 
            [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeCosts = null, 
            [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> resultDistances = null, 
            [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> resultPredecessorEdges = null)
    {
      double[] costs = jXk1(graph, edgeCosts, 1d);
      double[] distances = CreateDistanceArray(graph);
      zaldaNia.Layout.Graph.Edge[] predecessors = CreatePredecessorArray(graph);
      bool result = ComputeShortestPaths(graph, source, directed, costs, distances, predecessors);
      CopyDistances(graph, distances, resultDistances);
      CopyPredecessors(graph, predecessors, resultPredecessorEdges);
      return result;
    }
    /// <summary>
    /// All-pairs distances with possibly negative costs by reweighting: a helper node with an edge
    /// to every node gives HXk2 one start, its distances act as potentials, costs are shifted so
    /// none is negative, DXq6 runs from every node, and the shift is undone on the results. dist
    /// needs one row per node Index, each with room for every node. Returns false, leaving dist
    /// untouched, when HXk2 reports a negative cycle.
    /// </summary>
    internal static bool SXky([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, bool directed,
            [zaldaNia.Annotations.NotNull] double[] cost, [zaldaNia.Annotations.NotNull] double[][] dist)
    {
      int edgeCount = graph.Edges.Count;
      // The graph changes here; the helper and its edges are removed right after HXk2, before any
      // early return.
      zaldaNia.Layout.Graph.Node helper = graph.CreateNode();
      YList<zaldaNia.Layout.Graph.Edge> helperEdges = new YList<zaldaNia.Layout.Graph.Edge>();
      IEnumerator<zaldaNia.Layout.Graph.Node> enumerator = graph.Nodes.GetEnumerator(); 
      while (enumerator.MoveNext())
      {
                zaldaNia.Layout.Graph.Node node = enumerator.Current;
                if (node != helper)
        {
                    helperEdges.Push(graph.CreateEdge(helper, node));
                }
      }
      enumerator.Dispose();
      // costs and potentials are sized after the helper was added; only the first edgeCount costs
      // are copied, so the remaining entries stay 0.
      double[] costs = new double[graph.Edges.Count];
      double[] potentials = new double[graph.Nodes.Count];
      zaldaNia.Layout.Graph.Edge[] predecessors = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
      Array.Copy(cost, 0, costs, 0, edgeCount);
      bool success = HXk2(graph, helper, directed, costs, potentials, predecessors);
      while (helperEdges.tRP != 0) 
      {
              graph.Remove(helperEdges.Pop());
      }
      graph.Remove(helper);
      if (!success)
      {
                return false;       
      }
      // New cost = h(source) + cost - h(target), with h the helper distances. Example: edge u to v
      // with cost -2, h(u) = 0 and h(v) = -2 becomes 0 - 2 + 2 = 0.
      foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
      {
                int edgeIndex = edge.Index;
                costs[edgeIndex] = potentials[edge.Source.Index] + cost[edgeIndex] - potentials[edge.Target.Index];
      }
      foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
      {
                // predecessors is scratch here: each DXq6 run overwrites it, and only the distance
                // rows are kept.
                DXq6(graph, node, directed, costs, dist[node.Index], predecessors);
      }
      // A reweighted distance from row to column equals the real one plus h(row) minus h(column),
      // so adding h(column) - h(row) restores it; infinite entries stay infinite.
      int rowCount = Math.Min(graph.Nodes.Count, dist.Length);
      for (int row = 0; row < rowCount; row++)
      {
                double offset = potentials[row];
                int columnCount = Math.Min(graph.Nodes.Count, potentials.Length);
                for (int column = 0; column < columnCount; column++)
        {
                    dist[row][column] += potentials[column] - offset;
                }
      }
      return true;
    }
    /// <summary>
    /// Flags every edge lying on some start-to-end route with the fewest edges. The layer numbers
    /// OXn1 writes into layerIndex, following edge direction only when directed, drive a backwards
    /// walk from end that keeps edges stepping exactly one layer up and flags their lower ends in
    /// onPath. An empty graph yields an all-false mapper.
    /// </summary>
    internal static zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> oXkN([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph,
                [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node start, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node end, bool directed)
        {
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> result = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            if (graph.IsEmpty) {
                return result;
            }
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> layerIndex = W3.ArrayMappers.CreateNodeMapper(new int[graph.Nodes.Count]);
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> onPath = W3.ArrayMappers.CreateNodeMapper(new bool[graph.Nodes.Count]);
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>[] layers = BfsLayerer.OXn1(graph, new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(start), 
                    layerIndex, directed ? zaldaNia.Analysis.TraversalDirection.Successor : zaldaNia.Analysis.TraversalDirection.Undirected, 
                    0);
            int endLayer = layerIndex[end];
            // Edges into end whose source is exactly one layer lower lie on a shortest route; with
            // end in layer 3, only in-edges from layer-2 sources are kept.
            for (zaldaNia.Layout.Graph.Edge inEdge = end.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked) {
                if (layerIndex[inEdge.Source] + 1 == layerIndex[inEdge.Target]) {
                    result[inEdge] = true;
                    onPath[inEdge.Source] = true;
                }
            }
            // Undirected: an out-edge of end also counts when its target is one layer lower, since
            // it can be walked backwards.
            if (!directed) {
                for (zaldaNia.Layout.Graph.Edge outEdge = end.FirstOutEdge; outEdge != null; outEdge = outEdge.Next) {
                    if (layerIndex[outEdge.Target] + 1 == layerIndex[outEdge.Source]) {
                        result[outEdge] = true;
                        onPath[outEdge.Target] = true;
                    }
                }
            }
            // Layers go from endLayer-1 down to 1; layer 0 is start's layer and needs no
            // expansion. Only nodes flagged in onPath are expanded, so nodes in the same layer
            // that do not lead to end add no edges.
            for (int layer = endLayer-1; layer > 0; layer--) {
                foreach (zaldaNia.Layout.Graph.Node node in layers[layer]) {
                    if (onPath[node]) {
                        for (zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge; inEdge != null; inEdge = inEdge.NextLinked) {
                            if (layerIndex[inEdge.Source] + 1 == layerIndex[inEdge.Target]) {
                                result[inEdge] = true;
                                onPath[inEdge.Source] = true;
                            }
                        }
                        if (!directed) {
                            for (zaldaNia.Layout.Graph.Edge outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next) {
                                if (layerIndex[outEdge.Target] + 1 == layerIndex[outEdge.Source]) {
                                    result[outEdge] = true;
                                    onPath[outEdge.Target] = true;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    /// <summary>
    /// Returns up to count start-to-end paths weighted by costDP: acyclic graphs and requests
    /// allowing repeated nodes go to KShortestPaths, and cyclic graphs needing simple paths go to
    /// EdgeStripeEnumerator.oXfC.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static System.Collections.Generic.IEnumerable<System.Collections.Generic.IList<zaldaNia.Layout.Graph.Edge>> BXkL([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> costDP, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node start, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node end, int count, bool simplePaths = true)
    {
      if (zaldaNia.Analysis.LayoutGraphAlgorithms.IsAcyclic(graph))
      {
        return new KShortestPaths().FindPaths(graph, costDP, start, end, count);
      }
      if (!simplePaths)
      {
        return new KShortestPaths().FindPaths(graph, costDP, start, end, count);     
      }
      return new EdgeStripeEnumerator().oXfC(graph, costDP, start, end, count);
    }
    /// <summary>
    /// Edge cost array with every entry 1, indexed by edge Index.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static double[] WXkm(
        [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            double[] costs = new double[graph.Edges.Count];
            ArrayOps.SetAll(costs, 1d);
            return costs;
    }
    /// <summary>
    /// Node sequence of the path ending at t, reading a pred array indexed by node Index through a
    /// delegate mapper; the walk itself is sXkE.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> NXkA([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node t, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge[] pred)
    {
      return sXkE(s, t, zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge>(delegate(zaldaNia.Layout.Graph.Node n)
            {
        return pred[n.Index];
      }, null));
    }
    /// <summary>
    /// Walks from t back along pred, pushing t and then each node reached through Opposite, until a
    /// node whose pred is null, which for the searches here is their start node. When t itself has
    /// no pred, t equal to s included, the list is empty.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> sXkE([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node t, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> pred)
    {
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> path = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
      zaldaNia.Layout.Graph.Edge edge = pred[t];
      if (edge != null)
      {
                path.Push(t);
        while
          (edge != null)
        {
                    t = edge.Opposite(t);
                    path.Push(t);
                    edge = pred[t];
        }    
      }
      return path;
    }
    /// <summary>
    /// Edge path ending at t, reading a pred array indexed by node Index; the walk is lXkY.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> uXk3(
      [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s,  [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node t, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge[] pred)
    {
      return lXkY(s, t, zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge>(delegate(zaldaNia.Layout.Graph.Node n)
            {
        return pred[n.Index];
      }, null));
    }
    /// <summary>
    /// Walks back from t pushing each pred edge and stepping to its other end until a null pred.
    /// Example: pred chain s, e1, a, e2, t pushes e2 and then e1; an unreached t gives an empty
    /// list.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> lXkY([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node t, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> pred)
    {
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> path = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
      zaldaNia.Layout.Graph.Edge edge = pred[t];
      while
        (edge != null)
      {
                path.Push(edge);
                t = edge.Opposite(t);
                edge = pred[t];
      }
      return path;
    }
    /// <summary>
    /// Edge cost array from a mapper, or all defaultValue when the mapper is null.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    internal static double[] jXk1([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> data, double defaultValue = 0d)
    {
      return ToArray<zaldaNia.Layout.Graph.Edge>(graph.Edges, data, defaultValue);
    }
    [zaldaNia.Annotations.NotNull]
    internal static double[] EXkl([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> data, double defaultValue = 0d)
    {
      return ToArray(graph.Nodes, data, defaultValue);
    }
    /// <summary>
    /// Values go in list order while the algorithms read them by item Index, so this relies on the
    /// list order matching Index. A defaultValue of 0 needs no fill because new arrays start at 0.
    /// </summary>
    [zaldaNia.Annotations.NotNull]
    private static double[] ToArray<TItem>([zaldaNia.Annotations.NotNull] System.Collections.Generic.IReadOnlyList<TItem> nodesOrEdgesOnly, zaldaNia.Utils.IMapper<TItem, double> data, double defaultValue) where TItem : zaldaNia.Layout.Graph.LayoutGraphItem
    {
      double[] array = new double[nodesOrEdgesOnly.Count];
      if (data != null)
      {
        int index = 0;
        foreach (TItem item in nodesOrEdgesOnly)
        {
                    array[index++] = data[item];
        }
      }
      else
      {
        if (defaultValue != 0.0)
        {
                    ArrayOps.SetAll(array, defaultValue);      
        }
      }
      return array;
    }
    /// <summary>
    /// Only sizes the array; each algorithm initialises the contents itself.
    /// </summary>
    private static double[] CreateDistanceArray(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
            return new double[graph.Nodes.Count];
    }
    private static zaldaNia.Layout.Graph.Edge[] CreatePredecessorArray(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            return new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
    }
    private static void CopyDistances(zaldaNia.Layout.Graph.LayoutGraph graph, double[] values, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> map)
    {
      CopyToMapper(graph.Nodes, values, map);
    }
    private static void CopyPredecessors(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge[] array,
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> map)
    {
      CopyToMapper(graph.Nodes, array, map);
    }
    /// <summary>
    /// Writes values[i] for the i-th item in enumeration order; a null map means the caller wants
    /// no copy.
    /// </summary>
    private static void CopyToMapper<TItem, TValue>(System.Collections.Generic.IEnumerable<TItem> items, TValue[] values, zaldaNia.Utils.IMapper<TItem, TValue> map)
    {
            if (map == null)
      {
                return;       
            }
      int index = 0;
      for (IEnumerator<TItem> enumerator = items.GetEnumerator(); enumerator.MoveNext();)
      {
                map[enumerator.Current] = values[index++];
      }
    }
    /// <summary>
    /// Collects nodes and edges on fewest-edge routes from start to the nodes flagged in targetMap,
    /// looking at most b edges away. A forward breadth-first pass gives each node a level (start 1,
    /// each hop one more, 0 unreached) and keeps edges stepping to the next level; a backward pass
    /// from the reached targets then keeps only what leads down level by level to start. a true
    /// follows edges forwards only; a false also uses in-edges forwards and out-edges backwards.
    /// Without targetMap the lists keep the forward result.
    /// </summary>
    public static void lXkG([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph,
            [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node start,
            [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> targetMap, bool a, int b,
                [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> pathEdges, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> pathNodes)
    {
      // Nothing is done for a null start, b below 1, or no output list at all.
      if (start == null || b < 1 || (pathEdges == null && pathNodes == null))
      {
                return;       
      }
      pathNodes?.Clear();
      pathEdges?.Clear();
      // Reached nodes go into pathNodes itself when given, otherwise into a private list.
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> reachedNodes = ((pathNodes != null) ? pathNodes : new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>());
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> levels = W3.ArrayMappers.CreateNodeMapper(new int[graph.Nodes.Count]);
      RingQueue<object> queue = new RingQueue<object>(graph.Nodes.Count + 1);
      // marker separates levels in the queue, which holds object so it can mix the marker with
      // nodes.
      object marker = new object();
      queue.Rge(start);
      queue.Rge(marker);
      levels[start] = 1;
      reachedNodes.Add(start);
      // level is the number given to nodes discovered from the level being expanded, one more than
      // that level.
      int level = 2;
      while
        (queue.PgO() > 1)
      {
                // At the marker a level is finished: the marker goes to the back via Rge(Ugu())
                // and the pass stops once the next level would exceed b. Example with b = 2: start
                // (1) finds level-2 nodes, they find level-3 nodes, then 3 > 2 ends it, so nodes
                // up to b edges from start are reached.
                if (queue.Top() == marker)
        {
                    queue.Rge(queue.Ugu());
                    if (level > b)
          {
                        break;
                    }
                    level++;
                }
                zaldaNia.Layout.Graph.Node node = (zaldaNia.Layout.Graph.Node)queue.Ugu();
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                        zaldaNia.Layout.Graph.Node target = edge.Target;

                        // An unreached neighbour gets level and its edge is kept; a neighbour
                        // already at level adds this edge as another shortest-route edge; lower
                        // levels add nothing.
                        int otherLevel = levels[target];
          if (otherLevel == 0)
          {
                            queue.Rge(target);
                            levels[target] = level;
                            if (pathEdges != null)
              {
                                pathEdges.Add(edge);
                            }
                            reachedNodes.Add(target);
                            continue;
                        }
          if (otherLevel == level && pathEdges != null)
          {
                            pathEdges.Add(edge);
                        }
                }
                if (!a)
        {
                    for  (
                        zaldaNia.Layout.Graph.Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
          {
                        zaldaNia.Layout.Graph.Node source = edge.Source;
                        int otherLevel = levels[source];
            if (otherLevel == 0)
            {
                                queue.Rge(source);
                                levels[source] = level;
                                if (pathEdges != null)
                {
                                    pathEdges.Add(edge);
                                }
                                reachedNodes.Add(source);
                                continue;
                            }
            if (otherLevel == level && pathEdges != null)
            {
                                pathEdges.Add(edge);
                            }
                    }
                }
            }
      // Without targetMap the forward result is final.
      if (targetMap == null)
      {
                return;       
      }
      queue.YgP();
      // This loop must finish before pathNodes is cleared below because reachedNodes can be that
      // same list. Reached targets get their level negated, marking them kept, and seed the
      // backward queue.
      foreach (zaldaNia.Layout.Graph.Node candidate in reachedNodes)
      {
                if (targetMap[candidate])
        {
                    levels[candidate] = -levels[candidate];
                    queue.Rge(candidate);
                }
      }
      pathNodes?.Clear();
      pathEdges?.Clear();
      while
        (!queue.Empty)
      {
                // nodeLevel is the positive level of a kept node; a neighbour exactly one level
                // lower is on a shortest route to it. Kept neighbours (negative level) only add
                // the edge; unkept ones are also kept and queued. Unreached neighbours (0) match
                // neither test.
                zaldaNia.Layout.Graph.Node node = (zaldaNia.Layout.Graph.Node)queue.Ugu();
                int nodeLevel = -levels[node];
                pathNodes?.Add(node);
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
        {
                    zaldaNia.Layout.Graph.Node source = edge.Source;
                    int otherLevel = levels[source];
                    if (otherLevel < 0 && -otherLevel + 1 == nodeLevel)
                    {
                        pathEdges?.Add(edge);
                        continue;
                    }
                    if (otherLevel > 0 && otherLevel + 1 == nodeLevel)
                    {
                        pathEdges?.Add(edge);
                        queue.Rge(source);
                        levels[source] = -otherLevel;
                    }
                }
                // With a true only in-edges lead back toward start, matching the forward pass.
                if (a)
        {
                    continue;
                }
                for
                    (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
        {
                    zaldaNia.Layout.Graph.Node target = edge.Target;
                    int otherLevel = levels[target];
                    if (otherLevel < 0 && -otherLevel + 1 == nodeLevel)
                    {
                        pathEdges?.Add(edge);
                        continue;
                    }
                    if (otherLevel <= 0 || otherLevel + 1 != nodeLevel)
                    {
                        continue;
                    }
                    pathEdges?.Add(edge);
                    queue.Rge(target);
                    levels[target] = -otherLevel;
                }
            }    }
        /// <summary>
        /// Runs kXkS on a StructureGraphCopy so its temporary edges, reversals and hiding happen on
        /// the copy, with costDP values carried over by CopyDataFromOriginal, then maps both edge
        /// paths back to original edges. Returns null when kXkS finds no pair of routes.
        /// </summary>
        internal static System.Collections.Generic.List<zaldaNia.Layout.Graph.Edge>[]
        MXkQ([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph,
                [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source,
                [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node target, bool directed,
                [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> costDP)
        {
            StructureGraphCopy copier = new StructureGraphCopy(graph);
            zaldaNia.Layout.Graph.LayoutGraph copy = copier.GetGraph();
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> costs = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
            copier.CopyDataFromOriginal(copy.Edges, costDP, costs);
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>[] paths = kXkS(copy, copier.GetCopy(source), copier.GetCopy(target), directed, costs);
            if (paths == null)
      {
                return null;       
      }
      return new List<zaldaNia.Layout.Graph.Edge>[2]
            {
                copier.GetOriginalEdges(paths[0]).ToList(),
                copier.GetOriginalEdges(paths[1]).ToList()
            };
        }
    /// <summary>
    /// Two source-target paths with no shared edge, by the two-search method known as Suurballe's
    /// algorithm: a first shortest path, reduced costs from its distances, that path reversed, a
    /// second search, then splicing both at edges they share in opposite directions. Returns null
    /// when either search misses target; the graph is restored in every case.
    /// </summary>
    internal static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>[]
        kXkS([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph,
            [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source,
            [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node target, bool directed,
            [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> costs) {
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversedEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> adjustedCosts = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> originalEdges = null;

      // Undirected input becomes directed by adding, for each edge, a reversed twin with the same
      // cost; originalEdges maps twins back so BuildPath reports input edges. remaining is taken
      // before any twin exists and bounds the loop to that many steps.
      if (!directed)
      {
        originalEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<zaldaNia.Layout.Graph.Edge>();
        int remaining = graph.Edges.Count;
        zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = graph.Create_Edge_Cursor();
        while (remaining > 0) {
          zaldaNia.Layout.Graph.Edge edge = cursor.Current;
          adjustedCosts[edge] = costs[edge];
          zaldaNia.Layout.Graph.Edge reversed = graph.CreateEdge(edge.Target, edge.Source, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
          originalEdges[reversed] = edge;
          reversedEdges.Add(reversed);
          adjustedCosts[reversed] = costs[edge];
          cursor.Next();
          remaining--;
        }
        // costs now covers the twins as well; adjustedCosts starts empty again for the reduced
        // costs.
        costs = adjustedCosts;
        adjustedCosts = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
      }
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> firstDist = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, double>();
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> firstPred = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge>();
      // First shortest path, always directed, through XXk5 and so through ComputeShortestPaths.
      XXk5(graph, source, true, costs, firstDist, firstPred);
      // Only the twins exist as changes at this point, so removing them restores the graph.
      if (firstPred[target] == null)
      {
        IEnumerator<zaldaNia.Layout.Graph.Edge> enumerator = reversedEdges.GetEnumerator();
        while (enumerator.MoveNext())
        {
          zaldaNia.Layout.Graph.Edge edge = enumerator.Current;
          graph.Remove(edge);
        }
        return null;
      }
      zaldaNia.Layout.Graph.LayoutGraphHider hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
      // Reduced cost c - d(target) + d(source) is nonnegative between reached nodes and 0 along
      // shortest-path edges. Example: d(u) = 2, d(v) = 5, cost 3 gives 0; cost 4 gives 1. Edges
      // into source are hidden so the second search cannot enter source again.
      foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
      {
                double sourceDist = firstDist[edge.Source];
        double targetDist = firstDist[edge.Target];
        adjustedCosts[edge] = costs[edge] - targetDist + sourceDist;
        if (edge.Target == source) {
          hider.Hide(edge);
        }
      }
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> usage = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
      // The first path is reversed in place; its edges have reduced cost 0, so the reversed edges
      // keep a valid nonnegative cost. usage 1 marks first-path edges.
      foreach (zaldaNia.Layout.Graph.Edge edge in lXkY(source, target, firstPred))
      {
                GraphPathHelpers.ReverseEdge(graph, edge);
        usage[edge] = 1;
      }

      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> secondPred = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge>();
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> secondDist = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, double>();
      XXk5(graph, source, true, adjustedCosts, secondDist, secondPred);
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>[] result = null;

      if (secondPred[target] != null)
      {
        // Second-path edges that carry usage 1 are first-path edges walked backwards; usage 2
        // marks this overlap, which BuildPath cuts out by swapping pred maps there.
        foreach (zaldaNia.Layout.Graph.Edge edge in lXkY(source, target, secondPred))
        {
                    if (usage[edge] == 1)
          {
                        usage[edge] = 2;
                    }
                }
        // The two BuildPath calls start from opposite maps, so each yields one of the two spliced
        // paths.
        result = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>[]
                {
                    BuildPath(source, target, secondPred, firstPred, usage, originalEdges),
                    BuildPath(source, target, firstPred, secondPred, usage, originalEdges)
                };
      }
      // Restore: unhide, reverse every first-path edge back (usage not 0), then remove the twins.
      hider.UnhideAll();

      foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
      {
                if (usage[edge] != 0)
        {
                    GraphPathHelpers.ReverseEdge(graph, edge);
                }
      }

      foreach (zaldaNia.Layout.Graph.Edge edge in reversedEdges)
      {
                graph.Remove(edge);
      }

      return result;
    }
    /// <summary>
    /// Walks from end toward start with predMap, pushing the original edge for each step; when
    /// predMap's edge at the current node has usage 2, the maps are swapped and the other map's
    /// pred is used, which cuts out the shared part and splices the two search trees.
    /// </summary>
    private static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> BuildPath(zaldaNia.Layout.Graph.Node start, zaldaNia.Layout.Graph.Node end,
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> predMap, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> predMapAlt, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> usage, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> origEdgeDP)
    {
      zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> path = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
      zaldaNia.Layout.Graph.Edge edge = predMap[end];
      path.Push(OriginalEdge(edge, origEdgeDP));
      zaldaNia.Layout.Graph.Node node = edge.Opposite(end);
      while (node != start)
      {
        edge = predMap[node];
        if (usage[edge] == 2)
        {
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge> swap = predMap;
          predMap = predMapAlt;
          predMapAlt = swap;
          edge = predMap[node];
        }
        path.Push(OriginalEdge(edge, origEdgeDP));
        node = edge.Opposite(node);
      }
      return path;
    }
    /// <summary>
    /// Maps a twin made in kXkS back to its input edge; edges without an entry, or any edge when
    /// the mapper is null, map to themselves.
    /// </summary>
    private static zaldaNia.Layout.Graph.Edge OriginalEdge(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> edgeDP)
    {
      zaldaNia.Layout.Graph.Edge original = ((edgeDP != null) ? edgeDP[edge] : null);
      if (original == null)
      {
        original = edge;
      }
      return original;
    }
  }
}

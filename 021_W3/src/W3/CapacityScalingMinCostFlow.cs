/*
 * Computes a minimum cost flow for integer lower and upper edge bounds, node supplies and costs
 * that may be negative, using capacity scaling with successive shortest paths. eX9a copies the
 * input maps into arrays through InitializeData and links every other node to the first node with
 * costly, unbounded artificial edges. It removes lower bounds and negative costs by sending that
 * flow up front, then in phases of halving delta pushes at least delta units along paths found by
 * FindAugmentingPath, whose Dijkstra search also updates the shared potentials. Afterwards it
 * restores the graph, rejects any result that uses artificial edges, writes flows and shifted
 * potentials, and can verify optimality with HasNoNegativeCycle.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
    ///<summary>Computes a minimum cost flow with a capacity scaling successive shortest path algorithm.</summary>
    sealed class CapacityScalingMinCostFlow
    {
        /// <summary>
        /// Graph being solved; during eX9a it temporarily carries the artificial edges and has its
        /// negative-cost edges reversed.
        /// </summary>
        private zaldaNia.Layout.Graph.LayoutGraph flowGraph;
        /// <summary>
        /// Per-edge copies of the inputs, indexed by Edge.Index and filled by InitializeData; these
        /// arrays are sized before the artificial edges exist.
        /// </summary>
        private int[] lowerCapacities;
        private int[] upperCapacities;
        /// <summary>
        /// Costs keep their original signs; eX9a uses them for the returned total and
        /// HasNoNegativeCycle uses them for its check.
        /// </summary>
        private int[] costs;
        /// <summary>
        /// Node supplies as given; eX9a seeds its excess values from them, so positive means flow
        /// to send and negative means flow to receive.
        /// </summary>
        private int[] supplies;
        /// <summary>
        /// Scratch distances shared by FindAugmentingPath and HasNoNegativeCycle, where
        /// int.MaxValue marks a node that has not been reached.
        /// </summary>
        private int[] distances;
        /// <summary>
        /// Node potentials; the reduced cost of a residual arc u to v is its cost plus potential(u)
        /// minus potential(v).
        /// </summary>
        private int[] potentials;
        /// <summary>
        /// Flow per edge, artificial edges included; on a reversed negative-cost edge it counts the
        /// units taken back from the saturated original until the reversal is undone.
        /// </summary>
        private int[] flow;
        private int edgeCount;
        private int nodeCount;
        /// <summary>
        /// Finite replacement for int.MaxValue upper bounds, computed from the positive supplies in
        /// InitializeData.
        /// </summary>
        private int infiniteCapacity;
        /// <summary>
        /// Per-run counters and elapsed time, reset by Start and turned into text by ToString.
        /// </summary>
        private class Statistics
        {
            private string time;
            private readonly LayoutStopwatch timer;
            internal int Scalings;
            internal int Augmentations;
            internal int ExtractMins;
            internal Statistics()
            {
                timer = new LayoutStopwatch();
            }
            /// <summary>
            /// Zeroes the counters and restarts the timer, so each solve reports only its own work.
            /// </summary>
            public void Start()
            {
                Scalings = 0;
                Augmentations = 0;
                ExtractMins = 0;
                time = "0";
                timer.Start();
                timer.Restart();
            }
            public void Stop()
            {
                time = timer.ToString();
            }
            public override string ToString()
            {
                return "\nMinCostFlow-Statistics:\n   Time: " + time + "\n   Scalings: " + Scalings.ToString() + "\n   Augmentations : " + Augmentations.ToString() + "\n   ExtractMins: " + ExtractMins.ToString();
            }
        }
        private readonly CapacityScalingMinCostFlow.Statistics statistics;
        /// <summary>
        /// Set through eX9F; when true, eX9a runs a Bellman-Ford negative cycle search over the
        /// final residual network before returning.
        /// </summary>
        private bool checkOptimality;
        private INodeIntPriorityQueue heap;
        /// <summary>
        /// Cleared once a caller supplies a queue through gX9I, so InitializeData no longer
        /// replaces it with a new NodeBucketQueue.
        /// </summary>
        private bool createHeap;
        public CapacityScalingMinCostFlow()
        {
            statistics = new CapacityScalingMinCostFlow.Statistics();
            checkOptimality = false;
            createHeap = true;
        }
        public string jX9h()
        {
            return statistics.ToString();
        }
        public void eX9F(bool value)
        {
            checkOptimality = value;
        }
        /// <summary>
        /// The supplied queue is kept for every later solve, because createHeap stays false from
        /// here on.
        /// </summary>
        public void gX9I(INodeIntPriorityQueue value)
        {
            createHeap = false;
            heap = value;
        }
        /// <summary>
        /// Solves the problem and returns the total cost, the sum of flow times original cost. It
        /// writes each edge's flow to flowEM and, when dualsNM is given, the potentials shifted so
        /// the smallest is zero. It throws when costs could overflow, when the artificial edges
        /// still carry flow, or when the optional check finds a negative cycle.
        /// </summary>
        public int eX9a([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> lCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> uCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> cost0DP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> supplyDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> dualsNM)
        {
            statistics.Start();
            InitializeData(graph, lCapDP, uCapDP, cost0DP, supplyDP);
            int maxLength = 0;
            int maxSupply = 0;
            foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
            {
                int edgeId = edge.Index;
                var rc = System.Math.Abs(costs[edgeId]);
                if (rc > maxLength)
                {
                    maxLength = rc;
                }
                if (upperCapacities[edgeId] > maxSupply)
                {
                    maxSupply = upperCapacities[edgeId];
                }
            }
            // The artificial edge cost is maxLength times nodeCount, so it must fit in an int
            // before the multiplication.
            if (int.MaxValue / nodeCount < maxLength)
            {
                throw new System.Exception("MinCostFlow Error: maxPathCost overflow!");
            }
            // Any path of at most n−1 original edges costs at most (n−1)·maxLength in absolute
            // value, so each artificial edge costs more than such a path.
            maxLength *= nodeCount;
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> artificialEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            // No node is added: the first node serves as the hub, and every other node gets one
            // edge to it and one edge from it.
            zaldaNia.Layout.Graph.Node artificialNode = flowGraph.Nodes.First;
            foreach (zaldaNia.Layout.Graph.Node node in flowGraph.Nodes)
            {
                if (node != artificialNode)
                {
                    artificialEdges.Add(flowGraph.CreateEdge(node, artificialNode, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After));
                    artificialEdges.Add(flowGraph.CreateEdge(artificialNode, node, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After));
                }
            }
            // ! artificial Edges created
            edgeCount = flowGraph.Edges.Count;
            // node potentials
            potentials = new int[nodeCount];
            flow = new int[edgeCount];
            // Excess per node: positive means flow still to send, negative means flow still to
            // receive.
            int[] excessValues = new int[nodeCount];
            zaldaNia.Layout.Graph.Edge[] predecessors = new zaldaNia.Layout.Graph.Edge[nodeCount];
            // Working capacity is the upper bound minus the lower bound, and the residual is that
            // capacity minus the current flow.
            int[] capacities = new int[edgeCount];
            int[] edgeCosts = new int[edgeCount];
            int[] residuals = new int[edgeCount];
            foreach (zaldaNia.Layout.Graph.Node node in flowGraph.Nodes)
            {
                int nodeId = node.Index;
                int s = supplies[nodeId];
                int sd = System.Math.Abs(s);
                if (sd > maxSupply)
                {
                    maxSupply = sd;
                }
                // maxSupply ends as the largest of all upper bounds and all absolute supplies,
                // which sets the first scaling step.
                excessValues[nodeId] = s;
            }
            foreach (zaldaNia.Layout.Graph.Edge artificialEdge in artificialEdges)
            {
                int id = artificialEdge.Index;
                // int.MaxValue capacity marks an artificial edge; the next loop uses this mark to
                // tell artificial edges from original ones.
                capacities[id] = int.MaxValue;
                edgeCosts[id] = maxLength;
                residuals[id] = int.MaxValue;
            }
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversedEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            // ! initializing artificial structures
            foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
            {
                int id = edge.Index;
                int s = edge.Source.Index;
                int t = edge.Target.Index;
                if (capacities[id] != int.MaxValue)
                { // non artificial edge found
                    capacities[id] = upperCapacities[id];
                    edgeCosts[id] = costs[id];
                    int lbnd = lowerCapacities[id];
                    // The lower bound is sent at once. For example, bounds 2..5 on s to t give
                    // excess[s] −2, excess[t] +2 and a working capacity of 3.
                    if (lbnd != 0)
                    {
                        excessValues[s] -= lbnd;
                        excessValues[t] += lbnd;
                        capacities[id] -= lbnd;
                    }
                    residuals[id] = capacities[id];
                    // A negative-cost edge is treated as saturated and reversed with the positive
                    // cost. For example, cost −4 and capacity 3 give excess[s] −3 and excess[t]
                    // +3, then an edge t to s with cost 4 and flow 0.
                    if (edgeCosts[id] < 0)
                    {
                        reversedEdges.Add(edge);
                        excessValues[s] -= capacities[id];
                        excessValues[t] += capacities[id];
                        edgeCosts[id] = -edgeCosts[id];
                        flowGraph.ChangeEdge(edge, edge.Target, edge.Source, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                    }
                }
            }
            // delta becomes the first power of two above maxSupply·m/n². For example, 10·20/16 =
            // 12 gives 1, 2, 4, 8, 16, so delta is 16. A result of 0 leaves delta at 1.
            int delta = 1;
            maxSupply = (maxSupply * edgeCount) / (nodeCount * nodeCount);
            for (; maxSupply >= delta; delta *= 2)
            {
                ;
            }
            // The abort controller is checked before each augmentation, so a long run can be
            // cancelled between paths.
            zaldaNia.Layout.Graph.LayoutAbortController abortController = graph.Context.LayoutAbortController;
            // Each phase halves delta, and the last phase runs with delta 1, so every excess of at
            // least 1 gets processed in that final phase.
            for (; delta > 0; delta /= 2)
            {
                statistics.Scalings++;
                // saturate all edges with negative reduced cost
                foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
                {
                    int id = edge.Index;
                    int s = edge.Source.Index;
                    int t = edge.Target.Index;
                    // A negative c makes the forward arc profitable, and a positive c makes the
                    // backward arc profitable. Only arcs carrying at least delta units are fixed,
                    // which restores delta-optimality for this phase.
                    int c = edgeCosts[id] + potentials[s] - potentials[t];
                    if (residuals[id] >= delta && c < 0)
                    {
                        excessValues[t] += residuals[id];
                        excessValues[s] -= residuals[id];
                        flow[id] = capacities[id];
                        residuals[id] = 0;
                    }
                    else if (flow[id] >= delta && c > 0)
                    {
                        excessValues[s] += flow[id];
                        excessValues[t] -= flow[id];
                        flow[id] = 0;
                        residuals[id] = capacities[id];
                    }
                }
                // process active nodes
                foreach (zaldaNia.Layout.Graph.Node current in flowGraph.Nodes)
                {
                    int node = current.Index;
                    while (excessValues[node] >= delta)
                    {
                        abortController.Check();
                        statistics.Augmentations++;
                        // Returns null when no deficit node is reachable over arcs of at least
                        // delta capacity; the node's remaining excess then waits for a smaller
                        // delta.
                        zaldaNia.Layout.Graph.Node nextExcessNode = FindAugmentingPath(current, delta, edgeCosts, residuals, flow, excessValues, predecessors);
                        if (nextExcessNode == null)
                        {
                            break;
                        }
                        int nextId = nextExcessNode.Index;
                        // determine minimal slack in path
                        int ds = excessValues[node];
                        zaldaNia.Layout.Graph.Node n = nextExcessNode;
                        while (n != current)
                        {
                            var lep = predecessors[n.Index];
                            var lid = lep.Index;
                            int slack;
                            // If the walk arrived through the edge's target, the edge was used
                            // forward and its residual limits the push. Otherwise it was used
                            // backward, and its flow limits the push.
                            if (n == lep.Target)
                            {
                                slack = residuals[lid];
                                n = lep.Source;
                            }
                            else
                            {
                                slack = flow[lid];
                                n = lep.Target;
                            }
                            if (slack < ds)
                            {
                                ds = slack;
                            }
                        }
                        // The push is also capped by the deficit of the end node, so that node's
                        // excess can reach zero but not turn positive.
                        if (ds > -excessValues[nextId])
                        {
                            ds = -excessValues[nextId];
                        }
                        // push flow along path edges
                        n = nextExcessNode;
                        while (n != current)
                        {
                            var lep = predecessors[n.Index];
                            var lid = lep.Index;
                            if (n == lep.Target)
                            {
                                flow[lid] += ds;
                                residuals[lid] -= ds;
                                n = lep.Source;
                            }
                            else
                            {
                                flow[lid] -= ds;
                                residuals[lid] += ds;
                                n = lep.Target;
                            }
                        }
                        excessValues[node] -= ds;
                        excessValues[nextId] += ds;
                    }
                }
            }
            // ! restore reversed edges
            foreach (var reversedEdge in reversedEdges)
            {
                var edge = reversedEdge;
                var id = edge.Index;
                flow[id] = capacities[id] - flow[id];
                flowGraph.ChangeEdge(edge, edge.Target, edge.Source, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
            }
            // ! check for feasibility
            var feasible = true;
            foreach (var artificialEdge in artificialEdges)
            {
                var edge = artificialEdge;
                if (flow[edge.Index] != 0)
                {
                    feasible = false;
                }
            }
            // The artificial edges are removed before the exception below, so the caller's graph
            // has its original edges again either way.
            foreach (var artificialEdge in artificialEdges)
            {
                var edge = artificialEdge;
                flowGraph.Remove(edge);
            }
            if (!feasible)
            {
                throw new System.Exception("MinCostFlow Error: no feasible flow found!");
            }
            // ! determine flow values
            int overallCost = 0;
            // Adds the lower bound back to get the real flow, and prices it with the original,
            // possibly negative, cost.
            foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
            {
                int edgeId = edge.Index;
                flow[edgeId] += lowerCapacities[edgeId];
                overallCost += flow[edgeId] * costs[edgeId];
                flowEM[edge] = flow[edgeId];
            }
            // ! determine node potentials
            int minPotential = int.MaxValue;
            for (int i = 0; i < nodeCount; i++)
            {
                if (potentials[i] < minPotential)
                {
                    minPotential = potentials[i];
                }
            }
            if (dualsNM != null)
            {
                foreach (var dualNode in flowGraph.Nodes)
                {
                    var node = dualNode;
                    dualsNM[node] = potentials[node.Index] - minPotential;
                }
            }
            if (checkOptimality)
            {
                int[] states = new int[nodeCount];
                for (int nodeId = 0; nodeId < nodeCount; nodeId++)
                {
                    if (states[nodeId] == 0)
                    {
                        // A node whose state was set by an earlier search is skipped, because that
                        // search already covered it.
                        if (!HasNoNegativeCycle(nodeId, states))
                        {
                            throw new System.Exception("MinCostFlow check Error: found negative cost cycle!");
                        }
                    }
                }
            }
            statistics.Stop();
            return overallCost;
        }
        /// <summary>
        /// Same as eX9a, but passes a newly created edge map as the lower-bound map and disposes of
        /// it after the solve.
        /// </summary>
        public int MX99([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> uCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> cost0DP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> supplyDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> dualsNM)
        {
            IMapper<zaldaNia.Layout.Graph.Edge, int> lCapDP = graph.CreateEdgeDataMap<int>();
            int res = eX9a(graph, lCapDP, uCapDP, cost0DP, supplyDP, flowEM, dualsNM);
            graph.DisposeDataMap<int>(lCapDP);
            return res;
        }
        /// <summary>
        /// First finds the maximum s-t flow value with PushRelabelMaxFlow, which also writes
        /// flowEM. It then asks for that much flow from s to t at minimum cost, and that solve
        /// rewrites flowEM for every edge.
        /// </summary>
        public int WX9c([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node t, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> uCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> cost0DP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> dualsNM)
        {
            PushRelabelMaxFlow maxFlow = new PushRelabelMaxFlow();
            int maxflowval = maxFlow.KX9L(graph, s, t, uCapDP, flowEM);
            IMapper<zaldaNia.Layout.Graph.Node, int> supplyDP = graph.CreateNodeDataMap<int>();
            supplyDP[s] = maxflowval;
            supplyDP[t] = -maxflowval;
            int res = MX99(graph, uCapDP, cost0DP, supplyDP, flowEM, dualsNM);
            graph.DisposeDataMap<int>(supplyDP);
            return res;
        }
        /// <summary>
        /// Copies the maps into arrays and validates the bounds: negative bounds, a lower bound
        /// above its upper bound, and an infinite lower bound are rejected.
        /// </summary>
        private void InitializeData(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> lowerCapacityMap, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> upperCapacityMap, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> costMap, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> supplyMap)
        {
            flowGraph = graph;
            edgeCount = flowGraph.Edges.Count;
            nodeCount = flowGraph.Nodes.Count;
            lowerCapacities = new int[edgeCount];
            upperCapacities = new int[edgeCount];
            costs = new int[edgeCount];
            supplies = new int[nodeCount];
            distances = new int[nodeCount];
            if (createHeap)
            {
                heap = new NodeBucketQueue(flowGraph);
            }
            // One more than the total positive supply; supplies 3, 5 and −8 give 9, which then
            // stands for every int.MaxValue upper bound.
            infiniteCapacity = 1;
            foreach (zaldaNia.Layout.Graph.Node node in flowGraph.Nodes)
            {
                int id = node.Index;
                supplies[id] = supplyMap[node];
                if (supplies[id] > 0)
                {
                    infiniteCapacity += supplies[id];
                }
            }
            foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
            {
                int id = edge.Index;
                costs[id] = costMap[edge];
                // Without a lower-bound map, the freshly allocated array leaves every lower bound
                // at 0.
                if (lowerCapacityMap != null)
                {
                    lowerCapacities[id] = lowerCapacityMap[edge];
                }
                upperCapacities[id] = upperCapacityMap[edge];
                if (lowerCapacities[id] < 0 || upperCapacities[id] < 0)
                {
                    throw new System.ArgumentException("found negative capacity");
                }
                if (lowerCapacities[id] > upperCapacities[id])
                {
                    throw new System.ArgumentException("found lCap > uCap");
                }
                if (upperCapacities[id] == int.MaxValue)
                {
                    upperCapacities[id] = infiniteCapacity;
                    if (lowerCapacities[id] == int.MaxValue)
                    {
                        throw new System.ArgumentException("found infinite lCap");
                    }
                }
            }
        }
        /// <summary>
        /// Runs Dijkstra from start over residual arcs of at least delta capacity, using reduced
        /// costs. It stops at the first node taken from the heap whose excess is at most −delta.
        /// predecessors then records the path edge of each reached node, and potentials are updated
        /// for the nodes taken from the heap.
        /// </summary>
        private zaldaNia.Layout.Graph.Node FindAugmentingPath(zaldaNia.Layout.Graph.Node start, int delta, int[] edgeCosts, int[] residuals, int[] flows, int[] excessValues, zaldaNia.Layout.Graph.Edge[] predecessors)
        {
            heap.Clear();
            for (int i = 0; i < nodeCount; i++)
            {
                distances[i] = int.MaxValue;
            }
            zaldaNia.Layout.Graph.Node found = null;
            System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> visited = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>(200);
            distances[start.Index] = 0;
            heap.Add(start, 0);
            while (!heap.Empty)
            {
                statistics.ExtractMins++;
                zaldaNia.Layout.Graph.Node node = heap.yNre();
                int nodeId = node.Index;
                visited.Add(node);
                // The search ends at the first deficit node taken from the heap, and nodes not yet
                // taken keep their old potentials.
                if (excessValues[nodeId] <= -delta)
                {
                    found = node;
                    break;
                }
                // Adding the node's potential here and subtracting the neighbour's below turns
                // distance plus arc cost into the reduced-cost distance.
                int baseDistance = distances[nodeId] + potentials[nodeId];
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    int edgeId = edge.Index;
                    if (residuals[edgeId] >= delta)
                    {
                        zaldaNia.Layout.Graph.Node neighbor = edge.Target;
                        int neighborId = neighbor.Index;
                        int distance = (baseDistance - potentials[neighborId]) + edgeCosts[edgeId];
                        if (distance < distances[neighborId])
                        {
                            // A node first reached is added to the heap; a node already queued
                            // goes through gNrR with its smaller distance.
                            if (distances[neighborId] == int.MaxValue)
                            {
                                heap.Add(neighbor, distance);
                            }
                            else
                            {
                                heap.gNrR(neighbor, distance);
                            }
                            distances[neighborId] = distance;
                            predecessors[neighborId] = edge;
                        }
                    }
                }
                // Backward arcs come from in-edges that carry at least delta flow; following one
                // against its direction costs the negated edge cost.
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    int edgeId = edge.Index;
                    if (flows[edgeId] >= delta)
                    {
                        zaldaNia.Layout.Graph.Node neighbor = edge.Source;
                        int neighborId = neighbor.Index;
                        int distance = (baseDistance - potentials[neighborId]) - edgeCosts[edgeId];
                        if (distance < distances[neighborId])
                        {
                            if (distances[neighborId] == int.MaxValue)
                            {
                                heap.Add(neighbor, distance);
                            }
                            else
                            {
                                heap.gNrR(neighbor, distance);
                            }
                            distances[neighborId] = distance;
                            predecessors[neighborId] = edge;
                        }
                    }
                }
            }
            // Each node taken from the heap gets its distance minus the found node's distance
            // added to its potential. For example, if the found node has distance 7, a node at 3
            // loses 4 and the found node is unchanged.
            if (found != null)
            {
                int foundDistance = distances[found.Index];
                for (int q = 0; q < visited.Count; q++)
                {
                    int visitedId = visited[q].Index;
                    potentials[visitedId] += distances[visitedId] - foundDistance;
                }
            }
            return found;
        }
        /// <summary>
        /// Runs Bellman-Ford from start over the residual network of the final flow with original
        /// costs and bounds. It marks every improved node in states and returns false if a further
        /// relaxation is still possible after nodeCount passes.
        /// </summary>
        private bool HasNoNegativeCycle(int start, int[] states)
        {
            for (int i = 0; i < nodeCount; i++)
            {
                distances[i] = int.MaxValue;
            }
            distances[start] = 0;
            states[start] = 1;
            // This makes nodeCount full passes over all edges, which is enough to settle every
            // shortest path that has no negative cycle.
            for (int c = 0; c <= flowGraph.Nodes.Count - 1; c++)
            {
                foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
                {
                    int id = edge.Index;
                    int s = edge.Source.Index;
                    int t = edge.Target.Index;
                    int h;
                    // A forward residual edge exists while flow is below the upper bound; a
                    // backward one exists while flow is above the lower bound and costs the negated cost.
                    if (flow[id] < upperCapacities[id] && distances[s] != int.MaxValue)
                    {
                        h = distances[s] + costs[id];
                        if (distances[t] > h)
                        {
                            distances[t] = h;
                            states[t] = 1;
                        }
                    }
                    if (flow[id] > lowerCapacities[id] && distances[t] != int.MaxValue)
                    {
                        h = distances[t] - costs[id];
                        if (distances[s] > h)
                        {
                            distances[s] = h;
                            states[s] = 1;
                        }
                    }
                }
            }
            // After the passes, an arc that can still lower a distance lies on or leads from a
            // negative cycle reachable from start.
            foreach (zaldaNia.Layout.Graph.Edge edge in flowGraph.Edges)
            {
                int id = edge.Index;
                int s = edge.Source.Index;
                int t = edge.Target.Index;
                if (distances[s] != int.MaxValue)
                {
                    if (flow[id] < upperCapacities[id] && distances[t] > (distances[s] + costs[id]))
                    {
                        return false;
                    }
                }
                if (distances[t] != int.MaxValue)
                {
                    if (flow[id] > lowerCapacities[id] && distances[s] > (distances[t] - costs[id]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}

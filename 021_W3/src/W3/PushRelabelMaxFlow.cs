/*
 * Computes a maximum flow value between a source and a sink with a two-phase push-relabel method.
 * In phase 1 it moves excess toward the sink using sink-distance labels, and in phase 2 it returns
 * the rest toward the source. Initialize saturates the source's out-edges and labels nodes through
 * ComputeSinkDistances. KX9L then discharges active nodes taken from the bucket queue, with gap
 * relabelling in phase 1 and a global relabel after a set number of edge inspections.
 * ComputeSourceDistances relabels for phase 2. Capacities of int.MaxValue become a large finite
 * value, and flows equal to that value are reported as int.MaxValue.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
    ///<summary>Computes a maximum flow between two nodes with a push-relabel algorithm that uses global relabeling and gap detection.</summary>
    sealed class PushRelabelMaxFlow
    {
        /// <summary>
        /// Nodes and edges indexed by Index, so the final loop can write flowMap by edge position.
        /// </summary>
        private zaldaNia.Layout.Graph.Node[] nodes;
        private zaldaNia.Layout.Graph.Edge[] edges;
        /// <summary>
        /// Height labels: 0 at the sink, below nodeCount for nodes that reach the sink in phase 1,
        /// and from nodeCount up to maxLabel once phase 2 starts.
        /// </summary>
        private int[] labels;
        /// <summary>
        /// Excess per node; the source goes negative by what it sent out, and the sink's excess is
        /// the flow value returned.
        /// </summary>
        private int[] excess;
        private int[] flow;
        private int[] capacity;
        /// <summary>
        /// Number of nodes per label below nodeCount, used in phase 1 to notice when a relabel
        /// empties a label.
        /// </summary>
        private int[] labelCounts;
        private int nodeCount;
        private int edgeCount;
        private zaldaNia.Layout.Graph.Node source;
        private zaldaNia.Layout.Graph.Node sink;
        /// <summary>
        /// 1 while excess is pushed toward the sink, 2 once leftover excess is returned to the
        /// source.
        /// </summary>
        private int phase;
        private int maxLabel;
        /// <summary>
        /// Finite value used for int.MaxValue capacities, computed in Initialize only when such
        /// capacities exist.
        /// </summary>
        private int infiniteCapacity;
        private IBucketQueue queue;
        private bool createQueue;
        /// <summary>
        /// Nodes that could not reach the sink when phase 2 began; each phase 2 global relabel
        /// resets them to maxLabel before relabelling from the source.
        /// </summary>
        private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> sinkUnreachable;
        /// <summary>
        /// Work stack for the label searches and gap propagation; each of these loops runs until
        /// the stack is empty.
        /// </summary>
        private zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> stack;
        private readonly PushRelabelMaxFlow.Statistics statistics;
        private bool hasInfiniteCapacity;
        /// <summary>
        /// A global relabel is done once the inspection count passes nextGlobalRelabel, which then
        /// moves forward by globalRelabelStep, that is globalRelabelFactor times the edge count.
        /// </summary>
        private int globalRelabelStep;
        private int nextGlobalRelabel;
        private int globalRelabelFactor;
        internal class Statistics
        {
            private string time;
            private readonly LayoutStopwatch timer;
            internal int Relabels;
            internal int Pushes;
            internal int Inspections;
            internal int GlobalRelabels;
            internal int Gaps;
            internal Statistics()
            {
                timer = new LayoutStopwatch();
            }
            /// <summary>
            /// Resets every counter and restarts the timer, so each run reports only its own work.
            /// </summary>
            public void Start()
            {
                Relabels = 0;
                Pushes = 0;
                Inspections = 0;
                GlobalRelabels = 0;
                Gaps = 0;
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
                return "\nMaxFlow-Statistics:\n   Time: " + time + "\n   Pushes: " + Pushes.ToString() + "\n   Inspections: " + Inspections.ToString() + "\n   Relabels: " + Relabels.ToString() + "\n   GlobalRelabels: " + GlobalRelabels.ToString() + "\n   Gaps: " + Gaps.ToString();
            }
        }
        /// <summary>
        /// The default global relabel factor is 5, so a global relabel happens about every 5·m edge
        /// inspections.
        /// </summary>
        public PushRelabelMaxFlow()
        {
            IX9l(5);
            statistics = new PushRelabelMaxFlow.Statistics();
            createQueue = true;
        }
        public string PX93()
        {
            return statistics.ToString();
        }
        /// <summary>
        /// yX91 and IX9l read and set the factor; Initialize reads it when each run starts.
        /// </summary>
        public int yX91()
        {
            return globalRelabelFactor;
        }
        public void IX9l(int value)
        {
            globalRelabelFactor = value;
        }
        /// <summary>
        /// A queue supplied here is kept for later runs, because createQueue stays false.
        /// </summary>
        internal void eX9N(IBucketQueue value)
        {
            createQueue = false;
            queue = value;
        }
        /// <summary>
        /// Returns the maximum flow from sourceNode to sinkNode and writes each edge's flow to
        /// flowMap. It throws when source and sink are the same node, and returns 0 at once, before
        /// writing any flowMap value, if the source has no out-edges or the sink has no in-edges.
        /// </summary>
        public int KX9L(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node sourceNode, zaldaNia.Layout.Graph.Node sinkNode, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> capacityMap, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowMap)
        {
            statistics.Start();
            if (sinkNode == sourceNode)
            {
                throw new System.ArgumentException("source == sink");
            }
            if (sourceNode.OutDegree == 0 || sinkNode.InDegree == 0)
            {
                statistics.Stop();
                return 0;
            }
            Initialize(graph, sourceNode, sinkNode, capacityMap);
            for (;;)
            {
                // An empty queue in phase 1 triggers a full relabel and the switch to phase 2; an
                // empty queue in phase 2 ends the main loop.
                zaldaNia.Layout.Graph.Node current = queue.INrO();
                if (current == null)
                {
                    if (phase != 2)
                    {
                        for (int o = 0; o < nodeCount; o++)
                        {
                            labels[o] = nodeCount;
                        }
                        ComputeSinkDistances();
                        for (int p = 0; p < nodeCount; p++)
                        {
                            // Nodes left at label nodeCount cannot reach the sink; they go to
                            // maxLabel, so ComputeSourceDistances can relabel the ones the source
                            // reaches.
                            if (labels[p] == nodeCount)
                            {
                                sinkUnreachable.Add(nodes[p]);
                                labels[p] = maxLabel;
                            }
                        }
                        phase = 2;
                        ComputeSourceDistances();
                        continue;
                    }
                    break;
                }
                int currentId = current.Index;
                if (current != sink)
                {
                    // In phase 1, a node already cut off from the sink is dropped without work;
                    // its excess stays and is returned in phase 2.
                    if (labels[currentId] == nodeCount)
                    {
                        if (phase == 1)
                        {
                            continue;
                        }
                    }
                    int remaining = excess[currentId];
                    int label = labels[currentId];
                    int minLabel = int.MaxValue;
                    // Forward pushes happen only while the label is below nodeCount. With a higher
                    // label, as for sink-unreachable nodes in phase 2, only the backward arcs
                    // below are used.
                    if (labels[currentId] < nodeCount)
                    {
                        foreach (zaldaNia.Layout.Graph.Edge edge in current.OutEdges)
                        {
                            statistics.Inspections++;
                            int edgeId = edge.Index;
                            int residual = capacity[edgeId] - flow[edgeId];
                            if (residual != 0)
                            {
                                zaldaNia.Layout.Graph.Node target = edge.Target;
                                int targetId = target.Index;
                                int targetLabel = labels[targetId];
                                // Any residual arc to a smaller label is used, not only a
                                // neighbour exactly one lower. minLabel collects the smallest
                                // label among the arcs that could not be used.
                                if (targetLabel < label)
                                {
                                    statistics.Pushes++;
                                    // A neighbour with zero excess is about to become active, so
                                    // it is queued under its label before receiving flow.
                                    if (excess[targetId] == 0)
                                    {
                                        queue.dNrV(target, targetLabel);
                                    }
                                    // If the arc can take everything, the scan stops with nothing
                                    // left; otherwise the arc is saturated and the scan continues.
                                    if (remaining <= residual)
                                    {
                                        excess[targetId] += remaining;
                                        flow[edgeId] += remaining;
                                        remaining = 0;
                                        break;
                                    }
                                    excess[targetId] += residual;
                                    flow[edgeId] += residual;
                                    remaining -= residual;
                                }
                                else if (targetLabel < minLabel)
                                {
                                    minLabel = targetLabel;
                                }
                            }
                        }
                    }
                    if (remaining > 0)
                    {
                        // Backward arcs undo flow on in-edges, sending excess back to a
                        // source-side node with a smaller label.
                        foreach (zaldaNia.Layout.Graph.Edge edge in current.InEdges) // backwards edges
                        {
                            statistics.Inspections++;
                            int edgeId = edge.Index;
                            if (flow[edgeId] != 0)
                            {
                                zaldaNia.Layout.Graph.Node edgeSource = edge.Source;
                                int sourceId = edgeSource.Index;
                                int sourceLabel = labels[sourceId];
                                if (sourceLabel < label)
                                {
                                    statistics.Pushes++;
                                    if (excess[sourceId] == 0)
                                    {
                                        queue.dNrV(edgeSource, sourceLabel);
                                    }
                                    if (remaining <= flow[edgeId])
                                    {
                                        flow[edgeId] -= remaining;
                                        excess[sourceId] += remaining;
                                        remaining = 0;
                                        break;
                                    }
                                    excess[sourceId] += flow[edgeId];
                                    remaining -= flow[edgeId];
                                    flow[edgeId] = 0;
                                }
                                else if (sourceLabel < minLabel)
                                {
                                    minLabel = sourceLabel;
                                }
                            }
                        }
                    }
                    excess[currentId] = remaining;
                    if (remaining > 0)
                    {
                        // Normal relabel while the inspection budget lasts; once it is exceeded,
                        // the else branch rebuilds all labels instead.
                        if (statistics.Inspections <= nextGlobalRelabel)
                        {
                            statistics.Relabels++;
                            if (phase == 1)
                            {
                                int count = --labelCounts[label];
                                // If the node was the last one with its label, or no neighbour is
                                // below nodeCount−1, the node cannot reach the sink and gets label
                                // nodeCount. It is not queued again here, so its excess waits for
                                // phase 2.
                                if (count == 0 || minLabel >= nodeCount - 1)
                                {
                                    labels[currentId] = nodeCount;
                                    // Gap propagation: every node with a label below nodeCount
                                    // that is reachable from this node through residual arcs also
                                    // moves to nodeCount and leaves labelCounts.
                                    if (minLabel < nodeCount)
                                    {
                                        stack.Add(current);
                                        while (stack.tRP != 0)
                                        {
                                            zaldaNia.Layout.Graph.Node gapNode = stack.Pop();
                                            statistics.Gaps++;
                                            foreach (zaldaNia.Layout.Graph.Edge edge in gapNode.OutEdges)
                                            {
                                                int edgeId = edge.Index;
                                                zaldaNia.Layout.Graph.Node neighbor = edge.Target;
                                                int neighborId = neighbor.Index;
                                                if (flow[edgeId] < capacity[edgeId] && labels[neighborId] < nodeCount)
                                                {
                                                    stack.Add(neighbor);
                                                    labelCounts[labels[neighborId]]--;
                                                    labels[neighborId] = nodeCount;
                                                }
                                            }
                                            foreach (zaldaNia.Layout.Graph.Edge edge in gapNode.InEdges)
                                            {
                                                int edgeId = edge.Index;
                                                zaldaNia.Layout.Graph.Node neighbor = edge.Source;
                                                int neighborId = neighbor.Index;
                                                if (flow[edgeId] > 0 && labels[neighborId] < nodeCount)
                                                {
                                                    stack.Add(neighbor);
                                                    labelCounts[labels[neighborId]]--;
                                                    labels[neighborId] = nodeCount;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The new label is one above the lowest residual neighbour;
                                    // for example, minLabel 3 gives label 4, and the node is
                                    // queued again with it.
                                    labels[currentId] = ++minLabel;
                                    labelCounts[minLabel]++;
                                    queue.Insert(current, minLabel);
                                }
                            }
                            else
                            {
                                // Phase 2 keeps no label counts, so only the new label and the
                                // queue entry are updated.
                                labels[currentId] = ++minLabel;
                                queue.Insert(current, minLabel);
                            }
                        }
                        else
                        {
                            nextGlobalRelabel += globalRelabelStep;
                            statistics.GlobalRelabels++;
                            // Clearing the queue is safe because the label recomputation below
                            // queues every active node it labels again.
                            queue.Clear();
                            if (phase == 1)
                            {
                                for (int k = 0; k < nodeCount; k++)
                                {
                                    labels[k] = nodeCount;
                                }
                                ComputeSinkDistances();
                                // If no active node can reach the sink after relabelling, phase 1
                                // is finished and the switch to phase 2 happens here, the same way
                                // as on an empty queue.
                                if (queue.IsEmpty())
                                {
                                    for (int l = 0; l < nodeCount; l++)
                                    {
                                        if (labels[l] == nodeCount)
                                        {
                                            sinkUnreachable.Add(nodes[l]);
                                            labels[l] = maxLabel;
                                        }
                                    }
                                    phase = 2;
                                    ComputeSourceDistances();
                                }
                            }
                            else
                            {
                                foreach (zaldaNia.Layout.Graph.Node node in sinkUnreachable)
                                {
                                    labels[node.Index] = maxLabel;
                                }
                                ComputeSourceDistances();
                            }
                        }
                    }
                }
            }
            // A flow equal to infiniteCapacity on any edge is reported as int.MaxValue, the same
            // value the caller used for an unbounded capacity.
            for (int edgeIndex = 0; edgeIndex < edgeCount; edgeIndex++)
            {
                if (hasInfiniteCapacity && flow[edgeIndex] == infiniteCapacity)
                {
                    flowMap[edges[edgeIndex]] = int.MaxValue;
                }
                else
                {
                    flowMap[edges[edgeIndex]] = flow[edgeIndex];
                }
            }
            statistics.Stop();
            int sinkId = sink.Index;
            // A sink excess of at least infiniteCapacity means the flow value is unbounded, so
            // int.MaxValue is returned.
            if (hasInfiniteCapacity && excess[sinkId] >= infiniteCapacity)
            {
                return int.MaxValue;
            }
            return excess[sinkId];
        }
        private void Initialize(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node sourceNode, zaldaNia.Layout.Graph.Node sinkNode, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> capacityMap)
        {
            source = sourceNode;
            sink = sinkNode;
            nodeCount = graph.Nodes.Count;
            edgeCount = graph.Edges.Count;
            // Phase 2 labels run from nodeCount up to 2n−1, so the bucket queue is sized for that
            // highest label.
            maxLabel = 2 * nodeCount - 1;
            phase = 1;
            nodes = graph.Collect_All_Nodes();
            edges = new zaldaNia.Layout.Graph.Edge[edgeCount];
            labels = new int[nodeCount];
            excess = new int[nodeCount];
            flow = new int[edgeCount];
            capacity = new int[edgeCount];
            if (createQueue)
            {
                queue = new BucketQueue(maxLabel);
            }
            stack = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
            sinkUnreachable = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
            // The inspection threshold for the first global relabel is one full step.
            globalRelabelStep = yX91() * edgeCount;
            nextGlobalRelabel = globalRelabelStep;
            infiniteCapacity = 0;
            hasInfiniteCapacity = false;
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                int edgeId = edge.Index;
                int edgeCapacity = capacityMap[edge];
                if (edgeCapacity < 0)
                {
                    throw new System.ArgumentException("found negative capacity");
                }
                if (edgeCapacity == int.MaxValue)
                {
                    hasInfiniteCapacity = true;
                }
                else if (edgeCapacity > infiniteCapacity)
                {
                    infiniteCapacity = edgeCapacity;
                }
                edges[edgeId] = edge;
                capacity[edgeId] = edgeCapacity;
            }
            // Infinite capacities become one more than the largest finite capacity times the edge
            // count; for example, 10 and 6 edges give 61. A negative result is treated as
            // overflow.
            if (hasInfiniteCapacity)
            {
                infiniteCapacity = infiniteCapacity * edgeCount + 1;
                if (infiniteCapacity < 0)
                {
                    throw new System.Exception("MaxFlow Error:  Integer-Overflow by infinity scaling!");
                }
                for (int k = 0; k < edgeCount; k++)
                {
                    if (capacity[k] == int.MaxValue)
                    {
                        capacity[k] = infiniteCapacity;
                    }
                }
            }
            // The initial preflow saturates every source out-edge with nonzero capacity, making
            // the targets active; their queue entries are made in ComputeSinkDistances.
            foreach (zaldaNia.Layout.Graph.Edge edge in source.OutEdges)
            {
                int edgeId = edge.Index;
                int edgeCapacity = capacity[edgeId];
                if (edgeCapacity != 0)
                {
                    flow[edgeId] = edgeCapacity;
                    excess[edge.Target.Index] += edgeCapacity;
                    excess[source.Index] -= edgeCapacity;
                }
            }
            // Labels start at nodeCount, which means unreached, so ComputeSinkDistances can tell
            // which nodes it still has to label.
            for (int k = 0; k < nodeCount; k++)
            {
                labels[k] = nodeCount;
            }
            ComputeSinkDistances();
        }
        /// <summary>
        /// Searches backward from the sink over residual arcs and gives each newly found node its
        /// predecessor's label plus one. It rebuilds labelCounts and queues every found node with
        /// positive excess.
        /// </summary>
        private void ComputeSinkDistances()
        {
            stack.Add(sink);
            labels[sink.Index] = 0;
            labelCounts = new int[nodeCount];
            labelCounts[0] = 1;
            while (stack.tRP != 0)
            {
                zaldaNia.Layout.Graph.Node node = stack.Pop();
                int nodeId = node.Index;
                int nextLabel = labels[nodeId] + 1;
                foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
                {
                    int edgeId = edge.Index;
                    // Flow on an out-edge means the neighbour has a backward residual arc into
                    // this node.
                    if (flow[edgeId] != 0)
                    {
                        zaldaNia.Layout.Graph.Node neighbor = edge.Target;
                        int neighborId = neighbor.Index;
                        if (labels[neighborId] >= nodeCount)
                        {
                            labels[neighborId] = nextLabel;
                            stack.Add(neighbor);
                            labelCounts[nextLabel]++;
                            if (excess[neighborId] > 0)
                            {
                                queue.Insert(neighbor, nextLabel);
                            }
                        }
                    }
                }
                foreach (zaldaNia.Layout.Graph.Edge edge in node.InEdges)
                {
                    int edgeId = edge.Index;
                    // Spare capacity on an in-edge means its source has a forward residual arc
                    // into this node.
                    if (capacity[edgeId] != flow[edgeId])
                    {
                        zaldaNia.Layout.Graph.Node neighbor = edge.Source;
                        int neighborId = neighbor.Index;
                        if (labels[neighborId] >= nodeCount)
                        {
                            labels[neighborId] = nextLabel;
                            stack.Add(neighbor);
                            labelCounts[nextLabel]++;
                            if (excess[neighborId] > 0)
                            {
                                queue.Insert(neighbor, nextLabel);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Searches forward from the source over edges carrying flow, so excess can be traced back
        /// along them. Only nodes at maxLabel get their predecessor's label plus one, and active
        /// ones among them are queued for phase 2.
        /// </summary>
        private void ComputeSourceDistances()
        {
            stack.Add(source);
            labels[source.Index] = nodeCount;
            while (stack.tRP != 0)
            {
                zaldaNia.Layout.Graph.Node node = stack.Pop();
                int nodeId = node.Index;
                int nextLabel = labels[nodeId] + 1;
                foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
                {
                    int edgeId = edge.Index;
                    if (flow[edgeId] != 0)
                    {
                        zaldaNia.Layout.Graph.Node target = edge.Target;
                        int targetId = target.Index;
                        if (labels[targetId] == maxLabel)
                        {
                            labels[targetId] = nextLabel;
                            if (excess[targetId] > 0)
                            {
                                queue.Insert(target, nextLabel);
                            }
                            stack.Add(target);
                        }
                    }
                }
            }
        }
    }
}

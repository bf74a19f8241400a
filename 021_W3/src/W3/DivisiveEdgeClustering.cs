/*
 * Splits a layout graph into clusters by repeatedly hiding the edge with the highest betweenness
 * and keeping the best-scoring partition seen. Cluster seeds an EdgeQueue with the graph's
 * connected components. The queue holds each node's component id, per-edge betweenness from
 * EdgeBetweennessCalculator, and a heap keyed by negated betweenness. After each hidden edge,
 * CountComponentsAfterRemoval decides whether the component fell apart; a split goes through
 * SplitComponent, and the new partition is scored and kept as a ClusteringResult snapshot if it
 * wins. LocalEdgeQueue and BatchEdgeQueue change only how and when betweenness is recomputed, and
 * all hidden edges are restored before Cluster returns.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3
{
    sealed class DivisiveEdgeClustering
    {
        private readonly EdgeBetweennessCalculator betweenness;
        /// <summary>
        /// Mirrors the calculator's mode; SetMode updates both, so change it only through SetMode.
        /// </summary>
        private EdgeClusteringMode mode;
        private ClusteringQualityMeasure qualityMeasure;
        /// <summary>
        /// Components with at most this many nodes are final: their edges are never queued, or are
        /// dropped from the queue. SetSplitSize keeps it at 2 or more.
        /// </summary>
        private int splitSize;
        /// <summary>
        /// Cluster accepts a split whose cluster count equals this value even when quality drops.
        /// </summary>
        private int minClusterCount;
        /// <summary>
        /// Cluster stops hiding edges once the component count reaches this value.
        /// </summary>
        private int maxClusterCount;
        /// <summary>
        /// When set, edges touching a node of degree below 2 get priority double.MaxValue and are
        /// removed only when nothing else is left.
        /// </summary>
        private bool protectLeafEdges;
        /// <summary>
        /// Scales BatchEdgeQueue's batch size; it is read only when batchUpdate selects that queue.
        /// </summary>
        private double batchFactor;
        private bool batchUpdate;

        /// <summary>
        /// LocalEdgeQueue uses this to put the neighborhood's betweenness back after a split.
        /// </summary>
        internal static void AddValues(ILinkedItemEnumerable<Edge> edges, IMapper<Edge, double> target, IMapper<Edge, double> addend)
        {
            foreach (Edge edge in edges)
            {
                double num = target[edge] + addend[edge];
                target[edge] = num;
            }
        }

        /// <summary>
        /// This is the inverse of AddValues; LocalEdgeQueue uses it to take the neighborhood's
        /// share of betweenness out before the chosen edge is hidden.
        /// </summary>
        internal static void SubtractValues(ILinkedItemEnumerable<Edge> edges, IMapper<Edge, double> target, IMapper<Edge, double> subtrahend)
        {
            foreach (Edge edge in edges)
            {
                double num = target[edge] - subtrahend[edge];
                target[edge] = num;
            }
        }

        /// <summary>
        /// Used both to snapshot the queue's component ids into a ClusteringResult and to hand the
        /// best ids to the caller.
        /// </summary>
        internal static void CopyValues(ILinkedItemEnumerable<Node> nodes, IMapper<Node, int> source, IMapper<Node, int> target)
        {
            foreach (Node node in nodes)
            {
                int num = source[node];
                target[node] = num;
            }
        }

        /// <summary>
        /// Returns 1 if the endpoints of the already-hidden edge are still linked, and 2 if not.
        /// Both endpoints seed one shared work list, with the source side marked +mark and the
        /// target side -mark, and each node spreads its own sign. Reaching a node with the opposite
        /// sign proves a path and stops early. If the list runs dry, every node of the old
        /// component carries +mark or -mark, and SplitComponent reads those marks. The caller must
        /// pass an unused mark (Cluster passes ++num, starting at 2), so stale marks are neither
        /// taken as visited nor as the other side.
        /// </summary>
        internal static int CountComponentsAfterRemoval(Edge removedEdge, IMapper<Node, int> marks, int mark)
        {
            YList<Node> yList = new YList<Node>();
            yList.Add(removedEdge.Source);
            marks[removedEdge.Source] = mark;
            yList.Add(removedEdge.Target);
            marks[removedEdge.Target] = -mark;
            while (yList.tRP != 0)
            {
                Node node = yList.Pop();
                int num = marks[node];
                foreach (Edge edge in node.Edges)
                {
                    Node opposite = edge.Opposite(node);
                    int num2 = marks[opposite];
                    // An equal mark means the node was already reached from this side.
                    if (num2 != num)
                    {
                        if (num2 == -num)
                        {
                            return 1;
                        }
                        marks[opposite] = num;
                        yList.Add(opposite);
                    }
                }
            }
            return 2;
        }

        /// <summary>
        /// Collects the nodes within number hops of the edge's endpoints into yList, and every edge
        /// touching one of them into yList2. Hop distances go into component, with both endpoints
        /// at 1. Unvisited nodes must read 0 or less, so the caller passes a fresh mapper. Example
        /// with number 2: endpoints get 1 and their neighbors get 2. A distance-2 node is not
        /// expanded further because 3 &gt; 2, so its edges to outside nodes are not collected.
        /// visitedM keeps each edge from being collected twice.
        /// </summary>
        internal static void CollectNeighborhood(Edge edge, int number, YList<Node> yList, YList<Edge> yList2, IMapper<Node, int> component)
        {
            // A null edge leaves all lists untouched.
            if (edge == null)
            {
                return;
            }
            IMapper<Edge, bool> visitedM = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
            YList<Node> yList3 = new YList<Node>();
            yList3.Add(edge.Source);
            component[edge.Source] = 1;
            yList3.Add(edge.Target);
            component[edge.Target] = 1;
            while (yList3.tRP != 0)
            {
                Node node = yList3.Pop();
                int num = component[node];
                yList.Add(node);
                foreach (Edge edge2 in node.Edges)
                {
                    Node node2 = edge2.Opposite(node);
                    if (num + 1 <= number && component[node2] <= 0)
                    {
                        component[node2] = num + 1;
                        yList3.Add(node2);
                    }
                    if (component[node2] > 0 && !visitedM[edge2])
                    {
                        yList2.Add(edge2);
                        visitedM[edge2] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Defaults are at least 2 clusters and no upper limit; SetSplitSize(1) is clamped to 2.
        /// </summary>
        internal DivisiveEdgeClustering()
        {
            SetMinClusterCount(2);
            SetMaxClusterCount(2147483647);
            SetSplitSize(1);
            betweenness = new EdgeBetweennessCalculator();
            qualityMeasure = ClusteringQualityMeasure.CreateDefault();
            mode = EdgeClusteringMode.BXKz;
            protectLeafEdges = true;
            batchUpdate = false;
            batchFactor = 1.0;
        }

        /// <summary>
        /// Resets every setting to a baseline (split size 4, path length 2, no batch update, batch
        /// factor 1, leaf protection on) and then picks a mode from the ratio. Above 0.84 it is
        /// BXKz, above 0.69 eXbd, above 0.29 eXbd with batch factor 4, otherwise wXbW. Example:
        /// ratio 0.5 fails the first two tests and selects eXbd with factor 4.
        /// </summary>
        internal void ConfigureForRatio(double ratio)
        {
            if (ratio < 0.0 || ratio > 1.0)
            {
                throw new ArgumentException("Ratio must be within [0,1]");
            }
            SetProtectLeafEdges(true);
            SetMinClusterCount(2);
            SetMaxClusterCount(2147483647);
            SetSplitSize(4);
            SetMode(EdgeClusteringMode.BXKz);
            SetBatchUpdate(false);
            SetBatchFactor(1.0);
            SetMaxPathLength(2);
            if (ratio > 0.84)
            {
                SetMode(EdgeClusteringMode.BXKz);
                return;
            }
            if (ratio > 0.69)
            {
                SetMode(EdgeClusteringMode.eXbd);
                return;
            }
            if (ratio > 0.29)
            {
                SetMode(EdgeClusteringMode.eXbd);
                SetBatchFactor(4.0);
                return;
            }
            SetMode(EdgeClusteringMode.wXbW);
            SetMaxPathLength(2);
        }

        internal ClusteringQualityMeasure GetQualityMeasure()
        {
            return qualityMeasure;
        }

        /// <summary>
        /// Null is refused because Cluster calls Evaluate on the measure unconditionally.
        /// </summary>
        internal void SetQualityMeasure(ClusteringQualityMeasure measure)
        {
            if (measure == null)
            {
                throw new ArgumentException();
            }
            qualityMeasure = measure;
        }

        internal int GetSplitSize()
        {
            return splitSize;
        }

        /// <summary>
        /// Values of 1 or less become 2, so components of one or two nodes are never split.
        /// </summary>
        internal void SetSplitSize(int size)
        {
            if (size > 1)
            {
                splitSize = size;
                return;
            }
            splitSize = 2;
        }

        internal void SetSimplifiedAccumulation(bool simplified)
        {
            betweenness.SetSimplifiedAccumulation(simplified);
        }

        internal int GetMaxClusterCount()
        {
            return maxClusterCount;
        }

        /// <summary>
        /// Values of 1 or less mean no limit (int.MaxValue).
        /// </summary>
        internal void SetMaxClusterCount(int count)
        {
            if (count > 1)
            {
                maxClusterCount = count;
                return;
            }
            maxClusterCount = int.MaxValue;
        }

        internal int GetMinClusterCount()
        {
            return minClusterCount;
        }

        /// <summary>
        /// Values of 0 or less become 1.
        /// </summary>
        internal void SetMinClusterCount(int count)
        {
            if (count > 0)
            {
                minClusterCount = count;
                return;
            }
            minClusterCount = 1;
        }

        internal EdgeClusteringMode GetMode()
        {
            return mode;
        }

        /// <summary>
        /// Also passes the mode to the betweenness calculator, which decides how values are
        /// computed.
        /// </summary>
        internal void SetMode(EdgeClusteringMode newMode)
        {
            mode = newMode;
            betweenness.SetMode(newMode);
        }

        internal double GetBatchFactor()
        {
            return batchFactor;
        }

        internal void SetBatchFactor(double factor)
        {
            batchFactor = factor;
        }

        internal bool IsBatchUpdate()
        {
            return batchUpdate;
        }

        internal void SetBatchUpdate(bool enabled)
        {
            batchUpdate = enabled;
        }

        /// <summary>
        /// The calculator throws for lengths of 1 or less.
        /// </summary>
        internal void SetMaxPathLength(int length)
        {
            betweenness.SetMaxPathLength(length);
        }

        internal void SetProtectLeafEdges(bool enabled)
        {
            protectLeafEdges = enabled;
        }

        internal EdgeBetweennessCalculator GetBetweennessCalculator()
        {
            return betweenness;
        }

        /// <summary>
        /// Builds a label such as "pivot_4 min:2 max:2147483647 split:4" for eXbd with batch update
        /// on and factor 4. The batch factor appears only for BXKz and eXbd when batchUpdate is on,
        /// and wXbW shows the maximum path length instead.
        /// </summary>
        internal string GetDescription()
        {
            string text = "";
            switch (mode)
            {
                case EdgeClusteringMode.BXKz:
                    text += "default";
                    if (batchUpdate)
                    {
                        text = text + "_" + batchFactor;
                    }
                    break;
                case EdgeClusteringMode.eXbd:
                    text += "pivot";
                    if (batchUpdate)
                    {
                        text = text + "_" + batchFactor;
                    }
                    break;
                case EdgeClusteringMode.wXbW:
                    text += "local";
                    text = text + "_" + betweenness.GetMaxPathLength();
                    break;
                case EdgeClusteringMode.QXb2:
                    text += "random";
                    break;
                default:
                    text += "no mode";
                    break;
            }
            return text + " min:" + minClusterCount + " max:" + maxClusterCount + " split:" + splitSize;
        }

        /// <summary>
        /// Returns the cluster count of the best partition seen and writes its per-node ids into
        /// clusterIds. The starting partition, the connected components, is scored first. Each
        /// hidden edge that splits a component yields a new partition, which replaces the best when
        /// its count equals minClusterCount or its quality is strictly higher. Edges whose removal
        /// disconnects nothing only trigger a betweenness update. The loop ends at maxClusterCount
        /// components, or when no unprotected edge remains.
        /// </summary>
        internal int Cluster(LayoutGraph graph, IMapper<Node, int> clusterIds)
        {
            LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
            // Collected before any edge is hidden, so every quality evaluation sees the full edge
            // set.
            Edge[] array = graph.Collect_All_Edges();
            EdgeQueue queue;
            // wXbW takes precedence over batchUpdate.
            if (mode == EdgeClusteringMode.wXbW)
            {
                queue = new LocalEdgeQueue(this, graph);
            }
            else if (batchUpdate)
            {
                queue = new BatchEdgeQueue(this, graph);
            }
            else
            {
                queue = new EdgeQueue(this, graph);
            }
            YList<Node>[] array2 = GraphConnectivity.FindConnectedComponents(graph, null);
            for (int i = 0; i < array2.Length; i++)
            {
                queue.AddComponent(array2[i]);
            }
            ClusteringResult result = ClusteringResult.Create(graph, queue.GetComponentIds(), queue.GetComponentCount(), qualityMeasure.Evaluate(array, queue.GetComponentIds(), queue.GetComponentCount()));
            // Shared scratch marks for CountComponentsAfterRemoval; each call gets a larger mark,
            // starting at 2, so old entries never collide.
            IMapper<Node, int> marks = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
            int num = 1;
            LayoutAbortController abortController = graph.Context.LayoutAbortController;
            while (queue.GetComponentCount() < maxClusterCount && queue.HasCandidates())
            {
                abortController.Check();
                Edge edge = queue.RemoveNextEdge();
                // The edge is hidden only after RemoveNextEdge, because LocalEdgeQueue's
                // subtraction and ProtectChainEdges' degree checks expect it to still be present.
                layoutGraphHider.Hide(edge);
                // Looked up before any split, while the source still carries the old component id.
                YList<Node> yList = queue.GetComponent(edge.Source);
                int num2 = CountComponentsAfterRemoval(edge, marks, ++num);
                if (num2 == 1)
                {
                    // Still connected: only betweenness inside the component needs updating.
                    queue.UpdateComponent(yList);
                    continue;
                }
                if (num2 == 2)
                {
                    array2 = queue.SplitComponent(yList, marks);
                    ClusteringResult result2 = ClusteringResult.Create(graph, queue.GetComponentIds(), queue.GetComponentCount(), qualityMeasure.Evaluate(array, queue.GetComponentIds(), queue.GetComponentCount()));
                    // The new partition wins when it hits the requested minimum count, even if
                    // quality falls. Otherwise only a strict improvement wins, so ties keep the
                    // earlier, coarser partition.
                    if (result2.GetClusterCount() == minClusterCount || result2.GetQuality() > result.GetQuality())
                    {
                        result = result2;
                        continue;
                    }
                    continue;
                }
                else
                {
                    throw new InvalidOperationException("There shouldn't be more than 2 components after an edge removal.");
                }
            }
            // The stored result is independent of the queue, so the ids stay valid after the queue
            // is disposed and the hidden edges are restored.
            CopyValues(graph.Nodes, result.GetClusterIds(), clusterIds);
            queue.Dispose();
            layoutGraphHider.UnhideEdges(layoutGraphHider.HiddenEdges);
            return result.GetClusterCount();
        }

        /// <summary>
        /// Snapshot of one partition. Create copies the ids into its own array mapper, so later
        /// changes to the queue's componentIds leave a stored result unchanged.
        /// </summary>
        internal sealed class ClusteringResult
        {
            private readonly LayoutGraph graph;
            private readonly IMapper<Node, int> clusterIds;
            private readonly int clusterCount;
            private readonly double quality;

            internal static ClusteringResult Create(LayoutGraph graph, IMapper<Node, int> ids, int count, double quality)
            {
                IMapper<Node, int> iMapper = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
                CopyValues(graph.Nodes, ids, iMapper);
                return new ClusteringResult(graph, iMapper, count, quality);
            }

            private ClusteringResult(LayoutGraph graph, IMapper<Node, int> ids, int count, double quality)
            {
                this.graph = graph;
                clusterIds = ids;
                clusterCount = count;
                this.quality = quality;
            }

            internal IMapper<Node, int> GetClusterIds()
            {
                return clusterIds;
            }

            internal int GetClusterCount()
            {
                return clusterCount;
            }

            internal double GetQuality()
            {
                return quality;
            }

            internal LayoutGraph GetGraph()
            {
                return graph;
            }
        }

        /// <summary>
        /// Recomputes betweenness only near the removed edge. RemoveNextEdge subtracts the
        /// contribution of paths inside the edge's neighborhood while the edge is still present.
        /// SplitComponent then adds the neighborhood's values back, computed without the hidden
        /// edge, and reprioritizes those edges. RecalculateComponent is empty, so UpdateComponent
        /// does no whole-component recomputation.
        /// </summary>
        internal class LocalEdgeQueue : EdgeQueue
        {
            internal readonly YList<Node> neighborhoodNodes;
            internal readonly YList<Edge> neighborhoodEdges;
            /// <summary>
            /// Hop distances from CollectNeighborhood, also used as ComputeForSubset's node filter,
            /// where values above 0 mark neighborhood nodes.
            /// </summary>
            internal IMapper<Node, int> neighborhoodDistances;
            internal readonly IMapper<Edge, double> localValues;
            private readonly DivisiveEdgeClustering clustering;

            internal LocalEdgeQueue(DivisiveEdgeClustering o, LayoutGraph graph) : base(o, graph)
            {
                clustering = o;
                localValues = graph.CreateEdgeDataMap<double>();
                neighborhoodNodes = new YList<Node>();
                neighborhoodEdges = new YList<Edge>();
            }

            internal override void Dispose()
            {
                graph.DisposeDataMap<double>(localValues);
                neighborhoodNodes.Clear();
                neighborhoodEdges.Clear();
                neighborhoodDistances = null;
                base.Dispose();
            }

            internal override YList<Node>[] SplitComponent(YList<Node> component, IMapper<Node, int> marks)
            {
                // The filter restricts the computation over the whole old component to the
                // neighborhood collected in RemoveNextEdge.
                clustering.betweenness.ComputeForSubset(graph, component, neighborhoodDistances, localValues);
                AddValues(neighborhoodEdges, betweennessValues, localValues);
                foreach (Edge edge in neighborhoodEdges)
                {
                    UpdateEdge(edge);
                }
                return base.SplitComponent(component, marks);
            }

            internal override void RecalculateComponent(YList<Node> component)
            {
            }

            internal override Edge RemoveNextEdge()
            {
                Edge edge = base.RemoveNextEdge();
                neighborhoodNodes.Clear();
                neighborhoodEdges.Clear();
                // A fresh mapper is needed every time because CollectNeighborhood treats values
                // above 0 as visited.
                neighborhoodDistances = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
                CollectNeighborhood(edge, clustering.betweenness.GetMaxPathLength(), neighborhoodNodes, neighborhoodEdges, neighborhoodDistances);
                clustering.betweenness.ComputeForSubset(graph, neighborhoodNodes, neighborhoodDistances, localValues);
                SubtractValues(neighborhoodEdges, betweennessValues, localValues);
                // The removed edge is dropped here so the later AddValues and UpdateEdge pass
                // skips it.
                neighborhoodEdges.Remove(edge);
                return edge;
            }
        }

        /// <summary>
        /// Defers betweenness recomputation. Changed components wait in pendingComponents and are
        /// recomputed together once batchSize edges have been removed since the last recomputation.
        /// Between recomputations, edges are taken in the order of older values.
        /// </summary>
        internal class BatchEdgeQueue : EdgeQueue
        {
            internal int removalsSinceUpdate;
            internal readonly HashSet<YList<Node>> pendingComponents;
            internal int batchSize;
            private readonly DivisiveEdgeClustering clustering;

            internal BatchEdgeQueue(DivisiveEdgeClustering o, LayoutGraph graph) : base(o, graph)
            {
                clustering = o;
                removalsSinceUpdate = 0;
                // The batch size is round(sqrt(edgeCount * batchFactor)), reduced to
                // round(edgeCount / 15) when that would leave fewer than 15 edges per batch.
                // Example: 100 edges with factor 1 give 10, and 100/10 = 10 < 15, so it becomes 7.
                // 900 edges give 30, and 900/30 = 30 keeps 30.
                batchSize = (int)Math.Round(Math.Sqrt(graph.Edges.Count * clustering.batchFactor));
                if ((double)graph.Edges.Count / (double)batchSize < 15.0)
                {
                    batchSize = (int)Math.Round((double)(graph.Edges.Count / 15f));
                }
                pendingComponents = new HashSet<YList<Node>>(batchSize);
            }

            internal override void Dispose()
            {
                pendingComponents.Clear();
                base.Dispose();
            }

            internal override Edge RemoveNextEdge()
            {
                removalsSinceUpdate++;
                return base.RemoveNextEdge();
            }

            internal override YList<Node>[] SplitComponent(YList<Node> a, IMapper<Node, int> marks)
            {
                // The old list is replaced by the two halves, which UpdateComponent may register
                // instead.
                pendingComponents.Remove(a);
                return base.SplitComponent(a, marks);
            }

            /// <summary>
            /// Large components wait in pendingComponents until the batch threshold is reached.
            /// Small ones leave the pending set and have their edges dropped at once.
            /// </summary>
            internal override void UpdateComponent(YList<Node> a)
            {
                components[componentIds[a.First]] = a;
                if (a.Count > Math.Max(clustering.splitSize, 1))
                {
                    pendingComponents.Add(a);
                    if (removalsSinceUpdate >= batchSize)
                    {
                        foreach (YList<Node> pending in pendingComponents)
                        {
                            RecalculateComponent(pending);
                        }
                        removalsSinceUpdate = 0;
                        pendingComponents.Clear();
                        return;
                    }
                    return;
                }
                else
                {
                    pendingComponents.Remove(a);
                    RemoveComponentEdges(a);
                }
            }
        }

        /// <summary>
        /// Holds the partition state Cluster works on: componentIds maps each node to an index into
        /// components, and componentCount is the number of ids in use. Priorities are negated
        /// betweenness, so RemoveMin returns the edge with the highest betweenness.
        /// </summary>
        internal class EdgeQueue
        {
            internal LayoutGraph graph;
            internal IMapper<Edge, double> betweennessValues;
            internal IMapper<Node, int> componentIds;
            internal int componentCount;
            internal List<YList<Node>> components;
            private readonly MappedPriorityQueue<Edge> queue;
            private readonly IMapper<Edge, PriorityHeap<Edge>.HeapEntry> queueCells;
            private readonly DivisiveEdgeClustering owner;

            internal EdgeQueue(DivisiveEdgeClustering o, LayoutGraph graph)
            {
                owner = o;
                this.graph = graph;
                betweennessValues = graph.CreateEdgeDataMap<double>();
                queueCells = graph.CreateEdgeDataMap<PriorityHeap<Edge>.HeapEntry>();
                queue = new MappedPriorityQueue<Edge>(graph.Edges.Count, queueCells);
                componentIds = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
                componentCount = 0;
                components = new List<YList<Node>>();
            }

            internal virtual void Dispose()
            {
                queue.Dispose();
                graph.DisposeDataMap<double>(betweennessValues);
                graph.DisposeDataMap<PriorityHeap<Edge>.HeapEntry>(queueCells);
                graph = null;
            }

            /// <summary>
            /// Assigns the next id to the component. Only components larger than splitSize get
            /// betweenness and queue entries, and each edge is added once, as the out-edge of its
            /// source. Leaf edges are not protected here; RemoveNextEdge handles them when they
            /// surface.
            /// </summary>
            internal void AddComponent(YList<Node> component)
            {
                foreach (Node node in component)
                {
                    componentIds[node] = componentCount;
                }
                components.Add(component);
                if (component.Count > Math.Max(owner.splitSize, 1))
                {
                    owner.betweenness.Compute(graph, component, betweennessValues);
                    foreach (Node node2 in component)
                    {
                        for (Edge edge = node2.FirstOutEdge; edge != null; edge = edge.Next)
                        {
                            queue.Add(edge, -betweennessValues[edge]);
                        }
                    }
                }
                componentCount++;
            }

            /// <summary>
            /// Divides a using the marks left by CountComponentsAfterRemoval: positive-marked
            /// nodes, the hidden edge's source side, get the new id componentCount, and the rest
            /// keep a's id. Example: if a has id 3 and componentCount is 5, the source side becomes
            /// 5, the target side stays 3, and the count becomes 6. An empty placeholder is
            /// appended so UpdateComponent can store the new half at index 5.
            /// </summary>
            internal virtual YList<Node>[] SplitComponent(YList<Node> a, IMapper<Node, int> marks)
            {
                int num = 2;
                YList<Node>[] array = new YList<Node>[num];
                for (int i = 0; i < num; i++)
                {
                    array[i] = new YList<Node>();
                }
                int num2 = componentIds[a.First];
                int num3 = componentCount;
                foreach (Node node in a)
                {
                    if (marks[node] > 0)
                    {
                        array[1].AddLast(node);
                        componentIds[node] = num3;
                    }
                    else
                    {
                        array[0].AddLast(node);
                        componentIds[node] = num2;
                    }
                }
                components.Add(new YList<Node>());
                componentCount++;
                for (int j = 0; j < num; j++)
                {
                    UpdateComponent(array[j]);
                }
                return array;
            }

            /// <summary>
            /// Stores a under its id. A component with more than splitSize nodes gets its
            /// betweenness recomputed; a smaller one has its edges removed from the queue, so it is
            /// never split again.
            /// </summary>
            internal virtual void UpdateComponent(YList<Node> a)
            {
                components[componentIds[a.First]] = a;
                if (a.Count > Math.Max(owner.splitSize, 1))
                {
                    RecalculateComponent(a);
                    return;
                }
                RemoveComponentEdges(a);
            }

            internal virtual void RecalculateComponent(YList<Node> component)
            {
                owner.betweenness.Compute(graph, component, betweennessValues);
                foreach (Node node in component)
                {
                    for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                    {
                        UpdateEdge(edge);
                    }
                }
            }

            /// <summary>
            /// With protection on, an edge with an endpoint of degree below 2 goes to
            /// double.MaxValue, which HasCandidates does not count.
            /// </summary>
            internal void UpdateEdge(Edge edge)
            {
                if (owner.protectLeafEdges && IsLeafEdge(edge))
                {
                    queue.ChangePriority(edge, double.MaxValue);
                    return;
                }
                queue.ChangePriority(edge, -betweennessValues[edge]);
            }

            internal void RemoveComponentEdges(YList<Node> a)
            {
                foreach (Node node in a)
                {
                    for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                    {
                        queue.Remove(edge);
                    }
                }
            }

            /// <summary>
            /// Runs on the edge about to be hidden, before Hide. A degree-2 endpoint will become a
            /// leaf, so its other edge is protected in advance. The target is checked only inside
            /// the source's degree-2 branch.
            /// </summary>
            internal void ProtectChainEdges(Edge a)
            {
                if (!owner.protectLeafEdges)
                {
                    return;
                }
                if (a.Source.Degree == 2)
                {
                    foreach (Edge edge in a.Source.Edges)
                    {
                        if (!edge.Equals(a))
                        {
                            queue.ChangePriority(edge, double.MaxValue);
                        }
                    }
                    if (a.Target.Degree == 2)
                    {
                        foreach (Edge edge2 in a.Target.Edges)
                        {
                            if (!edge2.Equals(a))
                            {
                                queue.ChangePriority(edge2, double.MaxValue);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Takes the highest-betweenness edge. While unprotected candidates remain, a leaf edge
            /// is re-queued at double.MaxValue and the next one is tried. If none remain, the leaf
            /// edge is returned anyway.
            /// </summary>
            internal virtual Edge RemoveNextEdge()
            {
                Edge edge = queue.RemoveMin();
                while (owner.protectLeafEdges && (IsLeafEdge(edge) && HasCandidates()))
                {
                    queue.Add(edge, double.MaxValue);
                    edge = queue.RemoveMin();
                }
                ProtectChainEdges(edge);
                return edge;
            }

            /// <summary>
            /// An edge counts as a candidate while its priority is below 1.0; protected edges sit
            /// at double.MaxValue and never count.
            /// </summary>
            internal bool HasCandidates()
            {
                return !queue.Empty && queue.GetMinPriority() < 1.0;
            }

            internal bool IsLeafEdge(Edge edge)
            {
                return edge.Source.Degree < 2 || edge.Target.Degree < 2;
            }

            internal YList<Node> GetComponent(Node node)
            {
                return components[componentIds[node]];
            }

            internal int GetComponentCount()
            {
                return componentCount;
            }

            internal IMapper<Node, int> GetComponentIds()
            {
                return componentIds;
            }

            internal MappedPriorityQueue<Edge> GetQueue()
            {
                return queue;
            }
        }
    }
}

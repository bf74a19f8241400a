/*
 * Provides four graph and geometry routines that share a few helper structures. A conflict graph
 * is split into independent sets by repeatedly picking one greedily and hiding it, then restoring
 * the graph. Axis-aligned bounds are intersected by a sweep over x with a fixed-size interval tree
 * over y. Core numbers are computed by peeling nodes from a degree-keyed queue. Successive
 * source-to-target paths are enumerated lazily from a shortest-path tree, per-node heaps of
 * sidetrack edges and a candidate queue. The graph routines hide edges or nodes through
 * LayoutGraphHider while they run and unhide them before returning.
 */
namespace W3
{
    using System.Collections.Generic;
    using zaldaNia.Annotations;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal static class IndependentSets
    {
        /// <summary>
        /// Returns one list per round; each list is independent among the nodes still visible in
        /// its round. Because chosen nodes are hidden before the next round, no two nodes in one
        /// list are adjacent in the original graph, and every node ends up in exactly one list. An
        /// empty graph yields an empty array.
        /// </summary>
        [NotNull]
        internal static List<Node>[] PartitionIntoIndependentSets([NotNull] LayoutGraph conflictGraph)
        {
            List<List<Node>> sets = new List<List<Node>>();
            // The hider records what is removed so the caller's graph can be restored once
            // partitioning ends.
            LayoutGraphHider hider = new LayoutGraphHider(conflictGraph);
            while (!conflictGraph.IsEmpty)
            {
                List<Node> list = FindIndependentSet(conflictGraph);
                sets.Add(list);
                // Incident edges are hidden before their nodes, so later rounds see degrees
                // computed without the nodes already placed.
                foreach (Node node in list)
                {
                    hider.HideEdges(node.Edges);
                }
                hider.HideNodes(list);
            }
            // Restores every hidden node and edge, so the caller gets its conflict graph back
            // unchanged.
            hider.UnhideAll();
            return sets.ToArray();
        }

        [NotNull]
        internal static List<Node> FindIndependentSet([NotNull] LayoutGraph conflictGraph)
        {
            List<Node> result = new List<Node>();
            // Keys start at each node's degree and are lowered as neighbours disappear, so they
            // track the degree within the part of the graph still in play.
            NodeIntPriorityQueue queue = new NodeIntPriorityQueue(conflictGraph);
            foreach (Node n in conflictGraph.Nodes)
            {
                queue.Add(n, n.Degree);
            }
            // A node is marked when it is chosen or when it is discarded as a neighbour of a
            // chosen node; marked nodes are skipped by both neighbour loops below.
            IMapper<Node, bool> handled = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[conflictGraph.Nodes.Count]);
            while (!queue.Empty)
            {
                Node v = queue.yNre();
                result.Add(v);
                handled[v] = true;
                // Before each unhandled neighbour u of v is removed, every unhandled neighbour of
                // u has its key lowered by one through ANrM and gNrR. For example, a node w
                // adjacent to two such neighbours drops by two.
                foreach (Node node in v.Neighbors)
                {
                    if (!handled[node])
                    {
                        foreach (Node v2 in node.Neighbors)
                        {
                            if (!handled[v2])
                            {
                                int degree = queue.ANrM(v2);
                                queue.gNrR(v2, degree - 1);
                            }
                        }
                    }
                }
                // Removal happens only after all the key updates above, so a neighbour adjacent to
                // another neighbour is still unmarked when its own key is adjusted.
                foreach (Node node2 in v.Neighbors)
                {
                    if (!handled[node2])
                    {
                        queue.sAD(node2);
                        handled[node2] = true;
                    }
                }
            }
            return result;
        }
    }
}

namespace W3
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using zaldaNia.Annotations;
    using zaldaNia.Geometry;
    using zaldaNia.Utils;

    internal static class RectangleIntersections
    {
        /// <summary>
        /// Reports every pair of objects whose bounds overlap, counting touching edges as overlap.
        /// Start and end events are processed in x order. A start first reports the new interval
        /// against the intervals still active, then inserts it. So each pair is reported when the
        /// later of its two start events is processed, with the newly starting object passed first.
        /// </summary>
        public static void FindIntersections<T>([NotNull] IEnumerable<T> planeObjects, [NotNull] IIntersectionHandler intersectionHandler) where T : IPlaneObject
        {
            if (planeObjects == null)
            {
                throw new ArgumentException("YList must not be null");
            }
            if (intersectionHandler == null)
            {
                throw new ArgumentException("IntersectionHandler must not be null");
            }
            // The objects are enumerated twice, once here and once for the y range below, so the
            // sequence must yield the same items each time.
            SweepEvent[] events = CreateEvents(planeObjects);
            SweepEvent sweepEvent;
            // The y range covers only bounds with non-negative height. For heights [0,4] and [2,9]
            // it becomes minY 0 and maxY 9. With no such bounds there are no events either, so the
            // unset extremes are never used.
            double minY = double.MaxValue, maxY = double.MinValue;
            IIntervalStructure structure;
            foreach (T planeObject in planeObjects)
            {
                RectD bounds = planeObject.Bounds;
                double height = bounds.Height;
                if (height >= 0.0)
                {
                    minY = Math.Min(minY, bounds.Y);
                    maxY = Math.Max(maxY, bounds.Y + height);
                }
            }
            // Fifteen buckets form a complete binary tree of depth three: indices 0 to 6 are inner
            // nodes and 7 to 14 are leaves.
            structure = new IntervalTree(minY, maxY, 15);
            for (int n = 0; n < events.Length; n++)
            {
                sweepEvent = events[n];
                switch (sweepEvent.Kind)
                {
                    // Reporting before inserting keeps an object from being paired with itself.
                    case 0:
                        structure.ReportIntersections(sweepEvent.Range, intersectionHandler);
                        structure.Insert(sweepEvent.Range);
                        break;
                    case 1:
                        structure.Remove(sweepEvent.Range);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a start event at X and an end event at X plus width for each bounds that has
        /// non-negative width and height. Both events share one SweepInterval. Zero-sized bounds
        /// are kept.
        /// </summary>
        [NotNull]
        internal static SweepEvent[] CreateEvents<T>([NotNull] IEnumerable<T> objects) where T : IPlaneObject
        {
            YList<SweepEvent> yList = new YList<SweepEvent>();
            foreach (T planeObject in objects)
            {
                RectD rectD = planeObject.Bounds;
                double height = rectD.Height;
                double width = rectD.Width;
                if (!(height < 0.0) && !(width < 0.0))
                {
                    SweepInterval interval = new SweepInterval(rectD.Y, rectD.Y + height, planeObject);
                    SweepEvent start = new SweepEvent(rectD.X, 0, interval);
                    SweepEvent end = new SweepEvent(rectD.X + width, 1, interval);
                    yList.Add(start);
                    yList.Add(end);
                }
            }
            SweepEvent[] array = yList.ToArray();
            // A stable sort keeps events that compare equal, such as two starts at the same x, in
            // input order.
            ArrayOps.StableSort<SweepEvent, SweepEvent>(array, new EventComparer());
            return array;
        }

        /// <summary>
        /// Kind is 0 for a start and 1 for an end. Coordinate is the x position the sweep orders
        /// by, and Range is the y interval the event adds or removes.
        /// </summary>
        internal sealed class SweepEvent
        {
            internal readonly double Coordinate;
            internal readonly int Kind;
            internal readonly SweepInterval Range;

            public SweepEvent(double coordinate, int kind, [NotNull] SweepInterval range)
            {
                Range = range;
                Coordinate = coordinate;
                Kind = kind;
            }

            [SpecialName]
            public double GetCoordinate()
            {
                return Coordinate;
            }

            [SpecialName]
            public int GetKind()
            {
                return Kind;
            }

            [NotNull]
            public SweepInterval Interval
            {
                get { return Range; }
            }
        }

        /// <summary>
        /// Orders events by coordinate, placing starts before ends at equal coordinates. Null
        /// arguments are delegated to CompareNulls.
        /// </summary>
        internal class EventComparer : IComparer<SweepEvent>
        {
            public int Compare(SweepEvent a, SweepEvent b)
            {
                if (a == null || b == null)
                {
                    return W3.IEnumerableExtensions.CompareNulls<SweepEvent>(a, b);
                }
                if (a.Coordinate < b.Coordinate)
                {
                    return -1;
                }
                if (a.Coordinate > b.Coordinate)
                {
                    return 1;
                }
                // With an end at x equal to another object's start, the start comes first, so
                // bounds that only touch at that x are still reported.
                if (a.Kind == 1 && b.Kind == 0)
                {
                    return 1;
                }
                if (a.Kind == 0 && b.Kind == 1)
                {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// A closed y interval. Owner is what the intersection handler receives, and Cell is the
        /// list cell that currently holds this interval inside an IntervalTree.
        /// </summary>
        internal sealed class SweepInterval
        {
            internal readonly double Min;
            internal readonly double Max;
            internal readonly int Tag;
            internal object Owner;
            /// <summary>
            /// Set by Insert and read by Remove to unlink the interval without searching the
            /// bucket.
            /// </summary>
            internal ListCell<object> Cell;

            public SweepInterval(double min, double max, [CanBeNull] object owner) : this(min, max, owner, 0)
            {
            }

            public SweepInterval(double min, double max, [CanBeNull] object owner, int tag)
            {
                Min = min;
                Max = max;
                Tag = tag;
                Owner = owner;
            }
        }

        /// <summary>
        /// Stores each interval in one bucket of an implicit binary tree in which node i has
        /// children 2i+1 and 2i+2. Insert, Remove and Report all descend using the same split
        /// computation from (minY, maxY). That shared rule is what lets Remove find the bucket
        /// Insert chose and lets Report visit it, so the three must be changed together.
        /// </summary>
        internal sealed class IntervalTree : IIntervalStructure
        {
            internal YList<object>[] buckets;
            /// <summary>
            /// Recycled list cells, chained through their Info field: each free cell's Info holds
            /// the next free cell, and null ends the chain.
            /// </summary>
            internal ListCell<object> freeCells;
            internal readonly double minY;
            internal readonly double maxY;
            internal readonly double extent;
            internal readonly int innerNodeCount;

            internal IntervalTree(double minY, double maxY, int bucketCount)
            {
                buckets = new YList<object>[bucketCount];
                for (int i = 0; i < buckets.Length; i++)
                {
                    buckets[i] = new YList<object>();
                }
                this.minY = minY;
                this.maxY = maxY;
                extent = maxY - minY + 1.0;
                // With 15 buckets this is 7, so a descent stops at index 7 or deeper, for example
                // at 0, 1, 3, 7 when every step goes to the lower side.
                innerNodeCount = buckets.Length / 2;
            }

            /// <summary>
            /// Descends while the interval lies entirely on one side of split, and stops at the
            /// first inner node it straddles or at a leaf. A free cell is reused if one exists;
            /// otherwise the bucket allocates one.
            /// </summary>
            public void Insert([NotNull] SweepInterval interval)
            {
                int index = 0;
                double lower = minY;
                double upper = maxY;
                while (index < innerNodeCount)
                {
                    double split = 0.5 * (upper - lower);
                    if (interval.Max < split)
                    {
                        index = (index << 1) + 1;
                        upper = split;
                        continue;
                    }
                    // An interval with Min <= split <= Max stays at this node, so every interval
                    // stored at an inner node contains that node's split value.
                    if (!(interval.Min > split))
                    {
                        break;
                    }
                    index = (index << 1) + 2;
                    lower = split;
                }
                // Pops the head of the free chain: its Info is saved as the new head before being
                // overwritten with the interval.
                if (freeCells != null)
                {
                    ListCell<object> nextFree = (ListCell<object>)freeCells.Info;
                    freeCells.Info = interval;
                    buckets[index].AddLastCell(freeCells);
                    interval.Cell = freeCells;
                    freeCells = nextFree;
                }
                else
                {
                    interval.Cell = buckets[index].AddLast(interval);
                }
            }

            /// <summary>
            /// Precondition: the interval was inserted and not yet removed, so Cell is its live
            /// cell. The descent repeats Insert's path to locate the bucket.
            /// </summary>
            public void Remove([NotNull] SweepInterval interval)
            {
                int index = 0;
                double lower = minY;
                double upper = maxY;
                while (index < innerNodeCount)
                {
                    double split = 0.5 * (upper - lower);
                    if (interval.Max < split)
                    {
                        index = (index << 1) + 1;
                        upper = split;
                        continue;
                    }
                    if (!(interval.Min > split))
                    {
                        break;
                    }
                    index = (index << 1) + 2;
                    lower = split;
                }
                // After unlinking, the cell becomes the new head of the free chain, and its Info
                // now links to the previous head. The interval's Cell still refers to it, so the
                // interval must not be removed twice.
                buckets[index].RemoveCell(interval.Cell);
                interval.Cell.Info = freeCells;
                freeCells = interval.Cell;
            }

            /// <summary>
            /// Reports every stored interval that overlaps the query. At an inner node, intervals
            /// stored in the subtree on the far side of split cannot overlap a query lying entirely
            /// on one side of it, so only one child is visited. Intervals stored at this node still
            /// need the overlap test, because they contain split but may not reach the query.
            /// </summary>
            internal void Report([NotNull] SweepInterval interval, [NotNull] IIntersectionHandler handler, int index, double lower, double upper)
            {
                double split = 0.5 * (upper - lower);
                object owner = interval.Owner;
                if (index < innerNodeCount)
                {
                    if (interval.Max < split)
                    {
                        for (ListCell<object> cell = buckets[index].FirstCell; cell != null; cell = cell.Next)
                        {
                            SweepInterval other = (SweepInterval)cell.Info;
                            if (other.Max >= interval.Min && other.Min <= interval.Max)
                            {
                                handler.HandleIntersection(owner, other.Owner);
                            }
                        }
                        Report(interval, handler, (index << 1) + 1, lower, split);
                        return;
                    }
                    if (interval.Min > split)
                    {
                        for (ListCell<object> cell2 = buckets[index].FirstCell; cell2 != null; cell2 = cell2.Next)
                        {
                            SweepInterval other2 = (SweepInterval)cell2.Info;
                            if (other2.Max >= interval.Min && other2.Min <= interval.Max)
                            {
                                handler.HandleIntersection(owner, other2.Owner);
                            }
                        }
                        Report(interval, handler, (index << 1) + 2, split, upper);
                    }
                    else
                    {
                        // Here both the query and every interval stored at this node contain
                        // split, so they overlap without testing. Both subtrees can still hold
                        // overlapping intervals.
                        for (ListCell<object> cell3 = buckets[index].FirstCell; cell3 != null; cell3 = cell3.Next)
                        {
                            SweepInterval other3 = (SweepInterval)cell3.Info;
                            handler.HandleIntersection(owner, other3.Owner);
                        }
                        Report(interval, handler, (index << 1) + 1, lower, split);
                        Report(interval, handler, (index << 1) + 2, split, upper);
                    }
                    return;
                }
                // Leaves have no children, so overlap is tested directly.
                for (ListCell<object> cell4 = buckets[index].FirstCell; cell4 != null; cell4 = cell4.Next)
                {
                    SweepInterval other4 = (SweepInterval)cell4.Info;
                    if (other4.Max >= interval.Min && other4.Min <= interval.Max)
                    {
                        handler.HandleIntersection(owner, other4.Owner);
                    }
                }
            }

            public void ReportIntersections([NotNull] SweepInterval interval, [NotNull] IIntersectionHandler handler)
            {
                Report(interval, handler, 0, minY, maxY);
            }
        }

        internal interface IIntervalStructure
        {
            void Insert([NotNull] SweepInterval interval);

            void Remove([NotNull] SweepInterval interval);

            void ReportIntersections([NotNull] SweepInterval interval, [NotNull] IIntersectionHandler handler);
        }

        /// <summary>
        /// Receives the owners of two overlapping objects, the newly started one first.
        /// </summary>
        public interface IIntersectionHandler
        {
            void HandleIntersection([CanBeNull] object a, [CanBeNull] object b);
        }
    }
}

namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    /// <summary>
    /// Peels nodes from a queue keyed by remaining degree. Each removed node is assigned the
    /// running maximum of the keys seen when it is removed.
    /// </summary>
    internal sealed class CoreDecomposition
    {
        private CoreDecomposition()
        {
        }

        /// <summary>
        /// The limit is the edge count plus one. Keys start at degrees and only decrease, so no key
        /// can reach that limit, the loop never stops early, and every node receives a number. An
        /// empty graph returns 0.
        /// </summary>
        internal static int ComputeDegeneracy(LayoutGraph graph, IMapper<Node, int> coreNumbers)
        {
            return ComputeCoreNumbers(graph, coreNumbers, graph.Edges.Count + 1);
        }

        /// <summary>
        /// The returned nodes are those still marked -1, meaning they were left in the queue when
        /// the running value first reached k. With k at or below zero no node is peeled, so every
        /// node is returned.
        /// </summary>
        internal static YList<Node> FindCore(LayoutGraph graph, int k)
        {
            IMapper<Node, int> coreNumbers = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
            ComputeCoreNumbers(graph, coreNumbers, k);
            YList<Node> yList = new YList<Node>();
            foreach (Node node in graph.Nodes)
            {
                if (coreNumbers[node] == -1)
                {
                    yList.Add(node);
                }
            }
            return yList;
        }

        /// <summary>
        /// Returns the final running value and writes each peeled node's value into coreNumbers.
        /// Nodes left in the queue when the limit is reached keep -1.
        /// </summary>
        private static int ComputeCoreNumbers(LayoutGraph graph, IMapper<Node, int> coreNumbers, int limit)
        {
            LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
            // Self-loops are hidden for the run so they don't add to the degrees and neighbour
            // keys used here; UnhideAll restores them at the end.
            foreach (Edge edge in graph.Edges)
            {
                if (edge.SelfLoop)
                {
                    layoutGraphHider.Hide(edge);
                }
            }
            LayoutAbortController layoutAbortController = graph.Context.LayoutAbortController;
            NodeIntPriorityQueue queue = new NodeIntPriorityQueue(graph);
            int steps = 0;
            foreach (Node node in graph.Nodes)
            {
                coreNumbers[node] = -1;
                queue.Add(node, node.Degree);
                // Every 2500 counted steps the abort controller is consulted, which lets a long
                // run be cancelled between iterations.
                if (++steps >= 2500)
                {
                    layoutAbortController.Check();
                    steps = 0;
                }
            }
            int core = 0;
            while (!queue.Empty)
            {
                // The running value never decreases. For example, keys seen as 2, 1, 3 assign 2,
                // 2, 3.
                int minDegree = queue.UAj();
                core = System.Math.Max(core, minDegree);
                // Stopping here leaves the current node and all others still queued at -1, which
                // is what FindCore collects.
                if (core >= limit)
                {
                    break;
                }
                Node node2 = queue.yNre();
                coreNumbers[node2] = core;
                steps++;
                // Only neighbours still in the queue are lowered; already peeled nodes keep their
                // assigned value.
                foreach (Node node3 in node2.Neighbors)
                {
                    if (queue.Contains(node3))
                    {
                        queue.gNrR(node3, queue.ANrM(node3) - 1);
                        steps++;
                    }
                }
                if (steps >= 2500)
                {
                    layoutAbortController.Check();
                    steps = 0;
                }
            }
            layoutGraphHider.UnhideAll();
            return core;
        }
    }
}

namespace W3
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    /// <summary>
    /// Enumerates source-to-target paths in increasing cost. Each path is the tree path toward
    /// target with a sequence of sidetrack edges spliced in. The fields below are filled by an
    /// enumerator's first MoveNext and read by later steps. They belong to this instance, so every
    /// enumerator created from it writes the same arrays.
    /// </summary>
    internal sealed class KShortestPaths
    {
        private HeapNode[] heaps;
        private Node[] nodes;
        private IMapper<Edge, double> sidetrackCosts;
        private IMapper<Edge, bool> isSidetrack;

        /// <summary>
        /// Nothing is computed here. Each enumeration creates a fresh PathEnumerator, so
        /// enumerating twice repeats the whole computation.
        /// </summary>
        public IEnumerable<IList<Edge>> FindPaths(LayoutGraph graph, IMapper<Edge, double> costs, Node source, Node target, int maxPaths)
        {
            EnumeratorFactory factory = new EnumeratorFactory { Owner = this, Graph = graph, Costs = costs, Source = source, Target = target, MaxPaths = maxPaths };
            return new DelegateEnumerable<YList<Edge>>(factory.CreateEnumerator);
        }

        /// <summary>
        /// Builds the heap for one node from its sidetrack out-edges. The cheapest sidetrack
        /// becomes the heap node's key, and the rest go into OtherEdges keyed by their sidetrack
        /// cost. This node is then merged into the parent's heap. The parent's heap must already
        /// exist, which ComputeFirst guarantees by visiting parents first.
        /// </summary>
        internal void BuildHeap(int nodeIndex, int parentIndex)
        {
            HeapNode parentHeap = ((parentIndex != -1) ? heaps[parentIndex] : null);
            int otherCount = 0;
            Edge best = null;
            // Finds the cheapest sidetrack, keeping the earlier edge on ties. otherCount ends as
            // the number of sidetracks minus one. An edge displaced as best is counted among the
            // others, because the second pass collects every sidetrack except the final best.
            for (Edge edge = nodes[nodeIndex].FirstOutEdge; edge != null; edge = edge.Next)
            {
                bool sidetrack = isSidetrack[edge];
                double cost = sidetrackCosts[edge];
                if (sidetrack)
                {
                    if (best == null)
                    {
                        best = edge;
                    }
                    else
                    {
                        if (cost < sidetrackCosts[best])
                        {
                            best = edge;
                        }
                        otherCount++;
                    }
                }
            }
            if (best != null)
            {
                heaps[nodeIndex] = new HeapNode();
                heaps[nodeIndex].SidetrackEdge = best;
                heaps[nodeIndex].OtherCount = otherCount;
                heaps[nodeIndex].NodeIndex = nodeIndex;
                if (otherCount > 0)
                {
                    Edge[] array = new Edge[otherCount];
                    int count = 0;
                    for (Edge edge3 = nodes[nodeIndex].FirstOutEdge; edge3 != null; edge3 = edge3.Next)
                    {
                        if (isSidetrack[edge3] && edge3 != best)
                        {
                            array[count++] = edge3;
                        }
                    }
                    Heap otherEdges = new Heap();
                    foreach (Edge edge4 in array)
                    {
                        otherEdges.Insert(sidetrackCosts[edge4], edge4);
                    }
                    heaps[nodeIndex].OtherEdges = otherEdges;
                }
                else
                {
                    heaps[nodeIndex].OtherEdges = null;
                }
                // The result combines this node's entry with every entry in the parent's heap,
                // while the parent's heap itself is left unchanged for its other children.
                heaps[nodeIndex] = Merge(parentHeap, heaps[nodeIndex]);
            }
            else
            {
                // A node without sidetracks shares its parent's heap object; the tree root without
                // sidetracks gets null.
                heaps[nodeIndex] = parentHeap;
            }
        }

        /// <summary>
        /// Follows treeEdges from start, moving to each edge's Target until end is reached.
        /// Precondition: that chain leads to end, because a node without a tree edge before end
        /// causes a null dereference.
        /// </summary>
        internal void AppendTreePath(Node start, Node end, IMapper<Node, Edge> treeEdges, YList<Edge> path)
        {
            Node node = start;
            while (node != end)
            {
                Edge item = treeEdges[node];
                path.Add(item);
                node = item.Target;
            }
        }

        /// <summary>
        /// Inserts a single node into a heap ordered by sidetrack cost without modifying the given
        /// heap. Only the nodes on the insertion path are cloned, and untouched subtrees are
        /// shared. Into an empty heap the inserted node becomes a leaf of rank 0.
        /// </summary>
        internal HeapNode Merge(HeapNode heap, HeapNode inserted)
        {
            if (heap == null)
            {
                inserted.Left = (inserted.Right = null);
                inserted.Rank = 0;
                return inserted;
            }
            // Shallow clone: the copy shares children and OtherEdges with the original, which
            // keeps older heaps valid. Rank grows by one for each insertion passing through.
            HeapNode copy = (HeapNode)heap.Clone();
            copy.Rank++;
            // The insertion continues into the side with the smaller rank, with an empty left side
            // taken first, which keeps the tree roughly balanced.
            bool goLeft = copy.Left == null || (copy.Right != null && copy.Right.Rank > copy.Left.Rank);
            // If the inserted node is cheaper, it takes the copy's place and children, and the
            // copy is pushed down. This keeps every parent no more expensive than its children.
            if (sidetrackCosts[copy.SidetrackEdge] > sidetrackCosts[inserted.SidetrackEdge])
            {
                inserted.Left = copy.Left;
                inserted.Right = copy.Right;
                inserted.Rank = copy.Rank;
                if (goLeft)
                {
                    inserted.Left = Merge(inserted.Left, copy);
                }
                else
                {
                    inserted.Right = Merge(inserted.Right, copy);
                }
                return inserted;
            }
            if (goLeft)
            {
                copy.Left = Merge(copy.Left, inserted);
            }
            else
            {
                copy.Right = Merge(copy.Right, inserted);
            }
            return copy;
        }

        /// <summary>
        /// Wraps a factory so that each GetEnumerator call produces a new enumerator.
        /// </summary>
        internal sealed class DelegateEnumerable<T> : IEnumerable<T>, IEnumerable
        {
            private readonly Func<IEnumerator<T>> factory;

            public DelegateEnumerable(Func<IEnumerator<T>> factory)
            {
                this.factory = factory;
            }

            public IEnumerator<T> GetEnumerator()
            {
                return factory();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// The first MoveNext computes the shortest path and builds the heaps. Each later MoveNext
        /// extracts the cheapest candidate from queue and turns it into a path. Candidates are
        /// linked through Previous, and visited keeps each extracted candidate.
        /// </summary>
        internal sealed class PathEnumerator : IEnumerator<YList<Edge>>, IEnumerator, IDisposable
        {
            internal LayoutGraph graph;
            internal IMapper<Edge, double> costs;
            internal Node source;
            internal Node target;
            internal int initialCapacity;
            internal int maxPaths;
            internal int pathCount;
            internal Candidate nextCandidate;
            internal IMapper<Node, Edge> treeEdges;
            internal IMapper<Node, double> distances;
            internal Heap queue;
            internal Candidate[] visited;
            internal int visitedCount;
            internal YList<Edge> current;
            private readonly KShortestPaths owner;
            private bool first = true;

            internal PathEnumerator(KShortestPaths owner, LayoutGraph graph, IMapper<Edge, double> costs, Node source, Node target, int initialCapacity, int maxPaths)
            {
                this.owner = owner;
                this.graph = graph;
                this.costs = costs;
                this.source = source;
                this.target = target;
                this.initialCapacity = initialCapacity;
                this.maxPaths = maxPaths;
            }

            /// <summary>
            /// Returns false once a step produces no path; Current is then null.
            /// </summary>
            public bool MoveNext()
            {
                if (first)
                {
                    first = false;
                    ComputeFirst();
                }
                else
                {
                    ComputeNext();
                }
                return current != null;
            }

            /// <summary>
            /// Only first and current are cleared; pathCount and the candidate queue keep their
            /// values.
            /// </summary>
            public void Reset()
            {
                first = true;
                current = null;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public YList<Edge> Current
            {
                get { return current; }
            }

            /// <summary>
            /// Leaves current null when target is unreachable from source. Otherwise it sets the
            /// shortest path and, when initialCapacity exceeds 1, prepares the sidetrack heaps and
            /// the first candidate.
            /// </summary>
            internal void ComputeFirst()
            {
                current = null;
                treeEdges = W3.ArrayMappers.CreateNodeMapper<Edge>(new Edge[graph.Nodes.Count]);
                distances = W3.ArrayMappers.CreateNodeMapper<double>(new double[graph.Nodes.Count]);
                // tXqB is called with target as root on the reversed graph. Reversing again
                // restores the graph before treeEdges is followed forward, in which each node's
                // tree edge has the next node toward target as its Target.
                foreach (Edge edge in graph.Edges)
                {
                    GraphPathHelpers.ReverseEdge(graph, edge);
                }
                ShortestPaths.tXqB(graph, target, true, costs, distances, treeEdges);
                foreach (Edge edge2 in graph.Edges)
                {
                    GraphPathHelpers.ReverseEdge(graph, edge2);
                }
                YList<Edge> yList = new YList<Edge>();
                // source equal to target yields an empty first path.
                if (treeEdges[source] != null || source == target)
                {
                    owner.AppendTreePath(source, target, treeEdges, yList);
                    current = yList;
                    if (initialCapacity > 1)
                    {
                        owner.nodes = graph.Collect_All_Nodes();
                        owner.heaps = new HeapNode[graph.Nodes.Count];
                        owner.sidetrackCosts = W3.ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);
                        owner.isSidetrack = W3.ArrayMappers.CreateEdgeMapper<bool>(new bool[graph.Edges.Count]);
                        foreach (Node node in graph.Nodes)
                        {
                            Edge treeEdge = treeEdges[node];
                            for (Edge edge4 = node.FirstOutEdge; edge4 != null; edge4 = edge4.Next)
                            {
                                // A sidetrack is any out-edge other than the node's tree edge
                                // whose head has a finite distance. Its cost is the extra length
                                // of taking it: with distance 5 at the node, edge cost 3 and
                                // distance 4 at the head, the cost is 3-(5-4)=2.
                                if (edge4 != treeEdge && distances[edge4.Target] < double.MaxValue)
                                {
                                    double cost = costs[edge4] - (distances[node] - distances[edge4.Target]);
                                    owner.sidetrackCosts[edge4] = cost;
                                    owner.isSidetrack[edge4] = true;
                                }
                            }
                        }
                        // Starting from target, a node is pushed only from its tree parent's
                        // in-edge scan, so every node's parent heap is built before the node's own
                        // heap.
                        ArrayStack<Node> pending = new ArrayStack<Node>(graph.Nodes.Count);
                        pending.CgT(target);
                        while (!pending.Empty)
                        {
                            Node node2 = pending.hgJ();
                            Edge edge5 = treeEdges[node2];
                            owner.BuildHeap(node2.Index, (edge5 == null) ? (-1) : edge5.Target.Index);
                            for (Edge edge6 = node2.FirstInEdge; edge6 != null; edge6 = edge6.NextLinked)
                            {
                                Node edgeSource = edge6.Source;
                                if (treeEdges[edgeSource] == edge6)
                                {
                                    pending.CgT(edgeSource);
                                }
                            }
                        }
                        // Without a heap at source there is no sidetrack on any route from source,
                        // so queue stays null and only the first path is produced. Otherwise the
                        // first candidate is the root of source's heap, costing that root's
                        // sidetrack cost.
                        if (owner.heaps[source.Index] != null)
                        {
                            visited = new Candidate[initialCapacity + 1];
                            visitedCount = 0;
                            nextCandidate = new Candidate();
                            nextCandidate.Cost = owner.sidetrackCosts[owner.heaps[source.Index].SidetrackEdge];
                            nextCandidate.Position = -1;
                            nextCandidate.Heap = owner.heaps[source.Index];
                            nextCandidate.Previous = null;
                            queue = new Heap();
                            // The queue receives clones, so the reused nextCandidate template can
                            // be changed afterwards without affecting queued entries.
                            queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                        }
                    }
                    // Counts the first path, so ComputeNext can allow only maxPaths minus one
                    // further paths.
                    pathCount++;
                }
            }

            /// <summary>
            /// Turns the cheapest queued candidate into a path, then adds that candidate's
            /// successors to the queue. For example, with maxPaths 3 the counter reaches 2 and 3
            /// for two paths here, and the next call fails at 4. A maxPaths of 0 or 1 still yields
            /// the first path.
            /// </summary>
            internal void ComputeNext()
            {
                current = null;
                if (queue != null && !queue.Empty && ++pathCount <= maxPaths)
                {
                    Candidate candidate = (Candidate)queue.GetMin().GetValue();
                    YList<Edge> sidetracks = new YList<Edge>();
                    Edge edge;
                    // Position -1 selects the heap node's own sidetrack; a non-negative position
                    // selects an entry of its OtherEdges.
                    if (candidate.Position == -1)
                    {
                        edge = candidate.Heap.SidetrackEdge;
                    }
                    else
                    {
                        edge = (Edge)candidate.Heap.OtherEdges.GetItem(candidate.Position).GetValue();
                    }
                    sidetracks.Push(edge);
                    // Walks back to the first candidate and collects only the sidetracks that
                    // remain in the path. A step that appended a new sidetrack is either a
                    // position -1 candidate reached from an ancestor with a non-negative position,
                    // or one outside the ancestor's Left and Right. Such a step keeps the
                    // ancestor's edge. Steps to a heap child or to OtherEdges position 0 or
                    // further only swapped the ancestor's edge out.
                    for (Candidate previous = candidate.Previous; previous != null; previous = previous.Previous)
                    {
                        if ((previous.Position != -1) || ((candidate.Position != 0) && (candidate.Heap != previous.Heap.Left) && (candidate.Heap != previous.Heap.Right)))
                        {
                            if ((previous.Position < 0) || (candidate.Position == -1))
                            {
                                if (previous.Position == -1)
                                {
                                    edge = previous.Heap.SidetrackEdge;
                                }
                                else
                                {
                                    edge = (Edge)previous.Heap.OtherEdges.GetItem(previous.Position).GetValue();
                                }
                                sidetracks.Push(edge);
                            }
                        }
                        candidate = previous;
                    }
                    // Sidetracks are read in source-to-target order, while the walk above met them
                    // newest first. Each one is reached by following tree edges, then taken, and
                    // the final tree path leads to target.
                    YList<Edge> path = new YList<Edge>();
                    Node node = source;
                    foreach (Edge edge2 in sidetracks)
                    {
                        owner.AppendTreePath(node, edge2.Source, treeEdges, path);
                        node = edge2.Target;
                        path.Add(edge2);
                    }
                    owner.AppendTreePath(node, target, treeEdges, path);
                    current = path;
                    // Grows by the current length capped at 1024: 32 becomes 64, and 2048 becomes
                    // 3072.
                    if (visited.Length <= visitedCount)
                    {
                        Candidate[] array = new Candidate[visited.Length + System.Math.Min(visited.Length, 1024)];
                        Array.Copy(visited, 0, array, 0, visited.Length);
                        visited = array;
                    }
                    // Removes the same candidate that was peeked above and makes it the Previous
                    // of every successor built below.
                    visited[visitedCount++] = (nextCandidate.Previous = (Candidate)queue.ExtractMin().GetValue());
                    int position = nextCandidate.Previous.Position;
                    HeapNode heap = nextCandidate.Previous.Heap;
                    double cost = nextCandidate.Previous.Cost;
                    Edge removed;
                    // Successors that swap the removed edge for the next cheaper ones in the heap:
                    // its Left and Right heap children, and the smallest of the node's OtherEdges.
                    // Each costs the old cost plus the new edge's sidetrack cost minus the removed
                    // edge's.
                    if (position == -1)
                    {
                        removed = heap.SidetrackEdge;
                        nextCandidate.Position = -1;
                        if (heap.Left != null)
                        {
                            nextCandidate.Heap = heap.Left;
                            // For example, old cost 2, removed edge 1 and left child's edge 1.5
                            // give 2.5.
                            nextCandidate.Cost = cost + owner.sidetrackCosts[nextCandidate.Heap.SidetrackEdge] - owner.sidetrackCosts[removed];
                            queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                        }
                        if (heap.Right != null)
                        {
                            nextCandidate.Heap = heap.Right;
                            nextCandidate.Cost = cost + owner.sidetrackCosts[nextCandidate.Heap.SidetrackEdge] - owner.sidetrackCosts[removed];
                            queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                        }
                        if (heap.OtherCount > 0)
                        {
                            nextCandidate.Position = 0;
                            nextCandidate.Heap = heap;
                            Edge edge3 = (Edge)nextCandidate.Heap.OtherEdges.GetItem(0).GetValue();
                            nextCandidate.Cost = cost + owner.sidetrackCosts[edge3] - owner.sidetrackCosts[removed];
                            queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                        }
                    }
                    else
                    {
                        // OtherEdges positions are walked as an array-indexed binary tree:
                        // position p has children 2p+1 and 2p+2 below OtherCount. With OtherCount
                        // 3, position 0 yields 1 and 2, while position 1 yields none.
                        removed = (Edge)heap.OtherEdges.GetItem(position).GetValue();
                        nextCandidate.Heap = heap;
                        int child = 2 * position + 1;
                        if (heap.OtherCount > child)
                        {
                            nextCandidate.Position = child;
                            Edge edge4 = (Edge)nextCandidate.Heap.OtherEdges.GetItem(child).GetValue();
                            nextCandidate.Cost = cost + owner.sidetrackCosts[edge4] - owner.sidetrackCosts[removed];
                            queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                            if (heap.OtherCount > (child = child + 1))
                            {
                                nextCandidate.Position = child;
                                Edge edge5 = (Edge)nextCandidate.Heap.OtherEdges.GetItem(child).GetValue();
                                nextCandidate.Cost = cost + owner.sidetrackCosts[edge5] - owner.sidetrackCosts[removed];
                                queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                            }
                        }
                    }
                    // Appends another sidetrack after the removed edge, using the root of its head
                    // node's heap; the cost grows by that root's sidetrack cost.
                    if (owner.heaps[removed.Target.Index] != null)
                    {
                        nextCandidate.Position = -1;
                        nextCandidate.Heap = owner.heaps[removed.Target.Index];
                        nextCandidate.Cost = cost + owner.sidetrackCosts[nextCandidate.Heap.SidetrackEdge];
                        queue.Insert(nextCandidate.Cost, nextCandidate.Clone());
                    }
                }
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// A node of the merged sidetrack heap. SidetrackEdge is the cheapest sidetrack of the tree
        /// node NodeIndex, and OtherEdges with OtherCount holds that node's remaining sidetracks.
        /// The shallow Clone is what Merge relies on to share subtrees.
        /// </summary>
        internal sealed class HeapNode : ICloneable
        {
            internal HeapNode Left;
            internal HeapNode Right;
            internal int Rank;
            internal Edge SidetrackEdge;
            internal Heap OtherEdges;
            internal int OtherCount;
            internal int NodeIndex;

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        /// <summary>
        /// A queued choice: the heap node and position of the last sidetrack, the chain of earlier
        /// choices, and the total extra cost over the shortest path.
        /// </summary>
        internal sealed class Candidate : ICloneable
        {
            internal HeapNode Heap;
            internal int Position;
            internal Candidate Previous;
            internal double Cost;

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        /// <summary>
        /// Captures FindPaths' arguments so each enumeration can start a new PathEnumerator.
        /// </summary>
        private sealed class EnumeratorFactory
        {
            public KShortestPaths Owner;
            public LayoutGraph Graph;
            public IMapper<Edge, double> Costs;
            public Node Source;
            public Node Target;
            public int MaxPaths;

            internal IEnumerator<YList<Edge>> CreateEnumerator()
            {
                // 31 is passed as initialCapacity, which enables sidetrack setup and gives visited
                // an initial length of 32.
                return new PathEnumerator(Owner, Graph, Costs, Source, Target, 31, MaxPaths);
            }
        }
    }
}

/*
 * Spreads apart vertical segments of orthogonal edge paths that share an x-coordinate and overlap
 * in y, keeping a minimum distance and an order that limits crossings. ApplyLayoutImpl first
 * sweeps the graph as given and under a right-to-left orientation, adding pairwise order votes per
 * edge direction into one matrix. ComputeSegmentOrder turns these votes into an acyclic graph and
 * numbers it into upwardOrder and downwardOrder. Two distribution sweeps then group segments by x,
 * bound them by lines built from node sides and placed segments, and write SegmentPlacer's
 * x-values into the paths. CompareSegments reads the order arrays, so the order must exist before
 * distribution.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

// ReSharper disable once CheckNamespace

namespace W3 {
    /// <summary>
    /// A layout stage that distributes the vertical segments of orthogonal edge routes such that
    /// parallel segments keep a minimum distance and cross each other as rarely as possible.
    /// </summary>
    sealed class SegmentDistributionStage : LayoutStageBase
    {
        #region Inner Type Declarations
        /// <summary>
        /// Types of the elements that are processed during the sweep.
        /// </summary>
        internal enum ElementType : sbyte {
            /// <summary>
            /// A vertical edge segment.
            /// </summary>
            Segment = 0,
            /// <summary>
            /// The east border of a node.
            /// </summary>
            EastSide = 1,
            /// <summary>
            /// The west border of a node.
            /// </summary>
            WestSide = 2,
            /// <summary>
            /// The lower end of the y-range of a segment.
            /// </summary>
            IntervalStart = 3,
            /// <summary>
            /// The upper end of the y-range of a segment.
            /// </summary>
            IntervalEnd = 4
        }
        #endregion

        /// <summary>
        /// The minimal distance between two parallel segments.
        /// </summary>
        private double minimumDistance = 10.0d;

        /// <summary>
        /// The layout graph.
        /// </summary>
        private LayoutGraph layoutGraph;

        /// <summary>
        /// The grid spacing to use.
        /// </summary>
        private double gridSpacing = 10.0d;

        /// <summary>
        /// The abort controller that can be used to abort the layout.
        /// </summary>
        private LayoutAbortController abortController;

        /// <summary>
        /// Compares segments by the computed order of their edge ends.
        /// </summary>
        private readonly IComparer<object> segmentComparer;

        /// <summary>
        /// Order positions of the edges for upward segments.
        /// </summary>
        private int[] upwardOrder;

        /// <summary>
        /// Order positions of the edges for downward segments.
        /// </summary>
        private int[] downwardOrder;

        /// <summary>
        /// States whether the graph is currently processed in its original orientation.
        /// </summary>
        private bool originalOrientation;

        /// <summary>
        /// States whether or not the distance between segments may be reduced
        /// if the segments do not fit.
        /// </summary>
        private bool reduceDistances;

        /// <summary>
        /// States whether or not finer grids are tried if the segments do not fit.
        /// </summary>
        private bool spreadSegments;

        /// <summary>
        /// States whether or not segments are placed on a grid.
        /// </summary>
        private bool useGrid;

        /// <summary>
        /// The grid offset used in the original orientation.
        /// </summary>
        private double gridOffset;

        /// <summary>
        /// The grid offset used in the mirrored orientation.
        /// </summary>
        private double mirroredGridOffset;

        /// <summary>
        /// States whether or not the first and the last segment of each edge are kept in place.
        /// </summary>
        private bool lockEndSegments;

        /// <summary>
        /// Passes null as the core layout to the base. Spreading and distance reduction start
        /// enabled, while grid use and end-segment locking keep their default of false.
        /// segmentComparer wraps CompareSegments, which reads upwardOrder and downwardOrder and
        /// therefore only gives meaningful results after ComputeSegmentOrder has filled them.
        /// </summary>
        public SegmentDistributionStage() : base(null) {
            SetSpreadSegments(true);
            SetReduceDistances(true);
            segmentComparer = W3.IEnumerableExtensions.CreateComparer<object>(CompareSegments);
        }

        #region Implementation of zaldaNia.Layout.LayoutStageBase

        /// <seealso cref="LayoutStageBase.ApplyLayoutImpl"/>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
            // The graph is kept in a field because ComputeSegmentOrder and UpdateOrderConstraints
            // read the edge count from it instead of taking it as a parameter.
            layoutGraph = graph;
            // The core layout runs first so the sweeps below see its final edge paths. With no
            // edges there is nothing to distribute, and the method returns before the abort
            // controller is even fetched.
            ApplyCoreLayout(graph);
            if(graph.Edges.Count == 0) {
                return;
            }

            abortController = graph.Context.LayoutAbortController;
            // One row and one column per edge and direction: index e stands for edge e with an
            // upward segment and e + edgeCount for the same edge with a downward one.
            // AddOrderConstraint swaps indices so it writes only on or below the diagonal, and
            // ComputeSegmentOrder reads only below it. Example: 3 edges give a 6 by 6 array of
            // sbyte vote counters, all starting at 0.
            sbyte[][] constraints = ArrayOps.NewJaggedArray<sbyte>(graph.Edges.Count * 2, graph.Edges.Count * 2);
            CollectOrderConstraints(graph, constraints);
            // Votes from the graph as given and from the right-to-left orientation are summed into
            // the same matrix, so a pair of edges ordered the same way in both views collects two
            // votes; the callback receives the oriented graph.
            LayoutStageStack.ApplyStage(new OrientationStage(null, LayoutOrientation.RightToLeft), graph, g => CollectOrderConstraints(g, constraints));
            abortController.Check();
            // Has to run before DistributeSegments, because segmentComparer, used while placing,
            // reads the arrays computed here.
            ComputeSegmentOrder(constraints);
            abortController.Check();
            // originalOrientation selects which offset PlaceSegments gives the placer: gridOffset
            // in this pass and mirroredGridOffset in the pass below.
            originalOrientation = true;
            DistributeSegments(graph);
            abortController.Check();
            OrientationStage orientation = new OrientationStage(null, LayoutOrientation.RightToLeft);
            originalOrientation = false;
            // The second distribution sweep runs with the graph's horizontal direction reversed,
            // so the same left-to-right sweep now sees segments from the other side;
            // CollectSegments rereads the paths, so moves from the first pass are already
            // included.
            LayoutStageStack.ApplyStage(orientation, graph, DistributeSegments);
        }
        #endregion

        /// <summary>
        /// Collects the constraints for the order of the segments of overlapping edges.
        /// </summary>
        private void CollectOrderConstraints(LayoutGraph graph, sbyte[][] constraints) {
            // Segments and node sides are merged into one list so a single sweep along x can see
            // both.
            IList<SweepElement> elements = CollectSegments(graph);
            CollectionUtil.AddAll<SweepElement>(elements, CreateNodeSides(graph));
            // The stable sort orders by x; at equal x SweepElement.CompareTo puts a segment after
            // an east side and before a west side, and elements that tie, such as two segments at
            // the same x, keep the order in which they were added: node order, then out-edge
            // order, then path order.
            ListHelpers.StableSort<SweepElement>(elements);
            CollectConstraintGroups(elements, constraints);
        }

        /// <summary>
        /// Distributes the vertical segments of the edges of the given graph.
        /// </summary>
        private void DistributeSegments(LayoutGraph graph) {
            // Rebuilt from the current edge paths rather than reused from the constraint pass,
            // since the first distribution pass may already have moved segments.
            IList<SweepElement> elements = CollectSegments(graph);
            CollectionUtil.AddAll<SweepElement>(elements, CreateNodeSides(graph));
            ListHelpers.StableSort<SweepElement>(elements);
            DistributeSegmentGroups(elements);
        }

        /// <summary>
        /// Sweeps over the sorted elements and places each group of segments with the same x-coordinate.
        /// </summary>
        private void DistributeSegmentGroups(IList<SweepElement> elements) {
            // group collects segments whose x lies within 5 of groupPosition, the x of the segment
            // that opened the group. Example: segments at 100, 103 and 104.9 share a group, while
            // one at 105.2 flushes it and opens a new one.
            IList<SweepElement> group = new List<SweepElement>();
            var groupPosition = double.MinValue;
            // lowerBorder records, per y-range, the x up to which space on the left is already
            // taken. It starts at double.MinValue, meaning free everywhere, and is raised by node
            // sides, by lone or locked segments and by every segment moved in PlaceSegments.
            var lowerBorder = new BorderLine(double.MinValue);
            // The abort controller is consulted after every 100 processed elements rather than for
            // each one.
            int checkCountdown = 100;
            int index = 0;
            while(index < elements.Count) {
                //Abort check
                if(checkCountdown == 0) {
                    abortController.Check();
                    checkCountdown = 100;
                }
                SweepElement element = elements[index];
                ElementType type = element.GetElementType();
                if(type == ElementType.Segment) {
                    // The distance is measured against the group's first x, not the previous
                    // segment's, so segments each 3 apart at 100, 103 and 106 split into two
                    // groups at 106.
                    if(Math.Abs(element.GetPosition() - groupPosition) < 5.0d) {
                        group.Add(element);
                    }
                    else {
                        if(group.Count > 0) {
                            // The flush passes index, the position of the element that ended the
                            // group, so ComputeUpperBorder can scan rightwards from there.
                            // PlaceSegmentGroup clears group, so the new segment is added to an
                            // empty list.
                            PlaceSegmentGroup(group, lowerBorder, index, elements);
                        }
                        group.Add(element);
                        groupPosition = element.GetPosition();
                    }
                }
                else if(type == ElementType.WestSide) {
                    // A node side flushes the pending group first, so segments left of the side
                    // are placed before the node's border enters lowerBorder.
                    if(group.Count > 0) {
                        PlaceSegmentGroup(group, lowerBorder, index, elements);
                    }
                    var westSide = (NodeSide) element;
                    // The west side blocks its y-range widened by 2 above and below at the west x.
                    // Example: a node spanning y 40 to 80 blocks 38 to 82 until its east side is
                    // reached.
                    lowerBorder.SetValue(westSide.GetBorder().FirstEndPoint.Y - 2.0d,
                                         westSide.GetBorder().SecondEndPoint.Y + 2.0d,
                                         element.GetPosition());
                }
                else if(type == ElementType.EastSide) {
                    if(group.Count > 0) {
                        PlaceSegmentGroup(group, lowerBorder, index, elements);
                    }
                    var eastSide = (NodeSide) element;
                    // The east side then records the node's right x for the node's exact y-range,
                    // without the margin of 2.
                    lowerBorder.SetValue(eastSide.GetBorder().FirstEndPoint.Y,
                                         eastSide.GetBorder().SecondEndPoint.Y,
                                         element.GetPosition());
                }

                index++;
                checkCountdown--;
            }
            // The final flush passes elements.Count as index, so ComputeUpperBorder finds nothing
            // to its right and falls back to its default limit; an empty group is accepted and
            // just cleared.
            PlaceSegmentGroup(group, lowerBorder, elements.Count, elements);
        }

        /// <summary>
        /// Groups segments with the same x-coordinate and collects order constraints for each group.
        /// </summary>
        private void CollectConstraintGroups(IList<SweepElement> elements, sbyte[][] constraints) {
            // Uses the same grouping as DistributeSegmentGroups, but only groups of at least two
            // segments can cast votes, and nothing is placed or written into a border.
            IList<SweepElement> group = new List<SweepElement>();
            var groupPosition = double.MinValue;
            for(int index = 0; index < elements.Count; index++) {
                SweepElement element = elements[index];
                ElementType type = element.GetElementType();
                if (type == ElementType.Segment) {
                    if (Math.Abs(element.GetPosition() - groupPosition) < 5.0d) {
                        group.Add(element);
                    } else {
                        if (group.Count > 1) {
                            CollectOverlapConstraints(group, constraints);
                        }
                        // Unlike the distribution sweep, this method clears the group itself,
                        // because CollectOverlapConstraints leaves the list untouched.
                        group.Clear();
                        group.Add(element);
                        groupPosition = element.GetPosition();
                    }
                    
                    continue;
                }
                
                if (type == ElementType.WestSide) {
                    if (group.Count > 1) {
                        CollectOverlapConstraints(group, constraints);
                    }
                    // A node side ends the group, so segments on different sides of a node side
                    // never vote on each other's order, even when their x-values are within 5.
                    group.Clear();
                    continue;
                }
                
                if (type == ElementType.EastSide) {
                    if (group.Count > 1) {
                        CollectOverlapConstraints(group, constraints);
                    }
                    group.Clear();
                    continue;
                }
            }
            
            // Flushes the last group after the loop, since no later element triggers it.
            if(group.Count > 1) {
                CollectOverlapConstraints(group, constraints);
            }
            group.Clear();
        }

        /// <summary>
        /// Determines the order of the edge ends from the collected constraints.
        /// </summary>
        private void ComputeSegmentOrder(sbyte[][] constraints) {
            // Each of the 2 * edgeCount structure nodes stands for one edge in one segment
            // direction; the code below uses a node's array position and its Index
            // interchangeably.
            LayoutGraph orderGraph = LayoutGraph.CreateStructureGraph();
            int edgeCount = layoutGraph.Edges.Count;
            Node[] nodes = new Node[edgeCount * 2];
            for (int i = 0; i < edgeCount * 2; i++) {
                nodes[i] = orderGraph.CreateNode(null, null);
            }
            
            for(int o = 1; o < edgeCount * 2; o++) {
                for(int p = 0; p < o; p++) {
                    sbyte value = constraints[o][p];
                    // A positive sum means more votes said the row's segment sorts after the
                    // column's. The edge from o to p makes o come earlier in the numbering, which
                    // the final negation turns into the larger key, so o again sorts after p. A
                    // sum of zero, including a tie of votes, adds no edge.
                    if(value > 0) {
                        orderGraph.CreateEdge(nodes[o], nodes[p], null, RelativePosition.After, null, RelativePosition.After);
                    } else if(value < 0) {
                        orderGraph.CreateEdge(nodes[p], nodes[o], null, RelativePosition.After, null, RelativePosition.After);
                    }
                }
            }
            
            // half equals edgeCount and pairs node r with node r + half, the same edge in the
            // other direction.
            int half = orderGraph.Nodes.Count / 2;
            // The numbering below needs an acyclic graph; RemoveCycles drops feedback edges
            // together with their mirrored partners.
            RemoveCycles(orderGraph, nodes, half);
            INodeIntPriorityQueue queue = new NodeBucketQueue(orderGraph);
            // Nodes without incoming edges are seeded into the queue. A seed whose partner already
            // has an order value is queued with the negated partner value instead of a fresh
            // priority; otherwise it takes the next fresh priority. The value stored in order for
            // a seed is temporary and is overwritten with its position when the node is taken from
            // the queue.
            int nextPriority = 1;
            int[] inDegrees = new int[orderGraph.Nodes.Count];
            int[] order = new int[orderGraph.Nodes.Count];
            for(int r = 0; r < nodes.Length; r++) {
                Node node = nodes[r];
                if(node.InDegree == 0) {
                    int partner = r < half ? r + half : (r - half);
                    if(order[partner] != 0) {
                        //Place equal as pair
                        order[r] = -order[partner];
                        queue.Add(node, order[r]);
                    }
                    else {
                        order[r] = nextPriority;
                        queue.Add(node, nextPriority++);
                    }
                }
                else {
                    // inDegrees holds the remaining in-degree only for nodes that are not seeds.
                    inDegrees[r] = node.InDegree;
                }
            }
            
            // Positions start at 1 so that 0 keeps meaning "not yet numbered" for the partner
            // checks.
            int position = 1;
            while(!queue.Empty) {
                Node node = queue.yNre();
                order[node.Index] = position++;
                for(Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next) {
                    Node target = edge.Target;
                    int targetIndex = target.Index;
                    int degree = inDegrees[targetIndex];
                    inDegrees[targetIndex]--;
                    // A target becomes ready when its remaining in-degree reaches zero, seen as
                    // the value 1 before the decrement. It is then queued like a seed, with its
                    // partner's negated value as priority if the partner already has one.
                    if(degree == 1) {
                        int partnerIndex = (targetIndex < half ? nodes[targetIndex + half] : nodes[targetIndex - half]).Index;
                        if(order[partnerIndex] != 0) {
                            //Place equal as pair
                            queue.Add(target, -order[partnerIndex]);
                        }
                        else {
                            order[targetIndex] = nextPriority;
                            queue.Add(target, nextPriority++);
                        }
                    }
                }
            }
            // Negation makes later-numbered nodes smaller: positions 1, 2 and 3 become -1, -2 and
            // -3, so in CompareSegments the node taken first sorts after the ones taken later.
            for(int i = 0; i < order.Length; i++) {
                order[i] = -order[i];
            }
            
            // The first edgeCount entries belong to upward segments and the rest to downward ones;
            // both arrays are indexed by edge index.
            upwardOrder = new int[edgeCount];
            downwardOrder = new int[edgeCount];
            Array.Copy(order, 0, upwardOrder, 0, upwardOrder.Length);
            Array.Copy(order, upwardOrder.Length, downwardOrder, 0, downwardOrder.Length);
        }

        /// <summary>
        /// Returns the data that marks the edges to route.
        /// </summary>
        /// <param name="graph">The graph whose context is queried.</param>
        /// <returns>The registered data or a mapper that marks every edge if no data was registered.
        /// </returns>
        private IMapper<Edge, bool> GetRoutedEdges(LayoutGraph graph) {
            // If no data is registered, every non-null edge counts as routed, so CollectSegments
            // then locks no segment merely for being unrouted.
            IMapper<Edge, bool> routed = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
            if (routed == null) {
                routed = Mappers.FromDelegate(delegate(Edge edge) { return edge != null; }, null);
            }
            
            return routed;
        }

        /// <summary>
        /// Places the segments of a group that share the same x-coordinate.
        /// </summary>
        /// <param name="group">The segments of the group.</param>
        /// <param name="lowerBorder">The border line of the occupied area that has to be updated.</param>
        /// <param name="index">The index of the first element behind the group.</param>
        /// <param name="elements">All sorted elements.</param>
        private void PlaceSegmentGroup(IList<SweepElement> group, BorderLine lowerBorder, int index, IList<SweepElement> elements) {
            // A lone segment is not spread; it only blocks its y-range at its x in lowerBorder, so
            // later groups keep clear of it. It is recorded even when locked. An empty group, as
            // in the final flush, just clears and returns.
            if(group.Count < 2) {
                if(group.Count > 0) {
                    var single = (EdgeSegment) group[0];
                    OccupySegment(lowerBorder, single);
                }
                
                group.Clear();
                return;
            }
            
            IList<IntervalBound> bounds = new List<IntervalBound>(group.Count * 2);
            foreach(EdgeSegment segment in group) {
                //Locked segments only occupy their range.
                if (segment.IsLocked()) {
                    OccupySegment(lowerBorder, segment);
                    continue;
                }
                
                // Each unlocked segment adds one start bound at its smaller y and one end bound at
                // its larger y, independent of the path direction.
                LineSegment line = segment.GetLine();
                double first = line.FirstEndPoint.Y;
                double second = line.SecondEndPoint.Y;
                if(first <= second) {
                    bounds.Add(new IntervalBound(ElementType.IntervalStart, first, segment));
                    bounds.Add(new IntervalBound(ElementType.IntervalEnd, second, segment));
                }
                else {
                    bounds.Add(new IntervalBound(ElementType.IntervalStart, second, segment));
                    bounds.Add(new IntervalBound(ElementType.IntervalEnd, first, segment));
                }
            }
            // After this sort, bounds come in increasing y, with ends before starts at equal y.
            ListHelpers.StableSort(bounds);
            // open counts ranges spanning the current y; whenever it returns to zero, a cluster of
            // chained overlaps is complete. Example: ranges 0 to 10, 5 to 20 and 30 to 40 give
            // bounds 0S 5S 10E 20E 30S 40E; open goes 1, 2, 1, 0, closing a cluster of the first
            // two with min 0 and max 20, and the third forms a cluster of one.
            int open = 0;
            var min = 0.0d;
            var max = 0.0d;
            IList<EdgeSegment> overlapping = new List<EdgeSegment>();
            foreach(IntervalBound bound in bounds) {
                if (bound.GetElementType() == ElementType.IntervalStart) {
                    if (open == 0) {
                        min = bound.GetPosition();
                    } else {
                        min = Math.Min(bound.GetPosition(), min);
                    }

                    overlapping.Add(bound.GetSegment());
                    open++;
                    continue;
                }
                
                open--;
                max = Math.Max(bound.GetPosition(), max);
                if (open != 0) {
                    continue;
                }
                
                // Only clusters of two or more are spread. A single unlocked segment in its own
                // cluster keeps its x and is not written into lowerBorder. The upper border is
                // searched over the cluster's y-range widened by 10 on each side.
                if (overlapping.Count > 1) {
                    BorderLine upperBorder = ComputeUpperBorder(index, elements, overlapping, min - 10.0d, max + 10.0d);
                    PlaceSegments(overlapping, lowerBorder, upperBorder);
                }
                
                overlapping.Clear();
            }
            // Clearing here lets the caller keep filling the same list for its next group.
            group.Clear();
        }

        /// <summary>
        /// Marks the y-range of the given segment as occupied at its x-coordinate.
        /// </summary>
        private void OccupySegment(BorderLine lowerBorder, EdgeSegment segment) {
            // Takes the x of the first end point, which equals the second for the vertical
            // segments collected here, and records the y-range sorted from low to high.
            LineSegment line = segment.GetLine();
            double first = line.FirstEndPoint.Y;
            double second = line.SecondEndPoint.Y;
            double min = Math.Min(first, second);
            double max = Math.Max(first, second);
            lowerBorder.SetValue(min, max, line.FirstEndPoint.X);
        }

        /// <summary>
        /// Finds segments with overlapping y-ranges and updates the order constraints for them.
        /// </summary>
        private void CollectOverlapConstraints(IList<SweepElement> group, sbyte[][] constraints) {
            // The same interval sweep as in PlaceSegmentGroup, except that locked segments are
            // skipped entirely and each cluster of two or more only casts order votes without
            // changing any geometry.
            IList<IntervalBound> bounds = new List<IntervalBound>(group.Count * 2);
            foreach(EdgeSegment segment in group) {
                if (!segment.IsLocked()) {
                    LineSegment line = segment.GetLine();
                    double first = line.FirstEndPoint.Y;
                    double second = line.SecondEndPoint.Y;
                    if(first <= second) {
                        bounds.Add(new IntervalBound(ElementType.IntervalStart, first, segment));
                        bounds.Add(new IntervalBound(ElementType.IntervalEnd, second, segment));
                    }
                    else {
                        bounds.Add(new IntervalBound(ElementType.IntervalStart, second, segment));
                        bounds.Add(new IntervalBound(ElementType.IntervalEnd, first, segment));
                    }
                }
            }
            ListHelpers.StableSort(bounds);
            int open = 0;
            var min = 0.0d;
            var max = 0.0d;
            IList<EdgeSegment> overlapping = new List<EdgeSegment>();
            foreach(IntervalBound bound in bounds) {
                if (bound.GetElementType() == ElementType.IntervalStart) {
                    if (open == 0) {
                        min = bound.GetPosition();
                    }
                    else {
                        min = Math.Min(bound.GetPosition(), min);
                    }

                    overlapping.Add(bound.GetSegment());
                    open++;
                    continue;
                }
                
                open--;
                max = Math.Max(bound.GetPosition(), max);
                if (open != 0) {
                    continue;
                }
                
                if (overlapping.Count > 1) {
                    UpdateOrderConstraints(overlapping, constraints);
                }
                
                overlapping.Clear();
            }
        }

        /// <summary>
        /// Determines the border line that limits the placement of the given segments to the right.
        /// </summary>
        /// <param name="index">The index of the first element behind the segments.</param>
        /// <param name="elements">All sorted elements.</param>
        /// <param name="segments">The segments to place.</param>
        /// <param name="min">The lower bound of the considered y-range.</param>
        /// <param name="max">The upper bound of the considered y-range.</param>
        /// <returns>The border line.</returns>
        private BorderLine ComputeUpperBorder(int index, IList<SweepElement> elements, IList<EdgeSegment> segments, double min, double max) {
            int count = segments.Count;
            var limit = double.MinValue;
            // For segments that are the first or last of their edge, the right side of the source
            // or target node plus 1 becomes the search limit, taking the largest such value.
            // Example: a source at x 200 with width 60 gives a limit of 261.
            foreach(EdgeSegment segment in segments) {
                Edge edge = segment.GetEdge();
                if(segment.IsFirst()) {
                    NodeLayout source = edge.Source.Layout;
                    double right = source.X + source.Width;
                    limit = Math.Max(limit, right + 1.0d);
                }
                
                if(segment.IsLast()) {
                    NodeLayout target = edge.Target.Layout;
                    double right = target.X + target.Width;
                    limit = Math.Max(limit, right + 1.0d);
                }
            }
            
            var upperBorder = new BorderLine(double.MaxValue);
            // Without such a limit, the search stops past the x of the element just before index
            // plus the minimum distance times count plus one. Example: x 100, distance 10 and
            // three segments give 140. index is at least 1 here, because a group of at least two
            // segments comes before it.
            double defaultLimit = elements[index - 1].GetPosition() + GetMinimumDistance() * (count + 1);
            double position = defaultLimit;
            // Segments to the right are skipped; only node sides whose y-range meets min to max
            // narrow the border, and their range is clipped to min to max. West sides use their
            // exact range and east sides are widened by 2, the reverse of what the sweep does for
            // lowerBorder.
            for(int s = index; s < elements.Count; s++) {
                SweepElement element = elements[s];
                position = element.GetPosition();
                if(limit > double.MinValue) {
                    if(position > limit) {
                        break;
                    }
                }
                else if(position > defaultLimit) {
                    break;
                }

                ElementType type = element.GetElementType();
                if (type == ElementType.Segment) {
                    continue;
                }
                
                if(type == ElementType.WestSide) {
                    LineSegment side = ((NodeSide) element).GetBorder();
                    var top = side.FirstEndPoint.Y;
                    double bottom = side.SecondEndPoint.Y;
                    if(bottom > min && top < max) {
                        top = Math.Max(min, top);
                        bottom = Math.Min(bottom, max);
                        upperBorder.SetMinValue(top, bottom, element.GetPosition());
                    }
                }
                else if(type == ElementType.EastSide) {
                    LineSegment side = ((NodeSide) element).GetBorder();
                    double top = side.FirstEndPoint.Y - 2.0d;
                    double bottom = side.SecondEndPoint.Y + 2.0d;
                    if(bottom > min && top < max) {
                        top = Math.Max(top, min);
                        bottom = Math.Min(bottom, max);
                        upperBorder.SetMinValue(top, bottom, element.GetPosition());
                    }
                }
            }
            
            // The already widened range, widened by a further 20, is capped at position. That is
            // the x of the first element past the limit, the last element's x when none was past
            // it, or the default limit when no element follows index.
            upperBorder.SetMinValue(min - 20.0d, max + 20.0d, position);
            return upperBorder;
        }

        /// <summary>
        /// Determines the x-coordinates of the given segments and moves them there.
        /// </summary>
        /// <param name="segments">The vertical segments.</param>
        /// <param name="lowerBorder">The border line of the occupied area to the left.</param>
        /// <param name="upperBorder">The border line that limits the placement to the right.</param>
        private void PlaceSegments(IList<EdgeSegment> segments, BorderLine lowerBorder, BorderLine upperBorder) {
            // A new placer is used for each cluster. The NaN default makes GetLocation return NaN
            // for intervals the placer skipped, and the key comparer breaks ties between segments
            // with identical y-ranges by the computed edge order.
            var placer = new SegmentPlacer();
            placer.SetDefaultLocation(double.NaN);
            placer.SetKeyComparer(segmentComparer);
            // Without a grid, the placer's spacing stays 0, and PlaceInterval then does no
            // snapping.
            if(GetUseGrid()) {
                placer.SetGridSpacing(gridSpacing);
                placer.SetGridOffset(originalOrientation ? GetGridOffset() : GetMirroredGridOffset());
            }
            
            double distance;
            double spacing = gridSpacing;
            int innerIterations = 0;
            int outerIterations = 0;
            // The outer loop resets the distance to the minimum for each grid spacing. The inner
            // loop rebuilds and places all intervals again, each time lowering the distance by the
            // overlap spread over count + 1 gaps. Example: 3 segments, distance 10 and an overlap
            // of 8 give a next distance of 8.
            do {
                //Reduce the distance between the segments until they fit.
                distance = GetMinimumDistance();
                do {
                    // Clear also resets the placer's overlap, which matters because Place only
                    // ever raises the overlap it already holds.
                    placer.Clear();
                    foreach(EdgeSegment segment in segments) {
                        LineSegment line = segment.GetLine();
                        placer.Add(segment, 0.0d, distance, line.FirstEndPoint.Y,
                                segment.ConnectsLeftAtStart(), line.SecondEndPoint.Y,
                                segment.ConnectsLeftAtEnd(), segment.IsFlexible());
                    }

                    placer.SetUpperBorder(upperBorder);
                    placer.SetLowerBorder(lowerBorder);
                    placer.Place();
                    double overlap = placer.GetOverlap();
                    int count = segments.Count;
                    distance -= overlap / (count + 1);
                    // innerIterations is not reset by the outer loop, so its cap of 20 counts
                    // across all grid spacings together.
                    innerIterations++;
                } while(GetReduceDistances() && (placer.GetOverlap() > 0.001 && (distance > 0.1 && innerIterations <= 20)));
                
                //Use a finer grid if the segments still do not fit.
                spacing /= 2.0d;
                // The spacing halves after every pass: starting from 10 the placer tries 10, 5,
                // 2.5 and 1.25, and stops once the halved value falls below 1. The halved value is
                // also set when no grid is used, but then the outer loop ends after its first
                // pass.
                placer.SetGridSpacing(spacing);
                outerIterations++;
            } while(GetUseGrid() && (GetSpreadSegments() && (placer.GetOverlap() > 0.0d && (spacing >= 1.0d && outerIterations <= 20))));
            
            // If more than 0.001 of overlap is left, no segment of the cluster is moved and
            // lowerBorder gets no entry for them.
            if (placer.GetOverlap() > 0.001) {
                return;
            }
            
            //Move the segments to their computed locations.
            foreach(EdgeSegment segment in segments) {
                // A NaN location means the placer skipped the interval, for example one shorter
                // than its threshold of 0.5.
                double location = placer.GetLocation(segment);
                Edge edge = segment.GetEdge();
                if(segment.IsLocked() || double.IsNaN(location)) {
                    continue;
                }

                // The points at segmentIndex and segmentIndex + 1 bound the segment; both get the
                // new x, so the neighbouring horizontal segments stretch or shrink to follow.
                YList<PointD> path = GraphPathHelpers.GetPathList(edge);
                int segmentIndex = segment.GetSegmentIndex();
                ListCell<PointD> startCell = path.GetCell(segmentIndex);
                var start = startCell.Info;
                ListCell<PointD> endCell = path.GetCell(segmentIndex + 1);
                var end = endCell.Info;
                start = new PointD(location, start.Y);
                end = new PointD(location, end.Y);
                var min = Math.Min(start.Y, end.Y);
                var max = Math.Max(start.Y, end.Y);
                // The blocked range is narrowed by 1 at each end when the segment is longer than
                // 4: a segment from y 0 to 20 blocks 1 to 19, while one from 0 to 3 blocks its
                // full range.
                if(min + 2.0d < max - 2.0d) {
                    min++;
                    max--;
                }

                lowerBorder.SetMaxValue(min, max, location);
                startCell.Info = start;
                endCell.Info = end;
                // The path is read and written back per segment, so when two segments of the same
                // edge are in one cluster, the second one sees the first one's move.
                GraphPathHelpers.SetPath(edge, path);
            }
            placer.Clear();
        }

        /// <summary>
        /// Places the given segments and records for every pair of segments of different edges
        /// in which order they were placed.
        /// </summary>
        /// <param name="segments">The vertical segments.</param>
        /// <param name="constraints">The two-dimensional ordering constraint map.</param>
        private void UpdateOrderConstraints(IList<EdgeSegment> segments, sbyte[][] constraints) {
            // This placer only builds intervals with width 0 and a fixed distance of 10, and Place
            // is never run. The comparer has no inner comparer, so two intervals of the same kind
            // with identical y-ranges compare as 0 and cast no vote.
            var placer = new SegmentPlacer();
            var intervals = new SegmentPlacer.Interval[segments.Count];
            int count = 0;
            foreach(EdgeSegment segment in segments) {
                LineSegment line = segment.GetLine();
                intervals[count] = placer.Add(segment, 0.0d, 10.0d, line.FirstEndPoint.Y, segment.ConnectsLeftAtStart(),
                               line.SecondEndPoint.Y, segment.ConnectsLeftAtEnd());
                count++;
            }
            
            IComparer<SegmentPlacer.Interval> comparer = new SegmentPlacer.IntervalComparer(null);
            int edgeCount = layoutGraph.Edges.Count;
            for(int n = 0; n < intervals.Length; n++) {
                SegmentPlacer.Interval first = intervals[n];
                for(int p = n + 1; p < intervals.Length; p++) {
                    SegmentPlacer.Interval second = intervals[p];
                    int firstIndex = ((EdgeSegment) first.GetKey()).edge.Index;
                    int secondIndex = ((EdgeSegment) second.GetKey()).edge.Index;
                    // Pairs of segments of the same edge are skipped; only different edges get
                    // votes.
                    if(firstIndex != secondIndex) {
                        int comparison = comparer.Compare(first, second);
                        bool firstUpward;
                        LineSegment firstLine = ((EdgeSegment) first.GetKey()).GetLine();
                        // Upward means the first end point has a y at least as large as the second
                        // one, the same test CompareSegments uses.
                        firstUpward = firstLine.FirstEndPoint.Y >= firstLine.SecondEndPoint.Y;
                        LineSegment secondLine = ((EdgeSegment) second.GetKey()).GetLine();
                        bool secondUpward = secondLine.FirstEndPoint.Y >= secondLine.SecondEndPoint.Y;
                        // When both intervals are of kind GW0V, the comparison is inverted before
                        // voting.
                        if(first.kind == IntervalKind.GW0V && second.kind == IntervalKind.GW0V) {
                            comparison = -comparison;
                        }

                        // Each pair votes twice: once for the actual directions, and once with
                        // both directions flipped and the comparison negated, so two edges keep a
                        // consistent order when their segments run the other way. RemoveCycles
                        // relies on this pairing when it removes mirrored edges.
                        AddOrderConstraint(firstIndex, secondIndex, firstUpward, secondUpward, edgeCount, comparison, constraints);
                        AddOrderConstraint(firstIndex, secondIndex, !firstUpward, !secondUpward, edgeCount, -comparison, constraints);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the constraint matrix that determines the order in y-direction.
        /// </summary>
        /// <param name="first">The index of the first edge.</param>
        /// <param name="second">The index of the second edge.</param>
        /// <param name="firstUpward">Whether the segment of the first edge points upward.</param>
        /// <param name="secondUpward">Whether the segment of the second edge points upward.</param>
        /// <param name="edgeCount">The amount of edges.</param>
        /// <param name="comparison">The order of the two segments.</param>
        /// <param name="constraints">The constraint matrix.</param>
        private void AddOrderConstraint(int first, int second, bool firstUpward, bool secondUpward, int edgeCount, int comparison, sbyte[][] constraints) {
            // Downward segments map into the second half of the index range. Example: with 5
            // edges, edge 1 upward and edge 3 downward become 1 and 8; since 1 is smaller, they
            // swap to row 8, column 1 and the comparison is negated, so a cell always counts how
            // the row's segment compares against the column's.
            if(!firstUpward) {
                first += edgeCount;
            }

            if(!secondUpward) {
                second += edgeCount;
            }

            if(first < second) {
                int temp = second;
                second = first;
                first = temp;
                comparison = -comparison;
            }

            // Cells saturate instead of wrapping: a cell at 127 ignores further positive votes and
            // one at -128 ignores further negative ones. A comparison of 0 changes nothing.
            if(comparison != 0) { 
                var value = constraints[first][second];
                if(comparison > 0) {
                    if(value < 127) {
                        constraints[first][second] = (sbyte) (value + 1);
                        return;
                    }
                }
                else if(value > -128) {
                    constraints[first][second] = (sbyte) (value - 1);
                }
            }
        }

        /// <summary>
        /// Creates the east and west borders of every node.
        /// </summary>
        private IList<NodeSide> CreateNodeSides(LayoutGraph graph) {
            // Every node adds exactly two elements, east first and then west.
            IList<NodeSide> sides = new List<NodeSide>(graph.Nodes.Count * 2);
            // side 0 is east and side 1 is west
            foreach(Node node in graph.Nodes) {
                sides.Add(new NodeSide(node, 0));
                sides.Add(new NodeSide(node, 1));
            }

            return sides;
        }

        /// <summary>
        /// Collects the vertical segments of the orthogonal edge routes.
        /// </summary>
        /// <param name="graph">The graph to read the edge segments from.</param>
        /// <returns>The list of all vertical segments.</returns>
        private IList<SweepElement> CollectSegments(LayoutGraph graph) {
            IMapper<Edge, bool> routed = GetRoutedEdges(graph);
            IList<SweepElement> segments = new List<SweepElement>();
            IMapper<Edge, EdgePortCandidates> sourceCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
            IMapper<Edge, EdgePortCandidates> targetCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
            // Visiting the out-edges of every node reaches each edge exactly once.
            foreach(Node node in graph.Nodes) {
                foreach(Edge edge in node.OutEdges) {
                    PointD[] points = GraphPathHelpers.GetPathPoints(edge);
                    int segmentCount = GraphPathHelpers.GetCount(points);
                    // last is the index of the final segment; for an edge with one segment, n = 0
                    // is both first and last.
                    int last = segmentCount - 1;
                    for(int n = 0; n < segmentCount; n++) {
                        LineSegment line = GraphPathHelpers.GetSegmentAt(points, n);
                        bool locked = false;
                        // An unrouted edge locks all its segments. Otherwise, with LockEndSegments
                        // set, the first and last segments are locked. Otherwise an end segment is
                        // locked only if its end sits on a concrete port candidate, and a
                        // single-segment edge is checked at both source and target.
                        if(!routed[edge]) {
                            locked = true;
                        }
                        else if(GetLockEndSegments() && (n == 0 || n == last)) {
                            locked = true;
                        }
                        else if(n == 0) {
                            locked = IsAtFixedPort(edge, sourceCandidates, true);
                            if(!locked && n == last) {
                                locked = IsAtFixedPort(edge, targetCandidates, false);
                            }
                        }
                        else if(n == last) {
                            locked = IsAtFixedPort(edge, targetCandidates, false);
                        }

                        // Only vertical segments are kept: the x-values must differ by less than
                        // 0.001 and the y-values by at least 0.001, which drops horizontal and
                        // zero-length segments. Locked segments are kept, so they can still block
                        // space.
                        if(Math.Abs(line.FirstEndPoint.X - line.SecondEndPoint.X) < 0.001) {
                            if(Math.Abs(line.FirstEndPoint.Y - line.SecondEndPoint.Y) >= 0.001) {
                                segments.Add(new EdgeSegment(ElementType.Segment, line, edge, locked, n, n == 0, n == last));
                            }
                        }
                    }
                }
            }

            return segments;
        }

        /// <summary>
        /// Determines whether there are some 'fixed' ports at the source or target of
        /// the specified edge.
        /// </summary>
        /// <param name="edge">The edge to query.</param>
        /// <param name="candidates">The port candidate mapper.</param>
        /// <param name="atSource">Whether to check the source port of the edge.</param>
        /// <returns><c>true</c> iff the edge is attached to a fixed port at its source/target.</returns>
        private bool IsAtFixedPort(Edge edge, IMapper<Edge, EdgePortCandidates> candidates, bool atSource) {
            // any edge segment at the source or target of the edge should be locked to not interfere with
            // the source port of the edge, if the source/target port is fixed.
            if(candidates != null) {
                // Only concrete candidates count, and only if their location, node center plus
                // offset, matches the edge's current port within 0.001 on both axes. Example:
                // center (50, 30) and offset (20, 0) give (70, 30), which matches a port at (70,
                // 30.0005).
                EdgePortCandidates edgeCandidates = candidates[edge];
                // no explicit port candidates set, assume the port is free
                if(edgeCandidates == null) {
                    return false;
                }

                foreach(LayoutPortCandidate candidate in edgeCandidates.portCandidates) {
                    // found a fixed port candidate
                    if(candidate.IsConcrete) {
                        NodeLayout nodeLayout;
                        PointD portLocation;
                        if(atSource) {
                            nodeLayout = edge.Source.Layout;
                            portLocation = edge.SourcePortLocation;
                        }
                        else {
                            nodeLayout = edge.Target.Layout;
                            portLocation = edge.TargetPortLocation;
                        }

                        // compute the start/end point of the edge:
                        PointD candidateLocation = nodeLayout.Center + candidate.Offset;
                        if(Math.Abs(candidateLocation.X - portLocation.X) < 0.001 && Math.Abs(candidateLocation.Y - portLocation.Y) < 0.001) {
                            // we are looking at the start or end of the edge
                            return true;
                        }
                    }
                }
            }

            // A null mapper, as when no candidate data is registered, also leads here and yields
            // false.
            return false;
        }

        /// <summary>
        /// Removes the edges that close cycles together with the edges between the partner nodes.
        /// </summary>
        private static void RemoveCycles(LayoutGraph graph, Node[] nodes, int half) {
            // An acyclic graph is left as it is.
            if(LayoutGraphAlgorithms.IsAcyclic(graph)) {
                return;
            }
            
            IMapper<Edge, bool> cycleEdges = graph.CreateEdgeDataMap<bool>();
            // The greedy feedback set marks edges whose removal leaves the graph without cycles.
            FeedbackEdgeSet.FindCycleEdgesGreedy(graph, cycleEdges, null);
            foreach(Edge edge in graph.Edges) {
                // loop may modify edge collection
                if(graph.Contains(edge) && cycleEdges[edge]) {
                    graph.Remove(edge);
                    int source = edge.Source.Index;
                    int target = edge.Target.Index;
                    // Both ends are mapped to their partners in the other half, and the partner
                    // edge runs from the target's partner to the source's partner, matching the
                    // negated twin vote from UpdateOrderConstraints. Example: with half 4,
                    // removing the edge from 1 to 6 also removes the edge from 2 to 5 if it is
                    // still present.
                    source = source >= half ? source - half : source + half;
                    target = target >= half ? target - half : target + half;
                    Edge partnerEdge = nodes[target].GetEdgeTo(nodes[source]);
                    if(graph.Contains(partnerEdge)) {
                        graph.Remove(partnerEdge);
                    }
                }
            }
            
            // The edge map exists only for this method and is disposed once the removals are done.
            graph.DisposeDataMap(cycleEdges);
        }

        /// <summary>
        /// Places intervals between a lower and an upper border such that they keep their distances.
        /// </summary>
        internal sealed class SegmentPlacer {
            #region Inner Type Declarations

            /// <summary>
            /// A step of a placement profile.
            /// </summary>
            internal sealed class Step : ICloneable  {
                /// <summary>
                /// position is where the step begins along the segments' y-axis. value is the
                /// occupied coordinate from there up to the next step; the upper profile stores it
                /// negated. extent is the width reserved by a placed interval, distance is the gap
                /// neighbours must keep, and connectsLeft records on which side the horizontal
                /// neighbour of that segment end lies.
                /// </summary>
                internal readonly double position;
                /// <summary>
                /// value is the only mutable member; Shift changes it in place.
                /// </summary>
                internal double value;
                internal readonly double extent;
                internal readonly double distance;
                internal readonly bool connectsLeft;

                /// <summary>
                /// Steps created without extent and distance get 0 for both and count as connecting
                /// left.
                /// </summary>
                internal Step(double position, double value) : this(position, value, 0.0d, 0.0d, true) { }

                internal Step(double position, double value, double extent, double distance) : this(position, value, extent, distance, true) { }

                internal Step(double position, double value, bool connectsLeft) : this(position, value, 0.0d, 0.0d, connectsLeft) { }

                internal Step(double position, double value, double extent, double distance, bool connectsLeft) {
                    this.distance = distance;
                    this.position = position;
                    this.extent = extent;
                    this.value = value;
                    this.connectsLeft = connectsLeft;
                }

                /// <seealso cref="ICloneable.Clone()"/>
                public object Clone() {
                    // Every member is a value type, so this memberwise copy shares nothing with
                    // the original; CopyProfile relies on that.
                    return MemberwiseClone();
                }
            }

            /// <summary>
            /// A y-range that has to be placed at an x-coordinate.
            /// </summary>
            internal sealed class Interval {
                /// <summary>
                /// Constructs an interval from its y-range as well as a
                /// reference to an object to remember.
                /// </summary>
                private Interval(object key, double width, double distance, double min,
                                    double max, IntervalKind kind, double lowerBound,
                                    double upperBound) {
                    // Bounds are set first and location starts as NaN, meaning not placed. Create
                    // always passes the smaller y as min.
                    SetLowerBound(lowerBound);
                    SetUpperBound(upperBound);
                    halfWidth = width / 2.0d;
                    this.distance = distance;
                    this.key = key;
                    SetLocation(double.NaN);
                    this.kind = kind;
                    this.min = min;
                    this.max = max;
                    // Intervals whose two ends connect on the same side, XW0q and GW0V, start as
                    // not flexible, and the other kinds start as flexible; the Add overload with a
                    // flexible flag overrides this.
                    switch(kind) {
                        case IntervalKind.XW0q:
                        case IntervalKind.GW0V:
                            SetFlexible(false);
                            break;
                        case IntervalKind.pW0k:
                        case IntervalKind.PW0h:
                            SetFlexible(true);
                            break;
                        default:
                            SetFlexible(true);
                            break;
                    }
                }

                /// <summary>
                /// Gets the kind of this interval.
                /// </summary>
                internal IntervalKind GetKind() {
                    return kind;
                }

                /// <summary>
                /// Creates an interval without bounds for its location.
                /// </summary>
                internal static Interval Create(object key, double width, double distance, double start, bool startLeft, double end,
                                                                   bool endLeft) {
                    // Without bounds, the allowed location range runs from double.MinValue to
                    // double.MaxValue.
                    return Create(key, width, distance, start, startLeft, end, endLeft, double.MinValue, double.MaxValue);
                }

                /// <summary>
                /// Creates an interval with the given bounds for its location.
                /// </summary>
                internal static Interval Create(object key, double width, double distance, double start, bool startLeft,
                                                                  double end, bool endLeft, double lowerBound, double upperBound) {
                    // The kind depends only on the flags at the lower and the higher end: both
                    // left gives XW0q, only the lower end left gives pW0k, only the higher end
                    // left gives PW0h, and neither gives GW0V. When start is greater than end,
                    // values and flags are swapped, so min is always the smaller value.
                    IntervalKind kind;
                    if(start > end) {
                        if(endLeft) {
                            kind = startLeft ? IntervalKind.XW0q : IntervalKind.pW0k;
                        }
                        else {
                            kind = startLeft ? IntervalKind.PW0h : IntervalKind.GW0V;
                        }

                        return new Interval(key, width, distance, end, start, kind, lowerBound, upperBound);
                    }
                    
                    if(startLeft) {
                        kind = endLeft ? IntervalKind.XW0q : IntervalKind.pW0k;
                    }
                    else {
                        kind = endLeft ? IntervalKind.PW0h : IntervalKind.GW0V;
                    }

                    return new Interval(key, width, distance, start, end, kind, lowerBound, upperBound);
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal bool IsFlexible() {
                    return flexible;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal void SetFlexible(bool value) {
                    flexible = value;
                }

                /// <summary>
                /// Gets the reference to an object to remember.
                /// </summary>
                internal object GetKey() {
                    return key;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal double GetLocation() {
                    return location;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal void SetLocation(double value) {
                    location = value;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal double GetLowerBound() {
                    return lowerBound;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal void SetLowerBound(double value) {
                    lowerBound = value;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal double GetUpperBound() {
                    return upperBound;
                }

                [System.Runtime.CompilerServices.SpecialName]
                internal void SetUpperBound(double value) {
                    upperBound = value;
                }

                /// <summary>
                /// location holds the centre of the placed interval, since PlaceInterval adds
                /// halfWidth after finding the left edge.
                /// </summary>
                internal readonly double min;
                internal readonly double max;
                internal double location;
                internal readonly double halfWidth;
                internal readonly double distance;
                internal readonly IntervalKind kind;
                private bool flexible;
                private readonly object key;
                private double lowerBound;
                private double upperBound;
            }

            /// <summary>
            /// Sorts intervals by their kind and their y-ranges.
            /// </summary>
            internal sealed class IntervalComparer : IComparer<Interval> {
                /// <summary>
                /// innerComparator may be null; identical ranges of the same kind then compare as
                /// 0.
                /// </summary>
                public IntervalComparer(IComparer<object> innerComparator) {
                    innerComparer = innerComparator;
                }
                
                /// <summary>
                /// Different kinds are ordered by their enum values first, so all intervals of one
                /// kind sort next to each other.
                /// </summary>
                public int Compare(Interval first, Interval second) {
                    IntervalKind firstKind = first.GetKind();
                    IntervalKind secondKind = second.GetKind();
                    if(firstKind != secondKind) {
                        return W3.IEnumerableExtensions.Compare((sbyte) firstKind, (sbyte) secondKind);
                    }
                    
                    switch(firstKind) {
                        // For XW0q, a range nested in the other sorts first; otherwise the smaller
                        // min comes first. Example: 2 to 8 against 0 to 10 gives -1, and 0 to 5
                        // against 3 to 9 also gives -1.
                        case IntervalKind.XW0q:
                            if(first.min == second.min && first.max == second.max) {
                                return innerComparer == null ? 0 : innerComparer.Compare(first.GetKey(), second.GetKey());
                            }

                            if(first.min >= second.min && first.max <= second.max) {
                                return -1;
                            }

                            if(second.min >= first.min && second.max <= first.max) {
                                return 1;
                            }

                            if(first.min < second.min) {
                                return -1;
                            }

                            if(second.min < first.min) {
                                return 1;
                            }

                            return 0;
                        // For PW0h, a strictly nested range sorts after the range around it. With
                        // a shared min, the longer range sorts after; with a shared max, the
                        // shorter range, the one with the larger min, sorts after; otherwise the
                        // smaller min comes first. Example: 0 to 10 against 0 to 6 gives 1.
                        case IntervalKind.PW0h:
                            if(first.min == second.min && first.max == second.max) {
                                return innerComparer == null ? 0 : innerComparer.Compare(first.GetKey(), second.GetKey());
                            }

                            if(first.min > second.min && first.max < second.max) {
                                return 1;
                            }
                            
                            if(second.min > first.min && second.max < first.max) {
                                return -1;
                            }
                            
                            if(second.min == first.min) {
                                if(first.max >= second.max) {
                                    return 1;
                                }

                                return -1;
                            }
                            
                            if(second.max == first.max) {
                                if(first.min >= second.min) {
                                    return 1;
                                }

                                return -1;
                            }
                            
                            if(first.min < second.min) {
                                return -1;
                            }
                            
                            if(second.min < first.min) {
                                return 1;
                            }
                            
                            return 0;
                        // pW0k reverses each PW0h rule: a strictly nested range sorts first, with
                        // a shared min the longer range sorts first, with a shared max the shorter
                        // range sorts first, and otherwise the larger min comes first.
                        case IntervalKind.pW0k:
                            if(first.min == second.min && first.max == second.max) {
                                return innerComparer == null ? 0 : innerComparer.Compare(first.GetKey(), second.GetKey());
                            }

                            if(first.min > second.min && first.max < second.max) {
                                return -1;
                            }
                            
                            if(second.min > first.min && second.max < first.max) {
                                return 1;
                            }

                            if (second.min == first.min) {
                                return first.max >= second.max ? -1 : 1;
                            }
                            
                            if(second.max == first.max) {
                                return first.min >= second.min ? -1 : 1;
                            }
                            
                            if(first.min < second.min) {
                                return 1;
                            }
                            
                            if(second.min < first.min) {
                                return -1;
                            }

                            return 0;
                        // GW0V uses the XW0q rules but asks the inner comparer with the keys
                        // swapped, which reverses the tie-break for identical ranges.
                        case IntervalKind.GW0V:
                            if(first.min == second.min && first.max == second.max) {
                                return innerComparer == null ? 0 : innerComparer.Compare(second.GetKey(), first.GetKey());
                            }
                            if (first.min >= second.min && first.max <= second.max) {
                                return -1;
                            }

                            if(second.min >= first.min && second.max <= first.max) {
                                return 1;
                            }
                            
                            if(first.min < second.min) {
                                return -1;
                            }
                            
                            if(second.min < first.min) {
                                return 1;
                            }
                            
                            return 0;
                        default:
                            return 0;
                    }
                }

                private readonly IComparer<object> innerComparer;

            }
            #endregion

            /// <summary>
            /// intervals maps keys, and after MergeGroups also the group lists, to their interval.
            /// GW0V intervals go to mirroredIntervals, which are placed from the upper border, and
            /// all other kinds go to regularIntervals.
            /// </summary>
            private readonly IDictionary<object, Interval> intervals;
            private readonly IList<Interval> mirroredIntervals;
            private readonly IList<Interval> regularIntervals;
            private double maxLocation;
            /// <summary>
            /// groups maps a group key to its member intervals, groupList keeps those lists in
            /// creation order, and groupsByKey maps a member key back to its list, so GetInterval
            /// can find the merged interval.
            /// </summary>
            private readonly IDictionary<object, YList<Interval>> groups;
            private readonly IList<YList<Interval>> groupList;
            private readonly IDictionary<object, YList<Interval>> groupsByKey;
            private readonly ISet<object> keys;
            private double baseDistance;
            private double gridSpacing;
            private double gridOffset;
            private IComparer<object> keyComparer;
            private double defaultLocation;
            private BorderLine upperBorder;
            private BorderLine lowerBorder;
            private IComparer<Interval> comparer;
            private Interval[] sortedMirrored;
            private Interval[] sortedRegular;
            /// <summary>
            /// Both profiles are step lists ordered by position: lowerProfile holds the x taken
            /// from the left, and upperProfile the negated x limit from the right, so placing
            /// against either one only ever raises a value.
            /// </summary>
            private YList<Step> upperProfile;
            private YList<Step> lowerProfile;
            private double minCoordinate;
            private double maxCoordinate;
            private double overlap;
            /// <summary>
            /// minimumValue and maximumValue stand for an open side where a border is absent or
            /// unbounded.
            /// </summary>
            private double minimumValue = double.MinValue;
            private readonly double maximumValue = double.MaxValue;
            private readonly double defaultDistance = 10.0d;
            /// <summary>
            /// With ignoreShortIntervals on, PlaceInterval skips ranges shorter than
            /// shortIntervalThreshold, 0.5 by default. epsilon is the y-tolerance of 1 within which
            /// a neighbouring step at an interval's end counts as touching it.
            /// </summary>
            private bool ignoreShortIntervals = true;
            private readonly double epsilon = 1.0d;
            private double shortIntervalThreshold = 0.5d;

            [System.Runtime.CompilerServices.SpecialName]
            public double GetGridSpacing() {
                return gridSpacing;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetGridSpacing(double value) {
                gridSpacing = value;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetGridOffset() {
                return gridOffset;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetGridOffset(double value) {
                gridOffset = value;
            }

            public SegmentPlacer() {
                groups = new Myk<object, YList<Interval>>();
                groupList = new List<YList<Interval>>();
                groupsByKey = new Myk<object, YList<Interval>>();
                keys = new HashSet<object>();
                intervals = new Myk<object, Interval>(11);
                mirroredIntervals = new List<Interval>(62);
                regularIntervals = new List<Interval>(62);
            }

            [System.Runtime.CompilerServices.SpecialName]
            internal IComparer<object> GetKeyComparer() {
                return keyComparer;
            }

            [System.Runtime.CompilerServices.SpecialName]
            internal void SetKeyComparer(IComparer<object> value) {
                keyComparer = value;
            }

            /// <summary>
            /// Takes effect at the next Prepare, when InitializeProfiles reads it for open lower
            /// sides.
            /// </summary>
            internal void SetMinimumValue(double value) {
                minimumValue = value;
            }

            /// <summary>
            /// Resets intervals, groups, keys and the overlap, but keeps borders, grid settings,
            /// key comparer and default location, so PlaceSegments can refill the same placer for
            /// each attempt.
            /// </summary>
            public void Clear() {
                SetOverlap(0.0d);
                keys.Clear();
                groupsByKey.Clear();
                groupList.Clear();
                groups.Clear();
                intervals.Clear();
                mirroredIntervals.Clear();
                regularIntervals.Clear();
                baseDistance = 0.0d;
                maxLocation = -1.0d;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetDefaultLocation() {
                return defaultLocation;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetDefaultLocation(double value) {
                defaultLocation = value;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetBaseDistance() {
                return baseDistance;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetBaseDistance(double value) {
                baseDistance = value;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public BorderLine GetUpperBorder() {
                return upperBorder;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetUpperBorder(BorderLine value) {
                upperBorder = value;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public BorderLine GetLowerBorder() {
                return lowerBorder;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetLowerBorder(BorderLine value) {
                lowerBorder = value;
            }

            /// <summary>
            /// Uses width 0 and the default distance of 10.
            /// </summary>
            public void Add(object key, double start, bool startLeft, double end, bool endLeft) {
                Add(key, 0.0d, defaultDistance, start, startLeft, end, endLeft);
            }

            /// <summary>
            /// The flag passed here replaces the flexibility chosen by the interval's kind.
            /// </summary>
            public Interval Add(object key, double width, double distance, double start, bool startLeft, double end,
                                                bool endLeft, bool flexible) {
                Interval interval = Add(key, width, distance, start, startLeft, end, endLeft);
                interval.SetFlexible(flexible);
                return interval;
            }

            public Interval Add(object key, double width, double distance, double start, bool startLeft, double end,
                                                  bool endLeft) {
                Interval interval;
                // Create repeats this swap, so both branches produce the same interval. A key
                // added twice replaces its dictionary entry, while the kind lists keep both
                // intervals.
                if(start > end) {
                    interval = Interval.Create(key, width, distance, end, endLeft, start, startLeft);
                }
                else {
                    interval = Interval.Create(key, width, distance, start, startLeft, end, endLeft);
                }

                intervals[key] = interval;
                if(interval.kind == IntervalKind.GW0V) {
                    mirroredIntervals.Add(interval);
                }
                else {
                    regularIntervals.Add(interval);
                }

                keys.Add(key);
                return interval;
            }

            public Interval AddToGroup(object key, object groupKey, double start, bool startLeft, double end, bool endLeft) {
                return AddToGroup(key, groupKey, 0.0d, defaultDistance, start, startLeft, end, endLeft);
            }

            public Interval AddToGroup(object key, object groupKey, double width, double distance, double start, bool startLeft,
                                                double end, bool endLeft) {
                // The first member creates the group list and appends it to groupList. Members are
                // not added to intervals or to the kind lists; only the interval that MergeGroups
                // builds for the whole group is.
                YList<Interval> group = groups[groupKey];
                if (group == null) {
                    group = new YList<Interval>();
                    groups[groupKey] = group;
                    groupList.Add(group);
                }

                Interval interval = Interval.Create(key, width, distance, start, startLeft, end, endLeft);
                group.Add(interval);
                groupsByKey[key] = group;
                return interval;
            }

            public IEnumerable<object> GetKeys() {
                return keys;
            }

            public bool ContainsKey(object key) {
                return keys.Contains(key);
            }

            public bool ContainsGroup(object groupKey) {
                YList<Interval> group = groups[groupKey];
                // True only after Prepare has run MergeGroups, which registers the group list
                // itself as a key in intervals.
                return group != null && intervals.ContainsKey(group);
            }

            /// <summary>
            /// Place and PlaceAll call this. It merges groups, copies both kind lists into arrays
            /// while finding the overall smallest and largest y, sorts each array with an
            /// IntervalComparer wrapping the key comparer, and builds profiles spanning that
            /// y-range.
            /// </summary>
            public void Prepare() {
                if(groups.Count > 0) {
                    MergeGroups();
                }

                sortedMirrored = new Interval[mirroredIntervals.Count];
                sortedRegular = new Interval[regularIntervals.Count];
                minCoordinate = double.MaxValue;
                maxCoordinate = double.MinValue;
                for(int i = mirroredIntervals.Count - 1; i >= 0; i--) {
                    Interval interval = mirroredIntervals[i];
                    maxCoordinate = Math.Max(maxCoordinate, interval.max);
                    minCoordinate = Math.Min(minCoordinate, interval.min);
                    sortedMirrored[i] = interval;
                }

                for(int i = regularIntervals.Count - 1; i >= 0; i--) {
                    Interval interval = regularIntervals[i];
                    maxCoordinate = Math.Max(maxCoordinate, interval.max);
                    minCoordinate = Math.Min(minCoordinate, interval.min);
                    sortedRegular[i] = interval;
                }

                comparer = new IntervalComparer(GetKeyComparer());
                ArrayOps.StableSort(sortedMirrored, comparer);
                ArrayOps.StableSort(sortedRegular, comparer);
                InitializeProfiles();
            }

            /// <summary>
            /// Each border segment becomes a step at its start position; unbounded values become
            /// the open values, and padding steps at minCoordinate and maxCoordinate are added
            /// where the border does not reach them, so the walks in PlaceInterval stay within the
            /// profile. Upper values are negated: an upper border at x 300 becomes a step with
            /// value -300.
            /// </summary>
            private void InitializeProfiles() {
                upperProfile = new YList<Step>();
                if(GetUpperBorder() != null) {
                    BorderLineSegment first = GetUpperBorder().FirstSegment;
                    if(GetUpperBorder().GetMinPosition(first) > minCoordinate) {
                        upperProfile.AddFirst(new Step(minCoordinate, -maximumValue, 0.0d, baseDistance, false));
                    }

                    for(BorderLineSegment segment = GetUpperBorder().FirstSegment; segment != null;
                         segment = segment.Next) {
                        double value = GetUpperBorder().GetValue(segment);
                        double position = GetUpperBorder().GetMinPosition(segment);
                        double stepValue;
                        if(value == double.MaxValue) {
                            stepValue = -maximumValue;
                        }
                        else {
                            stepValue = -value;
                        }

                        upperProfile.AddLast(new Step(position, stepValue, 0.0d, baseDistance, false));
                    }

                    BorderLineSegment last = GetUpperBorder().LastSegment;
                    if(GetUpperBorder().GetMinPosition(last) < maxCoordinate) {
                        upperProfile.AddLast(new Step(maxCoordinate, -maximumValue, 0.0d, baseDistance, false));
                    }
                }
                else {
                    upperProfile.AddFirst(new Step(minCoordinate, -maximumValue, 0.0d, baseDistance, false));
                    upperProfile.AddLast(new Step(maxCoordinate, -maximumValue, 0.0d, baseDistance, false));
                }

                lowerProfile = new YList<Step>();
                if(GetLowerBorder() != null) {
                    BorderLineSegment first = GetLowerBorder().FirstSegment;
                    if(GetLowerBorder().GetMinPosition(first) > minCoordinate) {
                        lowerProfile.AddFirst(new Step(minCoordinate, minimumValue, 0.0d, baseDistance, false));
                    }

                    for(BorderLineSegment segment = GetLowerBorder().FirstSegment; segment != null;
                         segment = segment.Next) {
                        double value = GetLowerBorder().GetValue(segment);
                        double position = GetLowerBorder().GetMinPosition(segment);
                        double stepValue;
                        if(value == double.MinValue) {
                            stepValue = minimumValue;
                        }
                        else {
                            stepValue = value;
                        }

                        lowerProfile.AddLast(new Step(position, stepValue, 0.0d, baseDistance, false));
                    }

                    BorderLineSegment last = GetLowerBorder().LastSegment;
                    if(GetLowerBorder().GetMinPosition(last) < maxCoordinate) {
                        // Only the trailing padding step of the lower profile, and both steps when
                        // there is no lower border, count as connecting left; steps taken from a
                        // border do not.
                        lowerProfile.AddLast(new Step(maxCoordinate, minimumValue, 0.0d, baseDistance, true));
                    }
                }
                else {
                    lowerProfile.AddFirst(new Step(minCoordinate, minimumValue, 0.0d, baseDistance, true));
                    lowerProfile.AddLast(new Step(maxCoordinate, minimumValue, 0.0d, baseDistance, true));
                }
            }

            /// <summary>
            /// Walks both profiles in position order, always advancing the list whose next step
            /// starts first, and at each pair measures the free space between the lower value plus
            /// extent and the negated upper value plus extent. The result is the smallest slack
            /// left after the larger required distance; negative means overlap. Example: lower at
            /// 100, upper stored as -150 and distance 10 give a gap of 50 and a slack of 40.
            /// </summary>
            private double ComputeMinimumGap(YList<Step> lower, YList<Step> upper) {
                ListCell<Step> lowerCell = lower.FirstCell;
                ListCell<Step> upperCell = upper.FirstCell;
                var maxOverlap = double.MinValue;
                while(lowerCell != null && upperCell != null) {
                    Step lowerStep = lowerCell.Info;
                    Step upperStep = upperCell.Info;
                    double gap = -(upperStep.value + upperStep.extent) - (lowerStep.value + lowerStep.extent);
                    maxOverlap = Math.Max(maxOverlap, Math.Max(lowerStep.distance, upperStep.distance) - gap);
                    if(lowerCell.Next != null && upperCell.Next != null) {
                        if(lowerCell.Next.Info.position < upperCell.Next.Info.position) {
                            lowerCell = lowerCell.Next;
                        }
                        else {
                            upperCell = upperCell.Next;
                        }
                    }
                    else if(upperCell.Next != null) {
                        upperCell = upperCell.Next;
                    }
                    else {
                        if(lowerCell.Next == null) {
                            break;
                        }

                        lowerCell = lowerCell.Next;
                    }
                }

                return -maxOverlap;
            }

            public double ComputeOverlap(YList<Step> lower, YList<Step> upper) {
                // Takes the larger of the stored overlap and the negated slack.
                double result = Math.Max(GetOverlap(), -ComputeMinimumGap(lower, upper));
                if(result == double.MinValue) {
                    result = 0.0d;
                }

                return result;
            }

            /// <summary>
            /// Places one kind at a time: with neither flag set, all GW0V intervals are placed from
            /// the right; otherwise the flags select XW0q, pW0k or PW0h, and matching regular
            /// intervals are placed from the left, so startLeft false with endLeft true selects
            /// PW0h. It does not call Prepare and uses the arrays and profiles from the last
            /// Prepare.
            /// </summary>
            public void PlaceByKind(bool startLeft, bool endLeft) {
                int i;
                if(!startLeft && !endLeft) {
                    for(i = 0; i < sortedMirrored.Length; i++) {
                        Interval interval = sortedMirrored[i];
                        double lower = interval.GetLowerBound();
                        double upper = interval.GetUpperBound();
                        // The bounds are negated and swapped so PlaceInterval can push the
                        // interval against the negated upper profile like a lower one; the result
                        // is negated back and the bounds restored. Example: bounds 100 to 200
                        // become -200 to -100, and a computed location of -180 becomes 180.
                        interval.SetUpperBound(-lower);
                        interval.SetLowerBound(-upper);
                        PlaceInterval(upperProfile, interval, 0.0d, false);
                        interval.SetLocation(-interval.location);
                        interval.SetLowerBound(lower);
                        interval.SetUpperBound(upper);
                    }

                    return;
                }

                IntervalKind kind = startLeft ? endLeft ? IntervalKind.XW0q : IntervalKind.pW0k : IntervalKind.PW0h;

                for(int j = 0; j < sortedRegular.Length; j++) {
                    if(sortedRegular[j].kind == kind) {
                        PlaceInterval(lowerProfile, sortedRegular[j], 0.0d, false);
                    }
                }
            }

            /// <summary>
            /// Places every interval once, regardless of flexibility: mirrored intervals from the
            /// right, then regular ones from the left, and finally records the remaining overlap
            /// between the two profiles.
            /// </summary>
            public void PlaceAll() {
                Prepare();
                for(int i = 0; i < sortedMirrored.Length; i++) {
                    Interval interval = sortedMirrored[i];
                    double lower = interval.GetLowerBound();
                    double upper = interval.GetUpperBound();
                    interval.SetUpperBound(-lower);
                    interval.SetLowerBound(-upper);
                    PlaceInterval(upperProfile, interval, 0.0d, false);
                    interval.SetLocation(-interval.location);
                    interval.SetLowerBound(lower);
                    interval.SetUpperBound(upper);
                }

                for(int i = 0; i < sortedRegular.Length; i++) {
                    Interval interval = sortedRegular[i];
                    PlaceInterval(lowerProfile, interval, 0.0d, false);
                }

                SetOverlap(Math.Max(GetOverlap(), ComputeOverlap(lowerProfile, upperProfile)));
            }

            /// <summary>
            /// Fixed intervals are placed first, then each flexible interval is placed once from
            /// the left and once from the right and ends up midway between the two results. Overlap
            /// is checked after each side's pass against the other side's fixed-only profile.
            /// </summary>
            public void Place() {
                Prepare();
                // Fixed intervals come first: non-flexible GW0V intervals against the upper
                // profile here, and non-flexible XW0q intervals against the lower profile below.
                // Non-flexible intervals of the other two kinds are not placed by this method.
                for(int i = 0; i < sortedMirrored.Length; i++) {
                    Interval interval = sortedMirrored[i];
                    if(!interval.IsFlexible()) {
                        double lower = interval.GetLowerBound();
                        double upper = interval.GetUpperBound();
                        interval.SetUpperBound(-lower);
                        interval.SetLowerBound(-upper);
                        PlaceInterval(upperProfile, interval, 0.0d, false);
                        interval.SetLocation(-interval.GetLocation());
                        interval.SetLowerBound(lower);
                        interval.SetUpperBound(upper);
                    }
                }

                for(int i = 0; i < sortedRegular.Length; i++) {
                    Interval interval = sortedRegular[i];
                    IntervalKind kind = interval.GetKind();
                    if(kind == IntervalKind.XW0q && !interval.IsFlexible()) {
                        PlaceInterval(lowerProfile, interval, 0.0d, false);
                    }
                }
                // The copies let the flexible intervals be placed from both sides without changing
                // the fixed-only profiles used in the final overlap checks.
                YList<Step> upperCopy = CopyProfile(upperProfile);
                YList<Step> lowerCopy = CopyProfile(lowerProfile);
                
                // Left pass: flexible regular intervals in sorted order, then flexible mirrored
                // ones in reverse order, are packed against the lower copy; the overlap of the
                // result with the fixed upper profile is then recorded.
                for(int i = 0; i < sortedRegular.Length; i++) {
                    Interval interval = sortedRegular[i];
                    if(interval.IsFlexible()) {
                        PlaceInterval(lowerCopy, interval, 0.0d, false);
                    }
                }

                for(int i = sortedMirrored.Length - 1; i >= 0; i--) {
                    Interval interval = sortedMirrored[i];
                    if(interval.IsFlexible()) {
                        PlaceInterval(lowerCopy, interval, 0.0d, false);
                    }
                }

                SetOverlap(Math.Max(GetOverlap(), ComputeOverlap(lowerCopy, upperProfile)));
                // Right pass, in exactly the reverse order of the left pass: each flexible
                // interval is mirrored and packed against the upper copy, with its left-pass
                // location passed in for the grid centring check. Its final location is the
                // midpoint of both passes. Example: left 120 and right 140 give 130.
                for(int i = 0; i < sortedMirrored.Length; i++) {
                    Interval interval = sortedMirrored[i];
                    if(interval.IsFlexible()) {
                        double lower = interval.GetLowerBound();
                        double upper = interval.GetUpperBound();
                        interval.SetUpperBound(-lower);
                        interval.SetLowerBound(-upper);
                        double location = interval.GetLocation();
                        PlaceInterval(upperCopy, interval, location, true);
                        interval.SetLocation(-interval.GetLocation());
                        interval.SetLocation((interval.location + location) * 0.5);
                        interval.SetLowerBound(lower);
                        interval.SetUpperBound(upper);
                    }
                }

                for(int i = sortedRegular.Length - 1; i >= 0; i--) {
                    Interval interval = sortedRegular[i];
                    if(interval.IsFlexible()) {
                        double lower = interval.GetLowerBound();
                        double upper = interval.GetUpperBound();
                        interval.SetUpperBound(-lower);
                        interval.SetLowerBound(-upper);
                        double location = interval.GetLocation();
                        PlaceInterval(upperCopy, interval, location, true);
                        interval.SetLocation(-interval.GetLocation());
                        interval.SetLocation((interval.GetLocation() + location) * 0.5);
                        interval.SetLowerBound(lower);
                        interval.SetUpperBound(upper);
                    }
                }

                // Last, the overlap of the right pass against the fixed lower profile is added in.
                SetOverlap(Math.Max(GetOverlap(), ComputeOverlap(lowerProfile, upperCopy)));
            }

            /// <summary>
            /// Each step is cloned, so placements on the copy do not change Step objects of the
            /// original profile.
            /// </summary>
            private YList<Step> CopyProfile(YList<Step> profile) {
                var copy = new YList<Step>(profile);
                for(ListCell<Step> cell = copy.FirstCell; cell != null; cell = cell.Next) {
                    Step step = cell.Info;
                    cell.Info = (Step) step.Clone();
                }

                return copy;
            }

            public double GetLowerLimit(double position) {
                return GetLowerLimit(position, 0.0d);
            }

            /// <summary>
            /// Returns the value of the step covering position plus the larger of that step's
            /// distance and the given one.
            /// </summary>
            public double GetLowerLimit(double position, double distance) {
                Step step = FindStep(lowerProfile, position);
                return step.value + Math.Max(step.distance, distance);
            }

            public double GetUpperLimit(double position) {
                return GetUpperLimit(position, 0.0d);
            }

            /// <summary>
            /// The upper profile is stored negated, so negating again gives the real x limit minus
            /// the distance.
            /// </summary>
            public double GetUpperLimit(double position, double distance) {
                Step step = FindStep(upperProfile, position);
                return -(step.value + Math.Max(step.distance, distance));
            }

            public double GetLowerLimit(double min, double max, double distance) {
                return GetLimit(lowerProfile, min, max, distance);
            }

            public double GetUpperLimit(double min, double max, double distance) {
                return -GetLimit(upperProfile, min, max, distance);
            }

            /// <summary>
            /// Starts from the last step that begins at or before min and takes the largest value
            /// plus distance over the steps that begin before max, using the larger of the given
            /// distance and that of the first step past min. Returns NaN when no step begins after
            /// min.
            /// </summary>
            private double GetLimit(YList<Step> profile, double min, double max, double distance) {
                ListCell<Step> first = profile.FirstCell;
                Step previous = first.Info;
                for(ListCell<Step> cell = first.Next; cell != null; cell = cell.Next) {
                    Step step = cell.Info;
                    if(step.position > min) {
                        double limit = previous.value + Math.Max(previous.distance, distance);
                        for(; cell != null; cell = cell.Next) {
                            Step next = cell.Info;
                            if(next.position >= max) {
                                return limit;
                            }

                            limit = Math.Max(limit, next.value + Math.Max(step.distance, distance));
                        }

                        return limit;
                    }

                    previous = step;
                }

                return double.NaN;
            }

            /// <summary>
            /// Returns the step whose span, from its own position to the next step's, contains
            /// position; a position on a boundary matches the earlier step, and a position outside
            /// all spans gives null.
            /// </summary>
            private Step FindStep(YList<Step> profile, double position) {
                ListCell<Step> first = profile.FirstCell;
                Step previous = first.Info;
                for(ListCell<Step> cell = first.Next; cell != null; cell = cell.Next) {
                    Step step = cell.Info;
                    if(previous.position <= position && step.position >= position) {
                        return previous;
                    }

                    previous = step;
                }

                return null;
            }

            /// <summary>
            /// Moves everything placed from the right by offset: the upper border values, the
            /// placed mirrored intervals, and the upper profile values, which are decreased because
            /// they are stored negated. An offset of 0 changes nothing.
            /// </summary>
            public void Shift(double offset) {
                if(offset == 0.0d) {
                    return;
                }

                if(GetUpperBorder() != null) {
                    GetUpperBorder().AddValueOffset(offset);
                }

                for(int i = mirroredIntervals.Count - 1; i >= 0; i--) {
                    Interval interval = mirroredIntervals[i];
                    if(!double.IsNaN(interval.GetLocation())) {
                        interval.SetLocation(interval.GetLocation() + offset);
                    }
                }

                for(ListCell<Step> cell = upperProfile.FirstCell; cell != null; cell = cell.Next) {
                    cell.Info.value -= offset;
                }
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetOverlap() {
                return overlap;
            }

            [System.Runtime.CompilerServices.SpecialName]
            private void SetOverlap(double value) {
                overlap = value;
            }

            /// <summary>
            /// Replaces each group by one interval spanning all its members: the tightest bounds,
            /// the largest width and distance, the extreme min and max, and the side flag of the
            /// member holding each extreme. Example: members 0 to 10 of kind XW0q and 5 to 30 of
            /// kind pW0k merge into 0 to 30 with only the lower end left, which is pW0k. The merged
            /// interval is keyed by the group list.
            /// </summary>
            private void MergeGroups() {
                for(int a = groupList.Count - 1; a >= 0; a--) {
                    var min = double.MaxValue;
                    var max = double.MinValue;
                    var lowerBound = double.MinValue;
                    var upperBound = double.MaxValue;
                    bool startLeft = true;
                    bool endLeft = true;
                    YList<Interval> group = groupList[a];
                    double distance = 0.0d;
                    double halfWidth = 0.0d;
                    for(ListCell<Interval> cell = group.FirstCell; cell != null; cell = cell.Next) {
                        Interval interval = cell.Info;
                        lowerBound = Math.Max(lowerBound, interval.GetLowerBound());
                        upperBound = Math.Min(upperBound, interval.GetUpperBound());
                        halfWidth = Math.Max(halfWidth, interval.halfWidth);
                        distance = Math.Max(distance, interval.distance);
                        if(interval.min < min) {
                            min = interval.min;
                            IntervalKind kind = interval.GetKind();
                            startLeft = kind == IntervalKind.pW0k || kind == IntervalKind.XW0q;
                        }

                        if(interval.max > max) {
                            max = interval.max;
                            IntervalKind kind = interval.GetKind();
                            endLeft = kind == IntervalKind.PW0h || kind == IntervalKind.XW0q;
                        }

                        keys.Add(interval.GetKey());
                    }

                    Interval merged = Interval.Create(group, halfWidth * 2.0d, distance, min, startLeft, max, endLeft);
                    merged.SetLowerBound(lowerBound);
                    merged.SetUpperBound(upperBound);
                    intervals[group] = merged;
                    if(merged.kind == IntervalKind.GW0V) {
                        mirroredIntervals.Add(merged);
                    }
                    else {
                        regularIntervals.Add(merged);
                    }
                }
            }

            /// <summary>
            /// maxLocation starts at -1 after Clear, so this turns true only once some interval was
            /// placed at a location above 0.
            /// </summary>
            public bool HasPlacedIntervals() {
                return maxLocation > 0.0d;
            }

            /// <summary>
            /// Intervals that were never placed or were skipped give the default location; a
            /// grouped key is answered by its merged interval.
            /// </summary>
            public double GetLocation(object key) {
                double location = GetInterval(key).GetLocation();
                if(double.IsNaN(location)) {
                    return GetDefaultLocation();
                }

                return location;
            }

            public double GetMin(object key) {
                return GetInterval(key).min;
            }

            public double GetMax(object key) {
                return GetInterval(key).max;
            }

            public double GetGroupLocation(object groupKey) {
                return GetLocation(groups[groupKey]);
            }

            /// <summary>
            /// Packs one interval as far left as the profile allows and splices it in. The location
            /// is the largest step value plus extent plus required distance over all steps the
            /// y-range, widened by halfWidth, reaches, and at least the lower bound; it is then
            /// snapped up to the grid and shifted by halfWidth. The covered steps are replaced by a
            /// step at min with the new location and a step at max that restores the previous
            /// level.
            /// </summary>
            private void PlaceInterval(YList<Step> profile, Interval interval, double previousLocation, 
                                           bool center) {
                // Skipped intervals get NaN, which PlaceSegments treats as not moved.
                if (ignoreShortIntervals && Math.Abs(interval.max - interval.min) < shortIntervalThreshold) {
                    interval.SetLocation(double.NaN);
                    return;
                }

                IntervalKind kind = interval.GetKind();
                Step startStep = new Step(interval.min, 0.0d, interval.halfWidth, interval.distance,
                                                           (kind == IntervalKind.XW0q || kind == IntervalKind.pW0k));
                Step endStep = new Step(interval.max, 0.0d, interval.halfWidth, interval.distance,
                                                           (kind == IntervalKind.XW0q || kind == IntervalKind.PW0h));
                ListCell<Step> cell = profile.FirstCell;
                Step step = cell.Info;
                double location = step.value + step.extent +
                            Math.Max(step.distance, interval.distance);
                Step previous = step;
                // Passes the steps that end before the widened start; location is overwritten
                // rather than maximised here, so it ends as the value of the step whose span
                // covers the widened start.
                while(interval.min - interval.halfWidth > step.position + step.extent) {
                    location = step.value + step.extent + Math.Max(step.distance, interval.distance);
                    previous = step;
                    cell = cell.Next;
                    step = cell.Info;
                }

                location = Math.Max(location, interval.GetLowerBound());
                // Steps that begin between the widened start and min all constrain the location
                // but stay in the profile.
                while(step != null && interval.min > step.position) {
                    location = Math.Max(location, step.value + step.extent +
                                                    Math.Max(step.distance, interval.distance));
                    previous = step;
                    cell = cell.Next;
                    step = cell.Info;
                }

                // The start step goes before the first step at or above min, and every step from
                // min up to max is removed; previous ends up as the last step at or before max,
                // whose level resumes after the interval.
                ListCell<Step> inserted = profile.InsertBefore(startStep, cell);
                while(interval.max >= step.position) {
                    previous = step;
                    location = Math.Max(step.value + step.extent +
                                                     Math.Max(step.distance, interval.distance),
                                                     location);
                    profile.RemoveCell(cell);
                    cell = cell.Next;
                    if(cell == null) {
                        break;
                    }

                    step = cell.Info;
                }

                // Steps that begin within halfWidth beyond max are only taken into account, not
                // removed.
                while(cell != null && 
                       interval.max + interval.halfWidth > step.position - step.extent) {
                    location = Math.Max(step.value + step.extent +
                                                     Math.Max(step.distance, interval.distance),
                                                     location);
                    cell = cell.Next;
                    if(cell == null) {
                        break;
                    }

                    step = cell.Info;
                }

                // If the step just before the interval begins within epsilon of min and has a
                // different side flag, the step before that one is also taken into account.
                // Example: with epsilon 1, a step at 49.5 is within range of an interval starting
                // at 50.
                if(inserted.Previous != null) {
                    Step before = inserted.Previous.Info;
                    if(before.position + epsilon > interval.min &&
                        before.connectsLeft != startStep.connectsLeft && inserted.Previous.Previous != null) {
                        before = inserted.Previous.Previous.Info;
                        location = Math.Max(location,
                                                         before.value + before.extent +
                                                         Math.Max(before.distance,
                                                                         interval.distance));
                    }
                }

                // Likewise, a step beginning within epsilon after max whose side flag differs from
                // the end step's adds its own value plus distance.
                if(inserted.Next != null) {
                    Step after = inserted.Next.Info;
                    if(after.position - epsilon < interval.max &&
                        after.connectsLeft != endStep.connectsLeft) {
                        location = Math.Max(location,
                                                         after.value + after.extent +
                                                         Math.Max(after.distance,
                                                                         interval.distance));
                    }
                }

                // Snapping rounds up to the next grid line: spacing 10 and offset 5 turn 23 into
                // 25. In centring mode the location moves one more grid step when the midpoint
                // with previousLocation is off the grid.
                if(GetGridSpacing() > 0.0d) {
                    location = Math.Ceiling((location - GetGridOffset()) / GetGridSpacing()) *
                                                 GetGridSpacing() + GetGridOffset();
                    if(center && Math.Abs(((location + previousLocation) * 0.5d -
                                                          GetGridOffset()) % GetGridSpacing()) >
                        0.0d) {
                        location += GetGridSpacing();
                    }
                }

                // location becomes the centre of the interval, and the new start step reserves
                // twice halfWidth as extent.
                location += interval.halfWidth;
                inserted.Info = new Step(interval.min, location, interval.halfWidth * 2.0d,
                                                  interval.distance,
                                                  (kind == IntervalKind.XW0q ||
                                                   kind == IntervalKind.pW0k));
                profile.InsertAfter(new Step(interval.max, previous.value, previous.extent * 2.0d,
                                                  previous.distance,
                                                  (kind == IntervalKind.XW0q ||
                                                   kind == IntervalKind.PW0h)), inserted);
                interval.SetLocation(location);
                // Any excess of the location over the interval's upper bound raises the placer's
                // overlap, which the caller uses to decide whether the placement fits.
                if(location - interval.GetUpperBound() > GetOverlap()) {
                    SetOverlap(Math.Max(GetOverlap(),
                                          location - interval.GetUpperBound()));
                }

                maxLocation = Math.Max(maxLocation, location);
            }

            /// <summary>
            /// A direct key comes first; a grouped member resolves to its group's merged interval,
            /// which exists only after Prepare. An unknown key throws ArgumentException.
            /// </summary>
            private Interval GetInterval(object key) {
                Interval interval = intervals[key];
                if(interval == null) {
                    YList<Interval> group = groupsByKey[key];
                    if(group != null) {
                        return intervals[group];
                    }

                    throw new ArgumentException("No such key registered!");
                }

                return interval;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public bool GetIgnoreShortIntervals() {
                return ignoreShortIntervals;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetIgnoreShortIntervals(bool value) {
                ignoreShortIntervals = value;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetShortIntervalThreshold() {
                return shortIntervalThreshold;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetShortIntervalThreshold(double value) {
                shortIntervalThreshold = value;
            }
        }

        private sealed class IntervalBound : SweepElement {
            /// <summary>
            /// Each bound belongs to one segment, so a finished cluster can collect its segments
            /// from the start bounds.
            /// </summary>
            private readonly EdgeSegment segment;

            internal IntervalBound(ElementType type, double location, EdgeSegment segment)
                : base(type, location) {
                this.segment = segment;
            }

            internal EdgeSegment GetSegment() {
                return segment;
            }

            /// <summary>
            /// At equal y an end sorts before a start, so ranges 0 to 10 and 10 to 20 close one
            /// cluster before the next opens and are not spread against each other.
            /// </summary>
            public override int CompareTo(object obj) {
                var other = (SweepElement) obj;
                int result = W3.IEnumerableExtensions.Compare(GetPosition(), other.GetPosition());
                if (result != 0) {
                    return result;
                }

                ElementType type = GetElementType();
                switch (type) {
                    case ElementType.IntervalStart:
                        switch (other.GetElementType()) {
                            case ElementType.IntervalStart:
                                return 0;
                            case ElementType.IntervalEnd:
                                return 1;
                            default:
                                return 0;
                        }
                    case ElementType.IntervalEnd:
                        switch (other.GetElementType()) {
                            case ElementType.IntervalStart:
                                return -1;
                            case ElementType.IntervalEnd:
                                return 0;
                            default:
                                return 0;
                        }
                    default:
                        return 0;
                }
            }

            /// <see cref="Object.ToString()"/>
            public override string ToString() {
                return "x = " + GetPosition() + ", type = " + (GetElementType() == ElementType.IntervalStart ? "Start" : "End");
            }
        }

        private sealed class NodeSide : SweepElement {
            private readonly Node node;
            private readonly LineSegment border;

            /// <summary>
            /// The border runs from top to bottom, so FirstEndPoint.Y is the top and
            /// SecondEndPoint.Y the bottom, which the sweeps use when widening ranges by 2. The
            /// position is the border's x: x plus width for side 0, x for side 1.
            /// </summary>
            internal NodeSide(Node node, sbyte side) 
                : base(ElementType.EastSide, 0.0d) {
                this.node = node;
                NodeLayout layout = node.Layout;
                double x = layout.X;
                double y = layout.Y;
                double height = layout.Height;
                double width = layout.Width;

                var topLeft = new PointD(x, y);
                var topRight = new PointD(x + width, y);
                var bottomLeft = new PointD(x, y + height);
                var bottomRight = new PointD(x + width, y + height);

                if (side == 0) {
                    // The type and position passed to the base are replaced here according to the
                    // side.
                    SetElementType(ElementType.EastSide);
                    border = new LineSegment(topRight, bottomRight);
                    SetPosition(GetBorder().FirstEndPoint.X);
                    return;
                }
                
                if (side == 1) {
                    SetElementType(ElementType.WestSide);
                    border = new LineSegment(topLeft, bottomLeft);
                    SetPosition(GetBorder().FirstEndPoint.X);
                }
            }

            [System.Runtime.CompilerServices.SpecialName]
            public Node GetNode() {
                return node;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public LineSegment GetBorder() {
                return border;
            }

            /// <see cref="Object.ToString()"/>
            public override string ToString() {
                return "Node: " + GetNode().Index + ", Side: " + (GetElementType() == ElementType.EastSide ? "EAST" : "WEST");
            }
        }

        private sealed class EdgeSegment : SweepElement {
            internal readonly Edge edge;
            private readonly LineSegment line;
            private readonly bool locked;
            private readonly int segmentIndex;
            private readonly bool first;
            private readonly bool last;

            /// <summary>
            /// The sweep position is the x of the first end point. first and last tell
            /// ComputeUpperBorder whether the segment touches the edge's source or target node.
            /// </summary>
            public EdgeSegment(ElementType type, LineSegment line, Edge edge, bool locked, int segmentIndex,
                                   bool first, bool last)
                : base(type, line.FirstEndPoint.X) {
                this.line = line;
                this.edge = edge;
                this.locked = locked;
                this.segmentIndex = segmentIndex;
                this.first = first;
                this.last = last;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public LineSegment GetLine() {
                return line;
            }

            private bool HasPrevious() {
                return GetSegmentIndex() > 0;
            }

            /// <summary>
            /// With a preceding point, the start connects left when that point's x is at most the
            /// start's x: previous (40, 0) and start (60, 0) give true. Without one, a
            /// single-segment edge counts as left; otherwise the start copies the end's answer. The
            /// two methods call each other only from an end with no neighbour to one that has one,
            /// so the recursion stops after one call.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            public bool ConnectsLeftAtStart() {
                YList<PointD> path = GraphPathHelpers.GetPathList(edge);
                if(HasPrevious()) {
                    PointD previous = path.GetCell(GetSegmentIndex() - 1).Info;
                    PointD start = path.GetCell(GetSegmentIndex()).Info;
                    if(previous.X <= start.X) {
                        return true;
                    }

                    return false;
                }

                return !HasNext() || ConnectsLeftAtEnd();
            }

            /// <summary>
            /// True when a point exists at segmentIndex + 2; in a four-point path with segments 0
            /// to 2, only segment 2 has no next.
            /// </summary>
            private bool HasNext() {
                YList<PointD> path = GraphPathHelpers.GetPathList(edge);
                return GetSegmentIndex() < path.Count - 2;
            }

            /// <summary>
            /// With a following point, the end connects left only when that point lies strictly to
            /// the left; an equal x counts as right here, while at the start an equal x counts as
            /// left.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            public bool ConnectsLeftAtEnd() {
                YList<PointD> path = GraphPathHelpers.GetPathList(edge);
                if(HasNext()) {
                    PointD end = path.GetCell(GetSegmentIndex() + 1).Info;
                    PointD next = path.GetCell(GetSegmentIndex() + 2).Info;
                    if(end.X <= next.X) {
                        return false;
                    }

                    return true;
                }
                
                return !HasPrevious() || ConnectsLeftAtStart();
            }

            /// <summary>
            /// End segments are always flexible; an inner segment is flexible when its neighbours
            /// leave on opposite sides and fixed when both leave on the same side.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            public bool IsFlexible() {
                if(!HasPrevious() || !HasNext()) {
                    return true;
                }

                if(HasPrevious() && HasNext() && ConnectsLeftAtStart() != ConnectsLeftAtEnd()) {
                    return true;
                }

                return false;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public Edge GetEdge() {
                return edge;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public bool IsLocked() {
                return locked;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public int GetSegmentIndex() {
                return segmentIndex;
            }

            /// <see cref="Object.ToString()"/>
            public override string ToString() {
                return "Edge: " + edge.Source + " -> " + edge.Target + ", " + (IsLocked() ? "locked" : "unlocked") + " segment " + GetSegmentIndex() + ", " + GetLine();
            }

            [System.Runtime.CompilerServices.SpecialName]
            public bool IsFirst() {
                return first;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public bool IsLast() {
                return last;
            }
        }

        /// <summary>
        /// Common base for node sides, segments and interval bounds; the list sorts use CompareTo,
        /// which orders by position first.
        /// </summary>
        private abstract class SweepElement : IComparable {
            private double position;
            private ElementType type;

            protected SweepElement(ElementType type, double position) {
                SetElementType(type);
                SetPosition(position);
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetPosition() {
                return position;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetPosition(double value) {
                position = value;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public ElementType GetElementType() {
                return type;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetElementType(ElementType value) {
                type = value;
            }

            public virtual int CompareTo(object obj) {
                var other = (SweepElement) obj;
                int result = W3.IEnumerableExtensions.Compare(GetPosition(), other.GetPosition());
                if(result != 0) {
                    return result;
                }

                ElementType ownType = GetElementType();
                // Ties at equal x are broken by type: a segment sorts after an east side and
                // before a west side, and a west side sorts before an east side.
                switch (ownType) {
                    case ElementType.Segment:
                        switch (other.GetElementType()) {
                            case ElementType.Segment:
                                return 0;
                            case ElementType.EastSide:
                                return 1;
                            case ElementType.WestSide:
                                return -1;
                            default:
                                return 0;
                        }
                    case ElementType.EastSide:
                        switch (other.GetElementType()) {
                            case ElementType.Segment:
                                return -1;
                            case ElementType.EastSide:
                                return 0;
                            case ElementType.WestSide:
                                return 1;
                            default:
                                return 0;
                        }
                    case ElementType.WestSide:
                        switch (other.GetElementType()) {
                            case ElementType.Segment:
                                return 1;
                            case ElementType.EastSide:
                                return -1;
                            case ElementType.WestSide:
                                return 0;
                            default:
                                return 0;
                        }
                    default:
                        return 0;
                }
            }
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetReduceDistances() {
            return reduceDistances;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public void SetReduceDistances(bool value) {
            reduceDistances = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetSpreadSegments() {
            return spreadSegments;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public void SetSpreadSegments(bool value) {
            spreadSegments = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetUseGrid() {
            return useGrid;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public void SetUseGrid(bool value) {
            useGrid = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public double GetGridSpacing() {
            return gridSpacing;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public void SetGridSpacing(double value) {
            // Zero is accepted; only negative values throw.
            if(value < 0.0d) {
                throw new ArgumentException("Negative grid spacing: " + value);
            }

            gridSpacing = value;
        }
        
        /// <summary>
        /// The two offsets can only be set together; PlaceSegments uses the first one in the
        /// original orientation and the second in the mirrored one.
        /// </summary>
        public void SetGridOffsets(double offset, double mirroredOffset) {
            SetGridOffset(offset);
            SetMirroredGridOffset(mirroredOffset);
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public double GetGridOffset() {
            return gridOffset;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        private void SetGridOffset(double value) {
            gridOffset = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public double GetMirroredGridOffset() {
            return mirroredGridOffset;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        private void SetMirroredGridOffset(double value) {
            mirroredGridOffset = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetLockEndSegments() {
            return lockEndSegments;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public void SetLockEndSegments(bool value) {
            lockEndSegments = value;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public double GetMinimumDistance() {
            return minimumDistance;
        }
        
        [System.Runtime.CompilerServices.SpecialName]
        public void SetMinimumDistance(double value) {
            // Zero is accepted; only negative values throw. PlaceSegments starts each grid pass
            // from this distance before reducing it.
            if(value < 0.0d) {
                throw new ArgumentException("Negative minimum distance: " + value);
            }

            minimumDistance = value;
        }

        /// <summary>
        /// Compares two segments by the computed order of their edges.
        /// </summary>
        private int CompareSegments(object a, object b) {
            // Each segment reads the order array of its own direction, using the same upward test
            // as UpdateOrderConstraints, so it is compared by its edge's position in that
            // direction. Before ComputeSegmentOrder runs, both arrays are null.
            var first = (EdgeSegment) a;
            bool firstUpward = first.GetLine().FirstEndPoint.Y >=
                         first.GetLine().SecondEndPoint.Y;
            var second = (EdgeSegment) b;
            bool secondUpward = second.GetLine().FirstEndPoint.Y >=
                          second.GetLine().SecondEndPoint.Y;
            int firstPosition = firstUpward ? upwardOrder[first.edge.Index] : downwardOrder[first.edge.Index];
            int secondPosition = secondUpward ? upwardOrder[second.edge.Index] : downwardOrder[second.edge.Index];
            return W3.IEnumerableExtensions.Compare(firstPosition, secondPosition);
        }
    }
}

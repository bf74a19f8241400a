/*
 * Finds the pairwise intersections among a LayoutGraph's nodes, edge segments and labels.
 * FindIntersections first has CreatePlaneObjects wrap each included item in a plane object with
 * slightly grown bounds and mark which items are candidates. It then either scans the single
 * candidate against every object or runs OverlapSweep.ReportOverlaps, and both paths hand
 * bounding-box overlaps to IntersectionCollector. The collector runs an exact test chosen by the
 * pair's kinds, appends the hits to a shared list and files edge-edge hits per edge in an edge
 * data map. Hits between overlapping collinear segments also go to a second list, which
 * RemoveDuplicates uses with the map to drop redundant hits before the map is disposed.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Intersection = zaldaNia.Analysis.LayoutGraphAlgorithms.Intersection;

namespace W3
{
    internal static class IntersectionFinder
    {
        #region helper classes

        // ReSharper disable RedundantNameQualifier
        private interface IIntersectionObject : IPlaneObject
        {
            // returns true if this object is an intersection candidate
            bool IsCandidate();
        }

        private sealed class NodeObject : IIntersectionObject
        {
            private readonly Node node;
            /// <summary>
            /// When false, the object is only tested against candidates, because OnOverlap skips
            /// any pair in which neither side is a candidate.
            /// </summary>
            private readonly bool isCandidate;
            /// <summary>
            /// The node layout grown by 1e-8 on every side in CreatePlaneObjects, so two nodes that
            /// only touch get bounds that overlap by 2e-8.
            /// </summary>
            private readonly RectD bounds;

            internal NodeObject(Node node, RectD bounds, bool isCandidate)
            {
                this.node = node;
                this.bounds = bounds;
                this.isCandidate = isCandidate;
            }

            public RectD Bounds => this.bounds;

            internal Node GetNode()
            {
                return this.node;
            }

            public bool IsCandidate()
            {
                return this.isCandidate;
            }
        }
        /// <summary>
        /// Label entry for the sweep. It holds the widened rectangle used for the tests. The
        /// wrapped LabelAndLayout keeps the label's unwidened layout.
        /// </summary>
        private sealed class LabelObject : IIntersectionObject
        {
            private readonly LabelAndLayout label;
            /// <summary>
            /// The copy grown by Enlarge; every label test uses it, while the intersections store
            /// the LabelAndLayout.
            /// </summary>
            private readonly OrientedRectangle rectangle;
            private readonly bool isCandidate;

            internal LabelObject(LabelAndLayout label, OrientedRectangle rectangle, bool isCandidate)
            {
                this.label = label;
                this.rectangle = rectangle;
                this.isCandidate = isCandidate;
            }

            internal LabelAndLayout GetLabel()
            {
                return this.label;
            }

            internal OrientedRectangle GetRectangle()
            {
                return this.rectangle;
            }

            public RectD Bounds => this.rectangle.Bounds;

            public bool IsCandidate()
            {
                return this.isCandidate;
            }
        }

        /// <summary>
        /// Holds either a node label or an edge label, depending on which constructor ran, together
        /// with that label's layout; label intersections carry this object rather than the grown
        /// rectangle.
        /// </summary>
        internal sealed class LabelAndLayout
        {
            private readonly IOrientedRectangle layout;

            private readonly NodeLabel nodeLabel;
            private readonly EdgeLabel edgeLabel;

            internal LabelAndLayout(NodeLabel label, IOrientedRectangle layout)
            {
                this.nodeLabel = label;
                this.layout = layout;
            }

            internal LabelAndLayout(EdgeLabel label, IOrientedRectangle layout)
            {
                this.edgeLabel = label;
                this.layout = layout;
            }

            public IOrientedRectangle T5gF()
            {
                return this.layout;
            }

            /// <summary>
            /// Returns whichever label the constructor received, checking the node label first.
            /// </summary>
            public object O5g0()
            {
                if (this.nodeLabel != null)
                {
                    return this.nodeLabel;
                }
                return this.edgeLabel;
            }
        }

        /// <summary>
        /// One straight piece of an edge path, taken after RemoveCollinearBends has merged straight
        /// runs.
        /// </summary>
        private sealed class SegmentObject : IIntersectionObject
        {
            private readonly Edge edge;
            private readonly LineSegment segment;
            /// <summary>
            /// Index of the given segment in its edge path; 0 is the source segment.
            /// </summary>
            internal readonly int Index;

            private readonly bool isCandidate;

            /// <summary>
            /// Axis-parallel box spanned by the two endpoints; a horizontal or vertical segment
            /// gives zero height or width, for example (0,0)-(4,0) gives RectD(0,0,4,0).
            /// </summary>
            private readonly RectD bounds;
            internal SegmentObject(Edge edge, LineSegment segment, int index, bool isCandidate)
            {
                this.edge = edge;
                this.segment = segment;
                this.Index = index;
                this.bounds = CalculateBounds(segment);
                this.isCandidate = isCandidate;
            }

            internal Edge GetEdge()
            {
                return this.edge;
            }

            internal LineSegment GetSegment()
            {
                return this.segment;
            }

            public RectD Bounds => this.bounds;

            /// <summary>
            /// Orders the coordinates so the box is right whatever the segment direction:
            /// (3,5)-(1,2) gives x 1, y 2, width 2, height 3.
            /// </summary>
            private static RectD CalculateBounds(LineSegment segment)
            {
                PointD first = segment.FirstEndPoint;
                var second = segment.SecondEndPoint;
                double minX = Math.Min(first.X, second.X);
                var maxX = Math.Max(first.X, second.X);
                var minY = Math.Min(first.Y, second.Y);
                var maxY = Math.Max(first.Y, second.Y);
                return new RectD(minX, minY, maxX - minX, maxY - minY);
            }

            public bool IsCandidate()
            {
                return this.isCandidate;
            }
        }

        /// <summary>
        /// Receives each pair whose bounds overlap and turns it into an Intersection; the three
        /// collections it fills are created and later read by FindIntersections.
        /// </summary>
        private sealed class IntersectionCollector : OverlapSweep.IOverlapHandler
        {
            /// <summary>
            /// All confirmed intersections in the order found; RemoveDuplicates may later remove
            /// entries from it.
            /// </summary>
            private readonly List<Intersection> intersections;
            /// <summary>
            /// Hits between overlapping collinear segments of different edges; each one is also in
            /// the intersections list.
            /// </summary>
            private readonly List<Intersection> overlaps;
            /// <summary>
            /// For each edge, every edge-edge intersection made by CreateEdgeIntersection, overlaps
            /// included; an edge with no such hit has no list.
            /// </summary>
            private readonly IMapper<Edge, List<Intersection>> edgeIntersections;

            internal IntersectionCollector(List<Intersection> intersectionList, List<Intersection> overlapList, IMapper<Edge, List<Intersection>> edgeIntersectionDataMap)
            {
                this.intersections = intersectionList;
                this.overlaps = overlapList;
                this.edgeIntersections = edgeIntersectionDataMap;
            }

            /// <summary>
            /// The bounding overlap is only a coarse filter. Most kind pairs repeat an exact test
            /// and return null when it fails, but node-node pairs are accepted on the bounding
            /// overlap alone.
            /// </summary>
            public void OnOverlap(object first, object second)
            {
                // With affectedItems null every object is a candidate, so only restricted runs
                // skip pairs here.
                if (!((IIntersectionObject)first).IsCandidate() && !((IIntersectionObject)second).IsCandidate())
                {
                    return;
                }
                // Kinds: 0 node, 1 segment, 2 label; mixed pairs are matched in either order,
                // since the sweep gives no fixed order.
                sbyte firstKind = GetKind(first);
                sbyte secondKind = GetKind(second);

                Intersection intersection = null;
                if (firstKind == 0 && secondKind == 0)
                {
                    intersection = GetNodeNodeIntersection(first, second);
                }
                else if (firstKind == 1 && secondKind == 1)
                {
                    intersection = GetEdgeEdgeIntersection(first, second);
                }
                else if (firstKind == 2 && secondKind == 2)
                {
                    intersection = GetLabelLabelIntersection(first, second);
                }
                else if ((firstKind == 0 && secondKind == 1) || (firstKind == 1 && secondKind == 0))
                {
                    intersection = GetNodeEdgeIntersection(first, second);
                }
                else if ((firstKind == 0 && secondKind == 2) || (firstKind == 2 && secondKind == 0))
                {
                    intersection = GetNodeLabelIntersection(first, second);
                }
                else if ((firstKind == 1 && secondKind == 2) || (firstKind == 2 && secondKind == 1))
                {
                    intersection = GetEdgeLabelIntersection(first, second);
                }
                // Pairs whose exact test failed produce null and are dropped.
                if (intersection != null)
                {
                    this.intersections.Add(intersection);
                }

            }

            /// <summary>
            /// Any other plane object type makes this throw, so new object kinds need a kind number
            /// and a branch in OnOverlap.
            /// </summary>
            private sbyte GetKind(object item)
            {
                if (item is NodeObject)
                {
                    return 0;
                }
                else if (item is SegmentObject)
                {
                    return 1;
                }
                else if (item is LabelObject)
                {
                    return 2;
                }
                else
                {
                    throw new InvalidOperationException("Unknown plane object!");
                }
            }

            private Intersection GetNodeNodeIntersection(object first, object second)
            {
                Node firstNode = ((NodeObject)first).GetNode();
                Node secondNode = ((NodeObject)second).GetNode();
                // Node bounds are already axis-parallel and grown by 1e-8, so their overlap is
                // taken as the intersection without further testing.
                return new Intersection(IntersectionItemKind.qXyT, firstNode, secondNode);
            }

            private Intersection GetEdgeEdgeIntersection(object first, object second)
            {
                SegmentObject firstSegment = (SegmentObject)first;
                SegmentObject secondSegment = (SegmentObject)second;
                var segment1 = firstSegment.GetSegment();
                var segment2 = secondSegment.GetSegment();

                Edge edge1 = firstSegment.GetEdge();
                Edge edge2 = secondSegment.GetEdge();

                int index1 = firstSegment.Index;
                int index2 = secondSegment.Index;

                // HQM gives either the crossing point or an endpoint of one segment lying on the
                // other; null means the segments do not touch.
                PointD? point = HQM(segment1, segment2);
                if (point == null)
                {
                    return null;
                }

                PointD start1 = segment1.FirstEndPoint;
                PointD end1 = segment1.SecondEndPoint;

                PointD start2 = segment2.FirstEndPoint;
                PointD end2 = segment2.SecondEndPoint;

                if (edge1.Equals(edge2))
                {
                    // first,we ignore all "false" intersection candidates, 
                    // that is all candidates, which refer to the overlapping
                    // segments of the same path and if the given intersection point
                    // is the common point of both segments.
                    if (Math.Abs(index1 - index2) == 1)
                    {
                        // Both orders are checked because either segment may come first in the
                        // path. For example, if segment 2 ends at (10,0) where segment 3 starts
                        // and the point is (10,0), the pair is just the bend, so it is skipped;
                        // crossings of non-adjacent segments of the same edge are still reported.
                        if ((end1.Equals(start2) && end1.Equals(point)) || (end2.Equals(start1) && end2.Equals(point)))
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    // if both segments overlap, the intersection is also
                    // remembered for the later removal of duplicate
                    // intersection points
                    if (AreOverlapping(segment1, segment2))
                    {
                        // The overlap is reported and also kept in the overlaps list, because the
                        // neighbouring segments of both edges can produce extra hits at the same
                        // place that RemoveDuplicates later removes.
                        var overlap = CreateEdgeIntersection(segment1, segment2, edge1, edge2, index1, index2);
                        this.overlaps.Add(overlap);
                        return overlap;
                    }

                    // A hit at the start of a non-first segment is also the end of the preceding
                    // segment, whose pair with the other segment can report it. For example, if
                    // edge A bends at (5,5) and edge B passes through (5,5), the pair of A's
                    // segment 0 and B's segment reports it and the pair of A's segment 1 and B's
                    // segment returns null.
                    if ((index1 > 0 && point.Equals(start1)) || (index2 > 0 && point.Equals(start2)))
                    {
                        return null;
                    }
                }
                return CreateEdgeIntersection(segment1, segment2, edge1, edge2, index1, index2);
            }

            /// <summary>
            /// The slopes are compared exactly, then the segments count as overlapping if they are
            /// identical, reversed, or if any endpoint of one lies within 1e-8 of the other.
            /// End-to-end collinear pieces therefore count too: (0,0)-(2,0) and (2,0)-(5,0) give
            /// true through first.Contains(start2).
            /// </summary>
            private bool AreOverlapping(LineSegment first, LineSegment second)
            {
                if (first.Slope == second.Slope)
                {

                    PointD start1 = first.FirstEndPoint;
                    PointD end1 = first.SecondEndPoint;

                    PointD start2 = second.FirstEndPoint;
                    PointD end2 = second.SecondEndPoint;

                    // detect duplicate segment
                    if (start1.Equals(start2) && end1.Equals(end2))
                    {
                        return true;
                    }

                    if (start1.Equals(end2) && end1.Equals(start2))
                    {
                        return true;
                    }

                    if (first.Contains(start2, 1e-8)
                        || first.Contains(end2, 1e-8)
                        || second.Contains(start1, 1e-8)
                        || second.Contains(end1, 1e-8))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Builds a vXyz intersection that keeps both segments and their path indices, and
            /// appends it to both edges' lists in the data map, creating a list on first use.
            /// </summary>
            private Intersection CreateEdgeIntersection(LineSegment segment1, LineSegment segment2, Edge edge1, Edge edge2, int index1, int index2)
            {
                Intersection intersection = new Intersection(IntersectionItemKind.vXyz, edge1, edge2, segment1, segment2, index1, index2);

                List<Intersection> list1 = this.edgeIntersections[edge1];
                if (list1 == null)
                {
                    list1 = new List<Intersection>();
                    this.edgeIntersections[edge1] = list1;
                }

                List<Intersection> list2 = this.edgeIntersections[edge2];
                if (list2 == null)
                {
                    list2 = new List<Intersection>();
                    this.edgeIntersections[edge2] = list2;
                }

                list1.Add(intersection);
                list2.Add(intersection);
                return intersection;
            }

            private Intersection GetLabelLabelIntersection(object first, object second)
            {
                var firstLabel = (LabelObject)first;
                var secondLabel = (LabelObject)second;
                // Tests the grown rectangles with a 1e-8 tolerance; the result stores the
                // LabelAndLayout objects, which hold the unwidened layouts.
                if (OrientedRectangleExtensions.Intersects(firstLabel.GetRectangle(), secondLabel.GetRectangle(), 1e-8))
                {

                    LabelAndLayout label1 = firstLabel.GetLabel();
                    LabelAndLayout label2 = secondLabel.GetLabel();
                    return new Intersection(IntersectionItemKind.oXyO, label1, label2);
                }
                return null;
            }

            private Intersection GetNodeEdgeIntersection(object first, object second)
            {
                // Casts by type test so the node and segment are found whatever order the pair
                // arrived in.
                NodeObject nodeObject = (NodeObject)(first is NodeObject ? first : second);
                SegmentObject segmentObject = (SegmentObject)(first is NodeObject ? second : first);

                var bounds = nodeObject.Bounds;
                var segment = segmentObject.GetSegment();

                // Tests the exact segment against the node's grown bounds, so a segment that only
                // touches a node border is reported.
                if (segment.Intersects(bounds))
                {
                    Node node = nodeObject.GetNode();
                    Edge edge = segmentObject.GetEdge();
                    return new Intersection(IntersectionItemKind.mXys, node, edge, segment);
                }
                return null;
            }

            private Intersection GetNodeLabelIntersection(object first, object second)
            {

                NodeObject nodeObject = (NodeObject)(first is NodeObject ? first : second);
                LabelObject labelObject = (LabelObject)(first is NodeObject ? second : first);

                var bounds = nodeObject.Bounds;
                var rectangle = labelObject.GetRectangle();

                // Tests the grown node bounds against the grown label rectangle, which adds up to
                // a 2e-8 margin.
                if (bounds.Intersects(rectangle, 1e-8))
                {
                    LabelAndLayout label = labelObject.GetLabel();
                    return new Intersection(IntersectionItemKind.pXyQ, nodeObject.GetNode(), label);
                }
                return null;
            }

            private Intersection GetEdgeLabelIntersection(object first, object second)
            {

                SegmentObject segmentObject = (SegmentObject)(first is SegmentObject ? first : second);
                LabelObject labelObject = (LabelObject)(first is SegmentObject ? second : first);

                var segment = segmentObject.GetSegment();

                // Tests the segment against the grown label rectangle with a 1e-8 tolerance; the
                // result is tagged EdgeLabel and keeps the segment.
                if (RectangleOps.IntersectsSegment(labelObject.GetRectangle(), segment, 1e-8))
                {
                    Edge edge = segmentObject.GetEdge();
                    LabelAndLayout label = labelObject.GetLabel();

                    return new Intersection(IntersectionItemKind.EdgeLabel, edge, label, segment);
                }

                return null;
            }
        }
        // ReSharper restore RedundantNameQualifier

        #endregion

        /// <summary>
        /// Determines all intersections between the drawing items.
        /// </summary>
        /// <param name="graph">The graph to determine the intersections from.</param>
        /// <param name="itemTypes">The type of drawing items to determine the intersections on.</param>
        /// <param name="affectedItems">If not null, only intersections including these items as one of its items are computed.</param>
        /// <returns>A collection that contains all found intersections.</returns>
        [NotNull]
        public static IEnumerable<Intersection> FindIntersections([NotNull] LayoutGraph graph, IntersectionItemTypes itemTypes, [CanBeNull] IEnumerable<object> affectedItems = null)
        {
            // Collects only the candidate objects, while planeObjects receives every included
            // object.
            var candidates = new YList<IPlaneObject>();
            var planeObjects = CreatePlaneObjects(graph, itemTypes, candidates, affectedItems);
            // Without candidates no pair can be reported, so this returns early before the edge
            // data map is created.
            if (candidates.Count == 0)
            {
                return new List<Intersection>();
            }

            // Per-edge lists of edge-edge hits, filled by the collector and read by
            // RemoveDuplicates; it is disposed before returning.
            var dataMap = graph.CreateEdgeDataMap<List<Intersection>>();
            var intersections = new List<Intersection>(30);
            var tail = new List<Intersection>();
            IntersectionCollector actionCallback = new IntersectionCollector(intersections, tail, dataMap);

            // A single candidate is compared against all objects in one linear pass instead of
            // running the sweep.
            if (candidates.Count == 1)
            {
                CheckSingleCandidate(candidates.First, planeObjects, actionCallback);
            }
            else
            {
                OverlapSweep.ReportOverlaps(planeObjects, actionCallback);
            }

            // The tail only has entries when collinear segments of different edges overlapped.
            if (tail.Count > 0)
            {
                // remove duplicate intersection points caused by
                // overlapping segments
                RemoveDuplicates(intersections, tail, dataMap);
            }

            graph.DisposeDataMap(dataMap);
            // Returns a new list copied from the collector's list.
            return new List<Intersection>(intersections);
        }

        /// <summary>
        /// The candidate is skipped by reference so it is not paired with itself, and it is always
        /// passed to OnOverlap as the first object.
        /// </summary>
        private static void CheckSingleCandidate(IPlaneObject candidate, YList<IPlaneObject> planeObjects, IntersectionCollector collector)
        {
            RectD bounds = candidate.Bounds;
            for (ListCell<IPlaneObject> cell = planeObjects.FirstCell; cell != null; cell = cell.Next)
            {
                IPlaneObject other = cell.Info;
                if (other == candidate)
                {
                    continue;
                }
                if (RectangleOps.Overlaps(bounds, other.Bounds))
                {
                    collector.OnOverlap(candidate, other);
                }
            }
        }

        /// <summary>
        /// Builds the list of geometrical items and the list of those that are intersection candidates.
        /// </summary>
        private static YList<IPlaneObject> CreatePlaneObjects(LayoutGraph graph, IntersectionItemTypes itemTypes, YList<IPlaneObject> candidates, IEnumerable<object> affectedItems)
        {
            // With affected null every item becomes a candidate; otherwise an item is a candidate
            // when JYr on this FYu returns true for it.
            FYu<object> affected;
            if (affectedItems != null)
            {
                affected = new FYu<object>(affectedItems);
            }
            else
            {
                affected = null;
            }
            // query some constants that are needed within the loops
            bool includeNodes = ((itemTypes & IntersectionItemTypes.Node) != 0);
            bool includeNodeLabels = ((itemTypes & IntersectionItemTypes.NodeLabel) != 0);
            bool includeEdges = ((itemTypes & IntersectionItemTypes.Edge) != 0);
            bool includeEdgeLabels = ((itemTypes & IntersectionItemTypes.EdgeLabel) != 0);

            YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();

            // The node loop runs even when only node labels are wanted, because the labels are
            // reached through their nodes.
            if (includeNodes || includeNodeLabels)
            {
                foreach (Node node in graph.Nodes)
                {
                    double x = node.Layout.X;
                    double y = node.Layout.Y;
                    double h = node.Layout.Height;
                    double w = node.Layout.Width;

                    // bounds of the node 
                    RectD bounds = new RectD(x - 1e-8, y - 1e-8, w + 2e-8, h + 2e-8);
                    if (includeNodes)
                    {
                        bool isCandidate = affected == null || affected.JYr(node);
                        NodeObject nodeObject = new NodeObject(node, bounds, isCandidate);
                        planeObjects.Add(nodeObject);
                        if (isCandidate)
                        {
                            candidates.Add(nodeObject);
                        }
                    }
                    if (includeNodeLabels)
                    {
                        // the labels of the node are included as plane objects
                        foreach (NodeLabel nodeLabel in node.Labels)
                        {
                            IOrientedRectangle layout = nodeLabel.Layout;
                            // The label gets a rectangle grown by 1e-8 on each side, while the
                            // LabelAndLayout keeps the layout as given.
                            OrientedRectangle enlarged = Enlarge(layout);
                            bool isCandidate = affected == null || affected.JYr(nodeLabel);
                            LabelObject rect = new LabelObject(new LabelAndLayout(nodeLabel, layout), enlarged, isCandidate);

                            planeObjects.Add(rect);
                            if (isCandidate)
                            {
                                candidates.Add(rect);
                            }
                        }
                    }
                }
            }
            if (includeEdges || includeEdgeLabels)
            {
                foreach (Edge edge in graph.Edges)
                {
                    if (includeEdges)
                    {
                        // dissect the edge into line segments and test
                        // each in isolation
                        PointD[] points = RemoveCollinearBends(GraphPathHelpers.GetPathList(edge));
                        // Indices count segments of the simplified path, not the original bends.
                        // For example, the path (0,0),(5,0),(10,0),(10,5) loses (5,0) and gives
                        // segment 0 from (0,0) to (10,0) and segment 1 from (10,0) to (10,5).
                        var index = 0;
                        foreach (LineSegment lineSegment in GraphPathHelpers.GetSegments(points))
                        {
                            // Candidacy is decided per edge, so every segment of an affected edge
                            // is a candidate.
                            bool isCandidate = affected == null || affected.JYr(edge);
                            SegmentObject segment = new SegmentObject(edge, lineSegment, index++, isCandidate);
                            planeObjects.Add(segment);
                            if (isCandidate)
                            {
                                candidates.Add(segment);
                            }
                        }
                    }
                    if (includeEdgeLabels)
                    {
                        // include the edge's labels as plane objects.
                        foreach (EdgeLabel edgeLabel in edge.Labels)
                        {
                            IOrientedRectangle layout = edgeLabel.Layout;
                            OrientedRectangle enlarged = Enlarge(layout);
                            bool isCandidate = affected == null || affected.JYr(edgeLabel);
                            LabelObject rect = new LabelObject(new LabelAndLayout(edgeLabel, layout), enlarged, isCandidate);

                            planeObjects.Add(rect);
                            if (isCandidate)
                            {
                                candidates.Add(rect);
                            }
                        }
                    }
                }
            }
            return planeObjects;
        }

        /// <summary>
        /// Removes points that lie between their collinear neighbors and returns the remaining points.
        /// </summary>
        private static PointD[] RemoveCollinearBends(YList<PointD> points)
        {
            // Walks triples of previous, middle and current points; it reads the first two cells
            // directly, so it expects at least two points.
            ListCell<PointD> firstCell = points.FirstCell;
            PointD previous = firstCell.Info;
            ListCell<PointD> middleCell = firstCell.Next;
            PointD middle = middleCell.Info;

            ListCell<PointD> nextCell;
            for (ListCell<PointD> cell = middleCell.Next; cell != null; cell = nextCell)
            {
                PointD current = cell.Info;
                nextCell = cell.Next;
                // When the middle point is dropped, previous stays the same, so the next triple is
                // again tested against the last kept point; otherwise previous advances to the
                // middle point.
                if (IsCollinearBend(previous, middle, current))
                {
                    points.RemoveCell(middleCell);
                }
                else
                {
                    previous = middle;
                }

                middleCell = cell;
                middle = current;
            }
            // Removes the cells from the given list in place and then copies what remains into an
            // array.
            return LinkedItemEnumerableExtensions.ToArray(points);
        }


        private static bool IsCollinearBend(PointD first, PointD middle, PointD last)
        {
            // Being collinear is not enough: (0,0),(10,0),(5,0) are collinear but the path turns
            // back, so the middle point is kept.
            return GeometryUtilities.AreCollinear(first, middle, last) && IsOrdered(first, middle, last);
        }

        private static bool IsOrdered(PointD first, PointD middle, PointD last)
        {
            // Compares the direction of change on each axis. For (0,0),(5,0),(10,0), X gives false
            // == false and Y gives false == false, so the result is true; for (0,0),(10,0),(5,0),
            // X gives false == true, so the result is false.
            return ((first.X > middle.X == middle.X > last.X) && (first.Y > middle.Y == middle.Y > last.Y));
        }

        private static void RemoveDuplicates(List<Intersection> list, List<Intersection> kandidaten, IMapper<Edge, List<Intersection>> dataMap)
        {
            // Overlap hits passed to hYP here are skipped by the JYr check in RemoveDuplicatesOf,
            // so they are never removed as duplicates.
            var functionColorSet = new FYu<Intersection>(kandidaten.Count);
            for (int n = 0; n < kandidaten.Count; n++)
            {
                Intersection candidate = kandidaten[n];
                PointD? searchedPoint = null;
                IList<PointD> points = candidate.IntersectionPoints;
                // A single-point overlap marks its point as the one to search for; an overlap with
                // several points leaves searchedPoint null, and the edge-pair and index rule is
                // used instead.
                if (points.Count < 2)
                {
                    searchedPoint = points[0];
                    functionColorSet.hYP(candidate);
                }
                Edge edge1 = (Edge)candidate.Item1;
                Edge edge2 = (Edge)candidate.Item2;

                List<Intersection> list1 = dataMap[edge1];
                List<Intersection> list2 = dataMap[edge2];

                // Both edges' lists are scanned, because the redundant hit can be filed under
                // either edge.
                RemoveDuplicatesOf(candidate, edge1, edge2, list, searchedPoint, list1, functionColorSet);
                RemoveDuplicatesOf(candidate, edge1, edge2, list, searchedPoint, list2, functionColorSet);
            }
        }

        /// <summary>
        /// Only single-point intersections in housingList are considered, and they are removed from
        /// the result list only; the per-edge lists keep them.
        /// </summary>
        private static void RemoveDuplicatesOf(Intersection searchedIntersection, Edge edge1, Edge edge2,
                              List<Intersection> list, PointD? searchedPoint, List<Intersection> housingList, FYu<Intersection> checkList)
        {
            for (int i = 0; i < housingList.Count; i++)
            {
                Intersection intersection = housingList[i];
                IList<PointD> points = intersection.IntersectionPoints;
                if (points.Count < 2)
                {
                    if (searchedPoint != null)
                    {
                        // Each single-point hit is removed at most once, after which hYP marks it
                        // so later candidates skip it.
                        if (!checkList.JYr(intersection))
                        {
                            // check if the point lies on searched point
                            if (searchedPoint.Equals(points[0]))
                            {
                                // there is an additional intersection, which we have to eliminate
                                list.Remove(intersection);
                                checkList.hYP(intersection);
                            }
                        }
                    }
                    else
                    {
                        Edge first = (Edge)intersection.Item1;
                        Edge second = (Edge)intersection.Item2;

                        // check if the edges are the same
                        if ((first.Equals(edge1) && second.Equals(edge2)) ||
                            (first.Equals(edge2) && second.Equals(edge1)))
                        {
                            int searchedIndex1 = searchedIntersection.FirstSegmentIndex;
                            int searchedIndex2 = searchedIntersection.SecondSegmentIndex;
                            int index1 = first.Equals(edge1) ? intersection.FirstSegmentIndex : intersection.SecondSegmentIndex;
                            int index2 = first.Equals(edge1) ? intersection.SecondSegmentIndex : intersection.FirstSegmentIndex;

                            // check if the intersected segment indices are in a row.
                            // this also catches "packed" corner cases.
                            if ((Math.Abs(searchedIndex1 - index1) == 1 || Math.Abs(searchedIndex2 - index2) == 1))
                            {
                                PointD point = points[0];
                                // we assert the point lies on corners
                                if (searchedIntersection.FirstSegment.Contains(point, 1e-8)
                                    || searchedIntersection.SecondSegment.Contains(point, 1e-8))
                                {
                                    list.Remove(intersection);
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Builds an OrientedRectangle from the layout and grows its width and height by 2e-8; the
        /// center is read before resizing and set again afterwards, so the rectangle grows by 1e-8
        /// on every side, for example 20×10 becomes 20.00000002×10.00000002.
        /// </summary>
        private static OrientedRectangle Enlarge(IOrientedRectangle layout)
        {
            OrientedRectangle rect = new OrientedRectangle(layout);
            PointD anchor = rect.Center;

            const double delta = 1e-8;
            rect.Size = new SizeD(layout.Width + (delta * 2), layout.Height + (delta * 2));
            rect.Center = anchor;
            return rect;
        }

        internal static PointD? HQM(LineSegment first, LineSegment second)
        {
            // Uses the crossing point within a 1e-8 tolerance when there is one. Otherwise it
            // returns an endpoint of one segment that lies on the other, checking the second
            // segment's endpoints before the first's.
            PointD? intersection = LineSegment.GetIntersection(first, second, 1e-8);
            if (intersection == null)
            {
                intersection = GetContainedEndPoint(first, second);
                if (intersection == null)
                {
                    intersection = GetContainedEndPoint(second, first);
                }
            }
            return intersection;
        }

        /// <summary>
        /// Returns an end point of the second segment that lies on the first segment, or null.
        /// </summary>
        private static PointD? GetContainedEndPoint(LineSegment first, LineSegment second)
        {
            // The first endpoint wins when both lie on the segment.
            PointD pointD = second.FirstEndPoint;
            if (first.Contains(pointD, 1e-8))
            {
                return pointD;
            }
            pointD = second.SecondEndPoint;
            if (first.Contains(pointD, 1e-8))
            {
                return pointD;
            }
            return null;
        }
    }
}

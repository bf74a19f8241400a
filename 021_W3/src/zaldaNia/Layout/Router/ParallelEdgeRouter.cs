using System;
using System.Collections.Generic;
using W3;
using Edge = zaldaNia.Layout.Graph.Edge;
using YList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>;
using Node = zaldaNia.Layout.Graph.Node;
using PointD = zaldaNia.Geometry.PointD;
using RectD = zaldaNia.Geometry.RectD;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
    /// <summary>
    /// Layout stage that hides parallel edges before the core layout algorithm runs and afterwards
    /// routes them in parallel to the leading edge of their bundle.
    /// </summary>
    public class ParallelEdgeRouter : LayoutStageBase
    {
        /// <summary>
        /// The edge data key used to obtain the <see cref="Edge"/>s which the <see cref="ParallelEdgeRouter"/> should consider.
        /// </summary>
        /// <remarks>
        /// If no <seealso cref="AffectedEdgesDataKey"/> is registered in the graph context, <see cref="ParallelEdgeRouter"/> handles
        /// all parallel edges. Otherwise, <see cref="ParallelEdgeRouter"/> considers all those parallel edges
        /// whose value with respect to the key is <c>true</c>.
        /// </remarks>
        [NotNull]
        public static readonly EdgeDataKey<bool> AffectedEdgesDataKey = W3.LayoutDataKeys.ParallelEdgeRouterAffectedEdgesDataKey;

        /// <summary>
        /// The edge data key used to obtain the <see cref="Edge"/> which is the leading edge of its group.
        /// </summary>
        /// <remarks>
        /// If a key is registered in the graph context, an edge of a bundle whose value is <c>true</c> becomes the
        /// leading edge of that bundle.
        /// </remarks>
        [NotNull]
        public static readonly EdgeDataKey<bool> LeadingEdgeDataKey = W3.LayoutDataKeys.ParallelEdgeRouterLeadingEdgeDataKey;


        /// <summary>
        /// Key used to mark the <see cref="Edge"/>s that were routed by a <see cref="ParallelEdgeRouter"/>.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<bool> RoutedMultiEdgesResultDataKey =
            W3.LayoutDataKeys.RoutedParallelEdgesResultDataKey;

        [NotNull]
        private readonly YList bendRoutingList;

        private double absoluteJoinEndDistance = 20;
        private double edgeDistance;
        private bool isDirectedMode;
        private bool joinEnds;
        private double relativeJoinEndDistanceFactor;
        private bool isAdjustLeadingEdge;
        private bool adaptiveEdgeDistance = true;

        /// <summary>
        /// Creates a new <see cref="ParallelEdgeRouter"/> instance using the <see cref="ILayoutAlgorithm"/>
        /// as core layout algorithm.
        /// </summary>
        /// <param name="coreLayout">The core layout algorithm.</param>
        public ParallelEdgeRouter([CanBeNull] ILayoutAlgorithm coreLayout = null)
            : base(coreLayout)
        {
            bendRoutingList = new YList();
            edgeDistance = 10;
            AdjustLeadingEdge = true;
        }

        /// <summary>
        /// Specifies whether the edges have a directed edge semantics or undirected edge semantics for this algorithm.
        /// </summary>
        /// <remarks>
        /// This information is used to determine the number of edges in a parallel bundle.
        /// The default is false, meaning that the algorithm operates assuming parallel edges to
        /// be undirected.
        /// </remarks>
        public bool DirectedMode
        {
            get { return isDirectedMode; }
            set { isDirectedMode = value; }
        }

        /// <summary>
        /// Specifies whether or not the distances between the edges are calculated adaptively.
        /// </summary>
        /// <remarks>
        /// If this property is <code>true</code>, the algorithm will adaptively reduce the distance between edges such that
        /// no two original parallel edges touch since the space between nodes is limited and consequently
        /// the space between the parallel edges.
        /// <br/>
        ///<br/>
        /// Note that if <see cref="JoinEnds"/> is enabled, this property is ignored.
        /// </remarks>
        public bool AdaptiveEdgeDistances
        {
            get { return adaptiveEdgeDistance; }
            set { adaptiveEdgeDistance = value; }
        }

        /// <summary>
        /// The distance between parallel edges.
        /// </summary>
        public double EdgeDistance
        {
            get { return edgeDistance; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Negative distance: " + value);
                }
                edgeDistance = value;
            }
        }

        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // step 1: hide multi edges; collect representatives
            var edgeSets = FindAndHideMultiEdges(graph);

            try
            {
                // step 2: perform layout using core layout algorithm
                ApplyCoreLayout(graph);
                graph.Context.LayoutAbortController.Check();
            }
            finally
            {
                // step 3: reinsert all previously hidden multiple edges, also when the layout was aborted
                ReinsertMultiEdges(graph, graph.Context.GetItemData(RoutedMultiEdgesResultDataKey));
            }

            // step 4: perform routing of bundled edges
            RouteEdges(graph, edgeSets);
        }

        private static bool IsEffectivelySelfLoopRoute(PointD[] points)
        {
            return points.Length == 2 && LayoutGraphHelper.GetSegment(points, 0).Length() < 1e-3;
        }

        private int CalculateNumberOfEdgesInParallelBundle(Edge e, YList parallelEdges)
        {
            // When the leading edge is re-centered, the bundle is symmetric, so its width counts
            // all hidden edges plus the leading edge plus one extra slot of margin.
            if (AdjustLeadingEdge)
            {
                return parallelEdges.Count + 2;
            }

            Node sourceNode = e.Source;
            var outEdgesCount = 0;
            foreach (Edge pe in parallelEdges)
            {
                if (pe.Source == sourceNode)
                {
                    outEdgesCount++;
                }
            }

            var inEdgesCount = parallelEdges.Count - outEdgesCount;
            // Fewer outgoing than incoming edges means the edges lie mostly on one side, so the
            // incoming side needs 2 * count + 1 slots. For example, 3 incoming and 1 outgoing
            // gives 7 slots instead of 6.
            if (outEdgesCount < inEdgesCount)
            {
                // this is the case when the leading edge is incoming at the node, in this case we need to increase the 
                // distance to allow the end of the bundle to intersect with the node, this minimizes spacing between
                // non-parallel edges incoming to the node in question
                return 2 * inEdgesCount + 1;
            }

            return parallelEdges.Count + 2;
        }

        /// <summary>
        /// Sets the edges to their new path.
        /// </summary>
        /// <param name="graph">The layout graph.</param>
        /// <param name="parallelEdges">The bundled edges result from <c>FindAndHideMultiEdges</c>.</param>
        protected virtual void RouteEdges([NotNull] LayoutGraph graph,
            [NotNull] IMapper<Edge, YList> parallelEdges)
        {
            YList hiddenEdges;
            foreach (Edge leadingEdge in graph.Edges)
            {
                if ((hiddenEdges = parallelEdges[leadingEdge]) != null)
                {
                    PointD[] path = GetLeadingEdgePath(leadingEdge);
                    // A leading path shorter than 1e-3 has no direction to offset from, so all
                    // hidden edges of the bundle are reset.
                    if (IsEffectivelySelfLoopRoute(path))
                    {
                        foreach (Edge e in hiddenEdges)
                        {
                            e.ResetPath(true);
                        }

                        continue;
                    }

                    if (AdaptiveEdgeDistances && !JoinEnds)
                    {
                        if (leadingEdge.SelfLoop)
                        {
                            // For a self-loop, the spacing is limited to half the node's smaller
                            // side divided by the bundle size. For example, a 40 by 60 node with 4
                            // slots gives 40 * 0.5 / 4 = 5.
                            RectD bounds1 = leadingEdge.Source.Layout.Bounds;

                            // reduce the edge distance
                            double newEdgeDistanceFactor =
                                Math.Min(bounds1.Width, bounds1.Height) * 0.5 /
                                CalculateNumberOfEdgesInParallelBundle(leadingEdge, hiddenEdges);
                            RouteEdgesViaPorts(leadingEdge, hiddenEdges, Math.Floor(Math.Min(newEdgeDistanceFactor, edgeDistance)), AdjustLeadingEdge, false, absoluteJoinEndDistance,
                                relativeJoinEndDistanceFactor);
                        }
                        else
                        {
                            // we have a node-to-node edge
                            if (leadingEdge.Bends.Count == 0)
                            {
                                // we have an edge with no bends
                                Vector2D outgoingOrientation = new Vector2D(leadingEdge.SourcePortLocation, leadingEdge.TargetPortLocation);
                                YList<ProjectionPoint> points = GetBoundaryPoints(leadingEdge.Source.Layout.Bounds, outgoingOrientation);
                                RectD bounds = leadingEdge.Target.Layout.Bounds;
                                points.Splice(GetBoundaryPoints(bounds, outgoingOrientation));
                                points.Sort();

                                ProjectionPoint sourceLine = new ProjectionPoint(leadingEdge.SourcePortLocation, outgoingOrientation);

                                // Sorting four lines (two per node) by offset puts the two inner
                                // ones at indices 1 and 2, and the band between them is the width
                                // both nodes share across the edge direction.
                                ProjectionPoint sourceBorderStart = points[1];
                                ProjectionPoint sourceBorderEnd = points[2];

                                double maxBoundaryDistance = CalculateBorderDistance(sourceBorderStart, sourceBorderEnd);
                                double startVL = CalculateBorderDistance(sourceBorderStart, sourceLine);
                                double endVL = CalculateBorderDistance(sourceBorderEnd, sourceLine);

                                double maxEdgeDistance;
                                // If the leading edge's line lies outside the shared band, there
                                // is no room on one side, so all parallels collapse to distance
                                // zero.
                                if (startVL > maxBoundaryDistance || endVL > maxBoundaryDistance)
                                {
                                    maxEdgeDistance = 0;
                                }
                                else
                                {
                                    // The room is the smaller distance to either band edge;
                                    // doubling it and dividing by the bundle size spreads the
                                    // edges over both sides. For example, 30 units of room with 4
                                    // slots gives 2 * 30 / 4 = 15.
                                    maxEdgeDistance = 2 * Math.Min(startVL, endVL)
                                                      / CalculateNumberOfEdgesInParallelBundle(leadingEdge, hiddenEdges);
                                }

                                RouteEdgesViaPorts(leadingEdge, hiddenEdges, Math.Floor(Math.Min(maxEdgeDistance, edgeDistance)), AdjustLeadingEdge, JoinEnds, absoluteJoinEndDistance,
                                    relativeJoinEndDistanceFactor);

                                ShortenLeadingEdge(hiddenEdges, leadingEdge, leadingEdge.Source, leadingEdge.SourcePortLocation, sourceBorderStart, sourceBorderEnd);
                                ShortenLeadingEdge(hiddenEdges, leadingEdge, leadingEdge.Target, leadingEdge.TargetPortLocation, points[1], points[2]);
                            }
                            else
                            {
                                // we have  an edge with bends
                                // start of first segment
                                Vector2D firstOrientation = LayoutGraphHelper.GetSegment(path, 0).ToVector();
                                YList<ProjectionPoint> sourceBorder = GetBoundaryPoints(leadingEdge.Source.Layout.Bounds, firstOrientation);
                                ProjectionPoint firstLine = new ProjectionPoint(leadingEdge.SourcePortLocation, firstOrientation);
                                double sourceEndVl = CalculateBorderDistance(sourceBorder.First, sourceBorder.Last);
                                double sourceStartVl = CalculateBorderDistance(sourceBorder.First, firstLine);
                                double sourceL2Vl = CalculateBorderDistance(sourceBorder.Last, firstLine);
                                double fl;
                                // This applies the same band test as for a straight edge, but only
                                // on the source node and along the first segment.
                                if (sourceStartVl > sourceEndVl || sourceL2Vl > sourceEndVl)
                                {
                                    fl = 0;
                                }
                                else
                                {
                                    fl = 2 * Math.Min(sourceStartVl, sourceL2Vl) / CalculateNumberOfEdgesInParallelBundle(leadingEdge, hiddenEdges);
                                }

                                // end of last segment 
                                Vector2D lastOrientation = LayoutGraphHelper.GetSegment(path, path.Length - 2).ToVector();
                                YList<ProjectionPoint> targetBorder = GetBoundaryPoints(leadingEdge.Target.Layout.Bounds, lastOrientation);
                                ProjectionPoint lastLine = new ProjectionPoint(leadingEdge.TargetPortLocation, lastOrientation);
                                // The target side is only checked while some room is left, because
                                // a zero at the source already decides the result.
                                if (fl > 0)
                                {
                                    double targetEndVl = CalculateBorderDistance(targetBorder.First, targetBorder.Last);
                                    double targetStartVl = CalculateBorderDistance(targetBorder.First, lastLine);
                                    double targetL2Vl = CalculateBorderDistance(targetBorder.Last, lastLine);
                                    if (targetStartVl > targetEndVl || targetL2Vl > targetEndVl)
                                    {
                                        fl = 0;
                                    }
                                    else
                                    {
                                        fl = Math.Min(fl, 2 * Math.Min(targetStartVl, targetL2Vl) / CalculateNumberOfEdgesInParallelBundle(leadingEdge, hiddenEdges));
                                    }
                                }

                                RouteEdgesViaPorts(leadingEdge, hiddenEdges, Math.Floor(Math.Min(fl, edgeDistance)), AdjustLeadingEdge, JoinEnds,
                                    absoluteJoinEndDistance, relativeJoinEndDistanceFactor);

                                ShortenLeadingEdge(hiddenEdges, leadingEdge, leadingEdge.Source, leadingEdge.SourcePortLocation, sourceBorder.First, sourceBorder.Last);
                                ShortenLeadingEdge(hiddenEdges, leadingEdge, leadingEdge.Target, leadingEdge.TargetPortLocation, targetBorder.First, targetBorder.Last);
                            }
                        }

                        ProjectAlongGroupLeadingEdge(hiddenEdges, leadingEdge);
                    }
                    else
                    {
                        if (leadingEdge.SelfLoop)
                        {
                            RouteEdgesViaPorts(leadingEdge, hiddenEdges, Math.Floor(edgeDistance),
                                    AdjustLeadingEdge, false, absoluteJoinEndDistance, relativeJoinEndDistanceFactor);
                        }
                        else
                        {
                            RouteEdgesViaPorts(leadingEdge, hiddenEdges, Math.Floor(edgeDistance),
                                    AdjustLeadingEdge, JoinEnds, absoluteJoinEndDistance, relativeJoinEndDistanceFactor);
                        }

                        ProjectAlongGroupLeadingEdge(hiddenEdges, leadingEdge);
                    }
                }
            }
        }

        /// <summary>
        /// Projects the paths of the edges of the bundle onto the node bounds of the leading edge.
        /// </summary>
        /// <remarks>
        /// An end that does not lie on the border of its node is projected onto a tiny rectangle around its port instead.
        /// </remarks>
        private static void ProjectAlongGroupLeadingEdge(YList bundle, Edge edge)
        {
            bool sourceProjection = IsOnBorder(edge.SourcePortLocation, edge.Source.Layout.Bounds);
            bool targetProjection = IsOnBorder(edge.TargetPortLocation, edge.Target.Layout.Bounds);

            // If neither end is on its node border, projecting would pull the edges off their
            // ports, so the paths are kept as routed.
            if (sourceProjection || targetProjection)
            {
                RectD sourceBounds = sourceProjection ? edge.Source.Layout.Bounds : CreateTinyRectangle(edge.SourcePortLocation);
                RectD targetBounds = targetProjection ? edge.Target.Layout.Bounds : CreateTinyRectangle(edge.TargetPortLocation);

                foreach (Edge currEdge in bundle)
                {
                    var path = LayoutGraphUtil.ClipPath(LayoutGraphHelper.GetPath(currEdge).ToArray(), sourceBounds, targetBounds);
                    // This keeps a projection that degenerates to a single point from replacing
                    // the path.
                    if (path.Length > 1)
                    {
                        LayoutGraphHelper.SetPath(currEdge, new YList<PointD>(path));
                    }
                }
            }
        }

        private static RectD CreateTinyRectangle(PointD p)
        {
            double size = 0.001;
            return new RectD(p.X - size * 0.5, p.Y - size * 0.5, size, size);
        }

        private static bool IsOnBorder(PointD p, RectD r)
        {
            double delta = 1;

            if (p.Y + delta < r.Y)
            {
                return false;
            }

            if (p.Y > r.Y + r.Height + delta)
            {
                return false;
            }

            if (p.X + delta < r.X)
            {
                return false;
            }

            if (p.X > r.X + r.Width + delta)
            {
                return false;
            }

            return Math.Abs(r.X - p.X) < delta || Math.Abs(r.X + r.Width - p.X) < delta || Math.Abs(r.Y - p.Y) < delta ||
                   Math.Abs(r.Y + r.Height - p.Y) < delta;
        }


        /// <summary>
        /// Splits the outgoing and incoming bundles in such a way, that the routing for outgoing and incoming edges
        /// proceeds symmetrically.
        /// </summary>
        private static void PartitionParallelEdgesIntoOutgoingAndIncoming(YList parallelEdges, Edge leadingEdge, YList outgoingEdges, YList incomingEdges)
        {
            outgoingEdges.Clear();
            incomingEdges.Clear();
            Node sourceNode = leadingEdge.Source;
            foreach (Edge pe in parallelEdges)
            {
                if (pe.Source == sourceNode)
                {
                    outgoingEdges.Add(pe);
                }
                else
                {
                    incomingEdges.Add(pe);
                }
            }

            // there must not be more outgoing edges than incoming edges
            while (outgoingEdges.Count > incomingEdges.Count)
            {
                incomingEdges.AddFirst(outgoingEdges.Pop());
            }
        }

        /// <summary>
        /// Routes the bundle via manipulation of sourcePort and targetPort of the edges involved.
        /// </summary>
        /// <remarks>
        /// This assumes, that the leading edge was given a valid source and target at ports at node.
        /// </remarks>
        /// <param name="leadingEdge">Leading edge of the bundle, containing all routing pre-information.</param>
        /// <param name="parallelEdges">The set of parallel edges.</param>
        /// <param name="edgeDistance">Distance between the parallel edges.</param>
        /// <param name="adjustLeadingEdge">Whether to adjust the position of the leading edge.</param>
        /// <param name="joinEnds">Defines whether to join the ends of the bundle.</param>
        /// <param name="absJoinDistance">The absolute part of the join distance.</param>
        /// <param name="relJoinDistance">The part of the join distance relative to the length of the end segment.</param>
        private static void RouteEdgesViaPorts(Edge leadingEdge, YList parallelEdges, double edgeDistance, bool adjustLeadingEdge, bool joinEnds,
            double absJoinDistance, double relJoinDistance)
        {
            // get all parallel edges outgoing from the source of the leading edge
            YList outgoing = new YList();
            // get all parallel edges incoming to the source of the leading edge
            YList incoming = new YList();
            PartitionParallelEdgesIntoOutgoingAndIncoming(parallelEdges, leadingEdge, outgoing, incoming);

            double offset = 0;
            if (adjustLeadingEdge)
            {
                // This shifts the whole bundle by half the imbalance so the leading edge sits in
                // the middle. For example, 3 incoming and 1 outgoing with distance 10 gives offset
                // -10, which places the edges at 0, 10, 20 and -20, with the leading edge at -10.
                int up = incoming.Count - outgoing.Count;
                offset -= edgeDistance * up * .5;
            }

            // Incoming edges go to the positive side at 1, 2, 3 times the distance, and outgoing
            // edges go to the negative side.
            double sign = edgeDistance;
            foreach (Edge e in incoming)
            {
                RouteEdgesParallel(leadingEdge, e, sign + offset, joinEnds, absJoinDistance, relJoinDistance);
                sign += edgeDistance;
            }

            sign = -edgeDistance;
            foreach (Edge e in outgoing)
            {
                RouteEdgesParallel(leadingEdge, e, sign + offset, joinEnds, absJoinDistance, relJoinDistance);
                sign -= edgeDistance;
            }

            // The leading edge is moved only when it is off center; at offset 0 it is already in
            // place.
            if (offset != 0)
            {
                RouteEdgesParallel(leadingEdge, leadingEdge, offset, joinEnds, absJoinDistance, relJoinDistance);
            }
        }

        /// <summary>
        /// Convenience method to route edges in parallel as part of <c>RouteEdges</c>.
        /// </summary>
        /// <param name="leadingEdge">The edge which's neighborhood is to be replicated.</param>
        /// <param name="edge">The edge that is routed in parallel to the leading edge.</param>
        /// <param name="edgeDistance">The distance to use to scale all distances.</param>
        /// <param name="joinEnds">Whether the ends of the edge are joined with the leading edge.</param>
        /// <param name="absJoinDistance">The absolute part of the join distance.</param>
        /// <param name="relJoinDistance">The part of the join distance relative to the length of the end segment.</param>
        public static void RouteEdgesParallel(
            [NotNull] Edge leadingEdge,
            [NotNull] Edge edge,
            double edgeDistance,
            bool joinEnds = false,
            double absJoinDistance = 0d,
            double relJoinDistance = 0d
            )
        {
            var leadingEdgePath = LayoutGraphHelper.GetPath(leadingEdge);
            int size = leadingEdgePath.Count;
            PointD[] leadingPathWithoutDoubleEntries = new PointD[size];
            int dp = 0;
            // This copies the path while dropping repeated points and merging collinear runs into
            // their last point, so every remaining segment has a usable direction for computing
            // normals.
            foreach (var pd in leadingEdgePath)
            {
                if (dp <= 0 || !pd.Equals(leadingPathWithoutDoubleEntries[dp - 1]))
                {
                    if (dp > 1 && GeometryUtilities.AreCollinear(leadingPathWithoutDoubleEntries[dp - 2],
                            leadingPathWithoutDoubleEntries[dp - 1], pd))
                    {
                        leadingPathWithoutDoubleEntries[dp - 1] = new PointD(pd.X, pd.Y);
                    }
                    else
                    {
                        leadingPathWithoutDoubleEntries[dp] = new PointD(pd.X, pd.Y);
                        dp++;
                    }
                }
            }

            size = dp;

            // A path that collapses to a point has no direction to offset along, so the parallel
            // edge is reset instead.
            if (size < 2 || (size == 2 && PointD.Distance(leadingPathWithoutDoubleEntries[0], leadingPathWithoutDoubleEntries[1]) < 1e-3))
            {
                edge.ResetPath(true);
                return;
            }

            YList<PointD> points = new YList<PointD>();
            Vector2D firstSegment = new Vector2D(leadingPathWithoutDoubleEntries[1], leadingPathWithoutDoubleEntries[0]);
            Vector2D firstNormal = Vector2D.Perpendicular(firstSegment);
            firstNormal.Scale(edgeDistance);
            PointD startParallelLeadingPath = Vector2D.Translate(leadingPathWithoutDoubleEntries[1], firstNormal);
            PointD? additionalStartPoint = null;
            PointD startPortLocation;
            if (joinEnds)
            {
                Vector2D sourceEdgeEnd = new Vector2D(firstSegment);

                // prefer adjusting the end of the edge
                bool preferStart = true;

                double dl = sourceEdgeEnd.Length();
                // The join point lies along the first segment as a fraction of its length. For
                // example, with a relative factor of 0.1, an absolute distance of 20 and a segment
                // of 100, the fraction is (10 + 20) / 100 = 0.3.
                double join = (relJoinDistance * dl + absJoinDistance) / dl;
                // On a single-segment path, this keeps the source and target joins from crossing
                // past the middle.
                if (size == 2 && join > 0.5)
                {
                    join = 0.5;
                }

                sourceEdgeEnd.Scale(join);
                sourceEdgeEnd.Add(firstNormal);
                if (size > 2)
                {
                    // node is bended check for edge end collision
                    Vector2D secondNormal = Vector2D.Perpendicular(new Vector2D(leadingPathWithoutDoubleEntries[2], leadingPathWithoutDoubleEntries[1]));
                    secondNormal.Scale(edgeDistance);
                    PointD? intersection = GeometryUtilities.GetLineLineIntersection(
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[1], firstNormal),
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[0], firstNormal),
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[2], secondNormal),
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[1], secondNormal));
                    if (intersection.HasValue)
                    {
                        Vector2D toIntersection = new Vector2D(intersection.Value, leadingPathWithoutDoubleEntries[0]);
                        // If the join point would lie beyond the corner where the offset lines of
                        // the first two segments meet, that corner is used as the start of the
                        // parallel path instead of adding a join bend.
                        if (sourceEdgeEnd.Length() > toIntersection.Length())
                        {
                            // collision geometry
                            preferStart = false;
                            startParallelLeadingPath = intersection.Value;
                        }
                    }
                }

                if (preferStart)
                {
                    additionalStartPoint = Vector2D.Translate(leadingPathWithoutDoubleEntries[0], sourceEdgeEnd);
                    points.Add(additionalStartPoint.Value);
                }

                startPortLocation = leadingPathWithoutDoubleEntries[0];
            }
            else
            {
                startPortLocation = Vector2D.Translate(leadingPathWithoutDoubleEntries[0], firstNormal);
            }

            var pFirstPoint = additionalStartPoint ?? startPortLocation;
            var pSecondPoint = startParallelLeadingPath;
            for (dp = 1; dp < size - 1; dp++)
            {
                Vector2D normal = Vector2D.Perpendicular(new Vector2D(leadingPathWithoutDoubleEntries[dp + 1], leadingPathWithoutDoubleEntries[dp]));
                normal.Scale(edgeDistance);
                var pDiffParalA = Vector2D.Translate(leadingPathWithoutDoubleEntries[dp], normal);
                var pDiffParalB = Vector2D.Translate(leadingPathWithoutDoubleEntries[dp + 1], normal);
                // Each bend is the corner where consecutive offset segments meet; parallel
                // segments have no intersection and add no bend.
                PointD? bend = GeometryUtilities.GetLineLineIntersection(pFirstPoint,
                    pSecondPoint, pDiffParalA, pDiffParalB);
                if (bend.HasValue)
                {
                    points.Add(bend.Value);
                }

                pFirstPoint = pDiffParalA;
                pSecondPoint = pDiffParalB;
            }

            Vector2D targetEdgeEnd = new Vector2D(leadingPathWithoutDoubleEntries[size - 1], leadingPathWithoutDoubleEntries[size - 2]);
            Vector2D lastNormal = Vector2D.Perpendicular(targetEdgeEnd);
            lastNormal.Scale(edgeDistance);
            PointD endPortLocation;
            if (joinEnds)
            {
                Vector2D targetJoin = new Vector2D(targetEdgeEnd);

                // prefer adjusting the end of the edge
                bool preferEnd = true;
                double dl = targetJoin.Length();
                double join = (relJoinDistance * dl + absJoinDistance) / dl;
                if (size == 2 && join > 0.5)
                {
                    join = 0.5;
                    // At the half-way cap, the start join already marks the midpoint, so no second
                    // join bend is added at the end.
                    preferEnd = false;
                }

                targetJoin.Scale(-join);
                targetJoin.Add(lastNormal);
                if (size > 2)
                {
                    // node is bended check for edge end collision
                    Vector2D previousNormal = Vector2D.Perpendicular(new Vector2D(leadingPathWithoutDoubleEntries[size - 2], leadingPathWithoutDoubleEntries[size - 3]));
                    previousNormal.Scale(edgeDistance);
                    PointD? intersect = GeometryUtilities.GetLineLineIntersection(
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[size - 2], previousNormal),
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[size - 3], previousNormal),
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[size - 1], lastNormal),
                        Vector2D.Translate(leadingPathWithoutDoubleEntries[size - 2], lastNormal));
                    if (intersect.HasValue)
                    {
                        Vector2D toIntersection = new Vector2D(intersect.Value, leadingPathWithoutDoubleEntries[size - 1]);
                        if (targetJoin.Length() > toIntersection.Length())
                        {
                            // collision geometry
                            preferEnd = false;
                        }
                    }
                }

                if (preferEnd)
                {
                    points.Add(Vector2D.Translate(leadingPathWithoutDoubleEntries[size - 1], targetJoin));
                }

                endPortLocation = leadingPathWithoutDoubleEntries[size - 1];
            }
            else
            {
                endPortLocation = Vector2D.Translate(leadingPathWithoutDoubleEntries[size - 1], lastNormal);
            }

            // Bends are built from the leading edge's source to its target, so an edge running the
            // other way gets them reversed and its ports swapped.
            if (leadingEdge.Source.Equals(edge.Source))
            {
                LayoutGraphHelper.SetBends(edge, points);
                edge.SourcePortLocation = startPortLocation;
                edge.TargetPortLocation = endPortLocation;
            }
            else
            {
                points.Reverse();
                LayoutGraphHelper.SetBends(edge, points);
                edge.SourcePortLocation = endPortLocation;
                edge.TargetPortLocation = startPortLocation;
            }
        }

        private static PointD[] GetLeadingEdgePath(Edge leadingEdgePath)
        {
            return ReducePath(LayoutGraphHelper.GetPath(leadingEdgePath));
        }

        private static PointD[] ReducePath(YList<PointD> source)
        {
            // remove collinear bends in the interior of the path
            if (source.Count >= 3)
            {
                var a = source.FirstCell;
                PointD pA = a.Info;
                var b = a.Next;
                PointD pB = b.Info;

                for (var c = b.Next; c != null; c = c.Next)
                {
                    PointD pC = c.Info;
                    // The middle point b is removed when it lies on the line through a and c
                    // within 2 units; a only advances when b is kept.
                    if (GeometryUtilities.EqualsWithEpsilon(pA, pB, pC, 2))
                    {
                        source.RemoveCell(b);
                    }
                    else
                    {
                        pA = pB;
                    }

                    b = c;
                    pB = pC;
                }
            }
            return LinkedItemEnumerableExtensions.ToArray(source);
        }

        private void ShortenLeadingEdge(YList parallelEdges, Edge leadingEdge, Node node, PointD ending, ProjectionPoint bound1,
                                        ProjectionPoint bound2)
        {
            RectD bounds = node.Layout.Bounds;

            // A port inside the node is replaced by the node center, so that the horizontal and
            // vertical lines through it cross the whole node.
            PointD convertedEnding = !bounds.Contains(ending) ? ending : node.Layout.Center;
            ProjectionPoint horizontal = new ProjectionPoint(convertedEnding, new Vector2D(1, 0));
            ProjectionPoint vertical = new ProjectionPoint(convertedEnding, new Vector2D(0, 1));

            bool useHorizontal = UseHorizontal(bounds, vertical, horizontal, bound1, bound2);

            YList group;

            if (AdjustLeadingEdge)
            {
                group = new YList(parallelEdges);
                group.Add(leadingEdge);
            }
            else
            {
                group = parallelEdges;
            }

            // make sure all ports are on the boundary
            foreach (Edge currEdge in group)
            {
                bool sourceRoute = currEdge.Source == node;
                PointD[] path = GetLeadingEdgePath(currEdge);
                ProjectionPoint routeOrientation =
                    new ProjectionPoint(sourceRoute ? LayoutGraphHelper.GetSegment(path, 0) : LayoutGraphHelper.GetSegment(path, path.Length - 2));
                PointD? newEndpoint = useHorizontal
                    ? ProjectionPoint.Intersect(horizontal, routeOrientation)
                    : ProjectionPoint.Intersect(vertical, routeOrientation);

                // If one edge end is parallel to the chosen line, the remaining edges of the group
                // are left unchanged.
                if (!newEndpoint.HasValue)
                {
                    return;
                }

                var fixedEdgeEndpoint = newEndpoint.Value;
                if (CheckIntermediatePortCreation(bounds, group, ending, fixedEdgeEndpoint))
                {
                    if (sourceRoute)
                    {
                        currEdge.SourcePortLocation = fixedEdgeEndpoint;
                    }
                    else
                    {
                        currEdge.TargetPortLocation = fixedEdgeEndpoint;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a port is acceptable to be created at the given location.
        /// </summary>
        /// <param name="bounds">The bounds of the node.</param>
        /// <param name="bundle">The edges of the bundle.</param>
        /// <param name="ending">The current end point.</param>
        /// <param name="newEnding">The proposed end point.</param>
        /// <returns><code>true</code> if the new end point is not too far away from the current one.</returns>
        private bool CheckIntermediatePortCreation(RectD bounds, YList bundle, PointD ending, PointD newEnding)
        {
            // get 2d diagonal of bounds
            var width = bounds.Width;
            var height = bounds.Height;
            var boundsDiagonal = Math.Sqrt(width * width + height * height);

            // if we do not move the anchor too far away, allow intermediate port creation
            return newEnding.DistanceTo(ending) < boundsDiagonal + bundle.Count * Math.Max(1, EdgeDistance) * 10;
        }

        /// <summary>
        /// Decides whether the ports are moved along the horizontal line rather than the vertical line. 
        /// </summary>
        /// <remarks>
        /// The horizontal/vertical mechanism makes sure that ports are located at the boundary
        /// of nodes, or else, to avoid additional bends in the routing.
        /// </remarks>
        /// <param name="bounds">The bounds of the node.</param>
        /// <param name="vertical">The vertical line through the end point.</param>
        /// <param name="horizontal">The horizontal line through the end point.</param>
        /// <param name="boundary1">The first boundary line of the bundle.</param>
        /// <param name="boundary2">The second boundary line of the bundle.</param>
        /// <returns><code>true</code> if the horizontal line should be used.</returns>
        private bool UseHorizontal(RectD bounds, ProjectionPoint vertical, ProjectionPoint horizontal, ProjectionPoint boundary1,
                                    ProjectionPoint boundary2)
        {
            // if the boundary is purely vertical, use horizontal
            if (boundary1.IsPurelyVertical)
            {
                return true;
            }

            // if the boundary is purely horizontal, use vertical
            if (boundary1.IsPurelyHorizontal)
            {
                return false;
            }

            var verticalIntersection1 = ProjectionPoint.Intersect(vertical, boundary1).Value;
            var verticalIntersection2 = ProjectionPoint.Intersect(vertical, boundary2).Value;
            if (IsOnSide(bounds, verticalIntersection1) && IsOnSide(bounds, verticalIntersection2))
            {
                return false;
            }

            // try other orientation
            var horizontalIntersection1 = ProjectionPoint.Intersect(horizontal, boundary1).Value;
            var horizontalIntersection2 = ProjectionPoint.Intersect(horizontal, boundary2).Value;
            if (IsOnSide(bounds, horizontalIntersection1) && IsOnSide(bounds, horizontalIntersection2))
            {
                return true;
            }

            // if none work, use a heuristic to decide
            double deltaHorizontal = Math.Abs(horizontalIntersection1.X - horizontalIntersection2.X);
            double deltaVertical = Math.Abs(verticalIntersection1.Y - verticalIntersection2.Y);

            return deltaHorizontal < deltaVertical;
        }

        /// <summary>
        /// Indicates whether or not the given point lies within the given <paramref name="bounds"/>.
        /// </summary>
        /// <param name="bounds">The bounds.</param>
        /// <param name="intersection">The test point.</param>
        /// <returns><code>true</code> if the point lies within the bounds.</returns>
        private static bool IsOnSide(RectD bounds, PointD intersection)
        {
            return intersection.X + 1e-3 >= bounds.X
                   && intersection.X - bounds.X <= bounds.Width + 1e-3
                   && intersection.Y + 1e-3 >= bounds.Y
                   && intersection.Y - bounds.Y <= bounds.Height + 1e-3;
        }

        private static double CalculateBorderDistance(ProjectionPoint boundsA, ProjectionPoint boundsB)
        {
            // pin down one parameter for line equation
            ProjectionPoint originLine = new ProjectionPoint(0, 0, Vector2D.Perpendicular(boundsA.Orientation));

            // calculate intersections to origin line
            PointD? inPoint = ProjectionPoint.Intersect(boundsA, originLine);
            PointD? outPoint = ProjectionPoint.Intersect(boundsB, originLine);

            // sanity check for proper ortho lines
            if (inPoint == null || outPoint == null)
            {
                return 0.0;
            }

            return PointD.Distance(inPoint.Value, outPoint.Value);
        }

        /// <summary>
        /// Calculates the outermost lines of the given orientation through the side centers of a node.
        /// </summary>
        /// <param name="nodeLayout">bounds of the node</param>
        /// <param name="outgoingOrientation">direction of the edge incoming/outgoing to the node</param>
        private static YList<ProjectionPoint> GetBoundaryPoints(RectD nodeLayout, Vector2D outgoingOrientation)
        {
            // 4 center points
            PointD topCenter = new PointD(nodeLayout.X + .5 * nodeLayout.Width, nodeLayout.Y);
            PointD leftCenter = new PointD(nodeLayout.X, nodeLayout.Y + .5 * nodeLayout.Height);
            PointD bottomCenter = new PointD(nodeLayout.X + .5 * nodeLayout.Width, nodeLayout.Y + nodeLayout.Height);
            PointD rightCenter = new PointD(nodeLayout.X + nodeLayout.Width, nodeLayout.Y + .5 * nodeLayout.Height);

            YList<ProjectionPoint> points = new YList<ProjectionPoint>();
            points.Add(new ProjectionPoint(topCenter, outgoingOrientation));
            points.Add(new ProjectionPoint(leftCenter, outgoingOrientation));
            points.Add(new ProjectionPoint(rightCenter, outgoingOrientation));
            points.Add(new ProjectionPoint(bottomCenter, outgoingOrientation));

            // bring into order according to projection
            points.Sort();

            // After sorting, only the first and last lines are kept; these are the outermost of
            // the four side-center lines, so the bundle's usable width across the node lies
            // between them.
            return new YList<ProjectionPoint> {points.First, points.Last};
        }

        /// <summary>
        /// Collects the outgoing edges and the incoming edges that are no self-loops of the given node.
        /// </summary>
        private static YList Partition(Node n)
        {
            YList c = LinkedItemEnumerableExtensions.ToYList(n.OutEdges);
            foreach (Edge e in n.InEdges)
            {
                // In undirected mode, incoming self-loops are skipped because each also appears
                // among the outgoing edges and would otherwise be counted twice.
                if (!e.SelfLoop)
                {
                    c.Add(e);
                }
            }

            return c;
        }

        /// <summary>
        /// Hides all parallel edges in the specified graph and gives back the achieved partition.
        /// </summary>
        /// <returns>Result of the hiding action.</returns>
        [NotNull]
        protected virtual IMapper<Edge, YList> FindAndHideMultiEdges([NotNull] LayoutGraph graph)
        {
            // create the parallel edge partition result
            IMapper<Edge, YList> hiddenEdgesToEdgeCollection = Mappers.CreateEdgeMapper<YList>();
            IMapper<Node, YList> sharedEdgeSetMap = graph.CreateNodeDataMap<YList>();

            IMapper<Edge, bool> affected = graph.Context.GetItemData(AffectedEdgesDataKey);

            // consider all nodes
            foreach (Node node in graph.Nodes)
            {
                // get all outgoing edges
                YList outEdges = DirectedMode ? LinkedItemEnumerableExtensions.ToYList(node.OutEdges) : Partition(node);
                YList<Node> opposites = new YList<Node>();
                // store all outgoing edges incident to a bunch parallel edges in a map as list
                foreach (Edge outEdge in outEdges)
                {
                    // do nothing if edge is marked as 'not affected'
                    if (affected == null || affected[outEdge])
                    {
                        Node opposite = outEdge.Opposite(node);

                        // This map is shared across nodes and is cleared for every opposite after
                        // use, so entries from one node never leak into the next.
                        YList edgesInCommon = sharedEdgeSetMap[opposite];
                        if (edgesInCommon == null)
                        {
                            sharedEdgeSetMap[opposite] = new YList(outEdge);
                            opposites.Add(opposite);
                        }
                        else
                        {
                            edgesInCommon.Add(outEdge);
                        }
                    }
                }

                // process all edges commonly adjacent to opposite
                foreach (Node opposite in opposites)
                {
                    YList parallels = sharedEdgeSetMap[opposite];
                    // A single edge to an opposite node is not a bundle and stays in the graph.
                    if (parallels != null && parallels.Count > 1)
                    {
                        // get leading edge and put remaining edges of the the bunch into the map
                        Edge leadingEdge = PickLeadingEdge(parallels, graph);

                        // put edges in list
                        hiddenEdgesToEdgeCollection[leadingEdge] = parallels;

                        // finally remove from graph
                        HideMultiEdges(parallels, graph);
                    }

                    // help the gc collecting the stuff
                    sharedEdgeSetMap[opposite] = null;
                }
            }

            // free bundle detection map stuff to the gc
            graph.DisposeDataMap<YList>(sharedEdgeSetMap);

            return hiddenEdgesToEdgeCollection;
        }

        /// <summary>
        /// Removes the given edges from the graph and remembers them for later reinsertion.
        /// </summary>
        /// <param name="multiEdges">The edges to hide.</param>
        /// <param name="graph">The graph containing the edges.</param>
        protected void HideMultiEdges(YList multiEdges, LayoutGraph graph)
        {
            foreach (Edge edge in multiEdges)
            {
                bendRoutingList.Add(edge);
                graph.Remove(edge);
            }
        }

        /// <summary>
        /// Removes the leading edge from the given bunch and returns it.
        /// </summary>
        /// <remarks>
        /// An edge marked by the <see cref="LeadingEdgeDataKey"/> is chosen first. Otherwise, the first edge is chosen,
        /// unless most edges of the bunch run in the opposite direction, in which case the first of those is chosen.
        /// </remarks>
        /// <param name="bunch">The parallel edges.</param>
        /// <param name="graph">The graph.</param>
        /// <returns>Edge of the edge bunch.</returns>
        private Edge PickLeadingEdge(YList bunch, LayoutGraph graph)
        {
            // check any explicit set leading edge
            IMapper<Edge, bool> leadingEdgeMap = graph.Context.GetItemData(LeadingEdgeDataKey);
            // In directed mode without explicit marks, bundles are already same-direction, so the
            // first edge leads.
            if (leadingEdgeMap == null && DirectedMode)
            {
                // default is to get first one
                return bunch.Pop();
            }

            Edge firstEdge = bunch.First;
            int inCount = 0;
            ListCell<Edge> cell = null;
            for (ListCell<Edge> currCell = bunch.FirstCell; currCell != null; currCell = currCell.Next)
            {
                Edge currEdge = currCell.Info;
                if (leadingEdgeMap != null && leadingEdgeMap[currEdge])
                {
                    return bunch.RemoveCell(currCell);
                }

                if (currEdge.Source == firstEdge.Source)
                {
                    ++inCount;
                }
                else if (cell == null)
                {
                    cell = currCell;
                }
            }

            // If most edges run against the first edge, the first of those leads instead, which
            // keeps the bundle's majority on the outgoing side.
            return inCount < bunch.Count - inCount ? bunch.RemoveCell(cell) : bunch.Pop();
        }

        /// <summary>
        /// Helper method that inserts all hidden edges to a graph.
        /// </summary>
        /// <param name="graph">Graph to insert the hidden edges into.</param>
        /// <param name="edgesRoutedMap">To record the edges this stage handled, can be <c>null</c>.</param>
        private void ReinsertMultiEdges(LayoutGraph graph, IMapper<Edge, bool> edgesRoutedMap)
        {
            while (bendRoutingList.Size != 0)
            {
                // get the next bunch
                Edge edge = bendRoutingList.Pop();

                // reinserts the edge without any changes
                graph.Reinsert(edge);

                // store in map if used
                if (edgesRoutedMap != null)
                {
                    edgesRoutedMap[edge] = true;
                }
            }
        }

        #region Join Edge Ends

        /// <summary>
        /// Specifies whether or not the end points of edges should be joined, in the form of a common single line.
        /// </summary>
        /// <remarks>
        /// If this property is <code>true</code>, the end points of edges are joined in a common line, such that all
        /// edges are oriented the same when they reach their target in a bundle.
        /// <br/>
        ///<br/>
        /// In general, the two properties <see cref="JoinEnds"/> and <see cref="AdaptiveEdgeDistances"/> are not supposed to
        /// be used at the same time.
        /// </remarks>
        public bool JoinEnds
        {
            get { return joinEnds; }
            set { joinEnds = value; }
        }

        /// <summary>
        /// Specifies the absolute part of the distance from the ends of the bundle at which the edges are joined.
        /// </summary>
        /// <remarks>
        /// This property is only used when <see cref="JoinEnds"/> is <code>true</code>.
        /// </remarks>
        public double AbsoluteJoinEndDistance
        {
            get { return absoluteJoinEndDistance; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Negative distance: " + value);
                }
                absoluteJoinEndDistance = value;
            }
        }

        /// <summary>
        /// Specifies the part of the distance from the ends of the bundle at which the edges are joined,
        /// relative to the length of the end segment of the leading edge.
        /// </summary>
        /// <remarks>This property is only used when <see cref="JoinEnds"/> is <code>true</code>.</remarks>
        /// <exception cref="ArgumentException">if the value is not between 0 and 1.</exception>
        public double RelativeJoinEndDistanceFactor
        {
            get { return relativeJoinEndDistanceFactor; }
            set
            {
                if (value < 0 || value > 1)
                {
                    throw new ArgumentException("The relative distance needs to be within [0,1].");
                }
                relativeJoinEndDistanceFactor = value;
            }
        }

        /// <summary>
        /// Specifies whether the given leading edge should be adjusted for proper alignment.
        /// </summary>
        /// <remarks>
        /// When this property is <code>true</code>, the leading edge is adjusted
        /// such that the distance to all other edges in the bundle is equal.
        /// </remarks>
        public bool AdjustLeadingEdge
        {
            get { return isAdjustLeadingEdge; }
            set { isAdjustLeadingEdge = value; }
        }

        #endregion

        #region Nested type: ProjectionPoint

        /// <summary>
        /// A line through a start point along a direction; its sort key t is the line's
        /// y-intercept, or minus its x for a vertical line, so parallel lines sort by their offset
        /// across the direction.
        /// </summary>
        internal sealed class ProjectionPoint : IComparable
        {
            private readonly double startX;
            private readonly double startY;
            private readonly double endX;
            private readonly double endY;
            private readonly double t;
            private readonly Vector2D v;

            internal ProjectionPoint(LineSegment edge) : this(edge.FirstEndPoint, edge.ToVector())
            {
            }

            internal ProjectionPoint(double cx, double cy, Vector2D orientation) : this(cx, cy, orientation.GetX(), orientation.GetY())
            {
            }

            internal ProjectionPoint(PointD p, Vector2D orientation) : this(p.X, p.Y, orientation.GetX(), orientation.GetY())
            {
            }

            internal ProjectionPoint(double cx, double cy, double dX, double dY)
            {
                startX = cx;
                startY = cy;
                endX = cx + dX;
                endY = cy + dY;
                v = new Vector2D(dX, dY);

                t = CalcMatrixDetermanent();
            }

            public Vector2D Orientation
            {
                get { return v; }
            }

            /// <summary>
            /// Indicates whether this line is purely horizontal.
            /// </summary>
            public bool IsPurelyHorizontal
            {
                get { return Math.Abs(Orientation.GetX()) > 1e-5 && Math.Abs(Orientation.GetY()) < 1e-5; }
            }

            /// <summary>
            /// Indicates whether this line is purely vertical.
            /// </summary>
            public bool IsPurelyVertical
            {
                get { return Math.Abs(Orientation.GetX()) < 1e-5 && Math.Abs(Orientation.GetY()) > 1e-5; }
            }

            /// <summary>
            /// For a non-vertical line through (0,2) with slope 1 the key is 2; for the vertical
            /// line x = 3 the key is -3. Keys of vertical and non-vertical lines are never compared
            /// in practice, because lines sorted together share one orientation.
            /// </summary>
            private double CalcMatrixDetermanent()
            {
                if (Math.Abs(startX - endX) < 1e-5)
                {
                    return -startX;
                }

                double d = (endY - startY) / (endX - startX);
                return startY - startX * d;
            }

            public static PointD? Intersect(ProjectionPoint a, ProjectionPoint b)
            {
                PointD i = new PointD(a.startX, a.startY);
                PointD i2 = new PointD(a.endX, a.endY);
                PointD j = new PointD(b.startX, b.startY);
                PointD j2 = new PointD(b.endX, b.endY);
                return GeometryUtilities.GetLineLineIntersection(i, i2, j, j2);
            }

            /// <summary>
            /// Compares our position to the given point.
            /// </summary>
            /// <remarks>
            /// <see cref="ProjectionPoint"/>s are compared by their determinants.
            /// </remarks>
            /// <param name="other">Other projection point to compare to.</param>
            public int CompareTo(object other)
            {
                ProjectionPoint op = (ProjectionPoint)other;
                if (t < op.t)
                {
                    return -1;
                }

                if (t > op.t)
                {
                    return 1;
                }

                return 0;
            }
        }

        #endregion
    }
}

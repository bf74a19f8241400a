/*
 * Routes the edges of a layout graph while leaving the nodes where they are, after running an
 * optional core layout first. ApplyLayoutImpl decides from the route-edges data which edges are
 * affected and sets up bus data and temporary context entries. It then either calls Route directly
 * or wraps it in a label-keeping pipeline. Route handles bus blocks one after another, tries
 * several backbone splits for each and keeps the cheapest, then hands the remaining edges to
 * RouteEdges. RouteEdges builds the partition, path search and cost model, and searches edge
 * groups under per-search and per-group time budgets. It can reroute the worst edges, then cleans
 * up the paths; the fields routingData, affectedEdges, scopes, abortController and startTime carry
 * the run's state between these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
    /// <summary>
    /// A layout stage that routes the edges of a layout graph without moving its nodes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If a core layout is specified, it is applied before the edges are routed.
    /// </para>
    /// <para>
    /// The router divides the graph into partition cells and searches the paths of the edges
    /// within these cells.
    /// </para>
    /// </remarks>
    public class EdgeRouter : LayoutStageBase
    {
        /// <summary>
        /// EPSILON is the coordinate tolerance for the alignment, duplicate-point and fold checks.
        /// SMALL_THRESHOLD is both a radian tolerance in the angle tests and a coordinate tolerance
        /// in IsOctilinearPath.
        /// </summary>
        private const double EPSILON = 1e-06;
        private const double SMALL_THRESHOLD = 0.01;

        /// <summary>
        /// The data key that associates an <see cref="EdgeRouterEdgeDescriptor"/> with each edge.
        /// Edges without a descriptor use the <see cref="DefaultEdgeDescriptor"/>.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<EdgeRouterEdgeDescriptor> EdgeDescriptorDataKey = W3.bXdP.cX7j;

        /// <summary>
        /// The data key that associates a bus descriptor with each edge.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<BusDescriptor> BusDescriptorDataKey = W3.bXdP.CX7D;

        /// <summary>
        /// The data key that associates a crossing cost factor with each node label.
        /// </summary>
        [NotNull]
        public static readonly NodeLabelDataKey<double> NodeLabelCrossingCostFactorDataKey = W3.bXdP.NX7T;

        /// <summary>
        /// The data key that associates a crossing cost factor with each edge label.
        /// </summary>
        [NotNull]
        public static readonly EdgeLabelDataKey<double> EdgeLabelCrossingCostFactorDataKey = W3.bXdP.MX7w;

        /// <summary>
        /// A collection of partition extensions.
        /// </summary>
        [NotNull]
        internal readonly List<W3.IPartitionExtension> partitionExtensions;

        /// <summary>
        /// A collection of classes that extend the path search process.
        /// </summary>
        [NotNull]
        internal readonly List<PathSearchExtension> pathSearchExtensions;

        /// <summary>
        /// If false, the partition, decomposition, path search and cost model are released after each layout run.
        /// </summary>
        internal bool reuseResources;

        /// <summary>
        /// The partition used during the current layout run.
        /// </summary>
        [CanBeNull]
        private W3.ObstacleRouterPartition partition;

        /// <summary>
        /// Reusable decomposition.
        /// </summary>
        [CanBeNull]
        private W3.ObstaclePartition decomposition;

        /// <summary>
        /// Reusable path search.
        /// </summary>
        [CanBeNull]
        private W3.PathSearchEngine pathSearch;

        /// <summary>
        /// The cost model used during the current layout run.
        /// </summary>
        [CanBeNull]
        private W3.ChannelRoutingImprover costModel;

        /// <summary>
        /// The edge data used during the current layout run.
        /// </summary>
        [CanBeNull]
        private zaldaNia.Layout.Internal.EdgeRoutingData routingData;

        /// <summary>
        /// The bus data used during the current layout run.
        /// </summary>
        [CanBeNull]
        private W3.UWyj busData;

        /// <summary>
        /// The buses that were computed before.
        /// </summary>
        [CanBeNull]
        private IMapper<Edge, W3.IncrementalEdgeInfo> computedBuses;

        /// <summary>
        /// The edge descriptor used for edges without a mapped descriptor.
        /// </summary>
        [NotNull]
        private readonly EdgeRouterEdgeDescriptor defaultEdgeDescriptor;

        /// <summary>
        /// Start time of the routing.
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// The time limit for the layout process.
        /// </summary>
        private TimeSpan stopDuration = TimeSpan.MaxValue;

        /// <summary>
        /// The minimum distance between edges and nodes.
        /// </summary>
        private double minimumNodeToEdgeDistance = 10.0;

        /// <summary>
        /// The edge label placement to use.
        /// </summary>
        private EdgeRouterEdgeLabelPlacement edgeLabelPlacement = EdgeRouterEdgeLabelPlacement.Generic;

        /// <summary>
        /// The node label placement to use.
        /// </summary>
        private EdgeRouterNodeLabelPlacement nodeLabelPlacement = EdgeRouterNodeLabelPlacement.Consider;

        /// <summary>
        /// The labeling algorithm used for generic label placement.
        /// </summary>
        private GenericLabeling genericLabeling = new GenericLabeling();

        /// <summary>
        /// Internal state for abortion.
        /// </summary>
        [CanBeNull]
        private LayoutAbortController abortController;

        /// <summary>
        /// The grid spacing.
        /// </summary>
        private double gridSpacing;

        /// <summary>
        /// Internal state for grid alignment.
        /// </summary>
        [CanBeNull]
        private W3.RoutingGrid grid;

        /// <summary>
        /// If true, badly routed edges are routed again in additional passes.
        /// </summary>
        private bool rerouting;

        /// <summary>
        /// Maps the edges to whether they are to be routed or not.
        /// </summary>
        [CanBeNull]
        private IMapper<Edge, bool> affectedEdges;

        /// <summary>
        /// Maps the edges to their routing scope.
        /// </summary>
        [CanBeNull]
        private IMapper<Edge, EdgeRouterScope> scopes;

        /// <summary>
        /// If true, the routing runs within a label placement pipeline.
        /// </summary>
        internal bool pipelineMode;

        /// <summary>
        /// Creates a new instance with custom core layout.
        /// </summary>
        /// <param name="coreLayout">the core layout. Can be <code>null</code></param>
        public EdgeRouter([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
        {
            // The default descriptor must exist before any lookup, because GetMappedEdgeDescriptor
            // falls back to it. Both extension lists are created before AddDefaultExtensions fills
            // them.
            defaultEdgeDescriptor = new EdgeRouterEdgeDescriptor();
            pathSearchExtensions = new List<PathSearchExtension>();
            partitionExtensions = new List<W3.IPartitionExtension>();
            AddDefaultExtensions();
        }

        /// <summary>
        /// Adds all default extensions during construction.
        /// </summary>
        private void AddDefaultExtensions()
        {
            // InitializePathSearch hands these extensions to each path search engine in this
            // order. Extensions added later through AddPathSearchExtension come after all of them.
            pathSearchExtensions.Add(new W3.BusRoutingExtension());
            pathSearchExtensions.Add(new W3.PartialRoutingExtension());
            pathSearchExtensions.Add(new W3.GroupNodePathSearchExtension());
            pathSearchExtensions.Add(new W3.IntermediatePointsExtension());
            pathSearchExtensions.Add(new W3.SameSideEdgeMergingExtension());
            pathSearchExtensions.Add(new W3.NodeCrossingExtension());
            pathSearchExtensions.Add(new W3.NodeToEdgeDistanceExtension());
            pathSearchExtensions.Add(new W3.GroupBorderCrossingExtension());
            pathSearchExtensions.Add(new W3.GroupNodeToEdgeDistanceExtension());
            pathSearchExtensions.Add(new W3.NodeLabelCrossingExtension());
            pathSearchExtensions.Add(new W3.EdgeCrossingCostExtension());
            pathSearchExtensions.Add(new W3.EdgeGroupingPathSearchExtension());
            // One TargetApproachExtension instance is passed to the bend cost extension and is
            // also registered on its own further down, so both refer to the same object during a
            // search.
            W3.TargetApproachExtension sharedExtension = new W3.TargetApproachExtension();
            pathSearchExtensions.Add(new W3.BendCostPathSearchExtension(sharedExtension));
            pathSearchExtensions.Add(new W3.MonotonicPathExtension());
            pathSearchExtensions.Add(new W3.EdgeLengthExtension());
            pathSearchExtensions.Add(new GridCellReentranceExtension());
            pathSearchExtensions.Add(new ParallelEdgeCostsExtension());
            pathSearchExtensions.Add(new W3.MWR5());
            pathSearchExtensions.Add(new W3.PortCandidatePathSearchExtension());
            pathSearchExtensions.Add(new W3.NodeCornerDistanceExtension());
            pathSearchExtensions.Add(new W3.EdgeLabelCrossingExtension());
            pathSearchExtensions.Add(new W3.MinimumEdgeDistanceExtension());
            pathSearchExtensions.Add(new W3.ShortEndSegmentCostExtension());
            pathSearchExtensions.Add(sharedExtension);
            pathSearchExtensions.Add(new W3.NodeToEdgeDistanceBendsExtension());
            pathSearchExtensions.Add(new Polyline.OctilinearPolylineEdgeRouterExtension());
            pathSearchExtensions.Add(new W3.ObstacleCostExtension());
            // FirePartitionStarted attaches these partition extensions as listeners to each
            // listenable partition in this order, and FirePartitionFinished detaches them again.
            partitionExtensions.Add(new W3.NodeDistancePartitionExtension());
            partitionExtensions.Add(new W3.NodeObstaclePartitionExtension());
            partitionExtensions.Add(new GridCellPartitioner());
            partitionExtensions.Add(new W3.NodeLabelObstacleExtension());
            partitionExtensions.Add(new W3.EdgeLabelCellDataProvider());
            partitionExtensions.Add(new W3.MonotonicSplineSplittingStrategy());
            partitionExtensions.Add(new W3.FixedPortObstacleExtension());
        }

        /// <summary>
        /// Gets or sets the maximum duration that the routing may use.
        /// </summary>
        /// <remarks>
        /// Default stop duration is <see cref="TimeSpan.MaxValue"/>.
        /// </remarks>
        public TimeSpan StopDuration
        {
            get {
                return stopDuration;
            }
            set {
                // Zero ticks are accepted. A zero stop duration is also what lets FindSimpleEdges
                // use the fast orthogonal router, since any positive value disables that shortcut.
                if (value.Ticks < 0L) {
                    throw new ArgumentException("Negative Stop Duration");
                }
                stopDuration = value;
            }
        }

        /// <summary>
        /// Gets the default edge descriptor that is used whenever no edge descriptor is defined.
        /// </summary>
        [NotNull]
        public virtual EdgeRouterEdgeDescriptor DefaultEdgeDescriptor
        {
            get {
                return defaultEdgeDescriptor;
            }
        }

        /// <summary>
        /// Returns the edge descriptor for the given edge.
        /// </summary>
        /// <remarks>
        /// If no descriptor is mapped to the edge, the default descriptor is returned.
        /// </remarks>
        /// <param name="edge">the edge to get the descriptor for.</param>
        /// <returns>the edge descriptor.</returns>
        [NotNull]
        protected internal EdgeRouterEdgeDescriptor GetEdgeDescriptor([NotNull] Edge edge)
        {
            // While a run is in progress the routing data answers, so descriptors held by the run
            // take precedence over the mapping in the graph context.
            if (routingData != null) {
                return routingData.GetEdgeDescriptor(edge);
            }

            return GetMappedEdgeDescriptor(edge);
        }

        /// <summary>
        /// Fetches the edge descriptor from the context of the graph.
        /// </summary>
        private EdgeRouterEdgeDescriptor GetMappedEdgeDescriptor(Edge edge)
        {
            // A missing data map and a null entry for the edge both fall back to the shared
            // default descriptor, so callers always receive a non-null descriptor.
            var descriptors = edge.Graph.Context.GetItemData<EdgeRouterEdgeDescriptor>(EdgeDescriptorDataKey);
            if (descriptors != null) {
                EdgeRouterEdgeDescriptor descriptor = descriptors[edge];
                if (descriptor != null) {
                    return descriptor;
                }
            }

            return defaultEdgeDescriptor;
        }

        /// <summary>
        /// Returns the scope for the given edge.
        /// </summary>
        /// <param name="edge">the edge to get the scope for.</param>
        /// <returns>the scope.</returns>
        internal EdgeRouterScope GetScope(Edge edge)
        {
            // When no scope data was found in the context, every edge is treated as having the
            // Path scope.
            if (scopes != null) {
                return scopes[edge];
            }

            return EdgeRouterScope.Path;
        }

        /// <summary>
        /// Gets or sets the edge label placement.
        /// <see cref="EdgeRouterEdgeLabelPlacement.Generic"/> by default.
        /// </summary>
        public EdgeRouterEdgeLabelPlacement EdgeLabelPlacement
        {
            get {
                return edgeLabelPlacement;
            }
            set {
                // The value is read through IsEdgeLabelConsidered, IsIntegratedEdgeLabeling and
                // IsGenericEdgeLabeling, which steer label handling during each run.
                edgeLabelPlacement = value;
            }
        }

        /// <summary>
        /// Gets or sets whether edges with many bends or crossings are routed again in additional passes.
        /// <see langword="false"/> by default.
        /// </summary>
        public bool Rerouting
        {
            get {
                return rerouting;
            }
            set {
                // Read only in RouteEdges, where it allows up to two extra rerouting passes while
                // the layout is not aborted and time remains.
                rerouting = value;
            }
        }

        /// <summary>
        /// Determines whether the given edge is to be routed.
        /// </summary>
        /// <param name="edge">The edge to check.</param>
        /// <returns>Whether or not to route the given edge.</returns>
        internal bool IsAffected([NotNull] Edge edge)
        {
            // Without an affected-edge map every edge counts as affected. Otherwise the map
            // decides, and ApplyLayoutImpl sets it to true only for edges marked in the
            // route-edges data.
            return affectedEdges == null || affectedEdges[edge];
        }

        internal static bool IsRoughlyOrthogonal(Edge edge)
        {
            // The tolerance just above 1 lets small deviations pass. OrthogonalizeFixedEdge
            // combines this with the strict EPSILON test to find paths that are nearly, but not
            // exactly, orthogonal.
            return W3.OrthogonalPathHelper.IsOrthogonalPath(edge, 1.000001);
        }

        private static bool AreRoughlyAligned(PointD first, PointD second)
        {
            // Uses the same loose tolerance as IsRoughlyOrthogonal, applied to a single pair of
            // points.
            return W3.OrthogonalPathHelper.AreAligned(first, second, 1.000001);
        }

        private static double ComputeAngle(W3.MutableVector2D first, W3.MutableVector2D second)
        {
            // The new direction is compared with the reversed previous direction, so a straight
            // continuation gives π, a right-angle turn π/2, a 45-degree turn 3π/4 and a reversal 0
            // or 2π. Values above π are mirrored, so 3π/2 becomes π/2.
            double angle = W3.MutableVector2D.AngleBetween(second, new W3.MutableVector2D(-first.GetX(), -first.GetY()));
            if (angle > Math.PI) {
                return 2.0*Math.PI - angle;
            }

            return angle;
        }

        internal static bool IsRightAngle(double angle)
        {
            // True when the angle lies within 0.01 rad of π/2. For example, 1.575 passes because
            // 1.565 < 1.5708 < 1.585, while 1.59 fails.
            return angle - SMALL_THRESHOLD < Math.PI/2.0 && angle + SMALL_THRESHOLD > Math.PI/2.0;
        }

        internal static bool IsObtuseOctilinearAngle(double angle)
        {
            // Checks for 3π/4 within 0.01 rad, the value ComputeAngle yields for a 45-degree turn
            // between an axis-parallel segment and a diagonal one.
            return angle - SMALL_THRESHOLD < 3.0*Math.PI/4.0 && angle + SMALL_THRESHOLD > 3.0*Math.PI/4.0;
        }

        internal static bool IsStraightAngle(double angle)
        {
            // An angle within 0.01 rad of π means the path keeps its direction.
            return angle - SMALL_THRESHOLD < Math.PI && angle + SMALL_THRESHOLD > Math.PI;
        }

        internal static bool IsFullAngle(double angle)
        {
            // Accepts values near 2π or near 0; ComputeAngle produces either of these when a path
            // turns back on itself.
            return angle - SMALL_THRESHOLD < 2.0*Math.PI && angle + SMALL_THRESHOLD > 2.0*Math.PI ||
                   angle - SMALL_THRESHOLD < 0.0 && angle + SMALL_THRESHOLD > 0.0;
        }

        /// <summary>
        /// Accepts paths whose segments are all axis-parallel and non-zero in length, and alternate
        /// strictly between horizontal and vertical; a path with no segments also passes. For
        /// (0,0),(0,10),(10,10) the result is true, but appending (20,10) makes it false because
        /// two horizontal segments follow each other.
        /// </summary>
        private static bool IsAlternatingOrthogonalPath(PointD[] points)
        {
            var result = true;
            LineSegment previous = null;
            foreach (var segment in W3.GraphPathHelpers.GetSegments(points)) {
                // A zero-length segment also ends the check with false, so duplicated consecutive
                // points make the path fail.
                if (!W3.OrthogonalPathHelper.IsOrthogonal(segment, 1e-06) || segment.DeltaX == 0.0 && segment.DeltaY == 0.0) {
                    result = false;
                    break;
                }

                if (previous != null) {
                    // A pair passes only as horizontal-then-vertical or vertical-then-horizontal;
                    // any other combination ends the loop with false.
                    if (!W3.OrthogonalPathHelper.IsHorizontal(previous, 1e-06) || !W3.OrthogonalPathHelper.IsVertical(segment, 1e-06)) {
                        if (!W3.OrthogonalPathHelper.IsVertical(previous, 1e-06) || !W3.OrthogonalPathHelper.IsHorizontal(segment, 1e-06)) {
                            result = false;
                            break;
                        }
                    }
                }

                previous = segment;
            }

            return result;
        }

        /// <summary>
        /// Detects a path that lies on one axis-parallel line and runs past its own end points,
        /// i.e. doubles back on itself. The line direction comes from the first segment; any point
        /// off that line returns false, and so does an empty array. Vertical example:
        /// (0,0),(0,20),(0,10) gives minY 0 and maxY 10, and the point at y 20 lies beyond maxY, so
        /// the path counts as folded.
        /// </summary>
        private static bool IsFoldedStraightPath(PointD[] points)
        {
            if (points.Length == 0) {
                return false;
            }

            var vertical = W3.OrthogonalPathHelper.IsVertical(W3.GraphPathHelpers.GetSegmentAt(points, 0), EPSILON);
            var first = points[0];
            foreach (var point in points) {
                if (vertical && Math.Abs(point.X - first.X) > EPSILON || !vertical && Math.Abs(point.Y - first.Y) > EPSILON) {
                    return false;
                }
            }

            if (vertical) {
                // Only the span between the two end points counts; an inner point beyond it by
                // more than EPSILON marks the fold.
                var minY = Math.Min(points[0].Y, points[points.Length - 1].Y);
                var maxY = Math.Max(points[0].Y, points[points.Length - 1].Y);
                foreach (var point in points) {
                    if (point.Y + EPSILON < minY || point.Y - EPSILON > maxY) {
                        return true;
                    }
                }

                return false;
            }

            var minX = Math.Min(points[0].X, points[points.Length - 1].X);
            var maxX = Math.Max(points[0].X, points[points.Length - 1].X);
            foreach (var point in points) {
                if (point.X + EPSILON < minX || point.X - EPSILON > maxX) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops each point that lies within EPSILON of the point just before it and always keeps
        /// the first point, so (0,0),(0,0),(5,0) becomes (0,0),(5,0). The path needs at least one
        /// point, since points[0] is read unconditionally.
        /// </summary>
        internal static PointD[] GetDistinctPoints(Edge edge)
        {
            var result = new W3.ArrayList<PointD>();
            var points = W3.GraphPathHelpers.GetPathPoints(edge);
            result.Append(points[0]);
            for (var i = 1; i < points.Length; i++) {
                var point = points[i];
                if (PointD.Distance((IPoint) points[i - 1], (IPoint) point) > EPSILON) {
                    result.Append(point);
                }
            }

            return result.p3v();
        }

        internal static bool IsOctilinearEdge(Edge edge, LayoutGraph graph)
        {
            // Checks the deduplicated path in non-strict mode. Purely orthogonal paths pass as
            // well, because axis-parallel segments and right angles are accepted.
            return IsOctilinearPath(GetDistinctPoints(edge), false);
        }

        /// <summary>
        /// The path must have at least two points, and both end segments must be axis-aligned
        /// within EPSILON. Every inner segment longer than 0.01 in x or y must be axis-parallel or
        /// an exact diagonal with |dx - dy| ≤ 0.01, and must turn from the last counted segment by
        /// a right, 135-degree, straight or reversing angle. For example, dx 5 with dy 5.005 counts
        /// as diagonal, while dx 5 with dy 3 fails.
        /// </summary>
        internal static bool IsOctilinearPath(PointD[] points, bool strict)
        {
            if (points.Length < 2 || !W3.OrthogonalPathHelper.AreAligned(points[0], points[1], EPSILON) ||
                !W3.OrthogonalPathHelper.AreAligned(points[points.Length - 2], points[points.Length - 1], EPSILON)) {
                return false;
            }

            var previousDirection = new W3.MutableVector2D(points[1], points[0]);
            var previousOrthogonal = true;
            for (var i = 1; i < points.Length - 1; i++) {
                var dx = Math.Abs(points[i].X - points[i + 1].X);
                var dy = Math.Abs(points[i].Y - points[i + 1].Y);
                var orthogonal = dx < SMALL_THRESHOLD || dy < SMALL_THRESHOLD;
                // Segments shorter than 0.01 in both axes skip the angle test and do not replace
                // previousDirection. They still set previousOrthogonal to true, because both of
                // their deltas are small.
                if (dx > SMALL_THRESHOLD || dy > SMALL_THRESHOLD) {
                    if (!orthogonal && Math.Abs(dx - dy) > SMALL_THRESHOLD) {
                        return false;
                    }

                    var direction = new W3.MutableVector2D(points[i + 1], points[i]);
                    var angle = ComputeAngle(previousDirection, direction);

                    if (!IsRightAngle(angle) && !IsObtuseOctilinearAngle(angle) && !IsStraightAngle(angle) && !IsFullAngle(angle)) {
                        return false;
                    }

                    // In strict mode, two diagonal segments in a row are allowed only if they
                    // continue in a straight line.
                    if (strict && !previousOrthogonal && !orthogonal && !IsStraightAngle(angle)) {
                        return false;
                    }

                    previousDirection = direction;
                }

                previousOrthogonal = orthogonal;
            }

            return true;
        }

        internal static bool IsMinusOne(double value)
        {
            // True only for values strictly between -1.000001 and -0.999999.
            return -1.000001 < value && value < -0.999999;
        }

        /// <summary>
        /// Gets or sets the node label placement. <see cref="EdgeRouterNodeLabelPlacement.Consider"/> by default.
        /// </summary>
        public EdgeRouterNodeLabelPlacement NodeLabelPlacement
        {
            get {
                return nodeLabelPlacement;
            }
            set {
                nodeLabelPlacement = value;
            }
        }

        /// <summary>
        /// Gets or sets the grid spacing.
        /// <code>0</code> by default, which means that no grid is used.
        /// </summary>
        public double GridSpacing
        {
            get {
                return gridSpacing;
            }
            set {
                // Any positive spacing replaces the grid with a new one anchored at (0,0), and
                // zero removes it. RouteSimpleEdges reads gridSpacing, not the grid, to decide
                // whether to snap.
                if (value < 0.0) {
                    throw new ArgumentException("Negative grid spacing value: " + value);
                }
                if (value > 0.0) {
                    Grid = new W3.RoutingGrid(0.0, 0.0, value);
                }
                else {
                    Grid = null;
                }

                gridSpacing = value;
            }
        }

        [CanBeNull]
        internal W3.RoutingGrid Grid
        {
            // Set only through the GridSpacing setter.
            get {
                return grid;
            }
            private set {
                grid = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum distance between edges and nodes.
        /// </summary>
        /// <remarks>
        /// The default value is 10.
        /// </remarks>
        public double MinimumNodeToEdgeDistance
        {
            get {
                return minimumNodeToEdgeDistance;
            }
            set {
                // Zero is allowed. RouteSimpleEdges uses this value as it is, while the octilinear
                // stage in RouteEdges receives half of it.
                if (value < 0.0) {
                    throw new ArgumentException("Negative minimum node-to-edge distance: " + value);
                }

                minimumNodeToEdgeDistance = value;
            }
        }

        /// <summary>
        /// Creates the partition to use.
        /// </summary>
        /// <param name="decomposition">a reusable instance</param>
        /// <returns>the instance to use</returns>
        [NotNull]
        internal virtual W3.ObstacleRouterPartition CreatePartition([NotNull] W3.ObstaclePartition decomposition)
        {
            // Each call wraps the given decomposition in a new partition. GetDecomposition keeps
            // that decomposition between RouteEdges calls.
            return new W3.ObstacleRouterPartition(decomposition);
        }

        /// <summary>
        /// Fire the start of the partitioning stage.
        /// </summary>
        internal void FirePartitionStarted([NotNull] IRouterPartition partition)
        {
            // Only partitions that implement the listenable interface get the extensions attached;
            // any other partition runs without partition extensions.
            if (partition is W3.IListenablePartition) {
                foreach (var extension in partitionExtensions) {
                    ((W3.IListenablePartition) partition).AddListener(extension);
                }
            }
        }

        /// <summary>
        /// Fire the end of the partitioning stage.
        /// </summary>
        internal void FirePartitionFinished([NotNull] IRouterPartition partition)
        {
            if (partition is W3.IListenablePartition) {
                // Each extension's CleanUp runs before it is detached from this partition.
                foreach (var extension in partitionExtensions) {
                    extension.CleanUp();
                    ((W3.IListenablePartition) partition).RemoveListener(extension);
                }
            }
        }

        /// <summary>
        /// Adds a new partition extension to this instance.
        /// </summary>
        /// <param name="extension">the new partition extension</param>
        public void AddPartitionExtension([NotNull] PartitionExtension extension)
        {
            // The extension itself is not stored; its adapter is appended after the default
            // partition extensions.
            partitionExtensions.Add(extension.CreateAdapter());
        }

        /// <summary>
        /// Creates the path search algorithm for this instance.
        /// </summary>
        /// <returns>the instance to use</returns>
        [NotNull]
        internal virtual W3.PathSearchEngine CreatePathSearch()
        {
            return new W3.PathSearchEngine();
        }

        /// <summary>
        /// Initializes the path search algorithm.
        /// </summary>
        internal void InitializePathSearch([NotNull] W3.PathSearchEngine pathSearch)
        {
            // Adds every registered extension in list order. RouteEdges calls this before each
            // Initialize of the engine it obtains from GetPathSearch.
            foreach (var extension in pathSearchExtensions) {
                pathSearch.AddExtension(extension);
            }
        }

        /// <summary>
        /// Adds another extension to the routing process.
        /// </summary>
        public void AddPathSearchExtension([NotNull] PathSearchExtension extension)
        {
            // Appended after the defaults. It becomes part of a search the next time
            // InitializePathSearch runs in RouteEdges.
            pathSearchExtensions.Add(extension);
        }

        /// <summary>
        /// Creates the cost model for this instance.
        /// </summary>
        /// <returns>the instance to use</returns>
        [NotNull]
        internal virtual W3.ChannelRoutingImprover CreateCostModel()
        {
            return new W3.ChannelRoutingImprover();
        }

        /// <param name="edges">the edges to group</param>
        /// <param name="data">the edge data</param>
        /// <param name="includeAll">true, if edges that are not routed are included into the result.</param>
        /// <returns>groups of edges such that each bus group is contained in one group.</returns>
        private IList<YList<Edge>> GroupEdges(ILinkedItemEnumerable<Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data, bool includeAll)
        {
            // Without bordered networks, every selected edge forms its own group. With them, each
            // network collects its member edges apart from its partner edge, and network groups
            // that have a group node are sorted by frozen ends. With includeAll false, only
            // hierarchical edges are taken.
            var groups = new YList<YList<Edge>>();
            if (data.HasBorderedNetworks()) {
                var groupOfBus = new W3.Myk<W3.SWMa, YList<Edge>>();
                var backboneGroups = new YList<YList<Edge>>();
                foreach (var bus in data.BorderedNetworks()) {
                    var busEdges = new YList<Edge>();
                    groupOfBus[bus] = busEdges;
                    // Partner edges of networks with a group node get single-edge groups of their
                    // own in backboneGroups, but only while they are still hierarchical. The
                    // ReferenceEquals test below keeps them out of their network's group.
                    if (bus.HasGroupNode()) {
                        var backboneEdge = bus.GetPartnerEdge();
                        if (data.IsHierarchicalEdge(backboneEdge)) {
                            backboneGroups.Add(new YList<Edge>(backboneEdge));
                        }
                    }
                }

                foreach (var edge in edges) {
                    if (includeAll || data.IsHierarchicalEdge(edge)) {
                        var bus = data.GetBorderedNetwork(edge);
                        // An edge outside every network becomes a single-edge group.
                        if (bus == null) {
                            groups.Add(new YList<Edge>(edge));
                        }
                        else if (!ReferenceEquals(bus.GetPartnerEdge(), edge)) {
                            groupOfBus[bus].Add(edge);
                        }
                    }
                }

                foreach (var bus in data.BorderedNetworks()) {
                    var busEdges = groupOfBus[bus];
                    if (busEdges.tRP != 0) {
                        if (bus.HasGroupNode()) {
                            SortByFrozenEnds(busEdges, data);
                        }

                        // AddFirst puts each non-empty network group ahead of all single-edge
                        // groups; networks visited later end up nearer the front.
                        groups.AddFirst(busEdges);
                    }
                }

                // The returned list is backboneGroups, with all other groups spliced into it.
                backboneGroups.Splice(groups);
                return backboneGroups;
            }

            foreach (var edge in edges) {
                if (includeAll || data.IsHierarchicalEdge(edge)) {
                    groups.Add(new YList<Edge>(edge));
                }
            }

            return groups;
        }

        private void SortByFrozenEnds(YList<Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data)
        {
            // Sorting is skipped for zero or one edge.
            if (edges.Count > 1) {
                edges.Sort(new FrozenEndComparer(data));
            }
        }

        /// <summary>
        /// Flow-relative sides are folded into absolute ones: StartInFlow counts as Top, LeftInFlow
        /// as Right, RightInFlow as Left and EndInFlow as Bottom. Sides are listed without gaps in
        /// the order Top, Right, Left, Bottom, so a candidate on Top and EndInFlow yields [Top,
        /// Bottom]. An Any candidate yields [Any], and a candidate on none of these sides yields an
        /// empty array.
        /// </summary>
        private static PortSides[] GetSides(LayoutPortCandidate candidate)
        {
            if (candidate.Side == PortSides.Any) {
                return new[] {PortSides.Any};
            }

            var sides = new PortSides[4];
            var count = 0;
            if (candidate.IsOnSide(PortSides.Top) || candidate.IsOnSide(PortSides.StartInFlow)) {
                sides[count++] = PortSides.Top;
            }

            if (candidate.IsOnSide(PortSides.Right) || candidate.IsOnSide(PortSides.LeftInFlow)) {
                sides[count++] = PortSides.Right;
            }

            if (candidate.IsOnSide(PortSides.Left) || candidate.IsOnSide(PortSides.RightInFlow)) {
                sides[count++] = PortSides.Left;
            }

            if (candidate.IsOnSide(PortSides.Bottom) || candidate.IsOnSide(PortSides.EndInFlow)) {
                sides[count++] = PortSides.Bottom;
            }

            // With all four sides set the buffer is already full and is returned as it is;
            // otherwise it is copied into an array trimmed to count entries.
            if (count == sides.Length) {
                return sides;
            }

            var result = new PortSides[count];
            for (var i = 0; i < count; i++) {
                result[i] = sides[i];
            }

            return result;
        }

        private static void PrepareEdgeData(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data)
        {
            // The result of GetEdgeEndpoint is discarded. The call is made for every edge whenever
            // edge or node port candidates were modified.
            if (data.PortCandidatesModified() || data.NodePortCandidatesModified()) {
                foreach (var edge in graph.Edges) {
                    data.GetEdgeEndpoint(edge);
                }
            }
        }

        /// <summary>
        /// Replaces each candidate that covers several sides with one candidate per side, keeping
        /// its cost; fixed candidates also keep their offset. A free candidate on Top and Left with
        /// cost 2 becomes two free candidates, one on Top and one on Left, each with cost 2.
        /// Candidates with zero or one side stay as they are, and the edge is remapped only if at
        /// least one split happened.
        /// </summary>
        private static void SplitMultiSideCandidates(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data, bool source)
        {
            if (!data.PortCandidatesModified()) {
                return;
            }

            foreach (var edge in graph.Edges) {
                var candidates = data.GetPortCandidates(edge, source);
                if (candidates != null) {
                    var changed = false;
                    var newCandidates = new YList<LayoutPortCandidate>();
                    foreach (var candidate in candidates) {
                        var sides = GetSides(candidate);
                        if (sides.Length <= 1) {
                            newCandidates.Add(candidate);
                        }
                        else {
                            changed = true;
                            for (var i = 0; i < sides.Length; i++) {
                                LayoutPortCandidate sideCandidate;
                                if (candidate.IsConcrete) {
                                    sideCandidate = LayoutPortCandidate.CreateFixed(sides[i], candidate.Offset, candidate.Cost, 1, null);
                                }
                                else {
                                    sideCandidate = LayoutPortCandidate.CreateFree(sides[i], candidate.Cost, 1, null);
                                }

                                newCandidates.Add(sideCandidate);
                            }
                        }
                    }

                    if (changed) {
                        data.MapPortCandidates(edge, newCandidates, source);
                    }
                }
            }
        }

        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // The core layout runs first, so the edges are routed around its final node positions.
            if (CoreLayout != null) {
                CoreLayout.ApplyLayout(graph);
            }

            // Returns before abortController, scopes or any context data of this run are touched.
            if (graph.Edges.Count == 0) {
                return;
            }

            abortController = graph.Context.LayoutAbortController;
            // The returned token may be null. It is restored on both exit paths below, after the
            // bus setup has been restored.
            var restoreToken = zaldaNia.Layout.Grid.LayoutGrid.HandleBadCellDescriptors(graph);
            var context = graph.Context;
            scopes = context.GetItemData<EdgeRouterScope>(ScopeDataKey);
            // The bus setup reads each edge's include mode through GetIncludeType, which depends
            // on scopes, so scopes must be loaded first. A new UWyj for this router is passed only
            // while SetComputedBuses has not supplied any buses.
            var busSetup = new W3.RouteEdgesSupport(graph);
            busSetup.SetEdgeModeGetter(GetIncludeType);
            busSetup.Apply(GetComputedBuses() == null ? new W3.UWyj(this) : null);
            busData = busSetup.GetConfiguration();
            // Only edges marked true in the route-edges data become affected. Without that data,
            // or when no edge is marked, nothing is routed.
            affectedEdges = graph.CreateEdgeDataMap<bool>();
            var rerouted = false;
            var rerouteMapper = context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
            IMapper<EdgeLabel, bool> placeEdgeLabelsMapper;
            if (rerouteMapper != null) {
                foreach (var edge in graph.Edges) {
                    if (rerouteMapper[edge]) {
                        affectedEdges[edge] = true;
                        rerouted = true;
                    }
                }
            }

            // Early exit when nothing is to be routed. Integrated edge label placement may still
            // run, guarded by busData.EWNk, and then the affected map, the bus setup and the
            // cell-descriptor token are released.
            if (!rerouted) {
                if (IsIntegratedEdgeLabeling() && busData.EWNk) {
                    W3.EdgeLabelConflictRerouting.PlaceEdgeLabels(graph, this, null, null, null);
                }

                graph.DisposeDataMap(affectedEdges);
                busSetup.Restore();
                restoreToken?.Restore();
                return;
            }

            // The place-edge-labels selection is also registered under MixedLabelDataKey for the
            // whole run, and the finally block removes it again.
            placeEdgeLabelsMapper = context.GetItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey);
            if (placeEdgeLabelsMapper != null) {
                context.AddItemData<bool>(W3.EdgeLabelCellDataProvider.MixedLabelDataKey, placeEdgeLabelsMapper);
            }

            try {
                // In pipeline mode, Route runs inside the algorithm built by CreatePipeline.
                // Otherwise Route runs between FWtf and mWtZ of a routing stage and is followed by
                // label placement.
                if (pipelineMode) {
                    CreatePipeline(graph).ApplyLayout(graph);
                }
                else {
                    var routingStage = new W3.fWtp(graph, this);
                    routingStage.FWtf();
                    Route(graph);
                    // Integrated labeling takes precedence. Generic labeling runs only when
                    // labeling is not integrated, a labeling algorithm is set, and generic node or
                    // edge labeling is selected.
                    if (IsIntegratedEdgeLabeling()) {
                        W3.EdgeLabelConflictRerouting.Apply(graph, this);
                    }
                    else if (GenericLabeling != null) {
                        if (IsGenericNodeLabeling() || IsGenericEdgeLabeling()) {
                            var specifiedPlacementData =
                                context.GetItemData<bool>(LayoutKeys.PlaceEdgeLabelsDataKey) != null ||
                                context.GetItemData<bool>(LayoutKeys.PlaceNodeLabelsDataKey) != null;
                            var saveLabelPlacementState = new W3.RestoreTokenCore();
                            // Without explicit placement data, temporary selections are installed:
                            // every node label when generic node labeling is on, and the labels of
                            // edges marked in the route-edges data when generic edge labeling is
                            // on. That data is non-null here, because routing is only reached
                            // through it, and the collected tokens undo both mappings after
                            // labeling.
                            if (!specifiedPlacementData) {
                                var routeEdges = context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
                                IMapper<NodeLabel, bool> placeNodeLabels = Mappers.FromConstant<NodeLabel, bool>(IsGenericNodeLabeling());
                                IMapper<EdgeLabel, bool> placeEdgeLabels = IsGenericEdgeLabeling()
                                    ? Mappers.FromDelegate<EdgeLabel, bool>(label => routeEdges[label.Owner], null)
                                    : Mappers.FromConstant<EdgeLabel, bool>(false);
                                saveLabelPlacementState.AddToken(context.MapItemData(LayoutKeys.PlaceEdgeLabelsDataKey, placeEdgeLabels));
                                saveLabelPlacementState.AddToken(context.MapItemData(LayoutKeys.PlaceNodeLabelsDataKey, placeNodeLabels));
                            }

                            GenericLabeling.ApplyLayout(graph);
                            saveLabelPlacementState.Restore();
                        }
                    }

                    // A finite remaining time is registered as a stop time on the abort controller
                    // for mWtZ only, and the returned action removes it again. With unlimited time
                    // nothing is registered.
                    var timeSpan = GetRemainingTime();
                    Action removeTimeLimit = null;
                    if (timeSpan != TimeSpan.MaxValue) {
                        removeTimeLimit = abortController.registerStopTime(timeSpan);
                    }

                    routingStage.mWtZ();
                    removeTimeLimit?.Invoke();
                }
            }
            finally {
                // Runs even when routing throws: the mixed-label key and the affected-edge map are
                // released. Without reuseResources the four reusable objects are dropped, so the
                // next run creates fresh ones through the Get methods.
                if (placeEdgeLabelsMapper != null) {
                    context.Remove<bool>(W3.EdgeLabelCellDataProvider.MixedLabelDataKey);
                }

                graph.DisposeDataMap(affectedEdges);
                if (!reuseResources) {
                    pathSearch = null;
                    partition = null;
                    decomposition = null;
                    costModel = null;
                }
            }

            // These two restores run only after the try block has finished normally.
            busSetup.Restore();
            restoreToken?.Restore();
        }

        //
        // Creates the algorithm that routes the edges, wrapped into a label placement pipeline if required.
        //
        private ILayoutAlgorithm CreatePipeline(LayoutGraph graph)
        {
            var routing = new RoutingAlgorithm(this);
            // The label-keeping wrapper is used only with integrated edge labeling and when no
            // translator edge label data is present; otherwise the bare routing algorithm is
            // returned.
            if (graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) == null && IsIntegratedEdgeLabeling()) {
                var selection = new LabelSelection();
                var pipeline = new W3.LabelPositionKeeperStage();
                // The wrapping stage is told to store the edge labels and to restore them around
                // the routing it wraps.
                pipeline.SetStoreEdgeLabels(true);
                pipeline.SetRestoreEdgeLabels(true);
                pipeline.CoreLayout = routing;
                // Labels of edges that are not affected are marked, so LabelSelection selects them
                // in addition to any previous selection.
                selection.UnroutedEdgeLabels = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, bool>();
                foreach (var edge in graph.Edges) {
                    if (!IsAffected(edge)) {
                        foreach (var label in edge.Labels) {
                            selection.UnroutedEdgeLabels[label] = true;
                        }
                    }
                }

                // Each previous selection is saved on the routing algorithm before it is replaced.
                // After Route the algorithm can then put it back, or remove the key when there was
                // none.
                selection.EdgeLabelSelection = graph.Context.GetItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey);
                graph.Context.AddItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey, selection.IsEdgeLabelSelected, null);
                routing.PreviousEdgeLabelSelection = selection.EdgeLabelSelection;
                routing.RestoreEdgeLabelSelection = true;
                selection.NodeLabelSelection = graph.Context.GetItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey);
                graph.Context.AddItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey, selection.IsNodeLabelSelected, null);
                routing.PreviousNodeLabelSelection = selection.NodeLabelSelection;
                routing.RestoreNodeLabelSelection = true;
                return pipeline;
            }

            return routing;
        }

        //
        // Compute a routing for the graph
        //
        private void Route(LayoutGraph graph)
        {
            LogStart(W3.TimeLimitClock.CurrentMilliseconds());
            // Cell id counting starts again for every run.
            PartitionCell.ResetIdCounter();
            // The routing data is built from the current affected-edge map. It is the source for
            // GetEdgeDescriptor until the finally block clears it.
            routingData = new zaldaNia.Layout.Internal.EdgeRoutingData(graph, DefaultEdgeDescriptor, affectedEdges, true);
            startTime = W3.TimeLimitClock.Start();
            try {
                // Without any bus blocks, all edges are routed in a single RouteEdges call with no
                // existing ports mapped.
                var sortedBlocks = W3.BusRoutingExtension.CreateBuses(graph, routingData);

                //if there are no blocks, all edges are routed together
                if (sortedBlocks.Count == 0) {
                    routingData.MapToExistingPorts(null);
                    RouteEdges(graph, startTime);
                    return;
                }

                var edgesCount = 0;
                var hider = new LayoutGraphHider(graph);
                double maxMinEdgeDist = 0;
                // All hierarchical edges are hidden first, so each block is routed with only its
                // own edges visible. The largest minimum edge distance among descriptors with a
                // positive distance cost is passed to every block's bus preparation.
                foreach (var edge in graph.Edges) {
                    var descriptor = routingData.GetEdgeDescriptor(edge);
                    if (descriptor != null && descriptor.EdgeRouterCosts.MinimumEdgeDistanceCost > 0) {
                        maxMinEdgeDist = Math.Max(maxMinEdgeDist, descriptor.MinimumEdgeDistance);
                    }

                    if (routingData.IsHierarchicalEdge(edge)) {
                        edgesCount++;
                        hider.Hide(edge);
                    }
                }

                var routingTimeLimit = GetRemainingTime();
                foreach (var block in sortedBlocks) {
                    // Without a time limit, no stop time is registered for the block.
                    var restoreToken = RestoreToken.Create(null);
                    if (routingTimeLimit != TimeSpan.MaxValue) {
                        // The time limit is split in proportion to block size. With 10,000 ms left
                        // and a block holding 5 of 20 hierarchical edges, the block gets
                        // floor(10000 * 5 / 20) = 2,500 ms, and the registration ends when the
                        // token is disposed.
                        var timeLimitPerBlock = TimeSpan.FromMilliseconds(Math.Floor(
                            routingTimeLimit.TotalMilliseconds * ((double) block.TWAz().Count / edgesCount)));
                        restoreToken = RestoreToken.Create(abortController.registerStopTime(timeLimitPerBlock));
                    }

                    using (restoreToken) {
                        hider.UnhideEdges(block.TWAz());
                        var segments = new YList<YList<LineSegment>>();

                        // Up to four variants are tried: the block as it is, a single-backbone
                        // version, and two splits into desiredPartCount parts. The lowest cost
                        // wins, and all variants share the segments list. The extra variants are
                        // skipped when kWEX is true or no time remains.
                        var bestResult = RouteBlock(graph, block, maxMinEdgeDist, 1, segments);

                        //Perform an additional routing run if time is left and if there is a chance for improving the result
                        if (!block.kWEX() && GetRemainingTime() > TimeSpan.Zero) {
                            var singleBackboneBlock = new W3.BusStructure(block, 1, true);
                            var result = RouteBlock(graph, singleBackboneBlock, maxMinEdgeDist, 1, segments);
                            if (result != null) {
                                bestResult = result.Cost < bestResult.Cost ? result : bestResult;
                            }
                        }

                        //Perform a few additional routing runs if time is left and if there is a chance for improving the result
                        var desiredPartCount = Math.Min(3, Math.Min(block.EWEd().Count / 2,
                            block.TWAz().Count / 2));
                        if (!block.kWEX() && block.lWEU().MultipleBackboneSegments &&
                            desiredPartCount > 1 && GetRemainingTime() > TimeSpan.Zero) {
                            var splitBlock = new W3.BusStructure(block, desiredPartCount, false);
                            var result = RouteBlock(graph, splitBlock, maxMinEdgeDist, desiredPartCount, segments);
                            if (result != null) {
                                bestResult = result.Cost < bestResult.Cost ? result : bestResult;
                            }
                        }

                        if (!block.kWEX() && block.lWEU().MultipleBackboneSegments &&
                            desiredPartCount > 1 && GetRemainingTime() > TimeSpan.Zero) {
                            var splitBlock = new W3.BusStructure(block, desiredPartCount, true);
                            var result = RouteBlock(graph, splitBlock, maxMinEdgeDist, desiredPartCount, segments);
                            if (result != null) {
                                bestResult = result.Cost < bestResult.Cost ? result : bestResult;
                            }
                        }

                        //Set up points
                        var pathIndex = 0;
                        // RouteBlock collects its paths in TWAz order, so the running index
                        // matches each edge with its own path.
                        foreach (var edge in block.TWAz()) {
                            W3.GraphPathHelpers.SetPathPoints(edge, bestResult.Paths[pathIndex++]);
                        }

                        block.lWEU().SetComputedBusPoints(bestResult.BusPoints);

                        //Commit these newly laid out edge paths
                        foreach (var edgeToFix in block.TWAz()) {
                            routingData.SetHierarchicalEdge(edgeToFix, false);
                        }
                    }
                }

                // After the blocks, no existing ports stay mapped for the remaining edges.
                routingData.MapToExistingPorts(null);

                // Edges outside every block are still hidden; they are unhidden and routed in one
                // more pass with a fresh start time.
                if (hider.HiddenEdges.Any()) {
                    hider.UnhideAll();
                    RouteEdges(graph, W3.TimeLimitClock.Start());
                }
            }
            finally {
                // Always undoes the routing data's transformation and clears routingData, so
                // GetEdgeDescriptor falls back to the context mapping after the run.
                routingData.UndoTransformation();
                routingData = null;
            }
        }

        /// <summary>
        /// Routes the edges of a block and computes the cost of the result.
        /// </summary>
        private RoutingResult RouteBlock(LayoutGraph graph, W3.BusStructure block, double minimumEdgeDist, int partCount, YList<YList<LineSegment>> segments)
        {
            // Each variant starts by mapping the block's existing ports. If bus preparation fails,
            // the variant yields null and is not compared.
            routingData.MapToExistingPorts(block);
            if (!W3.BusRoutingExtension.PrepareBusRouting(graph, routingData, this, block, minimumEdgeDist, segments)) {
                return null;
            }

            // Receives the search cost of each routed edge, which ComputeBusCost sums up.
            var edgeCosts = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();

            RouteEdges(graph, W3.TimeLimitClock.Start(), edgeCosts);

            // With more than one part, the edges of single-edge backbones are routed once more
            // while the other backbones stay fixed.
            if (partCount > 1) {
                RerouteBackboneSegments(block, graph, routingData, edgeCosts);
            }

            var graphBounds = W3.LayoutGeometry.GetNodeBounds(graph.Nodes);
            // The backbone length is normalized by the node bounds' width plus height, but the
            // edge path lengths added below are not. With bounds of 300 by 200, a backbone of
            // length 250 and EdgeLengthCost 1 adds 0.5, while an edge path of length 120 adds 120.
            var cost = ComputeBusCost(block, edgeCosts, routingData, graphBounds.Width + graphBounds.Height);

            // Bus routes are applied before the paths are read, so the stored paths and their
            // lengths reflect the final bus routes.
            W3.BusRoutingExtension.ApplyBusRoutes(graph, block, routingData);

            var paths = new List<PointD[]>();
            foreach (var edge in block.TWAz()) {
                var costs = routingData.GetEdgeDescriptor(edge).EdgeRouterCosts;
                var path = W3.GraphPathHelpers.GetPathPoints(edge);
                cost += W3.GraphPathHelpers.GetPathLength(path) * costs.EdgeLengthCost;
                paths.Add(path);
            }

            return new RoutingResult(cost, paths, block.lWEU().ComputedBusPoints);
        }

        /// <returns>the time remaining to route the edges.</returns>
        internal TimeSpan GetRemainingTime()
        {
            // An aborted layout reports zero time, and an unlimited duration returns MaxValue
            // unchanged. Otherwise the time since startTime is subtracted and the result clamped
            // at zero: 5 s with 2 s elapsed gives 3 s, and 5 s with 7 s elapsed gives zero.
            if (abortController != null && abortController.Check()) {
                return TimeSpan.Zero;
            }

            if (stopDuration == TimeSpan.MaxValue) {
                return stopDuration;
            }

            var remainingTime = stopDuration - W3.TimeLimitClock.Elapsed(startTime);
            if (TimeSpan.Zero > remainingTime) {
                return TimeSpan.Zero;
            }

            return remainingTime;
        }

        /// <summary>
        /// Returns the bus of the given edge.
        /// </summary>
        /// <param name="edge">the edge to query.</param>
        /// <returns>the bus, or <c>null</c> if there is none.</returns>
        internal W3.IncrementalEdgeInfo GetBus(Edge edge)
        {
            // Buses supplied through SetComputedBuses take precedence. Other edges fall back to
            // the current run's bus data, and to null while there is none.
            if (computedBuses != null && computedBuses[edge] != null) {
                return computedBuses[edge];
            }

            if (busData == null) {
                return null;
            }

            return busData.jWyw(edge);
        }

        internal IMapper<Edge, W3.IncrementalEdgeInfo> GetComputedBuses()
        {
            // Once this is non-null, ApplyLayoutImpl passes null to the bus setup instead of a new
            // UWyj.
            return computedBuses;
        }

        internal void SetComputedBuses(IMapper<Edge, W3.IncrementalEdgeInfo> buses)
        {
            computedBuses = buses;
        }

        /// <summary>
        /// Sums the search costs of all edges at each backbone segment's corner, then adds the
        /// backbone length scaled by normalization and by the length cost. The first edge's
        /// descriptor supplies that length cost for the whole block.
        /// </summary>
        private static double ComputeBusCost(W3.BusStructure block, IMapper<Edge, double> edgeCosts, zaldaNia.Layout.Internal.EdgeRoutingData data, double normalization)
        {
            var firstEdge = block.TWAz().First;
            var costs = data.GetEdgeDescriptor(firstEdge).EdgeRouterCosts;

            double cost = 0;
            double backboneLength = 0;
            foreach (var segment in block.dWEE()) {
                backboneLength += segment.Line.Length();

                foreach (var edge in segment.Corner.Edges) {
                    cost += edgeCosts[edge];
                }
            }

            cost += backboneLength/normalization*costs.EdgeLengthCost;
            return cost;
        }


        /// <summary>
        /// An edge is simple when it has no edge group or port group at either end, no direct group
        /// content routing, no intermediate points, and low-quality cost settings. The method
        /// returns true if at least one hierarchical edge is simple, and sets allSimple only when
        /// every one is. simpleDescriptor ends up as the descriptor of the last simple edge found.
        /// </summary>
        private bool FindSimpleEdges(LayoutGraph graph, out List<Edge> simpleEdges, out bool allSimple, out EdgeRouterEdgeDescriptor simpleDescriptor)
        {
            simpleEdges = null;
            allSimple = false;
            simpleDescriptor = null;
            // Any positive stop duration, including the default MaxValue, disables the shortcut,
            // and so do integrated labeling and mapped existing ports.
            if (StopDuration > TimeSpan.Zero || IsIntegratedEdgeLabeling() || routingData.GetExistingPorts() != null) {
                return false;
            }

            simpleEdges = new List<Edge>();
            allSimple = true;

            // Only hierarchical edges are examined; each one that fails a test clears allSimple.
            foreach (var edge in graph.Edges.Where(routingData.IsHierarchicalEdge)) {
                var descriptor = GetEdgeDescriptor(edge);

                // checks if the route has no port constraints
                if (routingData.GetEdgeGroupId(edge, true) == null && routingData.GetEdgeGroupId(edge, false) == null &&
                    routingData.GetPortGroupId(edge, true) == null && routingData.GetPortGroupId(edge, false) == null &&
                    !descriptor.DirectGroupContentEdgeRouting) {
                    if (descriptor.IntermediateRoutingPoints == null || !descriptor.IntermediateRoutingPoints.Any()) {
                        if (descriptor.EdgeRouterCosts.HasLowQualitySettings()) {
                            simpleDescriptor = descriptor;
                            simpleEdges.Add(edge);
                            continue;
                        }
                    }
                }

                allSimple = false;
            }

            return simpleDescriptor != null;
        }

        /// <summary>
        /// Routes every given edge with the single descriptor chosen by FindSimpleEdges.
        /// </summary>
        private void RouteSimpleEdges(LayoutGraph graph, List<Edge> edges,
            EdgeRouterEdgeDescriptor descriptor)
        {
            var router = new W3.FastOrthogonalRouter();

            // The router and snapper settings come from that descriptor and from
            // MinimumNodeToEdgeDistance. The snapper uses the larger of the node-to-edge distance
            // and the descriptor's minimum edge distance.
            router.WWH8(descriptor.MonotonicPathRestriction);
            router.nWHH(5);
            router.iWHt(descriptor.EdgeRouterCosts.BendCost);
            router.zWHh(descriptor.EdgeRouterCosts.MinimumEdgeDistanceCost);
            router.aWHa(descriptor.EdgeRouterCosts.NodeCrossingCost);

            router.qWHr(MinimumNodeToEdgeDistance);
            var mapToGrid = new W3.GridSegmentSnapper();
            mapToGrid.MWKF(Math.Max(MinimumNodeToEdgeDistance, descriptor.MinimumEdgeDistance));

            // With a grid spacing, both stages switch to grid mode with the origin at (0,0),
            // matching the grid created by GridSpacing.
            if (gridSpacing > 0) {
                router.vWHT(true);
                mapToGrid.AWKT(true);
                router.YWHi(gridSpacing);
                mapToGrid.VWKn(gridSpacing);
                router.XWHw = PointD.Origin;
                mapToGrid.RWKo(0.0, 0.0);
            }

            // Edges not in the list map to false.
            var routeEdges = new DictionaryMapper<Edge, bool>(false);
            foreach (var edge in edges) {
                routeEdges[edge] = true;
            }

            // The route-edges data is replaced for the length of the using block, so both stages
            // act only on the simple edges.
            using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, routeEdges)) {
                router.ApplyLayout(graph);
                mapToGrid.ApplyLayout(graph);
            }

            // Octilinear edges get their corners cut afterwards, each using its own descriptor's
            // preferred segment length.
            foreach (var edge in edges) {
                var edgeDescriptor = GetEdgeDescriptor(edge);
                if (edgeDescriptor.RoutingStyle == RoutingStyle.Octilinear) {
                    var octilinearizer = new W3.OctilinearCornerCutter();
                    octilinearizer.WWi8(edgeDescriptor.PreferredOctilinearSegmentLength);
                    octilinearizer.sWiR(edge);
                }
            }
        }

        //Routes the edges of backbones with a single edge again while the other backbones stay fixed.
        private void RerouteBackboneSegments(W3.BusStructure block, LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data,
            IMapper<Edge, double> edgeCosts)
        {
            // Every segment needs backbone data; if any segment has none, the method changes
            // nothing.
            foreach (var segment in block.dWEE()) {
                if (segment.getData() == null) {
                    return;
                }
            }

            // Segments are grouped by their backbone data object, in first-seen order.
            var groupOfBackbone = new W3.Myk<object, BackboneGroup>();
            var uniqueBackbones = new List<BackboneGroup>();
            foreach (var segment in block.dWEE()) {
                var backbone = segment.getData();
                var group = groupOfBackbone[backbone];
                if (group == null) {
                    group = new BackboneGroup();
                    groupOfBackbone[backbone] = group;
                    uniqueBackbones.Add(group);
                }

                group.Add(segment);
            }

            var singleEdgeGroups = new List<BackboneGroup>();
            // Single-edge backbones stop acting as hub segments, so their edges can be routed
            // freely. Edges of larger backbones are marked non-hierarchical and keep their routes.
            foreach (var group in uniqueBackbones) {
                if (group.EdgeCount() == 1) {
                    singleEdgeGroups.Add(group);
                    group.SetSegmentsState(false);
                }
                else {
                    group.SetEdgesState(false, data);
                }
            }

            // The second search maps the block's ports and clears them afterwards. Hub use is then
            // restored for the single-edge backbones, while the edges of the other backbones keep
            // their non-hierarchical mark.
            if (!W3.CollectionOps.IsNullOrEmpty(singleEdgeGroups)) {
                data.MapToExistingPorts(block);
                RouteEdges(graph, W3.TimeLimitClock.Start(), edgeCosts);
                data.MapToExistingPorts(null);
                foreach (var group in singleEdgeGroups) {
                    group.SetSegmentsState(true);
                }
            }
        }

        /// <summary>
        /// Self-crossing removal reads the descriptor lookup and the skip filter from the context
        /// under its own keys; both are registered for this call only. The filter skips
        /// non-hierarchical edges, edges with intermediate points, and, when skipLabeledEdges is
        /// set, edges that carry labels.
        /// </summary>
        private void ApplyPostProcessing(LayoutGraph graph, bool skipLabeledEdges)
        {
            var edgeFilter = new PostProcessingFilter();
            edgeFilter.Router = this;
            edgeFilter.SkipLabeledEdges = skipLabeledEdges;
            graph.Context.AddItemData<EdgeRouterEdgeDescriptor>(W3.SelfCrossingRemoval.vW0s, GetEdgeDescriptor, null);
            edgeFilter.RoutingData = GetRoutingData();
            graph.Context.AddItemData<bool>(W3.SelfCrossingRemoval.qW06, edgeFilter.IsSkipped, null);

            new W3.SelfCrossingRemoval(routingData).ApplyLayout(graph);
            graph.Context.Remove<EdgeRouterEdgeDescriptor>(W3.SelfCrossingRemoval.vW0s);
            graph.Context.Remove<bool>(W3.SelfCrossingRemoval.qW06);
        }

        /// <summary>
        /// Starts the path search algorithm to compute the routing.
        /// </summary>
        /// <param name="graph">the graph to start path search on</param>
        /// <param name="start">the start time for the time limits</param>
        /// <param name="edge2Costs">a mapper that receives the cost of each routed edge. May be <c>null</c>.</param>
        private void RouteEdges(LayoutGraph graph, DateTime start, IMapper<Edge, double> edge2Costs = null)
        {
            abortController.Check();
            //test if search is required or if we have a straight line solution
            List<Edge> simpleEdges;
            bool allSimple;
            EdgeRouterEdgeDescriptor simpleDescriptor;
            // Edges that qualify for the fast router are routed first. If all qualify the method
            // ends here; otherwise they are marked non-hierarchical, so the path search treats
            // them as fixed.
            if (FindSimpleEdges(graph, out simpleEdges, out allSimple, out simpleDescriptor)) {
                RouteSimpleEdges(graph, simpleEdges, simpleDescriptor);
                if (allSimple) {
                    return;
                }

                foreach (var edge in simpleEdges) {
                    routingData.SetHierarchicalEdge(edge, false);
                }
            }

            // Endpoints are prepared and multi-side candidates are split at both ends before the
            // partition is built, so the search sees only one side per candidate.
            PrepareEdgeData(graph, routingData);
            SplitMultiSideCandidates(graph, routingData, true);
            SplitMultiSideCandidates(graph, routingData, false);

            var joiningEquivalences = W3.GroupNodePathSearchExtension.nWuw(graph, this, routingData);

            // The partition wraps the reusable decomposition. The partition extensions listen to
            // it until FirePartitionFinished runs near the end of this method.
            partition = CreatePartition(GetDecomposition());
            FirePartitionStarted(partition);

            // The translator data present now is saved, so pipeline mode can put it back, or
            // remove the key, after routing.
            var fixedPorts = graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            var storedPorts = pipelineMode ? zaldaNia.Utils.Mappers.CreateEdgeMapper<W3.EQJ[]>() : null;
            // SplitEdges returns label data that RestoreMinimumSegmentLengths and MergeSplitEdges
            // use later in this method. storedPorts is created only in pipeline mode.
            var edgeLabelDataList = W3.PartialRoutingExtension.SplitEdges(graph, this, routingData, storedPorts);

            var sharedEdgesWithSameSourceAndTarget = W3.MWR5.LWRY(graph, routingData, joiningEquivalences);
            var resolvedNodePortModel = W3.MWR5.lWRO(graph, routingData);

            // A preparation pass runs only when there are shared edges with the same ends, when
            // RyI is false for the port model, or when edges were split for labels. It initializes
            // a path search with its own configuration, runs the two MWR5 steps and links
            // clusters, then cleans up before the main search.
            if (!W3.CollectionOps.IsNullOrEmpty(sharedEdgesWithSameSourceAndTarget) || !resolvedNodePortModel.RyI() ||
                !W3.CollectionOps.IsNullOrEmpty(edgeLabelDataList)) {
                var groupingView = LayoutGraphGrouping.CreateReadOnlyView(graph);
                var preparationConfiguration = new PathSearchConfiguration(graph, groupingView, this);

                preparationConfiguration.SetStartTime(start);

                partition.RWSY(preparationConfiguration);
                pathSearch = GetPathSearch();

                InitializePathSearch(pathSearch);
                pathSearch.Initialize(preparationConfiguration);

                W3.MWR5.zWRr(graph, this, routingData, joiningEquivalences, resolvedNodePortModel,
                    sharedEdgesWithSameSourceAndTarget);
                W3.MWR5.mWRo(graph, groupingView, this, routingData, joiningEquivalences, sharedEdgesWithSameSourceAndTarget);
                routingData.LinkClusters();

                pathSearch.CleanUp();
                partition.pWSR();
            }


            // A fresh map for cell occupancy registrations is stored under SelectionDataKey.
            // RerouteEdges reads and edits it, and the finally block removes it.
            graph.Context.AddData<IMapper<object, List<W3.CellOccupancy.Registration>>>(SelectionDataKey, zaldaNia.Utils.Mappers.CreateMapper<object, List<W3.CellOccupancy.Registration>>());
            var view = LayoutGraphGrouping.CreateReadOnlyView(graph);
            var configuration = new PathSearchConfiguration(graph, view, this);

            configuration.SetStartTime(start);

            // The same partition is configured again, and GetPathSearch returns the engine from
            // the preparation pass or from an earlier call if one exists.
            partition.RWSY(configuration);

            pathSearch = GetPathSearch();

            InitializePathSearch(pathSearch);
            pathSearch.Initialize(configuration);
            costModel = GetCostModel();
            W3.IntermediatePointsExtension.RouteThroughIntermediatePoints(graph, routingData, this);

            // The separate label pass applies only in pipeline mode, with integrated labeling,
            // when translator edge label data exists. Its state is saved here and handed back
            // after the search and octilinear steps.
            var separateLabelPass = pipelineMode && IsIntegratedEdgeLabeling() && graph.Context.GetItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) != null;

            W3.EdgeLabelOrientationSupport labelState = null;
            if (separateLabelPass) {
                labelState = new W3.EdgeLabelOrientationSupport();
                W3.eWDQ.bWDi(configuration, labelState);
            }

            W3.GroupNodePathSearchExtension.TWu9(graph, view, this, routingData, joiningEquivalences, (GetRemainingTime() > TimeSpan.Zero));

            // A comparison stored under EdgeOrderDataKey overrides the default fixed-port order.
            // The edges are sorted before GroupEdges reads them.
            var edgeOrder = graph.Context.GetData(EdgeOrderDataKey) ?? CreateEdgeComparison(graph, configuration);
            graph.SortEdges(edgeOrder);

            try {
                var unlimited = StopDuration == TimeSpan.MaxValue;
                IMapper<Edge, bool> octilinearEdges = null;
                var routedEdgeCount = 0;
                var originalPaths = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<PointD>>();
                // Non-hierarchical edges are not searched. Nearly orthogonal ones are
                // straightened, and their original paths are recorded for RestorePaths. Every
                // other edge is counted, and octilinear edges are collected for the later
                // octilinear stage.
                foreach (var edge in graph.Edges) {
                    if (!routingData.IsHierarchicalEdge(edge)) {
                        OrthogonalizeFixedEdge(edge, originalPaths);
                        continue;
                    }

                    routedEdgeCount++;
                    if (routingData.GetEdgeDescriptor(edge).RoutingStyle == RoutingStyle.Octilinear) {
                        if (octilinearEdges == null) {
                            octilinearEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
                        }

                        octilinearEdges[edge] = true;
                    }
                }

                var searchContext = new PathSearchContext(pathSearch, configuration);
                // Without a limit, each single search gets long.MaxValue. Otherwise each search
                // gets the time per routed edge but at least 100 ms: 2,000 ms for 50 edges gives
                // 40 ms, which is raised to 100.
                if (unlimited) {
                    searchContext.SetPrimaryMark(long.MaxValue);
                }
                else {
                    var timePerEdge = (long) StopDuration.TotalMilliseconds/Math.Max(1, routedEdgeCount);
                    //If the total time is very restricted, still allow for at least 100ms per path search.
                    var timeLimitPerSearch = Math.Max(100L, timePerEdge);
                    searchContext.SetPrimaryMark(timeLimitPerSearch);
                }

                var routingSucceeded = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
                var successfullyCalculatedEdges = new YList<Edge>();
                foreach (var edgeGroup in GroupEdges(graph.Edges, routingData, false)) {
                    abortController.Check();

                    searchContext.SetEdges(edgeGroup);
                    // Each group gets a share of the configuration's remaining time in proportion
                    // to its size among the edges not yet routed successfully. A group of 4 with
                    // 20 such edges and 5,000 ms left gets 1,000 ms, and failed edges keep
                    // counting as remaining.
                    if (unlimited) {
                        searchContext.SetSecondaryMark(long.MaxValue);
                    }
                    else {
                        var remainingEdgeCount = routedEdgeCount - successfullyCalculatedEdges.Count;
                        var ratio = remainingEdgeCount > 0 ? (double) edgeGroup.Count/remainingEdgeCount : 1.0;
                        searchContext.SetSecondaryMark((long) (ratio * configuration.RemainingTime.TotalMilliseconds));
                    }

                    pathSearch.FindPaths(searchContext);
                    var results = searchContext.GetPathSearchResults();

                    // Edges without a result are recorded as failed. Only successful edges feed
                    // the cost model, the rerouting selection and the optional edge2Costs map.
                    foreach (var edge in edgeGroup) {
                        var result = results.nWt1(edge);
                        if (result == null) {
                            routingSucceeded[edge] = false;
                        }
                        else {
                            routingSucceeded[edge] = true;
                            successfullyCalculatedEdges.Add(edge);
                            if (edge2Costs != null) {
                                edge2Costs[edge] = result.Cost;
                            }
                        }
                    }
                }

                abortController.Check();

                // GetCostModel returns the instance created before the search, so the
                // configuration set here applies to that instance. It then works on all successful
                // paths together, unless the list's tRP is zero.
                var model = GetCostModel();
                model.SetConfiguration(configuration);

                if (successfullyCalculatedEdges.tRP != 0) {
                    model.DoRouting(successfullyCalculatedEdges, searchContext.GetPathSearchResults());
                }

                // The reroute ratio is 0.5 for up to 20 edges, and otherwise (n - 20) / n with a
                // floor of 0.1, so 100 edges give 0.8. SelectEdgesToReroute still caps each pass
                // at three edges.
                var rerouteRatio = graph.Edges.Count <= 20 ? 0.5 : Math.Max(0.1, (graph.Edges.Count - 20.0)/graph.Edges.Count);

                // Each of the up to two passes runs only while the layout is not aborted and time
                // remains, and each picks its edges anew from the current routes.
                if (!abortController.Check() && Rerouting && configuration.RemainingTime > TimeSpan.Zero) {
                    RerouteEdges(SelectEdgesToReroute(successfullyCalculatedEdges, routingSucceeded, rerouteRatio, searchContext), searchContext, configuration);

                    if (!abortController.Check() && configuration.RemainingTime > TimeSpan.Zero) {
                        RerouteEdges(SelectEdgesToReroute(successfullyCalculatedEdges, routingSucceeded, rerouteRatio, searchContext), searchContext, configuration);
                    }
                }

                //run an additional step on octilinear edges
                if (octilinearEdges != null) {
                    // The octilinear stage works only on the octilinear edges, with half the
                    // node-to-edge distance and the time left. Minimum segment lengths of split
                    // edges are restored before it starts.
                    routingData.RemapModifiedSplines();
                    var octilinearStage = new OctilinearRoutingStage(null);
                    octilinearStage.MinimumNodeToEdgeDistance = MinimumNodeToEdgeDistance*0.5;
                    octilinearStage.FWvz(routingData.GetHierarchicalEdges());
                    octilinearStage.XWUd(routingData.GetEdgeDescriptors());
                    octilinearStage.qWUL = routingData.GetRouteProcesses();
                    octilinearStage.OWUm = GetRemainingTime();

                    W3.PartialRoutingExtension.RestoreMinimumSegmentLengths(routingData, edgeLabelDataList);
                    // The route-edges data is limited to the octilinear edges while the stage
                    // runs.
                    using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, octilinearEdges)) {
                        octilinearStage.ApplyLayout(graph);
                    }
                }

                if (separateLabelPass) {
                    W3.eWDQ.cWDT(configuration, labelState);
                }

                // Fixed edges get their original paths back before cleanup; only their
                // straightened copies were visible to the search.
                RestorePaths(graph, originalPaths);
                W3.MWR5.bWRb(graph, routingData);

                CleanUpPaths(graph);

                // Labeled edges are left out of self-crossing removal when the separate label pass
                // is active.
                ApplyPostProcessing(graph, separateLabelPass);

                // Split edges are merged back after post-processing, using the label data returned
                // by SplitEdges.
                W3.PartialRoutingExtension.MergeSplitEdges(graph, routingData, edgeLabelDataList);

                // In pipeline mode, the translator data saved at the start is put back, or the key
                // is removed when there was none.
                if (pipelineMode) {
                    if (fixedPorts != null) {
                        graph.Context.AddItemData<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey, fixedPorts);
                    }
                    else {
                        graph.Context.Remove<W3.EQJ[]>(W3.LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
                    }
                }

                FirePartitionFinished(partition);
                pathSearch.CleanUp();
                costModel.Cleanup();
                routingData.UnmapAll();
            }
            finally {
                // Removed even when routing throws, so the registration map never stays in the
                // context after this call.
                graph.Context.Remove<IMapper<object, List<W3.CellOccupancy.Registration>>>(SelectionDataKey);
            }
        }

        private static void RestorePaths(LayoutGraph graph, IMapper<Edge, YList<PointD>> originalPaths)
        {
            //restore edge paths
            foreach (var edge in graph.Edges) {
                // Only edges with a recorded path are touched, and only OrthogonalizeFixedEdge
                // records paths in this map.
                var path = originalPaths[edge];
                if (path != null) {
                    W3.GraphPathHelpers.SetPath(edge, path);
                }
            }
        }

        /// <summary>
        /// Replaces slightly diagonal segments of an almost orthogonal edge by orthogonal segments
        /// and stores the original path.
        /// </summary>
        private static void OrthogonalizeFixedEdge(Edge edge, IMapper<Edge, YList<PointD>> originalPaths)
        {
            // Applies only to paths that fail the strict orthogonality test but pass the loose
            // one. The original points are copied before any change, so RestorePaths can put them
            // back.
            if (!W3.OrthogonalPathHelper.IsOrthogonalPath(edge, EPSILON) && IsRoughlyOrthogonal(edge)) {
                var points = W3.GraphPathHelpers.GetPathList(edge);
                originalPaths[edge] = new YList<PointD>(points);

                for (var cell = points.FirstCell;
                    cell.Next != null;
                    cell = cell.Next) {
                    var point1 = cell.Info;
                    var point2 = cell.Next.Info;
                    // A point pair that is almost, but not exactly, aligned gets a corner point
                    // from GetCornerPoint, which is passed to mRL together with the following
                    // cell.
                    if (!W3.OrthogonalPathHelper.AreAligned(point1, point2, EPSILON) && AreRoughlyAligned(point1, point2)) {
                        var corner = GetCornerPoint(point1, point2);
                        points.mRL(cell.Next, corner);
                    }
                }

                W3.GraphPathHelpers.SetPath(edge, points);
            }
        }

        internal static PointD GetCornerPoint(IPoint first, IPoint second)
        {
            // The corner keeps the first point's X and the second point's Y when the X difference
            // is smaller, and the reverse otherwise. (0,0) and (0.5,10) give (0,10); (0,0) and
            // (10,0.5) give (10,0).
            return Math.Abs(first.X - second.X) < Math.Abs(first.Y - second.Y)
                ? new PointD(first.X, second.Y)
                : new PointD(second.X, first.Y);
        }

        [NotNull]
        private Comparison<Edge> CreateEdgeComparison([NotNull] LayoutGraph graph, [NotNull] PathSearchConfiguration configuration)
        {
            // Used only when no comparison is stored under EdgeOrderDataKey.
            var comparer = new W3.FixedPortEdgeComparer(graph, configuration);
            return comparer.Compare;
        }

        private void CleanUpPaths(LayoutGraph graph)
        {
            // Edges hidden here are kept out of RemoveCollinearBendsStage: fixed edges, self-loops
            // with at most three points and no intermediate points, paths that fold back along one
            // line, and paths that already alternate between horizontal and vertical segments.
            var hider = new LayoutGraphHider(graph);
            var edgesWithIntermediatePoints = new YList<Edge>();
            var originalPaths = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<PointD>>();
            var hasGroups = W3.GraphPathHelpers.HasLayoutGrid(graph);
            foreach (var edge in graph.Edges) {
                if (!routingData.IsHierarchicalEdge(edge)) {
                    hider.Hide(edge);
                    continue;
                }

                var path = W3.GraphPathHelpers.GetPathPoints(edge);
                var intermediatePoints = routingData.GetEdgeDescriptor(edge).IntermediateRoutingPoints;
                var hasIntermediatePoints = intermediatePoints != null && !W3.CollectionUtil.IsEmpty(intermediatePoints);
                if (edge.SelfLoop && !hasIntermediatePoints && W3.GraphPathHelpers.GetCount(path) <= 3) {
                    hider.Hide(edge);
                    continue;
                }

                var sourceBounds = edge.Source.Layout.Bounds;
                var targetBounds = edge.Target.Layout.Bounds;
                PointD[] clippedPath;

                var directGroupContentRouting = routingData.GetEdgeDescriptor(edge).DirectGroupContentEdgeRouting;
                // When a group node at one end overlaps or touches the other end's bounds, the
                // path is clipped at the group bounds before the fold test. Self-loops, direct
                // group content routing, and graphs for which HasLayoutGrid is false use the full
                // path.
                if (!hasGroups || edge.SelfLoop || directGroupContentRouting) {
                    clippedPath = path;
                }
                else {
                    if (graph.IsGroupNode(edge.Source) && W3.RectangleOps.OverlapsOrTouches(sourceBounds, targetBounds)) {
                        clippedPath = W3.LayoutGraphUtil.ClipPath(path, sourceBounds, sourceBounds);
                    }
                    else if (graph.IsGroupNode(edge.Target) && W3.RectangleOps.OverlapsOrTouches(targetBounds, sourceBounds)) {
                        clippedPath = W3.LayoutGraphUtil.ClipPath(path, targetBounds, targetBounds);
                    }
                    else {
                        clippedPath = path;
                    }
                }

                if (IsFoldedStraightPath(clippedPath)) {
                    hider.Hide(edge);
                    continue;
                }

                // The alternation test uses the unclipped path.
                if (IsAlternatingOrthogonalPath(path)) {
                    hider.Hide(edge);
                    continue;
                }

                // The pre-cleanup path of each edge with intermediate points is saved, so it can
                // be restored below.
                if (hasIntermediatePoints) {
                    edgesWithIntermediatePoints.Add(edge);
                    originalPaths[edge] = W3.GraphPathHelpers.GetOriginalPathList(edge);
                }
            }

            new RemoveCollinearBendsStage().ApplyLayout(graph);

            // If removing collinear bends lost an intermediate point, meaning no segment contains
            // it within 1e-8, that edge gets its saved path back.
            foreach (var edge in edgesWithIntermediatePoints) {
                var intermediatePoints = GetEdgeDescriptor(edge).IntermediateRoutingPoints;
                var segments = W3.GraphPathHelpers.GetPathSegments(edge).ToArray();

                foreach (var point in intermediatePoints) {
                    if (!segments.Any(segment => segment.Contains(new PointD(point.X, point.Y), 1e-08))) {
                        W3.GraphPathHelpers.SetPath(edge, originalPaths[edge]);
                        break;
                    }
                }
            }

            hider.UnhideAll();
        }

        private YList<Edge> SelectEdgesToReroute(YList<Edge> edges, IMapper<Edge, bool> routingSucceeded, double ratio,
            PathSearchContext context)
        {
            // A ratio of 1 or more returns the whole list of successful edges unchanged.
            if (ratio >= 1) {
                return edges;
            }

            var graph = context.Configuration.Graph;
            var selectedEdges = new YList<Edge>();
            var marked = graph.CreateEdgeDataMap<bool>();
            var fitness = graph.CreateEdgeDataMap<EdgeFitness>();
            var segments = new YList<IPlaneObject>();
            // Every edge gets a fitness of its current bends minus its estimated minimum bends,
            // and the sweep adds crossings. Only edges that pass IsOctilinearEdge, which includes
            // orthogonal ones, contribute segments to the sweep.
            foreach (var edge in graph.Edges) {
                var edgeFitness = new EdgeFitness();
                edgeFitness.Bends = edge.Bends.Count;
                edgeFitness.MinimumBends = EstimateMinimumBends(edge, context);
                fitness[edge] = edgeFitness;

                //add all routing segments to the sweepline
                if (IsOctilinearEdge(edge, graph)) {
                    foreach (var segment in W3.GraphPathHelpers.GetSegments(W3.GraphPathHelpers.GetPathPoints(edge))) {
                        segments.Add(new EdgeSegment(edge, segment));
                    }
                }
            }

            //compute the intersecting segments
            W3.OverlapSweep.ReportOverlaps(segments, new SegmentIntersectionHandler(this, routingSucceeded, marked, selectedEdges, fitness));

            // Sort edges by decreasing fitness value
            edges.Sort(new Comparison<Edge>((edge1, edge2) =>
                -W3.IEnumerableExtensions.Compare(fitness[edge1].Fitness, fitness[edge2].Fitness)));

            // At most three edges are taken per pass, and fewer for short lists: 10 edges with
            // ratio 0.5 give min(3, 5) = 3, and 2 edges with 0.5 give 1. Edges the sweep has
            // already selected count toward this limit.
            var maxCount = Math.Min(3, (int) Math.Ceiling(edges.Count*ratio));
            foreach (var edge in edges) {
                if (selectedEdges.Count >= maxCount) {
                    break;
                }

                // Edges are sorted by decreasing fitness, so the first edge below 1 ends the
                // selection.
                if (fitness[edge].Fitness < 1) {
                    break;
                }

                // Bus edges that are not backbones may not be routed in separation
                if (IsBusMember(edge)) {
                    continue;
                }

                // Marked edges have already been chosen, either by the sweep or earlier in this
                // loop.
                if (marked[edge]) {
                    continue;
                }


                marked[edge] = true;
                selectedEdges.Add(edge);
            }

            // The fixed seed makes the reroute order differ from the fitness order while staying
            // the same across runs.
            Shuffle(selectedEdges);
            graph.DisposeDataMap(marked);
            graph.DisposeDataMap(fitness);
            return selectedEdges;
        }

        private bool AreCrossingsAllowed(EdgeSegment first, EdgeSegment second)
        {
            // Segments of the same edge, or of edges that map to the same original, may cross each
            // other.
            if (ReferenceEquals(first.Edge, second.Edge)) {
                return true;
            }

            if (routingData.GetOriginal(first.Edge) == routingData.GetOriginal(second.Edge)) {
                // edges are in the same equivalence group, in this case intersections are allowed
                return true;
            }

            return false;
        }

        private bool IsBusMember(Edge edge)
        {
            var bus = routingData.GetBorderedNetwork(edge);
            // Only bus edges that fail the IsResourceFlow check count as members, and these are never
            // selected for rerouting on their own.
            return bus != null && !bus.IsResourceFlow();
        }

        private int EstimateMinimumBends(Edge edge, PathSearchContext context)
        {
            // Builds one interval per port candidate side at each end, using all four sides when
            // an end has no candidates; fixed candidates give a zero-width interval at the port
            // coordinate. The estimate is the smallest ClassifyConnection value over all
            // source-target pairs. If portData is null, both ends use all four sides.
            var portData = context.Configuration.GetPortCandidateInfo(edge);
            var sourceIntervals = new List<OrthogonalInterval>();
            var sourceDirections = new List<Direction>();
            var sourceLayout = edge.Source.Layout;
            var sourceCandidates = portData?.TWqx(true);
            if (sourceCandidates == null || sourceCandidates.Count == 0) {
                sourceIntervals.Add(CreateInterval(PartitionCell.ToSideOfMappedDirection(Direction.Up), sourceLayout));
                sourceDirections.Add(Direction.Up);
                sourceIntervals.Add(CreateInterval(PartitionCell.ToSideOfMappedDirection(Direction.Down), sourceLayout));
                sourceDirections.Add(Direction.Down);
                sourceIntervals.Add(CreateInterval(PartitionCell.ToSideOfMappedDirection(Direction.Right), sourceLayout));
                sourceDirections.Add(Direction.Right);
                sourceIntervals.Add(CreateInterval(PartitionCell.ToSideOfMappedDirection(Direction.Left), sourceLayout));
                sourceDirections.Add(Direction.Left);
            }
            else {
                foreach (var candidate in sourceCandidates) {
                    var direction = ToDirection(candidate.Side);
                    if (!candidate.IsConcrete) {
                        sourceIntervals.Add(CreateInterval(PartitionCell.GetSide(candidate), sourceLayout));
                        sourceDirections.Add(direction);
                    }
                    else {
                        //if the port is fixed, then use a zero-width interval.
                        var location = portData.vWqr(candidate, true);
                        var coordinate = W3.KPz.YOg(direction) ? location.Y : location.X;
                        sourceIntervals.Add(CreateInterval(PartitionCell.GetSide(candidate), sourceLayout, coordinate, coordinate));
                        sourceDirections.Add(direction);
                    }
                }
            }

            var targetIntervals = new List<OrthogonalInterval>();
            var targetDirections = new List<Direction>();
            var targetLayout = edge.Target.Layout;
            var targetCandidates = portData?.TWqx(false);
            if (targetCandidates == null || targetCandidates.Count == 0) {
                targetIntervals.Add(CreateInterval(PartitionCell.ToSide(Direction.Up), targetLayout));
                targetDirections.Add(Direction.Up);
                targetIntervals.Add(CreateInterval(PartitionCell.ToSide(Direction.Down), targetLayout));
                targetDirections.Add(Direction.Down);
                targetIntervals.Add(CreateInterval(PartitionCell.ToSide(Direction.Right), targetLayout));
                targetDirections.Add(Direction.Right);
                targetIntervals.Add(CreateInterval(PartitionCell.ToSide(Direction.Left), targetLayout));
                targetDirections.Add(Direction.Left);
            }
            else {
                foreach (var candidate in targetCandidates) {
                    // Target directions are MO2 of each candidate's side direction, and target
                    // intervals use ToSide rather than ToSideOfMappedDirection.
                    var direction = W3.KPz.MO2(ToDirection(candidate.Side));
                    if (!candidate.IsConcrete) {
                        targetIntervals.Add(CreateInterval(PartitionCell.ToSide(direction), targetLayout));
                        targetDirections.Add(direction);
                    }
                    else {
                        //if the port is fixed, then use a zero-width interval.
                        var location = portData.vWqr(candidate, false);
                        var coordinate = W3.KPz.YOg(direction) ? location.Y : location.X;
                        targetIntervals.Add(CreateInterval(PartitionCell.ToSide(direction), targetLayout, coordinate, coordinate));
                        targetDirections.Add(direction);
                    }
                }
            }

            // Every end has at least one interval, so at least one pair is classified and
            // int.MaxValue is always replaced.
            var minimum = int.MaxValue;
            for (var i = 0; i < sourceIntervals.Count && i < sourceDirections.Count; ++i) {
                var sourceInterval = sourceIntervals[i];
                var sourceDirection = sourceDirections[i];

                for (var j = 0; j < targetIntervals.Count && j < targetDirections.Count; ++j) {
                    var targetInterval = targetIntervals[j];
                    var targetDirection = targetDirections[j];
                    var connectionType = ClassifyConnection(sourceInterval, sourceDirection, targetInterval, targetDirection);
                    minimum = Math.Min(minimum, connectionType);
                }
            }

            return minimum;
        }

        private Direction ToDirection(PortSides side)
        {
            // Any side other than Right, Left and Top, including Any and combined sides, maps to
            // Down.
            switch (side) {
                case PortSides.Right:
                    return Direction.Right;
                case PortSides.Left:
                    return Direction.Left;
                case PortSides.Top:
                    return Direction.Up;
                default:
                    return Direction.Down;
            }
        }

        private OrthogonalInterval CreateInterval(PartitionCell.CellSide side, NodeLayout layout)
        {
            // Left and right sides span the node's Y range, while top and bottom span its X range.
            // A node at (10,20) sized 30 by 40 gives [20, 60] for its right side.
            var vertical = side == PartitionCell.CellSide.Left || side == PartitionCell.CellSide.Right;

            var minimum = vertical ? layout.Y : layout.X;
            var maximum = vertical ? layout.Y + layout.Height : layout.X + layout.Width;

            return CreateInterval(side, layout, minimum, maximum);
        }

        private OrthogonalInterval CreateInterval(PartitionCell.CellSide side, NodeLayout layout, double minimum, double maximum)
        {
            var vertical = side == PartitionCell.CellSide.Left || side == PartitionCell.CellSide.Right;
            double location;
            // The location is the side's fixed coordinate; the right side of that node lies at x =
            // 40.
            if (side == PartitionCell.CellSide.Left) {
                location = layout.X;
            }
            else if (side == PartitionCell.CellSide.Right) {
                location = layout.X + layout.Width;
            }
            else if (side == PartitionCell.CellSide.Top) {
                location = layout.Y;
            }
            else {
                location = layout.Y + layout.Height;
            }

            return new OrthogonalInterval(minimum, maximum, location, vertical);
        }


        /// <summary>
        /// Computes how the path enters its target node assuming that the path touches both intervals.
        /// </summary>
        /// <returns>2 means two separate routes,
        /// 1 == bend only
        /// 0 == common segment,
        /// 3 = a path is placed between source and target
        /// 4 = target node is squeezed between
        /// </returns>
        private int ClassifyConnection(OrthogonalInterval source, Direction sourceDirection, OrthogonalInterval target, Direction targetDirection)
        {
            // For parallel sides, a source facing the target gives 0 when the intervals overlap
            // and the target does not face away. Example: a source side at x 40 moving right and a
            // target side at x 100 with a rightward direction give towardsTarget true and
            // targetAway false. A facing source whose target faces away gives 4 if the target
            // covers it, and 2 otherwise.
            var sourceIncreasing = sourceDirection == Direction.Right || sourceDirection == Direction.Down;
            var targetIncreasing = targetDirection == Direction.Right || targetDirection == Direction.Down;
            if (source.Vertical == target.Vertical) {
                var towardsTarget = sourceIncreasing && source.Location < target.Location || !sourceIncreasing && source.Location > target.Location;
                var targetAway = targetIncreasing && source.Location > target.Location || !targetIncreasing && source.Location < target.Location;
                if (towardsTarget) {
                    if (source.Intersects(target, 0.0)) {
                        if (!targetAway) {
                            return 0;
                        }

                        //source is covered by target
                        if (source.CoveredBy(target)) {
                            return 4;
                        }

                        return 2;
                    }

                    return 2; //no overlap
                }

                //both go away from each other
                if (targetAway || target.CoveredBy(source)) {
                    return 4;
                }

                return 2; //no overlap
            }

            // source and target are orthogonal
            var sourceBeyond = sourceIncreasing && source.Location < target.Maximum || !sourceIncreasing && source.Location > target.Minimum;
            var targetBeyond = targetIncreasing && source.Minimum > target.Location || !targetIncreasing && source.Maximum < target.Location;
            if (sourceBeyond || targetBeyond) {
                return 3; //A path is placed between source and target box
            }

            return 1; //bend
        }

        private W3.EdgeIncludeMode GetIncludeType(Edge edge)
        {
            // Without scope data every edge uses the Path mode; an unknown scope value throws.
            var scope = scopes != null ? scopes[edge] : EdgeRouterScope.Path;
            switch (scope) {
                case EdgeRouterScope.Ignore:
                    return W3.EdgeIncludeMode.yWvf;
                case EdgeRouterScope.Path:
                    return W3.EdgeIncludeMode.LWv0;
                case EdgeRouterScope.PathAsNeeded:
                    return W3.EdgeIncludeMode.XWvI;
                case EdgeRouterScope.SegmentsAsNeeded:
                    return W3.EdgeIncludeMode.qWvZ;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        private static void Shuffle(YList<Edge> edges)
        {
            // The fixed seed 42 gives the same permutation for the same input order in every run.
            var random = new W3.RandomSource(42L);
            var array = edges.ToArray();
            random.HRJ(array);
            edges.Clear();
            for (var i = 0; i < array.Length; i++) {
                edges.Add(array[i]);
            }
        }

        private void ReleasePorts(Edge edge, PathSearchContext context)
        {
            // nWqG receives the edge's current result for both the source and the target end,
            // before RerouteEdges clears that result.
            var result = context.GetPathSearch().GetResult(edge);
            var portData = context.Configuration.GetPortCandidateInfo(edge);
            portData.nWqG(result, true);
            portData.nWqG(result, false);
        }

        private void RerouteEdges(YList<Edge> edges, PathSearchContext context, PathSearchConfiguration configuration)
        {
            var graph = configuration.Graph;
            var results = context.GetPathSearchResults();
            // The context stays marked for the whole rerouting and is unmarked at the end.
            context.SetMarked(true);
            IMapper<object, List<W3.CellOccupancy.Registration>> selections = graph.Context.GetData<IMapper<object, List<W3.CellOccupancy.Registration>>>(SelectionDataKey);

            //make changes visible to the path search context
            foreach (var edge in graph.Edges.Where(edge => results.nWt1(edge) != null)) {
                // cWxV is called on the path of every edge that has a result, before any group is
                // searched again.
                results.GetPath(edge).cWxV();
            }

            var reroutedEdges = new YList<Edge>();

            //compute new paths
            foreach (var edgeGroup in GroupEdges(edges, routingData, true)) {
                IMapper<W3.oWPy, List<W3.CellOccupancy.Registration>> previousSelections = zaldaNia.Utils.Mappers.CreateMapper<W3.oWPy, List<W3.CellOccupancy.Registration>>();

                // Remove all paths
                foreach (var edge in edgeGroup) {
                    var key = context.GetAdjacencyHandler(edge);
                    ReleasePorts(edge, context);
                    context.GetPathSearch().SetResult(context, edge, null);
                    var selection = selections[key];
                    previousSelections[key] = selection;
                    selections[key] = null;
                    for (var i = 0; i < selection.Count; i++) {
                        selection[i].Remove();
                    }
                }

                context.SetEdges(edgeGroup);
                GetPathSearch().FindPaths(context);

                // Check for success and undo the routing if needed.
                var failed = false;
                // A group fails as soon as one of its edges has no new registrations. Its old
                // registrations are then inserted again, and the group is not passed to the cost
                // model.
                foreach (var edge in edgeGroup) {
                    var key = context.GetAdjacencyHandler(edge);
                    if (selections[key] == null) {
                        failed = true;
                        break;
                    }
                }

                if (failed) {
                    // restore old routing
                    foreach (var edge in edgeGroup) {
                        var key = context.GetAdjacencyHandler(edge);
                        var selection = previousSelections[key];
                        selections[key] = selection;
                        for (var i = 0; i < selection.Count; i++) {
                            selection[i].Insert();
                        }
                    }

                    continue;
                }

                reroutedEdges.AddAll(edgeGroup);
            }

            // The cost model works only on groups that were rerouted successfully, together with
            // all current results.
            if (reroutedEdges.tRP != 0) {
                GetCostModel().DoRouting(reroutedEdges, results);
            }

            context.SetMarked(false);
        }

        [CanBeNull]
        internal virtual W3.ObstacleRouterPartition CurrentPartition
        {
            get {
                return partition;
            }
        }

        /// <summary>
        /// Gets or sets the generic labeling algorithm to use.
        /// <p>
        /// Assign <code>null</code> as value, if you do not want to place labels generically.
        /// </p>
        /// </summary>
        [CanBeNull]
        public GenericLabeling GenericLabeling
        {
            get {
                return genericLabeling;
            }
            set {
                // A null value makes ApplyLayoutImpl skip generic placement entirely, even when
                // generic node or edge labeling is selected.
                genericLabeling = value;
            }
        }

        internal void SetPartition(W3.ObstacleRouterPartition value)
        {
            // Replaces the partition that CurrentPartition returns; RouteEdges overwrites it on
            // its next call.
            partition = value;
        }

        private W3.ObstaclePartition GetDecomposition()
        {
            // Created on first use and kept for later RouteEdges calls. ApplyLayoutImpl clears it
            // after a run unless reuseResources is set.
            return decomposition ?? (decomposition = new W3.ObstaclePartition());
        }

        /// <summary>
        /// Sets the edge data of the current run.
        /// </summary>
        internal void SetRoutingData(zaldaNia.Layout.Internal.EdgeRoutingData data)
        {
            // GetEdgeDescriptor reads from the routing data installed here for as long as it is
            // non-null.
            routingData = data;
        }

        internal zaldaNia.Layout.Internal.EdgeRoutingData GetRoutingData()
        {
            return routingData;
        }

        /// <summary>
        /// Gets the path search algorithm instance to use.
        /// A new instance is created if there is none yet.
        /// </summary>
        internal W3.PathSearchEngine GetPathSearch()
        {
            // Created through CreatePathSearch on first use. It is dropped together with the
            // partition and the cost model after a run unless reuseResources is set.
            return pathSearch ?? (pathSearch = CreatePathSearch());
        }

        /// <summary>
        /// Gets the cost model instance to use.
        /// A new instance is created if there is none yet.
        /// </summary>
        private W3.ChannelRoutingImprover GetCostModel()
        {
            return costModel ?? (costModel = CreateCostModel());
        }

        /// <returns>true if node labels are considered.</returns>
        internal bool IsNodeLabelConsidered()
        {
            // Both Consider and Generic count; any other placement value returns false.
            return NodeLabelPlacement == EdgeRouterNodeLabelPlacement.Consider ||
                   NodeLabelPlacement == EdgeRouterNodeLabelPlacement.Generic;
        }

        /// <returns>true if edge labels are considered.</returns>
        internal bool IsEdgeLabelConsidered()
        {
            // Consider, Integrated and Generic all count as considering edge labels.
            return EdgeLabelPlacement == EdgeRouterEdgeLabelPlacement.Consider ||
                   EdgeLabelPlacement == EdgeRouterEdgeLabelPlacement.Integrated ||
                   EdgeLabelPlacement == EdgeRouterEdgeLabelPlacement.Generic;
        }

        /// <returns>true if edge labels are placed during the routing.</returns>
        internal bool IsIntegratedEdgeLabeling()
        {
            // Integrated placement disables the simple-edge shortcut in FindSimpleEdges and drives
            // the label handling in ApplyLayoutImpl, CreatePipeline and RouteEdges.
            return EdgeLabelPlacement == EdgeRouterEdgeLabelPlacement.Integrated;
        }

        /// <returns>true if node labels are placed by the generic labeling.</returns>
        internal bool IsGenericNodeLabeling()
        {
            // Together with IsGenericEdgeLabeling, this decides whether ApplyLayoutImpl runs the
            // GenericLabeling algorithm after routing.
            return NodeLabelPlacement == EdgeRouterNodeLabelPlacement.Generic;
        }

        /// <returns>true if edge labels are placed by the generic labeling.</returns>
        internal bool IsGenericEdgeLabeling()
        {
            return EdgeLabelPlacement == EdgeRouterEdgeLabelPlacement.Generic;
        }

        private static void LogStart(long timeMillis)
        {
        }

        /// <summary>
        /// Maps each adjacency handler key to the cell occupancy registrations of its routed edge.
        /// RouteEdges stores a fresh map here for each call, and RerouteEdges removes and
        /// re-inserts entries.
        /// </summary>
        [NotNull]
        internal static readonly ValueDataKey<IMapper<object, List<W3.CellOccupancy.Registration>>> SelectionDataKey =
            W3.bXdP.WX7v;

        /// <summary>
        /// The data key that associates a routing scope with each edge.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<EdgeRouterScope> ScopeDataKey = W3.bXdP.xX7U;

        /// <summary>
        /// An optional comparison that replaces the default edge order in RouteEdges.
        /// </summary>
        [CanBeNull]
        internal static readonly
            ValueDataKey<Comparison<Edge>> EdgeOrderDataKey =
                W3.bXdP.tX7J;

        /// <summary>
        /// Compares bus edges by how many of their ends are fake group nodes, a count from 0 to 2.
        /// GroupEdges uses it only for networks that have a group node.
        /// </summary>
        private sealed class FrozenEndComparer : IComparer<Edge>
        {
            public int Compare(Edge first, Edge second)
            {
                return W3.IEnumerableExtensions.Compare(CountFrozenEnds(first, data), CountFrozenEnds(second, data));
            }

            /// <param name="edge">the edge to count the frozen ends of</param>
            /// <param name="edgeData">the edge data</param>
            /// <returns>how many end points are frozen.</returns>
            internal int CountFrozenEnds(Edge edge, zaldaNia.Layout.Internal.EdgeRoutingData edgeData)
            {
                var count = 0;
                if (edgeData.IsFakeGroupNode(edge.Source)) {
                    count++;
                }

                if (edgeData.IsFakeGroupNode(edge.Target)) {
                    count++;
                }

                return count;
            }

            private readonly zaldaNia.Layout.Internal.EdgeRoutingData data;

            public FrozenEndComparer(zaldaNia.Layout.Internal.EdgeRoutingData data)
            {
                this.data = data;
            }
        }


        /// <summary>
        /// Holds one routed variant of a bus block: its total cost, the edge paths in TWAz order,
        /// and the computed bus points.
        /// </summary>
        private sealed class RoutingResult
        {
            internal double Cost
            {
                get {
                    return cost;
                }
            }
            private readonly double cost;

            internal List<PointD[]> Paths
            {
                get {
                    return paths;
                }
            }
            private readonly List<PointD[]> paths;

            internal PointD[] BusPoints
            {
                get {
                    return busPoints;
                }
            }
            private readonly PointD[] busPoints;

            internal RoutingResult(double cost, List<PointD[]> paths, PointD[] busPoints)
            {
                this.cost = cost;
                this.paths = paths;
                this.busPoints = busPoints;
            }
        }

        /// <summary>
        /// Collects the segments that share one backbone data object, together with all edges at
        /// their corners. EdgeCount decides whether RerouteBackboneSegments reroutes the group or
        /// freezes it.
        /// </summary>
        private sealed class BackboneGroup
        {
            //segments of the same backbone
            private readonly List<BusEdgeSegment> segments;
            //all the edges in all segments
            private readonly YList<Edge> edges;

            internal int EdgeCount()
            {
                return edges.Count;
            }

            internal void Add(BusEdgeSegment segment)
            {
                segments.Add(segment);
                edges.AddAll(segment.Corner.Edges);
            }

            internal void SetEdgesState(bool state, zaldaNia.Layout.Internal.EdgeRoutingData data)
            {
                foreach (var edge in edges) {
                    data.SetHierarchicalEdge(edge, state);
                }
            }

            internal void SetSegmentsState(bool state)
            {
                foreach (var segment in segments) {
                    segment.setUseAsHubSegment(state);
                }
            }

            internal BackboneGroup()
            {
                segments = new List<BusEdgeSegment>();
                edges = new YList<Edge>();
            }
        }


        private sealed class SegmentIntersectionHandler : W3.OverlapSweep.IOverlapHandler
        {
            /// <summary>
            /// Called by the sweep for each pair of segments whose bounds overlap. Overlaps between
            /// edges that may not cross mark one edge for rerouting, preferring the first. True
            /// intersections raise crossing counts: for both edges when crossing is not allowed,
            /// and for the first edge only when it is, which also selects that edge if it is
            /// eligible.
            /// </summary>
            public void OnOverlap(object first, object second)
            {
                var segment1 = (EdgeSegment) first;
                var segment2 = (EdgeSegment) second;
                if (!router.AreCrossingsAllowed(segment1, segment2)) {
                    // Only pairs that are not one horizontal and one vertical segment get here.
                    // The bounds are enlarged by 1e-6 on every side, so touching segments still
                    // count as overlapping.
                    if (W3.OrthogonalPathHelper.IsHorizontal(segment1.Segment, 1e-06) == W3.OrthogonalPathHelper.IsHorizontal(segment2.Segment, 1e-06) ||
                        W3.OrthogonalPathHelper.IsVertical(segment1.Segment, 1e-06) == W3.OrthogonalPathHelper.IsVertical(segment2.Segment, 1e-06)) {
                        var bounds = segment1.Segment.Bounds;
                        var enlargedBounds = new RectD(bounds.X - 1e-06, bounds.Y - 1e-06, bounds.Width + 2.0*1e-06,
                            bounds.Height + 2.0*1e-06);
                        if (segment2.Segment.Intersects(enlargedBounds)) {
                            // An edge can be selected only if it was routed successfully and is
                            // not a bus member, and only while neither edge of the pair is marked
                            // yet.
                            if (successfulEdges[segment1.Edge] && !router.IsBusMember(segment1.Edge)) {
                                if (!marked[segment1.Edge] && !marked[segment2.Edge]) {
                                    selected.Add(segment1.Edge);
                                    marked[segment1.Edge] = true;
                                }
                            }
                            else if (successfulEdges[segment2.Edge] && !router.IsBusMember(segment2.Edge) && !marked[segment1.Edge] &&
                                     !marked[segment2.Edge]) {
                                selected.Add(segment2.Edge);
                                marked[segment2.Edge] = true;
                            }
                        }
                    }
                }

                // A true intersection is tested with a tolerance of 1e-8, independently of the
                // overlap handling above.
                if (LineSegment.GetIntersection(segment1.Segment, segment2.Segment, 1e-08).HasValue) {
                    if (router.AreCrossingsAllowed(segment1, segment2)) {
                        fitness[segment1.Edge].Crossings++;
                        if (successfulEdges[segment1.Edge] && !router.IsBusMember(segment1.Edge) && !marked[segment1.Edge]) {
                            selected.Add(segment1.Edge);
                            marked[segment1.Edge] = true;
                        }
                    }
                    else {
                        fitness[segment1.Edge].Crossings++;
                        fitness[segment2.Edge].Crossings++;
                    }
                }
            }

            private readonly IMapper<Edge, bool> successfulEdges;
            private readonly IMapper<Edge, bool> marked;
            private readonly YList<Edge> selected;

            private readonly IMapper<Edge, EdgeFitness> fitness;
            private readonly EdgeRouter router;

            public SegmentIntersectionHandler(EdgeRouter router, IMapper<Edge, bool> successfulEdges, IMapper<Edge, bool> marked, YList<Edge> selected,
                IMapper<Edge, EdgeFitness> fitness)
            {
                this.router = router;
                this.successfulEdges = successfulEdges;
                this.marked = marked;
                this.selected = selected;
                this.fitness = fitness;
            }
        }

        private sealed class EdgeFitness
        {
            internal int Bends;
            internal int MinimumBends;

            internal int Crossings;

            /// <summary>
            /// The fitness of this edge.
            /// </summary>
            public int Fitness
            {
                get {
                    // Bends above the estimate, plus crossings: 4 bends, an estimate of 1 and 2
                    // crossings give 5. SelectEdgesToReroute never selects an edge whose fitness
                    // is below 1.
                    return Bends - MinimumBends + Crossings;
                }
            }
        }


        /// <summary>
        /// Wraps one segment of an edge, so the overlap sweep can report it together with the edge
        /// it belongs to.
        /// </summary>
        private sealed class EdgeSegment : IPlaneObject
        {
            public RectD Bounds
            {
                get {
                    return Segment.Bounds;
                }
            }

            internal readonly Edge Edge;
            internal readonly LineSegment Segment;

            internal EdgeSegment(Edge edge, LineSegment segment)
            {
                Edge = edge;
                Segment = segment;
            }
        }

        /// <summary>
        /// Runs Route for the label pipeline. In finally, it puts back the label selections that
        /// CreatePipeline replaced, or removes the keys when there were none before.
        /// </summary>
        private sealed class RoutingAlgorithm : ILayoutAlgorithm
        {
            internal IMapper<NodeLabel, bool> PreviousNodeLabelSelection;
            internal bool RestoreNodeLabelSelection;
            internal IMapper<EdgeLabel, bool> PreviousEdgeLabelSelection;
            internal bool RestoreEdgeLabelSelection;

            public void ApplyLayout(LayoutGraph graph)
            {
                try {
                    router.Route(graph);
                }
                finally {
                    if (RestoreNodeLabelSelection) {
                        if (PreviousNodeLabelSelection != null) {
                            graph.Context.AddItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey, PreviousNodeLabelSelection);
                        }
                        else {
                            graph.Context.Remove<bool>(zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey);
                        }
                    }

                    if (RestoreEdgeLabelSelection) {
                        if (PreviousEdgeLabelSelection != null) {
                            graph.Context.AddItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey, PreviousEdgeLabelSelection);
                        }
                        else {
                            graph.Context.Remove<bool>(zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey);
                        }
                    }
                }
            }

            private readonly EdgeRouter router;

            internal RoutingAlgorithm(EdgeRouter router)
            {
                this.router = router;
            }
        }

        private sealed class PostProcessingFilter
        {
            internal bool IsSkipped(Edge edge)
            {
                // Uses the descriptor from the graph context, not from the routing data, to look
                // up intermediate points.
                if (!RoutingData.IsHierarchicalEdge(edge)) {
                    return true;
                }

                var intermediatePoints = Router.GetMappedEdgeDescriptor(edge).IntermediateRoutingPoints;
                if (intermediatePoints != null && !W3.CollectionUtil.IsEmpty(intermediatePoints)) {
                    return true;
                }

                // SkipLabeledEdges comes from ApplyPostProcessing's flag, which RouteEdges sets to
                // separateLabelPass.
                if (SkipLabeledEdges && edge.Labels.Count > 0) {
                    return true;
                }

                return false;
            }

            public EdgeRouter Router;
            public bool SkipLabeledEdges;

            public zaldaNia.Layout.Internal.EdgeRoutingData RoutingData;
        }


        private sealed class LabelSelection
        {
            internal bool IsEdgeLabelSelected(EdgeLabel edgeLabel)
            {
                // Labels of unaffected edges are always selected. Other edge labels follow the
                // previous selection, and none of them are selected when there was no previous
                // selection.
                if (UnroutedEdgeLabels[edgeLabel]) {
                    return true;
                }

                if (EdgeLabelSelection == null) {
                    return false;
                }

                return EdgeLabelSelection[edgeLabel];
            }

            internal bool IsNodeLabelSelected(NodeLabel nodeLabel)
            {
                // Node labels only follow the previous selection, and none are selected without
                // one.
                if (NodeLabelSelection == null) {
                    return false;
                }

                return NodeLabelSelection[nodeLabel];
            }

            public IMapper<EdgeLabel, bool> UnroutedEdgeLabels;


            public IMapper<EdgeLabel, bool> EdgeLabelSelection;
            public IMapper<NodeLabel, bool> NodeLabelSelection;
        }
    }
}

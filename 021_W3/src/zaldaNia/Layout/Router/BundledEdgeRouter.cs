/*
 * Bundles edges by running the core layout, then treating each remaining edge as a chain of points
 * that is pulled toward similar edges and written back as bends. Self-loops, unbundled edges and
 * edges whose endpoint centers coincide are hidden first. For the rest, ComputeCompatibleEdges
 * fills AdjacencyList with each pair whose combined angle, scale, position and visibility score
 * reaches one minus the bundling strength. Six refinement cycles then move the inner points in
 * StepPositions by spring and attraction forces, and between cycles SubdivideEdges doubles the
 * points and the step size halves. Each chain is then simplified into bends, collinear bends are
 * removed, marked edges are curve-fitted and hidden edges are restored.
 */
using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;
using ListCell = zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge>;
using YList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>;

namespace zaldaNia.Layout.Router {
    /**
     * Layout stage that may be used to visualize {@link EdgeBundling edge bundling}.
     * <p>
     * The run-time of this layout stage depends largely on the complexity of the input graph,
     * on the {@link EdgeBundling#BundlingStrength bundling strength}, and on the
     * {@link EdgeBundling#BundlingQuality bundling quality}.
     * In interactive scenarios, it is often helpful to use the {@link #StopDuration}
     * to reduce the time the component spends constructing the layout.
     * </p>
     */
    public class BundledEdgeRouter: LayoutStageBase {
        /// <summary>
        /// Shared tolerance for coinciding points, the minimum edge length and skipping
        /// zero-distance attraction.
        /// </summary>
        private const double Epsilon = 1e-06;

        private LayoutStopwatch stopWatch;
        /// <summary>
        /// One point chain per edge, with the source at index 0 and the target at the last index.
        /// Only the inner points move, and SubdivideEdges rebuilds the chains between cycles.
        /// </summary>
        private MutablePoint[][] StepPositions;
        /// <summary>
        /// For each edge position, the Index values of the edges found compatible with it. These
        /// are used as rows of StepPositions when attraction is summed.
        /// </summary>
        private int[][] AdjacencyList;
        private readonly EdgeBundling edgeBundling;
        /// <summary>
        /// Milliseconds allowed for bundling. The default of double.MaxValue means no time limit in
        /// practice.
        /// </summary>
        private double stopDurationMillis = double.MaxValue;

        /**
         * Creates a new instance of <code>BundledEdgeRouter</code>.
         * <p>
         * Configures a sensible {@link EdgeBundling#getBundlingStrength() bundling strength} and
         * {@link EdgeBundling#getBundlingQuality() bundling quality}, and configures all edges to
         * be eligible for bundling.
         * </p>
         *
         * @param coreLayout the {LayoutAlgorithm} to invoke before this layout. May be
         *                   <code>null</code>.
         */
        public BundledEdgeRouter([CanBeNull] ILayoutAlgorithm coreLayout = null):base(coreLayout) {
            edgeBundling = new EdgeBundling {
                BundlingStrength = 0.4,
                BundlingQuality = 1,
            };
            // Because the default descriptor is marked bundled, edges without their own descriptor
            // take part.
            EdgeBundling.DefaultBundleDescriptor.Bundled = true;
        }

        /**
        * Gets the maximum allowed duration of the graph bundling.
        */
        public TimeSpan StopDuration {
            get => TimeSpan.FromMilliseconds(stopDurationMillis);

            set {
                // Zero is accepted; in that case the compatibility pass stops before testing any
                // pair and the first force iteration ends the loop.
                if (value.Ticks < 0) {
                    throw new ArgumentException("Negative stop duration: " + value);
                }
                stopDurationMillis = value.TotalMilliseconds;
            }
        }

        /**
        * Gets the  configuration of grouping and bundling edges.
        *
        * @return The  configuration of grouping and bundling edges
        */
        [NotNull]
        public EdgeBundling EdgeBundling => edgeBundling;

        /**
        * Calculates a layout for the given graph.
        *
        * @param graph the input graph; can be modified during layout calculation
        */
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
            ApplyCoreLayout(graph);

            // A zero strength or quality means no bundling, so only the core layout result
            // remains.
            if(EdgeBundling.BundlingStrength == 0 || EdgeBundling.BundlingQuality == 0) {
                return;
            }

            var hiderStage = new LayoutGraphHider(graph);

            var bundles = graph.Context.GetItemData<EdgeBundleDescriptor>(EdgeBundling.EdgeBundleDescriptorDataKey);

            foreach(var edge in graph.Edges) {
                if(edge.SelfLoop) {
                    hiderStage.Hide(edge);
                } else {
                    var b = GetBundleDescriptor(edge, bundles);
                    var source = edge.Source;
                    var target = edge.Target;

                    // A zero-length edge has no direction to compare with other edges, so it is
                    // hidden like an unbundled edge.
                    if(!b.Bundled ||
                    Math.Abs(source.Layout.CenterX - target.Layout.CenterX) < Epsilon
                    && Math.Abs(source.Layout.CenterY - target.Layout.CenterY) < Epsilon) {
                        hiderStage.Hide(edge);
                    }
                }
            }

            var maxIterations = 90d;
            // Step factor for the forces. Quality 1 gives 0.1, which is halved after each cycle to
            // 0.05, 0.025 and so on.
            var c = EdgeBundling.BundlingQuality * 0.1;
            var numberOfSubdivisionPoints = 1;

            var edges = graph.Collect_All_Edges();

            var edgeLengths = new double[edges.Length];
            var sourcePositions = new PointD[edges.Length];
            var targetPositions = new PointD[edges.Length];

            for(var j = 0; j < edges.Length; j++) {
                PointD source = edges[j].Source.Layout.Center;
                sourcePositions[j] = source;
                PointD target = edges[j].Target.Layout.Center;
                targetPositions[j] = target;
                edgeLengths[j] = GetEdgeLength(source, target);
            }

            stopWatch = new LayoutStopwatch();
            var abortController = graph.Context.LayoutAbortController;

            // Must run before the force loop, since the first call with one point allocates
            // StepPositions as straight lines through the midpoints.
            SubdivideEdges(numberOfSubdivisionPoints, sourcePositions, targetPositions);

            // The time budget also covers this pass, so the stopwatch is started just before it.
            ComputeCompatibleEdges(edges, edgeLengths, sourcePositions, targetPositions, abortController);

            var array2 = new double[edges.Length][];
            var array3 = new double[edges.Length][];

            var point = new MutablePoint();

            // Six cycles use 1, 2, 4, 8, 16 and 32 inner points. The iteration count starts at 90
            // and shrinks by about two thirds each cycle; with the factor 0.6666667 the second
            // limit is 60.000003, so 61 passes run.
            for(var it = 0; it < 6; it++) {
                for(var ite = 0; ite < maxIterations; ite++) {
                    // All forces are computed from the current positions before any point moves.
                    // This keeps the result independent of edge order.
                    for(var ea = 0; ea < edges.Length; ea++) {
                        point.SetLocation(0, 0);
                        array2[ea] = new double[numberOfSubdivisionPoints + 1];
                        array3[ea] = new double[numberOfSubdivisionPoints + 1];
                        LayoutEdges(ea, numberOfSubdivisionPoints, c, point, array2, array3, edgeLengths);
                    }

                    for(var i = 0; i < edges.Length; i++) {
                        for(var j3 = 0; j3 < numberOfSubdivisionPoints + 1; j3++) {
                            MutablePoint mutablePaint = StepPositions[i][j3];
                            // Index 0 is forced to zero and the last index is never reached by
                            // this loop, so source and target stay fixed.
                            double a2 = (j3 != 0 && j3 != numberOfSubdivisionPoints + 1) ? array2[i][j3] : 0;
                            double b2 = (j3 != 0 && j3 != numberOfSubdivisionPoints + 1) ? array3[i][j3] : 0;
                            mutablePaint.SetLocation(mutablePaint.X + a2, mutablePaint.Y + b2);
                        }
                    }

                    // The budget and abort request are checked after each full iteration, so
                    // positions are never left half-updated.
                    if(stopWatch.ElapsedMilliseconds() > stopDurationMillis || abortController.Check()) {
                        break;
                    }
                }

                // Repeats the check so a stop inside the inner loop also skips the remaining
                // cycles, keeping the current chains.
                if(stopWatch.ElapsedMilliseconds() > stopDurationMillis || abortController.Check()) {
                    break;
                }

                c /= 2;
                numberOfSubdivisionPoints *= 2;
                maxIterations = 0.6666667*maxIterations;
                // Resamples the current bent chains rather than the straight lines, so each finer
                // cycle continues from the previous shape.
                SubdivideEdges(numberOfSubdivisionPoints, sourcePositions, targetPositions);
            }

            for(int i = 0; i < edges.Length; i++) {
                MutablePoint[] allPoints = StepPositions[i];
                Edge edge = edges[i];

                // simplify points
                List<MutablePoint> pathPoints = SimplifyPath(allPoints, 0, allPoints.Length - 1, 1f);

                var targetPort = edge.Target;
                double targetX = targetPort.Layout.CenterX;
                double targetY = targetPort.Layout.CenterY;

                // The first point is always kept, because any distance is below MaxValue. After
                // that, a point is kept only if it is strictly nearer the target center than every
                // point kept so far. For example, distances 100, 80, 85, 40 and 0 keep 100, 80, 40
                // and 0.
                double minTargetDistance = double.MaxValue;
                edge.ClearBends();
                for(int j = 0; j < pathPoints.Count; j++) {
                    MutablePoint p = pathPoints[j];
                    double d = PointD.Distance(p.X, p.Y, targetX, targetY);
                    if(d < minTargetDistance) {
                        minTargetDistance = d;
                        edge.AddBend(p.X, p.Y, null, RelativePosition.After);
                    }
                }
            }

            // Removes bends that lie on straight stretches, including those left by the monotone
            // filter.
            var removeStage = new RemoveCollinearBendsStage();
            removeStage.ApplyLayout(graph);

            ApplyCurveFitting(graph, bundles);

            // Hidden edges come back only after all bending and fitting, so they keep the routes
            // from the core layout.
            hiderStage.UnhideEdges(hiderStage.HiddenEdges);
        }

        /// <summary>
        /// Only edges whose descriptor asks for Bezier fitting are mapped true. The stage runs only
        /// if at least one edge is marked, with the map registered under RouteEdgesDataKey for the
        /// duration of the using block.
        /// </summary>
        private void ApplyCurveFitting(LayoutGraph graph, IMapper<Edge, EdgeBundleDescriptor> bundles) {
            var curveFittingStage = new CurveFittingStage(null);
            IMapper<Edge, bool> map = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            bool flag = false;
            foreach(var edge in graph.Edges) {
                if (GetBundleDescriptor(edge, bundles).BezierFitting) {
                    map[edge] = true;
                    flag = true;
                }
            }
            if(flag) {
                using (graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, map)) {
                    curveFittingStage.ApplyLayout(graph);
                }
            }
        }

        private void SubdivideEdges(int numberOfSubdivisionPoints, PointD[] sourcePositions, PointD[] targetPositions) {
            // The jagged array is allocated only on the first call. Later calls replace each
            // edge's row.
            if(numberOfSubdivisionPoints == 1) { StepPositions = new MutablePoint[sourcePositions.Length][]; }
            var pathPoints = new List<MutablePoint>();
            for(int j = 0; j < sourcePositions.Length; j++) {
                PointD source = sourcePositions[j];
                PointD target = targetPositions[j];
                if(numberOfSubdivisionPoints == 1) {
                    StepPositions[j] = new MutablePoint[3];
                    StepPositions[j][0] = new MutablePoint(source.X, source.Y);
                    StepPositions[j][1] = new MutablePoint((source.X + target.X) / 2, (source.Y + target.Y) / 2);
                    StepPositions[j][2] = new MutablePoint(target.X, target.Y);
                } else {
                    double l = 0.0;
                    var e = StepPositions[j];

                    // Calculate the total length of the polyline formed by the control points
                    for(int i = 1; i < e.Length; ++i) {
                        l += PointD.Distance(e[i].X, e[i].Y, e[i - 1].X, e[i - 1].Y);
                    }

                    // Calculate the desired distance between two subsequent control points.
                    // If there are n intermediate points, then the curve is split into n + 1 ranges which are - if possible - of equal length
                    var sampleRate = l / (numberOfSubdivisionPoints + 1);
                    var nextCheckpoint = sampleRate;

                    pathPoints.Clear();
                    pathPoints.Add(new MutablePoint(source.X, source.Y));

                    // for each line segment of the polyline...
                    for(int i = 1; i < e.Length; ++i) {
                        MutablePoint e0 = e[i - 1];
                        var x0 = e0.X;
                        var y0 = e0.Y;

                        var mutablePaint = e[i];
                        var lineSegmentLength = PointD.Distance(mutablePaint.X, mutablePaint.Y, x0, y0);

                        if(lineSegmentLength > nextCheckpoint) {
                            // subdivide the line segment further until the rest of the line segment is shorter than sampleRate
                            for(; lineSegmentLength > nextCheckpoint; lineSegmentLength -= nextCheckpoint, nextCheckpoint = sampleRate) {
                                // x0 and y0 advance to the last inserted point while e[i] stays
                                // the segment end, so the ratio is taken over the remaining length
                                // only.
                                var ratio = nextCheckpoint / lineSegmentLength;

                                var newX = x0 + ratio * (e[i].X - x0);
                                var newY = y0 + ratio * (e[i].Y - y0);

                                pathPoints.Add(new MutablePoint(newX, newY));
                                x0 = newX;
                                y0 = newY;
                            }
                        }

                        // correct the remaining distance
                        nextCheckpoint -= lineSegmentLength;
                    }

                    // finally add the endpoint
                    pathPoints.Add(new MutablePoint(target.X, target.Y));
                    StepPositions[j] = CollectionOps.si<MutablePoint>(pathPoints, new MutablePoint[pathPoints.Count]);
                }
            }
        }

        private bool AreCompatible(int i, int j, PointD[] sourcePositions, PointD[] targetPositions, double[] edgeLengths) {
            PointD sourcei = sourcePositions[i];
            PointD targeti = targetPositions[i];
            PointD sourcej = sourcePositions[j];
            PointD targetj = targetPositions[j];

            double li = edgeLengths[i];
            double lj = edgeLengths[j];

            // Each factor lies between 0 and 1, so a higher strength lowers the threshold and
            // links more pairs. At strength 0.4 the product must reach 0.6.
            return AngleCompatibility(sourcei, targeti, sourcej, targetj, li, lj)
                * ScaleCompatibility(li, lj)
                * PositionCompatibility(sourcei, targeti, sourcej, targetj, li, lj)
                * VisibilityCompatibility(sourcei, targeti, sourcej, targetj)
                >= 1 - EdgeBundling.BundlingStrength;
        }

        private double AngleCompatibility(PointD sourcei, PointD targeti, PointD sourcej, PointD targetj, double li, double lj) {
            var ivx = targeti.X - sourcei.X;
            var ivy = targeti.Y - sourcei.Y;

            var jvx = targetj.X - sourcej.X;
            var jvy = targetj.Y - sourcej.Y;

            var num = ivx * jvx + ivy * jvy;
            // Absolute cosine of the angle between the edges: 1 for parallel or opposite edges and
            // 0 for perpendicular ones. The lengths are at least Epsilon, so the division is
            // defined.
            return Math.Abs(num / (li * lj));
        }

        private double ScaleCompatibility(double l1, double l2) {
            var length = 0.5 * (l1 + l2);
            // Equals 2 for equal lengths, giving 1. For lengths 10 and 30 the average is 20, so a
            // = 20/10 + 30/20 = 3.5 and the result is about 0.571.
            var a = length / Math.Min(l1, l2) + Math.Max(l1, l2) / length;
            return 2d / a;
        }

        private double PositionCompatibility(PointD sourcei, PointD targeti, PointD sourcej, PointD targetj, double li, double lj) {
            var center0 = new PointD(0.5 * (sourcei.X + targeti.X), 0.5 * (sourcei.Y + targeti.Y));
            var center1 = new PointD(0.5 * (sourcej.X + targetj.X), 0.5 * (sourcej.Y + targetj.Y));
            var length = 0.5 * (li + lj);
            // Falls as the midpoints separate. With lengths 10 and 30 and midpoints 20 apart, the
            // result is 20/(20+20) = 0.5.
            return length / (length + center0.DistanceTo(center1));
        }

        private double VisibilityCompatibility(PointD sourcei, PointD targeti, PointD sourcej, PointD targetj) {
            // Taking the minimum of both directions makes the score symmetric.
            return Math.Min(Visibility(sourcei, targeti, sourcej, targetj), Visibility(sourcej, targetj, sourcei, targeti));
        }

        private double Visibility(PointD sourcei, PointD targeti, PointD sourcej, PointD targetj) {
            var projectionsource = ProjectOnLine(sourcei, targeti, sourcej);
            var projectiontarget = ProjectOnLine(sourcei, targeti, targetj);
            var center = new PointD(0.5*(projectionsource.X + projectiontarget.X), 0.5*(projectionsource.Y + projectiontarget.Y));
            var intervalcenter = new PointD(0.5*(sourcei.X + targeti.X), 0.5*(sourcei.Y + targeti.Y));
            // Edge j's endpoints are projected onto edge i's line. The score drops as the
            // projected midpoint moves away from i's midpoint. For i from (0,0) to (10,0): j from
            // (2,1) to (8,1) scores 1, and j from (20,1) to (30,1) projects 20 away over length
            // 10, so it clamps to 0.
            return Math.Max(0, 1 - (2*intervalcenter.DistanceTo(center)/projectionsource.DistanceTo(projectiontarget)));
        }

        private PointD ProjectOnLine(PointD a0, PointD a1, PointD b) {
            var a0x = a0.X;
            var a0y = a0.Y;
            var a1x = a1.X;
            var a1y = a1.Y;
            var l = Math.Sqrt((a1x - a0x) * (a1x - a0x) + (a1y - a0y) * (a1y - a0y));
            // r is the dot product of b-a0 with a1-a0 divided by the squared length. It is 0 at a0
            // and 1 at a1, and may fall outside that range for points beyond the segment.
            var r = ((a0y - b.Y) * (a0y - a1y) - (a0x - b.X) * (a1x - a0x)) / (l * l);
            return new PointD(a0x + r * (a1x - a0x), a0y + r * (a1y - a0y));
        }

        private void ComputeCompatibleEdges(Edge[] edges, double[] edgeLengths, PointD[] sourcePositions, PointD[] targetPositions, LayoutAbortController abortController) {
            var compatibleList = new YList[edges.Length];
            AdjacencyList = new int[edges.Length][];
            for(var i = 0; i < edges.Length; i++) {
                compatibleList[i] = new YList();
            }

            // Each unordered pair is tested once and recorded on both sides. Stopping at 80
            // percent of the budget leaves time for the force loop, but edges in later rows then
            // get fewer neighbours.
            for(var i = 0; i < edges.Length - 1; i++) {
                Edge edge1 = edges[i];
                if(stopWatch.ElapsedMilliseconds() > stopDurationMillis * 0.8 || abortController.Check()) {
                    break;
                }
                for(var j = i + 1; j < edges.Length; j++) {
                    if(AreCompatible(i, j, sourcePositions, targetPositions, edgeLengths)) {
                        compatibleList[i].Add(edges[j]);
                        compatibleList[j].Add(edge1);
                    }
                }
            }

            for(var i = 0; i < compatibleList.Length; i++) {
                var list = compatibleList[i];
                if(list != null) {
                    var indices = new int[list.Count];
                    var e = 0;
                    for(ListCell cell = list.FirstCell; cell != null; cell = cell.Next) {
                        indices[e++] = cell.Info.Index;
                    }
                    AdjacencyList[i] = indices;
                }
            }
        }


        private void LayoutEdges(int i, int numberOfSubdivisionPoints, double c, MutablePoint delta, double[][] force_x, double[][] force_y, double[] edgeLengths) {
            // Spring constant scaled down for long edges and fine subdivision. Length 100 with one
            // inner point gives 0.1/200 = 0.0005.
            double kPElapsedQuad = 0.1 / (edgeLengths[i] * (numberOfSubdivisionPoints + 1));
            for(int j = 1; j < numberOfSubdivisionPoints + 1; j++) {
                delta.SetLocation(0, 0);
                // The spring step overwrites delta and the attraction step adds to it, so they
                // must run in this order.
                CalculateSpringForce(i, j, kPElapsedQuad, c, delta);
                CalculateElectrostaticForce(i, j, c, delta);
                force_x[i][j] = delta.X;
                force_y[i][j] = delta.Y;
            }
        }

        private void CalculateSpringForce(int i, int j, double k, double c, MutablePoint delta) {
            MutablePoint point = StepPositions[i][j - 1];
            MutablePoint point2 = StepPositions[i][j];
            MutablePoint point3 = StepPositions[i][j + 1];
            // Sums the vectors to both neighbours, which pulls the point toward their midpoint.
            double num = (point.X - point2.X + (point3.X - point2.X)) * k;
            double num2 = (point.Y - point2.Y + (point3.Y - point2.Y)) * k;
            delta.SetLocation(c * num, c * num2);
        }

        private void CalculateElectrostaticForce(int i, int j, double c, MutablePoint delta) {
            var mutablePaint = StepPositions[i][j];
            double num = 0;
            double num2 = 0;
            for(int k = 0; k < AdjacencyList[i].Length; k++) {
                int num3 = AdjacencyList[i][k];
                if(i != num3) {
                    MutablePoint point3 = StepPositions[num3][j];
                    double num4 = point3.X - mutablePaint.X;
                    double num5 = point3.Y - mutablePaint.Y;
                    // Coinciding points are skipped because their distance would be zero in the
                    // division below.
                    if(Math.Abs(num4) > Epsilon || Math.Abs(num5) > Epsilon) {
                        // Each compatible edge adds a unit vector toward its point with the same
                        // index, so the pull does not grow with distance.
                        double num6 = 1/PointD.Distance(mutablePaint.X, mutablePaint.Y, point3.X, point3.Y);
                        num += num4*num6;
                        num2 += num5*num6;
                    }
                }
            }

            delta.SetLocation(delta.X + c*num, delta.Y + c*num2);
        }

        private static double GetEdgeLength(PointD s, PointD t) {
            // The Epsilon floor keeps the divisions by length in AngleCompatibility and
            // LayoutEdges defined.
            return Math.Max(s.DistanceTo(t), Epsilon);
        }

        private static List<MutablePoint> SimplifyPath(MutablePoint[] points, int first, int last, float minDistance) {
            // collect all points with maximal distance do nearest edge line, recursively
            float maxDist = 0;
            int furthestPointIndex = first;
            var result = new List<MutablePoint>();

            // Finds the interior point furthest from the straight line between the two end points.
            for(int i = furthestPointIndex + 1; i < last; i++) {
                MutablePoint p = points[i];
                var pd = (float) p.ToPointD().DistanceToSegment(points[first].ToPointD(), points[last].ToPointD());
                if(pd > maxDist) {
                    furthestPointIndex = i;
                    maxDist = pd;
                }
            }
            // Beyond the tolerance, both halves are simplified and joined at the shared point,
            // whose copy is dropped once. Otherwise only the two end points remain; for example,
            // (0,0), (5,0.5), (10,0) reduces to (0,0), (10,0).
            if(maxDist > minDistance) {
                var firstPoints = SimplifyPath(points, first, furthestPointIndex, minDistance);
                var lastPoints = SimplifyPath(points, furthestPointIndex, last, minDistance);
                // remove a possible duplicate
                result.AddRange(firstPoints);
                CollectionOps.RemoveLast<MutablePoint>(result);
                result.AddRange(lastPoints);
            } else {
                result.Add(points[first]);
                result.Add(points[last]);
            }

            return result;
        }

        private EdgeBundleDescriptor GetBundleDescriptor(Edge edge, IMapper<Edge, EdgeBundleDescriptor> bundles) {
            // Falls back to the default descriptor when there is no mapper or no entry for the
            // edge.
            return bundles == null || bundles[edge] == null ? EdgeBundling.DefaultBundleDescriptor : bundles[edge];
        }
    }
}

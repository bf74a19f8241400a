using System;
using JalvoTor.Common;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout
{
    /// <summary>
    /// A layout stage that smoothens curvy edges in the layout.
    /// </summary>
    /// <remarks>
    /// Orthogonal edges produced by a preceding layout algorithm (or given by the graph) may contain a large number of almost
    /// collinear bends. To create aesthetically pleasing bend groups without resorting to an almost orthogonal layout style, 
    /// this layout stage replaces such straight sections with approximations by cubic Bézier curves while leaving the edge
    /// paths on the start and end sides untouched.<para/>
    /// This class is constructed with a core layout and <see cref="ApplyLayout(LayoutGraph)">applies</see> the
    /// <see cref="CoreLayout">core layout algorithm</see> and then postprocesses selected edges if they contain enough bends
    /// or are so bumpy that the resulting curve differ too much from the original edge path.<para/>
    /// By default, all edges will be processed whose <see cref="LayoutKeys.RouteEdgesDataKey"/> is set to <c>true</c>.<para/>
    /// This stage allows you to reduce the number of control points of the given graph while preserving the shape. This is
    /// useful for files that were generated with a high number of control points. In such cases this layout stage can reduce
    /// the file size and reduce the memory consumption when calculating a graph layout.
    /// </remarks>
    public class CurveFittingStage : LayoutStageBase
    {
        /// <summary>
        /// Shared scratch arrays used only by EvaluateDeCasteljau, and only for curves whose degree
        /// + 1 is above 4; static, so concurrent calls with such curves would share them.
        /// </summary>
        private static readonly double[] buffer1 = new double[4];
        private static readonly double[] buffer2 = new double[4];

        /// <summary>
        /// The <see cref="DataProvider">data key</see> used by default to look up whether an edge should be
        /// considered when mapping edges to new bend locations.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<bool> DefaultAffectedEdgesDataKey = W3.LayoutDataKeys.CurveFittingDefaultAffectedEdgesDataKey;
        /// <summary>
        /// Distance bound for the fit; must be non-negative. The square of this value also decides
        /// whether reparameterizing is tried before splitting.
        /// </summary>
        private double _maximumError = 4.0;
        /// <summary>
        /// Places the two inner control points of a straight cubic at this fraction from each end.
        /// With 0.33 and ends (0,0) and (30,0), they land at (9.9,0) and (20.1,0).
        /// </summary>
        private double _ratio = 0.33;
        /// <summary>
        /// Collects the fitted points across the recursive CurveFitCore calls. It is reset by each
        /// CurveFit call, so one instance must not fit two paths at the same time.
        /// </summary>
        private YList<PointD> _points;

        /// <summary>
        /// Initializes a new instance of CurveFittingStage
        /// </summary>
        /// <param name="coreLayout">
        /// The actual core layout algorithm to be used in this CurveFittingStage.
        /// If it is null, CurveFittingStage assumes that the graph was already layouted by an external algorithm
        /// and just postprocesses the edges.
        /// </param>
        public CurveFittingStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
            : base(coreLayout)
        {
        }

        /// <summary>
        /// Gets or sets the maximum allowed distance that each bend location may be off its original location.
        /// </summary>
        /// <remarks>
        /// Depending on the routing style, high values may introduce visual glitches (i.e. introduce small edge sections
        /// that leave the orthogonal routing style). The default value is <c>4.0</c>.
        /// </remarks>
        public double MaximumError
        {
            get => _maximumError;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Maximum allowed error may not be negative.");
                }

                _maximumError = value;
            }
        }

        /// <summary>
        /// Gets or sets the ratio in which the control points of the additional cubic segment should fall between its start
        /// and end bend. 
        /// </summary>
        /// <remarks>
        /// The default value is <c>0.33</c>, which results in a situation where all 4 bends fall on an orthogonal and evenly
        /// spaced shape.
        /// </remarks>
        public double StraightControlPointRatio
        {
            get => _ratio;
            set
            {
                // The upper limit of 0.5 keeps the first inner point from passing the second. At
                // 0.5 both points coincide at the midpoint.
                if (value < 0.0 || value > 0.5)
                {
                    throw new ArgumentException("Ratio must be within [0.0, 0.5]");
                }

                _ratio = value;
            }
        }

        /// <inheritdoc />
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // The core layout runs first, so the curves are fitted to the paths it produces.
            // Without a core layout, the existing paths are used as they are.
            if (CoreLayout != null)
            {
                ApplyCoreLayout(graph);
            }

            // If no mapper is registered, every edge is processed.
            IMapper<Edge, bool> affectedEdges = graph.Context.GetItemData(LayoutKeys.RouteEdgesDataKey);
            foreach (var edge in graph.Edges)
            {
                // 1) get the current bends of the graph
                if (affectedEdges == null || affectedEdges[edge])
                {
                    var bends = LayoutGraphHelper.GetPath(edge);
                    // A path of only source and target has no bends to smooth.
                    if (bends.Count > 2)
                    {
                        // A self loop with a single bend is left as is, since there is no curve to
                        // fit through one point.
                        if (!edge.SelfLoop || bends.Count != 3)
                        {
                            // Duplicates are removed first. Coincident neighbours would give
                            // zero-length tangents and chords in the fit below.
                            RemoveSequentialDuplicates(bends);

                            var pointSequences = SplitIntoAlmostCollinearSegments(bends);

                            //now calculate a new spline for every cell
                            var newBends = new YList<PointD>();
                            foreach (var collinearSegment in pointSequences)
                            {
                                var path = collinearSegment.Segment;
                                // Adjacent segments share their boundary point, so the previous
                                // segment's last point is dropped to avoid listing it twice.
                                if (newBends.Count != 0)
                                {
                                    newBends.RemoveCell(newBends.LastCell);
                                }

                                if (collinearSegment.IsAlmostStraight)
                                {
                                    newBends.AddAll(CalculatePathIndependentOfBends(path));
                                }
                                else
                                {
                                    YList<PointD> bendList = CurveFit(path);
                                    PostProcessFittedCurve(bendList);
                                    newBends.AddAll(bendList);
                                }
                            }

                            // finally assign the path back to the graph
                            LayoutGraphHelper.SetPath(edge, newBends);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calculate a cubic spline that is equidistant from each control point
        /// </summary>
        [NotNull]
        private YList<PointD> CurveFit([NotNull] PointD[] path)
        {
            _points = new YList<PointD>();
            int first = 0;
            int last = path.Length - 1;
            // Both tangents point into the path: the left one from d[1] toward d[0] is negated by
            // how Vector2D is built, and the right one points from d[last-1] to d[last].
            // CurveFitCore relies on this orientation.
            CurveFitCore(path, first, last, ComputeLeftTangent(path, first), ComputeRightTangent(path, last));
            return _points;
        }

        /// <summary>
        /// This is a recursive fit of one cubic over d[first..last]. If the error stays at or above
        /// MaximumError, it splits at the worst point and recurses on both halves, which share the
        /// split point.
        /// </summary>
        private void CurveFitCore([NotNull] PointD[] d, int first, int last, [NotNull] Vector2D tHat1, [NotNull] Vector2D tHat2)
        {
            // With only two points, least squares is underdetermined, so the handles are placed at
            // one third of the chord along the tangents. For a chord of 30 the handles are 10
            // long.
            if (last - first + 1 == 2)
            {
                double dist = PointD.Distance(d[last], d[first]) / 3.0;
                PointD[] bezCurve = new PointD[4];
                bezCurve[0] = d[first];
                bezCurve[3] = d[last];
                bezCurve[1] = new PointD(bezCurve[0].X + tHat1.GetX() * dist, bezCurve[0].Y + tHat1.GetY() * dist);
                bezCurve[2] = new PointD(bezCurve[3].X + tHat2.GetX() * dist, bezCurve[3].Y + tHat2.GetY() * dist);
                AddPointsToResult(bezCurve);
                return;
            }

            double[] u = ChordLengthParameterize(d, first, last);
            PointD[] bezCurve2 = GenerateBezier(d, first, last, u, tHat1, tHat2);
            double[] maxError = ComputeMaxError(d, first, last, u, bezCurve2);

            if (maxError[0] < _maximumError)
            {
                AddPointsToResult(bezCurve2);
                return;
            }

            // Reparameterizing is only worthwhile when the error is moderate, below MaximumError
            // squared. Larger errors go straight to splitting. With the default of 4, the bounds
            // are 4 and 16.
            if (maxError[0] < _maximumError * _maximumError)
            {
                for (int i = 0; i < 5; i++)
                {
                    Reparameterize(d, first, last, u, bezCurve2);
                    bezCurve2 = GenerateBezier(d, first, last, u, tHat1, tHat2);
                    maxError = ComputeMaxError(d, first, last, u, bezCurve2);

                    if (maxError[0] < _maximumError)
                    {
                        AddPointsToResult(bezCurve2);
                        return;
                    }
                }
            }

            // The split index comes from ComputeMaxError and always lies strictly inside (first,
            // last) when there are at least three points, so both halves shrink and
            // ComputeCenterTangent can read its two neighbours.
            int splitPoint = (int)maxError[1];
            var tHatCenter = ComputeCenterTangent(d, splitPoint);
            CurveFitCore(d, first, splitPoint, tHat1, tHatCenter);
            // The right half needs the tangent pointing the other way at the shared point.
            tHatCenter.Scale(-1.0);
            CurveFitCore(d, splitPoint, last, tHatCenter, tHat2);
        }

        private void AddPointsToResult(PointD[] bezCurve)
        {
            if (_points == null)
            {
                _points = new YList<PointD>();
            }

            for (int i = 0; i < bezCurve.Length; i++)
            {
                // The first point of every curve after the first equals the previous curve's end,
                // so it is skipped to keep the point list free of repeats.
                if (_points.Count == 0 || i != 0)
                {
                    _points.Add(bezCurve[i]);
                }
            }
        }

        /// <summary>
        /// Examine control points on a directed line: if at least 3 consequent point seem to be on one line, make 2nd 
        /// and 3rd points to be at the third of the segment, so that initial point is smoothed
        /// </summary>
        /// <param name="list">the list of control points of a directed (start to end) line</param>
        private void PostProcessFittedCurve([NotNull] YList<PointD> list)
        {
            ListCell<PointD> cell = list.FirstCell;
            while (cell != null)
            {
                // Steps through the list one cubic at a time (start, two handles, end); any
                // trailing points that do not form a full group are left untouched.
                if (cell.Next == null || cell.Next.Next == null || cell.Next.Next.Next == null)
                {
                    break;
                }

                PointD s = cell.Info;
                PointD t1 = cell.Next.Info;
                PointD t2 = cell.Next.Next.Info;
                PointD e = cell.Next.Next.Next.Info;

                if (GeometryUtilities.AreCollinear(s, t1, t2) && GeometryUtilities.AreCollinear(s, t1, e))
                {
                    cell.Next.Info = new PointD(s.X + (e.X - s.X) * _ratio, s.Y + (e.Y - s.Y) * _ratio);
                    cell.Next.Next.Info = new PointD(s.X + (e.X - s.X) * (1.0 - _ratio), s.Y + (e.Y - s.Y) * (1.0 - _ratio));
                }

                // Advances to the end point of this cubic, which is also the start of the next
                // one.
                cell = cell.Next.Next.Next;
            }
        }

        [NotNull]
        private YList<PointD> CalculatePathIndependentOfBends([NotNull] PointD[] controlPoints)
        {
            YList<PointD> bendList = new YList<PointD>();
            var source = controlPoints[0];
            var target = controlPoints[controlPoints.Length - 1];

            var newControlPoint1 = new PointD(source.X + (target.X - source.X) * _ratio, source.Y + (target.Y - source.Y) * _ratio);
            var newControlPoint2 = new PointD(source.X + (target.X - source.X) * (1.0 - _ratio), source.Y + (target.Y - source.Y) * (1.0 - _ratio));
            bendList.Add(source);
            bendList.Add(newControlPoint1);
            bendList.Add(newControlPoint2);
            bendList.Add(target);
            return bendList;
        }

        [NotNull]
        private YList<SplineData> SplitIntoAlmostCollinearSegments([NotNull] YList<PointD> pointList)
        {
            YList<SplineData> result = new YList<SplineData>();
            PointD[] controlPoints = new PointD[pointList.Count];
            int i = 0;
            foreach (PointD p in pointList)
            {
                controlPoints[i] = p;
                i++;
            }

            int arraySize = controlPoints.Length;

            bool inBumpySegment = false;
            int bumpySegmentStart = 0;
            // Checks windows of four consecutive points. A window counts as straight only when p2
            // and p3 both lie on the line through p0 and p1.
            for (int idx = 0; idx < arraySize - 3; idx++)
            {
                var p0 = controlPoints[idx];
                var p1 = controlPoints[idx + 1];
                var p2 = controlPoints[idx + 2];
                var p3 = controlPoints[idx + 3];
                if (GeometryUtilities.AreCollinear(p0, p1, p2) && GeometryUtilities.AreCollinear(p0, p1, p3))
                {
                    if (inBumpySegment)
                    {
                        // The bumpy run ends at idx + 1, overlapping the straight run by the point
                        // it hands over.
                        result.Add(CopySubArray(controlPoints, bumpySegmentStart, idx + 1, false));
                        inBumpySegment = false;
                    }

                    //We are at a straight segment
                    //Check if the segment stays collinear for very long
                    int segmentStart = idx;
                    int segmentEnd = idx + 3;
                    for (var i1 = idx + 4; i1 < controlPoints.Length; i1++)
                    {
                        PointD next = controlPoints[i1];
                        if (!GeometryUtilities.AreCollinear(p0, p1, next))
                        {
                            segmentEnd = i1 - 1;
                            break;
                        }
                    }

                    // The straight segment's own endpoints are trimmed by one on each side, so the
                    // neighbouring curves keep those bends.
                    result.Add(CopySubArray(controlPoints, segmentStart + 1, segmentEnd - 1, true));

                    idx = segmentEnd - 1;
                    if (idx >= arraySize - 3)
                    {
                        // The remaining tail is too short for another window, so it is emitted as
                        // a bumpy piece.
                        result.Add(CopySubArray(controlPoints, idx, arraySize - 1, false));
                        break;
                    }

                    //The next iteration starts at segmentEnd - 1, so compensate the loop increment
                    idx--;
                }
                else
                {
                    if (!inBumpySegment)
                    {
                        inBumpySegment = true;
                        bumpySegmentStart = idx;
                    }
                }
            }

            // If no window was straight, the whole path becomes one bumpy segment.
            if (result.Count == 0)
            {
                result.Add(new SplineData(controlPoints, false));
            }
            else
            {
                if (inBumpySegment)
                {
                    result.Add(CopySubArray(controlPoints, bumpySegmentStart, arraySize - 1, false));
                }
            }

            return result;
        }

        [NotNull]
        private static Vector2D ComputeRightTangent([NotNull] PointD[] d, int last)
        {
            Vector2D result = new Vector2D(d[last - 1], d[last]);
            result.Normalize();
            return result;
        }

        [NotNull]
        private static Vector2D ComputeLeftTangent([NotNull] PointD[] d, int first)
        {
            Vector2D result = new Vector2D(d[first + 1], d[first]);
            result.Normalize();
            return result;
        }

        [NotNull]
        private static Vector2D ComputeCenterTangent([NotNull] PointD[] d, int center)
        {
            // The tangent at the split point follows the chord from d[center+1] to d[center-1];
            // its length does not matter, since it is normalized.
            Vector2D v1 = new Vector2D((d[center - 1].X - d[center + 1].X) / 2.0, (d[center - 1].Y - d[center + 1].Y) / 2.0);
            v1.Normalize();
            return v1;
        }

        private static void Reparameterize([NotNull] PointD[] d, int first, int last, [NotNull] double[] u, [NotNull] PointD[] bezCurve)
        {
            for (int i = first; i <= last; i++)
            {
                // Clamping keeps each parameter in [0,1], because a Newton step can overshoot past
                // the curve's ends.
                u[i - first] = ClampD(NewtonRaphsonRootFind(bezCurve, d[i], u[i - first]));
            }
        }

        private static double ClampD(double value, double min = 0, double max = 1)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// One Newton step that minimizes the distance from point to Q(u), using Q' and Q'' derived
        /// from the control points.
        /// </summary>
        private static double NewtonRaphsonRootFind([NotNull] PointD[] q, PointD point, double u)
        {
            //Generate control vertices for Q'
            PointD[] qPrime = new PointD[3];
            qPrime[0] = new PointD((q[1].X - q[0].X) * 3.0, (q[1].Y - q[0].Y) * 3.0);
            qPrime[1] = new PointD((q[2].X - q[1].X) * 3.0, (q[2].Y - q[1].Y) * 3.0);
            qPrime[2] = new PointD((q[3].X - q[2].X) * 3.0, (q[3].Y - q[2].Y) * 3.0);

            //Generate control vertices for Q''
            PointD[] qBis = new PointD[]
            {
                new PointD((qPrime[1].X - qPrime[0].X) * 2.0, (qPrime[1].Y - qPrime[0].Y) * 2.0),
                new PointD((qPrime[2].X - qPrime[1].X) * 2.0, (qPrime[2].Y - qPrime[1].Y) * 2.0)
            };

            PointD qPrimeU = EvaluateDeCasteljau(qPrime, u);
            PointD qBisU = EvaluateDeCasteljau(qBis, u);
            PointD qu = EvaluateDeCasteljau(q, u);
            double numerator = (qu.X - point.X) * qPrimeU.X + (qu.Y - point.Y) * qPrimeU.Y;
            double denominator = qPrimeU.X * qPrimeU.X + qPrimeU.Y * qPrimeU.Y + (qu.X - point.X) * qBisU.X + (qu.Y - point.Y) * qBisU.Y;
            if (denominator == 0.0)
            {
                return u;
            }

            // A negative second derivative term would send the step uphill, so a small fixed step
            // is substituted: +0.01/0.98 moves u back, and -0.3/0.98 moves it forward.
            if (denominator < 0)
            {
                denominator = 0.98;
                numerator = numerator > 0 ? 0.01 : -0.3;
            }

            return u - numerator / denominator;
        }

        [NotNull]
        private static double[] ComputeMaxError([NotNull] PointD[] d, int first, int last, [NotNull] double[] u, [NotNull] PointD[] bezCurve)
        {
            // This default split is only kept when no interior point exists. The >= below ensures
            // any interior point replaces it, even one with zero error.
            int splitPoint = (last - first + 1) / 2;
            double maxDist = 0.0;

            for (int i = first + 1; i < last; i++)
            {
                PointD p = EvaluateDeCasteljau(bezCurve, u[i - first]);
                double dist = PointD.Distance(p, d[i]);
                if (dist >= maxDist)
                {
                    maxDist = dist;
                    splitPoint = i;
                }
            }

            return new double[] { maxDist, splitPoint };
        }

        [NotNull]
        private static PointD EvaluateDeCasteljau([NotNull] PointD[] v, double t)
        {
            int degree = v.Length - 1;
            // Curves with at most 4 control points get fresh arrays on every call; only larger
            // ones use the shared static buffers.
            var buf1 = degree + 1 > buffer1.Length ? buffer1 : new double[degree + 1];
            var buf2 = degree + 1 > buffer2.Length ? buffer2 : new double[degree + 1];

            for (int i = 0; i <= degree; i++)
            {
                buf1[i] = v[i].X;
                buf2[i] = v[i].Y;
            }

            double t1 = 1.0 - t;

            for (int level = 1; level <= degree; level++)
            {
                for (int i = 0; i <= degree - level; i++)
                {
                    buf1[i] = t1 * buf1[i] + t * buf1[i + 1];
                    buf2[i] = t1 * buf2[i] + t * buf2[i + 1];
                }
            }

            return new PointD(buf1[0], buf2[0]);
        }

        [NotNull]
        private static PointD[] GenerateBezier([NotNull] PointD[] d, int first, int last, [NotNull] double[] u, [NotNull] Vector2D tHat1, [NotNull] Vector2D tHat2)
        {
            PointD[] bezCurve = new PointD[4];
            bezCurve[0] = d[first];
            bezCurve[3] = d[last];

            //C and X matrices to calculate the error
            double[][] c = { new double[2], new double[2] };
            double[] x = new double[2];
            // These are the least-squares normal equations for the two handle lengths alpha0 and
            // alpha1 along the fixed end tangents. Note that the B0..B3 names here are in reverse
            // Bernstein order.
            for (int i = 0; i < last - first + 1; i++)
            {
                double b0 = EvaluateB0(u[i]);
                double b1 = EvaluateB1(u[i]);
                double b2 = EvaluateB2(u[i]);
                double b3 = EvaluateB3(u[i]);
                double dxTangent = tHat1.GetX() * b2;
                double dyTangent = tHat1.GetY() * b2;
                double xTangent = tHat2.GetX() * b1;
                double yTangent = tHat2.GetY() * b1;
                c[0][0] += DotProduct(dxTangent, dyTangent, dxTangent, dyTangent);
                c[1][1] += DotProduct(xTangent, yTangent, xTangent, yTangent);
                c[0][1] += DotProduct(dxTangent, dyTangent, xTangent, yTangent);
                c[1][0] = c[0][1];

                PointD v = new PointD(d[first + i].X - (d[last].X * (b0 + b1) + d[first].X * (b2 + b3)), d[first + i].Y - (d[last].Y * (b0 + b1) + d[first].Y * (b2 + b3)));
                x[0] += DotProduct(dxTangent, dyTangent, v.X, v.Y);
                x[1] += DotProduct(xTangent, yTangent, v.X, v.Y);
            }

            double alpha0 = 0.0;
            double alpha1 = 0.0;
            double detC0C1 = c[0][0] * c[1][1] - c[1][0] * c[0][1];
            // A singular system is solved with equal handle lengths taken from whichever row sum
            // is non-zero. If both are zero, the alphas stay 0 and the fallback below is used.
            if (detC0C1 != 0.0)
            {
                double detC0X = c[0][0] * x[1] - c[1][0] * x[0];
                double detXC1 = x[0] * c[1][1] - x[1] * c[0][1];
                alpha0 = detXC1 / detC0C1;
                alpha1 = detC0X / detC0C1;
            }
            else
            {
                double a11 = c[0][0] + c[0][1];
                if (a11 != 0)
                {
                    alpha1 = alpha0 = x[0] / a11;
                }
                else
                {
                    double a21 = c[1][0] + c[1][1];
                    if (a21 != 0)
                    {
                        alpha1 = alpha0 = x[1] / a21;
                    }
                }
            }

            // Handles that are tiny, negative, or that reach past the far end would loop the
            // curve, so one third of the chord is used instead.
            bool areInvalidTangentHandles = alpha0 < 1e-6 || alpha1 < 1e-6;
            if (!areInvalidTangentHandles)
            {
                bezCurve[1] = new PointD(bezCurve[0].X + tHat1.GetX() * alpha0, bezCurve[0].Y + tHat1.GetY() * alpha0);
                bezCurve[2] = new PointD(bezCurve[3].X + tHat2.GetX() * alpha1, bezCurve[3].Y + tHat2.GetY() * alpha1);
                areInvalidTangentHandles = PointD.Distance(bezCurve[0], bezCurve[1]) > PointD.Distance(bezCurve[3], bezCurve[1]) || PointD.Distance(bezCurve[3], bezCurve[2]) > PointD.Distance(bezCurve[0], bezCurve[2]);
            }

            if (areInvalidTangentHandles)
            {
                var distance = PointD.Distance(d[first], d[last]) / 3.0;

                bezCurve[1] = new PointD(bezCurve[0].X + tHat1.GetX() * distance, bezCurve[0].Y + tHat1.GetY() * distance);
                bezCurve[2] = new PointD(bezCurve[3].X + tHat2.GetX() * distance, bezCurve[3].Y + tHat2.GetY() * distance);
            }

            return bezCurve;
        }

        [NotNull]
        private static double[] ChordLengthParameterize([NotNull] PointD[] d, int first, int last)
        {
            double[] result = new double[last - first + 1];
            result[0] = 0;

            for (int i = first + 1; i <= last; i++)
            {
                result[i - first] = result[i - first - 1] + PointD.Distance(d[i], d[i - 1]);
            }

            double totalLength = result[last - first];

            // A zero-length run of coincident points leaves every parameter at 0 instead of
            // dividing by zero.
            if (totalLength > 0)
            {
                for (int i = first + 1; i <= last; i++)
                {
                    result[i - first] /= totalLength;
                }
            }

            return result;
        }

        private static double DotProduct(double x1, double y1, double x2, double y2)
        {
            return x1 * x2 + y1 * y2;
        }

        /// <summary>
        /// Removes duplicate points from the point list.
        /// </summary>
        private static void RemoveSequentialDuplicates([NotNull] YList<PointD> bendPoints)
        {
            // With at most source and target present, there are no bends to dedupe.
            if (bendPoints.Count <= 2)
            {
                return;
            }

            // Source and target are set aside so they always stay on the path; only inner bends
            // are removed when within 1.0 of a kept neighbour.
            var source = bendPoints.FirstCell;
            var target = bendPoints.LastCell;
            bendPoints.RemoveCell(source);
            bendPoints.RemoveCell(target);

            //remove the duplicates
            var handle = bendPoints.FirstCell;
            var refPoint = handle.Info;
            for (var cell = handle.Next; cell != null; cell = cell.Next)
            {
                var nextPoint = cell.Info;
                // Each point is compared with the last point kept, not the previous raw point, so
                // a chain of small steps collapses to its first point.
                if (PointD.Distance(refPoint, nextPoint) < 1.0)
                {
                    bendPoints.RemoveCell(cell);
                }
                else
                {
                    refPoint = nextPoint;
                }
            }

            //Check also the source and target bends
            ListCell<PointD> firstCell = bendPoints.FirstCell;
            ListCell<PointD> lastCell = bendPoints.LastCell;
            // An inner bend closer than 1.0 to the source or target is dropped instead of the
            // endpoint.
            if (PointD.Distance(firstCell.Info, source.Info) < 1.0)
            {
                bendPoints.RemoveCell(firstCell);
            }

            // With a single inner bend left, firstCell may already be removed, so the target check
            // is skipped.
            if (firstCell != lastCell)
            {
                if (PointD.Distance(lastCell.Info, target.Info) < 1.0)
                {
                    bendPoints.RemoveCell(lastCell);
                }
            }

            // The removed endpoint cells are put back, restoring source first and target last.
            bendPoints.AddFirstCell(source);
            bendPoints.AddLastCell(target);
        }

        /// <summary>
        /// Computes the third cubic bezier coefficient.
        /// </summary>
        private static double EvaluateB2(double t)
        {
            return 3.0 * t * (1.0 - t) * (1.0 - t);
        }

        /// <summary>
        /// Computes the second cubic bezier coefficient.
        /// </summary>
        private static double EvaluateB1(double t)
        {
            return 3.0 * t * t * (1.0 - t);
        }

        /// <summary>
        /// Computes the fourth cubic bezier coefficient.
        /// </summary>
        private static double EvaluateB3(double t)
        {
            return (1.0 - t) * (1.0 - t) * (1.0 - t);
        }

        /// <summary>
        /// Computes the first cubic bezier coefficient.
        /// </summary>
        private static double EvaluateB0(double t)
        {
            return t * t * t;
        }

        [NotNull]
        private static SplineData CopySubArray([NotNull] PointD[] data, int from, int to, bool isAlmostStraight)
        {
            PointD[] result = new PointD[to - from + 1];
            int j = 0;
            for (int i = from; i <= to; i++)
            {
                result[j] = data[i];
                j++;
            }

            return new SplineData(result, isAlmostStraight);
        }

        private sealed class SplineData
        {
            internal readonly PointD[] Segment;
            internal readonly bool IsAlmostStraight;

            public SplineData([NotNull] PointD[] path, bool isAlmostStraight)
            {
                Segment = path;
                this.IsAlmostStraight = isAlmostStraight;
            }
        }
    }
}

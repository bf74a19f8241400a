/*
 * Routes the self-loops of one node as bend paths around its four sides, either with right angles
 * or with diagonal cuts at the corners. j7bH collects the self-loops from the given edges into
 * pooled LoopRecord entries. Each entry gets a source side, a target side and a signed loop type
 * from o7bb, and the entries then go to RouteSelfLoops. That method seeds one
 * SelfLoopSegmentPlacer per side with the side's border line and lets AssignSegments register
 * every loop segment together with the distance it needs. It then runs each placer and turns the
 * placed distances into bends through CreateOrthogonalPath or CreateOctilinearPath. Per-edge
 * settings come from data keys on the graph context, with the constructor values as fallbacks, and
 * Q7ag has to be called before any loop is routed because routing reads layoutContext without a
 * null check.
 */
using System;

namespace W3 {
    /// <summary>
    /// Sides are the numbers 0 to 3. GetPortLocation puts side 0 beyond layout.Y, side 1 beyond
    /// layout.X + Width, side 2 beyond layout.Y + Height and side 3 beyond layout.X. So (side + 1)
    /// &amp; 3 is the next side in that order, (side - 1) &amp; 3 the previous one and (side + 2)
    /// &amp; 3 the one across. Port offsets are relative to the node center, as layout.X + Width *
    /// 0.5 + offset.X in the path builders shows. All routing state lives in instance fields, so
    /// one instance handles one node's loops at a time.
    /// </summary>
    internal sealed class D7bn {
        /// <summary>
        /// Entry i is overwritten for the i-th self-loop found in a call, and the pool only grows.
        /// Entries past the current count still hold records of an earlier node, and no routing
        /// loop reads past count.
        /// </summary>
        private readonly System.Collections.Generic.IList<LoopRecord> infoPool;
        /// <summary>
        /// Array copy of infoPool that the routing loops index by position. RouteSelfLoops regrows
        /// it to the pool size before copying into it, and only its first count entries belong to
        /// the node being routed.
        /// </summary>
        private LoopRecord[] infoArray;
        /// <summary>
        /// Used when the graph context has no A7aY data. It is also one of the three values whose
        /// maximum gives the default node distance in GetNodeDistance.
        /// </summary>
        private readonly double defaultFirstSegmentLength;
        /// <summary>
        /// Used when the graph context has no t7a1 data. The constructor always sets it equal to
        /// the first segment length.
        /// </summary>
        private readonly double defaultLastSegmentLength;
        /// <summary>
        /// Gap between loop segments used when the graph context has no i7al data. It also takes
        /// part in the node distance fallback.
        /// </summary>
        private readonly double defaultEdgeDistance;
        /// <summary>
        /// Set by Q7ag. RouteSelfLoops asks it for the node context, and GetLabelSize hands it to
        /// the label handler, both without a null check.
        /// </summary>
        private zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext layoutContext;
        /// <summary>
        /// Set by G7a7 and used only to transform the node descriptor's grid reference.
        /// </summary>
        private zaldaNia.Layout.LayoutOrientation layoutOrientation;
        /// <summary>
        /// Set by B7aX and used, like layoutOrientation, only for the grid reference transform.
        /// </summary>
        private zaldaNia.Layout.MirroredOrientations mirroredOrientations;
        /// <summary>
        /// Set by q7ay and passed to HierarchicalSelfLoopRouter.R7aZ for each loop that has no
        /// prepared record.
        /// </summary>
        private bool useSketch;

        /// <summary>
        /// Both the pool and the array start with room for 60 records, so nodes with up to 60
        /// self-loops need no regrowth. segmentLength is stored as both the first and the last
        /// segment fallback. Example: segment length 15 and edge distance 10 give a default node
        /// distance of max(10, 15) = 15.
        /// </summary>
        public D7bn(double segmentLength, double edgeDistance) {
            infoPool = new System.Collections.Generic.List<LoopRecord>(60);
            infoArray = new LoopRecord[60];
            defaultEdgeDistance = edgeDistance;
            defaultFirstSegmentLength = defaultLastSegmentLength = segmentLength;
        }

        /// <summary>
        /// Fills one pooled record per self-loop found in edges and routes all of them in a single
        /// RouteSelfLoops call. Edges that are not self-loops are skipped, and nothing is changed
        /// when none is found. A non-null entry in edge2EdgeInfo supplies the sides and loop type
        /// as they are. Otherwise the sides come from the candidate mappers and the loop type is
        /// computed here. hints and useSketch only influence the flag that decides whether the
        /// loop's existing path is examined.
        /// </summary>
        internal void j7bH(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node node, System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate> sourceCandidates, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.LayoutPortCandidate> targetCandidates, zaldaNia.Layout.BorderLine[] borders, HierarchicalEdgeLabelHandler labelSizer, GridPortSupport support, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Hierarchical.IncrementalEdgeHint> hints, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, LoopRecord> edge2EdgeInfo) {
            // Number of self-loops stored so far; it is also the pool index of the next record to
            // fill.
            int count = 0;
            foreach (var edge in edges) {
                // Other edges in the sequence are ignored completely, so the caller may pass all
                // edges of the node.
                if (edge.SelfLoop) {
                    LoopRecord info;
                    // Reuses the record already at this index when there is one, so repeated calls
                    // only allocate when a node has more loops than any earlier node.
                    if (infoPool.Count > count) {
                        info = infoPool[count];
                    } else {
                        info = new LoopRecord();
                        infoPool.Add(info);
                    }

                    // Every field read later is rewritten below, so no value from the record's
                    // earlier use carries over.
                    info.oycN = edge;
                    
                    LoopRecord candidatedInfo;
                    // The assignment inside the condition reads the mapper once. A mapper that
                    // returns null for this edge falls through to computing the values here,
                    // exactly as if no mapper had been given.
                    if(edge2EdgeInfo != null && (candidatedInfo = edge2EdgeInfo[edge]) != null) {
                        // Copies the four prepared values, including the loop type, so o7bb is
                        // never called for such an edge.
                        info.wycL = candidatedInfo.wycL;
                        info.Hycm = candidatedInfo.Hycm;
                        info.jycA = candidatedInfo.jycA;
                        info.uycE = candidatedInfo.uycE;
                    } else {
                        // With no source mapper the source side is 3, and with no target mapper
                        // the target side is 0. These same numbers are also handed to M7gq.g77K
                        // along with the candidate. With both mappers missing, the base index (4 +
                        // 0 - 3) & 3 is 1.
                        info.wycL = sourceCandidates == null ? 3 : M7gq.g77K(sourceCandidates[edge], 3);
                        info.Hycm = targetCandidates == null ? 0 : M7gq.g77K(targetCandidates[edge], 0);
                        // The result is stored in jycA and later reaches o7bb as skipGeometry.
                        // There, true means the loop type comes from the side difference alone,
                        // without looking at the edge's current path.
                        info.jycA = HierarchicalSelfLoopRouter.R7aZ(edge, useSketch, hints);
                        // ComputeLoopType reads oycN, wycL, Hycm and jycA from the record, so this
                        // line has to stay after the three assignments above it.
                        info.uycE = ComputeLoopType(info, graph);
                    }

                    // Only counted edges are routed, so a record is only claimed once the edge has
                    // turned out to be a self-loop.
                    count++;
                }
            }

            // RouteSelfLoops moves the node location and the borders back and forth, so it is only
            // entered when at least one loop needs routing.
            if (count > 0) {
                RouteSelfLoops(graph, node, count, borders, labelSizer, support);
            }
        }

        /// <summary>
        /// Passes a record's edge, sides and flag to o7bb and returns its loop type unchanged.
        /// </summary>
        private static int ComputeLoopType(LoopRecord info, zaldaNia.Layout.Graph.LayoutGraph graph) {
            return o7bb(info.oycN, info.wycL, info.Hycm, info.jycA, graph);
        }

        /// <summary>
        /// Returns the signed loop type. The base index counts side steps from sourceSide to
        /// targetSide: 0 for the same side, 2 for opposite sides, and 1 or 3 for neighbours. Unless
        /// skipGeometry is set, the edge's current path is clipped to the source node's box and
        /// used as a polygon. Whether that polygon holds the node center, or for opposite sides a
        /// side midpoint, decides the sign. A same-side loop whose polygon holds the center becomes
        /// 4 or -4. Any other side value yields -1 for same-side loops or the plain index.
        /// </summary>
        internal static int o7bb(zaldaNia.Layout.Graph.Edge edge, int sourceSide, int targetSide, bool skipGeometry, zaldaNia.Layout.Graph.LayoutGraph graph) {
            // Binary & binds looser than + and -, so this is ((4 + targetSide - sourceSide) & 3).
            // Example: source 1 and target 0 give (4 - 1) & 3 = 3, and source 0 and target 2 give
            // 6 & 3 = 2.
            var index = 4 + targetSide - sourceSide & 3;
            // With the flag set, only 0, 1, 2 or 3 can come out, never a negative type or ±4.
            if(skipGeometry) {
                return index;
            }
            // The box of the edge's source node is taken through HierarchicalSelfLoopRouter, not
            // the node passed to j7bH.
            var sourceBox = HierarchicalSelfLoopRouter.c79y(edge.Source, graph);
            var bounds = HierarchicalSelfLoopRouter.F797(sourceBox);
            // The path from S795 is clipped against the same bounds at both ends. The points that
            // remain form the polygon that IsInside tests against.
            var points = LayoutGeometry.ClipPathToBoxes(HierarchicalSelfLoopRouter.S795(edge, graph), bounds, bounds);
            // IsInside begins by reading polygon[Length - 1], so an empty clip cannot be tested,
            // and the plain index is returned instead.
            if (points.Length == 0) {
                return index;
            }

            // The center of the clipped box is the test point for same-side and neighbouring-side
            // loops.
            var center = new zaldaNia.Geometry.PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height * 0.5);
            switch (index) {
            // Same-side loop. If the polygon holds the center, the result is ±4, with the sign
            // chosen by where the first and last clipped points lie along the side; otherwise the
            // result is 0.
            case 0:
                if (IsInside(center, points, sourceSide)) {
                    var firstPoint = points[0];
                    var lastPoint = points[points.Length - 1];
                    // Sides 0 and 1 return 4 when the first point has the larger coordinate, and
                    // sides 2 and 3 invert that comparison. Example: first X 30 and last X 10 give
                    // 4 on side 0 and -4 on side 2.
                    switch (sourceSide) {
                        case 0:
                            return firstPoint.X > lastPoint.X ? 4 : -4;
                        case 1:
                            return firstPoint.Y > lastPoint.Y ? 4 : -4;
                        case 2:
                            return firstPoint.X > lastPoint.X ? -4 : 4;
                        case 3:
                            return firstPoint.Y > lastPoint.Y ? -4 : 4;
                        default:
                            // Reached only for a source side outside 0 to 3.
                            return -1;
                    }
                }

                return 0;
            // Target one step after the source: 1 when the center lies outside the polygon, -1
            // when the polygon holds it.
            case 1:
                if (IsInside(center, points, sourceSide)) {
                    return -1;
                }

                return 1;
            // Opposite sides. The center is not the test point here; the midpoint of the side
            // before the source side is tested instead. Example: source 1 uses the midpoint of the
            // side 0 edge, (X + Width / 2, Y).
            case 2: {
                zaldaNia.Geometry.PointD firstNonPortPoint;
                switch (sourceSide) {
                    case 1:
                        firstNonPortPoint = new zaldaNia.Geometry.PointD(bounds.X + bounds.Width * 0.5, bounds.Y);
                        break;
                    case 2:
                        firstNonPortPoint = new zaldaNia.Geometry.PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height * 0.5);
                        break;
                    case 3:
                        firstNonPortPoint = new zaldaNia.Geometry.PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height);
                        break;
                    // Source side 0 and any value outside 1 to 3 use the midpoint of the side 3
                    // edge, (X, Y + Height / 2).
                    default:
                        firstNonPortPoint = new zaldaNia.Geometry.PointD(bounds.X, bounds.Y + bounds.Height * 0.5);
                        break;
                }

                // The ray is cast toward that same previous side, (sourceSide - 1) & 3, so source
                // 0 casts in direction 3. The result is 2 when the midpoint lies outside, -2 when
                // it lies inside.
                return !IsInside(firstNonPortPoint, points, sourceSide - 1 & 3) ? 2 : -2;
            }
            // Target one step before the source: 3 when the center lies outside, -3 when it lies
            // inside.
            case 3: {
                if (IsInside(center, points, sourceSide)) {
                    return -3;
                }

                return 3;
            }
            // Never reached for the masked index, which is always 0 to 3.
            default:
                return index;
            }
        }

        /// <summary>
        /// Even-odd ray test. It casts a ray from point in the given direction and counts the
        /// polygon edges the ray crosses; an odd count means inside. The directions are 0 toward
        /// smaller Y, 1 toward larger X, 2 toward larger Y and 3 toward smaller X. The polygon is
        /// closed by starting with the edge from the last point to the first. It needs at least one
        /// point. A direction outside 0 to 3 counts nothing and returns false.
        /// </summary>
        private static bool IsInside(zaldaNia.Geometry.PointD point, zaldaNia.Geometry.PointD[] polygon, int direction) {
			int intersections = 0;
			// Starting from the last point makes the first tested edge the closing one from the
			// last point back to the first.
			zaldaNia.Geometry.PointD pOld = polygon[polygon.Length - 1];
			foreach(var pNew in polygon) {
				// The segment's line is built for every edge, even when the straddle test below
				// skips it.
				var segment = new Line(pOld.X, pOld.Y, pNew.X, pNew.Y);
				double x1 = pOld.X, y1 = pOld.Y, x2 = pNew.X, y2 = pNew.Y, x4 = point.X, y4 = point.Y;
				switch(direction) {
					case 0:
						// An edge counts only when point.X lies in (min X, max X] of the edge. The
						// half-open range lets a vertex shared by two edges count once, and
						// vertical edges never qualify, so the intersection below never involves
						// two vertical lines.
						if(x1 < x2 && x1 < x4 && x2 >= x4 || (x1 > x2 && x1 >= x4 && x2 < x4)) {
							// Vertical line through the point; the crossing counts only when it
							// lies at smaller Y than the point, which is the ray's side.
							var l = new Line(point, 0, -1);
							var p = Line.Intersect(segment, l);
							if(p != null && y4 > p.Value.Y) intersections++;
						}
						break;
					case 1:
						// Same idea along Y, but with the range [min Y, max Y). Horizontal edges
						// never qualify.
						if(y1 > y2 && y1 > y4 && y2 <= y4 || (y1 < y2 && y1 <= y4 && y2 > y4)) {
							// Horizontal line through the point; only crossings at larger X than
							// the point count.
							var l = new Line(point, 1, 0);
							var p = Line.Intersect(segment, l);
							if(p != null && x4 < p.Value.X) intersections++;
						}
						break;
					case 2:
						// X range [min X, max X); only crossings below the point, at larger Y,
						// count.
						if(x1 > x2 && x1 > x4 && x2 <= x4 || (x1 < x2 && x1 <= x4 && x2 > x4)) {
							var l = new Line(point, 0, 1);
							var p = Line.Intersect(segment, l);
							if(p != null && y4 < p.Value.Y) intersections++;
						}
						break;
					case 3:
						// Y range (min Y, max Y]; only crossings at smaller X than the point
						// count.
						if(y1 < y2 && y1 < y4 && y2 >= y4 || (y1 > y2 && y1 >= y4 && y2 < y4)) {
							var l = new Line(point, -1, 0);
							var p = Line.Intersect(segment, l);
							if(p != null && x4 > p.Value.X) intersections++;
						}
						break;
				}

				// Advances the edge so that the next iteration tests the segment from this point
				// to the next one.
				pOld = pNew;
			}

            // Example: a ray from inside a rectangle crosses one edge, so the count is 1 and the
            // point is inside. A ray from outside that passes through the rectangle crosses two
            // edges, which gives false.
            return intersections % 2 != 0;
        }

        /// <summary>
        /// Infinite line stored as xFactor * x + yFactor * y + constant = 0. Non-vertical lines are
        /// normalised to yFactor -1, so xFactor is the slope and constant the Y intercept. Vertical
        /// lines use 1, 0 and -x. Example: (0,0) to (2,2) gives slope 1, intercept 0, so the
        /// factors are 1, -1, 0.
        /// </summary>
        private sealed class Line {
            private readonly double xFactor;
            private readonly double yFactor;
            private readonly double constant;

            /// <summary>
            /// Line through p1 in the direction (dx, dy). IsInside passes unit axis directions to
            /// get the vertical or horizontal ray line.
            /// </summary>
            internal Line([zaldaNia.Annotations.NotNull] zaldaNia.Geometry.PointD p1, double dx, double dy)
                : this(p1.X, p1.Y, p1.X + dx, p1.Y + dy) {
            }

            internal Line(double x1, double y1, double x2, double y2) {
                // X values closer than 0.00001 count as vertical, which keeps the slope below from
                // dividing by a near-zero run.
                if (AreEqual(x1, x2)) {
                    xFactor = 1;
                    yFactor = 0;
                    constant = -x1;
                } else {
                    // Rewrites y = slope * x + intercept as slope * x - y + intercept = 0.
                    yFactor = -1;
                    var slope = (y2 - y1) / (x2 - x1);
                    var intercept = y1 - x1 * slope;
                    xFactor = slope;
                    constant = intercept;
                }
            }

            /// <summary>
            /// Solves the two line equations for their common point. Two horizontal lines (both
            /// xFactor zero) and two vertical lines (both yFactor zero) give null. When l2 is
            /// vertical the pair is swapped so that l2 is the non-vertical one. Worked: the
            /// vertical line x = 1 (1, 0, -1) and y = x (1, -1, 0) swap. Then firstConstant is 1,
            /// the denominator is -1 - 1 * 0 = -1, y = (-0 - 1 * 1) / -1 = 1 and x = (1 - 1 * 0) /
            /// 1 = 1, which gives (1, 1).
            /// </summary>
            [zaldaNia.Annotations.CanBeNull]
            public static zaldaNia.Geometry.PointD? Intersect([zaldaNia.Annotations.NotNull] Line l1, [zaldaNia.Annotations.NotNull] Line l2) {
                if (IsZero(l1.xFactor) && IsZero(l2.xFactor)) {
                    return null;
                }

                if (IsZero(l1.yFactor) && IsZero(l2.yFactor)) {
                    return null;
                }

                // After the swap, only l1 can be vertical. The final branch then runs only for a
                // horizontal l1, and the checks above guarantee that l2.xFactor is not zero there.
                if (IsZero(l2.yFactor)) {
                    var l = l1;
                    l1 = l2;
                    l2 = l;
                }

                var firstX = l1.xFactor;
                var firstY = l1.yFactor;
                // Rewrites l1 as firstX * x + firstY * y = firstConstant.
                var firstConstant = -l1.constant;
                if (!IsZero(firstX)) {
                    // Substitutes x = (firstConstant - firstY * y) / firstX into l2 and solves for
                    // y. Since l2 is non-vertical here, its yFactor is -1.
                    var denominator = l2.yFactor - l2.xFactor / firstX * firstY;
                    var intersectionY = (-l2.constant - l2.xFactor / firstX * firstConstant) / denominator;
                    // x follows back from l1 once y is known.
                    return new zaldaNia.Geometry.PointD((firstConstant - intersectionY * firstY) / firstX, intersectionY);
                }

                // l1 is horizontal: y comes straight from l1, and x from l2's equation with that
                // y.
                var y = firstConstant / firstY;
                return new zaldaNia.Geometry.PointD((l2.constant + l2.yFactor * y) / -l2.xFactor, y);
            }

            private static bool IsZero(double value) {
                // Fixed absolute tolerance of 0.00001, the same for any coordinate scale.
                return Math.Abs(value) < 0.00001;
            }

            private static bool AreEqual(double first, double second) {
                // Same tolerance as IsZero; the Line constructor uses it to decide whether a line
                // is vertical.
                return Math.Abs(first - second) < 0.00001;
            }
        }

        /// <summary>
        /// Per-node distance read by GetNodeDistance. Each bordered side's placer gets this value
        /// plus the node's inset on that side through O7it.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.NodeDataKey<double> B7aA = bXdP.sX2Q;

        /// <summary>
        /// Per-edge flag read by IsOctilinear. True selects CreateOctilinearPath and non-zero
        /// corner sizes in AssignSegments.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<bool> X7aE = bXdP.qX2S;

        /// <summary>
        /// Per-edge minimum diagonal length read by GetMinimumOctilinearSegmentLength, with 0 when
        /// absent.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<double> L7a3 = bXdP.qX2i;

        /// <summary>
        /// Per-edge length of the first segment outside the source port, read by
        /// GetFirstSegmentLength.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<double> A7aY = bXdP.mX2o;

        /// <summary>
        /// Per-edge length of the last segment before the target port, read by
        /// GetLastSegmentLength.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<double> t7a1 = bXdP.yX2G;

        /// <summary>
        /// Per-edge spacing read by GetEdgeDistance and passed to the placers for every segment.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<double> i7al = bXdP.MX2r;

        /// <summary>
        /// Per-edge thickness read by GetEdgeThickness, 1 when absent. It widens the minimum
        /// octilinear length.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<double> o7au = bXdP.vX2D;

        /// <summary>
        /// Divides the minimum diagonal length to get cornerShift, the axis-parallel share of a 45
        /// degree cut.
        /// </summary>
        private static readonly double SquareRootOfTwo = Math.Sqrt(2d);

        /// <summary>
        /// Mutable pooled state of one self-loop. oycN is the edge, wycL the source side and Hycm
        /// the target side. jycA is the flag o7bb receives as skipGeometry, and uycE is the signed
        /// loop type that the routing switches branch on.
        /// </summary>
        internal sealed class LoopRecord {
            internal zaldaNia.Layout.Graph.Edge oycN;
            internal int wycL;
            internal int Hycm;
            internal bool jycA;
            internal int uycE;
            internal zaldaNia.Layout.LayoutPortCandidate xyc3;
            internal zaldaNia.Layout.LayoutPortCandidate hycY;
        }

        /// <summary>
        /// Identifies a loop's segment inside one side's placer. Equality uses the edge and
        /// isSource. A loop therefore registers once per side under (edge, false), and only ±4
        /// loops, whose two ends lie on the same side, add (edge, true) for the source end there.
        /// </summary>
        private class SegmentKey {
            private readonly zaldaNia.Layout.Graph.Edge edge;
            private readonly bool isSource;

            /// <summary>
            /// The single-argument form equals the target-end key (edge, false), so the plain key
            /// and a ±4 loop's target key coincide by design.
            /// </summary>
            public SegmentKey(zaldaNia.Layout.Graph.Edge edge)
                : this(edge, false) {
            }

            public SegmentKey(zaldaNia.Layout.Graph.Edge edge, bool isSource) {
                this.edge = edge;
                this.isSource = isSource;
            }

            /// <summary>
            /// Reference equality short-circuits; the GetType check keeps keys of differing runtime
            /// types unequal even when their fields match.
            /// </summary>
            public override bool Equals(object obj) {
                if (this == obj) {
                    return true;
                }

                if (obj == null || GetType() != obj.GetType()) {
                    return false;
                }

                var other = (SegmentKey)obj;
                // Two keys for the same edge but different ends compare unequal, which keeps both
                // ends of a ±4 loop separate inside one placer.
                return isSource == other.isSource && edge.Equals(other.edge);
            }

            /// <summary>
            /// Combines the same two fields Equals compares, so equal keys always hash alike.
            /// </summary>
            public override int GetHashCode() {
                return System.HashCode.Combine(edge, isSource);
            }
        }

        /// <summary>
        /// Must be set before j7bH routes any loop, since RouteSelfLoops calls
        /// layoutContext.GetNodeContext without checking for null.
        /// </summary>
        internal void Q7ag(zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
            layoutContext = context;
        }

        /// <summary>
        /// Stored only for GetTransformedGridReference, which both the border transform and the
        /// path anchor call.
        /// </summary>
        internal void G7a7(zaldaNia.Layout.LayoutOrientation orientation) {
            layoutOrientation = orientation;
        }

        /// <summary>
        /// Stored only for the same grid reference transform as the layout orientation.
        /// </summary>
        internal void B7aX(zaldaNia.Layout.MirroredOrientations orientations) {
            mirroredOrientations = orientations;
        }

        /// <summary>
        /// Read by j7bH through R7aZ. It changes the flag only for loops computed here, not for
        /// prepared records.
        /// </summary>
        internal void q7ay(bool value) {
            useSketch = value;
        }

        /// <summary>
        /// Routes the first count records of infoArray around node. The steps run in this order.
        /// The pool is copied, and the borders are shifted by the offset that PlacePortAtOrigin
        /// returns. One placer per side is seeded with its border in local coordinates, and every
        /// loop segment is registered. Each placer is run, and the bends for each loop are written.
        /// Finally the node and the borders are moved back by the offset. Bends are computed in the
        /// shifted frame and translated by (-offsetX, -offsetY) as they are added.
        /// </summary>
        private void RouteSelfLoops(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node node, int count, zaldaNia.Layout.BorderLine[] borders, HierarchicalEdgeLabelHandler labelSizer, GridPortSupport support) {
            // Grows the array only when the pool has outgrown it; List.CopyTo throws when the
            // target array is shorter than the list.
            if (infoArray.Length < infoPool.Count) {
                infoArray = new LoopRecord[infoPool.Count];
            }

            // Copies the whole pool, including stale entries past count, which none of the loops
            // below reads.
            infoPool.CopyTo(infoArray, 0);
            var layout = node.Layout;
            // Falls back to the largest of the three constructor distances when no B7aA data
            // exists.
            var nodeDistance = GetNodeDistance(graph, node);
            var context = layoutContext.GetNodeContext(node);
            // insets.Value is read only for sides that have a border line, so the port constraint
            // must have a value whenever borders are passed.
            var insets = context.PortConstraint;
            // The returned point is used for the border shift here and, with its sign reversed,
            // for bends and node location at the end.
            var pointD = support.PlacePortAtOrigin(node, graph, context);
            var offsetX = pointD.X;
            var offsetY = pointD.Y;
            // Borders 0 and 2 add X to their positions and Y to their values; borders 1 and 3 do
            // it the other way round, so each border's position axis runs along its own side. The
            // same offsets are subtracted again after routing.
            if (borders != null) {
                if (borders[0] != null) {
                    borders[0].AddPositionOffset(offsetX);
                    borders[0].AddValueOffset(offsetY);
                }

                if (borders[1] != null) {
                    borders[1].AddPositionOffset(offsetY);
                    borders[1].AddValueOffset(offsetX);
                }

                if (borders[2] != null) {
                    borders[2].AddPositionOffset(offsetX);
                    borders[2].AddValueOffset(offsetY);
                }

                if (borders[3] != null) {
                    borders[3].AddPositionOffset(offsetY);
                    borders[3].AddValueOffset(offsetX);
                }
            }

            // One placer per side, indexed by side number. Every later lookup, such as
            // placers[sourceSide], relies on that indexing.
            var placers = new SelfLoopSegmentPlacer[4];
            // Each side gets a fresh placer whose limits depend on the time budget at the moment
            // it is created.
            for (var j = 0; j < 4; j++) {
                placers[j] = CreatePlacer(support, graph.Context.LayoutAbortController);
                // Default border: value 0 over the whole double range. It is passed on unchanged
                // when the side has no border line.
                var sideBorder = new zaldaNia.Layout.BorderLine(double.MinValue, double.MaxValue, 0d);
                // A missing or null border and a borders array shorter than four entries all leave
                // the default border in place for that side.
                if (borders != null && borders.Length > j && borders[j] != null) {
                    var border = borders[j];
                    var transformed = new zaldaNia.Layout.BorderLine(double.MinValue, double.MaxValue, 0d);
                    // With grid support active, positions are shifted by the node descriptor's
                    // grid reference instead of by half the node size.
                    var invert = support.IsActive();
                    // This reads context.NodeDescriptor directly, so a node that has borders needs
                    // a descriptor.
                    var descriptorOffset = context.NodeDescriptor.GetTransformedGridReference(layoutOrientation, mirroredOrientations);
                    double shift;
                    zaldaNia.Layout.BorderLineSegment segment;
                    switch (j) {
                        case 0: {
                            // Side 0: positions shift by the grid reference X or by -Width/2, and
                            // values are negated while copying, which turns smaller Y values into
                            // larger ones.
                            placers[j].O7it(nodeDistance + insets.Value.Top);
                            shift = invert ? descriptorOffset.X : -layout.Width * 0.5;
                            border.AddPositionOffset(shift);
                            // Segments are copied from last to first into the transformed line.
                            // The caller's border is shifted only for the copy and shifted back
                            // right after it, so the caller's border keeps its state.
                            for (segment = border.LastSegment; segment != null; segment = segment.Previous) {
                                transformed.SetValue(border.GetMinPosition(segment), border.GetMax(segment), -border.GetValue(segment));
                            }

                            // Undoes the temporary shift so the border ends up exactly as it was
                            // before this side was processed.
                            border.AddPositionOffset(-shift);
                            break;
                        }
                        case 1: {
                            // Side 1: positions shift along Y by the grid reference Y or
                            // -Height/2. Values are kept but moved by -Width without grid support.
                            placers[j].O7it(nodeDistance + insets.Value.Right);
                            var positionShift = invert ? descriptorOffset.Y : -layout.Height * 0.5;
                            var valueShift = !invert ? -layout.Width : 0d;
                            border.AddPositionOffset(positionShift);
                            border.AddValueOffset(valueShift);
                            for (segment = border.LastSegment; segment != null; segment = segment.Previous) {
                                transformed.SetValue(border.GetMinPosition(segment), border.GetMax(segment), border.GetValue(segment));
                            }

                            // Reverts the value shift and then the position shift, the reverse
                            // order of how they were applied.
                            border.AddValueOffset(-valueShift);
                            border.AddPositionOffset(-positionShift);
                            break;
                        }
                        case 2: {
                            // Side 2: positions shift by the grid reference X or -Width/2, and
                            // values move by -Height without grid support.
                            placers[j].O7it(nodeDistance + insets.Value.Bottom);
                            var positionShift = invert ? descriptorOffset.X : -layout.Width * 0.5;
                            var valueShift = invert ? 0d : -layout.Height;
                            border.AddPositionOffset(positionShift);
                            border.AddValueOffset(valueShift);
                            for (segment = border.LastSegment; segment != null; segment = segment.Previous) {
                                // Positions are mirrored into (-max, -min), so along this side the
                                // range runs the other way; values keep their sign.
                                transformed.SetValue(-border.GetMax(segment), -border.GetMinPosition(segment), border.GetValue(segment));
                            }

                            border.AddValueOffset(-valueShift);
                            border.AddPositionOffset(-positionShift);
                            break;
                        }
                        case 3: {
                            // Side 3: positions shift by the grid reference Y or -Height/2.
                            placers[j].O7it(nodeDistance + insets.Value.Left);
                            shift = invert ? descriptorOffset.Y : -layout.Height * 0.5;
                            border.AddPositionOffset(shift);
                            for (segment = border.LastSegment; segment != null; segment = segment.Previous) {
                                // Both mirrored, as on side 2, and negated, as on side 0.
                                transformed.SetValue(-border.GetMax(segment), -border.GetMinPosition(segment), -border.GetValue(segment));
                            }

                            border.AddPositionOffset(-shift);
                            break;
                        }
                    }

                    // Combines the transformed copy with the zero default by MergeWithMax.
                    sideBorder.MergeWithMax(transformed);
                }

                // Every placer receives a border, the zero default when its side had none.
                placers[j].t7if(sideBorder);
            }

            var nodeDescriptor = context.NodeDescriptor;
            // Anchor for all grid shift terms below. It falls back to the origin when the node has
            // no descriptor.
            var origin = nodeDescriptor != null ? nodeDescriptor.GetTransformedGridReference(layoutOrientation, mirroredOrientations) : zaldaNia.Geometry.PointD.Origin;
            // Registers every loop's segments and their required distances with the placers. This
            // has to happen after the placers have their borders and before i7i5 runs.
            AssignSegments(graph, count, layout, placers, support, origin, labelSizer);
            // i7i5 runs once per placer, after all segments are registered and before any placed
            // distance is read back by the path builders.
            for (var l = 0; l < 4; l++) {
                placers[l].i7i5();
            }

            // Each loop is rebuilt from scratch: its old bends are cleared, and the full point
            // list, both outer port points included, is added as bends.
            for (var m = 0; m < count; m++) {
                var edgeInfo = infoArray[m];
                var edge = edgeInfo.oycN;
                edge.ClearBends();
                // The stored type picks the path shape; it is the same value AssignSegments used,
                // so the segments read back match the ones registered.
                var loopType = edgeInfo.uycE;
                // Center-relative port offsets, which both path builders add to the node center or
                // measure against the node edges.
                var candidateOffset1 = edgeInfo.oycN.SourcePortOffset;
                var candidateOffset2 = edgeInfo.oycN.TargetPortOffset;
                // Octilinear edges get paths with a diagonal cut at every corner; the others get
                // right-angle paths.
                foreach (var bend in IsOctilinear(graph, edgeInfo.oycN) ? 
                                                                CreateOctilinearPath(layout, placers, edgeInfo, loopType, candidateOffset1, candidateOffset2, support, origin) 
                                                                : CreateOrthogonalPath(layout, placers, edgeInfo, loopType, candidateOffset1, candidateOffset2, support, origin)) {
                    // Translates each point back from the shifted frame used while routing.
                    var bendY = bend.Y - offsetY;
                    // RelativePosition.After with a null reference appends, so the bends keep the
                    // order the path builder produced.
                    edge.AddBend(bend.X - offsetX, bendY, null, zaldaNia.Layout.RelativePosition.After);
                }
            }

            // Moves the node by minus the offset, matching the bend translation, and then reverses
            // the border shifts made at the start.
            layout.SetLocation(layout.X - offsetX, layout.Y - offsetY);
            if (borders != null) {
                if (borders[0] != null) {
                    borders[0].AddPositionOffset(-offsetX);
                    borders[0].AddValueOffset(-offsetY);
                }

                if (borders[1] != null) {
                    borders[1].AddPositionOffset(-offsetY);
                    borders[1].AddValueOffset(-offsetX);
                }

                if (borders[2] != null) {
                    borders[2].AddPositionOffset(-offsetX);
                    borders[2].AddValueOffset(-offsetY);
                }

                if (borders[3] != null) {
                    borders[3].AddPositionOffset(-offsetY);
                    borders[3].AddValueOffset(-offsetX);
                }
            }
        }

        /// <summary>
        /// The placer limits scale with the value from timeBudgetLeftMillies: below 10 everything is 0, below 100
        /// the limits are 100/20/1000, and otherwise they are unlimited.
        /// </summary>
        private SelfLoopSegmentPlacer CreatePlacer(GridPortSupport support, zaldaNia.Layout.Graph.LayoutAbortController abortController) {
            // Each check reads the budget afresh, and the tiers are tested from the lowest up, so
            // a budget of exactly 10 ms lands in the middle tier and exactly 100 ms is unlimited.
            var placer = new SelfLoopSegmentPlacer(support, abortController);
            if (abortController.timeBudgetLeftMillies() < 10L) {
                placer.M7i4(0);
                placer.M7SW(0);
                placer.l7S7(0);
            } else if (abortController.timeBudgetLeftMillies() < 100L) {
                placer.M7i4(100);
                placer.M7SW(20);
                placer.l7S7(1000);
            } else {
                placer.M7i4(int.MaxValue);
                placer.M7SW(int.MaxValue);
                placer.l7S7(int.MaxValue);
            }

            return placer;
        }

        /// <summary>
        /// For each loop, registers one segment on every side the loop passes and stores on the
        /// returned SegmentData (fynV) the distance from the node that segment needs. Type 0 uses
        /// one side and types 1 and 3 two sides. Types ±2 use three sides, -1 and -3 four, and ±4
        /// use five segments on four sides. Each distance covers segment lengths, diagonal corners
        /// and label room, minus how far a port already lies from the side. cornerShift is then
        /// taken off and InvertedDistanceToSide added.
        /// </summary>
        private void AssignSegments(zaldaNia.Layout.Graph.LayoutGraph graph, int count, zaldaNia.Layout.Graph.NodeLayout layout, SelfLoopSegmentPlacer[] placers, GridPortSupport support, zaldaNia.Geometry.PointD anchor, HierarchicalEdgeLabelHandler labelSizer) {
            // Extent well past the node used for open segment ends. Example: a 30 × 60 node gives
            // (60 + 50) * 4 = 440.
            var reach = (Math.Max(layout.Width, layout.Height) + 50d) * 4d;
            // Read once for all loops; it decides whether InvertedDistanceToSide contributes
            // anything.
            var invert = support.IsActive();
            for (var j = 0; j < count; j++) {
                var edgeInfo = infoArray[j];
                var edge = edgeInfo.oycN;
                var sourceSide = edgeInfo.wycL;
                var targetSide = edgeInfo.Hycm;
                var loopType = edgeInfo.uycE;
                var sourceOffset = edgeInfo.oycN.SourcePortOffset;
                var targetOffset = edgeInfo.oycN.TargetPortOffset;
                // The octilinear flag changes only the corner sizes here; the segments registered
                // are the same for both kinds.
                var octilinear = IsOctilinear(graph, edgeInfo.oycN);
                var thickness = GetEdgeThickness(graph, edgeInfo.oycN);
                // 0.39269908169872414 is π/8, and tan(π/8) ≈ 0.414 widens the minimum by the edge
                // thickness. Example: a minimum of 10 and thickness 1 give about 10.414.
                var minLength = GetMinimumOctilinearSegmentLength(graph, edgeInfo.oycN) + Math.Tan(0.39269908169872414) * thickness;
                // For orthogonal edges both corner sizes are 0, which removes every corner term
                // from the distances below. Octilinear sizes go through
                // support.GetSmallestMultipleGreaterOrEqual. Example: 10.414 is passed for
                // cornerLength and 10.414 / √2 ≈ 7.36 for cornerShift.
                var cornerLength = octilinear ? support.GetSmallestMultipleGreaterOrEqual(minLength) : 0d;
                var cornerShift = octilinear ? support.GetSmallestMultipleGreaterOrEqual(minLength / SquareRootOfTwo) : 0d;
                var edgeDistance = GetEdgeDistance(graph, edgeInfo.oycN);
                var firstLength = GetFirstSegmentLength(graph, edgeInfo.oycN);
                var lastLength = GetLastSegmentLength(graph, edgeInfo.oycN);
                // Plain key (edge, false), used for every segment except the two same-side ends of
                // ±4 loops.
                var key = new SegmentKey(edge);
                // True for types 0, 1, 2, -3 and 4 and false for 3, -2, -1 and -4. It sets the
                // direction of the range ends and picks the next or previous side for the middle,
                // second and fourth segments.
                var flip = loopType != 3 && loopType != -2 && loopType != -1 && loopType != -4;
                switch (loopType) {
                    // One segment on the source side, spanning from the source port position to
                    // the target port position. Its distance is the larger of the first and last
                    // segment lengths, with no corner terms.
                    case 0: {
                        var sourcePosition = GetOffsetAlongSide(sourceOffset, sourceSide);
                        var targetPosition = GetOffsetAlongSide(targetOffset, targetSide);
                        // On side 2 the comparison is inverted, while side 3 uses the plain one.
                        // The result only tells the label handler which way the label run goes.
                        var ascending = sourceSide != 2 ? sourcePosition < targetPosition : sourcePosition > targetPosition;
                        var labelSpace = new double[2];
                        // Labels lie along the horizontal axis on sides 0 and 2; the default
                        // EdgeLabelPart value is requested.
                        GetLabelSize(labelSpace, graph, edge, default(EdgeLabelPart), (zaldaNia.Layout.Side)sourceSide, sourceSide == 0 || sourceSide == 2, ascending, labelSizer, layoutContext);
                        // Registers with both edge distances and both label space values, and sets
                        // the distance on the returned data in the same statement.
                        placers[sourceSide].l7QH(key, thickness, edgeDistance, edgeDistance, labelSpace[0], labelSpace[1], sourcePosition, true, targetPosition, true, octilinear, minLength).fynV = Math.Max(firstLength, lastLength) + InvertedDistanceToSide(layout, anchor, sourceSide, invert);
                        continue;
                    }
                    case 1:
                    // Neighbouring sides: one segment from the source port out to its far end and
                    // one from the target's far end back to its port. Label room is reserved on
                    // the one of the two sides that is 0 or 2. The other segment carries the label
                    // width in its distance instead.
                    case 3: {
                        var sourcePosition = GetOffsetAlongSide(sourceOffset, sourceSide);
                        var targetPosition = GetOffsetAlongSide(targetOffset, targetSide);
                        // The source range extends in the flip direction and the target range the
                        // opposite way.
                        var sourceEnd = PortSideExtent(sourceOffset, sourceSide, reach, flip);
                        var targetEnd = PortSideExtent(targetOffset, targetSide, reach, !flip);
                        // For neighbouring sides exactly one of the two is 0 or 2, since their
                        // numbers differ in parity; the source side wins when it qualifies.
                        var labelSide = sourceSide == 0 || sourceSide == 2 ? sourceSide : targetSide;
                        // The label goes first when the source side is 3, or when the source side
                        // matches the side that flip selects (0 with flip, 2 without).
                        var labelFirst = sourceSide == 3 || (flip ? sourceSide == 0 : sourceSide == 2);
                        var labelSpace = new double[2];
                        // r7mc is the part requested for loops that have a single labelled run.
                        var labelSize = GetLabelSize(labelSpace, graph, edge, EdgeLabelPart.r7mc, (zaldaNia.Layout.Side)labelSide, true, labelFirst, labelSizer, layoutContext);
                        SelfLoopSegmentPlacer.SegmentData first, last;
                        double firstLabelWidth, lastLabelWidth;
                        // The labelled segment registers with label space through l7QH. The other
                        // registers through R7QU and adds the label width to its own distance.
                        if (labelSide == sourceSide) {
                            firstLabelWidth = 0d;
                            first = placers[sourceSide].l7QH(key, thickness, edgeDistance, edgeDistance, labelSpace[0], labelSpace[1], sourcePosition, true, sourceEnd, true, octilinear, minLength);
                        } else {
                            firstLabelWidth = labelSize.Width;
                            first = placers[sourceSide].R7QU(key, thickness, edgeDistance, sourcePosition, true, sourceEnd, true, octilinear, minLength);
                        }

                        if (labelSide == targetSide) {
                            lastLabelWidth = 0d;
                            last = placers[targetSide].l7QH(key, thickness, edgeDistance, edgeDistance, labelSpace[0], labelSpace[1], targetEnd, true, targetPosition, true, octilinear, minLength);
                        } else {
                            lastLabelWidth = labelSize.Width;
                            last = placers[targetSide].R7QU(key, thickness, edgeDistance, targetEnd, true, targetPosition, true, octilinear, minLength);
                        }

                        // At least firstLength + cornerShift. It is also large enough for two
                        // corner shifts plus the larger of corner length and label width, beyond
                        // the target port's distance to the source side. Example for an orthogonal
                        // edge with no label, firstLength 15 and the target port 6 from the source
                        // side: max(15, 0 - 6) = 15.
                        var firstDistance = Math.Max(firstLength + cornerShift, 2d * cornerShift + Math.Max(cornerLength, firstLabelWidth) - DistanceToSide(layout, targetOffset, sourceSide));
                        // Mirror of the first distance, using the source port's distance to the
                        // target side.
                        var lastDistance = Math.Max(lastLength + cornerShift, 2d * cornerShift + Math.Max(cornerLength, lastLabelWidth) - DistanceToSide(layout, sourceOffset, targetSide));
                        // cornerShift is taken off again; InvertedDistanceToSide adds the distance
                        // from the anchor to that side when grid support is active and 0
                        // otherwise.
                        first.fynV = firstDistance - cornerShift + InvertedDistanceToSide(layout, anchor, sourceSide, invert);
                        last.fynV = lastDistance - cornerShift + InvertedDistanceToSide(layout, anchor, targetSide, invert);
                        continue;
                    }
                    // Opposite sides: a source segment, a middle segment on the side between them,
                    // and a target segment.
                    case 2:
                    case -2: {
                        // The next side for type 2 and the previous one for type -2. Example:
                        // source 0 gives middle side 1 for type 2 and side 3 for type -2.
                        var middleSide = flip ? sourceSide + 1 & 3 : sourceSide - 1 & 3;
                        var sourcePosition = GetOffsetAlongSide(sourceOffset, sourceSide);
                        var targetPosition = GetOffsetAlongSide(targetOffset, targetSide);
                        var sourceEnd = PortSideExtent(sourceOffset, sourceSide, reach, flip);
                        // The middle range starts at the end computed from the source port and
                        // ends at the one from the target port, with flip reversed for the target.
                        var sourceMiddle = AdjacentSideStart(sourceOffset, middleSide, reach, flip);
                        var targetEnd = PortSideExtent(targetOffset, targetSide, reach, !flip);
                        var targetMiddle = AdjacentSideStart(targetOffset, middleSide, reach, !flip);
                        SelfLoopSegmentPlacer.SegmentData first, middle, last;
                        double firstDistance, middleDistance, lastDistance;
                        // Source on side 0 or 2. The labels sit on the source and target segments,
                        // and the middle distance must clear the wider label or corner on either
                        // port's side.
                        if (sourceSide == 0 || sourceSide == 2) {
                            // The target label below gets the opposite value, so the two labels
                            // run in opposite directions.
                            var labelFirst = sourceSide == 0 ? flip : !flip;
                            var sourceLabelSpace = new double[2];
                            var sourceLabelSize = GetLabelSize(sourceLabelSpace, graph, edge, EdgeLabelPart.I7mk, (zaldaNia.Layout.Side)sourceSide, true, labelFirst, labelSizer, layoutContext);
                            var targetLabelSpace = new double[2];
                            var targetLabelSize = GetLabelSize(targetLabelSpace, graph, edge, EdgeLabelPart.K7mq, (zaldaNia.Layout.Side)targetSide, true, !labelFirst, labelSizer, layoutContext);
                            first = placers[sourceSide].l7QH(key, thickness, edgeDistance, edgeDistance, sourceLabelSpace[0], sourceLabelSpace[1], sourcePosition, true, sourceEnd, true, octilinear, minLength);
                            middle = placers[middleSide].R7QU(key, thickness, edgeDistance, sourceMiddle, true, targetMiddle, true, octilinear, minLength);
                            last = placers[targetSide].l7QH(key, thickness, edgeDistance, edgeDistance, targetLabelSpace[0], targetLabelSpace[1], targetEnd, true, targetPosition, true, octilinear, minLength);
                            // End segments need only their length plus the corner shift.
                            firstDistance = firstLength + cornerShift;
                            // Example for an orthogonal edge with labels 30 and 20 wide and ports
                            // 10 and 12 from the middle side. The first term is max(0, 30) - 10 =
                            // 20 and the second max(0, 20) - 12 = 8. That gives max(0, 0 + max(20,
                            // 8)) = 20.
                            middleDistance = Math.Max(cornerShift, 2d * cornerShift + Math.Max(Math.Max(cornerLength, sourceLabelSize.Width) - DistanceToSide(layout, sourceOffset, middleSide), Math.Max(cornerLength, targetLabelSize.Width) - DistanceToSide(layout, targetOffset, middleSide)));
                            lastDistance = lastLength + cornerShift;
                        } else {
                            var labelFirst = sourceSide == 3;
                            var labelSpace = new double[2];
                            var labelSize = GetLabelSize(labelSpace, graph, edge, EdgeLabelPart.r7mc, (zaldaNia.Layout.Side)middleSide, true, labelFirst, labelSizer, layoutContext);
                            first = placers[sourceSide].R7QU(key, thickness, edgeDistance, sourcePosition, true, sourceEnd, true, octilinear, minLength);
                            middle = placers[middleSide].l7QH(key, thickness, edgeDistance, edgeDistance, labelSpace[0], labelSpace[1], sourceMiddle, true, targetMiddle, true, octilinear, minLength);
                            last = placers[targetSide].R7QU(key, thickness, edgeDistance, targetEnd, true, targetPosition, true, octilinear, minLength);
                            // Only the part of the label or corner wider than the node is added.
                            // Example for an orthogonal edge with a 60-wide label on a 40-wide
                            // node and firstLength 15: 15 + 0 + max(0, 60 - 40) = 35.
                            firstDistance = firstLength + cornerShift + Math.Max(0d, Math.Max(cornerLength, labelSize.Width) - layout.Width);
                            // Needs corner room only beyond the port that lies nearer the middle
                            // side.
                            middleDistance = Math.Max(cornerShift, 2d * cornerShift + cornerLength - OuterDistanceToSide(layout, sourceOffset, targetOffset, middleSide));
                            lastDistance = lastLength + cornerShift;
                        }

                        // All three distances are shifted the same way as for types 1 and 3.
                        first.fynV = firstDistance - cornerShift + InvertedDistanceToSide(layout, anchor, sourceSide, invert);
                        middle.fynV = middleDistance - cornerShift + InvertedDistanceToSide(layout, anchor, middleSide, invert);
                        last.fynV = lastDistance - cornerShift + InvertedDistanceToSide(layout, anchor, targetSide, invert);
                        continue;
                    }
                    // Four segments: source side, the side after or before it, the side next to
                    // the target, and the target side.
                    case -1:
                    case -3: {
                        // Example: type -1 from source 0 has flip false and target 1, so
                        // secondSide is 3 and thirdSide is (1 + 1) & 3 = 2.
                        var secondSide = flip ? sourceSide + 1 & 3 : sourceSide - 1 & 3;
                        var thirdSide = flip ? targetSide - 1 & 3 : targetSide + 1 & 3;
                        var sourcePosition = GetOffsetAlongSide(sourceOffset, sourceSide);
                        var targetPosition = GetOffsetAlongSide(targetOffset, targetSide);
                        // Each of the four ranges uses one of the helpers below; thirdEnd and
                        // thirdStart are computed from the target port with flip reversed.
                        var sourceEnd = PortSideExtent(sourceOffset, sourceSide, reach, flip);
                        var secondStart = AdjacentSideStart(sourceOffset, secondSide, reach, flip);
                        var targetEnd = PortSideExtent(targetOffset, targetSide, reach, !flip);
                        var thirdEnd = AdjacentSideStart(targetOffset, thirdSide, reach, !flip);
                        var secondEnd = AdjacentSideEnd(sourceOffset, secondSide, reach, flip);
                        var thirdStart = AdjacentSideEnd(targetOffset, thirdSide, reach, !flip);
                        SelfLoopSegmentPlacer.SegmentData first, second, third, last;
                        double firstDistance, secondDistance, thirdDistance, lastDistance;
                        // Source on side 0 or 2. The source label sits on the first segment and is
                        // cleared on the second side; the target label sits on the third segment
                        // and is cleared on the last side.
                        if (sourceSide == 0 || sourceSide == 2) {
                            var labelFirst = flip ? sourceSide == 0 : sourceSide == 2;
                            var sourceLabelSpace = new double[2];
                            var sourceLabelSize = GetLabelSize(sourceLabelSpace, graph, edge, EdgeLabelPart.I7mk, (zaldaNia.Layout.Side)sourceSide, true, labelFirst, labelSizer, layoutContext);
                            var targetLabelSpace = new double[2];
                            // The target label is requested for the third side, which is 0 or 2
                            // here because the target side is odd.
                            var targetLabelSize = GetLabelSize(targetLabelSpace, graph, edge, EdgeLabelPart.K7mq, (zaldaNia.Layout.Side)thirdSide, true, !labelFirst, labelSizer, layoutContext);
                            first = placers[sourceSide].l7QH(key, thickness, edgeDistance, edgeDistance, sourceLabelSpace[0], sourceLabelSpace[1], sourcePosition, true, sourceEnd, true, octilinear, minLength);
                            second = placers[secondSide].R7QU(key, thickness, edgeDistance, secondStart, true, secondEnd, true, octilinear, minLength);
                            third = placers[thirdSide].l7QH(key, thickness, edgeDistance, edgeDistance, targetLabelSpace[0], targetLabelSpace[1], thirdStart, true, thirdEnd, true, octilinear, minLength);
                            last = placers[targetSide].R7QU(key, thickness, edgeDistance, targetEnd, true, targetPosition, true, octilinear, minLength);
                            firstDistance = firstLength + cornerShift;
                            // Adds the corner and the source label width beyond the source port's
                            // distance to the second side.
                            secondDistance = cornerShift + Math.Max(cornerLength, sourceLabelSize.Width) - DistanceToSide(layout, sourceOffset, secondSide);
                            thirdDistance = Math.Max(cornerShift, 2d * cornerShift + cornerLength - DistanceToSide(layout, targetOffset, thirdSide));
                            // The part of the target label or corner wider than the node pushes
                            // the last segment out.
                            lastDistance = Math.Max(lastLength + cornerShift, cornerShift + Math.Max(cornerLength, targetLabelSize.Width) - layout.Width);
                        } else {
                            var labelFirst = sourceSide == 3;
                            var sourceLabelSpace = new double[2];
                            var sourceLabelSize = GetLabelSize(sourceLabelSpace, graph, edge, EdgeLabelPart.I7mk, (zaldaNia.Layout.Side)secondSide, true, labelFirst, labelSizer, layoutContext);
                            var targetLabelSpace = new double[2];
                            var targetLabelSize = GetLabelSize(targetLabelSpace, graph, edge, EdgeLabelPart.K7mq, (zaldaNia.Layout.Side)targetSide, true, !labelFirst, labelSizer, layoutContext);
                            first = placers[sourceSide].R7QU(key, thickness, edgeDistance, sourcePosition, true, sourceEnd, true, octilinear, minLength);
                            second = placers[secondSide].l7QH(key, thickness, edgeDistance, edgeDistance, sourceLabelSpace[0], sourceLabelSpace[1], secondStart, true, secondEnd, true, octilinear, minLength);
                            third = placers[thirdSide].R7QU(key, thickness, edgeDistance, thirdStart, true, thirdEnd, true, octilinear, minLength);
                            last = placers[targetSide].l7QH(key, thickness, edgeDistance, edgeDistance, targetLabelSpace[0], targetLabelSpace[1], targetEnd, true, targetPosition, true, octilinear, minLength);
                            // The source label's overflow past the node width pushes the first
                            // segment out.
                            firstDistance = Math.Max(firstLength + cornerShift, cornerShift + Math.Max(cornerLength, sourceLabelSize.Width) - layout.Width);
                            secondDistance = Math.Max(cornerShift, 2d * cornerShift + cornerLength - DistanceToSide(layout, sourceOffset, secondSide));
                            // Adds the target label width beyond the target port's distance to the
                            // third side.
                            thirdDistance = cornerShift + Math.Max(cornerLength, targetLabelSize.Width) - DistanceToSide(layout, targetOffset, thirdSide);
                            lastDistance = lastLength + cornerShift;
                        }

                        // All four distances are adjusted as for the other types.
                        first.fynV = firstDistance - cornerShift + InvertedDistanceToSide(layout, anchor, sourceSide, invert);
                        second.fynV = secondDistance - cornerShift + InvertedDistanceToSide(layout, anchor, secondSide, invert);
                        third.fynV = thirdDistance - cornerShift + InvertedDistanceToSide(layout, anchor, thirdSide, invert);
                        last.fynV = lastDistance - cornerShift + InvertedDistanceToSide(layout, anchor, targetSide, invert);
                        continue;
                    }
                    // Same-side loop around the whole node: five segments on the source side, the
                    // next side, the opposite side, the side before the target and the target
                    // side. The two end segments share one placer and are kept apart by sourceKey
                    // and targetKey.
                    case 4:
                    case -4: {
                        // Type 4 goes to the next side first and type -4 to the previous one;
                        // fourthSide is the remaining neighbour, because the target side equals
                        // the source side.
                        var secondSide = flip ? sourceSide + 1 & 3 : sourceSide - 1 & 3;
                        var oppositeSide = sourceSide + 2 & 3;
                        var fourthSide = flip ? targetSide - 1 & 3 : targetSide + 1 & 3;
                        var sourcePosition = GetOffsetAlongSide(sourceOffset, sourceSide);
                        var targetPosition = GetOffsetAlongSide(targetOffset, targetSide);
                        var sourceEnd = PortSideExtent(sourceOffset, sourceSide, reach, flip);
                        var secondStart = AdjacentSideStart(sourceOffset, secondSide, reach, flip);
                        var secondEnd = AdjacentSideEnd(sourceOffset, oppositeSide, reach, flip);
                        // The opposite range runs from the value computed at the source port to
                        // the one at the target port.
                        var oppositeStart = OppositeSideExtent(sourceOffset, sourceSide, layout, reach, flip);
                        var targetEnd = PortSideExtent(targetOffset, targetSide, reach, !flip);
                        var fourthEnd = AdjacentSideStart(targetOffset, fourthSide, reach, !flip);
                        var fourthStart = AdjacentSideEnd(targetOffset, oppositeSide, reach, !flip);
                        var oppositeEnd = OppositeSideExtent(targetOffset, targetSide, layout, reach, !flip);
                        // (edge, true) and (edge, false); the second equals key, but the placers
                        // it is used with differ.
                        var sourceKey = new SegmentKey(edge, true);
                        var targetKey = new SegmentKey(edge, false);
                        SelfLoopSegmentPlacer.SegmentData first, second, opposite, fourth, last;
                        double firstDistance, secondDistance, oppositeDistance, fourthDistance, lastDistance;
                        // Source on side 0 or 2. The labels sit on both end segments, and the
                        // second and fourth distances clear the label widths beyond each port.
                        if (sourceSide == 0 || sourceSide == 2) {
                            var labelFirst = flip ? sourceSide == 0 : sourceSide == 2;
                            var sourceLabelSpace = new double[2];
                            var sourceLabelSize = GetLabelSize(sourceLabelSpace, graph, edge, EdgeLabelPart.I7mk, (zaldaNia.Layout.Side)sourceSide, true, labelFirst, labelSizer, layoutContext);
                            var targetLabelSpace = new double[2];
                            var targetLabelSize = GetLabelSize(targetLabelSpace, graph, edge, EdgeLabelPart.K7mq, (zaldaNia.Layout.Side)targetSide, true, labelFirst, labelSizer, layoutContext);
                            first = placers[sourceSide].l7QH(sourceKey, thickness, edgeDistance, edgeDistance, sourceLabelSpace[0], sourceLabelSpace[1], sourcePosition, true, sourceEnd, true, octilinear, minLength);
                            second = placers[secondSide].R7QU(key, thickness, edgeDistance, secondStart, true, secondEnd, true, octilinear, minLength);
                            opposite = placers[oppositeSide].R7QU(key, thickness, edgeDistance, oppositeStart, true, oppositeEnd, true, octilinear, minLength);
                            fourth = placers[fourthSide].R7QU(key, thickness, edgeDistance, fourthStart, true, fourthEnd, true, octilinear, minLength);
                            last = placers[targetSide].l7QH(targetKey, thickness, edgeDistance, edgeDistance, targetLabelSpace[0], targetLabelSpace[1], targetEnd, true, targetPosition, true, octilinear, minLength);
                            firstDistance = firstLength + cornerShift;
                            secondDistance = 2d * cornerShift + Math.Max(cornerLength, sourceLabelSize.Width) - DistanceToSide(layout, sourceOffset, secondSide);
                            // Only the corner shift, which cancels once cornerShift is subtracted
                            // below, leaving just the grid term.
                            oppositeDistance = cornerShift;
                            fourthDistance = 2d * cornerShift + Math.Max(cornerLength, targetLabelSize.Width) - DistanceToSide(layout, targetOffset, fourthSide);
                            lastDistance = lastLength + cornerShift;
                        } else {
                            var labelFirst = sourceSide == 3;
                            var sourceLabelSpace = new double[2];
                            var sourceLabelSize = GetLabelSize(sourceLabelSpace, graph, edge, EdgeLabelPart.I7mk, (zaldaNia.Layout.Side)secondSide, true, labelFirst, labelSizer, layoutContext);
                            var targetLabelSpace = new double[2];
                            var targetLabelSize = GetLabelSize(targetLabelSpace, graph, edge, EdgeLabelPart.K7mq, (zaldaNia.Layout.Side)fourthSide, true, !labelFirst, labelSizer, layoutContext);
                            first = placers[sourceSide].R7QU(sourceKey, thickness, edgeDistance, sourcePosition, true, sourceEnd, true, octilinear, minLength);
                            second = placers[secondSide].l7QH(key, thickness, edgeDistance, edgeDistance, sourceLabelSpace[0], sourceLabelSpace[1], secondStart, true, secondEnd, true, octilinear, minLength);
                            opposite = placers[oppositeSide].R7QU(key, thickness, edgeDistance, oppositeStart, true, oppositeEnd, true, octilinear, minLength);
                            fourth = placers[fourthSide].l7QH(key, thickness, edgeDistance, edgeDistance, targetLabelSpace[0], targetLabelSpace[1], fourthStart, true, fourthEnd, true, octilinear, minLength);
                            last = placers[targetSide].R7QU(targetKey, thickness, edgeDistance, targetEnd, true, targetPosition, true, octilinear, minLength);
                            // Taking the wider of the two labels lets a single opposite distance
                            // clear both.
                            var labelWidth = Math.Max(sourceLabelSize.Width, targetLabelSize.Width);
                            firstDistance = firstLength + cornerShift;
                            // Two corners meet on this side, hence twice the corner shift plus one
                            // corner length.
                            secondDistance = 2d * cornerShift + cornerLength;
                            oppositeDistance = cornerShift + Math.Max(cornerLength, labelWidth) - layout.Width;
                            fourthDistance = 2d * cornerShift + cornerLength;
                            lastDistance = lastLength + cornerShift;
                        }

                        // Every segment gets the same shift as in the other types.
                        first.fynV = firstDistance - cornerShift + InvertedDistanceToSide(layout, anchor, sourceSide, invert);
                        second.fynV = secondDistance - cornerShift + InvertedDistanceToSide(layout, anchor, secondSide, invert);
                        opposite.fynV = oppositeDistance - cornerShift + InvertedDistanceToSide(layout, anchor, oppositeSide, invert);
                        fourth.fynV = fourthDistance - cornerShift + InvertedDistanceToSide(layout, anchor, fourthSide, invert);
                        last.fynV = lastDistance - cornerShift + InvertedDistanceToSide(layout, anchor, targetSide, invert);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Port coordinate along a side; sides 2 and 3 negate it. Example: offset (5, -3) gives 5,
        /// -3, -5 and 3 for sides 0 to 3. Any other side throws.
        /// </summary>
        private static double GetOffsetAlongSide(zaldaNia.Geometry.PointD offset, int side) {
            switch (side) {
                case 0:
                    return offset.X;
                case 1:
                    return offset.Y;
                case 2:
                    return -offset.X;
                case 3:
                    return -offset.Y;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        /// <summary>
        /// Far end of a segment on the port's own side: ±reach minus the along-side coordinate on
        /// sides 0 and 1, plus it on sides 2 and 3, with flip choosing +reach. Example: reach 440
        /// and offset X 10 on side 0 give 430 with flip and -450 without.
        /// </summary>
        private static double PortSideExtent(zaldaNia.Geometry.PointD offset, int side, double reach, bool flip) {
            var x = offset.X;
            var y = offset.Y;
            switch (side) {
                case 0:
                    if (!flip) {
                        return -reach - x;
                    }

                    return reach - x;
                case 1:
                    if (!flip) {
                        return -reach - y;
                    }

                    return reach - y;
                case 2:
                    if (!flip) {
                        return -reach + x;
                    }

                    return reach + x;
                case 3:
                    if (!flip) {
                        return -reach + y;
                    }

                    return reach + y;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        /// <summary>
        /// One end of a segment on a side next to the port. Here flip selects -reach, the reverse
        /// of PortSideExtent. Example: side 1, offset X 10 and reach 440 give 430 without flip and
        /// -430 with it.
        /// </summary>
        private static double AdjacentSideStart(zaldaNia.Geometry.PointD offset, int side, double reach, bool flip) {
            var x = offset.X;
            var y = offset.Y;
            switch (side) {
                case 0:
                    if (!flip) {
                        return reach + y;
                    }

                    return -reach - y;
                case 1:
                    if (!flip) {
                        return reach - x;
                    }

                    return -reach + x;
                case 2:
                    if (!flip) {
                        return reach - y;
                    }

                    return -reach + y;
                case 3:
                    if (!flip) {
                        return reach + x;
                    }

                    return -reach - x;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        /// <summary>
        /// Returns exactly the negation of AdjacentSideStart for the same arguments. Example: side
        /// 1, offset X 10, reach 440 and no flip give -430.
        /// </summary>
        private static double AdjacentSideEnd(zaldaNia.Geometry.PointD offset, int side, double reach, bool flip) {
            var x = offset.X;
            var y = offset.Y;
            switch (side) {
                case 0:
                    if (!flip) {
                        return -reach - y;
                    }

                    return reach + y;
                case 1:
                    if (!flip) {
                        return -reach + x;
                    }

                    return reach - x;
                case 2:
                    if (!flip) {
                        return -reach + y;
                    }

                    return reach - y;
                case 3:
                    if (!flip) {
                        return -reach - x;
                    }

                    return reach + x;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        /// <summary>
        /// Like the adjacent helpers, but the node width is added on sides 0 and 2 and the height
        /// on sides 1 and 3. Example: reach 440, width 40, offset X 10 and side 0 give 490 without
        /// flip and -470 with it.
        /// </summary>
        private static double OppositeSideExtent(zaldaNia.Geometry.PointD offset, int side, zaldaNia.Layout.Graph.NodeLayout layout, double reach, bool flip) {
            var x = offset.X;
            var y = offset.Y;
            var height = layout.Height;
            var width = layout.Width;
            switch (side) {
                case 0:
                    if (!flip) {
                        return reach + x + width;
                    }

                    return -reach + x - width;
                case 1:
                    if (!flip) {
                        return reach + y + height;
                    }

                    return -reach + y - height;
                case 2:
                    if (!flip) {
                        return reach - x + width;
                    }

                    return -reach - x - width;
                case 3:
                    if (!flip) {
                        return reach - y + height;
                    }

                    return -reach - y - height;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        private static double OuterDistanceToSide(zaldaNia.Geometry.PointD sourceOffset, zaldaNia.Geometry.PointD targetOffset, int side) {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Picks whichever port lies nearer the given side and returns its DistanceToSide. Nearer
        /// means smaller Y for side 0, larger X for side 1, larger Y for side 2 and smaller X for
        /// side 3. On a tie the target port is used.
        /// </summary>
        private static double OuterDistanceToSide(zaldaNia.Layout.Graph.NodeLayout layout, zaldaNia.Geometry.PointD sourceOffset, zaldaNia.Geometry.PointD targetOffset, int side) {
            zaldaNia.Geometry.PointD pointD;
            switch (side) {
                case 0:
                    pointD = sourceOffset.Y < targetOffset.Y ? sourceOffset : targetOffset;
                    break;
                case 1:
                    pointD = sourceOffset.X > targetOffset.X ? sourceOffset : targetOffset;
                    break;
                case 2:
                    pointD = sourceOffset.Y > targetOffset.Y ? sourceOffset : targetOffset;
                    break;
                case 3:
                    pointD = sourceOffset.X < targetOffset.X ? sourceOffset : targetOffset;
                    break;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }

            return DistanceToSide(layout, pointD, side);
        }

        /// <summary>
        /// Distance from a center-relative port to the edge of a side. Example: a 40 × 20 node and
        /// offset (5, 4) give 14, 15, 6 and 25 for sides 0 to 3. Any other side throws.
        /// </summary>
        private static double DistanceToSide(zaldaNia.Layout.Graph.NodeLayout layout, zaldaNia.Geometry.PointD offset, int side) {
            switch (side) {
                case 0:
                    return layout.Height * 0.5 + offset.Y;
                case 1:
                    return layout.Width * 0.5 - offset.X;
                case 2:
                    return layout.Height * 0.5 - offset.Y;
                case 3:
                    return layout.Width * 0.5 + offset.X;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        /// <summary>
        /// The same measure taken from the anchor instead of a port, and 0 unless grid support is
        /// active. It equals the term the path builders add to the edge, for example Height/2 +
        /// anchor.Y for side 0, so a required distance grows by exactly that amount.
        /// </summary>
        private static double InvertedDistanceToSide(zaldaNia.Layout.Graph.NodeLayout layout, zaldaNia.Geometry.PointD anchor, int side, bool invert) {
            if (!invert) {
                return 0d;
            }

            switch (side) {
                case 0:
                    return layout.Height * 0.5 + anchor.Y;
                case 1:
                    return layout.Width * 0.5 - anchor.X;
                case 2:
                    return layout.Height * 0.5 - anchor.Y;
                case 3:
                    return layout.Width * 0.5 + anchor.X;
                default:
                    throw new ArgumentException("Side must be in [0,3]");
            }
        }

        /// <summary>
        /// Returns the label size from the label handler, which also fills space with two values.
        /// The horizontal flag picks both the axis orientation and the handler's horizontal
        /// argument.
        /// </summary>
        private static zaldaNia.Geometry.SizeD GetLabelSize(double[] space, zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge edge, EdgeLabelPart placement, zaldaNia.Layout.Side side, bool horizontal, bool labelFirst, HierarchicalEdgeLabelHandler labelSizer, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
            var orientation = horizontal ? AxisOrientation.Horizontal : AxisOrientation.Vertical;
            var result = labelSizer.E7mE(graph, edge, orientation, space, horizontal, labelFirst, placement, context);
            // The casts from side numbers give default(Side) for side 0. For that side the two
            // space values are swapped before the caller passes them on to l7QH.
            if (side == default(zaldaNia.Layout.Side)) {
                var swap = space[0];
                space[0] = space[1];
                space[1] = swap;
            }

            return result;
        }

        /// <summary>
        /// Builds the right-angle point list for one loop from the distances the placers assigned.
        /// Type 0 yields two points, types 1 and 3 three, and ±2 four. Types -1 and -3 yield five,
        /// and ±4 six, ports included. Each line lies at the placed distance C7ie outside a node
        /// edge, and grid support adds the shift terms. The points are in RouteSelfLoops' shifted
        /// frame.
        /// </summary>
        private zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> CreateOrthogonalPath(zaldaNia.Layout.Graph.NodeLayout layout, SelfLoopSegmentPlacer[] placers, LoopRecord info, int loopType, zaldaNia.Geometry.PointD sourceOffset, zaldaNia.Geometry.PointD targetOffset, GridPortSupport support, zaldaNia.Geometry.PointD anchor) {
            var yList = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
            var sourceSide = info.wycL;
            var targetSide = info.Hycm;
            var invert = support.IsActive();
            // With grid support active, layout.Y + topShift is the node center Y plus anchor.Y,
            // and the other three shifts move their edges the same way. Distances are then
            // measured from the anchor, matching the extra amount InvertedDistanceToSide added to
            // them.
            var topShift = invert ? layout.Height * 0.5 + anchor.Y : 0d;
            var rightShift = invert ? -layout.Width * 0.5 + anchor.X : 0d;
            var bottomShift = invert ? -layout.Height * 0.5 + anchor.Y : 0d;
            var leftShift = invert ? layout.Width * 0.5 + anchor.X : 0d;
            // When the target side is 0 or 2, the single corner takes the source X and the target
            // Y. Example: a source point (100, 50) and a target point (80, -12) on side 0 give the
            // corner (100, -12).
            var flip = (info.Hycm & 1) == 0;
            var key = new SegmentKey(info.oycN);
            switch (loopType) {
                case 0: {
                    // For type 0 both ends use the same key on the same placer, so source and
                    // target points lie on one line at the same distance.
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[info.wycL].C7ie(key), support, anchor);
                    yList.Add(sourcePoint);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[info.Hycm].C7ie(key), support, anchor);
                    yList.Add(targetPoint);
                    break;
                }
                case 1:
                case 3: {
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[info.wycL].C7ie(key), support, anchor);
                    yList.Add(sourcePoint);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[info.Hycm].C7ie(key), support, anchor);
                    // The corner keeps the leg leaving the target perpendicular to its side.
                    if (flip) {
                        yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, targetPoint.Y));
                    } else {
                        yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, sourcePoint.Y));
                    }

                    yList.Add(targetPoint);
                    break;
                }
                case 2: {
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[sourceSide].C7ie(key), support, anchor);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[targetSide].C7ie(key), support, anchor);
                    // Middle line on the side after the source. Example: a 40 × 20 node at (0, 0),
                    // no grid, middle 15, source (10, -12) and target (25, 30) give (55, -12) and
                    // (55, 30).
                    var middle = placers[info.wycL + 1 & 3].C7ie(key);
                    yList.Add(sourcePoint);
                    switch (sourceSide) {
                        case 0:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + middle + rightShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + middle + rightShift, targetPoint.Y));
                            break;
                        case 1:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y + layout.Height + middle + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y + layout.Height + middle + bottomShift));
                            break;
                        case 2:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - middle + leftShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - middle + leftShift, targetPoint.Y));
                            break;
                        case 3:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y - middle + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y - middle + topShift));
                            break;
                    }

                    yList.Add(targetPoint);
                    break;
                }
                case 4: {
                    // Both ends of a type 4 loop lie on one side, so they are read under separate
                    // keys, matching AssignSegments.
                    var sourceKey = new SegmentKey(info.oycN, true);
                    var targetKey = new SegmentKey(info.oycN, false);
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[sourceSide].C7ie(sourceKey), support, anchor);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[targetSide].C7ie(targetKey), support, anchor);
                    // fourth is the side before the target, second the side after the source, and
                    // opposite the side across.
                    var fourth = placers[targetSide - 1 & 3].C7ie(key);
                    var second = placers[sourceSide + 1 & 3].C7ie(key);
                    var opposite = placers[sourceSide + 2 & 3].C7ie(key);
                    yList.Add(sourcePoint);
                    switch (sourceSide) {
                        case 0:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, layout.Y + layout.Height + opposite + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - fourth + leftShift, layout.Y + layout.Height + opposite + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - fourth + leftShift, targetPoint.Y));
                            break;
                        case 1:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - opposite + leftShift, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - opposite + leftShift, layout.Y - fourth + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y - fourth + topShift));
                            break;
                        case 2:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, layout.Y - opposite + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + fourth + rightShift, layout.Y - opposite + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + fourth + rightShift, targetPoint.Y));
                            break;
                        case 3:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + opposite + rightShift, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + opposite + rightShift, layout.Y + layout.Height + fourth + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y + layout.Height + fourth + bottomShift));
                            break;
                    }

                    yList.Add(targetPoint);
                    break;
                }
                case -1: {
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[sourceSide].C7ie(key), support, anchor);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[targetSide].C7ie(key), support, anchor);
                    // -1 loops turn the other way: second is the side before the source and third
                    // the side after the target.
                    var second = placers[sourceSide - 1 & 3].C7ie(key);
                    var third = placers[targetSide + 1 & 3].C7ie(key);
                    yList.Add(sourcePoint);
                    switch (sourceSide) {
                        case 0:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, layout.Y + layout.Height + third + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y + layout.Height + third + bottomShift));
                            break;
                        case 1:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - third + leftShift, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - third + leftShift, targetPoint.Y));
                            break;
                        case 2:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, layout.Y - third + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y - third + topShift));
                            break;
                        case 3:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + third + rightShift, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + third + rightShift, targetPoint.Y));
                            break;
                    }

                    yList.Add(targetPoint);
                    break;
                }
                case -2: {
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[sourceSide].C7ie(key), support, anchor);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[targetSide].C7ie(key), support, anchor);
                    // For opposite sides, (target + 1) & 3 equals (source - 1) & 3, the same
                    // middle side AssignSegments used for -2.
                    var middle = placers[info.Hycm + 1 & 3].C7ie(key);
                    yList.Add(sourcePoint);
                    switch (sourceSide) {
                        case 0:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - middle + leftShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - middle + leftShift, targetPoint.Y));
                            break;
                        case 1:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y - middle + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y - middle + topShift));
                            break;
                        case 2:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + rightShift + middle, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + rightShift + middle, targetPoint.Y));
                            break;
                        case 3:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y + layout.Height + bottomShift + middle));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y + layout.Height + bottomShift + middle));
                            break;
                    }

                    yList.Add(targetPoint);
                    break;
                }
                case -3: {
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[sourceSide].C7ie(key), support, anchor);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[targetSide].C7ie(key), support, anchor);
                    // -3 loops turn like type 1 but the long way round: second is after the source
                    // and third before the target.
                    var second = placers[sourceSide + 1 & 3].C7ie(key);
                    var third = placers[targetSide - 1 & 3].C7ie(key);
                    yList.Add(sourcePoint);
                    switch (sourceSide) {
                        case 0:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, layout.Y + layout.Height + third + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y + layout.Height + third + bottomShift));
                            break;
                        case 1:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - third + leftShift, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - third + leftShift, targetPoint.Y));
                            break;
                        case 2:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, layout.Y - third + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y - third + topShift));
                            break;
                        case 3:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + third + rightShift, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + third + rightShift, targetPoint.Y));
                            break;
                    }

                    yList.Add(targetPoint);
                    break;
                }
                case -4: {
                    // The two ends of a -4 loop share a side, so they are read under the source
                    // key and the target key.
                    var sourcePoint = GetPortLocation(layout, sourceOffset, sourceSide, placers[sourceSide].C7ie(new SegmentKey(info.oycN, true)), support, anchor);
                    var targetPoint = GetPortLocation(layout, targetOffset, targetSide, placers[targetSide].C7ie(new SegmentKey(info.oycN, false)), support, anchor);
                    // Mirror of type 4: second is before the source and fourth after the target.
                    var second = placers[sourceSide - 1 & 3].C7ie(key);
                    var fourth = placers[targetSide + 1 & 3].C7ie(key);
                    var opposite = placers[sourceSide + 2 & 3].C7ie(key);
                    yList.Add(sourcePoint);
                    switch (sourceSide) {
                        case 0:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - second + leftShift, layout.Y + layout.Height + opposite + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + fourth + rightShift, layout.Y + layout.Height + opposite + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + fourth + rightShift, targetPoint.Y));
                            break;
                        case 1:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - opposite + leftShift, layout.Y - second + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - opposite + leftShift, layout.Y + layout.Height + fourth + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y + layout.Height + fourth + bottomShift));
                            break;
                        case 2:
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, sourcePoint.Y));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + second + rightShift, layout.Y - opposite + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - fourth + leftShift, layout.Y - opposite + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X - fourth + leftShift, targetPoint.Y));
                            break;
                        case 3:
                            yList.Add(new zaldaNia.Geometry.PointD(sourcePoint.X, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + opposite + rightShift, layout.Y + layout.Height + second + bottomShift));
                            yList.Add(new zaldaNia.Geometry.PointD(layout.X + layout.Width + opposite + rightShift, layout.Y - fourth + topShift));
                            yList.Add(new zaldaNia.Geometry.PointD(targetPoint.X, layout.Y - fourth + topShift));
                            break;
                    }

                    yList.Add(targetPoint);
                    break;
                }
            }

            return yList;
        }

        /// <summary>
        /// Per-edge value when the graph context holds A7aY data, otherwise the constructor
        /// default.
        /// </summary>
        private double GetFirstSegmentLength([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge edge) {
            var itemData = graph.Context.GetItemData<double>(A7aY);
            if (itemData != null) {
                return itemData[edge];
            }

            return defaultFirstSegmentLength;
        }

        /// <summary>
        /// False when no X7aE data is registered, so edges are orthogonal by default.
        /// </summary>
        private bool IsOctilinear([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge edge) {
            var itemData = graph.Context.GetItemData<bool>(X7aE);
            return itemData != null && itemData[edge];
        }

        /// <summary>
        /// With no data the minimum is 0, and only the thickness term stays in minLength.
        /// </summary>
        private double GetMinimumOctilinearSegmentLength([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge edge) {
            var itemData = graph.Context.GetItemData<double>(L7a3);
            if (itemData != null) {
                return itemData[edge];
            }

            return 0d;
        }

        /// <summary>
        /// Per-edge value when t7a1 data exists, otherwise the constructor default.
        /// </summary>
        private double GetLastSegmentLength([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge edge) {
            var itemData = graph.Context.GetItemData<double>(t7a1);
            if (itemData != null) {
                return itemData[edge];
            }

            return defaultLastSegmentLength;
        }

        /// <summary>
        /// Per-edge spacing when i7al data exists, otherwise the constructor value.
        /// </summary>
        private double GetEdgeDistance([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Edge edge) {
            var itemData = graph.Context.GetItemData<double>(i7al);
            if (itemData != null) {
                return itemData[edge];
            }

            return defaultEdgeDistance;
        }

        /// <summary>
        /// A per-node value when B7aA data exists. Otherwise the largest default distance is used:
        /// edge distance 10 with segment lengths 15 gives 15.
        /// </summary>
        private double GetNodeDistance([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node node) {
            var itemData = graph.Context.GetItemData<double>(B7aA);
            if (itemData != null) {
                return itemData[node];
            }

            return Math.Max(defaultEdgeDistance, Math.Max(defaultFirstSegmentLength, defaultLastSegmentLength));
        }

        /// <summary>
        /// 1 when no thickness data exists, which adds tan(π/8) ≈ 0.414 to the minimum octilinear
        /// length in AssignSegments.
        /// </summary>
        private double GetEdgeThickness(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge edge) {
            var itemData = graph.Context.GetItemData<double>(o7au);
            if (itemData != null) {
                return itemData[edge];
            }

            return 1d;
        }

        /// <summary>
        /// Builds the diagonal-cut point list for an octilinear loop. Each corner of the
        /// right-angle shape becomes two points cut back by a bend length from the segment data
        /// (mynZ - wynD, or for some ends oynj - Cyns or Cyns - oynj). Each side line lies at that
        /// segment's Rynv outside the node edge plus the grid shift. Types 0 to 3 and -2 treat a
        /// source side outside 0 to 3 as side 0; the other types add no points for it.
        /// </summary>
        private zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> CreateOctilinearPath(zaldaNia.Layout.Graph.NodeLayout layout, SelfLoopSegmentPlacer[] placers, LoopRecord info, int loopType, zaldaNia.Geometry.PointD sourceOffset, zaldaNia.Geometry.PointD targetOffset, GridPortSupport support, zaldaNia.Geometry.PointD anchor) {
            var yList = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
            var right = layout.X + layout.Width;
            var bottom = layout.Y + layout.Height;
            var invert = support.IsActive();
            var topShift = invert ? layout.Height * 0.5 + anchor.Y : 0d;
            var rightShift = invert ? -layout.Width * 0.5 + anchor.X : 0d;
            var bottomShift = invert ? -layout.Height * 0.5 + anchor.Y : 0d;
            var leftShift = invert ? layout.Width * 0.5 + anchor.X : 0d;
            // Absolute port positions: the node center plus the offsets, the same base that
            // GetPortLocation uses.
            var sourceX = layout.X + layout.Width * 0.5 + sourceOffset.X;
            var sourceY = layout.Y + layout.Height * 0.5 + sourceOffset.Y;
            var targetX = layout.X + layout.Width * 0.5 + targetOffset.X;
            var targetY = layout.Y + layout.Height * 0.5 + targetOffset.Y;
            switch (loopType) {
                case 0: {
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    // Length of each diagonal cut at both ends of this single-side loop.
                    var bend = first.mynZ - first.wynD;
                    switch (info.wycL) {
                        case 0:
                        default: {
                            // Example: layout.Y 0, no grid, Rynv 20, bend 5, source X 10 and
                            // target X 30 give (10, -15), (15, -20), (25, -20) and (30, -15).
                            var line = layout.Y + topShift - first.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, line + bend);
                            yList.Add(start);
                            // Each cut heads toward the other port, so the shape works whichever
                            // port comes first along the side.
                            var startX = sourceX < targetX ? sourceX + bend : sourceX - bend;
                            var turn1 = new zaldaNia.Geometry.PointD(startX, line);
                            yList.Add(turn1);
                            var endX = sourceX < targetX ? targetX - bend : targetX + bend;
                            var turn2 = new zaldaNia.Geometry.PointD(endX, turn1.Y);
                            yList.Add(turn2);
                            var end = new zaldaNia.Geometry.PointD(targetX, start.Y);
                            yList.Add(end);
                            break;
                        }
                        case 1: {
                            // The line lies beyond the right edge, so the cuts run in X toward the
                            // node and in Y toward the other port.
                            var line = right + rightShift + first.Rynv;
                            var start = new zaldaNia.Geometry.PointD(line - bend, sourceY);
                            yList.Add(start);
                            var startY = sourceY < targetY ? sourceY + bend : sourceY - bend;
                            var turn1 = new zaldaNia.Geometry.PointD(line, startY);
                            yList.Add(turn1);
                            var endY = sourceY < targetY ? targetY - bend : targetY + bend;
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, endY);
                            yList.Add(turn2);
                            var end = new zaldaNia.Geometry.PointD(start.X, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 2: {
                            var line = bottom + bottomShift + first.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, line - bend);
                            yList.Add(start);
                            var startX = sourceX < targetX ? sourceX + bend : sourceX - bend;
                            var turn1 = new zaldaNia.Geometry.PointD(startX, line);
                            yList.Add(turn1);
                            var endX = sourceX < targetX ? targetX - bend : targetX + bend;
                            var turn2 = new zaldaNia.Geometry.PointD(endX, turn1.Y);
                            yList.Add(turn2);
                            var end = new zaldaNia.Geometry.PointD(targetX, start.Y);
                            yList.Add(end);
                            break;
                        }
                        case 3: {
                            var line = layout.X + leftShift - first.Rynv;
                            var start = new zaldaNia.Geometry.PointD(line + bend, sourceY);
                            yList.Add(start);
                            var startY = sourceY < targetY ? sourceY + bend : sourceY - bend;
                            var turn1 = new zaldaNia.Geometry.PointD(line, startY);
                            yList.Add(turn1);
                            var endY = sourceY < targetY ? targetY - bend : targetY + bend;
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, endY);
                            yList.Add(turn2);
                            var end = new zaldaNia.Geometry.PointD(start.X, targetY);
                            yList.Add(end);
                            break;
                        }
                    }

                    break;
                }
                case 1: {
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN));
                    // The cut at the source end uses the first segment's mynZ - wynD, while the
                    // corner at the target end uses the last segment's oynj - Cyns.
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.oynj - last.Cyns;
                    switch (info.wycL) {
                        case 0:
                        default: {
                            // Six points: a cut at the source end, one at the shared corner and
                            // one at the target end. Example with a 40 × 20 node at (0, 0), no
                            // grid, Rynv 10 and 12, bends 3 and 4, source X 25 and target Y 12:
                            // (25, -7), (28, -10), (48, -10), (52, -6), (52, 8), (48, 12).
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(targetLine - lastBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(targetLine, turn2.Y + lastBend);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetY - lastBend);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(turn4.X - lastBend, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 1: {
                            // From side 1 the path runs down to the side 2 line and in to the
                            // target, cutting each corner the same way.
                            var sourceLine = right + rightShift + first.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, targetLine - lastBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(turn2.X - lastBend, targetLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetX + lastBend, turn3.Y);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y - lastBend);
                            yList.Add(end);
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(targetLine + lastBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(targetLine, turn2.Y - lastBend);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetY + lastBend);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(turn4.X + lastBend, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, targetLine + lastBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(turn2.X + lastBend, targetLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetX - lastBend, turn3.Y);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y + lastBend);
                            yList.Add(end);
                            break;
                        }
                    }

                    break;
                }
                case 2: {
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    // Middle segment on the side after the source, matching AssignSegments for
                    // type 2.
                    var middle = placers[info.wycL + 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN));
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.oynj - last.Cyns;
                    switch (info.wycL) {
                        case 0:
                        default: {
                            // Eight points with cuts at the source end, the two middle corners and
                            // the target end. The second middle corner reuses start.Y, so the
                            // first cut also decides where the middle line turns back.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var middleLine = right + rightShift + middle.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(middleLine - firstBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(middleLine, start.Y);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetLine - lastBend);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(turn4.X - lastBend, targetLine);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(targetX + lastBend, turn5.Y);
                            yList.Add(turn6);
                            // The end reuses turn4's Y, so the target-side cut mirrors the one
                            // before it.
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y);
                            yList.Add(end);
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var middleLine = bottom + bottomShift + middle.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, middleLine - firstBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(start.X, middleLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetLine + lastBend, turn3.Y);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(targetLine, turn4.Y - lastBend);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(turn5.X, targetY + lastBend);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(turn4.X, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var middleLine = layout.X + leftShift - middle.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(middleLine + firstBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(middleLine, start.Y);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetLine + lastBend);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(turn4.X + lastBend, targetLine);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(targetX - lastBend, turn5.Y);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y);
                            yList.Add(end);
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var middleLine = layout.Y + topShift - middle.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, middleLine + firstBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(start.X, middleLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetLine - lastBend, turn3.Y);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(targetLine, turn4.Y + lastBend);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(turn5.X, targetY - lastBend);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(turn4.X, targetY);
                            yList.Add(end);
                            break;
                        }
                    }

                    break;
                }
                case 3: {
                    // Mirror of type 1: the target is on the side before the source, so the source
                    // cut turns toward that side.
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN));
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.oynj - last.Cyns;
                    switch (info.wycL) {
                        case 0:
                        default: {
                            // From side 0, the path goes toward smaller X to the side 3 line and
                            // then to the target Y.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(targetLine + lastBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(targetLine, turn2.Y + lastBend);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetY - lastBend);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(turn4.X + lastBend, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, targetLine + lastBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(turn2.X - lastBend, targetLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetX + lastBend, turn3.Y);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y + lastBend);
                            yList.Add(end);
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(targetLine - lastBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(targetLine, turn2.Y - lastBend);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetY + lastBend);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(turn4.X - lastBend, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, targetLine - lastBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(turn2.X + lastBend, targetLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetX - lastBend, turn3.Y);
                            yList.Add(turn4);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y - lastBend);
                            yList.Add(end);
                            break;
                        }
                    }

                    break;
                }
                case 4: {
                    // Both ends are read under separate keys because they share one placer.
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN, true));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN, false));
                    var second = placers[info.wycL + 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var opposite = placers[info.wycL + 2 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var fourth = placers[info.Hycm - 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    // Both end cuts use mynZ - wynD here, and the opposite segment's first corner
                    // uses Cyns - oynj.
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.mynZ - last.wynD;
                    var secondBend = second.mynZ - second.wynD;
                    var oppositeBend = opposite.mynZ - opposite.wynD;
                    var oppositeTurn = opposite.Cyns - opposite.oynj;
                    var fourthBend = fourth.mynZ - fourth.wynD;
                    switch (info.wycL) {
                        case 0: {
                            // Twelve points, two per corner: the source end, the source-to-second
                            // corner, both corners of the opposite line, the fourth-to-target
                            // corner and the target end.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var secondLine = right + rightShift + second.Rynv;
                            var oppositeLine = bottom + bottomShift + opposite.Rynv;
                            var fourthLine = layout.X + leftShift - fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, oppositeLine + oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + oppositeTurn, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine + oppositeBend, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, oppositeLine - oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, targetLine + fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine + fourthBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX - lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine + lastBend));
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var secondLine = bottom + bottomShift + second.Rynv;
                            var oppositeLine = layout.X + leftShift - opposite.Rynv;
                            var fourthLine = layout.Y + topShift - fourth.Rynv;
                            // From side 1 the path runs down along the source line, across the
                            // side 2 line, up the side 3 line and over the side 0 line back to the
                            // target.
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine - oppositeTurn, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, secondLine + oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, fourthLine + oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine + oppositeBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - fourthBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, fourthLine + fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY - lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - lastBend, targetY));
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var secondLine = layout.X + leftShift - second.Rynv;
                            var oppositeLine = layout.Y + topShift - opposite.Rynv;
                            var fourthLine = right + rightShift + fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, oppositeLine - oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - oppositeTurn, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine - oppositeBend, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, oppositeLine + oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, targetLine - fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine - fourthBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX + lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine - lastBend));
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var secondLine = layout.Y + topShift - second.Rynv;
                            var oppositeLine = right + rightShift + opposite.Rynv;
                            var fourthLine = bottom + bottomShift + fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine + oppositeTurn, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, secondLine - oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, fourthLine - oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine - oppositeBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + fourthBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, fourthLine - fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY + lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + lastBend, targetY));
                            break;
                        }
                    }

                    break;
                }
                case -1: {
                    // Types -1 and -3 read four segments; the last one gives both a corner cut
                    // (mynZ - wynD) and an end cut (lastTurn, Cyns - oynj).
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN));
                    var second = placers[info.wycL - 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var third = placers[info.Hycm + 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.mynZ - last.wynD;
                    var lastTurn = last.Cyns - last.oynj;
                    var secondBend = second.mynZ - second.wynD;
                    var thirdBend = third.mynZ - third.wynD;
                    switch (info.wycL) {
                        case 0: {
                            // Ten points: the source end cut, three corner pairs and the target
                            // end cut.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var secondLine = layout.X + leftShift - second.Rynv;
                            var thirdLine = bottom + bottomShift + third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine + secondBend));
                            // The corner into the third line uses secondBend on the vertical leg
                            // and thirdBend on the horizontal one.
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, thirdLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, thirdLine - lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY - lastTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + lastTurn, targetY));
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var secondLine = layout.Y + topShift - second.Rynv;
                            var thirdLine = layout.X + leftShift - third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine + secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, secondLine + thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, targetLine - thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine + lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX + lastTurn, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine + lastTurn));
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var secondLine = right + rightShift + second.Rynv;
                            var thirdLine = layout.Y + topShift - third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, thirdLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, thirdLine + lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY + lastTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - lastTurn, targetY));
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var secondLine = bottom + bottomShift + second.Rynv;
                            var thirdLine = right + rightShift + third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine - secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, secondLine - thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, targetLine + thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine - lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX - lastTurn, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine - lastTurn));
                            break;
                        }
                    }

                    break;
                }
                case -2: {
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    // Middle segment on the side before the source, matching AssignSegments for
                    // -2.
                    var middle = placers[info.wycL - 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN));
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.oynj - last.Cyns;
                    switch (info.wycL) {
                        case 0:
                        default: {
                            // Same eight-point shape as type 2, turning toward smaller X first.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var middleLine = layout.X + leftShift - middle.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(middleLine + firstBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(middleLine, start.Y);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetLine - lastBend);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(turn4.X + lastBend, targetLine);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(targetX - lastBend, turn5.Y);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y);
                            yList.Add(end);
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var middleLine = layout.Y + topShift - middle.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, middleLine + firstBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(start.X, middleLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetLine + lastBend, turn3.Y);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(targetLine, turn4.Y + lastBend);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(turn5.X, targetY - lastBend);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(turn4.X, targetY);
                            yList.Add(end);
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var middleLine = right + rightShift + middle.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(middleLine - firstBend, turn1.Y);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(middleLine, start.Y);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(turn3.X, targetLine + lastBend);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(turn4.X - lastBend, targetLine);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(targetX + lastBend, turn5.Y);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(targetX, turn4.Y);
                            yList.Add(end);
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var middleLine = bottom + bottomShift + middle.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var start = new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY);
                            yList.Add(start);
                            var turn1 = new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend);
                            yList.Add(turn1);
                            var turn2 = new zaldaNia.Geometry.PointD(turn1.X, middleLine - firstBend);
                            yList.Add(turn2);
                            var turn3 = new zaldaNia.Geometry.PointD(start.X, middleLine);
                            yList.Add(turn3);
                            var turn4 = new zaldaNia.Geometry.PointD(targetLine - lastBend, turn3.Y);
                            yList.Add(turn4);
                            var turn5 = new zaldaNia.Geometry.PointD(targetLine, turn4.Y - lastBend);
                            yList.Add(turn5);
                            var turn6 = new zaldaNia.Geometry.PointD(turn5.X, targetY + lastBend);
                            yList.Add(turn6);
                            var end = new zaldaNia.Geometry.PointD(turn4.X, targetY);
                            yList.Add(end);
                            break;
                        }
                    }

                    break;
                }
                case -3: {
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN));
                    // Like -1 but turning the other way: second is after the source and third
                    // before the target.
                    var second = placers[info.wycL + 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var third = placers[info.Hycm - 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.mynZ - last.wynD;
                    var lastTurn = last.Cyns - last.oynj;
                    var secondBend = second.mynZ - second.wynD;
                    var thirdBend = third.mynZ - third.wynD;
                    switch (info.wycL) {
                        case 0: {
                            // Ten points toward larger X first, then down the side 2 line and in
                            // to the target on side 3.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var secondLine = right + rightShift + second.Rynv;
                            var thirdLine = bottom + bottomShift + third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, thirdLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, thirdLine - lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY - lastTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - lastTurn, targetY));
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var secondLine = bottom + bottomShift + second.Rynv;
                            var thirdLine = layout.X + leftShift - third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine + secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, secondLine - thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, targetLine + thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine + lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX + lastTurn, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine - lastTurn));
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var secondLine = layout.X + leftShift - second.Rynv;
                            var thirdLine = layout.Y + topShift - third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, thirdLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - thirdBend, thirdLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, thirdLine + lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY + lastTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + lastTurn, targetY));
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var secondLine = layout.Y + topShift - second.Rynv;
                            var thirdLine = right + rightShift + third.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine - secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, secondLine + thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine, targetLine - thirdBend));
                            yList.Add(new zaldaNia.Geometry.PointD(thirdLine - lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX - lastTurn, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine + lastTurn));
                            break;
                        }
                    }

                    break;
                }
                case -4: {
                    // Mirror of type 4 with separate end keys: second is before the source and
                    // fourth after the target.
                    var first = placers[info.wycL].GetSegmentData(new SegmentKey(info.oycN, true));
                    var last = placers[info.Hycm].GetSegmentData(new SegmentKey(info.oycN, false));
                    var second = placers[info.wycL - 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var opposite = placers[info.wycL + 2 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var fourth = placers[info.Hycm + 1 & 3].GetSegmentData(new SegmentKey(info.oycN));
                    var firstBend = first.mynZ - first.wynD;
                    var lastBend = last.mynZ - last.wynD;
                    var secondBend = second.mynZ - second.wynD;
                    var oppositeBend = opposite.mynZ - opposite.wynD;
                    var oppositeTurn = opposite.Cyns - opposite.oynj;
                    var fourthBend = fourth.mynZ - fourth.wynD;
                    switch (info.wycL) {
                        case 0: {
                            // Twelve points running first toward smaller X, then around the bottom
                            // and the right back to the target on side 0.
                            var sourceLine = layout.Y + topShift - first.Rynv;
                            var targetLine = layout.Y + topShift - last.Rynv;
                            var secondLine = layout.X + leftShift - second.Rynv;
                            var oppositeLine = bottom + bottomShift + opposite.Rynv;
                            var fourthLine = right + rightShift + fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX - firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, oppositeLine + oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - oppositeTurn, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine - oppositeBend, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, oppositeLine - oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, targetLine + fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine - fourthBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX + lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine + lastBend));
                            break;
                        }
                        case 1: {
                            var sourceLine = right + rightShift + first.Rynv;
                            var targetLine = right + rightShift + last.Rynv;
                            var secondLine = layout.Y + topShift - second.Rynv;
                            var oppositeLine = layout.X + leftShift - opposite.Rynv;
                            var fourthLine = bottom + bottomShift + fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine + secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine - secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine - oppositeTurn, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, secondLine - oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, fourthLine - oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine + oppositeBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - fourthBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, fourthLine - fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY + lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine - lastBend, targetY));
                            break;
                        }
                        case 2: {
                            var sourceLine = bottom + bottomShift + first.Rynv;
                            var targetLine = bottom + bottomShift + last.Rynv;
                            var secondLine = right + rightShift + second.Rynv;
                            var oppositeLine = layout.Y + topShift - opposite.Rynv;
                            var fourthLine = layout.X + leftShift - fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX, sourceLine - firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceX + firstBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine - secondBend, sourceLine));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, sourceLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine, oppositeLine - oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(secondLine + oppositeTurn, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine + oppositeBend, oppositeLine));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, oppositeLine + oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine, targetLine - fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(fourthLine + fourthBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX - lastBend, targetLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetX, targetLine - lastBend));
                            break;
                        }
                        case 3: {
                            var sourceLine = layout.X + leftShift - first.Rynv;
                            var targetLine = layout.X + leftShift - last.Rynv;
                            var secondLine = bottom + bottomShift + second.Rynv;
                            var oppositeLine = right + rightShift + opposite.Rynv;
                            var fourthLine = layout.Y + topShift - fourth.Rynv;
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + firstBend, sourceY));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, sourceY + firstBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine, secondLine - secondBend));
                            yList.Add(new zaldaNia.Geometry.PointD(sourceLine + secondBend, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine + oppositeTurn, secondLine));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, secondLine + oppositeTurn));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine, fourthLine + oppositeBend));
                            yList.Add(new zaldaNia.Geometry.PointD(oppositeLine - oppositeBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + fourthBend, fourthLine));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, fourthLine + fourthBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine, targetY - lastBend));
                            yList.Add(new zaldaNia.Geometry.PointD(targetLine + lastBend, targetY));
                            break;
                        }
                    }

                    break;
                }
            }

            return yList;
        }

        /// <summary>
        /// Outer point for a port. Along the side it takes the port's center-relative coordinate;
        /// across it, the node edge moved out by distance. With grid support the edge term is
        /// corrected by half the node size and the anchor, using +anchor for sides 0 and 3 and
        /// -anchor for sides 1 and 2. Any side other than 1, 2 or 3 is treated as side 0. Example
        /// without grid: a 40 × 20 node at (0, 0), offset (5, 0), side 0 and distance 12 give (25,
        /// -12).
        /// </summary>
        private static zaldaNia.Geometry.PointD GetPortLocation(zaldaNia.Layout.Graph.NodeLayout layout, zaldaNia.Geometry.PointD offset, int side, double distance, GridPortSupport support, zaldaNia.Geometry.PointD anchor) {
            var invert = support.IsActive();
            double horizontalShift;
            double verticalShift;
            // Both shifts are 0 without grid support, leaving plain edge coordinates.
            if (side == 0 || side == 3) {
                horizontalShift = invert ? layout.Width * 0.5 + anchor.X : 0d;
                verticalShift = invert ? layout.Height * 0.5 + anchor.Y : 0d;
            } else {
                horizontalShift = invert ? layout.Width * 0.5 - anchor.X : 0d;
                verticalShift = invert ? layout.Height * 0.5 - anchor.Y : 0d;
            }

            switch (side) {
                case 1:
                    // Side 1 gives layout.X + Width - Width/2 + anchor.X + distance, which is the
                    // center X plus anchor.X plus distance.
                    return new zaldaNia.Geometry.PointD(layout.X + layout.Width + distance - horizontalShift, layout.Y + layout.Height * 0.5 + offset.Y);
                case 2:
                    return new zaldaNia.Geometry.PointD(offset.X + layout.X + layout.Width * 0.5, layout.Y + layout.Height - verticalShift + distance);
                case 3:
                    return new zaldaNia.Geometry.PointD(layout.X + horizontalShift - distance, layout.Y + layout.Height * 0.5 + offset.Y);
                default:
                    return new zaldaNia.Geometry.PointD(offset.X + layout.X + layout.Width * 0.5, layout.Y + verticalShift - distance);
            }
        }
    }
}

/*
 * Provides geometry helpers over a LayoutGraph: finding the dominant travel direction of edge
 * segments, deciding by majority whether routing is orthogonal or octilinear, shifting nodes with
 * their inner bends, accumulating bounding boxes, clipping edge paths at node borders, trimming
 * crowded path end points and building convex hulls. The bounds methods all feed into
 * CalculateBounds, which grows one MutableRectangle through AddNode, AddEdge, AddRect and
 * AddPoint. Path clipping has ClipPath call FindFirstOutside, FindLastOutside and GetClippedLength
 * to size the result, and CalculateBorderIntersection supplies the cut points. No state is kept
 * between calls.
 */
namespace W3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using zaldaNia.Annotations;
    using zaldaNia.Geometry;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal static class LayoutGraphUtil
    {
        /// <summary>
        /// Returns the direction that clearly dominates segment travel among the considered edges,
        /// or EdgeDirection.vOk when none does; a null considerEdges counts every edge.
        /// </summary>
        internal static EdgeDirection GetMainEdgeDirection([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Edge, bool> considerEdges)
        {
            // Total segment count, one more than the bend count per edge, which
            // EvaluateDirectionCounts uses as the base of its 30% threshold.
            int num = 0;
            int[] array = new int[4];

            foreach (Edge edge in graph.Edges)
            {
                if (considerEdges == null || considerEdges[edge])
                {
                    num += edge.Bends.Count + 1;
                    foreach (LineSegment lineSegment in GraphPathHelpers.GetPathSegments(edge))
                    {
                        CountSegmentDirection(lineSegment, array);
                    }
                }
            }

            return EvaluateDirectionCounts(array, num);
        }

        internal static bool IsOrthogonal([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Edge, bool> considerEdges, double epsilon = 0.0001)
        {
            // tjQ.IjS makes CheckEdgeStyle reject any segment that moves more than epsilon along
            // both axes.
            return CheckEdgeStyle(graph, considerEdges, tjQ.IjS, epsilon);
        }

        internal static bool IsOctilinear([NotNull] LayoutGraph graph, [CanBeNull] IMapper<Edge, bool> considerEdges, double epsilon = 0.0001)
        {
            // tjQ.Mji also accepts such a segment when its absolute X and Y extents differ by at
            // most epsilon, that is, a 45-degree diagonal.
            return CheckEdgeStyle(graph, considerEdges, tjQ.Mji, epsilon);
        }

        /// <summary>
        /// Decides by majority rather than requiring every edge to pass: i counts considered edges,
        /// k counts those without bends, and j counts those whose every segment passes the style
        /// test.
        /// </summary>
        private static bool CheckEdgeStyle(LayoutGraph a, IMapper<Edge, bool> b, tjQ c, double d)
        {
            int i = 0;
            int j = 0;
            int k = 0;

            foreach (Edge edge in a.Edges)
            {
                if (b == null || b[edge])
                {
                    i++;
                    if (edge.Bends.Count == 0)
                    {
                        k++;
                    }

                    var isEdgeOrthogonal = true;

                    foreach (LineSegment lineSegment in GraphPathHelpers.GetPathSegments(edge))
                    {
                        double num = Math.Abs(lineSegment.DeltaX);
                        double num2 = Math.Abs(lineSegment.DeltaY);
                        // With d = 0.0001, a segment with dx=3, dy=4 fails under either style,
                        // while dx=3, dy=3 fails only under tjQ.IjS.
                        if (num > d && num2 > d && (c == tjQ.IjS || Math.Abs(num - num2) > d))
                        {
                            isEdgeOrthogonal = false;
                            break;
                        }
                    }

                    if (isEdgeOrthogonal)
                    {
                        j++;
                    }
                }
            }

            // True when all considered edges pass, including when none are considered (0 == 0), or
            // when passing edges outnumber bendless ones and exceed half. Example: i=10, k=3, j=6
            // gives 6 > 3 and 6 > 5, so true; with k=6 the result would be false.
            if (j == i || (j > k && j > 0.5 * i))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks a candidate by three successive comparisons of its bucket against buckets 0, 3 and
        /// 1, then reports the candidate's opposite only when that opposite is decisive.
        /// </summary>
        private static EdgeDirection EvaluateDirectionCounts(int[] a, int b)
        {
            EdgeDirection direction = EdgeDirection.xOa;
            EdgeDirection opposite = EdgeDirection.bO9;
            if (a[(int)direction] > a[0])
            {
                direction = EdgeDirection.bO9;
                opposite = EdgeDirection.xOa;
            }

            if (a[(int)direction] > a[3])
            {
                direction = EdgeDirection.mOc;
                opposite = EdgeDirection.GOq;
            }

            if (a[(int)direction] > a[1])
            {
                direction = EdgeDirection.GOq;
                opposite = EdgeDirection.mOc;
            }

            // The opposite must exceed 30% of all segments and five times the candidate's count.
            // With b=20, an opposite count of 8 and a candidate count of 1, 8 > 6 and 8 > 5 hold,
            // so the opposite is returned; a candidate count of 2 would yield vOk.
            if (a[(int)opposite] > 0.3 * b && a[(int)opposite] > 5 * a[(int)direction])
            {
                return opposite;
            }

            return EdgeDirection.vOk;
        }

        /// <summary>
        /// Adds one vote per axis of motion: index 1 for rising X, 3 for falling X, 0 for rising Y,
        /// 2 for falling Y. A diagonal segment votes in one X and one Y bucket, and an axis with
        /// equal end coordinates adds nothing.
        /// </summary>
        private static void CountSegmentDirection(LineSegment a, int[] b)
        {
            PointD firstEndPoint = a.FirstEndPoint;
            PointD secondEndPoint = a.SecondEndPoint;
            if (firstEndPoint.X < secondEndPoint.X)
            {
                b[1]++;
            }
            else if (firstEndPoint.X > secondEndPoint.X)
            {
                b[3]++;
            }

            if (firstEndPoint.Y < secondEndPoint.Y)
            {
                b[0]++;
                // The early return only skips the falling-Y test, which cannot hold once Y is
                // rising.
                return;
            }

            if (firstEndPoint.Y > secondEndPoint.Y)
            {
                b[2]++;
            }
        }

        /// <summary>
        /// Shifts every affected node by (a, b); a node listed twice in affectedNodes is shifted
        /// twice, because only set membership is deduplicated.
        /// </summary>
        internal static void MoveNodes([NotNull] LayoutGraph graph, [NotNull] ILinkedItemEnumerable<Node> affectedNodes, double a, double b)
        {
            HashSet<Node> hashSet = new HashSet<Node>();
            foreach (Node node in affectedNodes)
            {
                node.Layout.X += a;
                node.Layout.Y += b;
                hashSet.Add(node);
            }

            // Bends move only on edges whose two ends both moved, so such edges keep their shape;
            // edges with only one moved end keep their bends in place.
            foreach (Edge edge in graph.Edges)
            {
                if (hashSet.Contains(edge.Source) && hashSet.Contains(edge.Target))
                {
                    foreach (Bend bend in edge.Bends)
                    {
                        bend.X += a;
                        bend.Y += b;
                    }
                }
            }
        }

        [NotNull]
        internal static RectD GetNodeBounds([NotNull] IEnumerable<Node> nodes)
        {
            return CalculateBounds(null, nodes, Enumerable.Empty<Edge>(), false, false, false);
        }

        [NotNull]
        internal static RectD GetBounds([NotNull] IEnumerable<Node> nodes, [NotNull] IEnumerable<Edge> edges)
        {
            return CalculateBounds(null, nodes, edges, false, false, false);
        }

        [NotNull]
        internal static RectD GetBounds([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Node> nodes, [NotNull] IEnumerable<Edge> edges, bool includeNodeLabels, bool includeEdgeLabels, bool honorNodeMargins = false)
        {
            return CalculateBounds(graph, nodes, edges, includeNodeLabels, includeEdgeLabels, honorNodeMargins);
        }

        [NotNull]
        internal static RectD GetGraphBounds([NotNull] LayoutGraph graph, bool includeNodeLabels = false, bool includeEdgeLabels = false, bool honorNodeMargins = false)
        {
            // An empty graph returns RectD.Empty directly instead of whatever an untouched
            // accumulator would yield.
            if (graph.IsEmpty)
            {
                return RectD.Empty;
            }

            return GetBounds(graph, graph.Nodes, graph.Edges, includeNodeLabels, includeEdgeLabels, honorNodeMargins);
        }

        /// <summary>
        /// Folds nodes (optionally enlarged by margins), their labels when c is set, edge paths,
        /// and their labels when d is set into one rectangle. Margins apply only when e is set, a
        /// graph is given and it has margin data, so the overloads that pass a null graph never use
        /// margins.
        /// </summary>
        internal static RectD CalculateBounds(LayoutGraph graph, IEnumerable<Node> a, IEnumerable<Edge> b, bool c = false, bool d = false, bool e = false)
        {
            MutableRectangle mutableRectangle = new MutableRectangle();
            bool flag = e && graph != null && NodeMarginSupport.HasMargins(graph);
            foreach (Node node in a)
            {
                InsetsD? insets = (flag ? new InsetsD?(NodeMarginSupport.GetMargins(graph, node)) : null);
                AddNode(mutableRectangle, node, insets);
                if (c)
                {
                    foreach (NodeLabel nodeLabel in node.Labels)
                    {
                        RectD bounds = nodeLabel.Layout.GetBounds();
                        AddRect(mutableRectangle, bounds);
                    }
                }
            }

            foreach (Edge edge in b)
            {
                AddEdge(mutableRectangle, edge);
                if (d)
                {
                    foreach (EdgeLabel edgeLabel in edge.Labels)
                    {
                        RectD bounds2 = edgeLabel.Layout.GetBounds();
                        AddRect(mutableRectangle, bounds2);
                    }
                }
            }

            return mutableRectangle.ToRectD();
        }

        /// <summary>
        /// A negative width or height marks the accumulator as holding nothing yet, so the first
        /// point replaces it as a zero-size rectangle; later points widen the box to cover them.
        /// </summary>
        private static void AddPoint(MutableRectangle a, PointD b)
        {
            if (a.Width < 0.0 || a.Height < 0.0)
            {
                a.SetShape(b.X, b.Y, 0.0, 0.0);
                return;
            }

            double num = Math.Min(a.X, b.X);
            double num2 = Math.Min(a.Y, b.Y);
            double num3 = Math.Max(RectangleOps.MaxX(a), b.X);
            double num4 = Math.Max(RectangleOps.MaxY(a), b.Y);
            a.SetShape(num, num2, num3 - num, num4 - num2);
        }

        private static void AddRect(MutableRectangle a, RectD b)
        {
            if (a.Width < 0.0 || a.Height < 0.0)
            {
                a.SetShape(b.X, b.Y, b.Width, b.Height);
                return;
            }

            // An input rectangle with negative size is ignored once the accumulator holds
            // something; as the first input it is copied in and leaves the accumulator still
            // counted as empty.
            if (b.Width < 0.0 || b.Height < 0.0)
            {
                return;
            }

            double num = Math.Min(a.X, b.X);
            double num2 = Math.Min(a.Y, b.Y);
            double num3 = Math.Max(RectangleOps.MaxX(a), b.GetMaxX());
            double num4 = Math.Max(RectangleOps.MaxY(a), b.GetMaxY());
            a.SetShape(num, num2, num3 - num, num4 - num2);
        }

        /// <summary>
        /// Enlarges the node box by the insets before merging: X=10, Width=30 with Left=5 and
        /// Right=5 becomes X=5, Width=40.
        /// </summary>
        private static void AddNode(MutableRectangle a, Node b, InsetsD? c = null)
        {
            NodeLayout layout = b.Layout;
            double num = layout.X;
            double num2 = layout.Y;
            double num3 = layout.Width;
            double num4 = layout.Height;
            if (c != null)
            {
                num -= c.Value.Left;
                num2 -= c.Value.Top;
                num3 += c.Value.Left + c.Value.Right;
                num4 += c.Value.Top + c.Value.Bottom;
            }

            if (a.Width < 0.0 || a.Height < 0.0)
            {
                a.SetShape(num, num2, num3, num4);
                return;
            }

            // As in AddRect, the negative-size check comes after the empty case, so a
            // negative-size first node is taken as is.
            if (num3 < 0.0 || num4 < 0.0)
            {
                return;
            }

            double num5 = Math.Min(a.X, num);
            double num6 = Math.Min(a.Y, num2);
            double num7 = Math.Max(RectangleOps.MaxX(a), num + num3);
            double num8 = Math.Max(RectangleOps.MaxY(a), num2 + num4);
            a.SetShape(num5, num6, num7 - num5, num8 - num6);
        }

        /// <summary>
        /// An edge's extent comes only from its port locations and bends, so its path counts as its
        /// polyline vertices.
        /// </summary>
        private static void AddEdge(MutableRectangle a, Edge b)
        {
            AddPoint(a, b.SourcePortLocation);
            AddPoint(a, b.TargetPortLocation);
            foreach (Bend bend in b.Bends)
            {
                AddPoint(a, bend.Location);
            }
        }

        /// <summary>
        /// Rebuilds absolute path points from the stored data by adding pathData.lX5Y and
        /// pathData.bX51 to the centers of the source and target boxes enlarged by outset, with
        /// pathData.BX5l copied between them. It then clips the path at those enlarged boxes.
        /// </summary>
        internal static PointD[] ClipPathAtNodes([NotNull] StoredEdgePath pathData, [NotNull] NodeLayout source, [NotNull] NodeLayout target, double outset = 0.0)
        {
            RectD bounds = source.Bounds.GetEnlarged(outset);
            RectD bounds2 = target.Bounds.GetEnlarged(outset);
            var array = new PointD[pathData.BX5l.Length + 2];
            array[0] = pathData.lX5Y + bounds.GetCenter();
            Array.Copy(pathData.BX5l, 0, array, 1, pathData.BX5l.Length);
            array[array.Length - 1] = pathData.bX51 + bounds2.GetCenter();
            return ClipPath(array, bounds, bounds2);
        }

        /// <summary>
        /// Returns the part of path a between the last exit from source box b and the first entry
        /// into target box c, with cut points on the borders. Returns an empty array when every
        /// point lies inside b, and a itself when the computed length is zero.
        /// </summary>
        internal static PointD[] ClipPath(PointD[] a, RectD b, RectD c)
        {
            int num = FindFirstOutside(b, a);
            if (num < 0)
            {
                return Array.Empty<PointD>();
            }

            int num2 = FindLastOutside(c, a, num);
            int num3 = GetClippedLength(a.Length, num, num2);
            if (num3 == 0)
            {
                return a;
            }

            var array = new PointD[num3];
            int num4 = 0;
            // Point num-1 lies inside b, so the segment toward a[num] crosses b's border, and that
            // crossing becomes the new start.
            if (num > 0)
            {
                array[num4++] = GetBorderIntersection(b, a[num - 1], a[num]);
            }

            for (int i = num; i <= num2; i++)
            {
                array[num4++] = a[i];
            }

            // If the last point is already outside c, there is nothing after it to clip.
            if (num2 == a.Length - 1)
            {
                return array;
            }

            // a[num2+1] lies inside c, so the ray from it back toward the last kept point gives
            // the entry point on c's border.
            array[num4] = GetBorderIntersection(c, a[num2 + 1], array[num4 - 1]);
            return array;
        }

        /// <summary>
        /// Counts the kept points a[b..c], plus one slot for the source cut when b &gt; 0 and one
        /// for the target cut when c is not the last index. Example: length 6, b=1, c=3 gives
        /// 3+1+1=5.
        /// </summary>
        private static int GetClippedLength(int a, int b, int c)
        {
            int num = c - b + 1;
            if (b > 0)
            {
                num++;
            }

            if (c != a - 1 && num > 0)
            {
                num++;
            }

            return num;
        }

        /// <summary>
        /// Index of the first point outside a, or -1 when all points are inside; an empty b makes
        /// b[0] throw.
        /// </summary>
        private static int FindFirstOutside(RectD a, PointD[] b)
        {
            int num = 0;
            while (Contains(a, b[num]))
            {
                num++;
                if (num == b.Length)
                {
                    return -1;
                }
            }

            return num;
        }

        /// <summary>
        /// Scans back from the end, not past c, for a point outside a; stopping below c returns
        /// c-1, and -1 comes back only when c is 0.
        /// </summary>
        private static int FindLastOutside(RectD a, PointD[] b, int c)
        {
            int num = b.Length - 1;
            while (num >= c && Contains(a, b[num]))
            {
                num--;
                if (num == -1)
                {
                    return -1;
                }
            }

            return num;
        }

        /// <summary>
        /// Borders are inclusive, so a point exactly on a side of the rectangle counts as inside
        /// and is clipped away.
        /// </summary>
        internal static bool Contains(RectD a, PointD b)
        {
            return b.X >= a.X && b.Y >= a.Y && b.X <= a.X + a.Width && b.Y <= a.Y + a.Height;
        }

        private static PointD GetBorderIntersection(RectD a, PointD b, PointD c)
        {
            MutablePoint mutablePoint = CalculateBorderIntersection(a.X, a.Y, a.Width, a.Height, b.X, b.Y, c.X, c.Y, null);
            return new PointD(mutablePoint.X, mutablePoint.Y);
        }

        /// <summary>
        /// When the start (e, g) lies in the rectangle (a, b, c, d), casts a ray toward (h, i) and
        /// returns where it leaves; otherwise it returns the start unchanged. Example: rect (0, 0,
        /// 10, 10), start (5, 5), toward (15, 10): the slope is 0.5, Y at X=10 is 7.5, so the
        /// result is (10, 7.5).
        /// </summary>
        private static MutablePoint CalculateBorderIntersection(double a, double b, double c, double d, double e, double g, double h, double i, MutablePoint result)
        {
            if (result == null)
            {
                result = new MutablePoint();
            }

            if (e >= a && g >= b && e <= a + c && g <= b + d)
            {
                double num = h - e;
                double num2 = i - g;
                // A vertical ray falls back to the bottom side b+d when dy is also 0, so two
                // identical points give (e, b+d).
                if (num == 0.0)
                {
                    if (num2 < 0.0)
                    {
                        result.X = e;
                        result.Y = b;
                        return result;
                    }

                    result.X = e;
                    result.Y = b + d;
                    return result;
                }

                if (num2 == 0.0)
                {
                    if (num < 0.0)
                    {
                        result.X = a;
                        result.Y = g;
                        return result;
                    }

                    result.X = a + c;
                    result.Y = g;
                    return result;
                }

                // The Y value at the right side (dx > 0) or the left side (otherwise) decides the
                // exit: below b means the top side was crossed first, above b+d means the bottom
                // side, else the vertical side itself.
                double num3 = num2 / num;
                if (num > 0.0)
                {
                    double num4 = g + num3 * (a + c - e);
                    if (num4 < b)
                    {
                        result.X = e + (b - g) / num3;
                        result.Y = b;
                        return result;
                    }

                    if (num4 <= b + d)
                    {
                        result.X = a + c;
                        result.Y = num4;
                        return result;
                    }

                    result.X = e + (b + d - g) / num3;
                    result.Y = b + d;
                    return result;
                }

                double num5 = g + num3 * (a - e);
                if (num5 < b)
                {
                    result.X = e + (b - g) / num3;
                    result.Y = b;
                    return result;
                }

                if (num5 <= b + d)
                {
                    result.X = a;
                    result.Y = num5;
                    return result;
                }

                result.X = e + (b + d - g) / num3;
                result.Y = b + d;
                return result;
            }

            result.X = e;
            result.Y = g;
            return result;
        }

        internal static bool HasNaN(IOrientedRectangle a)
        {
            return double.IsNaN(a.AnchorX) || double.IsNaN(a.AnchorY) || double.IsNaN(a.Width) || double.IsNaN(a.Height) || double.IsNaN(a.UpX) || double.IsNaN(a.UpY);
        }

        /// <summary>
        /// Treats a positive UpY as upside down, negates the up vector and writes back the saved
        /// center so the box turns in place; returns whether it flipped.
        /// </summary>
        internal static bool FlipIfUpsideDown([NotNull] OrientedRectangle rect)
        {
            double upY = rect.UpY;
            if (upY > 0.0)
            {
                PointD center = rect.Center;
                RectangleOps.SetUpVector(rect, -rect.UpX, -upY);
                rect.Center = center;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops interior points closer than b to either end point and always keeps both end
        /// points. Lists of fewer than three points, or with nothing to drop, come back as the same
        /// instance.
        /// </summary>
        internal static List<PointD> RemoveNearEndPoints(List<PointD> a, double b)
        {
            if (a.Count < 3)
            {
                return a;
            }

            // num ends at the first index whose point is at least b from the first point, and num2
            // at the last index before the end whose point is at least b from the last point.
            int num = 1;
            PointD pointD = a[0];
            for (int i = 1; i < a.Count; i++)
            {
                if (pointD.DistanceTo(a[i]) >= b)
                {
                    num = i;
                    break;
                }
            }

            int num2 = a.Count - 2;
            PointD pointD2 = a[a.Count - 1];
            for (int num3 = a.Count - 2; num3 >= 0; num3--)
            {
                if (pointD2.DistanceTo(a[num3]) >= b)
                {
                    num2 = num3;
                    break;
                }
            }

            if (num == 1 && num2 == a.Count - 2)
            {
                return a;
            }

            // Example: (0,0), (1,0), (10,0), (20,0) with b=5 gives num=2, num2=2 and the result
            // (0,0), (10,0), (20,0). When num2 < num, only the two end points remain.
            var list = new List<PointD>((num2 < num) ? 2 : (num2 - num + 3));
            list.Add(pointD);
            for (int j = num; j <= num2; j++)
            {
                list.Add(a[j]);
            }

            list.Add(pointD2);
            return list;
        }

        /// <summary>
        /// Collects the four corners of each node box (with margins by default), every edge path
        /// point and the four corners of each inner label rectangle, then passes them to
        /// GeometryUtilities.GetConvexHull; null collections are skipped.
        /// </summary>
        internal static IEnumerable<PointD> GetConvexHull([NotNull] LayoutGraph graph, IEnumerable<Node> nodes, IEnumerable<Edge> edges, IEnumerable<RectD> innerEdgeLabelBounds, bool honorNodeMargins = true)
        {
            List<PointD> list = new List<PointD>();
            if (nodes != null)
            {
                foreach (Node node in nodes)
                {
                    RectD rectD = (honorNodeMargins ? NodeMarginSupport.GetBoundsWithMargins(graph, node) : node.Layout.Bounds);
                    list.Add(new PointD(rectD.X, rectD.Y));
                    list.Add(new PointD(rectD.X + rectD.Width, rectD.Y));
                    list.Add(new PointD(rectD.X, rectD.Y + rectD.Height));
                    list.Add(new PointD(rectD.X + rectD.Width, rectD.Y + rectD.Height));
                }
            }

            if (edges != null)
            {
                foreach (Edge edge in edges)
                {
                    foreach (EdgePathPoint edgePathPoint in edge.PathPoints)
                    {
                        list.Add(edgePathPoint.Location);
                    }
                }
            }

            if (innerEdgeLabelBounds != null)
            {
                foreach (RectD rectD2 in innerEdgeLabelBounds)
                {
                    list.Add(new PointD(rectD2.X, rectD2.Y));
                    list.Add(new PointD(rectD2.X + rectD2.Width, rectD2.Y));
                    list.Add(new PointD(rectD2.X, rectD2.Y + rectD2.Height));
                    list.Add(new PointD(rectD2.X + rectD2.Width, rectD2.Y + rectD2.Height));
                }
            }

            return GeometryUtilities.GetConvexHull(list);
        }

        /// <summary>
        /// The node's padding (<see cref="zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey"/>); no insets where none is given.
        /// </summary>
        internal static InsetsD GetNodeInsets([NotNull] LayoutGraph graph, [NotNull] Node node)
        {
            // A missing data map and a missing per-node value both fall back to default(InsetsD).
            return graph.Context.GetItemData<InsetsD?>(zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey)?[node] ?? default(InsetsD);
        }
    }
}

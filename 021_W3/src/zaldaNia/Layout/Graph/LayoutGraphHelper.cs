/*
 * Extension helpers that read and write an edge's route as point lists, with or without port
 * locations, and split point arrays into line segments. They also add or remove sets of edges
 * together with their end nodes, and read grouping, margin and grid data from a layout graph. The
 * path getters and setters use the same order, which is source port, then bends in sequence, then
 * target port, so a point list read from one edge can be written to another. Segments wraps a
 * point array in an enumerable whose enumerator builds one LineSegment for each adjacent pair of
 * points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Provides helper methods for edge paths, point arrays and layout graphs.
    /// </summary>
    internal static class LayoutGraphHelper
    {
        /// <summary>
        /// Returns only the bend locations, without the ports, in a new list on each call.
        /// </summary>
        [NotNull]
        internal static YList<PointD> GetBendLocations([NotNull] this Edge edge)
        {
            var path = new YList<PointD>();
            foreach (Bend bend in edge.Bends) {
                path.Add(bend.Location);
            }
            return path;
        }

        /// <summary>
        /// Replaces all bends with the given points in order and leaves the port locations
        /// unchanged.
        /// </summary>
        internal static void SetBends(this Edge edge, [NotNull] YList<PointD> points)
        {
            edge.ClearBends();

            foreach (PointD p in points)
            {
                edge.AddBend(p.X, p.Y);
            }
        }

        /// <summary>
        /// The result always has at least two entries, the source and target ports, with the bends
        /// in between.
        /// </summary>
        [NotNull]
        internal static YList<PointD> GetPath([NotNull] this Edge edge)
        {
            var path = new YList<PointD>();
            path.Add(edge.SourcePortLocation);
            foreach (Bend bend in edge.Bends) {
                path.Add(bend.Location);
            }
            path.Add(edge.TargetPortLocation);
            return path;
        }

        /// <summary>
        /// The first point becomes the source port, the last becomes the target port, and interior
        /// points become bends. For example, [A, B, C, D] gives source A, bends B and C, and target
        /// D.
        /// </summary>
        internal static void SetPath([NotNull] this Edge edge, [NotNull] YList<PointD> path)
        {
            edge.ClearBends();

            edge.SourcePortLocation = path.First;

            // set bends to their location
            PointD[] bendLocations = path.ToArray();
            for (int i = 1; i < bendLocations.Length - 1; i++)
            {
                var p = bendLocations[i];
                edge.AddBend(p.X, p.Y);
            }

            edge.TargetPortLocation = path.Last;
        }

        [NotNull]
        internal static PointD[] GetPointsInclPorts([NotNull] this Edge edge)
        {
            // The array has one slot per bend plus one per port, so an edge with 3 bends yields 5
            // points.
            var points = new PointD[edge.Bends.Count + 2];
            int i = 0;
            points[i++] = edge.SourcePortLocation;
            foreach (Bend bend in edge.Bends)
            {
                points[i++] = bend.Location;
            }
            points[i] = edge.TargetPortLocation;
            return points;
        }

        internal static void SetPointsInclPorts([NotNull] this Edge edge, [NotNull] IEnumerable<IPoint> points)
        {
            // An existing array is reused, and any other enumerable is materialized once so that
            // it is not enumerated twice.
            var pointArray = points as IPoint[] ?? points.ToArray();
            if (pointArray.Length < 2)
            {
                // The count check runs before ClearBends, so an edge given too few points is left
                // unchanged.
                throw new ArgumentException("At least two points required!");
            }
            edge.ClearBends();
            edge.SourcePortLocation = pointArray[0].ToPointD();
            edge.TargetPortLocation = pointArray[pointArray.Length - 1].ToPointD();
            for (int i = 1; i < pointArray.Length - 1; i++)
            {
                edge.AddBend(pointArray[i].X, pointArray[i].Y);
            }
        }

        internal static void SetPointsInclPorts([NotNull] this Edge edge, [NotNull] IEnumerable<PointD> points)
        {
            // PointD overload with the same order and checks as the IPoint version above.
            var pointArray = points as PointD[] ?? points.ToArray();
            if (pointArray.Length < 2)
            {
                throw new ArgumentException("At least two points required!");
            }
            edge.ClearBends();
            edge.SourcePortLocation = pointArray[0];
            edge.TargetPortLocation = pointArray[pointArray.Length - 1];
            for (int i = 1; i < pointArray.Length - 1; i++)
            {
                edge.AddBend(pointArray[i].X, pointArray[i].Y);
            }
        }

        [NotNull]
        internal static PointD[] GetBendsAsPointArray([NotNull] this Edge edge)
        {
            // Bend locations only, in bend order, as an array.
            return edge.Bends.Select(bend => bend.Location).ToArray();
        }

        /// <summary>
        /// IEnumerable overload of SetBends that replaces all bends and leaves the ports alone.
        /// </summary>
        internal static void SetBends([NotNull] this Edge edge, [NotNull] IEnumerable<PointD> points)
        {
            edge.ClearBends();
            foreach (PointD p in points)
            {
                edge.AddBend(p.X, p.Y);
            }
        }

        [NotNull]
        internal static Bend InsertBendAtBeginning([NotNull] this Edge edge, double x, double y)
        {
            // Adds the new bend in front of the edge's current first bend.
            return edge.AddBend(x, y, edge.Bends.First, RelativePosition.Before);
        }

        [NotNull]
        internal static IEnumerable<LineSegment> GetSegments([NotNull] this Edge edge)
        {
            // Both branches yield bends + 1 segments. Without bends, there is a single segment
            // from port to port.
            return edge.Bends.Count == 0 ? 
                        new[] { new LineSegment(edge.SourcePortLocation, edge.TargetPortLocation) } : 
                        edge.GetPointsInclPorts().GetSegments();
        }

        [CanBeNull]
        internal static LineSegment GetSegment([NotNull] this PointD[] points, int i) {
            // A negative i counts from the end, using index = Length - 1 + i, so -1 is the last
            // segment. For 4 points (3 segments), i = -1 gives index 2, which is points[2] to
            // points[3]. Both i = 3 and i = -4 fall outside 0..Length-2 and return null.
            int index = i >= 0 ? i : points.Length - 1 + i;
            return index >= 0 && index <= points.Length - 2
                ? new LineSegment(points[index], points[index + 1])
                : null;
        }

        internal static int GetSegmentCount([NotNull] this PointD[] points)
        {
            // n points give n - 1 segments, a single point gives 0, and an empty array also gives
            // 0 instead of -1.
            if (points.Length == 0) return 0;
            return points.Length - 1;
        }

        /// <summary>
        /// Sums PointD.Distance over consecutive pairs, so fewer than two points give 0.
        /// </summary>
        internal static double GetLength([NotNull] this PointD[] points)
        {
            double len = 0;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                len += PointD.Distance(points[i], points[i + 1]);
            }
            return len;
        }

        [NotNull]
        internal static LineSegment GetSourceSegment([NotNull] this Edge edge)
        {
            // The first segment runs from the source port to the first bend, or to the target port
            // when the edge has no bends.
            return new LineSegment(edge.SourcePortLocation, edge.Bends.Count > 0 ? edge.Bends.First.Location : edge.TargetPortLocation);
        }

        [NotNull]
        internal static LineSegment GetTargetSegment([NotNull] this Edge edge)
        {
            // The last segment runs from the last bend, or from the source port when there are no
            // bends, to the target port.
            return new LineSegment(edge.Bends.Count > 0 ? edge.Bends.Last.Location : edge.SourcePortLocation, edge.TargetPortLocation);
        }

        [NotNull]
        internal static IEnumerable<LineSegment> GetSegments([NotNull] this PointD[] points)
        {
            return new Segments(points);
        }

        internal static void CreateOrRetainAll([NotNull] this LayoutGraph graph, [NotNull] IEnumerable<Edge> edges)
        {
            if (graph == null)
            {
                throw new ArgumentNullException(nameof(graph));
            }
            if (edges == null)
            {
                throw new ArgumentNullException(nameof(edges));
            }
            // Missing end nodes are reinserted before the edge, so both ends are back in the graph
            // when the edge returns. Items already present are skipped, so repeated edges are
            // reinserted only once.
            foreach (Edge edge in edges)
            {
                if (!graph.Contains(edge.Source))
                {
                    graph.Reinsert(edge.Source);
                }
                if (!graph.Contains(edge.Target))
                {
                    graph.Reinsert(edge.Target);
                }
                if (!graph.Contains(edge))
                {
                    graph.Reinsert(edge);
                }
            }
        }

        internal static void RemoveAll([NotNull] this LayoutGraph graph, [NotNull] IEnumerable<Edge> edges)
        {
            if (graph == null)
            {
                throw new ArgumentNullException(nameof(graph));
            }
            if (edges == null)
            {
                throw new ArgumentNullException(nameof(edges));
            }
            // Each edge is removed if present, and then any end node left with degree zero is
            // removed too. End nodes that still have other edges stay.
            foreach (Edge edge in edges)
            {
                if (graph.Contains(edge))
                {
                    graph.Remove(edge);
                }
                if (edge.Source.Degree == 0)
                {
                    graph.Remove(edge.Source);
                }
                if (edge.Target.Degree == 0)
                {
                    graph.Remove(edge.Target);
                }
            }
        }

        internal static void ReverseEdge(this LayoutGraph graph, Edge e)
        {
            // Swaps source and target through ChangeEdge on the same Edge object instead of
            // removing and recreating it.
            graph.ChangeEdge(e, e.Target, e.Source, null, RelativePosition.After, null, RelativePosition.After);
        }

        /// <summary>
        /// Gets whether the graph has structural grouping information.
        /// </summary>
        /// <see cref="LayoutGraphGrouping.IsGrouped" />
        internal static bool IsGrouped([NotNull] this LayoutGraph graph) {
      return LayoutGraphGrouping.IsGrouped(graph);
    }

        /// <summary>
        /// Gets whether the graph has structural grouping information.
        /// </summary>
        /// <see cref="LayoutGraphGrouping.IsFlat"/>
        internal static bool IsFlat([NotNull] this LayoutGraph graph) {
      return LayoutGraphGrouping.IsFlat(graph);
    }

        /// <summary>
        /// Gets the node's margins from <see cref="LayoutKeys.NodeMarginDataKey"/>; none when unset.
        /// </summary>
        internal static InsetsD GetMargins([NotNull] this LayoutGraph graph, [NotNull] Node node) {
      // A missing data map and a missing value for the node both yield InsetsD.Empty.
      return graph.Context.GetItemData(LayoutKeys.NodeMarginDataKey)?[node] ?? InsetsD.Empty;
    }

        /// <summary>
        /// Returns the <see cref="LayoutGrid"/> of the first node that has a cell descriptor, or null if there is none.
        /// </summary>
        [CanBeNull]
        internal static LayoutGrid GetLayoutGrid([NotNull] this LayoutGraph graph)
        {
            // The grid is taken from the first node, in graph.Nodes order, that has a non-null
            // cell descriptor. Other nodes' descriptors are not compared with it.
            IMapper<Node, LayoutGrid.CellDescriptor> cellDescDatahandler = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
            if (cellDescDatahandler == null)
            {
                // if no such grid is registered for the graph
                return null;
            }
            var descriptor = graph.Nodes
                .Select(node => cellDescDatahandler[node])
                .FirstOrDefault(cell => cell != null);

            return descriptor?.LayoutGrid;
        }

        /// <summary>
        /// ArrayEnumerator implementation for Segments over an array of PointDs
        /// </summary>
        private sealed class Segments : IEnumerable<LineSegment>
        {
            /// <summary>
            /// Holds the caller's array reference, so each enumeration reads the array's current
            /// contents.
            /// </summary>
            private readonly PointD[] _points;

            public Segments(PointD[] points)
            {
                _points = points;
            }

            public IEnumerator<LineSegment> GetEnumerator()
            {
                return new SegmentsEnumerator(_points);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private sealed class SegmentsEnumerator : IEnumerator<LineSegment>
        {
            readonly PointD[] _points;
            /// <summary>
            /// Start index of the current segment, which is -1 before the first MoveNext and after
            /// Reset.
            /// </summary>
            int _i;

            public SegmentsEnumerator(PointD[] points)
            {
                _points = points;
                _i = -1;
            }

            public void Dispose() {}

            /// <summary>
            /// Succeeds while a point follows index _i. For 3 points, _i = 0 and 1 succeed and _i =
            /// 2 fails, giving 2 segments. Arrays with fewer than two points yield none.
            /// </summary>
            public bool MoveNext()
            {
                _i++;
                return _i + 1 < this._points.Length;
            }

            public void Reset()
            {
                _i = -1;
            }

            /// <summary>
            /// Builds a new LineSegment on every access rather than caching one.
            /// </summary>
            public LineSegment Current => 
                new LineSegment(_points[_i], _points[_i + 1]);

            object System.Collections.IEnumerator.Current => 
                Current;
        }
    }
}

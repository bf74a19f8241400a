/*
 * Data shapes for a grid-based index over route segments: a partial cell space holding the
 * segments, edge records and per-cell lookups keyed by integer coordinate pairs. It sits alongside
 * a tally of routed and failed counts with messages, a segment joining a start and an end bounding
 * box, and an immutable edge value.
 */
using System;
using System.Collections.Generic;

internal static partial class GridIndexing
{
    internal partial class GridCellSpace
    {
        public readonly List<RouteSegment> Segments = new List<RouteSegment>();
        private bool _indexBuilt;
        private int _indexedCount;
        private readonly List<RouteEdge> _edges = new List<RouteEdge>();
        /// <summary>
        /// The cell size starts at one unit rather than zero.
        /// </summary>
        private double _cellSize = 1d;
        private readonly Dictionary<(int, int), List<int>> _cells = new Dictionary<(int, int), List<int>>();
        private readonly List<int> _pending = new List<int>();
        /// <summary>
        /// Set values keep each edge index at most once per cell, unlike the list values in _cells.
        /// </summary>
        private readonly Dictionary<(int, int), HashSet<int>> _cellEdges = new Dictionary<(int, int), HashSet<int>>();
        /// <summary>
        /// Starts as an empty array, so it holds no stamps until it is replaced with a sized one.
        /// </summary>
        private int[] _visitStamps = Array.Empty<int>();
        private int _currentStamp;
    }

    internal sealed class RouteSummary
    {
        public int RoutedCount;
        public int FailedCount;
        public List<string> Messages = new List<string>();
    }

    internal sealed class RouteSegment
    {
        public string Label = string.Empty;
        public BlockExportHelper.BoundingBox StartBox;
        public BlockExportHelper.BoundingBox EndBox;
        public double Length;
        public int Index;
    }

    private readonly struct RouteEdge
    {
        public readonly EdgeKind Kind;
        public readonly BlockExportHelper.BoundingBox Box;
        public readonly double Position;
        public readonly double Start;
        public readonly double End;
        public readonly double Weight;
        public readonly int SegmentIndex;

        /// <summary>
        /// Only the kind and the box are required; omitted numbers default to zero and the segment
        /// index to -1.
        /// </summary>
        public RouteEdge(EdgeKind kind, BlockExportHelper.BoundingBox box, double position = 0d, double start = 0d, double end = 0d, double weight = 0d, int segmentIndex = -1)
        {
            Kind = kind;
            Box = box;
            Position = position;
            Start = start;
            End = end;
            Weight = weight;
            SegmentIndex = segmentIndex;
        }
    }
}

/*
 * Prepares pad and track lists for placement by removing those whose ids come out of two timed
 * FindConflicts passes, one called without and one with the optional area argument. Ids in keepIds
 * survive the removal, and regions pass through unchanged. Every spacing constant is derived from
 * the single clearance value. SpatialHashGrid stores lists of ints under integer cell coordinates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

internal sealed partial class PlacementSolver
{
    internal readonly List<Pad> Pads;
    internal readonly List<Track> Tracks;
    internal readonly List<PlacedRegion> Regions;
    private readonly double clearance;
    private readonly double halfClearance;
    private readonly double tolerance;
    private readonly double wideClearance;
    private readonly double searchRadius;
    private readonly double snapStep;
    private readonly double stepLength;
    private readonly double quarterClearance;
    internal readonly int RemovedCount;
    internal readonly double firstElapsed;
    internal readonly double secondElapsed;
    /// <summary>
    /// The final id set after keepIds is subtracted; RemovedCount is its size, which counts ids
    /// rather than the pads and tracks actually dropped.
    /// </summary>
    internal readonly HashSet<int> ResultIds;
    private HashSet<int> occupiedIds;
    private List<(double, double, double, double)> occupiedRects;
    private SpatialHashGrid grid;
    internal readonly List<(double, double, double, double)> Bounds = new List<(double, double, double, double)>();
    internal readonly List<(double, double, double, double)> Extents = new List<(double, double, double, double)>();
    internal readonly List<(double, double, double, double)> Segments = new List<(double, double, double, double)>();
    internal readonly List<(double, double)> Points = new List<(double, double)>();

    internal PlacementSolver(List<Pad> pads, List<Track> tracks, List<PlacedRegion> regions, double clearance,
                             bool detectConflicts = true, ISet<int> keepIds = null,
                             (double, double, double, double)? area = default)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // With detectConflicts false neither pass runs, the set stays empty, and both elapsed
        // times measure almost nothing.
        HashSet<int> solution = detectConflicts
            ? FindConflicts(pads, tracks, clearance)
            : new HashSet<int>();
        firstElapsed = stopwatch.Elapsed.TotalSeconds;
        stopwatch.Restart();
        if (detectConflicts)
        {
            // The second pass passes area, which may be null, and its ids are merged into the
            // first pass's set.
            solution.UnionWith(FindConflicts(pads, tracks, clearance, area));
        }
        secondElapsed = stopwatch.Elapsed.TotalSeconds;
        if (keepIds != null)
        {
            solution.ExceptWith(keepIds);
        }
        // When nothing is to be removed, the caller's own list objects are stored rather than
        // copied, so later changes to them show through Pads and Tracks.
        if (solution.Count > 0)
        {
            pads = pads.Where(pad => !solution.Contains(pad.Id)).ToList();
            tracks = tracks.Where(track => !solution.Contains(track.Id)).ToList();
        }
        RemovedCount = solution.Count;
        ResultIds = solution;
        Pads = pads;
        Tracks = tracks;
        Regions = regions;
        this.clearance = clearance;
        // For clearance 0.6 these give half 0.3, tolerance 0.0015625, wide 0.9, search radius 2.4,
        // snap step 0.1 and quarter 0.15, while stepLength equals clearance.
        halfClearance = clearance / 2d;
        tolerance = clearance / 384d;
        wideClearance = clearance * 1.5;
        searchRadius = clearance * 4d;
        snapStep = clearance / 6d;
        stepLength = clearance;
        quarterClearance = clearance / 4d;
    }

    internal sealed class SpatialHashGrid
    {
        private readonly double cellSize;
        private readonly int[] marks;
        private int stamp;
        /// <summary>
        /// Each key is a pair of integer cell coordinates, and its list holds the ints stored in
        /// that cell.
        /// </summary>
        private readonly Dictionary<(long, long), List<int>> cells = new Dictionary<(long, long), List<int>>();
        private readonly List<int> results = new List<int>();

        /// <summary>
        /// Private, so only code inside this class can create a grid; marks gets one int slot per
        /// counted item.
        /// </summary>
        private SpatialHashGrid(double cellSize, int count)
        {
            // A zero or negative cell size falls back to 1.
            this.cellSize = cellSize > 0d ? cellSize : 1d;
            marks = new int[count];
        }
    }

    internal readonly record struct PlacedRegion(double X, double Y, double Width, double Height,
                                                 double OffsetX, double OffsetY, double Rotation, int Id);

    internal readonly record struct Track(double X, double Y, int Id, bool IsFixed, double Width, double Height);

    /// <summary>
    /// Pad and Track both start with X and Y but order Id, IsFixed, Width and Height differently,
    /// so positional construction must follow each record's own order.
    /// </summary>
    internal readonly record struct Pad(double X, double Y, double Width, double Height, int Id, bool IsFixed);
}

/*
 * Defines the records and helper types for a path-filleting step and builds a Network from a
 * sequence of features. The Network constructor dispatches on feature type. It keeps line elements
 * and arcs whose length or radius exceeds 1E-09, summing their lengths per key into Weights, and
 * it normalizes labels with non-blank text and places them in LabelGrid. Kept segments and arcs
 * are then sampled into NodeGrid at steps of at most half the tolerance, with arc indices offset
 * past the segments. Finally, segments are grouped into Clusters, and the cluster, forward-arc and
 * reverse-arc lists each get a sorted index order plus a parallel key array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

internal static partial class PathFillets
{
    internal sealed record Vertex(
        double PositionX,
        double PositionY,
        double PositionZ,
        bool IsClosed,
        double Width,
        double Height,
        IReadOnlyList<string> Tags,
        bool IsHidden = false);

    /// <summary>
    /// Shared base for LinePathElement, Arc2 and Label2. The Network constructor tests the runtime
    /// type, so a feature of any other derived type is ignored there.
    /// </summary>
    internal abstract record Feature(string Key);

    private sealed class ScoreData
    {
        /// <summary>
        /// The arrays start empty rather than null, so their Length can be read before anything is
        /// assigned.
        /// </summary>
        public double[] Samples = Array.Empty<double>();

        public double[] Weights = Array.Empty<double>();

        public double[] Offsets = Array.Empty<double>();

        public double Coefficient1;

        public double Coefficient2;

        public double Coefficient3;

        public double Coefficient4;

        public double Coefficient5;

        public double Coefficient6;

        public double Coefficient7;

        public double Coefficient8;

        public double Coefficient9;

        public double Coefficient10;

        public double Coefficient11;

        public double Coefficient12;

        public double Coefficient13;

        public double Coefficient14;

        public double Coefficient15;

        public List<string> Labels = new List<string>();

        public ScoreData()
        {
        }
    }

    internal sealed partial record LinePathElement(
        string Key,
        double StartX,
        double StartY,
        double EndX,
        double EndY)
        : PathFillets.Feature(Key);

    private sealed partial class GridIndex
    {
        private readonly double tolerance;

        /// <summary>
        /// Maps a pair of integer cell coordinates to the list of integer indices stored in that
        /// cell.
        /// </summary>
        private readonly Dictionary<(long, long), List<int>> buckets = new Dictionary<(long, long), List<int>>();

        public GridIndex(double tolerance)
        {
            // Clamps the tolerance to at least 1E-09, so a zero or negative argument still gives a
            // positive cell value; for example, 0 becomes 1E-09.
            this.tolerance = Math.Max(tolerance, 1E-09);
        }
    }

    internal sealed record Label2(
        string Key,
        double X,
        double Y,
        string Value,
        double Radius)
        : PathFillets.Feature(Key);

    private sealed class Solver
    {
        private readonly List<int> order = new List<int>();

        /// <summary>
        /// Names are compared ordinally and case-insensitively, so "Net" and "NET" count as the
        /// same entry.
        /// </summary>
        private readonly HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly List<string> names = new List<string>();

        private readonly PathFillets.ScoreData scoreData;

        private readonly PathFillets.Network network;

        private readonly double tolerance;

        private readonly double margin;

        private readonly double spacing;

        private readonly List<PathFillets.Vertex> nodes;

        private readonly List<PathFillets.Vertex> anchors;

        public Solver(
            PathFillets.ScoreData scoreData,
            PathFillets.Network network,
            double tolerance,
            double margin,
            double spacing,
            List<PathFillets.Vertex> nodes,
            List<PathFillets.Vertex> anchors)
        {
            // The lists and objects are stored as references to the caller's instances, so later
            // changes the caller makes to them are visible here.
            this.scoreData = scoreData;
            this.network = network;
            this.tolerance = tolerance;
            this.margin = margin;
            this.spacing = spacing;
            this.nodes = nodes;
            this.anchors = anchors;
        }

        /// <summary>
        /// Auto layout lets the runtime choose the field order in memory, so that order is not
        /// fixed.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct Point2
        {
            public double X;

            public double Y;
        }
    }

    private sealed partial class Network
    {
        public readonly List<PathFillets.LinePathElement> Segments = new List<PathFillets.LinePathElement>();

        public readonly List<PathFillets.Curve2> Arcs = new List<PathFillets.Curve2>();

        /// <summary>
        /// Each tuple holds the label's X, its Y, its normalized text and its key. An entry's
        /// position in this list is the index stored for it in LabelGrid.
        /// </summary>
        public readonly List<(double, double, string, string)> LabelEntries = new List<(double, double, string, string)>();

        public readonly Dictionary<string, double> Weights = new Dictionary<string, double>();

        /// <summary>
        /// Indices here share one numbering: 0 to Segments.Count-1 are segments, and higher values
        /// are arcs offset by Segments.Count.
        /// </summary>
        public readonly Dictionary<string, List<int>> NameIndex = new Dictionary<string, List<int>>();

        public readonly PathFillets.GridIndex NodeGrid;

        public readonly PathFillets.GridIndex LabelGrid;

        public readonly PathFillets.GridIndex PathGrid;

        public readonly double Tolerance;

        public readonly List<(double, double)> Points = new List<(double, double)>();

        public readonly List<PathFillets.Bounds> Clusters;

        /// <summary>
        /// SegmentKeys, LabelKeys and ArcKeys run parallel to SegmentOrder, LabelOrder and
        /// ArcOrder: the key at position i belongs to the index at position i.
        /// </summary>
        public readonly double[] SegmentKeys;

        public readonly double[] LabelKeys;

        public readonly double[] ArcKeys;

        public readonly int[] SegmentOrder;

        public readonly int[] LabelOrder;

        public readonly int[] ArcOrder;

        public readonly List<PathFillets.Curve2> ForwardArcs = new List<PathFillets.Curve2>();

        public readonly List<PathFillets.Curve2> ReverseArcs = new List<PathFillets.Curve2>();

        public Network(IEnumerable<PathFillets.Feature> features, double spacing, double tolerance)
        {
            Tolerance = tolerance;
            NodeGrid = new PathFillets.GridIndex(tolerance);
            LabelGrid = new PathFillets.GridIndex(tolerance);
            PathGrid = new PathFillets.GridIndex(tolerance);
            foreach (PathFillets.Feature feature in features)
            {
                if (feature is PathFillets.LinePathElement line)
                {
                    // The negated comparison also drops a NaN length, since NaN > 1E-09 is false.
                    if (!(line.Length > 1E-09))
                    {
                        continue;
                    }

                    Segments.Add(line);
                    // Repeated keys accumulate: two lines sharing a key with lengths 3 and 4 give
                    // a weight of 7.
                    Weights[line.Key] = Weights.GetValueOrDefault(line.Key) + line.Length;
                }
                else if (feature is PathFillets.Arc2 arc)
                {
                    // As with lines, a NaN or near-zero radius fails the test and the arc is
                    // skipped.
                    if (!(arc.Radius > 1E-09))
                    {
                        continue;
                    }

                    PathFillets.Curve2 curve = PathFillets.Curve2.FromArc(arc);
                    Arcs.Add(curve);
                    (curve.IsForward ? ForwardArcs : ReverseArcs).Add(curve);
                    // An arc contributes its length scaled by its Weight, whereas a line
                    // contributes its plain length.
                    Weights[curve.Name] = Weights.GetValueOrDefault(curve.Name) + curve.Length * curve.Weight;
                }
                else if (feature is PathFillets.Label2 label && !string.IsNullOrWhiteSpace(label.Value))
                {
                    // Count is read before the Add, so it equals the index the new entry receives
                    // and keeps LabelGrid and LabelEntries aligned.
                    LabelGrid.Add(label.X, label.Y, LabelEntries.Count);
                    LabelEntries.Add((label.X, label.Y, PathFillets.NormalizeLabel(label.Value), label.Key));
                }
            }

            for (int index = 0; index < Segments.Count; index++)
            {
                PathFillets.LinePathElement segment = Segments[index];
                // With length 10 and tolerance 2, steps is ceil(10 / 1) = 10, giving 11 samples
                // spaced 1 apart. Max(1, ...) ensures a short segment still adds both endpoints.
                int steps = Math.Max(1, (int)Math.Ceiling(segment.Length / (tolerance * 0.5)));
                for (int step = 0; step <= steps; step++)
                {
                    // Linear interpolation from start (step 0) to end (step steps); every sample
                    // is stored under the same segment index.
                    NodeGrid.Add(
                        segment.StartX + (segment.EndX - segment.StartX) * step / steps,
                        segment.StartY + (segment.EndY - segment.StartY) * step / steps,
                        index);
                }

                IndexName(segment.Key, index);
                AddPoint(segment.StartX, segment.StartY);
                AddPoint(segment.EndX, segment.EndY);
            }

            for (int index = 0; index < Arcs.Count; index++)
            {
                PathFillets.Curve2 curve = Arcs[index];
                // Uses the weighted length, so an arc with a larger Weight gets proportionally
                // more samples than its length alone would give.
                int steps = Math.Max(1, (int)Math.Ceiling(curve.Length * curve.Weight / (tolerance * 0.5)));
                for (int step = 0; step <= steps; step++)
                {
                    (double x, double y) = curve.PointAt((double)step / (double)steps);
                    // Arc indices are offset by Segments.Count, so a NodeGrid hit at index
                    // Segments.Count + k refers to Arcs[k].
                    NodeGrid.Add(x, y, Segments.Count + index);
                }

                IndexName(curve.Name, Segments.Count + index);
                // Only the arc's start point is added to Points; line segments add both ends.
                AddPoint(curve.StartX, curve.StartY);
            }

            // Both size arguments derive from spacing: a spacing of 2 passes 6 and 2.
            Clusters = PathFillets.BuildClusters(Segments, 3d * spacing, spacing);
            // Orders cluster indices by ClusterOrderKey, then reads each key in that same order so
            // SegmentKeys stays aligned with SegmentOrder.
            SegmentOrder = Enumerable.Range(0, Clusters.Count).OrderBy(ClusterOrderKey).ToArray();
            SegmentKeys = Enumerable.Select(SegmentOrder, ClusterKey).ToArray();
            // LabelOrder and LabelKeys are built over ForwardArcs, not LabelEntries, and ArcOrder
            // and ArcKeys are built over ReverseArcs.
            LabelOrder = Enumerable.Range(0, ForwardArcs.Count).OrderBy(ForwardArcOrderKey).ToArray();
            LabelKeys = Enumerable.Select(LabelOrder, ForwardArcKey).ToArray();
            ArcOrder = Enumerable.Range(0, ReverseArcs.Count).OrderBy(ReverseArcOrderKey).ToArray();
            ArcKeys = Enumerable.Select(ArcOrder, ReverseArcKey).ToArray();
        }
    }

    internal sealed record Options(
        double? Seed = default,
        double Damping = 0.85,
        bool AllowReverse = true,
        double MinScale = 0.8,
        double MaxScale = 1.25,
        double Limit = 5d);

    internal sealed record Arc2(
        string Key,
        double CenterX,
        double CenterY,
        double Radius,
        double StartAngle,
        double Sweep,
        bool IsLocked = false)
        : PathFillets.Feature(Key);

    private readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY);

    private sealed class Candidate
    {
        public int Rank;

        public double Score;

        public PathFillets.Bounds Box;

        public PathFillets.Curve2 Curve;

        public int Depth;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Extent
    {
        public double Left;

        public double Top;

        public double Right;

        public double Bottom;
    }

    private readonly struct FilletArc
    {
        private readonly bool isMirrored;

        private readonly double cosAngle;

        private readonly double sinAngle;

        private readonly double scaleX;

        private readonly double scaleY;

        private readonly double skewX;

        private readonly double skewY;

        public readonly double Angle;

        public readonly double Spin;

        public FilletArc(
            bool isMirrored,
            double angle,
            double spin,
            double scaleX,
            double scaleY,
            double skewX,
            double skewY)
        {
            this.isMirrored = isMirrored;
            Angle = angle;
            Spin = spin;
            // Cosine and sine are computed once here, so later uses of this readonly struct do not
            // recompute them from Angle.
            cosAngle = Math.Cos(angle);
            sinAngle = Math.Sin(angle);
            this.scaleX = scaleX;
            this.scaleY = scaleY;
            this.skewX = skewX;
            this.skewY = skewY;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Checkpoint
    {
        public PathFillets.Curve2 Curve;

        public double Start;

        public double End;

        public double Distance;
    }

    internal sealed record Profile(
        IReadOnlyList<PathFillets.Vertex> Members,
        bool IsDirected,
        double MinLength,
        double MaxLength,
        double LowerBound,
        double UpperBound,
        double Tolerance,
        string Label,
        int Priority = 0);

    private partial struct Curve2
    {
        public double StartX;

        public double StartY;

        /// <summary>
        /// Multiplied by Weight when this curve adds to Network.Weights and when its NodeGrid
        /// sample count is chosen.
        /// </summary>
        public double Length;

        public double StartAngle;

        public double EndAngle;

        public double Radius;

        public double CenterX;

        public double CenterY;

        public double Sweep;

        public double Area;

        public double Weight;

        /// <summary>
        /// Decides whether Network puts this curve in ForwardArcs or ReverseArcs.
        /// </summary>
        public bool IsForward;

        /// <summary>
        /// Used as the key when this curve adds to Network.Weights and to the name index.
        /// </summary>
        public string Name;
    }
}

/*
 * Plain data holders for circuit routing: a point with coordinates, cable length and element kind,
 * a sequence of 2D points, and a request that bundles source and target indices, spacing,
 * sequences, points, a loop count and length bounds. Every field is private and readonly and is
 * set only by the constructors. The generated record equality compares these fields, and for the
 * list fields that comparison is by reference.
 */
using System.Collections.Generic;

#nullable enable

internal static class LayoutModels
{
    /// <summary>
    /// Represents a point along the circuit path with its cable length at that point.
    /// </summary>
    internal readonly record struct FloorBox
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;
        private readonly double length;
        private readonly ElementKind kind;

        /// <summary>
        /// Two FloorBoxes are equal when all five stored values match.
        /// </summary>
        public FloorBox(double x, double y, double z, double length, ElementKind kind)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.length = length;
            this.kind = kind;
        }
    }

    internal sealed record PointSequence
    {
        /// <summary>
        /// The caller's list is kept as given, so later changes to it show through.
        /// </summary>
        private readonly IReadOnlyList<(double, double)> points;

        public PointSequence(IReadOnlyList<(double, double)> points)
        {
            this.points = points;
        }
    }

    internal sealed record RoutingRequest
    {
        private readonly int sourceIndex;
        private readonly int targetIndex;
        private readonly double spacing;
        private readonly List<PointSequence> sourceSequences;
        private readonly List<PointSequence> targetSequences;
        private readonly List<FloorBox> sourcePoints;
        private readonly List<FloorBox> targetPoints;
        private readonly int loopCount;
        private readonly double minLength;
        private readonly double maxLength;

        /// <summary>
        /// The arguments are stored unchecked, with no test that minLength is at most maxLength or
        /// that the lists are non-null.
        /// </summary>
        public RoutingRequest(
            int sourceIndex,
            int targetIndex,
            double spacing,
            List<PointSequence> sourceSequences,
            List<PointSequence> targetSequences,
            List<FloorBox> sourcePoints,
            List<FloorBox> targetPoints,
            int loopCount,
            double minLength,
            double maxLength)
        {
            this.sourceIndex = sourceIndex;
            this.targetIndex = targetIndex;
            this.spacing = spacing;
            this.sourceSequences = sourceSequences;
            this.targetSequences = targetSequences;
            this.sourcePoints = sourcePoints;
            this.targetPoints = targetPoints;
            this.loopCount = loopCount;
            this.minLength = minLength;
            this.maxLength = maxLength;
        }
    }

    /// <summary>
    /// The kind recorded on each FloorBox.
    /// </summary>
    internal enum ElementKind
    {
        Device,
        Panel,
        Dummy
    }
}

/*
 * Holds plain data types for the riser options dialog: a ring-gauge arc end point with flags, one
 * evaluated candidate layout with its settings, circuit changes, overlap counts, size, page counts
 * and penalty, and one circuit property change. They contain no logic.
 */
using System;
using System.Collections.Generic;

namespace zalrora.UI
{
    /// <summary>
    /// End point and flags of a ring-gauge arc.
    /// </summary>
    public readonly struct RingArc
    {
        /// <summary>
        /// Stores the five values as given; nothing checks that Empty and Full are not both true.
        /// </summary>
        public RingArc(double endX, double endY, bool isLargeArc, bool empty, bool full)
        {
            EndX = endX;
            EndY = endY;
            IsLargeArc = isLargeArc;
            Empty = empty;
            Full = full;
        }

        public double EndX { get; }

        public double EndY { get; }

        public bool IsLargeArc { get; }

        public bool Empty { get; }

        public bool Full { get; }
    }

    /// <summary>
    /// One candidate layout evaluated by the IQ riser optimizer.
    /// </summary>
    public sealed class RiserIqCandidate
    {
        public string? Name { get; set; }
        /// <summary>
        /// Settings and Circuits start as empty collections, so they are non-null unless a caller
        /// assigns null.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } =
            new Dictionary<string, string>();
        public List<RiserIqCircuitChange> Circuits { get; set; } = new List<RiserIqCircuitChange>();
        public bool IsCurrent { get; set; }
        public int DeviceOverlaps { get; set; }
        public int LabelOnLabel { get; set; }
        public int LabelOnDevice { get; set; }
        public int WiresThroughLabels { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double PagesWide { get; set; }
        public double PagesHigh { get; set; }
        public double Penalty { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Circuit property change carried by a riser candidate.
    /// </summary>
    public sealed class RiserIqCircuitChange
    {
        public Guid CircuitId { get; set; }
        public string? Name { get; set; }
        public string? Property { get; set; }
        public string? Value { get; set; }
    }
}

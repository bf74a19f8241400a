/*
 * Holds the outcome of a segment label diagnostic: counts of segments and property comparisons,
 * the mismatches found, elapsed time, and a success flag with an optional error.
 */
using System;
using System.Collections.Generic;
using CircuitTools;
using CircuitTools.Data;
using jalnenex.workingdb;

namespace CircuitTools.Data
{
    /// <summary>
    /// Results of a segment label diagnostic test.
    /// </summary>
    public class SegmentLabelTestResult
    {
        public DateTime TestDate { get; set; }
        public int SegmentsTestedCount { get; set; }
        public int PropertyComparisonsCount { get; set; }
        public int MismatchCount { get; set; }
        /// <summary>
        /// MismatchCount is stored separately from this list, so nothing here keeps the two equal.
        /// </summary>
        public List<string> Mismatches { get; set; } = new();
        public double TotalMilliseconds { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
    }
}

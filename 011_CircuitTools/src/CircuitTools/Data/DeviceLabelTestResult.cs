/*
 * Plain holder for one label comparison run, recording its counts, timing and outcome through
 * settable properties.
 */
using System;
using System.Collections.Generic;

namespace CircuitTools.Data
{
    /// <summary>
    /// Result of device label comparison test
    /// </summary>
    public class DeviceLabelTestResult
    {
        public DateTime TestDate { get; set; }
        public int EntitiesTestedCount { get; set; }
        public int LabelsGenerated { get; set; }
        public int PropertyComparisonsCount { get; set; }
        public int MismatchCount { get; set; }
        /// <summary>
        /// The three string lists start empty rather than null, so callers can add to them or
        /// enumerate them without a null check.
        /// </summary>
        public List<string> Mismatches { get; set; } = new List<string>();
        public List<string> DatabaseLabels { get; set; } = new List<string>();
        public List<string> CacheLabels { get; set; } = new List<string>();
        public double TotalMilliseconds { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
    }
}

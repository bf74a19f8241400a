using System;
using Serilog;
using CircuitTools;
using CircuitTools.Data;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;

namespace CircuitTools.Data
{
    /// <summary>
    /// Performance comparison: Before (database triggers) vs After (ComponentCache)
    /// </summary>
    public class SegmentPerformanceResult
    {
        public DateTime TestDate { get; set; }
        public int SegmentCount { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Both result objects start non-null so a partly run comparison can still be read.
        /// </summary>
        public DatabaseTriggerTestResult DatabaseTriggerResults { get; set; } = new();
        public CacheTestResult CacheResults { get; set; } = new();

        /// <summary>
        /// Speedup is a ratio of run times, e.g. 200 ms versus 20 ms gives 10.
        /// </summary>
        public double SpeedupFactor { get; set; } // Times faster
        /// <summary>
        /// Absolute difference of the two run times in milliseconds.
        /// </summary>
        public double TimeSavedMs { get; set; }   // Absolute time difference
    }
}

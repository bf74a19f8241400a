/*
 * Holds one timed comparison of a database-view query against a cache query, along with the
 * circuit and device counts it ran over. The caller fills in both TestMethodResult values and then
 * calls CalculateImprovement to derive the speedup, time saved and percent improvement.
 */
using System;

namespace CircuitTools.Data
{
    /// <summary>
    /// Results from comparing View-based queries vs Cache-based queries
    /// </summary>
    public class PerformanceTestResult
    {
        public DateTime TestDate { get; set; }
        public int CircuitCount { get; set; }
        public int DeviceCount { get; set; }
        
        public TestMethodResult DatabaseViewResults { get; set; }
        public TestMethodResult CacheResults { get; set; }
        
        public double SpeedupFactor { get; set; }
        public double TimeSavedMs { get; set; }
        public double PercentImprovement { get; set; }
        
        /// <summary>
        /// Calculate improvement metrics after both results are set
        /// </summary>
        public void CalculateImprovement()
        {
            // The metrics are written only when both runs succeeded; otherwise they keep their
            // prior values, which are zero if never set.
            if (DatabaseViewResults?.Success == true && CacheResults?.Success == true)
            {
                // With a 200 ms view run and a 50 ms cache run, the speedup is 4, the time saved
                // is 150 ms and the improvement is 75 percent.
                SpeedupFactor = DatabaseViewResults.TotalMilliseconds / CacheResults.TotalMilliseconds;
                TimeSavedMs = DatabaseViewResults.TotalMilliseconds - CacheResults.TotalMilliseconds;
                PercentImprovement = (TimeSavedMs / DatabaseViewResults.TotalMilliseconds) * 100;
            }
        }
    }
}

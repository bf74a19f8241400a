namespace CircuitTools.Data
{
    /// <summary>
    /// Results from a single test scenario
    /// </summary>
    public class ScenarioResult
    {
        public string ScenarioName { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
        
        // Breakdown by operation type
        public int LabelsGenerated { get; set; }
        /// <summary>
        /// Times are in milliseconds, like the other timings.
        /// </summary>
        public double UpdateEverythingTimeMs { get; set; }
        
        /// <summary>Time to fully reload both caches from database</summary>
        public double CacheReloadTimeMs { get; set; }
        
        /// <summary>Time for View-based query (the slow way)</summary>
        public double ViewQueryTimeMs { get; set; }
        
        /// <summary>Time for Cache-based query (the fast way)</summary>
        public double CacheQueryTimeMs { get; set; }
        
        /// <summary>Total end-to-end time for comparison</summary>
        public double TotalTimeMs { get; set; }
    }
}

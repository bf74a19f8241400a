/*
 * Holds one result per scenario of the performance grid, plus the test date, the circuit and
 * device counts and an error text.
 */
using System;

namespace CircuitTools.Data
{
    /// <summary>
    /// Comprehensive performance test results showing all 4 scenarios
    /// </summary>
    public class FullPerformanceGridResult
    {
        public DateTime TestDate { get; set; }
        public int CircuitCount { get; set; }
        public int DeviceCount { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// Each scenario property starts as a new ScenarioResult, so a reader never sees null even
        /// if that scenario's result is never assigned.
        /// </summary>
        public ScenarioResult Scenario1_ViewOnly { get; set; } = new ScenarioResult();
        public ScenarioResult Scenario2_UpdatePlusView { get; set; } = new ScenarioResult();
        public ScenarioResult Scenario3_CacheOnly { get; set; } = new ScenarioResult();
        public ScenarioResult Scenario4_CacheReload { get; set; } = new ScenarioResult();
    }
}

namespace jalnenex.workingdb
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    /// <summary>
    /// Per-query counters used to spot the same query being run in rapid bursts. Timestamps are
    /// compared directly, so callers should pass UTC to match IsBurst.
    /// </summary>
    public class QueryTrackingInfo
    {
        public QueryTrackingInfo()
        {
        }
    
        public int Count { get; set; }

        public DateTime FirstSeen { get; set; }

        public DateTime LastSeen { get; set; }

        public string CallStack { get; set; } = string.Empty;

        public List<DateTime> RecentExecutions { get; set; } = new List<DateTime>();
    
        public bool HasWarned { get; set; } = false;
    
        public bool InBurst { get; set; } = false;
    
        public DateTime BurstStartTime { get; set; } = DateTime.MinValue;
    
        public int BurstCount { get; set; } = 0;
    
        /// <summary>
        /// Records a new execution with timestamp and captures call stack
        /// </summary>
        public void AddExecution(DateTime timestamp, string callStack)
        {
            Count++;
            LastSeen = timestamp;
            // Only the latest call stack is kept, so earlier callers of the same query are lost.
            CallStack = callStack; // Always update to latest call stack
        
            RecentExecutions.Add(timestamp);
            // Cleanup old entries outside the window to prevent memory growth
            RecentExecutions.RemoveAll(ts => ts < timestamp.AddMilliseconds(-ConnectionTracker.BurstWindowMs * 2));
        }

        /// <summary>
        /// Checks if this query is currently in a burst (rapid-fire execution)
        /// </summary>
        public bool IsBurst(int burstThreshold, int burstWindowMs)
        {
            // Measured from the current UTC time, not LastSeen, so a query that has stopped
            // running drops out of a burst as time passes.
            var windowStart = DateTime.UtcNow.AddMilliseconds(-burstWindowMs);
            // The threshold is inclusive. With a threshold of 5, exactly five executions inside
            // the window already count as a burst.
            return RecentExecutions.Count(ts => ts >= windowStart) >= burstThreshold;
        }
    }
}

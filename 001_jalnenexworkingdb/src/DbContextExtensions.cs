using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Extension methods for DbContext to support performance interceptor
    /// </summary>
    public static class DbContextExtensions
    {
        // ConditionalWeakTable allows us to attach additional properties to DbContext instances
        // without modifying the DbContext class
        private static readonly ConditionalWeakTable<DbContext, System.Diagnostics.Stopwatch> _stopwatches
            = new ConditionalWeakTable<DbContext, System.Diagnostics.Stopwatch>();

        /// <summary>
        /// Sets the stopwatch for a DbContext instance
        /// </summary>
        public static void SetStopwatch(this DbContext context, System.Diagnostics.Stopwatch stopwatch)
        {
            if (context != null)
            {
                // Keys are held weakly, so the entry disappears once the context is collected.
                // Each context holds one stopwatch, and a later call replaces it.
                _stopwatches.AddOrUpdate(context, stopwatch);
            }
        }

        /// <summary>
        /// Gets the stopwatch for a DbContext instance
        /// </summary>
        public static System.Diagnostics.Stopwatch? GetStopwatch(this DbContext context)
        {
            // Returns null for a null context or a context that never had a stopwatch set.
            if (context != null && _stopwatches.TryGetValue(context, out var stopwatch))
            {
                return stopwatch;
            }
            return null;
        }
    }
}

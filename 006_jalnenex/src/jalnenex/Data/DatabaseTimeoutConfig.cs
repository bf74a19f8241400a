using Microsoft.EntityFrameworkCore;

namespace jalnenex.Data
{
    /// <summary>
    /// Command timeouts, in seconds (0: none), for each <see cref="TimeoutType"/>, applied to a database
    /// context.
    /// </summary>
    public static class DatabaseTimeoutConfig
    {
        /// <summary>
        /// Sets the command timeout of every command the context sends from now on.
        /// </summary>
        public static void SetContextTimeout(this DbContext context, TimeoutType timeoutType = TimeoutType.Default)
        {
            context.Database.SetCommandTimeout(timeoutType switch
            {
                TimeoutType.None => 0,
                TimeoutType.UI or TimeoutType.Short or TimeoutType.Interactive or TimeoutType.Realtime or TimeoutType.Preferences => 30,
                TimeoutType.Validation or TimeoutType.Medium or TimeoutType.ValidationScan or TimeoutType.SelectSegmentsForRisk or TimeoutType.AfterCommit => 120,
                TimeoutType.Report or TimeoutType.Slow or TimeoutType.Extended or TimeoutType.External or TimeoutType.InitialGathering or TimeoutType.StartupWarmup
                    or TimeoutType.RouteOperation or TimeoutType.CircuitOperations or TimeoutType.Import or TimeoutType.VoltageDropReport => 300,
                TimeoutType.Long or TimeoutType.LongRunning or TimeoutType.LongOperation or TimeoutType.LargeTransaction or TimeoutType.DDL
                    or TimeoutType.FullRebuild or TimeoutType.Replace => 600,
                TimeoutType.BulkLoad or TimeoutType.BULK_OPERATION or TimeoutType.BulkOperation => 1800,
                _ => 60
            });
        }
    }
}

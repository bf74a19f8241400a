using Microsoft.EntityFrameworkCore;

namespace jalnenex.Data
{
    /// <summary>
    /// Command timeouts, in seconds, for each <see cref="TimeoutType"/>, applied to a database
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
                TimeoutType.UI => 30,
                TimeoutType.Validation => 120,
                TimeoutType.Report => 300,
                TimeoutType.Long => 600,
                TimeoutType.BulkLoad => 1800,
                _ => 60
            });
        }
    }
}

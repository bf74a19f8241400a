namespace jalnenex.workingdb
{
    /// <summary>
    /// Settings of the interceptor's query tracking: a burst is counted over this window, and
    /// QueryTrackingInfo keeps executions for twice its length.
    /// </summary>
    internal static class ConnectionTracker
    {
        public const int BurstWindowMs = 1000;
    }
}

namespace W3
{
    using System;

    /// <summary>
    /// The wall clock that the layouts read for their time limits: the current time and what has
    /// elapsed since a start time.
    /// </summary>
    internal static class Clock
    {
        internal static DateTime Now()
        {
            return DateTime.Now;
        }

        internal static TimeSpan Since(DateTime start)
        {
            return Now() - start;
        }

        internal static TimeSpan ElapsedSince(DateTime start)
        {
            return Since(start);
        }

        internal static long MillisecondsSince(DateTime start)
        {
            return (long)Since(start).TotalMilliseconds;
        }

        internal static long CurrentMilliseconds()
        {
            return DateTimeOffset.Now.ToUnixTimeMilliseconds();
        }
    }
}

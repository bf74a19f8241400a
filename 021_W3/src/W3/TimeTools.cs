using System;
using System.Diagnostics;

namespace W3
{
    internal static class TimeTools
    {
        /// <summary>
        /// Now() is the startup wall clock plus the monotonic stopwatch. Later changes to the
        /// system clock therefore do not affect it.
        /// </summary>
        private static readonly DateTime startTime;
        private static readonly Stopwatch stopwatch;
        private static readonly long startMillis;

        public static DateTime Now() => startTime + stopwatch.Elapsed;

        /// <summary>
        /// Uses whole milliseconds, so the result has millisecond resolution.
        /// </summary>
        public static double ElapsedSeconds() => stopwatch.ElapsedMilliseconds / 1000.0d;

        /**
     * Returns the number of ms that occurred between the given <code>time</code> and {@link #getNow()}.
     * @param time the point in time to measure from.
     * @return {@link #getNow()} - <code>time</code> in ms.
     */
        public static long MillisSince(DateTime time)
        {
            // Truncates toward zero. Times in the future give negative values.
            return (long)TimeSince(time).TotalMilliseconds;
        }

        /**
     * Returns {@link #getNow()} - <code>time</code>.
     */
        public static TimeSpan TimeSince(DateTime time)
        {
            return Now() - time;
        }


        /**
     * Returns a 64 bit value for precise time measurements.
     * @return a 64 bit value for precise time measurements.
     */
        public static long PreciseTime() => startMillis + stopwatch.ElapsedMilliseconds;

        /// <summary>
        /// Both start points are taken together, so Now() and PreciseTime() share the same origin.
        /// </summary>
        static TimeTools()
        {
            startTime = DateTime.Now;
            stopwatch = Stopwatch.StartNew();
            DateTime now = DateTime.Now;

            now = now.ToUniversalTime();
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds since 0001-01-01. The
            // constant offset is then subtracted.
            startMillis = now.Ticks / 10000L - 62135604000000L;
        }
    }
}

using System;

namespace W3
{
  /// <summary>
  /// Clock helpers for the layouts' time limits: a start time, the time passed since it, and the
  /// current time in milliseconds.
  /// </summary>
  internal static class TimeLimitClock
  {
    /// <summary>The moment a timed run starts.</summary>
    internal static DateTime Start()
    {
      return DateTime.Now;
    }

    /// <summary>The time passed since <paramref name="start"/>.</summary>
    internal static TimeSpan Elapsed(DateTime start)
    {
      return DateTime.Now - start;
    }

    /// <summary>The milliseconds passed since <paramref name="start"/>.</summary>
    internal static long ElapsedMilliseconds(DateTime start)
    {
      return (long) (DateTime.Now - start).TotalMilliseconds;
    }

    /// <summary>The current time in milliseconds.</summary>
    internal static long CurrentMilliseconds()
    {
      return DateTimeOffset.Now.ToUnixTimeMilliseconds();
    }
  }
}

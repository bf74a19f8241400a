using System;

namespace W3
{
  /// <summary>
  /// Clock helpers for the layouts' time limits: a start time, the time passed since it, and the
  /// current time in milliseconds.
  /// </summary>
  internal static class tYZ
  {
    /// <summary>The moment a timed run starts.</summary>
    internal static DateTime wYB()
    {
      return DateTime.Now;
    }

    /// <summary>The time passed since <paramref name="start"/>.</summary>
    internal static TimeSpan YY6(DateTime start)
    {
      return DateTime.Now - start;
    }

    /// <summary>The milliseconds passed since <paramref name="start"/>.</summary>
    internal static long RYs(DateTime start)
    {
      return (long) (DateTime.Now - start).TotalMilliseconds;
    }

    /// <summary>The current time in milliseconds.</summary>
    internal static long r1d()
    {
      return DateTimeOffset.Now.ToUnixTimeMilliseconds();
    }
  }
}

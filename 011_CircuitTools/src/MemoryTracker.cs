using System;
using System.Diagnostics;

/// <summary>
/// Logs how much managed memory a job uses at each of its steps, measured from the start of the
/// job; with logging off it measures nothing.
/// </summary>
internal sealed class MemoryTracker : IDisposable
{
    private readonly string name;
    private readonly bool enabled;
    private readonly long start;
    private readonly Stopwatch clock = Stopwatch.StartNew();

    internal MemoryTracker(string name, bool enabled)
    {
        this.name = name;
        this.enabled = enabled;
        start = enabled ? GC.GetTotalMemory(false) : 0;
    }

    /// <summary>Logs the memory used since the start, with the step's name and the time taken.</summary>
    internal void CheckMemoryUsage(string step)
    {
        if (enabled)
            Serilog.Log.Debug("{Job} {Step}: {Bytes} bytes since start, {Ms} ms", name, step, GC.GetTotalMemory(false) - start, clock.ElapsedMilliseconds);
    }

    public void Dispose() => CheckMemoryUsage("end");
}

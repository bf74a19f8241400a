using System.Diagnostics;

namespace AlriMex.Bridge.Schema;

public enum ProcessState { Gone, Running, Unknown }

/// <summary>
/// Looks up a process by id without throwing.
/// </summary>
public static class ProcessProbe
{
    /// <summary>The process, or null when no process has that id. The caller disposes it.</summary>
    public static Process? TryGet(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    public static ProcessState State(int pid)
    {
        using var process = TryGet(pid);
        if (process is null) return ProcessState.Gone;
        try { return process.HasExited ? ProcessState.Gone : ProcessState.Running; }
        catch (Exception) { return ProcessState.Unknown; }
    }

    /// <summary>True when the process with this id started after <paramref name="time"/>, so it is not the one that was there then.</summary>
    public static bool StartedAfter(int pid, DateTime time)
    {
        using var process = TryGet(pid);
        try { return process is not null && process.StartTime > time; }
        catch (Exception) { return false; }
    }
}

/*
 * Checks whether directory and file paths exist, or can be created, without letting a slow network
 * share stall the caller. Each public check rejects blank paths, then hands its filesystem test to
 * one wrapper that runs it with a three-second limit and returns false on timeout or exception.
 */
using System.IO;
namespace zalrora.Helpers;

using Serilog;

public static partial class PathValidation
{
    private static bool IsUsableNetworkPath(Func<bool> predicate, string path)
    {
        try
        {
            // The probe runs on the thread pool so a hung lookup can be abandoned; after a timeout
            // the task is left running and its result is ignored.
            var task = Task.Run(predicate);
            var completed = task.Wait(3000);
            if (!completed)
            {
                Log.Debug("Skipping network-path probe for {Path} after {TimeoutMs} ms.", path, 3000);
                return false;
            }

            return task.Result;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Skipping unusable network path {Path}.", path);
            return false;
        }
    }

    public static bool IsUsableDirectory(string? path, bool allowCreate = false)
    {
        return !string.IsNullOrWhiteSpace(path) && IsUsableNetworkPath(
            () => allowCreate ? TryCreateDirectory(path) : Directory.Exists(path),
            path!);
    }

    public static string? FirstUsableDirectory(params string?[] candidates)
    {
        if (candidates == null)
        {
            return null;
        }

        foreach (var candidate in candidates)
        {
            // Candidates are probed in order, so three unreachable shares can cost up to nine
            // seconds before null is returned.
            if (IsUsableDirectory(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public static bool IsUsableFile(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && IsUsableNetworkPath(
            () => System.IO.File.Exists(path),
            path!);
    }
}

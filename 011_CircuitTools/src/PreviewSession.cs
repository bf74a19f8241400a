/*
 * Holds one preview's inputs as read-only values: the drawing path, script, dry-run fingerprint,
 * label, target and the delegate that runs scripts. It also stamps its creation time when
 * constructed. The coordinator reads these values to check expiry and the active drawing, rerun
 * the check, compare the fingerprint and apply.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

internal sealed class PreviewSession
{
    private readonly string localAppDataPath;
    private readonly string previewerTempRoot;
    private readonly string dbPathServiceTempDir;
    private readonly string imageServiceTempDir;
    private readonly string reportServiceTempDir;
    private readonly string renderServiceTempDir;
    private readonly string dwgPathServiceTempDir;
    private readonly string sessionTempDir;
    private readonly Func<string, CancellationToken, Task<string>> acadWrapperRunnerOverride;
    private bool disposed;
    /// <summary>
    /// This timestamp comes from the system clock, while the expiry test compares it with the
    /// host's UtcNow.
    /// </summary>
    private readonly DateTime constructedAtUtc = DateTime.UtcNow;

    internal PreviewSession(Func<string, CancellationToken, Task<string>> runner, string drawingPath, string script, string fingerprint, string label, string target)
    {
        acadWrapperRunnerOverride = runner;
        DrawingPath = drawingPath;
        Script = script;
        Fingerprint = fingerprint;
        Label = label;
        Target = target;
    }

    internal string DrawingPath { get; }
    /// <summary>
    /// The name keeps only the file name from DrawingPath. It is used in wrong-drawing messages and
    /// logs.
    /// </summary>
    internal string DrawingName => System.IO.Path.GetFileName(DrawingPath);
    internal string Script { get; }
    /// <summary>The dry run's output when the preview was built; the check before applying must give it again.</summary>
    internal string Fingerprint { get; }
    internal string Label { get; }
    internal string Target { get; }

    /// <summary>Runs a script in the drawing and returns what it printed.</summary>
    internal Func<string, CancellationToken, Task<string>> Runner => acadWrapperRunnerOverride;

    /// <summary>
    /// This returns the construction timestamp, which stays the same for the object's whole life.
    /// </summary>
    internal DateTime GetCreatedAtUtc() => constructedAtUtc;
}

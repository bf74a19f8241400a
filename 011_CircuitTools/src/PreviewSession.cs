using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Holds one pending preview; the temp directories it records are per service plus one for the
/// session.
/// </summary>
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
    /// Set once at construction, in UTC to match the expiry check.
    /// </summary>
    private readonly DateTime constructedAtUtc = DateTime.UtcNow;
}

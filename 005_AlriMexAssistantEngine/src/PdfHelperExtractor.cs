using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Extensions.Logging;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Reads PDF text by giving the document to a child process and reading what comes back.
///
/// The child is the PDF helper that ships beside the engine. It is run through the dotnet host that runs the engine. The
/// document goes in on its standard input. The text comes back on its standard output, framed by
/// <see cref="PdfHelperProtocol"/>.
///
/// A child that does not finish in time, writes too much or cannot be started does not take the engine with it. The
/// caller is told whether the file can still go as a PDF or must not be sent at all.
/// </summary>
internal sealed class PdfHelperExtractor
{
    // The most helpers that may run at once.
    internal const int MaxOutstandingProcesses = 2;

    /// <summary>
    /// The most output a child may write back (16 MiB). A child that writes more is killed and its output is not used.
    /// </summary>
    internal const int MaxOutputBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The child's GC heap hard limit (0x40000000, one gibibyte), given to it as DOTNET_GCHeapHardLimit.
    /// </summary>
    private const string HeapHardLimit = "0x40000000";

    /// <summary>
    /// The most of the child's error stream that is kept for the log.
    /// </summary>
    private const int MaxStderrBytes = 4 * 1024;

    /// <summary>
    /// How long the output reader is given to end after a child was killed on the deadline. Its answer tells whether the
    /// child had said it was running.
    /// </summary>
    internal static readonly TimeSpan ReaderSettleTime = TimeSpan.FromSeconds(1);

    // Shared by every extractor that was given no slots of its own, so all of them together run at most two helpers.
    private static readonly SemaphoreSlim DefaultSlots = new(MaxOutstandingProcesses, MaxOutstandingProcesses);

    /// <summary>
    /// How long a killed child is given to end, and how long the input is given to be written after the child ended.
    /// </summary>
    private static readonly TimeSpan KillWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Builds the start info for a helper, or returns null when there is no helper to start.
    /// </summary>
    internal delegate ProcessStartInfo? StartInfoFactory(PdfExtractLimits limits);

    private readonly StartInfoFactory _startInfo;
    private readonly SemaphoreSlim _slots;
    private readonly ILogger? _log;

    public PdfHelperExtractor(StartInfoFactory startInfo, ILogger? log = null, SemaphoreSlim? slots = null)
    {
        _startInfo = startInfo;
        _log = log;
        _slots = slots ?? DefaultSlots;
    }

    /// <summary>The extractor this engine uses: the helper shipped beside the engine, run by the engine's own dotnet host.</summary>
    public static PdfHelperExtractor ForThisEngine(ILogger? log = null) =>
        new(limits => StartInfoForShippedHelper(limits, log), log);

    /// <param name="started">
    /// Told once, with the helping child's process id, as it starts.
    /// </param>
    public async Task<PdfExtractResult> ExtractAsync(
        byte[] pdf,
        PdfExtractLimits limits,
        CancellationToken cancellationToken,
        Action<int>? started = null)
    {
        cancellationToken.ThrowIfCancellationRequested();

        ProcessStartInfo? info;
        try
        {
            info = _startInfo(limits);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "PDF text helper could not be prepared; the file goes as a PDF");
            return PdfExtractResult.Unreadable;
        }
        if (info is null) return PdfExtractResult.Unreadable;

        // The slot is not waited for: with both slots taken the answer is Busy at once, and
        // nothing is released, since nothing was taken.
        if (!_slots.Wait(0)) return new PdfExtractResult([], 0, PdfExtractStop.Busy, false);

        Process? process = null;
        // Set on every path where no child is left running. A failed start counts, because it took
        // a slot but has no process to stop.
        bool stopped = false; // True once the child is known not to be running, so its slot can be given back.

        try
        {
            // A failed start has no process to wait on: the same answer as a child that could not be started.
            try
            {
                process = Process.Start(info);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or System.IO.IOException or PlatformNotSupportedException)
            {
                _log?.LogWarning(ex, "PDF text helper could not be started; the file goes as a PDF");
                stopped = true;
                return PdfExtractResult.Unreadable;
            }
            if (process is null)
            {
                stopped = true;
                return PdfExtractResult.Unreadable;
            }
            try
            {
                // The child may already have exited and been reaped before its id is read. A
                // missing id is not treated as an error.
                started?.Invoke(process.Id);
            }
            catch (InvalidOperationException)
            {
            }

            // Wall-clock time is used to measure the time taken, for the log and for what is left
            // of the timeout.
            DateTime began = DateTime.UtcNow;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(limits.Timeout);
            // Cancelled by the reader when the output grows past the limit, and with the deadline.
            using var overflow = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);

            // Input, output and error run at once, so a child blocked on one pipe does not stall the others.
            Task input = WriteInputAsync(process, pdf);

            var ready = new ReadySignal();
            // The reader cancels the overflow source itself, which also ends the wait on the child
            // below.
            Task<string?> readingTask = ReadOutputAsync(process.StandardOutput.BaseStream, overflow, ready);
            Task<string> errorTask = ReadErrorAsync(process.StandardError.BaseStream);

            int outcome = 0;
            try { await process.WaitForExitAsync(overflow.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { outcome = 1; }

            if (outcome == 1)
            {
                stopped = await KillAsync(process).ConfigureAwait(false);
                // A cancellation from the caller is rethrown rather than turned into a result,
                // after the child has been killed.
                cancellationToken.ThrowIfCancellationRequested();
                // Both the deadline and the overflow cancel the same token, so the deadline source
                // is what tells them apart. When it has not fired, the reader must have cancelled
                // on overflow.
                if (!deadline.IsCancellationRequested)
                {
                    _log?.LogWarning("PDF text helper wrote more than {Max} bytes and was killed; the file is not sent", MaxOutputBytes);
                    return PdfExtractResult.HelperCrashed;
                }

                // The reader gets a short wait only when the child was seen to end, since a child
                // still holding its output pipe would keep the reader open. A reader that is still
                // running counts as not ended, and the result is then a timeout, not an unreadable
                // file.
                bool readerEnded = stopped
                    && ReferenceEquals(await Task.WhenAny(readingTask, Task.Delay(ReaderSettleTime)).ConfigureAwait(false), readingTask);
                // Only a reader that has ended can show that the ready line never came. Without
                // that, a slow child would be taken for one that never started.
                if (readerEnded && !ready.Seen)
                {
                    // The child never said it was running: it did not get to the document at all.
                    _log?.LogWarning(
                        "PDF text helper did not say it was running within {Timeout} (elapsed {Elapsed}) and was killed; the file goes as a PDF",
                        limits.Timeout, DateTime.UtcNow - began);
                    return PdfExtractResult.Unreadable;
                }
                _log?.LogWarning("PDF text helper did not finish in {Timeout} and was killed; the file is not sent", limits.Timeout);
                return new PdfExtractResult([], 0, PdfExtractStop.Timeout, false);
            }

            // The child has exited. Its output may still be in the pipe, so the reader is given what is left of the
            // timeout, and at least three seconds.
            stopped = true;
            // The input writer is given up to five seconds to finish after the child exited. Its
            // own errors are swallowed, so this wait never throws.
            await Task.WhenAny(input, Task.Delay(KillWait)).ConfigureAwait(false);
            TimeSpan remaining = limits.Timeout - (DateTime.UtcNow - began);
            // For example, with a 30 s timeout and 29 s gone, the reader still gets 3 s. With 10 s
            // gone it gets 20 s.
            var wait = TimeSpan.FromSeconds(Math.Max(3d, remaining.TotalSeconds));
            string? output;
            try { output = await readingTask.WaitAsync(wait).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                _log?.LogWarning("PDF text helper exited but its output did not end within {Wait}; the file is not sent", wait);
                return PdfExtractResult.HelperCrashed;
            }

            // The error text is only for the log, so it is given one second and is empty if it is
            // not ready.
            string stderr = await TryGetAsync(errorTask, TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            int exitCode = process.ExitCode;
            (bool summarised, string written) = output is not null ? PdfHelperProtocol.Split(output) : default;

            if (exitCode != 0)
            {
                // Output that was read but holds no summary, with a nonzero exit, points at the
                // host failing before the helper ran. In that case the file can still go as a PDF.
                // When the error stream is empty, the first 4 KiB of the output are logged in its
                // place.
                if (output is not null && !summarised)
                {
                    _log?.LogWarning(
                        "PDF text helper could not be run (exit code {Code}); the file goes as a PDF. Host output: {Stderr}",
                        exitCode, stderr.Length > 0 ? stderr : written.Length > MaxStderrBytes ? written[..MaxStderrBytes] : written);
                    return PdfExtractResult.Unreadable;
                }
                _log?.LogWarning(
                    "PDF text helper exited with code {Code}; the file is not sent. Stderr: {Stderr}",
                    exitCode, stderr);
                return PdfExtractResult.HelperCrashed;
            }
            // Null from the reader means the output passed the limit even though the child exited
            // in time.
            if (output is null)
            {
                _log?.LogWarning("PDF text helper wrote more than {Max} bytes; the file is not sent", MaxOutputBytes);
                return PdfExtractResult.HelperCrashed;
            }

            PdfExtractResult? parsed = PdfHelperProtocol.TryParse(written, limits);
            if (parsed is null)
                _log?.LogWarning("PDF text helper wrote output the engine could not use; the file is not sent");
            return parsed ?? PdfExtractResult.HelperCrashed;
        }
        finally
        {
            if (process is not null)
            {
                // A child that could not be killed keeps its slot for good, so no more than two
                // helpers can be alive at any time, even stuck ones.
                if (!stopped) stopped = SafeHasExited(process) || await KillAsync(process).ConfigureAwait(false);

                process.Dispose();
            }
            // The slot is given back only once the child is known to have ended, whichever way the
            // method left.
            if (stopped) _slots.Release();
            else _log?.LogError("PDF text helper could not be stopped; its slot stays taken");
        }
    }

    /// <summary>
    /// The start info for the helper: run by the dotnet host, with all three streams redirected, the protocol's arguments
    /// and an environment of its own.
    /// </summary>
    internal static ProcessStartInfo Command(string dotnetHost, string helperDll, PdfExtractLimits limits)
    {
        var info = new ProcessStartInfo(dotnetHost)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,

            // The helper runs in its own directory.
            WorkingDirectory = Path.GetDirectoryName(helperDll) ?? Environment.CurrentDirectory,
        };

        info.ArgumentList.Add(helperDll);
        foreach (string a in PdfHelperProtocol.Arguments(limits)) info.ArgumentList.Add(a);

        // Cleared so the child inherits nothing of the engine's environment.
        // SystemRoot and windir are kept so the system directories can be found, TEMP and TMP so the temp directory can.
        info.Environment.Clear();
        foreach (string name in new[] { "SystemRoot", "windir", "TEMP", "TMP" })
        {
            string? kept = Environment.GetEnvironmentVariable(name);
            if (kept is not null && kept.Length > 0) info.Environment[name] = kept;
        }
        info.Environment["DOTNET_NOLOGO"] = "1";
        info.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
        // Caps the child's GC heap.
        info.Environment["DOTNET_GCHeapHardLimit"] = HeapHardLimit;
        return info;
    }

    private static async Task<string> TryGetAsync(Task<string> task, TimeSpan wait)
    {
        try { return await task.WaitAsync(wait).ConfigureAwait(false); }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Whether the child has exited; true as well when it can no longer be queried.
    /// </summary>
    private static bool SafeHasExited(Process process)
    {
        try { return process.HasExited; }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Kills the child and its tree and waits for it to end. False when it was not seen to end within
    /// <see cref="KillWait"/>, in which case the caller must not give its slot back.
    /// </summary>
    private static async Task<bool> KillAsync(Process process)
    {
        // Killing the whole tree also ends anything the helper started. Exceptions are swallowed
        // because a child that has already gone can throw here.
        try { process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
        {
            // Whether the child ended is found out by the wait below.
        }

        try
        {
            using var limit = new CancellationTokenSource(KillWait);
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // The wait ran out, but the child may have exited just then. Its state decides whether
            // the slot can be given back.
            return SafeHasExited(process);
        }
        catch (InvalidOperationException)
        {
            // No process is attached, so there is nothing left running.
            return true;
        }
    }

    private static async Task WriteInputAsync(Process process, byte[] pdf)
    {
        // A child that stops reading its input is judged by its output and exit code, not by this write.
        try
        {
            // Disposing the stream closes the child's input, which tells it the document has
            // ended.
            await using Stream stdin = process.StandardInput.BaseStream;
            await stdin.WriteAsync(pdf).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Set once the child's output opens with its ready line, that is, once the child has said it is running.
    /// </summary>
    private sealed class ReadySignal
    {
        /// <summary>
        /// Written by the reader task and read by the extractor after the kill, so it is volatile.
        /// </summary>
        public volatile bool Seen;
    }

    /// <summary>
    /// All of what the child writes. When it passes <see cref="MaxOutputBytes"/>, <paramref name="overflow"/> is cancelled
    /// and null is returned.
    /// </summary>
    private static async Task<string?> ReadOutputAsync(Stream stream, CancellationTokenSource overflow, ReadySignal ready)
    {
        try
        {
            using var buffer = new MemoryStream();
            byte[] chunk = new byte[1 << 16];
            int read;
            while ((read = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Checked only until it is seen. Each check decodes at most the first 64 bytes.
                if (!ready.Seen) ready.Seen = StartsWithReadyLine(buffer);
                // The buffer is checked after each write, so it may hold up to one chunk (64 KiB)
                // more than the limit before it stops.
                if (buffer.Length > MaxOutputBytes)
                {
                    overflow.Cancel();
                    return null;
                }
            }
            // GetBuffer can be longer than the data, so only Length bytes are decoded.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
        catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A broken pipe gives empty output, not null. Null is kept to mean overflow.
            return "";
        }
    }

    /// <summary>Whether the child's ready line is there, read from the first characters of its output.</summary>
    private static bool StartsWithReadyLine(MemoryStream buffer)
    {
        string opening = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)Math.Min(buffer.Length, 64));
        return PdfHelperProtocol.OpensWithReady(opening, finished: false);
    }

    /// <summary>
    /// The child's error stream, read to its end so the pipe never fills, of which the first
    /// <see cref="MaxStderrBytes"/> are kept.
    /// </summary>
    private static async Task<string> ReadErrorAsync(Stream stream)
    {
        var kept = new MemoryStream();
        try
        {
            byte[] chunk = new byte[1 << 12];
            int read;
            while ((read = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
            {
                // The rest of the stream is still read and thrown away, so a child writing much to
                // its error stream never blocks.
                if (kept.Length < MaxStderrBytes)
                    kept.Write(chunk, 0, (int)Math.Min(read, MaxStderrBytes - kept.Length));
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        return Encoding.UTF8.GetString(kept.GetBuffer(), 0, (int)kept.Length).Trim();
    }

    /// <summary>
    /// The start info for the helper shipped beside the engine, run by the dotnet host of the running runtime; null when
    /// either cannot be found.
    /// </summary>
    private static ProcessStartInfo? StartInfoForShippedHelper(PdfExtractLimits limits, ILogger? log)
    {
        string? dll = LocateHelperDll();
        if (dll is null)
        {
            log?.LogWarning($"PDF text helper ({HelperFileName}) is not beside the engine; attached PDFs go as PDFs");
            return null;
        }
        string? host = LocateDotnetHost();
        if (host is null)
        {
            log?.LogWarning("No dotnet host was found next to the running .NET runtime; attached PDFs go as PDFs");
            return null;
        }
        return Command(host, dll, limits);
    }

    /// <summary>The helper's file name, next to the engine's own assemblies.</summary>
    internal const string HelperFileName = "AlriMex.Assistant.PdfHelper.dll";

    /// <summary>
    /// The helper beside the engine's assembly, or null when it is not there.
    /// </summary>
    internal static string? LocateHelperDll()
    {
        string? engine = typeof(PdfHelperExtractor).Assembly.Location;
        // Location is empty when the assembly was not loaded from a file, for example in a
        // single-file app, so then there is no directory to look in.
        if (string.IsNullOrEmpty(engine)) return null;

        string dll = Path.Combine(Path.GetDirectoryName(engine)!, HelperFileName);
        return File.Exists(dll) ? dll : null;
    }

    /// <summary>
    /// The dotnet host, looked for at the root of the running runtime, then under DOTNET_ROOT, then in the default
    /// install directory; null when none of them has one.
    /// </summary>
    internal static string? LocateDotnetHost()
    {
        string name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "dotnet.exe" : "dotnet";
        var candidates = new List<string>();

        // The runtime directory is <root>/shared/Microsoft.NETCore.App/<version>, and the host is <root>/dotnet(.exe).
        DirectoryInfo? up = Directory.GetParent(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.Parent?.Parent;
        if (up is not null) candidates.Add(Path.Combine(up.FullName, name));

        string? root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (root is not null && root.Length > 0) candidates.Add(Path.Combine(root, name));

        // The installer's default directory.
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (programFiles.Length > 0) candidates.Add(Path.Combine(programFiles, "dotnet", name));

        // Candidates are tried in the order they were added. The first that exists wins.
        return candidates.FirstOrDefault(File.Exists);
    }
}

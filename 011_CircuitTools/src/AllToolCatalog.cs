/*
 * Serializes asynchronous work and retries an operation on a UI dispatcher until a blocking check
 * clears. RunExclusiveAsync lets one action run at a time behind a single-slot gate, waiting with
 * the cancellation token held in an async-local. RunWhenAvailableAsync runs each attempt on the
 * dispatcher, starting the operation only when aajy returns no reason. When blocked, it logs once,
 * shows a waiting overlay and retries every 400 ms until two minutes have passed. The async-local
 * fields keep per-flow state, such as the operation name and cancellation token, apart for
 * concurrent callers.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Serilog;

internal static partial class AllToolCatalog
{
    /// <summary>
    /// Read only for the wait log message; a null value falls back to a looked-up default name.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentOperationName = new AsyncLocal<string?>();
    /// <summary>
    /// An unset value is the default token, which never cancels, so waits run until they complete
    /// unless a flow assigns a token.
    /// </summary>
    private static readonly AsyncLocal<CancellationToken> AmbientCancellationToken = new AsyncLocal<CancellationToken>();
    private static readonly AsyncLocal<string?> CurrentScopeLabel = new AsyncLocal<string?>();
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Initial and maximum count of 1 means one RunExclusiveAsync action holds the gate at a time.
    /// </summary>
    private static readonly SemaphoreSlim ExclusiveGate = new SemaphoreSlim(1, 1);
    private static readonly AsyncLocal<ScopeState?> CurrentScopeState = new AsyncLocal<ScopeState?>();
    private static readonly AsyncLocal<bool> IsRunning = new AsyncLocal<bool>();
    /// <summary>
    /// The elapsed check runs only after a blocked attempt, so the real wait can exceed two minutes
    /// by about one retry delay plus one attempt.
    /// </summary>
    private static readonly TimeSpan MaxWaitDuration = TimeSpan.FromMinutes(2.0);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(400.0);

    /// <summary>
    /// Cancellation while waiting throws before the gate is taken, so no release runs; after the
    /// gate is acquired, the finally releases it even when the action throws.
    /// </summary>
    public static async Task<T> RunExclusiveAsync<T>(Func<Task<T>> action)
    {
        await ExclusiveGate.WaitAsync(AmbientCancellationToken.Value).ConfigureAwait(continueOnCapturedContext: false);
        T result;
        try
        {
            result = await action().ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            ExclusiveGate.Release();
        }
        return result;
    }

    public static async Task<T> RunWhenAvailableAsync<T>(Func<Task<T>> operation, Dispatcher dispatcher)
    {
        // The token is read once, so later changes to the ambient value do not affect this loop.
        CancellationToken token = AmbientCancellationToken.Value;
        DateTime startedAt = DateTime.UtcNow;
        IDisposable? waitingOverlay = null;
        try
        {
            while (true)
            {
                (bool completed, string? blockReason, T value) = await dispatcher.InvokeAsync<Task<(bool, string?, T)>>(async () =>
                {
                    // The check and the start of the operation share one dispatcher callback, so
                    // no other dispatcher work runs between them.
                    string? reason = aajy();
                    if (reason != null)
                    {
                        return (false, reason, default(T)!);
                    }
                    token.ThrowIfCancellationRequested();
                    // Exchange hands the overlay to exactly one disposer, either here or in the
                    // finally block.
                    Interlocked.Exchange(ref waitingOverlay, null)?.Dispose();
                    T result = await operation();
                    return (true, (string?)null, result);
                }).Task.Unwrap().ConfigureAwait(continueOnCapturedContext: false);
                if (completed)
                {
                    return value;
                }
                // Only the first blocked attempt logs and opens the overlay; later attempts retry
                // without further output.
                if (waitingOverlay == null)
                {
                    Log.Information(StringLookup.LookupString(735219304), blockReason, CurrentOperationName.Value ?? StringLookup.LookupString(735220155));
                    waitingOverlay = await dispatcher.InvokeAsync<IDisposable>(() => zalrora.UI.AssistantProgressOverlay.BeginWaiting(StringLookup.LookupString(735219473) + blockReason, StringLookup.LookupString(735219568))).Task.ConfigureAwait(continueOnCapturedContext: false);
                }
                if (DateTime.UtcNow - startedAt > MaxWaitDuration)
                {
                    throw new WaitTimeoutException(StringLookup.LookupString(735220110) + blockReason + StringLookup.LookupString(735220216) + MaxWaitDuration.TotalMinutes.ToString(StringLookup.LookupString(735470958)) + StringLookup.LookupString(735220164) + StringLookup.LookupString(735220007));
                }
                // Cancelling the token throws here and ends the loop, and the finally block still
                // closes the overlay.
                await Task.Delay(RetryDelay, token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        finally
        {
            IDisposable? overlay = Interlocked.Exchange(ref waitingOverlay, null);
            if (overlay != null)
            {
                // The overlay is disposed back on the dispatcher without being awaited, so this
                // method can return or throw first.
                dispatcher.InvokeAsync(new Action(overlay.Dispose));
            }
        }
    }

    private sealed class ActionDisposable : IDisposable
    {
        private readonly Action Callback;
        public ActionDisposable(Action onDispose)
        {
            Callback = onDispose;
        }
        public void Dispose()
        {
            Callback();
        }
    }

    private sealed class ScopeState
    {
        public bool Completed;
    }

    internal sealed class DocumentMismatchException : Exception
    {
        public DocumentMismatchException()
            : base(StringLookup.LookupString(735219862))
        {
        }
    }

    private sealed class WaitTimeoutException : Exception
    {
        public WaitTimeoutException(string message)
            : base(message)
        {
        }
    }
}

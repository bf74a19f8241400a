using System.Diagnostics;
using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Times one tool call, and watches it while it runs: the turn's listener is told while the
/// call goes on, and a call that passes its deadline is abandoned and reported as timed out.
///
/// Each invocation opens its own watch, so concurrent calls nest rather than collide.
/// </summary>
internal sealed class TimedFunction : DelegatingAIFunction
{
    private readonly TimeSpan? _timeout;
    private readonly TimeSpan _noticeAfter;
    private readonly TimeSpan _noticeEvery;

    public TimedFunction(
        AIFunction inner,
        TimeSpan? timeout,
        TimeSpan? noticeAfter = null,
        TimeSpan? noticeEvery = null) : base(inner)
    {
        // Zero, negative or infinite timeouts all mean no deadline.
        _timeout = timeout is { } t && t > TimeSpan.Zero && t != Timeout.InfiniteTimeSpan
            ? t : null;
        _noticeAfter = noticeAfter ?? DefaultNoticeAfter;
        _noticeEvery = noticeEvery ?? DefaultNoticeEvery;
    }

    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken)
    {
        // Read before any await, so the value is the calling flow's.
        var listener = Listener.Value;

        // The call gets its own source, so the deadline can cancel it without the caller's
        // token; an abandoned call keeps its source until the work completes.
        var call = new CancellationTokenSource();
        var abandoned = false;
        try
        {
            return await TimeAsync(arguments, call, cancellationToken, listener,
                () => abandoned = true).ConfigureAwait(false);
        }
        finally
        {
            // Once abandoned, Abandon's continuation owns disposal; disposing here would race the
            // pending Cancel.
            if (!abandoned)
                call.Dispose();
        }
    }

    private async Task<object?> TimeAsync(
        AIFunctionArguments arguments,
        CancellationTokenSource call,
        CancellationToken cancellationToken,
        Action<string, TimeSpan>? listener,
        Action abandoning)
    {
        var clock = Stopwatch.StartNew();
        // The work sees only the call's token; the caller's cancellation reaches it through
        // Abandon.
        var work = base.InvokeCoreAsync(arguments, call.Token).AsTask();

        // The wait is bounded by whichever of the next notice and the deadline comes first,
        // and the deadline is re-read on every turn.
        var nextNotice = _noticeAfter;
        while (true)
        {
            // With notices at 10s, then every 5s, and a 12s deadline: wait 10s, notify, then wait
            // min(5s, 2s) and time out at 12s.
            var wait = nextNotice - clock.Elapsed;
            if (_timeout is { } deadline)
            {
                var remaining = deadline - clock.Elapsed;
                if (remaining < wait) wait = remaining;
            }
            // WaitAsync rejects negative spans. A zero wait times out at once, so overdue notices
            // fire one per loop until caught up.
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;

            try
            {
                return await work.WaitAsync(wait, cancellationToken).ConfigureAwait(false);
            }
            // This class's own wait, which is not the call's outcome: the work is still
            // running. A TimeoutException the work itself threw carries its own status and
            // owns its own report below; it falls past this filter rather than being read
            // as the deadline this wrapper set.
            catch (TimeoutException) when (!work.IsCompleted) { }
            catch (OperationCanceledException) when (!work.IsCompleted)
            {
                // The caller cancelled: the work is abandoned rather than awaited.
                abandoning();
                Abandon(work, call);
                throw;
            }

            // Checked before the notice, so a deadline and a notice due together end in the
            // timeout.
            if (_timeout is { } outer && clock.Elapsed >= outer)
            {
                abandoning();
                Abandon(work, call);

                throw new TimeoutException($"{Name} did not finish within {Describe(outer)} and was "
                    + "cancelled. If it was changing the drawing or the project, part of the "
                    + "change may be done: check before running it again. Tell the user it "
                    + "timed out.");
            }

            if (clock.Elapsed >= nextNotice)
            {
                // A throwing listener must not end the watch.
                try { listener?.Invoke(Name, clock.Elapsed); } catch { }
                nextNotice += _noticeEvery;
            }
        }
    }

    /// <summary>
    /// Cancels the wrapped call and, once it completes, observes its fault and disposes its
    /// source, including when it completes after the caller has moved on.
    /// </summary>
    private static void Abandon(Task work, CancellationTokenSource call)
    {
        // Cancel runs token callbacks synchronously; the thread pool keeps them off this path so
        // the throw is not delayed.
        _ = Task.Run(() => { try { call.Cancel(); } catch { } });
        _ = work.ContinueWith(t =>
        {
            // Reading Exception marks a fault observed, so no UnobservedTaskException is raised.
            _ = t.Exception;
            try { call.Dispose(); } catch { }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// 90s gives "90 seconds", 119.6s gives "120 seconds", 150s gives "2.5 minutes".
    /// </summary>
    internal static string Describe(TimeSpan t) => t.TotalSeconds < 120
        ? $"{t.TotalSeconds:0} seconds"
        : $"{t.TotalMinutes:0.#} minutes";

    /// <summary>
    /// Where each call's notices go. Read at the call, so each call reports to the listener
    /// of the flow that made it.
    /// </summary>
    internal static readonly AsyncLocal<Action<string, TimeSpan>?> Listener = new();

    internal static readonly TimeSpan DefaultNoticeAfter = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan DefaultNoticeEvery = TimeSpan.FromSeconds(5);
}

using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using Anthropic.Exceptions;
using Anthropic.Models;
using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Retries a request on a HANDFUL of signs — the service is overloaded, rate limited, erroring,
/// or the connection died.
///
/// Nothing else is retried.
///
/// A connection that dies in the MIDDLE of an answer is retried too, as long as nothing had
/// streamed yet. Once text HAS streamed the reply was echoed live and retrying would show it
/// twice, so the failure is thrown as it is instead. The same goes for Stop: an answer the user
/// stopped is never retried.
/// </summary>
/// <remarks>
/// 429 means the service wants you to go SLOWER, so waiting and going again is the right answer.
/// Overloaded and 5xx mean nothing is wrong with your message at all — the service itself is
/// being difficult, so it is asked again a little later. Retrying a rejection the MODEL gave
/// (a tool invented, a message it refused) is not in this list at all, and should not be: asking
/// it the same thing again will be answered the same way.
/// </remarks>
internal sealed partial class RetryingChatClient : DelegatingChatClient
{
    // The wait before each retry; later retries reuse the last entry.
    internal static readonly TimeSpan[] Delays = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(15)];

    // A rate-limit wait the service advises beyond this is not waited out.
    internal static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(15);

    // The total waiting allowed across the retries of one request.
    internal static readonly TimeSpan MaxTotalWait = TimeSpan.FromSeconds(30);

    internal static readonly AsyncLocal<Action<int, int, TimeSpan, string>?> Listener = new();

    /// <summary>
    /// How many retries fit within MaxTotalWait using the default delays. With 5 requested: 2, 8,
    /// 23, then 38 exceeds 30, so 3.
    /// </summary>
    internal static int EffectiveRetries(int retries)
    {
        TimeSpan total = TimeSpan.Zero;
        for (int attempt = 0; attempt < Math.Max(0, retries); attempt++)
        {
            total += Delays[Math.Min(attempt, Delays.Length - 1)];
            if (total > MaxTotalWait)
                return attempt;
        }
        return Math.Max(0, retries);
    }

    private readonly int _retries;
    private readonly Func<TimeSpan, CancellationToken, Task> _wait;
    private readonly bool _viaProxy;

    public RetryingChatClient(IChatClient inner, int retries,
                              Func<TimeSpan, CancellationToken, Task>? wait = null,
                              bool viaProxy = false)
        : base(inner)
    {
        _viaProxy = viaProxy;
        _retries = Math.Max(0, retries);
        _wait = wait ?? Task.Delay;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var history = messages as IList<ChatMessage> ?? messages.ToList();
        TimeSpan waited = TimeSpan.Zero;

        for (int attempt = 0; ; attempt++)
        {
            var buffer = new List<ChatResponseUpdate>();
            bool released = false;
            Exception? failure = null;
            // A fresh enumerator per attempt; the same history and options are replayed, so a
            // retry asks exactly the same question again.
            IAsyncEnumerator<ChatResponseUpdate> enumerator = base.GetStreamingResponseAsync(history, options, cancellationToken).GetAsyncEnumerator(cancellationToken);
            try
            {
                while (true)
                {
                    bool next;
                    try { next = await enumerator.MoveNextAsync().ConfigureAwait(false); }
                    catch (Exception ex) when (!released && !cancellationToken.IsCancellationRequested)
                    {
                        // Nothing was released yet, so nothing would be shown twice: keep the
                        // failure for a possible retry. Once output has streamed, or the caller
                        // stopped, the failure is thrown as it is.
                        failure = ex;
                        break;
                    }
                    if (!next) break;

                    var item = enumerator.Current;
                    if (released)
                    {
                        yield return item;
                        continue;
                    }

                    buffer.Add(item);
                    // Updates with no visible text or tool call (usage, empty deltas) stay held,
                    // so a failure after them can still be retried without showing anything twice.
                    if (!Releases(item)) continue;

                    released = true;
                    foreach (var held in buffer)
                        yield return held;
                    buffer.Clear();
                }
            }
            finally
            {
                // Disposed before any retry or rethrow so the failed stream's connection is let go
                // before the next one opens.
                await enumerator.DisposeAsync();
            }

            // The stream ended normally; anything still held never released, e.g. a reply with
            // only usage, and is passed on now.
            if (failure is null)
            {
                foreach (var held in buffer)
                    yield return held;
                yield break;
            }

            // A stream cut off by the service still reports the usage it had sent.
            if (failure is AnthropicSseException)
                foreach (var usage in buffer.SelectMany(h => h.Contents).OfType<UsageContent>())
                    yield return new ChatResponseUpdate(ChatRole.Assistant, [usage]);

            // The wait is chosen before deciding to give up, because a wait that would push the
            // total past MaxTotalWait also ends the retries.
            TimeSpan delay = Delays[Math.Min(attempt, Delays.Length - 1)];
            TimeSpan? advised = null;
            // Through a proxy a 429 is not treated as a rate limit, so it is retried only if it
            // also counts as an outage, which a 429 does not.
            bool rateLimited = !_viaProxy && IsRateLimit(failure, out advised);
            if (rateLimited && advised is { } suggested)
                delay = suggested;
            if (attempt >= _retries || (!rateLimited && !IsOutage(failure))
                || waited + delay > MaxTotalWait
                || (rateLimited && advised is { } givenUp && givenUp > MaxRetryAfter))
            {
                // An outage that outlasted the retries is reported as such.
                if (attempt > 0 && IsOutage(failure))
                    throw new OutageException(attempt, failure);
                // Rethrown with its original stack trace rather than wrapped.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            waited += delay;
            // The second number is the retry count the user is told to expect: the configured
            // count, cut to what fits in MaxTotalWait, but never below the retry now starting.
            // With 3 retries the waits 2, 6 and 15 seconds add to 23, so 3 is shown; with 4 the
            // next 15 would reach 38, so 3 is shown.
            Listener.Value?.Invoke(attempt + 1, Math.Min(_retries, Math.Max(attempt + 1, EffectiveRetries(_retries))), delay, Describe(failure));
            await _wait(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool Releases(ChatResponseUpdate update) =>
        update.Contents.Any(c => c is TextContent { Text.Length: > 0 } or FunctionCallContent);

    internal static bool IsOutage(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // A cancellation anywhere in the chain is never an outage, even when wrapped around a
            // connection error.
            if (current is OperationCanceledException)
                return false;
            if (current is AnthropicSseException sse)
                return sse.ErrorType is null or ErrorType.OverloadedError or ErrorType.ApiError or ErrorType.TimeoutError;
            if (current is AnthropicApiException api)
                return api.StatusCode is >= HttpStatusCode.InternalServerError or HttpStatusCode.RequestTimeout;
            // A dead CONNECTION is an outage too — there is nothing wrong with the message.
            if (current is AnthropicIOException or HttpRequestException or IOException)
                return true;
        }
        // Checked outermost first; the first Anthropic or connection error found decides, inner
        // ones are not looked at.
        return false;
    }

    internal static bool IsRateLimit(Exception ex, out TimeSpan? after)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is AnthropicApiException { StatusCode: HttpStatusCode.TooManyRequests })
            {
                // The advised wait comes from the proxy scope, not from the exception; without one
                // the default delay is used.
                after = ProxyScope.Current.Value?.RetryAfter;
                return true;
            }
        }
        after = null;
        return false;
    }

    /// <summary>
    /// The message worth showing the user for a failure.
    /// <para>
    /// <see cref="OutageException"/> is deliberately NOT prefixed or suffixed — its own sentence is
    /// shown as it stands. A failure that is not an outage is passed through with the error that
    /// actually happened; an outage gets the reason followed by the detail the service sent.
    /// </para>
    /// </summary>
    internal static string Message(Exception ex)
    {
        if (ex is OutageException overloaded)
            return overloaded.Message;
        if (!IsOutage(ex))
            return ex.Message;
        // `Describe` carries the reason, `Message` the detail the service sent.
        return Sentence(Describe(ex)) + ". Try again in a minute. (" + ex.Message + ")";
    }

    // Capitalises the first letter.
    private static string Sentence(string text) => char.ToUpperInvariant(text[0]) + text[1..];

    internal static string Describe(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is AnthropicSseException sse)
                return sse.ErrorType is ErrorType.OverloadedError ? "the AI service is overloaded" : "the AI service stopped mid-answer";
            if (current is AnthropicApiException api)
                return api.StatusCode == (HttpStatusCode)529 ? "the AI service is overloaded" : $"the AI service returned an error ({(int)api.StatusCode})";
            if (current is AnthropicIOException or HttpRequestException or System.IO.IOException)
                return "the connection to the AI service dropped";
        }
        return "the AI service failed";
    }
}

using System.Runtime.CompilerServices;
using Anthropic.Models.Beta.Messages;
using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>Lock-guarded list of the recorded rounds; rounds of the
/// stand-in model are skipped.</summary>
internal sealed class RoundList
{
    private readonly List<ReportRound> _rounds = [];

    public void Add(ReportRound round)
    {
        // Rounds under this model name are dropped before taking the lock, so they never show up
        // in ToArray.
        if (round.Model == "alrimex-route")
        {
            return;
        }

        lock (_rounds)
        {
            _rounds.Add(round);
        }
    }

    public ReportRound[] ToArray()
    {
        lock (_rounds)
        {
            // Returns a copy, so callers can enumerate it while other flows keep adding rounds.
            return _rounds.ToArray();
        }
    }
}

/// <summary>
/// Records every round a lane's loop sends through the wrapped client.
/// </summary>
internal sealed class RoundUsageRecorder(IChatClient inner, string lane) : DelegatingChatClient(inner)
{
    /// <summary>The list of the current async flow; when unset, nothing is recorded.</summary>
    internal static readonly AsyncLocal<RoundList?> Current = new();

    private readonly string _lane = lane;

    public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages,
                                                              ChatOptions? options = null,
                                                              CancellationToken cancellationToken = default)
    {
        ChatResponse response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
        // Only responses from the Anthropic beta messages API carry usage that can be read. Any
        // other raw type passes through unrecorded.
        if (response.RawRepresentation is BetaMessage message)
        {
            // The requested model id is the fallback when the response names no model.
            var reader = new RoundUsageReader(_lane, options?.ModelId);
            reader.Read(message);
            Current.Value?.Add(reader.Round);
        }

        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The reader is created before the stream starts, so the finally block can reach whatever
        // usage arrived before cancellation, an exception or early disposal.
        var reader = new RoundUsageReader(_lane, options?.ModelId);
        try
        {
            await foreach (ChatResponseUpdate update in
                           base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
            {
                if (update.RawRepresentation is BetaRawMessageStreamEvent raw)
                {
                    // Events are read before being yielded, so usage seen by the consumer is
                    // already counted if the consumer stops there.
                    reader.Read(raw);
                }

                yield return update;
            }
        }
        finally
        {
            // Only a stream that reported usage is recorded, also when it was abandoned.
            if (reader.Started)
            {
                Current.Value?.Add(reader.Round);
            }
        }
    }
}

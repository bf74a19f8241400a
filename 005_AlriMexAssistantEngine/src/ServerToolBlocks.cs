using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Anthropic.Models.Beta.Messages;

using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Keeps server tool use blocks valid on the next request. A response
/// leaves the block the API returned as the content's raw
/// representation, but a request needs the matching
/// <c>ContentBlockParam</c>. So each <c>server_tool_use</c> and
/// <c>tool_search_tool_result</c> block is converted to its request
/// form, both in what comes back and in the history being sent.
/// </summary>
internal sealed class ServerToolBlocks(IChatClient inner) : DelegatingChatClient(inner)
{
    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Earlier responses may still hold response-side blocks, which the request would reject,
        // so the history is converted before it is sent.
        Prepare(messages);
        ChatResponse response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
        // The response's blocks are converted in place, so a caller that appends these messages to
        // its history can send them back unchanged.
        foreach (ChatMessage message in response.Messages)
            foreach (AIContent content in message.Contents)
                ToRequestBlock(content, null);
        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Prepare(messages);

        // A streamed server tool use block gets its input as partial
        // JSON deltas. The input is collected per block index, kept by
        // the block's id once the block stops, and put back into the
        // request block built for it.
        Dictionary<long, (string Id, System.Text.StringBuilder Input)> streaming = new();
        Dictionary<string, string> finishedInputs = new(StringComparer.Ordinal);

        await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(
            messages, options, cancellationToken).ConfigureAwait(false))
        {
            if (update.RawRepresentation is BetaRawMessageStreamEvent { Value: var raw })
            {
                switch (raw)
                {
                    // Only server tool use blocks are tracked; deltas and stops for other block
                    // indices fall through untouched.
                    case BetaRawContentBlockStartEvent start when start.ContentBlock.Value is BetaServerToolUseBlock toolUse:
                        streaming[start.Index] = (toolUse.ID, new System.Text.StringBuilder());
                        break;
                    case BetaRawContentBlockDeltaEvent delta when delta.Delta.Value is BetaInputJsonDelta inputDelta
                        && streaming.TryGetValue(delta.Index, out var building):
                        building.Input.Append(inputDelta.PartialJson);
                        break;
                    // Remove keeps the index free for a later block that reuses it, and the input
                    // is then found by id, which outlives the index.
                    case BetaRawContentBlockStopEvent stop when streaming.Remove(stop.Index, out var finished):
                        finishedInputs[finished.Id] = finished.Input.ToString();
                        break;
                }
            }

            foreach (AIContent content in update.Contents)
            {
                // Only content whose raw block has already stopped gets the collected input;
                // content seen before the stop is converted with the input the block carried.
                string? input = content.RawRepresentation is BetaServerToolUseBlock toolUse
                                && finishedInputs.TryGetValue(toolUse.ID, out string? json)
                    ? json
                    : null;
                ToRequestBlock(content, input);
            }

            yield return update;
        }
    }

    /// <summary>
    /// Converts the blocks already in the history, so that a block
    /// from an earlier response is sent in its request form.
    /// </summary>
    private static void Prepare(IEnumerable<ChatMessage> messages)
    {
        foreach (ChatMessage message in messages)
            foreach (AIContent content in message.Contents)
                ToRequestBlock(content, null);
    }

    internal static void ToRequestBlock(AIContent content, string? streamedInput)
    {
        switch (content.RawRepresentation)
        {
            case BetaServerToolUseBlock toolUse:
                BetaServerToolUseBlockParam block = Convert<BetaServerToolUseBlockParam>(toolUse);
                // An empty or missing stream input keeps the input copied from the block; only a
                // non-empty collected JSON object replaces it.
                if (streamedInput is { Length: > 0 }
                    && JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(streamedInput) is { } input)
                {
                    block = block with { Input = input };
                }
                // After this the raw representation is a request block, so a second pass matches
                // no case and leaves it as it is.
                content.RawRepresentation = new BetaContentBlockParam(block);
                break;
            case BetaToolSearchToolResultBlock search:
                content.RawRepresentation = new BetaContentBlockParam(
                    Convert<BetaToolSearchToolResultBlockParam>(search));
                break;
        }
    }

    private static T Convert<T>(object block)
    {
        // Serialising by the runtime type and reading back as the request type copies the fields
        // the two shapes share by JSON name.
        string json = JsonSerializer.Serialize(block, block.GetType());
        return JsonSerializer.Deserialize<T>(json)
               ?? throw new InvalidOperationException($"Could not resend a {block.GetType().Name}.");
    }
}

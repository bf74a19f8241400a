using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Wraps the text of failed function results in
/// <c>&lt;tool_result&gt;</c> tags before the history is sent;
/// results that are wrapped already are left alone.
/// </summary>
internal sealed class UntrustedFailureChatClient : DelegatingChatClient
{
    public UntrustedFailureChatClient(IChatClient inner) : base(inner) { }

    public override Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        CancellationToken cancellationToken = default) =>
        base.GetResponseAsync(Wrapped(messages), options, cancellationToken);

    public override IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        CancellationToken cancellationToken = default) =>
        base.GetStreamingResponseAsync(Wrapped(messages), options, cancellationToken);

    /// <summary>
    /// Returns the history with each unwrapped failure text wrapped.
    /// The list is copied only when a message changes, and a changed
    /// message is replaced rather than edited.
    /// </summary>
    internal static IList<ChatMessage> Wrapped(IEnumerable<ChatMessage> messages)
    {
        // An IList is used as given and only read; the copy below is made the first time a message
        // has to change, so an unchanged history goes through as the same instance.
        IList<ChatMessage> turn = messages as IList<ChatMessage> ?? messages.ToList();
        List<ChatMessage>? changed = null;
        for (int i = 0; i < turn.Count; i++)
        {
            ChatMessage message = turn[i];
            if (!message.Contents.Any(Unwrapped))
                continue;
            // The new result keeps the call id and exception; other properties of the original
            // content are not carried over.
            List<AIContent> rewritten = message.Contents.Select(c => Unwrapped(c) && c is FunctionResultContent result
                ? new FunctionResultContent(result.CallId, UntrustedText.WrapToolResult((string)result.Result!))
                      { Exception = result.Exception }
                : c).ToList();
            (changed ??= [.. turn])[i] = new ChatMessage(message.Role, rewritten)
            {
                AuthorName = message.AuthorName,
                MessageId = message.MessageId,
            };
        }
        return changed ?? turn;
    }

    /// <summary>
    /// Only failures whose result is a string are matched, and the test for a wrapped result is the
    /// exact opening WrapToolResult writes, so a result with other leading text is wrapped again.
    /// </summary>
    private static bool Unwrapped(AIContent content) =>
        content is FunctionResultContent { Exception: not null } result
        && result.Result is string text
        && !text.StartsWith("<" + UntrustedText.ToolResultTag + ">\n", StringComparison.Ordinal);
}

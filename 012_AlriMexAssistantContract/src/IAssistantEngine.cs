/*
 * Declares an assistant engine that is started with options and reports its tool count. It answers
 * questions, with optional attachments and a turn observer, and can reset its conversation. It can
 * also serve a local bridge over a named pipe and is disposed asynchronously.
 */
namespace AlriMex.Assistant.Contract;

public interface IAssistantEngine : IAsyncDisposable
{
    Task StartAsync(AssistantEngineOptions options, CancellationToken cancellationToken = default);
    int ToolCount { get; }

    /// <summary>
    /// This overload takes no attachments; the one below takes a nullable attachment list.
    /// </summary>
    Task<AssistantTurnResult> AskAsync(
        string question,
        IAssistantTurnObserver? observer = null,
        CancellationToken cancellationToken = default);

    // A question with files attached.
    Task<AssistantTurnResult> AskAsync(
        string question,
        IReadOnlyList<AssistantAttachment>? attachments,
        IAssistantTurnObserver? observer = null,
        CancellationToken cancellationToken = default);

    void ResetConversation();

    // Serves the local bridge over a named pipe until cancelled.
    Task ServeLocalAsync(
        string pipeName,
        IAssistantLocalBridgeObserver? observer = null,
        CancellationToken cancellationToken = default);
}

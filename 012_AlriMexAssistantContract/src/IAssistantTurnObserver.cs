namespace AlriMex.Assistant.Contract;

/// <summary>
/// Receives one turn's progress as the engine produces it: streamed text, tool calls and their
/// results, routing notices and retries. Callbacks may arrive on any thread.
/// </summary>
public interface IAssistantTurnObserver
{
    void OnText(string delta);

    void OnToolCall(string toolName);

    void OnToolResult(string toolName, bool failed);

    void OnToolArguments(string toolName, string argumentsJson);

    void OnToolError(string toolName, string error);

    void OnIntent(string intent, string modelId);

    // A tool still running after a while.
    void OnToolWaiting(string toolName, TimeSpan elapsed) { }

    // A request that failed and is tried again after the delay.
    void OnRetry(int attempt, int attempts, TimeSpan delay, string reason) { }
}

/// <summary>
/// Hears about the programs served over the local bridge and what their tool calls did.
/// </summary>
public interface IAssistantLocalBridgeObserver
{
    void OnClientConnected(string name, string version);

    void OnClientDisconnected();

    void OnToolCall(string toolName);

    void OnToolResult(string toolName, bool failed);

    // The writes one tool call made to the project.
    void OnProjectChanged(IReadOnlyList<string> writes);
}

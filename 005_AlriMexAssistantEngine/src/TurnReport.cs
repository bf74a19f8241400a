using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Structured record of one Assistant turn, read by the proxy debug log
/// as the turn's result (<c>POST /v1/turns/{turn_id}/settle</c>,
/// sent by <see cref="ProxySettler"/>).
/// </summary>
/// <param name="Question">The prompt of the turn.</param>
/// <param name="Answer">The assistant's final text.</param>
/// <param name="Intent">Free-form intent string. Empty for non-intent callers.</param>
/// <param name="Model">Logical model id. Empty when the provider did not surface one.</param>
/// <param name="StopReason">Why the turn ended.</param>
/// <param name="Tools">Distinct tool names the engine dispatched during the turn, in first-use order.</param>
/// <param name="ToolCalls">Total tool-call count across the turn.</param>
/// <param name="DurationMs">Duration of the provider call in milliseconds.</param>
/// <param name="Error">Exception message when the turn failed; empty on success.</param>
/// <param name="Attachments">Names of auxiliary files written for the report.</param>
/// <param name="Kind">Optional coarse classifier the caller passes through. Empty when the caller did not set one.</param>
/// <param name="Client">Where the conversation originated; <c>"palette"</c> by default.</param>
internal sealed record TurnReport(
    string Question,
    string Answer,
    string Intent,
    string Model,
    string StopReason,
    string[] Tools,
    int ToolCalls,
    long DurationMs,
    string Error,
    string[] Attachments,
    string Kind,
    string Client = "palette")
{
    /// <summary>
    /// The generation rounds the turn used.
    /// </summary>
    public ReportRound[] Rounds { get; init; }

    /// <summary>
    /// The turn's ordered conversation parts — text, thinking, tool calls and tool results.
    /// </summary>
    /// <remarks>
    /// Left out of the serialized report when no parts were recorded.
    /// </remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonArray Parts { get; init; }
}

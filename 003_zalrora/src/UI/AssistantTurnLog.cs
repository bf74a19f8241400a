/*
 * Holds one assistant turn as settable properties. Its text and list fields default to empty
 * values, so only Result and Error start out null.
 */
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;

namespace zalrora.UI;

public sealed class AssistantTurnLog
{
    public const int MaxErrorChars = 500;

    public Guid ConversationId { get; set; }

    public int Turn { get; set; }

    public string Question { get; set; } = string.Empty;

    public IReadOnlyList<string> Attachments { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Each tool entry has its name, whether it was allowed and a reason.
    /// </summary>
    public IReadOnlyList<(string Name, bool Allowed, string Reason)> Tools { get; set; } = Array.Empty<(string, bool, string)>();

    public string Answer { get; set; } = string.Empty;

    public AssistantTurnResult? Result { get; set; }

    public string? Error { get; set; }

    public long DurationMs { get; set; }

    public ProjectScope HistoryScope { get; set; }

    public bool Overtaken { get; set; }
}

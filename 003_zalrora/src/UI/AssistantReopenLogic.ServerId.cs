/*
 * Resolves the conversation id sent to the server: a non-blank text id, trimmed, wins over the id
 * derived from the palette Guid.
 */
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;

namespace zalrora.UI;

public static partial class AssistantReopenLogic
{
    public static string ServerId(Guid paletteId, string? textId)
    {
        return string.IsNullOrWhiteSpace(textId)
            ? ConversationHistoryLogic.ServerConversationId(paletteId)
            : textId.Trim();
    }

    public static string ServerIdForQuestion(Guid paletteId, string? reopenedTextId, Guid reopenedTextGuid, bool reopenedKeepsOwnId)
    {
        // The reopened text id is used only if that plan kept its own id and the question's
        // palette Guid equals the reopened one; otherwise the palette Guid decides.
        string? reopened = reopenedKeepsOwnId && reopenedTextId is not null && paletteId == reopenedTextGuid
            ? reopenedTextId
            : null;

        return ServerId(paletteId, reopened);
    }
}

/*
 * Binds an assistant engine to a conversation id and reports how it went. A reopen goes through
 * the reopened-conversation interface when the engine has it; otherwise the plain conversation id
 * is set.
 */
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;

namespace zalrora.UI;

public static partial class AssistantReopenLogic
{
    public static EngineBind BindEngine(IAssistantEngine engine, string id, bool reopened)
    {
        if (reopened && engine is IAssistantReopenedConversation reopenedEngine)
        {
            reopenedEngine.BindReopened(id);
            return EngineBind.BoundReopened;
        }

        if (engine is not IAssistantConversation bound)
            return EngineBind.Unsupported;

        bound.ConversationId = id;
        // Reaching here on a reopen means the engine lacks the reopened interface: it still gets
        // the id, but the result marks the reopen as unsupported.
        return reopened ? EngineBind.BoundReopenedUnsupported : EngineBind.Bound;
    }
}

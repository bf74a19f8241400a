/*
 * Decides whether a reopened conversation is bound as reopened, and whether a question belongs to
 * the reopened conversation.
 */
using AlriMex.Assistant.Contract;

namespace zalrora.UI;

public static partial class AssistantReopenLogic
{
    public static bool BindsReopened(bool serverStoresTurns)
    {
        return serverStoresTurns;
    }

    public static bool ReopenedForQuestion(Guid paletteId, Guid? reopenedServerGuid)
    {
        // A null reopened Guid never matches, so no question counts as reopened.
        return reopenedServerGuid is Guid g && g == paletteId;
    }
}

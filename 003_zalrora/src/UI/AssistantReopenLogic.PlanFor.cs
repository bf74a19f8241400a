/*
 * Builds a reopen Plan from a saved id. An id that parses as a Guid becomes the palette id; any
 * other id gets a fresh Guid and stays the server id only when the server stores turns, which also
 * drops the banner.
 */
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;

namespace zalrora.UI;

public static partial class AssistantReopenLogic
{
    public static Plan For(string id, bool serverStoresTurns, Func<Guid> newGuid)
    {
        bool guidKeepsThatId = Guid.TryParse(id, out Guid ownId);
        return guidKeepsThatId
            ? new Plan(ownId, null, true, serverStoresTurns ? null : fcs.r, BindsReopened(serverStoresTurns))
            : (serverStoresTurns
                ? new Plan(newGuid(), id, true, null, BindsReopened(serverStoresTurns))
                : new Plan(newGuid(), id, false, fcs.s, false));
    }
}

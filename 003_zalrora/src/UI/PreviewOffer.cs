using AlriMex.Assistant.Contract;

namespace zalrora.UI
{
    /// <summary>
    /// One agent offer admitted for display: the tool named, what would be
    /// changed, the target drawing, the turn, and the ID the card carries.
    /// </summary>
    public sealed record PreviewOffer(
        string Id,
        string Tool,
        string Summary,
        string DrawingName,
        string TurnKey);
}

using AlriMex.Assistant.Contract;

namespace zalrora.UI
{
    /// <summary>
    /// One resume-turn verdict as the card sees it: the outcome kind and its
    /// text. For WrongDrawing the text becomes the card's message and the
    /// card returns to Pending.
    /// </summary>
    public sealed record PreviewOutcome(
        PreviewOutcomeKind Kind,
        string Text);
}

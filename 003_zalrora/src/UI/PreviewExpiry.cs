/*
 * Reasons a preview expires, with None at zero; TooOld is 7 here but 6 in PreviewOutcomeKind.
 */
namespace zalrora.UI;

public enum PreviewExpiry
{
    None = 0,
    DrawingChanged = 1,
    Superseded = 2,
    TurnStopped = 3,
    ConversationEnded = 4,
    Gone = 5,
    FromHistory = 6,
    TooOld = 7,
}

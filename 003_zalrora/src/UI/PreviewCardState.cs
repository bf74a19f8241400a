/*
 * Eight preview card states with Pending at zero; Applied is 2 here but 0 in PreviewOutcomeKind.
 */
namespace zalrora.UI;

public enum PreviewCardState
{
    Pending = 0,
    Applying = 1,
    Applied = 2,
    Failed = 3,
    Stopped = 4,
    Discarded = 5,
    Expired = 6,
    Unknown = 7,
}

namespace zalrora.UI;

/// <summary>
/// Applied is zero, so a default outcome reads as Applied.
/// </summary>
public enum PreviewOutcomeKind
{
    Applied = 0,
    Failed = 1,
    Stopped = 2,
    DrawingChanged = 3,
    WrongDrawing = 4,
    Gone = 5,
    TooOld = 6,
    Unknown = 7,

    // The names the plug-in's preview coordinator gives the same outcomes.
    Success = Applied,
    Cancelled = Stopped,
    Stale = DrawingChanged,
    NotFound = Gone,
    Expired = TooOld,
    Interrupted = Unknown,
}

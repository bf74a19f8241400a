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
}

namespace zalrora.UI;

/// <summary>
/// The decision between <see cref="SegmentLabelOverrideChoice.Apply"/> and <see cref="SegmentLabelOverrideChoice.Clear"/>,
/// held apart from the window.
/// </summary>
public static class SegmentLabelOverrideChoiceLogic
{
    /// <summary>
    /// <see cref="SegmentLabelOverrideChoice.Apply"/> with normalized text; otherwise
    /// <see cref="SegmentLabelOverrideChoice.Clear"/> when the overrides agree, and <c>null</c> when they differ.
    /// </summary>
    public static SegmentLabelOverrideChoice? ForApply(string? normalizedText, bool overridesDiffer)
        => normalizedText != null
            ? SegmentLabelOverrideChoice.Apply
            : overridesDiffer ? null : SegmentLabelOverrideChoice.Clear;
}

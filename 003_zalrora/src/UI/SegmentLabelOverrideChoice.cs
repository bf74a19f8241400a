/*
 * A choice about a segment label override: cancel, apply or clear, with Cancel as the zero
 * default.
 */
namespace zalrora.UI;

public enum SegmentLabelOverrideChoice
{
    Cancel = 0,
    Apply = 1,
    Clear = 2,
}

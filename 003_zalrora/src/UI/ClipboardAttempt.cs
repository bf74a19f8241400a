/*
 * Result of a clipboard copy attempt with Copied at zero, so an unset value reads as success.
 */
namespace zalrora.UI;

public enum ClipboardAttempt
{
    Copied = 0,
    Busy = 1,
    Failed = 2,
}

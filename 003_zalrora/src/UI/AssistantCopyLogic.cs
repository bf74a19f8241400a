using System;
using System.Threading.Tasks;

namespace zalrora.UI;

/// <summary>
/// Pure retry decision for copying a reply to the clipboard, factored out of
/// the control so the retry behaviour is testable: the clipboard is
/// shared with other apps, so a single transient failure must not be shown.
/// </summary>
public static class AssistantCopyLogic
{
    /// <summary>
    /// Five attempts with 100 ms between them wait at most 400 ms in total before giving up.
    /// </summary>
    public const int MaxAttempts = 5;
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The attempt and the delay are passed in, so a test can stand in for the clipboard and the
    /// timer.
    /// </summary>
    public static async Task<bool> CopyAsync(Func<Task<ClipboardAttempt>> tryOnce, Func<TimeSpan, Task> delay)
    {
        if (tryOnce == null)
        {
            throw new ArgumentNullException(nameof(tryOnce));
        }

        if (delay == null)
        {
            throw new ArgumentNullException(nameof(delay));
        }

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            ClipboardAttempt outcome;
            try
            {
                outcome = await tryOnce().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A thrown failure ends the attempts at once.
                return false;
            }

            if (outcome == ClipboardAttempt.Copied)
            {
                return true;
            }

            // Only a result other than Copied or Failed is retried, and the last attempt never
            // waits before returning.
            if (outcome == ClipboardAttempt.Failed || attempt >= MaxAttempts - 1)
            {
                return false;
            }

            await delay(RetryDelay).ConfigureAwait(false);
        }

        return false;
    }
}

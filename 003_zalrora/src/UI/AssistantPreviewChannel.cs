using System.Threading;

namespace zalrora.UI;

/// <summary>
/// Publishes the preview request currently being handled. A turn is visible to
/// the asynchronous flow that began it and, as a fallback, to any other caller
/// as the most recently begun turn.
/// </summary>
public static class AssistantPreviewChannel
{
    /// <summary>
    /// Volatile so that a turn written by one thread is visible to readers on other threads without
    /// a lock.
    /// </summary>
    private static volatile PreviewTurn? _latest;

    /// <summary>
    /// AsyncLocal follows the async flow that called Begin, so concurrent flows each see their own
    /// turn.
    /// </summary>
    private static readonly AsyncLocal<PreviewTurn?> _ambient = new();

    public static void Begin(PreviewTurn turn)
    {
        _ambient.Value = turn;
        _latest = turn;
    }

    public static void End(PreviewTurn turn)
    {
        // Cleared only when the same turn is still the latest; ending an older turn keeps a newer
        // one.
        if (ReferenceEquals(_latest, turn))
            _latest = null;

        if (ReferenceEquals(_ambient.Value, turn))
            _ambient.Value = null;
    }

    /// <summary>
    /// Returns the current turn; <paramref name="viaAmbient"/> tells whether it
    /// came from the calling flow rather than the fallback.
    /// </summary>
    public static PreviewTurn? Current(out bool viaAmbient)
    {
        PreviewTurn? ambient = _ambient.Value;
        viaAmbient = ambient != null;
        // With no ambient turn in this flow, the most recently begun turn is returned, or null
        // when it has ended.
        return ambient ?? _latest;
    }
}

/*
 * Refreshes the battery-calc speaker banner: it checks whether the project database has speaker
 * circuits, passes that to the settings-note builder, then shows the returned text or collapses
 * the banner when no note comes back.
 */
using jalnenex.workingdb;

namespace zalrora.Helpers;

/// <summary>
/// Banner wording for battery-calc speaker assumptions.
/// </summary>
public static class VoiceAlarmNote
{
    /// <summary>Refresh the battery-calc speaker banner for the active project.</summary>
    public static void Show(System.Windows.Controls.TextBlock? note, WorkingDbModel? db)
    {
        // With no control or no database, the banner is left exactly as it was.
        if (note is null || db is null) return;
        try
        {
            var text = BelveTix.Reports.Circuit.BatteryAlarmTime
                .SettingsNote(BelveTix.Reports.Circuit.BatteryAlarmTime
                    .ProjectHasSpeakerCircuitsInDatabase(db));
            note.Text = text ?? string.Empty;
            note.Visibility = text is null
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }
        catch (System.Exception ex)
        {
            SytaRa.Logging.ErrorLogger.LogException(
                ex, nameof(VoiceAlarmNote), nameof(Show));
            // On any failure the error is logged and the banner hidden.
            note.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}

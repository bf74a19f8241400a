using jalnenex.workingdb;

namespace BelveTix.Reports.Circuit;

/// <summary>
/// Alarm duration used by the battery calculation: a project with speaker (voice) circuits
/// runs its alarm load for at least 15 minutes.
/// </summary>
public static class BatteryAlarmTime
{
    public const int VoiceAlarmMinutes = 15;

    public static int Effective(int alarmMinutes, WorkingDbModel? db) =>
        db is not null && ProjectHasSpeakerCircuitsInDatabase(db)
            ? Math.Max(alarmMinutes, VoiceAlarmMinutes)
            : alarmMinutes;

    /// <summary>Speaker circuits carry wattage.</summary>
    public static bool ProjectHasSpeakerCircuitsInDatabase(WorkingDbModel db) =>
        db.Circuits.Any(c => c.Watts > 0);

    public static string? SettingsNote(bool hasSpeakerCircuits) =>
        hasSpeakerCircuits
            ? $"Speaker circuits present: the battery calculation uses at least {VoiceAlarmMinutes} minutes of alarm time."
            : null;
}

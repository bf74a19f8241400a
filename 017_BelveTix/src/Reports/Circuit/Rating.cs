namespace BelveTix.Reports.Circuit;

/// <summary>
/// Folds the alarm current of merged battery-calculation device groups.
/// </summary>
public static class Rating
{
    /// <summary>
    /// Adds the candidate's alarm current to the running value. The other (boost) current is
    /// handed back as the boost only in discharge mode with a multiplier in effect; otherwise 0.
    /// </summary>
    public static void AlarmFold(bool isDischarge, bool multiplierInEffect, decimal candidate, decimal other, ref decimal running, out decimal boostRaw)
    {
        running += candidate;
        boostRaw = isDischarge && multiplierInEffect ? other : 0m;
    }
}

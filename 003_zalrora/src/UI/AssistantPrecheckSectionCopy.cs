/*
 * Holds the fixed English texts of the precheck section as constants. Some are format strings with
 * numbered placeholders, and others are fragments with leading spaces meant to be joined to other
 * text.
 */
namespace zalrora.UI;

/// <summary>The texts of the assistant's precheck section: header lines, chip and palette title.</summary>
public static class AssistantPrecheckSectionCopy
{
    /// <summary>
    /// Because these are const, their values are copied into every assembly that uses them, and a
    /// change takes effect only after those assemblies are rebuilt.
    /// </summary>
    public const string RunningNoTotal = "Running checks…";
    /// <summary>
    /// Needs two format arguments; string.Format throws FormatException when given fewer.
    /// </summary>
    public const string RunningFormat = "Running {0} {1}…";
    public const string RunningCheckSingular = "check";
    public const string RunningCheckPlural = "checks";
    public const string DonePassed = " passed · ";
    public const string DoneIssue = " {0}";
    public const string DoneIssueSingular = "issue";
    public const string DoneIssuePlural = "issues";
    public const string UpdatedPrefix = " · updated ";
    public const string AutoRecheckLabel = "Rechecks when the drawing is saved";
    public const string NotRunRunIsAutomatic = "Not run yet";
    public const string JustNow = "just now";
    public const string MinuteAgo = " min ago";
    public const string HourAgo = " h ago";
    public const string DaySingular = " day";
    public const string DayPlural = " days";
    public const string DaysAgo = " ago";
    public const string ChipPercentSuffix = "%";
    public const string ChipRunningGlyph = "…";
    public const string ChipNotRunGlyph = "–";
    public const string PaletteTitleFormat = "Precheck";
    /// <summary>
    /// Needs three arguments, and the percent sign follows the third literally. PaletteTitleFormat
    /// has no placeholder, so formatting it returns the text unchanged.
    /// </summary>
    public const string PaletteTitleFormatDone = "Precheck: {0} passed, {1} issues, {2}%";
    public const string NotRunEmptyTextCompact = "No precheck yet.";
    public const string NotRunEmptyTextWindow = "No precheck yet. Save the drawing or press Run.";
}

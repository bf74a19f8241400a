namespace zalrora.UI;

/// <summary>
/// Pure decision and formatting helpers for <see cref="AssistantPrecheckSection"/>.
/// Kept WPF-free so they are unit-testable without a host window; the
/// control supplies the live drawing state and renders whatever these return.
/// </summary>
public static class AssistantPrecheckSectionLogic
{
    /// <summary>Pass is green (#10B981), anything else amber (#F59E0B).</summary>
    public const string RingPassColor = "#10B981";

    public const string RingWarningColor = "#F59E0B";

    /// <summary>The pass threshold: scores at or above this read as green.</summary>
    public const int RingPassThreshold = 80;

    /// <summary>Status line, auto-recheck variant.</summary>
    public const string AutoRecheckLabel = "Recheck automatically when the drawing is saved";

    /// <summary>Not-run empty text, window variant.</summary>
    public const string NotRunEmptyTextWindow = "Click Recheck to run validation";

    /// <summary>Not-run empty text, compact variant.</summary>
    public const string NotRunEmptyTextCompact = "Click Run Precheck to check this drawing.";

    /// <summary>
    /// Clamps a raw score to the whole-number 0–100 scale the ring and the
    /// chip share, so the header, the palette title, and the arc can never
    /// disagree about a fractional score.
    /// </summary>
    public static int ScoreValue(double score)
    {
        // NaN would otherwise fail both comparisons below and reach the int cast; it is reported
        // as 0.
        if (double.IsNaN(score))
            return 0;

        if (score >= 100)
            return 100;

        if (score <= 0)
            return 0;

        // Rounds halves away from zero, so 79.5 gives 80 and reads green, while 79.4 gives 79 and
        // reads amber.
        return (int)Math.Round(score, MidpointRounding.AwayFromZero);
    }

    /// <summary>The ring colour for a score — green at 80+, amber below.</summary>
    public static string RingColor(double score) =>
        ScoreValue(score) >= RingPassThreshold ? RingPassColor : RingWarningColor;

    /// <summary>
    /// While a run is Running, returns a running summary for the number of rule
    /// reports accumulated so far. Returns null outside a run, when nothing has
    /// been reported yet, or when the count already equals the total.
    /// </summary>
    public static PrecheckSummary? RunningProgress(
        PrecheckSummary? current, int passed, int issues, int remaining)
    {
        if (current is null || current.State != PrecheckState.Running)
            return null;

        // Negative counts are treated as 0 so one bad input cannot cancel out the others. For
        // example, 3 passed and 2 issues gives 5; remaining rules are not yet reported.
        var accumulated = Math.Max(0, passed) + Math.Max(0, issues);
        // At the total, the final summary takes over; no intermediate running summary is produced.
        if (accumulated == 0 || accumulated == current.TotalRules)
            return null;

        return PrecheckSummary.Running(accumulated);
    }

    /// <summary>
    /// The status-detail line for a summary. A null summary reads as not run.
    /// </summary>
    public static string StatusLine(PrecheckSummary summary, bool autoRecheckOnSave, DateTimeOffset now)
    {
        // Callers may still pass null despite the non-nullable signature.
        summary ??= PrecheckSummary.NotRun(null);

        return summary.State switch
        {
            PrecheckState.Running =>
                summary.TotalRules <= 0
                    // An empty total must never render as "0 of 0".
                    ? AssistantPrecheckSectionCopy.RunningNoTotal
                    : string.Format(AssistantPrecheckSectionCopy.RunningFormat, summary.TotalRules, Plural(summary.TotalRules, AssistantPrecheckSectionCopy.RunningCheckSingular, AssistantPrecheckSectionCopy.RunningCheckPlural)),
            PrecheckState.Done =>
                summary.Passed +
                AssistantPrecheckSectionCopy.DonePassed +
                summary.Issues +
                string.Format(AssistantPrecheckSectionCopy.DoneIssue, Plural(summary.Issues, AssistantPrecheckSectionCopy.DoneIssueSingular, AssistantPrecheckSectionCopy.DoneIssuePlural)) +
                (summary.RefreshedAt is null
                    ? string.Empty
                    : AssistantPrecheckSectionCopy.UpdatedPrefix + RelativeTime(summary.RefreshedAt.Value, now)),
            // A not-run reason (e.g. a detached, unsaved drawing) wins over the
            // ordinary line so the user learns why the header stays empty.
            _ => summary.NotRunReason is not null ? summary.NotRunReason! :
                autoRecheckOnSave ? AssistantPrecheckSectionCopy.AutoRecheckLabel :
                AssistantPrecheckSectionCopy.NotRunRunIsAutomatic
        };
    }

    /// <summary>Relative phrasing of how long ago a result was refreshed.</summary>
    public static string RelativeTime(DateTimeOffset then, DateTimeOffset now)
    {
        var age = now - then;

        // Values are truncated rather than rounded: 59 minutes gives "59", and 119 minutes gives
        // "1" hour. A negative age caused by clock skew is shown as "just now".
        if (age < TimeSpan.FromMinutes(1))
            return AssistantPrecheckSectionCopy.JustNow;

        if (age < TimeSpan.FromHours(1))
            return $"{(int)age.TotalMinutes}{AssistantPrecheckSectionCopy.MinuteAgo}";

        if (age < TimeSpan.FromDays(1))
            return $"{(int)age.TotalHours}{AssistantPrecheckSectionCopy.HourAgo}";

        // From one day on, only days are counted; the day word is plural except for exactly 1.
        var days = (int)age.TotalDays;
        return $"{days}{Plural(days, AssistantPrecheckSectionCopy.DaySingular, AssistantPrecheckSectionCopy.DayPlural)}{AssistantPrecheckSectionCopy.DaysAgo}";
    }

    /// <summary>Chip content by state.</summary>
    public static string ChipValue(PrecheckSummary? summary) => (summary?.State ?? PrecheckState.NotRun) switch
    {
        PrecheckState.Done => ScoreValue(summary!.Score).ToString(System.Globalization.CultureInfo.InvariantCulture) + AssistantPrecheckSectionCopy.ChipPercentSuffix,
        PrecheckState.Running => AssistantPrecheckSectionCopy.ChipRunningGlyph,
        _ => AssistantPrecheckSectionCopy.ChipNotRunGlyph
    };

    /// <summary>Palette title: passed and issue counts plus the score once a result exists.</summary>
    public static string PaletteTitle(PrecheckSummary? summary) =>
        summary is null or not { State: PrecheckState.Done }
            ? AssistantPrecheckSectionCopy.PaletteTitleFormat
            : string.Format(AssistantPrecheckSectionCopy.PaletteTitleFormatDone,
                summary.Passed, summary.Issues, ScoreValue(summary.Score));

    /// <summary>Not-run empty text per surface.</summary>
    public static string NotRunEmptyText(bool compact) =>
        compact ? AssistantPrecheckSectionCopy.NotRunEmptyTextCompact : AssistantPrecheckSectionCopy.NotRunEmptyTextWindow;

    /// <summary>True for either not-run empty text.</summary>
    public static bool IsNotRunEmptyText(string? text) =>
        text == AssistantPrecheckSectionCopy.NotRunEmptyTextWindow || text == AssistantPrecheckSectionCopy.NotRunEmptyTextCompact;

    /// <summary>The Run button exists only before a first run.</summary>
    public static bool ShowRunButton(PrecheckState state) =>
        state == PrecheckState.NotRun;

    /// <summary>The Recheck group exists only once the summary is Done.</summary>
    public static bool ShowRecheckAndHide(PrecheckState state) =>
        state == PrecheckState.Done;

    /// <summary>
    /// The expand toggle shows only when it expands something — a
    /// completed summary, or an open body from an earlier run.
    /// </summary>
    public static bool CanToggleExpand(PrecheckState state, bool expanded) =>
        state == PrecheckState.Done || (expanded && state == PrecheckState.NotRun);

    /// <summary>
    /// The chat is visible when the host has a conversation and the section is
    /// not both visible and expanded.
    /// </summary>
    public static bool ChatVisible(bool sectionVisible, bool expanded, bool conversationAvailable = true) =>
        conversationAvailable && !(sectionVisible && expanded);

    /// <summary>
    /// Ring arc end point relative to the ring centre: score 0 → empty,
    /// exactly 100 → full circle, between → an arc growing clockwise from
    /// 12 o'clock.
    /// </summary>
    public static RingArc Arc(double score, double radius)
    {
        int s = ScoreValue(score);
        // A score of 0 yields no arc; the end point is still set to 12 o'clock (0, -radius).
        if (s <= 0)
        {
            return new RingArc(0, -radius, false, true, false);
        }
        if (s >= 100)
        {
            return new RingArc(0, -radius, true, false, true);
        }

        // The angle is measured clockwise from 12 o'clock, so for radius 12.5 a score of 25 ends
        // at (12.5, 0), three o'clock. Above 50 the large-arc flag is needed for WPF to take the
        // long way round.
        double angle = (s / 100.0) * 2.0 * Math.PI;
        return new RingArc(
            radius * Math.Sin(angle),
            -radius * Math.Cos(angle),
            s > 50,
            false,
            false);
    }

    private static string Plural(int count, string singular, string plural) =>
        count == 1 ? singular : plural;
}

namespace zalrora.UI;

/// <summary>
/// The Current status strip's standing result and its three states.
///
/// "Not run yet" is a different fact to a failing mark, so the strip must be able to
/// say which of the two it is showing. The NotRun state may carry a short reason.
/// </summary>
public sealed class PrecheckSummary
{
    private PrecheckSummary(PrecheckState state, int passed, int issues, int totalRules, double score, DateTimeOffset? refreshedAt, string? notRunReason)
    {
        State = state;
        Passed = passed;
        Issues = issues;
        TotalRules = totalRules;
        Score = score;
        RefreshedAt = refreshedAt;
        NotRunReason = notRunReason;
    }

    public PrecheckState State { get; }

    public int Passed { get; }

    public int Issues { get; }

    public int TotalRules { get; }

    public double Score { get; }

    /// <summary>Null until a run is done, so the strip does not claim a time for one.</summary>
    public DateTimeOffset? RefreshedAt { get; }

    public string? NotRunReason { get; }

    /// <param name="reason">One short line on why nothing has been produced, or null for the bare prompt.</param>
    public static PrecheckSummary NotRun(string? reason = null) =>
        new PrecheckSummary(PrecheckState.NotRun, 0, 0, 0, 0, null, string.IsNullOrWhiteSpace(reason) ? null : reason.Trim());

    /// <summary>
    /// A negative rule count is clamped to zero. Passed, Issues and Score stay at zero until the
    /// run is Done.
    /// </summary>
    public static PrecheckSummary Running(int totalRules) =>
        new PrecheckSummary(PrecheckState.Running, 0, 0, Math.Max(0, totalRules), 0, null, null);

    /// <summary>
    /// TotalRules is calculated from the clamped counts rather than passed in, so Done(7, -2, ...)
    /// gives Issues 0 and TotalRules 7. Score is not checked against these counts.
    /// </summary>
    public static PrecheckSummary Done(int passed, int issues, double score, DateTimeOffset refreshedAt) =>
        new PrecheckSummary(PrecheckState.Done, Math.Max(0, passed), Math.Max(0, issues), Math.Max(0, passed) + Math.Max(0, issues), score, refreshedAt, null);
}

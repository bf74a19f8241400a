/*
 * Snapshot of validation progress counts and current rule; the counts are set independently,
 * unchecked against TotalChecks.
 */
namespace BelveTix.DesignAssistant.Validation.Models;

public class ValidationProgress
{
    public int ChecksPassed { get; set; }

    public int ChecksWithIssues { get; set; }

    public int ChecksRemaining { get; set; }

    public int TotalChecks { get; set; }

    public string CurrentRuleName { get; set; }
}

namespace BelveTix.IxtaTo.Interfaces;

/// <summary>
/// Issue totals of one precheck run, sent with the pre-check results.
/// </summary>
public class ValidationSummary
{
    public int TotalIssues { get; set; }
    public int CriticalIssues { get; set; }
    public int MajorIssues { get; set; }
    public int ChecksPassed { get; set; }
}

/*
 * Groups validation results under a key and name; HasIssues derives from the separately set
 * IssueCount, not from Results.
 */
namespace BelveTix.DesignAssistant.Validation.Models;

public class ResultGroupViewModel
{
    public string GroupKey { get; set; } = string.Empty;

    public string GroupName { get; set; } = string.Empty;

    public int IssueCount { get; set; }

    public bool HasIssues => IssueCount > 0;

    public List<ValidationResult> Results { get; set; } = new();
}

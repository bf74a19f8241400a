namespace BelveTix.DesignAssistant.Validation.Models;

/// <summary>
/// One category of precheck rules in the Design Assistant tab, with the rule results that belong to it.
/// </summary>
public class CategoryGroupViewModel
{
    public RuleCategory Category { get; set; }

    public bool IsPrecheckGroup { get; set; }

    public List<ValidationRuleResult> ValidationResults { get; set; } = new();

    /// <summary>The same list as <see cref="ValidationResults"/>, as the category view reads it.</summary>
    public List<ValidationRuleResult> Rules => ValidationResults;

    /// <summary>Failed checks over all rules of the category.</summary>
    public int TotalIssues => ValidationResults.Sum(r => r.FailedCount);
}

namespace BelveTix.DesignAssistant.Validation.Models;

/// <summary>
/// One AI agent tab in the Design Assistant: the agent rule's slot and, once it ran, its result.
/// </summary>
public class AIAgentViewModel
{
    public string Name { get; set; } = string.Empty;

    public string RuleId { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsPlaceholder { get; set; }

    public bool IsSuccess { get; set; }

    public ValidationRuleResult? Result { get; set; }

    public List<ResultGroupViewModel> ResultGroups { get; set; } = new();

    /// <summary>True when the agent ran and reported at least one failed check.</summary>
    public bool HasIssues => Result != null && Result.FailedCount > 0;
}

using BelveTix.DesignAssistant;

namespace BelveTix.DesignAssistant.Validation.Models;

/// <summary>
/// Represents the result of executing a validation rule.
/// Contains all issues found and the overall rule status.
/// </summary>
public class ValidationRuleResult
{
    // Protected constructor to prevent direct instantiation
    protected ValidationRuleResult()
    {
        // Non-null defaults so an empty instance can be summarized without null checks.
        RuleId = string.Empty;
        RuleName = string.Empty;
        Description = string.Empty;
        Category = RuleCategory.GeneralProject;
        Coefficient = 0.0;
        Results = new List<ValidationResult>();
    }

    /// <summary>
    /// The rule that was executed.
    /// </summary>
    public string RuleId { get; private set; }

    /// <summary>
    /// The name of the rule that was executed.
    /// </summary>
    public string RuleName { get; private set; }

    /// <summary>
    /// Description of what the rule validates.
    /// </summary>
    public string Description { get; private set; }

    /// <summary>
    /// Category of the rule.
    /// </summary>
    public RuleCategory Category { get; private set; }

    /// <summary>
    /// Completion coefficient 0.1 to 1.0 (fireCAD spec).
    /// </summary>
    public double Coefficient { get; private set; }

    /// <summary>
    /// Weight achieved by this rule (0.0 when failed, Coefficient when passed).
    /// </summary>
    public double AchievedWeight => IsSuccess ? Coefficient : 0.0;

    /// <summary>
    /// All validation results for this rule.
    /// </summary>
    public List<ValidationResult> Results { get; private set; }

    /// <summary>
    /// The highest severity among all results.
    /// </summary>
    public ValidationSeverity HighestSeverity
    {
        // The lowest enum value is treated as the highest severity, so Min picks the worst failed
        // result. With no failures, or an empty list, this returns Informational.
        get
        {
            return Results
                .Where(r => !r.IsValid)
                .Select(r => r.Severity)
                .DefaultIfEmpty(ValidationSeverity.Informational)
                .Min();
        }
    }

    /// <summary>
    /// Number of issues found (total results including pass/fail).
    /// </summary>
    public int TotalCount => Results.Count;

    /// <summary>
    /// Number of passed validations.
    /// </summary>
    public int PassedCount => Results.Count(r => r.IsValid);

    /// <summary>
    /// Number of failed validations.
    /// </summary>
    public int FailedCount => Results.Count(r => !r.IsValid);

    /// <summary>
    /// Number of critical issues.
    /// </summary>
    public int CriticalCount => Results.Count(r => r.Severity == ValidationSeverity.Critical);

    /// <summary>
    /// Number of high severity issues.
    /// </summary>
    public int HighCount => Results.Count(r => r.Severity == ValidationSeverity.High);

    /// <summary>
    /// Number of medium severity issues.
    /// </summary>
    public int MediumCount => Results.Count(r => r.Severity == ValidationSeverity.Medium);

    /// <summary>
    /// Whether the rule passed (all validations valid).
    /// </summary>
    public bool IsSuccess => Results.All(r => r.IsValid);

    /// <summary>
    /// Whether the rule failed due to critical issues.
    /// </summary>
    public bool HasCritical => Results.Any(r => r.Severity == ValidationSeverity.Critical);

    /// <summary>
    /// The result that stands for the rule: its first failure, else its first result.
    /// </summary>
    public ValidationResult Result => Results.FirstOrDefault(r => !r.IsValid) ?? Results.FirstOrDefault() ?? ValidationResult.Pass(RuleId);

    /// <summary>
    /// Create a new validation rule result (SRP: constructor responsibility).
    /// </summary>
    public static ValidationRuleResult Create(
        string ruleId,
        string ruleName,
        string description,
        RuleCategory category,
        double coefficient,
        IEnumerable<ValidationResult>? results = null)
    {
        // Create is the only way to build an instance outside subclasses, because the constructor
        // is protected.
        var result = new ValidationRuleResult();
        result.RuleId = ruleId;
        result.RuleName = ruleName;
        result.Description = description;
        result.Category = category;
        result.Coefficient = coefficient;
        // The input is copied into a new list, so later changes to the caller's sequence do not
        // affect this result. A null input gives an empty list.
        result.Results = results?.ToList() ?? new List<ValidationResult>();
        return result;
    }

    /// <summary>
    /// Create a summary of the rule execution.
    /// </summary>
    public string CreateSummary()
    {
        // The severity counts include passed results that carry that severity, so Critical can be
        // larger than Failed. Example: 3 results, 1 failed High and 2 passed Critical gives Failed
        // 1 and Critical 2.
        return $"Total Checked: {TotalCount}\n" +
               $"Passed: {PassedCount}\n" +
               $"Failed: {FailedCount}\n" +
               $"Critical: {CriticalCount}\n" +
               $"High: {HighCount}\n" +
               $"Medium: {MediumCount}\n";
    }

    /// <summary>
    /// Add a result to the rule result.
    /// </summary>
    public ValidationRuleResult AddResult(ValidationResult result)
    {
        // Null results are dropped silently; the method returns this so calls can be chained.
        if (result != null)
        {
            Results.Add(result);
        }
        return this;
    }

    /// <summary>
    /// Add multiple results to the rule result.
    /// </summary>
    public ValidationRuleResult AddResults(IEnumerable<ValidationResult> results)
    {
        if (results != null)
        {
            // The collection is added as given, so null elements inside it are kept. This differs
            // from AddResult, which drops a null.
            Results.AddRange(results);
        }
        return this;
    }

    /// <summary>
    /// Get results by severity.
    /// </summary>
    public List<ValidationResult> GetResultsBySeverity(ValidationSeverity severity)
    {
        // Returns a new list each call; changes to it do not alter Results.
        return Results.Where(r => r.Severity == severity).ToList();
    }

    /// <summary>
    /// Get failed results only.
    /// </summary>
    public List<ValidationResult> GetFailedResults()
    {
        // An empty Results list makes IsSuccess true, which yields AchievedWeight equal to
        // Coefficient.
        return Results.Where(r => !r.IsValid).ToList();
    }

    /// <summary>
    /// Get passed results only.
    /// </summary>
    public List<ValidationResult> GetPassedResults()
    {
        return Results.Where(r => r.IsValid).ToList();
    }
}

/*
 * Summarises a validation run: Create takes the per-rule results plus precheck and agent scores
 * and derives pass, fail and per-severity failure counts and a legacy compliance score, while the
 * query methods filter Results by outcome or severity. Counts are computed once in Create, so
 * later edits to Results or the count properties are not reflected back.
 */
using System.ComponentModel;
using System.Text;

namespace BelveTix.DesignAssistant.Validation.Models;

public class ValidationReport : INotifyPropertyChanged
{
    public DateTime ExecutedAt { get; set; }

    public List<ValidationRuleResult> Results { get; set; } = new();

    [Obsolete("Use TotalScore instead")]
    public double ComplianceScore { get; set; }

    /// <summary>
    /// Set by Create as PrecheckScore plus AIScore, with no clamping or scaling.
    /// </summary>
    public double TotalScore { get; set; }

    public double PrecheckScore { get; set; }

    public double AIScore { get; set; }

    public double PrecheckPercentage { get; set; }

    public double AIPercentage { get; set; }

    public int PassedCount { get; set; }

    public int FailedCount { get; set; }

    public int TotalRulesExecuted { get; set; }

    public int CriticalFailures { get; set; }

    public int HighFailures { get; set; }

    public int MediumFailures { get; set; }

    public TimeSpan ExecutionDuration { get; set; }

    /// <summary>
    /// Only Critical and High failures make a report invalid; any number of Medium or lower
    /// failures still leaves it valid.
    /// </summary>
    public bool IsValid => CriticalFailures == 0 && HighFailures == 0;

    public override string ToString()
    {
        var sb = new StringBuilder("=== Validation Report ===");

        foreach (var result in Results)
        {
            sb.AppendLine(result.CreateSummary());
        }

        return sb.ToString();
    }

    public static ValidationReport Create(
        List<ValidationRuleResult> results,
        DateTime executedAt,
        TimeSpan executionDuration,
        double precheckScore = 0,
        double aiScore = 0,
        double precheckPercentage = 0,
        double aiPercentage = 0)
    {
        var report = new ValidationReport
        {
            ExecutedAt = executedAt,
            Results = results,
            ExecutionDuration = executionDuration,
            PrecheckScore = precheckScore,
            AIScore = aiScore,
            PrecheckPercentage = precheckPercentage,
            AIPercentage = aiPercentage,
            TotalScore = precheckScore + aiScore
        };

        report.TotalRulesExecuted = report.Results.Count;

        report.PassedCount = report.Results.Count(r => r.Result.IsSuccess);
        report.FailedCount = report.TotalRulesExecuted - report.PassedCount;

        // Each rule contributes its single Result only when it failed, so a passing result is
        // never counted whatever its severity.
        report.CriticalFailures = report.Results
            .SelectMany(r => r.Result.IsSuccess ? Enumerable.Empty<ValidationResult>() : new[] { r.Result })
            .Count(r => r is { Severity: ValidationSeverity.Critical, IsSuccess: false });

        report.HighFailures = report.Results
            .SelectMany(r => r.Result.IsSuccess ? Enumerable.Empty<ValidationResult>() : new[] { r.Result })
            .Count(r => r is { Severity: ValidationSeverity.High, IsSuccess: false });

        report.MediumFailures = report.Results
            .SelectMany(r => r.Result.IsSuccess ? Enumerable.Empty<ValidationResult>() : new[] { r.Result })
            .Count(r => r is { Severity: ValidationSeverity.Medium, IsSuccess: false });

        // Worked example: 10 rules, 8 passed, one Critical and one High failure gives 80 - 15 - 10
        // = 55; with three Critical failures out of 10 the score would go negative and is clamped
        // to 0. No rules gives 0 instead of dividing by zero.
        if (report.TotalRulesExecuted > 0)
        {
            var baseScore = (double)report.PassedCount / report.TotalRulesExecuted * 100;
            var criticalDeduction = report.CriticalFailures * 15;
            var highDeduction = report.HighFailures * 10;
            var mediumDeduction = report.MediumFailures * 5;

            report.ComplianceScore = Math.Max(0, baseScore - criticalDeduction - highDeduction - mediumDeduction);
        }
        else
            report.ComplianceScore = 0;

        return report;
    }

    /// <summary>
    /// Returns failed results only; a result with the requested severity that passed is excluded by
    /// the filter.
    /// </summary>
    public List<ValidationResult> GetResultsBySeverity(ValidationSeverity severity)
    {
        return Results
            .SelectMany(r => r.Result.IsSuccess ? Enumerable.Empty<ValidationResult>() : new[] { r.Result })
            .Where(r => r.Severity == severity && r.IsSuccess == false)
            .ToList();
    }

    /// <summary>
    /// GetFailures and GetPasses split Results by the same IsSuccess flag Create used, so their
    /// counts match FailedCount and PassedCount while Results is unchanged.
    /// </summary>
    public List<ValidationRuleResult> GetFailures()
    {
        return Results.Where(r => !r.Result.IsSuccess).ToList();
    }

    public List<ValidationRuleResult> GetPasses()
    {
        return Results.Where(r => r.Result.IsSuccess).ToList();
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

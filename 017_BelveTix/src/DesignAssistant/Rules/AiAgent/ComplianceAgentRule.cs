using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.IxtaTo.Interfaces;

namespace BelveTix.DesignAssistant.Rules.AiAgent;

/// <summary>
/// Validation rule that checks for compliance issues using AI Agent's review.
/// This rule examines the AI's recommendations for NFPA 72 or local regulatory compliance problems.
/// </summary>
public class ComplianceAgentRule : IValidationRule
{
    /// <summary>
    /// Unique identifier for this validation rule.
    /// </summary>
    public string RuleId => "COMPLIANCE_AGENT_001";

    /// <summary>
    /// Human-readable name of the validation rule.
    /// </summary>
    public string RuleName => "Standards Compliance (AI Zone)";

    /// <summary>
    /// Description of what this validation rule checks.
    /// </summary>
    public string Description => "Examines and validates potential violations related to NFPA 72 and local code compliance by the AI model.";

    /// <summary>
    /// The type of this validation rule (AiAgent since it uses AI Agent's analysis).
    /// </summary>
    public ValidationRuleType RuleType => ValidationRuleType.AiAgent;

    /// <summary>
    /// The category of this validation rule.
    /// Used for grouping and coefficient calculation in overall quality assessment.
    /// </summary>
    public RuleCategory Category => RuleCategory.AgentReview;

    /// <summary>
    /// Weight coefficient of this rule in the overall quality assessment.
    /// </summary>
    public double Coefficient => 20.0;

    /// <summary>
    /// Executes the validation rule logic.
    /// </summary>
    /// <param name="context">The validation context containing database and AI response.</param>
    /// <returns>A task containing the validation results.</returns>
    public Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        // A missing AI response and a missing compliance block are handled the same way.
        var compliance = context.AIResponse?.ComplianceRecommendation;

        // Without compliance data the rule emits only an informational result, not a failure.
        if (compliance == null)
        {
            var emptyResults = new List<ValidationResult>
            {
                ValidationResult.Informational(
                    "No Compliance Data",
                    "The AI Agent did not return a compliance evaluation block.",
                    null)
            };
            var result = ValidationRuleResult.Create(this.RuleId, this.RuleName, this.Description,
                RuleCategory.AgentReview,
                this.Coefficient,
                emptyResults);
            return Task.FromResult(result);
        }

        var results = new List<ValidationResult>();

        // Any status other than Fail, including ones not named here, leads to the pass result.
        if (compliance.OverallStatus == OverallStatus.Fail)
        {
            if (compliance.ComplianceWarnings != null && compliance.ComplianceWarnings.Any())
            {
                foreach (var warning in compliance.ComplianceWarnings)
                {
                    // Severities that are not recognised fall back to Medium.
                    var severity = MapComplianceSeverity(warning.Severity);
                    // The random eight-character suffix keeps the names of several warnings
                    // distinct, but it also changes on every run, so the same warning gets a
                    // different name each time.
                    var result = ValidationResult.Fail(
                        "Compliance Warning " + Guid.NewGuid().ToString("N").Substring(0, 8),
                        severity,
                        warning.Description,
                        null);

                    if (!string.IsNullOrWhiteSpace(warning.NfpaReference))
                    {
                        // WithDetail's return value is discarded, so this relies on it changing
                        // the result in place.
                        result.WithDetail("NFPA Reference", warning.NfpaReference);
                    }

                    if (warning.AffectedItems != null && warning.AffectedItems.Any())
                    {
                        result.WithDetail("Affected Items", string.Join(", ", warning.AffectedItems));
                    }

                    results.Add(result);
                }
            }
            else
            {
                // A Fail status with no warnings still produces a High failure, so the overall
                // verdict is never lost.
                results.Add(ValidationResult.Fail(
                    "Overall Compliance Failed",
                    ValidationSeverity.High,
                    "AI Agent flagged the design overall as failing compliance, but no specific warnings were returned.",
                    null));
            }
        }
        else
        {
            var passResult = ValidationResult.Pass(
                "Standards Compliance Confirmed",
                "The AI Agent validated that the recommended placement aligns with the applicable standards.");
            results.Add(passResult);
        }

        var validationResult = ValidationRuleResult.Create(this.RuleId, this.RuleName, this.Description, RuleCategory.AgentReview, this.Coefficient, results);
        return Task.FromResult(validationResult);
    }

    /// <summary>
    /// Maps AI agent ComplianceSeverity to ValidationSeverity.
    /// </summary>
    private static ValidationSeverity MapComplianceSeverity(ComplianceSeverity severity)
    {
        return severity switch
        {
            ComplianceSeverity.Critical => ValidationSeverity.Critical,
            ComplianceSeverity.Major => ValidationSeverity.High,
            ComplianceSeverity.Minor => ValidationSeverity.Medium,
            _ => ValidationSeverity.Medium
        };
    }
}

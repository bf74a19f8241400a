using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Validation.Interfaces;

/// <summary>
/// Interface for design assistant validation rules.
/// All rules must implement this interface and provide metadata about their behavior.
/// </summary>
public interface IValidationRule
{
    /// <summary>
    /// Gets the unique identifier for this rule.
    /// </summary>
    string RuleId { get; }

    /// <summary>
    /// Gets the human-readable name of the rule.
    /// </summary>
    string RuleName { get; }

    /// <summary>
    /// Gets the description of what the rule validates.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets the type of validation this rule performs.
    /// </summary>
    ValidationRuleType RuleType { get; }

    /// <summary>
    /// Gets the UI-section category (General Project / Circuit & Device / Electrical / Report /
    /// Agent Review). Independent of <see cref="RuleType"/> — one type fans into multiple sections.
    /// </summary>
    RuleCategory Category { get; }

    /// <summary>
    /// Gets the percentage-of-24 coefficient. Multiplied with
    /// <c>ValidationConstants.MaxPercentageCoefficient</c> to derive the
    /// rule's <c>MaxPercentage</c>.
    /// </summary>
    double Coefficient { get; }

    /// <summary>
    /// Executes the validation rule asynchronously.
    /// </summary>
    /// <param name="context">The validation context containing all necessary data.</param>
    /// <returns>The result of the validation execution.</returns>
    Task<ValidationRuleResult> ValidateAsync(ValidationContext context);
}

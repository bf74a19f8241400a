using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.IxtaTo.Interfaces;

namespace BelveTix.DesignAssistant.Services;

/// <summary>
/// Service for running design assistant validation rules and generating pre-submission reports.
/// </summary>
public interface IDesignAssistantService : IDisposable
{
    /// <summary>
    /// Ensures the design assistant service is properly initialized.
    /// </summary>
    void EnsureInitialized();

    /// <summary>
    /// Registers validation rules with the service.
    /// </summary>
    /// <param name="rules">The rules to register.</param>
    void RegisterPrecheckRules(IEnumerable<IValidationRule> rules);

    /// <summary>
    /// Registers agent validation rules with the service.
    /// </summary>
    /// <param name="rules">The rules to register.</param>
    void RegisterAgentRules(IEnumerable<IValidationRule> rules);

    /// <summary>
    /// Runs only the selected precheck rules and returns an aggregated report.
    /// Bypasses the cache entirely. Used by the granular Precheck button.
    /// </summary>
    Task<ValidationReport> ValidatePrecheckRulesAsync(
        IProgress<ValidationProgress>? progress = null,
        Func<Task>? betweenSteps = null);

    /// <summary>
    /// Gets statistics about rule counts by category.
    /// </summary>
    Dictionary<string, int> GetRuleCounts();

    /// <summary>
    /// Creates DesignAssistant.json from the caller's cached precheck results.
    /// Serves as proof God's Eye ran a complete pre-submission review.
    /// IxtaTo is the sole consumer. No-op when there are no results.
    /// </summary>
    DesignAssistantData CreateExportData(IEnumerable<ValidationRuleResult> cachedPrecheckResults);
}

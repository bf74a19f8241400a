/*
 * Turns the design agent's recommendation, read from the validation context's AI response, into
 * one rule result under DESIGN_006 with coefficient 10. When no recommendation is present, the
 * result holds a single informational entry saying there is no data. When one is present, its
 * OverallStatus picks the kind of entry: Fail turns each recommendation item into a
 * Medium-severity failure, and any other status turns each item into an informational entry. An
 * empty or null item list instead yields one generic Fail or Pass entry. Every per-item entry
 * carries its category's display name as a detail.
 */
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.IxtaTo.Interfaces;
using System.Linq;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.AiAgent
{
    /// <summary>
    /// Design agent validation rule.
    /// When DesignRecommendation exists: Fail if OverallStatus is Fail (with detail items as failures), Pass if OverallStatus is Pass (with detail items as informational).
    /// When DesignRecommendation does not exist: Returns informational result (no data).
    /// </summary>
    public class DesignAgentRule : IValidationRule
    {
        public string RuleId => "DESIGN_006";
        public string RuleName => "DesignAgent";
        public string Description => "Validates design recommendations from the AI design agent";
        public ValidationRuleType RuleType => ValidationRuleType.AiAgent;
        public RuleCategory Category => RuleCategory.AgentReview;
        public double Coefficient => 10.0;

        public Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // The null-conditional covers both a missing AIResponse and a missing recommendation,
            // so either case takes the no-data path below.
            var designRecommendation = context.AIResponse?.DesignRecommendation;
            if (designRecommendation == null)
            {
                var noDataResult = ValidationRuleResult.Create(RuleId, RuleName, Description, RuleCategory.AgentReview, Coefficient,
                    [ValidationResult.Informational("DesignAgentNoDataResult", "No design recommendation data available from design agent assistant")]);
                return Task.FromResult(noDataResult);
            }

            var results = new System.Collections.Generic.List<ValidationResult>();

            // Only OverallStatus.Fail counts as failure; every other status value goes through the
            // pass branch below.
            if (designRecommendation.OverallStatus == OverallStatus.Fail)
            {
                if (designRecommendation.DesignRecommendations != null && designRecommendation.DesignRecommendations.Any())
                {
                    // Overall Fail: add a Fail at root with recommendation details
                    foreach (var item in designRecommendation.DesignRecommendations)
                    {
                        var message = item.Description;
                        // Each item gets a fresh ID made of "DesignAgentDialogResult-" and the
                        // first 8 hex characters of a new GUID. The "N" format gives 32 hex digits
                        // without hyphens, so the IDs differ between items and between runs.
                        var detailResult = ValidationResult.Fail("DesignAgentDialogResult-" + System.Guid.NewGuid().ToString("N").Substring(0, 8),
                        ValidationSeverity.Medium, message,null);
                        detailResult.WithDetail("RecommendationCategory", item.Category.GetDisplayName());
                        results.Add(detailResult);
                    }
                }
                else
                {
                    // A Fail status with no items still produces one fixed-ID failure, so the
                    // failed check is never reported as empty.
                    results.Add(ValidationResult.Fail("DesignAgentFail",
                        ValidationSeverity.Medium, "Design recommendation check failed",null));
                }
            }
            else
                // Overall Pass: add as informational
                if (designRecommendation.DesignRecommendations != null && designRecommendation.DesignRecommendations.Any())
                {
                    foreach (var item in designRecommendation.DesignRecommendations)
                    {
                        var message =  item.Description;
                        var detailResult = ValidationResult.Informational("DesignAgentDialogResult-" + System.Guid.NewGuid().ToString("N").Substring(0, 8), message,null);
                        detailResult.WithDetail("RecommendationCategory", item.Category.GetDisplayName());
                        results.Add(detailResult);
                    }
                }
                else
                {
                    // A Pass entry appears only when there are no items. When items exist, only
                    // informational entries are added and no Pass entry is created.
                    results.Add(ValidationResult.Pass("DesignRecommendationPassed", "Design recommendation check passed successfully"));
                }

            // Passes the fixed AgentReview category instead of reading the Category property; both
            // hold the same value here.
            var ruleResult = ValidationRuleResult.Create(RuleId, RuleName, Description, RuleCategory.AgentReview, Coefficient, results);
            return Task.FromResult(ruleResult);
        }
    }
}

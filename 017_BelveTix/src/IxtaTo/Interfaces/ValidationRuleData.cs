/*
 * Carries one precheck rule's identity, category, weight, pass flag and severity tallies together
 * with its per-item results. Nothing ties the counts to the entries in Results.
 */
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.IxtaTo.Interfaces;

/// <summary>
/// One precheck rule's outcome as sent with the pre-check results.
/// </summary>
public class ValidationRuleData
{
    public string? RuleName { get; set; }
    public string? RuleId { get; set; }
    public string? Description { get; set; }
    public RuleCategory Category { get; set; }
    public double Weight { get; set; }
    public bool IsSuccess { get; set; }
    public int FailedCount { get; set; }
    public int CriticalCount { get; set; }
    public int HighCount { get; set; }
    public int MediumCount { get; set; }
    public int PassedCount { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a new instance can be iterated straight away.
    /// </summary>
    public List<ValidationResultData> Results { get; set; } = new();
}

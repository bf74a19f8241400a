/*
 * This test checks that ComplianceAgentRule turns the AI agent's compliance verdict into
 * validation results. A failing verdict gives one failed result per warning, counted by severity.
 * A passing verdict with no warnings succeeds.
 */
using BelveTix.DesignAssistant.Rules.AiAgent;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.IxtaTo.Interfaces;
using Xunit;

namespace Program.Tests.BelveTix;

public class ComplianceAgentRuleTests
{
    /// <summary>
    /// The context carries only the agent response. The rule needs nothing from the three null
    /// arguments.
    /// </summary>
    private static Task<ValidationRuleResult> Review(ComplianceRecommendation compliance) =>
        new ComplianceAgentRule().ValidateAsync(new ValidationContext(null!, null!, null!,
            aiResponse: new AgentRecommendationsResponse { ComplianceRecommendation = compliance }));

    [Fact]
    public async Task A_failing_verdict_fails_once_per_warning_and_a_passing_one_passes()
    {
        var failed = await Review(new ComplianceRecommendation
        {
            OverallStatus = OverallStatus.Fail,
            ComplianceWarnings =
            [
                new() { Description = "Horn strobe spacing too wide", Severity = ComplianceSeverity.Major, AffectedItems = ["HS-1", "HS-2"] },
                new() { Description = "No duct detector", Severity = ComplianceSeverity.Critical },
            ]
        });
        var passed = await Review(new ComplianceRecommendation { OverallStatus = OverallStatus.Pass });

        Assert.False(failed.IsSuccess);
        // Each of the two warnings fails once. The Critical warning counts as critical and the
        // Major one counts as high.
        Assert.Equal((2, 1, 1), (failed.FailedCount, failed.CriticalCount, failed.HighCount));
        // The affected items are joined with a comma and a space into the first result's details.
        Assert.Equal("HS-1, HS-2", failed.Results[0].Details["Affected Items"]);
        Assert.True(passed.IsSuccess);
    }
}

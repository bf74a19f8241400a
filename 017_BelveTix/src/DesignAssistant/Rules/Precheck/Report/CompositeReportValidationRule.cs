/*
 * Runs a set of child validation rules concurrently against one context and folds their outcomes
 * into one rule result whose coefficient is the sum of the children's. Subclasses supply the
 * children, the identity properties and a display name. ValidateAsync awaits every child, then
 * takes one of three branches: none failed, none passed, or a mix. Failed detail results marked
 * with RefreshMetadata are passed through unchanged and replace the generic failure entry, while
 * the static helpers merge child details and scan for flags.
 */
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report;

/// <summary>
/// 复合报告比对规则基类
/// 用于 FormHcalc 等需要多个子报告比对的场景
/// 子类只需实现 GetChildRules() 返回子规则列表,系数为所有子规则系数之和
/// </summary>
public abstract class CompositeReportValidationRule : IValidationRule
{
    public abstract string RuleId { get; }
    public abstract string RuleName { get; }
    public abstract string Description { get; }
    public abstract ValidationRuleType RuleType { get; }
    public abstract RuleCategory Category { get; }

    /// <summary>
    /// 获取子规则列表
    /// 子类必须实现此方法返回所有需要比对的子规则
    /// </summary>
    protected abstract IEnumerable<IValidationRule> GetChildRules();

    /// <summary>
    /// 报告显示名称,用于错误消息
    /// 例如: "暖通计算(供冷)" 或 "暖通计算(供热)"
    /// </summary>
    protected abstract string ReportDisplayName { get; }

    /// <summary>
    /// 系数为所有子规则系数之和
    /// </summary>
    public double Coefficient => GetChildRules().Sum(r => r.Coefficient);

    /// <summary>
    /// 验证所有子规则
    /// </summary>
    public virtual async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        // Coefficient calls GetChildRules separately from the list built below, so the stored
        // coefficient matches the children actually run only if GetChildRules yields the same set
        // on each call.
        var ruleResult = ValidationRuleResult.Create(
            RuleId,
            RuleName,
            Description,
            Category,
            Coefficient);

        var childRules = GetChildRules().ToList();
        var tasks = childRules.Select(rule => rule.ValidateAsync(context)).ToArray();
        // Task.WhenAll keeps task order, so childResults[i] belongs to childRules[i];
        // GetOutdatedReportNames relies on that alignment.
        var childResults = await Task.WhenAll(tasks);

        // 汇总结果
        var allPassed = childResults.Where(r => r.IsSuccess).ToList();
        var allFailed = childResults.Where(r => !r.IsSuccess).ToList();

        // An empty child list also lands here and produces a pass with no details.
        if (allFailed.Count == 0)
        {
            // 全部通过
            var passResult = ValidationResult.Pass(RuleName, $"{ReportDisplayName} 全部比对通过");

            // 检查是否存在没有原始文档的报告
            var hasLlmJudge = childResults.Any(r => HasFlag(r, "计量_没有原始文档"));

            // If any child has the no-original-document flag, the pass carries only that single
            // detail instead of the merged child details.
            if (hasLlmJudge)
            {
                passResult = passResult.WithDetail("计量_没有原始文档", $"文件没有原始文档:{ReportDisplayName}");
            }
            else
            {
                passResult = AddDetailsFromResults(passResult, childResults);
            }

            ruleResult.AddResult(passResult);
        }
        else if (allPassed.Count == 0)
        {
            // 全部失败,先添加带刷新元数据的结果
            var expiredResults = GetResultsWithRefreshMetadata(childResults);
            foreach (var result in expiredResults)
            {
                ruleResult.AddResult(result);
            }

            // 没有带刷新元数据的结果时,才添加失败结果
            var hasLlmJudge = expiredResults.Any();
            // Refresh results stand in for the critical failure rather than accompanying it.
            if (!hasLlmJudge)
            {
                var failResult = ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.Critical,
                    $"所有{ReportDisplayName}比对均未通过,请检查{ReportDisplayName}文件。",
                    null);
                // Children flagged with the timeout-report detail are left out of the merged
                // failure details.
                failResult = AddDetailsFromResults(
                    failResult,
                    childResults.Where(r => r.IsSuccess == false && !HasFlag(r, "存在超时报告")));
                ruleResult.AddResult(failResult);
            }
        }
        else
        {
            // 部分通过部分失败
            var outdatedReportNames = GetOutdatedReportNames(childRules, childResults);

            // 先添加带刷新元数据的结果
            var expiredResults = GetResultsWithRefreshMetadata(allFailed.ToArray());

            // Only failed children are scanned, so a passing child's RefreshMetadata results are
            // not surfaced.
            foreach (var result in expiredResults)
            {
                ruleResult.AddResult(result);
            }

            // 没有带刷新元数据的结果时,才添加需要确认的错误
            var hasLlmJudge = expiredResults.Any();
            if (!hasLlmJudge)
            {
                // All failed children are reported here, with their details merged into one warning.
                var remainingFailed = allFailed.Where(r => r.IsSuccess == false).ToList();
                if (remainingFailed.Any())
                {
                    // Example: with three children of which two pass, the message lists the one
                    // failed name and ends with (2/3通过).
                    var failResult = ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.Medium,
                        $"注意:{ReportDisplayName}存在需要确认的错误:{string.Join("、", outdatedReportNames)}({allPassed.Count}/{childResults.Length}通过)",
                        null);
                    failResult = AddDetailsFromResults(failResult, remainingFailed);
                    ruleResult.AddResult(failResult);
                }
            }

            // 添加通过结果详情
            var passResult = ValidationResult.Pass(
                RuleName,
                $"{ReportDisplayName}通过:{string.Join("、", allPassed.Select(r => r.RuleName))}。");

            passResult = AddDetailsFromResults(passResult, allPassed);

            // The pass entry is added in the mixed case even when refresh results were emitted, so
            // this branch always yields at least one result.
            ruleResult.AddResult(passResult);
        }

        return ruleResult;
    }

    /// <summary>
    /// 获取失败的子报告名称
    /// 子类可以重写此方法以自定义子报告名称
    /// </summary>
    protected virtual List<string> GetOutdatedReportNames(
        List<IValidationRule> childRules,
        ValidationRuleResult[] allResults)
    {
        var names = new List<string>();
        for (int i = 0; i < childRules.Count; i++)
        {
            // allResults must be at least as long as childRules; this holds when it comes from the
            // same list awaited in order.
            if (!allResults[i].IsSuccess)
            {
                names.Add(childRules[i].RuleName);
            }
        }
        return names;
    }

    /// <summary>
    /// 从子规则结果添加详情到父结果
    /// </summary>
    protected static ValidationResult AddDetailsFromResults(
        ValidationResult parentResult,
        IEnumerable<ValidationRuleResult> childResults)
    {
        foreach (var childResult in childResults)
        {
            foreach (var detail in childResult.Results)
            {
                // WithDetail's return value is reassigned, so each call builds on the result of
                // the previous one.
                parentResult = parentResult.WithDetail(
                    detail.Id,
                    detail.Message);
            }
        }

        return parentResult;
    }

    /// <summary>
    /// 获取带刷新元数据的验证结果
    /// </summary>
    protected static List<ValidationResult> GetResultsWithRefreshMetadata(
        ValidationRuleResult[] ruleResults)
    {
        var results = new List<ValidationResult>();

        foreach (var ruleResult in ruleResults)
        {
            foreach (var detailResult in ruleResult.Results)
            {
                // Only a string form exactly equal to "true" counts, case-sensitively, unlike
                // HasFlag, which lowercases first; details with null Metadata are skipped.
                if (detailResult.Metadata != null &&
                    detailResult.Metadata.TryGetValue("RefreshMetadata", out var meta) &&
                    meta?.ToString() == "true")
                {
                    results.Add(detailResult);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// 检查结果是否包含指定标志
    /// </summary>
    protected static bool HasFlag(ValidationRuleResult ruleResult, string flagName)
    {
        foreach (var detailResult in ruleResult.Results)
        {
            // Matches case-insensitively, so a boolean true whose ToString gives "True" qualifies;
            // the first match ends the scan.
            if (detailResult.Details != null &&
                detailResult.Details.TryGetValue(flagName, out var value) &&
                value?.ToString()?.ToLower() == "true")
            {
                return true;
            }
        }
        return false;
    }
}

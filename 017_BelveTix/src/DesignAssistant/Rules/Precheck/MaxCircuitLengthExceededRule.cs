/*
 * Reports circuits whose cable length exceeds their allowed maximum. ValidateAsync fetches
 * per-circuit length records on a worker thread. It then emits one High failure per exceeding
 * circuit, ordered by panel and then circuit name, followed by a summary failure. If no circuit
 * exceeds, it emits one pass with the circuit count. An empty fetch yields a pass saying the rule
 * was skipped. The exceed decision and the excess and percentage figures come from each record,
 * not from this code. Exceptions become one Critical failure carrying the exception type and stack
 * trace.
 */
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// DCS 1.8.5.2 + 1.9.5.3 — YJGB/T2 载线长度超限检查.
    /// 通过 ICircuitRepository 读取回路长度数据，报告超出最大允许长度的回路.
    /// </summary>
    public class MaxCircuitLengthExceededRule : IValidationRule
    {
        private readonly ICircuitRepository _circuitRepository;

        public MaxCircuitLengthExceededRule(ICircuitRepository circuitRepository = null)
        {
            // Unlike the topology base class, there is no default-instance fallback here. The
            // locator's result is used whenever no repository is passed in.
            _circuitRepository = circuitRepository ?? BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<ICircuitRepository>();
        }

        private static readonly string RuleIdValue = "DA-P8-004";
        private static readonly string DescriptionValue = "YJGB/T2 载线长度超限检查";

        public string RuleId => RuleIdValue;
        public string RuleName => "载线长度超限检查";
        public string Description => DescriptionValue;
        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;
        public RuleCategory Category => RuleCategory.Electrical;
        public double Coefficient => 3.0;

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                // The repository call is synchronous, so Task.Run keeps it off the caller's
                // thread. Anything it throws surfaces at the await and lands in the catch block.
                var circuits = await Task.Run(() => _circuitRepository.GetCircuitsWithLengths(context.WorkingDbModel));

                // No data is treated as a pass, not a failure, and the method returns early with
                // that single entry.
                if (!circuits.Any())
                {
                    results.Add(ValidationResult.Pass(RuleId, "未获取到回路长度数据，跳过本规则"));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Materialised once, so the grouping, the loop and exceededCount all work from the
                // same snapshot.
                var exceeded = circuits.Where(b => b.ExceedsLimit).ToList();

                if (exceeded.Any())
                {
                    // panelGroups stays a deferred query. The Count() call further down regroups
                    // the same list, so its value matches the groups iterated here.
                    var panelGroups = exceeded.GroupBy(b => b.PanelName)
                        .OrderBy(g => g.Key);

                    foreach (var panelGroup in panelGroups)
                    {
                        var sortedCircuits = panelGroup.OrderBy(x => x.CircuitName).ToList();
                        foreach (var info in sortedCircuits)
                        {
                            // For panel "P1" and circuit "C3", the label is "P1/C3". A null or
                            // empty panel name leaves just "C3".
                            string circuitLabel = string.IsNullOrEmpty(info.PanelName)
                                ? info.CircuitName
                                : $"{info.PanelName}/{info.CircuitName}";
                            // The 0.# format drops a trailing zero decimal, so 120.0 prints "120"
                            // and 123.46 prints "123.5". The percentage keeps up to two decimals.
                            string message = $"回路{circuitLabel}: 实际长度 {info.ActualLength:0.#} {info.UnitDisplay}, 最大允许 {info.MaxCircuitLength:0.#} {info.UnitDisplay} (超出 {info.LengthExcess:0.#} {info.UnitDisplay}), 超限率 {info.PercentageUsed:0.##}%";

                            // Null panel or circuit names become empty detail values, so every
                            // entry carries the same set of keys.
                            results.Add(ValidationResult.Fail(
                                $"{RuleId}:{info.CircuitName}",
                                ValidationSeverity.High,
                                message,
                                null)
                                .WithDetail("面板名称", info.PanelName ?? string.Empty)
                                .WithDetail("回路", info.CircuitName ?? string.Empty)
                                .WithDetail("最大允许长度", $"{info.MaxCircuitLength:0.#} {info.UnitDisplay}")
                                .WithDetail("实际长度", $"{info.ActualLength:0.#} {info.UnitDisplay}")
                                .WithDetail("超限值", $"{info.LengthExcess:0.#} {info.UnitDisplay}")
                                .WithDetail("超限率", $"{info.PercentageUsed:0.##}%")
                                .WithDetail("门类", "Circuit"));
                        }
                    }

                    int exceededCount = exceeded.Count;
                    int panelCount = panelGroups.Count();
                    // The singular message leaves out the panel count. Two or more circuits, for
                    // example five across two panels, read "5个回路长度超出允许范围（跨2个面板）".
                    string summary = exceededCount == 1
                        ? "1个回路长度超出允许范围"
                        : $"{exceededCount}个回路长度超出允许范围（跨{panelCount}个面板）";

                    // The "_Summary" suffix keeps this entry's ID apart from the per-circuit
                    // failures and from the plain RuleId used by the pass and exception entries.
                    results.Add(ValidationResult.Fail(
                        $"{RuleId}_Summary",
                        ValidationSeverity.High,
                        summary,
                        null)
                        .WithDetail("超限回路数", exceededCount.ToString())
                        .WithDetail("门类", "Circuit")
                        .WithDetail("条款", "YJGB/T2 公式 5"));
                }
                else
                {
                    // Here circuits is known to be non-empty, so the pass always reports at least
                    // one checked circuit.
                    int circuitCount = circuits.Count;
                    results.Add(ValidationResult.Pass(
                        RuleId,
                        $"所有{circuitCount}个回路长度检查均通过，无超限")
                        .WithDetail("检查回路数", circuitCount.ToString())
                        .WithDetail("门类", "Circuit"));
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "载线长度检查失败", "Validation", "MaxCircuitLengthExceededRule", 125);
                // The stack trace defaults to an empty string when the exception has none, so the
                // detail value is never null.
                results.Add(ValidationResult.Fail(
                    RuleId,
                    ValidationSeverity.Critical,
                    $"执行载线长度检查失败: {ex.Message}",
                    null)
                    .WithDetail("ExceptionType", ex.GetType().Name)
                    .WithDetail("StackTrace", ex.StackTrace ?? string.Empty));
            }

            // Both the normal paths and the exception path return through here. Only the
            // empty-data case returns earlier.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}

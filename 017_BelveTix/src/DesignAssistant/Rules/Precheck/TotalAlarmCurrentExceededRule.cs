/*
 * Checks every card returned by the circuit-limit repository against its maximum total coexisting
 * alarm current and turns each outcome into a validation result. ValidateAsync fetches the cards
 * once and splits them into cards over the limit and cards at or above their warning threshold. It
 * then emits per-card High failures, per-card Medium warnings and one summary, in that order. If
 * no card falls into either group, it emits a single pass result that counts the cards checked,
 * and an empty card list returns early with its own pass result. Any exception is logged and
 * reported as a Critical failure instead of being rethrown.
 */
using System.Collections.Generic;
using System.Linq;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.DependencyInjection;
using SytaRa.Logging;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// 总报警共存电流超限规则
    /// </summary>
    public class TotalAlarmCurrentExceededRule : IValidationRule
    {
        /// <summary>
        /// Source of the per-card current figures. It is assigned only in the constructor and only
        /// read afterwards.
        /// </summary>
        private readonly ICircuitLimitRepository _circuitLimitRepository;

        public TotalAlarmCurrentExceededRule(ICircuitLimitRepository? circuitLimitRepository = null)
        {
            // A repository passed in is used as is. Only a null argument makes the constructor
            // look one up through the service locator.
            _circuitLimitRepository = circuitLimitRepository
                ?? ServiceLocator.GetRequiredService<ICircuitLimitRepository>();
        }

        /// <summary>
        /// Also serves as the prefix for the per-card ids and the summary result id built in
        /// ValidateAsync.
        /// </summary>
        public string RuleId => "FireCAD.Analysis.Load.TotalAlarmCurrentExceededRule";
        public string RuleName => "总报警共存电流超限规则";
        public string Description => "检查卡件的总报警共存电流是否超过规范限值（优先报错，80%作为补充提醒）";
        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;
        public RuleCategory Category => RuleCategory.Electrical;
        public double Coefficient => 4.0;

        public async System.Threading.Tasks.Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                // The model is queried once. The same collection feeds the partition, the per-card
                // messages and the final count in the pass message.
                var cardData = _circuitLimitRepository.GetCardsWithTotalAlarmCurrent(context.WorkingDbModel);

                if (!cardData.Any())
                {
                    // With no cards there is nothing to partition, so a pass result is returned
                    // before the summary logic, which would otherwise report zero of everything.
                    results.Add(ValidationResult.Pass(RuleId, "经审查，当前图纸无需验证总报警共存电流。"));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // 分类：超限（>100% 优先报错）与 警告（80%～100% 补充提醒）
                var (exceeded, warning) = cardData.Aggregate(
                    (exceeded: new List<CardAlarmCurrentInfo>(),
                     warning: new List<CardAlarmCurrentInfo>()),
                    (acc, card) =>
                    {
                        // A card is exceeded only when its current is strictly above the maximum,
                        // so a card exactly at the limit is not an error. Otherwise it is a
                        // warning only if it has a threshold and PercentageUsed reaches it. For
                        // example, a PercentageUsed of 85 against a threshold of 80 gives a
                        // warning. A card below its limit with no threshold lands in neither list.
                        if (card.TotalAlarmCurrent > card.MaxTotalAlarmCurrent)
                            acc.exceeded.Add(card);
                        else if (card.ThresholdPercentage.HasValue && card.PercentageUsed >= card.ThresholdPercentage.Value)
                            acc.warning.Add(card);
                        // Returning the same tuple lets both lists keep growing across every card.
                        return acc;
                    });

                // 先输出超限的详细结果
                if (exceeded.Any())
                {
                    foreach (var card in exceeded)
                    {
                        // CardLabel is used only when both panel and node names are empty.
                        // Otherwise the name is "Panel#Node", so a missing node still leaves a
                        // trailing "#", because Trim removes only whitespace.
                        var cardName = string.IsNullOrEmpty(card.PanelName) && string.IsNullOrEmpty(card.NodeName)
                            ? card.CardLabel
                            : $"{card.PanelName}#{card.NodeName}".Trim();

                        var message = $"卡件 {cardName} 存在总报警共存电流超限。" +
                                     $"卡件总报警共存电流 {card.TotalAlarmCurrent:F3}mA > 卡件最大允许总报警共存电流 {card.MaxTotalAlarmCurrent:F3}mA（$$使用百分比 = {card.PercentageUsed:F2}%$$）。" +
                                     $"该卡件包含 {card.Circuits.Count} 个有效回路。";
                        // Including EntityHandle in the id keeps each card's failure distinct from
                        // the others and from the summary id.
                        results.Add(ValidationResult.Fail($"{RuleId}.Exceeded.{card.EntityHandle}", ValidationSeverity.High, message)
                            .WithDetail("卡件标签", card.CardLabel ?? string.Empty)
                            .WithDetail("面板名称", card.PanelName ?? string.Empty)
                            .WithDetail("总报警共存电流(mA)", $"{card.TotalAlarmCurrent:F3}")
                            .WithDetail("卡件最大允许总报警共存电流(mA)", $"{card.MaxTotalAlarmCurrent:F3}")
                            .WithDetail("使用百分比(%)", $"{card.PercentageUsed:F2}")
                            .WithDetail("有效回路数量", card.Circuits.Count.ToString())
                            .WithDetail("验证描述", "可计算"));
                    }
                }

                // 再输出接近限值（80%~100%）的提示
                if (warning.Any())
                {
                    // This loop runs after all exceeded results, so errors always precede warnings
                    // in the result list.
                    foreach (var card in warning)
                    {
                        var cardName = string.IsNullOrEmpty(card.PanelName) && string.IsNullOrEmpty(card.NodeName)
                            ? card.CardLabel
                            : $"{card.PanelName}#{card.NodeName}".Trim();

                        var message = $"卡件 {cardName} 存在总报警共存电流接近限值。" +
                                     $"卡件总报警共存电流 {card.TotalAlarmCurrent:F3}mA（$$使用百分比 = {card.PercentageUsed:F2}%$$，卡件最大允许总报警共存电流 {card.MaxTotalAlarmCurrent:F3}mA）。" +
                                     $"预警阈值 {card.ThresholdPercentage:F2}%（比例判据）。" +
                                     $"该卡件包含 {card.Circuits.Count} 个有效回路。";
                        // Warnings are still reported through Fail, but with Medium severity and a
                        // separate ".Warning." id segment.
                        results.Add(ValidationResult.Fail($"{RuleId}.Warning.{card.EntityHandle}", ValidationSeverity.Medium, message)
                            .WithDetail("卡件标签", card.CardLabel ?? string.Empty)
                            .WithDetail("面板名称", card.PanelName ?? string.Empty)
                            .WithDetail("总报警共存电流(mA)", $"{card.TotalAlarmCurrent:F3}")
                            .WithDetail("卡件最大允许总报警共存电流(mA)", $"{card.MaxTotalAlarmCurrent:F3}")
                            .WithDetail("预警阈值(%)", $"{card.ThresholdPercentage:F2}")
                            .WithDetail("使用百分比(%)", $"{card.PercentageUsed:F2}")
                            .WithDetail("有效回路数量", card.Circuits.Count.ToString())
                            .WithDetail("验证描述", "可计算"));
                    }
                }

                if (exceeded.Any() || warning.Any())
                {
                    // 汇总结果
                    var summaryParts = new List<string>();
                    if (exceeded.Any())
                    {
                        summaryParts.Add(exceeded.Count != 1
                            ? $"{exceeded.Count} 个卡件存在总报警共存电流超限"
                            : "1 个卡件存在总报警共存电流超限");
                    }
                    if (warning.Any())
                    {
                        summaryParts.Add(warning.Count != 1
                            ? $"{warning.Count} 个卡件总报警共存电流接近限值"
                            : "1 个卡件总报警共存电流接近限值");
                    }

                    // Parts are joined with a full-width semicolon, giving one line such as "2
                    // 个卡件…；1 个卡件…" when both groups exist.
                    var summaryMessage = string.Join("；", summaryParts);
                    // A single exceeded card is enough to raise the whole summary to High,
                    // whatever the number of warnings.
                    var summarySeverity = exceeded.Any() ? ValidationSeverity.High : ValidationSeverity.Medium;
                    results.Add(ValidationResult.Fail($"{RuleId}.Summary", summarySeverity, summaryMessage)
                        .WithDetail("超限卡件数", exceeded.Count.ToString())
                        .WithDetail("警告卡件数", warning.Count.ToString())
                        .WithDetail("验证描述", "可计算")
                        .WithDetail("结果类型", "汇总"));
                }
                else
                {
                    // The count covers every card returned, including cards that have no warning
                    // threshold.
                    var totalChecked = cardData.Count;
                    results.Add(ValidationResult.Pass(RuleId,
                        $"经审查，当前图纸中无总报警共存电流超限卡件。已核查文件中共计 {totalChecked} 个存在总报警共存电流的卡件，所有卡件的总报警共存电流均在限值及警告限值之内。")
                        .WithDetail("检查卡件数", totalChecked.ToString())
                        .WithDetail("验证描述", "可计算"));
                }
            }
            catch (System.Exception ex)
            {
                ErrorLogger.LogException(ex, "TotalAlarmCurrentExceededRule", "ValidateAsync");
                // Results added before the exception remain in the list, so the Critical entry is
                // appended to any partial output.
                results.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Critical,
                    $"总报警共存电流超限检查失败：{ex.Message}")
                    .WithDetail("异常类型", ex.GetType().Name)
                    .WithDetail("StackTrace", ex.StackTrace));
            }

            // The normal and exception paths both reach this single return, so callers always
            // receive a result and never an exception.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}

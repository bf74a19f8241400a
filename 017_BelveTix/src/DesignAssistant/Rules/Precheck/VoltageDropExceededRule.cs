/*
 * Checks each circuit's calculated voltage against its required minimum and its optional warning
 * threshold, and turns the outcome into validation results. ValidateAsync loads the circuits from
 * the repository and reads the module-wide switch once. It then passes every circuit through
 * GetVoltageValues, which picks point-to-point or self-loop figures per circuit and falls back to
 * the other set when data is missing. Circuits between MinVoltage and WarnVoltage produce Medium
 * results. Circuits below MinVoltage produce High results grouped by panel, followed by one
 * summary; when none fall below, a single Pass is added instead, and any exception is logged and
 * reported as a Critical result rather than thrown.
 */
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// 供配电压降超标检查规则（Rule-PC01）
    /// 
    /// 检查所有线路的电压是否在安全范围内
    /// 
    /// 规则 ID: Rule-PC01
    /// 规则类型: CalculationValidation（计算验证）
    /// 规则类别: Electrical（电气）
    /// 模块: DesignAssistant - 设计助手
    /// 
    /// 检查逻辑：
    /// - 根据模块开关选择使用点对点计算（Ptp*）或自回路计算（EndVoltage）的结果
    /// - 判定：
    ///   - 计算值低于规范要求 → 按母线分组逐条输出 Error，并附汇总结果
    ///   - 计算值介于规范要求与预警值之间 → 预警
    ///   - 无超标 → Pass（通过）
    /// </summary>
    public class VoltageDropExceededRule : IValidationRule
    {
        /// <summary>
        /// 规则唯一标识
        /// 格式：Rule-{阶段}{序号}
        /// </summary>
        public string RuleId => "Rule-PC01";

        /// <summary>
        /// 规则显示名称
        /// </summary>
        public string RuleName => "供配电压降超标检查";

        /// <summary>
        /// 规则描述说明
        /// </summary>
        public string Description => "检查所有线路的电压是否超出安全范围，或预警压降过大";

        /// <summary>
        /// 规则类型：计算验证
        /// </summary>
        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;

        /// <summary>
        /// 规则类别：电气
        /// </summary>
        public RuleCategory Category => RuleCategory.Electrical;

        /// <summary>
        /// 扣分系数
        /// 供配电压降超标：5
        /// </summary>
        public double Coefficient => 5.0;

        /// <summary>
        /// 模块级开关：压降计算方式（默认 true = 点对点）
        /// 
        ///   - true  → 点对点压损（PtpMinVoltage / PtpVoltageDrop / PtpVoltageDropPercent）
        ///   - false → 自回路计算（EndVoltage / TotalVoltageDrop / VoltageDropPercent）
        /// </summary>
        public static System.Func<bool>? UsePointToPoint { get; set; }

        /// <summary>
        /// 读取模块级开关，未设置或出错时按点对点处理
        /// </summary>
        private static bool UsePointToPointCore()
        {
            // A null delegate and a delegate that throws both count as point-to-point, so a faulty
            // switch cannot stop the rule from running.
            try { return UsePointToPoint?.Invoke() ?? true; } catch { return true; }
        }

        /// <summary>
        /// 电路仓储服务
        /// 
        /// 职责：
        /// - 调用 GetCircuitsWithVoltages 方法获取包含电压信息的线路数据
        /// </summary>
        private readonly ICircuitRepository _circuitRepository;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="circuitRepository">线路仓储服务（可选，用于依赖注入覆盖）</param>
        public VoltageDropExceededRule(ICircuitRepository? circuitRepository = null)
        {
            // 优先使用传入的仓储实例，否则从 ServiceLocator 获取
            _circuitRepository = circuitRepository ?? ServiceLocator.GetRequiredService<ICircuitRepository>();
        }

        /// <summary>
        /// 获取计算方式、计算电压与压降值
        /// 
        /// 要求点对点且有点对点数据时使用 Ptp* 字段；
        /// 否则 EndVoltage 有值时使用自回路结果，再否则回退到 Ptp* 字段。
        /// </summary>
        private static (string CalcMethod, decimal? StartVoltage, decimal? VoltageDrop, decimal? VoltageDropPercent)
            GetVoltageValues(CircuitWithVoltageInfo info, bool wantPtp)
        {
            // 1) 要求点对点且有点对点数据：返回 Ptp
            if (wantPtp && info.HasPointToPoint)
            {
                // Only HasPointToPoint is tested here, so any of the three Ptp values may still be
                // null; the caller's HasValue checks decide whether the circuit is judged at all.
                return ("点对点压损", info.PtpMinVoltage, info.PtpVoltageDrop, info.PtpVoltageDropPercent);
            }
            // 2) 自回路数据可用时使用自回路结果
            if (info.EndVoltage.HasValue)
            {
                // Reached when point-to-point is not wanted, or is wanted but unavailable. For
                // example, with wantPtp false and EndVoltage 215, the self-loop triple is
                // returned; with EndVoltage also null, the Ptp fields are returned even though
                // they may be empty.
                return ("自回路计算", info.EndVoltage, info.TotalVoltageDrop, info.VoltageDropPercent);
            }
            // 3) 兜底：自回路无数据时回退到 Ptp
            return ("点对点压损", info.PtpMinVoltage, info.PtpVoltageDrop, info.PtpVoltageDropPercent);
        }

        /// <summary>
        /// 验证方法
        /// 
        /// 步骤：
        /// 1. 从数据库查询线路电压信息（通过 ICircuitRepository）
        /// 2. 按模块开关取得每条线路的计算电压与压降
        /// 3. 预警范围内的线路逐条输出预警
        /// 4. 低于规范要求的线路按母线分组逐条输出 Error，并追加汇总；
        ///    无超标时输出通过结果
        /// </summary>
        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Collects every entry in output order: warnings first, then per-circuit errors, then
            // the summary or pass entry, or a Critical entry appended after whatever was already
            // added when an exception occurs.
            var results = new List<ValidationResult>();

            try
            {
                // 查询当前图纸中带电压计算结果的线路
                var allCircuits = _circuitRepository.GetCircuitsWithVoltages(
                    context.WorkingDbModel,
                    cancellationToken: default);

                // 如果没有找到线路，返回信息提示
                if (!allCircuits.Any())
                {
                    // An empty circuit set returns a Pass at once, before the switch is read.
                    results.Add(ValidationResult.Pass(RuleId, "未找到需要验证的供配电线路"));
                    return ValidationRuleResult.Create(
                        ruleId: RuleId,
                        ruleName: RuleName,
                        description: Description,
                        category: Category,
                        coefficient: Coefficient,
                        results: results);
                }

                // 模块级开关：决定走自回路（EndVoltage）还是点对点（Ptp*）
                var usePtp = UsePointToPointCore();

                // 计算值低于规范要求的线路
                var overWarningCircuits = allCircuits
                    .Where(r =>
                    {
                        // A circuit is judged only when all three chosen values are present, so
                        // one with a low voltage but a null drop is neither an error nor a
                        // warning. The comparison is strict: a value exactly equal to MinVoltage
                        // is not an error, but it can still be a warning.
                        var v = GetVoltageValues(r, usePtp);
                        return v.StartVoltage.HasValue
                            && v.VoltageDrop.HasValue
                            && v.VoltageDropPercent.HasValue
                            && v.StartVoltage.Value < r.MinVoltage;
                    })
                    .ToList();

                // 本次使用的计算方式（多种时按线路数量降序列出）
                var methodGroups = allCircuits
                    .GroupBy(r => GetVoltageValues(r, usePtp).CalcMethod)
                    .ToList();
                // Groups are taken over all circuits, including those without values, using the
                // method GetVoltageValues settled on. For example, 8 self-loop circuits and 3
                // point-to-point circuits give "自回路计算、点对点压损", while a single group gives just its
                // name.
                var calcMethodSummary = methodGroups.Count == 1
                    ? methodGroups[0].Key
                    : string.Join("、", methodGroups
                        .OrderByDescending(g => g.Count())
                        .Select(g => g.Key));

                // 缺少电压计算结果的线路
                var missingVoltageCircuits = allCircuits
                    .Where(r => !GetVoltageValues(r, usePtp).StartVoltage.HasValue)
                    .Select(r => r.CircuitName)
                    .ToList();

                // 计算值介于规范要求与预警值之间的线路
                var warningCircuits = allCircuits
                    .Where(r =>
                    {
                        // Both bounds are inclusive. With MinVoltage 209 and WarnVoltage 213, a
                        // value of 213 warns, 208.9 goes to the error list, and 213.1 produces
                        // nothing; circuits without WarnVoltage never warn.
                        var v = GetVoltageValues(r, usePtp);
                        return v.StartVoltage.HasValue
                            && v.VoltageDrop.HasValue
                            && v.VoltageDropPercent.HasValue
                            && r.WarnVoltage.HasValue
                            && v.StartVoltage.Value >= r.MinVoltage
                            && v.StartVoltage.Value <= r.WarnVoltage.Value;
                    })
                    .OrderBy(r => r.PanelName ?? string.Empty)
                    .ThenBy(r => r.CircuitName ?? string.Empty)
                    .ToList();

                // Warnings are emitted in panel-then-circuit order, each with its own id built
                // from the label.
                foreach (var c in warningCircuits)
                {
                    // The label joins panel and circuit with a hyphen, for example "AL1-WL3", or
                    // is just the circuit name when the panel is null or empty.
                    var circuitLabel = string.IsNullOrEmpty(c.PanelName)
                        ? c.CircuitName
                        : $"{c.PanelName}-{c.CircuitName}";

                    // This uses the same usePtp as the filter, so it yields the same triple that
                    // passed the HasValue checks, which is why the null-forgiving accesses below
                    // hold.
                    var (calcMethod, startV, drop, dropPct) = GetVoltageValues(c, usePtp);

                    results.Add(ValidationResult.Fail(
                        $"{RuleId}_Warn_{circuitLabel}",
                        ValidationSeverity.Medium,
                        $"线路 {circuitLabel} 电压处于预警范围：" +
                        $"计算值 {startV!.Value:0.##}V ≤ 预警值 {c.WarnVoltage!.Value:0.##}V " +
                        $"（规范要求 ≥ {c.MinVoltage:0.##}V），" +
                        $"压降 {drop!.Value:0.##}V（{dropPct!.Value:F2}%） | {calcMethod}")
                        .WithDetail("PanelName", c.PanelName)
                        .WithDetail("CircuitName", c.CircuitName)
                        .WithDetail("CalcMethod", calcMethod)
                        .WithDetail("MinVoltage", $"{startV.Value:0.##}V")
                        .WithDetail("MaxValidVoltage", $"{c.WarnVoltage.Value:0.##}V")
                        .WithDetail("WarnValidVoltage", $"{c.MinVoltage:0.##}V"));
                }

                // Warnings above are independent of this branch and appear whether the outcome is
                // errors or a pass.
                if (overWarningCircuits.Any())
                {
                    // 按母线分组，对每一条超标线路单独输出 FAIL 详情
                    var panelGroups = overWarningCircuits
                        .GroupBy(r => r.PanelName ?? string.Empty)
                        .OrderBy(g => g.Key);

                    // Panels are ordered by name, with circuits lacking a panel grouped under the
                    // empty key, which sorts first.
                    foreach (var panelGroup in panelGroups)
                    {
                        var sortedOverWarning = panelGroup
                            .OrderBy(r => r.CircuitName ?? string.Empty)
                            .ToList();

                        foreach (var c in sortedOverWarning)
                        {
                            var circuitLabel = string.IsNullOrEmpty(c.PanelName)
                                ? c.CircuitName
                                : $"{c.PanelName}-{c.CircuitName}";

                            var (calcMethod, startV, drop, dropPct) = GetVoltageValues(c, usePtp);
                            // The detail reports the supply-side voltage that belongs to the
                            // chosen method: StartVoltage for self-loop and PtpStartVoltage
                            // otherwise. The message instead shows the calculated end value.
                            var sourceVoltage = calcMethod == "自回路计算" ? c.StartVoltage : c.PtpStartVoltage;

                            var message =
                                $"线路 {circuitLabel} 电压低于规范要求：" +
                                $"计算值 {startV!.Value:0.##}V < 规范要求 {c.MinVoltage:0.##}V，" +
                                $"压降 {drop!.Value:0.##}V（{dropPct!.Value:F2}%） | {calcMethod}";

                            // Each circuit below the minimum gets its own High result carrying the
                            // chosen method's voltage, drop and percentage as details.
                            var result = ValidationResult.Fail(
                                $"{RuleId}_Over_{c.CircuitName}",
                                ValidationSeverity.High,
                                message)
                                .WithDetail("PanelName", c.PanelName)
                                .WithDetail("CircuitName", c.CircuitName)
                                .WithDetail("CalcMethod", calcMethod)
                                .WithDetail("StartVoltage", $"{sourceVoltage!.Value:0.##}V")
                                .WithDetail("MinVoltage", $"{startV.Value:0.##}V")
                                .WithDetail("WarnValidVoltage", $"{c.MinVoltage:0.##}V")
                                .WithDetail("VoltageDrop", $"{drop.Value:0.##}V")
                                .WithDetail("VoltageDropPercent", $"{dropPct.Value:F2}%")
                                .WithDetail("Severity", "Error");

                            // 附带另一种计算方式的结果作为参考
                            if (calcMethod == "自回路计算" && c.HasPointToPoint)
                            {
                                // A value from the other method is attached for reference. A
                                // self-loop result gets PtpMinVoltage when point-to-point data
                                // exists, and a point-to-point result gets EndVoltage when it has
                                // a value.
                                result = result.WithDetail("PtpMinVoltage", $"{c.PtpMinVoltage!.Value:0.##}V");
                            }
                            else if (calcMethod != "自回路计算" && c.EndVoltage.HasValue)
                            {
                                result = result.WithDetail("EndVoltage", $"{c.EndVoltage.Value:0.##}V");
                            }

                            results.Add(result);
                        }
                    }

                    // 汇总结果
                    var overCount = overWarningCircuits.Count;
                    // panelGroups is a deferred query, so Count() regroups overWarningCircuits and
                    // returns the number of distinct panel keys. Circuits without a panel count as
                    // one panel.
                    var panelCount = panelGroups.Count();
                    // For example, 5 circuits over 2 panels give "共 5 条线路电压低于规范要求，分布于 2 条母线".
                    // Exactly one circuit gives the short form without a panel count.
                    var summaryMessage = overCount != 1
                        ? $"共 {overCount} 条线路电压低于规范要求，分布于 {panelCount} 条母线"
                        : "1 条线路电压低于规范要求";

                    var summary = ValidationResult.Fail(
                        $"{RuleId}_Summary",
                        ValidationSeverity.High,
                        summaryMessage)
                        .WithDetail("OverLimitCount", overCount.ToString())
                        .WithDetail("CalcMethod", calcMethodSummary)
                        .WithDetail("Severity", "Error")
                        .WithDetail("DecisionBasis", "计算值 ＜ 规范要求");

                    // Circuits whose chosen calculated voltage is null are never failed
                    // themselves; they are only listed by name on the summary or on the pass
                    // entry.
                    if (missingVoltageCircuits.Count > 0)
                    {
                        summary = summary.WithDetail("MissingVoltageCircuits", string.Join("、", missingVoltageCircuits));
                    }

                    results.Add(summary);
                }
                else
                {
                    // 无超标 → 通过
                    var totalCount = allCircuits.Count;
                    // The total counts every circuit returned, including warned circuits and
                    // circuits with missing values.
                    var passResult = ValidationResult.Pass(
                        RuleId,
                        $"线路 {totalCount} 条，电压均符合规范要求（{calcMethodSummary}）")
                        .WithDetail("TotalCount", totalCount.ToString())
                        .WithDetail("CalcMethod", calcMethodSummary)
                        .WithDetail("Severity", "Error");

                    if (missingVoltageCircuits.Count > 0)
                    {
                        passResult = passResult.WithDetail("MissingVoltageCircuits", string.Join("、", missingVoltageCircuits));
                    }

                    results.Add(passResult);
                }
            }
            catch (Exception ex)
            {
                // 捕获异常并记录日志
                ErrorLogger.LogException(ex, nameof(VoltageDropExceededRule), "规则执行出错", nameof(ValidateAsync), 199);

                // 捕获执行期间的系统错误并返回失败结果
                results.Add(ValidationResult.Fail(
                    RuleId,
                    ValidationSeverity.Critical,
                    $"规则执行出错: {ex.Message}")
                    .WithDetail("ExceptionType", ex.GetType().Name)
                    .WithDetail("StackTrace", ex.StackTrace));
            }

            // Both the normal path and the catch path end here, so the caller always receives a
            // rule result with the same metadata and whatever entries were collected.
            return ValidationRuleResult.Create(
                ruleId: RuleId,
                ruleName: RuleName,
                description: Description,
                category: Category,
                coefficient: Coefficient,
                results: results);
        }
    }
}

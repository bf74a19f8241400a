/*
 * Checks each circuit that carries a device-count limit against that limit and reports every
 * finding in one rule result. ValidateAsync loads the circuits from the repository on a
 * thread-pool thread and splits them into two disjoint lists: circuits whose actual count exceeds
 * the maximum, and circuits within the maximum whose usage percentage passes their threshold. Each
 * list yields one failure per circuit, ordered by panel name and then circuit name, followed by a
 * summary failure; when both lists are empty, a single pass records how many circuits were
 * checked. Any exception is logged and turned into a critical failure.
 */
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// 设备最大数量限制超标检测
    /// </summary>
    public class DeviceQuantityExceededRule : IValidationRule
    {
        /// <summary>
        /// Set once in the constructor and only read in ValidateAsync, where it supplies the
        /// circuits and their limit data.
        /// </summary>
        private readonly ICircuitLimitRepository _circuitLimitRepository;
        /// <summary>
        /// Static readonly fields are looked up once per type, whereas RuleName below calls
        /// ValidationCodes.Text again on every access.
        /// </summary>
        private static readonly string RULE_ID = ValidationCodes.Text("FC-PRC-010");
        private static readonly string RULE_DESCRIPTION = ValidationCodes.Text("FC-PRC-010:ej");

        public string RuleId => RULE_ID;
        public string RuleName => ValidationCodes.Text("FC-PRC-010:ek");
        public string Description => RULE_DESCRIPTION;
        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;
        public RuleCategory Category => RuleCategory.CircuitAndDevice;
        public double Coefficient => 4;

        public DeviceQuantityExceededRule(
            ICircuitLimitRepository? circuitLimitRepository = null)
        {
            // Passing a repository, for example in a test, skips the service-locator lookup; with
            // no argument the rule resolves its own repository.
            _circuitLimitRepository = circuitLimitRepository
                ?? ServiceLocator.GetRequiredService<ICircuitLimitRepository>();
        }

        /// <summary>
        /// Chooses one of two message prefixes by limit kind: UnitLoads gets one text, and every
        /// other kind gets the other.
        /// </summary>
        private static string GetDeviceCountUnit(CircuitLimitDeviceInfo device)
        {
            return device.Kind == CircuitLimitKind.UnitLoads
                ? ValidationCodes.Text("FC-PRC-010:el")
                : ValidationCodes.Text("FC-PRC-010:em");
        }

        /// <summary>
        /// Only UnitLoads circuits get a suffix on the failure identifier; for any other kind the
        /// empty string leaves the identifier ending at the limit type name.
        /// </summary>
        private static string GetViolationCountUnit(CircuitLimitDeviceInfo device)
        {
            return device.Kind == CircuitLimitKind.UnitLoads
                ? ValidationCodes.Text("FC-PRC-010:en")
                : string.Empty;
        }

        /// <summary>
        /// Builds the whole result in one list; per-circuit failures are added before the summary,
        /// so consumers see the details first and the summary last.
        /// </summary>
        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                // Task.Run moves the synchronous repository call off the caller's thread; any
                // exception it throws is rethrown by the await and handled by the catch below.
                var allLimitDevices = await Task.Run(() => _circuitLimitRepository.GetCircuitsWithDeviceQuantities(context.WorkingDbModel));

                // With no limited circuits there is nothing to compare, so the rule returns a
                // single pass at once and skips the summary step.
                if (!allLimitDevices.Any())
                {
                    results.Add(ValidationResult.Pass(RuleId, ValidationCodes.Text("FC-PRC-010:em2")));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // The comparison is strict: a circuit at exactly its maximum, say 32 of 32, is not
                // over the limit and can only be reported as a threshold warning.
                var overLimitDevices = allLimitDevices
                    .Where(device => device.ActualDeviceCount > device.MaxDevices)
                    .ToList();

                // The <= check keeps this list disjoint from the over-limit list, so no circuit is
                // reported twice. ThresholdPercentage is a fraction scaled by 100: 0.8 becomes 80,
                // and PercentageUsed 85 is flagged. A null threshold falls back to 100.
                var overThresholdDevices = allLimitDevices
                    .Where(device =>
                        device.ActualDeviceCount <= device.MaxDevices &&
                        device.PercentageUsed > (device.ThresholdPercentage * 100 ?? 100))
                    .ToList();

                if (overLimitDevices.Any())
                {
                    // A null panel name is grouped under the empty string, so those circuits form
                    // one group. Under the default string ordering that group comes before named
                    // gateways.
                    var groupedByGateway = overLimitDevices
                        .GroupBy(device => device.PanelName ?? string.Empty)
                        .OrderBy(group => group.Key);

                    // Groups are visited in ascending key order, so output for one panel stays
                    // together.
                    foreach (var gatewayGroup in groupedByGateway)
                    {
                        var gatewayDevices = gatewayGroup
                            .OrderBy(device => device.PanelName ?? string.Empty)
                            .ThenBy(device => device.CircuitName ?? string.Empty)
                            .ToList();

                        foreach (var device in gatewayDevices)
                        {
                            // With a null or empty panel name the path is just the circuit name;
                            // otherwise the panel name, a separator text and the circuit name are
                            // joined.
                            var circuitPath = string.IsNullOrEmpty(device.PanelName)
                                ? device.CircuitName
                                : $"{device.PanelName}{ValidationCodes.Text("FC-PRC-010:em3")}{device.CircuitName}";

                            var plainMessage =
                                $"{GetDeviceCountUnit(device)}{ValidationCodes.Text("FC-PRC-010:ei")}{circuitPath}「{device.LimitTypeName}」" +
                                $"{ValidationCodes.Text("FC-PRC-010:er")}{device.ActualDeviceCount}{ValidationCodes.Text("FC-PRC-010:eq")}{device.UnitLabel}" +
                                $"{ValidationCodes.Text("FC-PRC-010:es")}{device.MaxDevices}{ValidationCodes.Text("FC-PRC-010:eq")}" +
                                $"{ValidationCodes.Text("FC-PRC-010:et")}{device.PercentageUsed:0.##}{ValidationCodes.Text("FC-PRC-010:eu")}";

                            // Over-limit circuits are High severity. The first argument combines
                            // the rule id, circuit name, limit type name and the kind-dependent
                            // suffix. Null names become empty strings in the details, so every
                            // detail value is non-null.
                            results.Add(ValidationResult.Fail(
                                    $"{RuleId}{ValidationCodes.Text("FC-PRC-010:ep")}{device.CircuitName}{ValidationCodes.Text("FC-PRC-010:ep")}{device.LimitTypeName}{GetViolationCountUnit(device)}",
                                    ValidationSeverity.High,
                                    plainMessage)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:es2"), device.PanelName ?? string.Empty)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:et2"), device.CircuitName ?? string.Empty)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:eu2"), device.LimitTypeName ?? string.Empty)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ev"), device.ActualDeviceCount.ToString())
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ew"), device.MaxDevices.ToString())
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ex"), $"{device.PercentageUsed:0.##}%")
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ey"), ValidationCodes.Text("FC-PRC-010:ez")));
                        }
                    }
                }

                if (overThresholdDevices.Any())
                {
                    var groupedByGateway = overThresholdDevices
                        .GroupBy(device => device.PanelName ?? string.Empty)
                        .OrderBy(group => group.Key);

                    foreach (var gatewayGroup in groupedByGateway)
                    {
                        // Same ordering as the over-limit pass, so both sections list circuits in
                        // the same panel-then-circuit order.
                        var gatewayDevices = gatewayGroup
                            .OrderBy(device => device.PanelName ?? string.Empty)
                            .ThenBy(device => device.CircuitName ?? string.Empty)
                            .ToList();

                        foreach (var device in gatewayDevices)
                        {
                            var circuitPath = string.IsNullOrEmpty(device.PanelName)
                                ? device.CircuitName
                                : $"{device.PanelName}{ValidationCodes.Text("FC-PRC-010:em3")}{device.CircuitName}";

                            // The threshold is printed with the format text from key fz. If
                            // ThresholdPercentage is null, the ?. gives null and interpolation
                            // prints nothing there, even though the filter above compared against
                            // 100.
                            var plainMessage =
                                $"{GetDeviceCountUnit(device)}{ValidationCodes.Text("FC-PRC-010:f0")}{circuitPath}「{device.LimitTypeName}」" +
                                $"{ValidationCodes.Text("FC-PRC-010:er")}{device.ActualDeviceCount}{ValidationCodes.Text("FC-PRC-010:eq")}{device.UnitLabel}" +
                                $"{ValidationCodes.Text("FC-PRC-010:fb")}{device.PercentageUsed:0.##}" +
                                $"{ValidationCodes.Text("FC-PRC-010:fc")}{device.MaxDevices}" +
                                $"{ValidationCodes.Text("FC-PRC-010:fd")}" +
                                $"{ValidationCodes.Text("FC-PRC-010:fe")}" +
                                $"{(device.ThresholdPercentage * 100)?.ToString(ValidationCodes.Text("FC-PRC-010:fz"))}{ValidationCodes.Text("FC-PRC-010:ff")}";

                            // Threshold warnings are Medium severity. Unlike the over-limit
                            // failures, they also carry the scaled threshold as a detail.
                            results.Add(ValidationResult.Fail(
                                    $"{RuleId}{ValidationCodes.Text("FC-PRC-010:fg")}{device.CircuitName}{ValidationCodes.Text("FC-PRC-010:ep")}{device.LimitTypeName}{GetViolationCountUnit(device)}",
                                    ValidationSeverity.Medium,
                                    plainMessage)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:es2"), device.PanelName ?? string.Empty)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:et2"), device.CircuitName ?? string.Empty)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:eu2"), device.LimitTypeName ?? string.Empty)
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ev"), device.ActualDeviceCount.ToString())
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ew"), device.MaxDevices.ToString())
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:fh"), $"{(device.ThresholdPercentage * 100)?.ToString(ValidationCodes.Text("FC-PRC-010:fz"))}%")
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ex"), $"{device.PercentageUsed:0.##}%")
                                .WithDetail(ValidationCodes.Text("FC-PRC-010:ey"), ValidationCodes.Text("FC-PRC-010:ez")));
                        }
                    }
                }

                // The summary comes after all per-circuit failures and is added only when at least
                // one circuit was flagged.
                if (overLimitDevices.Any() || overThresholdDevices.Any())
                {
                    var overLimitCount = overLimitDevices.Count;
                    var overThresholdCount = overThresholdDevices.Count;
                    // Both lists are merged before Distinct, so a gateway that has both an
                    // over-limit circuit and a warning circuit counts once. Circuits with a null
                    // panel name together count as one gateway with an empty key.
                    var affectedGateways = overLimitDevices.Concat(overThresholdDevices)
                        .Select(device => device.PanelName ?? string.Empty)
                        .Distinct()
                        .Count();

                    // Only non-zero counts become parts, so the separator appears only when both
                    // kinds exist. For example, 2 over-limit and 0 warnings gives one part and no
                    // separator.
                    var summaryParts = new List<string>();
                    if (overLimitCount > 0)
                        summaryParts.Add($"{overLimitCount}{ValidationCodes.Text("FC-PRC-010:fi")}");

                    if (overThresholdCount > 0)
                        summaryParts.Add($"{overThresholdCount}{ValidationCodes.Text("FC-PRC-010:fj")}");

                    // Example: 2 over-limit circuits on panel A, plus 1 warning each on panels A
                    // and B, give counts 2 and 2 and three flagged circuits, but only 2 affected
                    // gateways.
                    var summaryMessage = string.Join(ValidationCodes.Text("FC-PRC-010:fk"), summaryParts) +
                                         $"{ValidationCodes.Text("FC-PRC-010:fl")}{affectedGateways}{ValidationCodes.Text("FC-PRC-010:fm")}";

                    // One over-limit circuit raises the summary to High; a summary made only of
                    // warnings stays Medium.
                    var severity = overLimitCount > 0
                        ? ValidationSeverity.High
                        : ValidationSeverity.Medium;

                    results.Add(ValidationResult.Fail(
                            $"{RuleId}{ValidationCodes.Text("FC-PRC-011:fn")}",
                            severity,
                            summaryMessage)
                        .WithDetail(ValidationCodes.Text("FC-PRC-011:fo"), overLimitCount.ToString())
                        .WithDetail(ValidationCodes.Text("FC-PRC-011:fp"), overThresholdCount.ToString())
                        .WithDetail(ValidationCodes.Text("FC-PRC-010:ey"), ValidationCodes.Text("FC-PRC-010:ez"))
                        .WithDetail(ValidationCodes.Text("FC-PRC-010:ew2"), ValidationCodes.Text("FC-PRC-011:fq")));
                }
                else
                {
                    // Reached only when neither list has entries, so every circuit the repository
                    // returned is counted as compliant.
                    var compliantCount = allLimitDevices.Count;
                    results.Add(ValidationResult.Pass(RuleId,
                        $"{ValidationCodes.Text("FC-PRC-012:fr")}{compliantCount}{ValidationCodes.Text("FC-PRC-012:fr2")}").WithDetail(ValidationCodes.Text("FC-PRC-010:fs"), compliantCount.ToString()).WithDetail(ValidationCodes.Text("FC-PRC-010:ey"), ValidationCodes.Text("FC-PRC-010:ez")));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before the failure is built, so the log entry exists
                // even if building the result fails.
                SytaRa.Logging.ErrorLogger.LogException(
                    ex,
                    ValidationCodes.Text("FC-PRC-010:ft"),
                    ValidationCodes.Text("FC-PRC-010:fu"),
                    ValidationCodes.Text("FC-PRC-010:fv"),
                    200);

                // Results added before the exception stay in the list, so a partial set of
                // per-circuit failures can be returned alongside this Critical entry. The
                // exception type name and stack trace are recorded as details.
                results.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Critical,
                        ValidationCodes.Text("FC-PRC-013:ew") + ex.Message)
                    .WithDetail(ValidationCodes.Text("FC-PRC-010:fx"), ex.GetType().Name)
                    .WithDetail(ValidationCodes.Text("FC-PRC-010:fy"), ex.StackTrace));
            }

            // The normal path and the catch path both end here; only the empty-repository case
            // returns earlier.
            return ValidationRuleResult.Create(
                RuleId,
                RuleName,
                Description,
                Category,
                Coefficient,
                results);
        }
    }
}

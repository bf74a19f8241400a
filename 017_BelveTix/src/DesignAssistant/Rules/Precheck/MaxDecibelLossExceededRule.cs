/*
 * Checks a drawing's circuits against their maximum decibel loss and reports the outcome as a list
 * of validation results. ValidateAsync fetches circuits with their loss figures from the
 * repository on a worker thread. It splits the ones flagged as exceeding the limit into regular
 * circuits and loops, and emits one High-severity failure per offending item, ordered by panel and
 * then by circuit name. A summary failure follows when anything exceeded; otherwise the rule adds
 * a single pass with counts. An exception inside the check is logged and turned into a Critical
 * failure result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.DependencyInjection;


namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// Pre-check: the circuit decibel loss must not exceed the recommended limit.
    /// </summary>
    public class MaxDecibelLossExceededRule : IValidationRule
    {
        /// <summary>
        /// Source of circuit data, set once in the constructor and read only by ValidateAsync.
        /// </summary>
        private readonly ICircuitRepository _circuitRepository;

        /// <summary>
        /// A caller can pass a repository directly. When the argument is omitted or null, the
        /// instance is resolved from ServiceLocator instead.
        /// </summary>
        public MaxDecibelLossExceededRule(ICircuitRepository circuitRepository = null)
        {
            _circuitRepository = circuitRepository ?? ServiceLocator.GetRequiredService<ICircuitRepository>();
        }

        /// <summary>
        /// Prefixes the id of every per-circuit and summary result, for example
        /// PRECHECK_MAX_DB_LOSS_EXCEEDED.OutOfLimitSummary.
        /// </summary>
        private static readonly string ruleId = "PRECHECK_MAX_DB_LOSS_EXCEEDED";
        private static readonly string description = "Verifies circuits do not exceed max decibel loss (recommended limit) between panels and loops";

        public string RuleId => ruleId;

        public string RuleName => "Max decibel loss exceeded check";

        public string Description => description;

        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;

        public RuleCategory Category => RuleCategory.Electrical;

        /// <summary>
        /// Passed unchanged into every ValidationRuleResult.Create call this rule makes.
        /// </summary>
        public double Coefficient => 3.0;

        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Collects every pass and fail entry. Both exits, the early empty-input return and the
            // final return, wrap this same list.
            var results = new List<ValidationResult>();

            try
            {
                // Task.Run keeps the synchronous repository query off the calling thread. The
                // model to query comes from context.WorkingDbModel.
                var circuits = await Task.Run(() => _circuitRepository.GetCircuitsWithDecibelLoss(context.WorkingDbModel));

                // An empty circuit set counts as a pass and returns at once, so the grouping and
                // summary below never run on empty input.
                if (!circuits.Any())
                {
                    results.Add(ValidationResult.Pass(RuleId, "דיווח שחוק - כל מעגלי הדיווח בתוך גבולות"));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // ExceedsLimit arrives precomputed from the repository. This rule only partitions
                // on it, using IsLoop so that regular circuits and loops are reported in separate
                // blocks.
                var outOfLimitCircuits = circuits.Where(x => x.ExceedsLimit && !x.IsLoop).ToList();
                var outOfLimitLoops = circuits.Where(x => x.ExceedsLimit && x.IsLoop).ToList();

                if (outOfLimitCircuits.Any())
                {
                    // Grouping by panel and ordering the keys gives panel-by-panel output. Under
                    // the default string comparer, a null PanelName group sorts first.
                    var circuitsByPanel = outOfLimitCircuits.GroupBy(x => x.PanelName).OrderBy(g => g.Key);

                    foreach (var panelGroup in circuitsByPanel)
                    {
                        var panelCircuits = panelGroup.OrderBy(x => x.CircuitName).ToList();

                        foreach (var circuit in panelCircuits)
                        {
                            // The label is Panel/Circuit, for example P1/C3, or just the circuit
                            // name when the panel name is null or empty.
                            string circuitLabel = string.IsNullOrEmpty(circuit.PanelName)
                                ? circuit.CircuitName
                                : $"{circuit.PanelName}/{circuit.CircuitName}";

                            // The message reads .Value on the loss and percent figures, so it
                            // expects both to be set for every circuit flagged as exceeding. An
                            // exception raised here is caught below and reported as a Critical
                            // failure.
                            string message = $"מעגל {circuitLabel} - חורג משחוק מקסימלי\n" +
                                         $"שחוק מחושב: {circuit.CalculatedDecibelLoss!.Value:F2}dB\n" +
                                         $"שחוק מקסימום: {circuit.MaxDecibelLoss:F2}dB\n" +
                                         $"אחוז שחוק: {circuit.DecibelLossPercent!.Value:F2}%";

                            // The failure id is RuleId plus the circuit name, for example
                            // PRECHECK_MAX_DB_LOSS_EXCEEDED.C3. The details repeat the figures as
                            // text with two decimals and units, and null names become empty
                            // strings.
                            results.Add(
                                ValidationResult.Fail(
                                    $"{RuleId}.{circuit.CircuitName}",
                                    ValidationSeverity.High,
                                    message,
                                    details: null)
                                .WithDetail("PanelName", circuit.PanelName ?? string.Empty)
                                .WithDetail("CircuitName", circuit.CircuitName ?? string.Empty)
                                .WithDetail("IsLoop", "No")
                                .WithDetail("CalculatedDecibelLoss", $"{circuit.CalculatedDecibelLoss:F2}dB")
                                .WithDetail("MaxDecibelLoss", $"{circuit.MaxDecibelLoss:F2}dB")
                                .WithDetail("DecibelLossPercent", $"{circuit.DecibelLossPercent:F2}%")
                                .WithDetail("StartVoltage", $"{circuit.StartVoltage:F2}V")
                                .WithDetail("MinVoltage", $"{circuit.MinVoltage:F2}V")
                                .WithDetail("ValidationStatus", "Out of Limit"));
                        }
                    }
                }

                // Loops go through the same grouping, labelling and detail steps as regular
                // circuits. Only the message wording and the IsLoop detail value differ.
                if (outOfLimitLoops.Any())
                {
                    var loopsByPanel = outOfLimitLoops.GroupBy(x => x.PanelName).OrderBy(g => g.Key);

                    foreach (var panelGroup in loopsByPanel)
                    {
                        var panelLoops = panelGroup.OrderBy(x => x.CircuitName).ToList();

                        foreach (var loop in panelLoops)
                        {
                            string loopLabel = string.IsNullOrEmpty(loop.PanelName)
                                ? loop.CircuitName
                                : $"{loop.PanelName}/{loop.CircuitName}";

                            string message = $"מעגל {loopLabel} - חורגת משחוק מקסימלי\n" +
                                        $"שחוק מחושב: {loop.CalculatedDecibelLoss!.Value:F2}dB\n" +
                                        $"שחוק מקסימום: {loop.MaxDecibelLoss:F2}dB\n" +
                                        $"אחוז שחוק: {loop.DecibelLossPercent!.Value:F2}%";

                            results.Add(
                                ValidationResult.Fail(
                                    $"{RuleId}.{loop.CircuitName}",
                                    ValidationSeverity.High,
                                    message,
                                    details: null)
                                .WithDetail("PanelName", loop.PanelName ?? string.Empty)
                                .WithDetail("CircuitName", loop.CircuitName ?? string.Empty)
                                .WithDetail("IsLoop", "Yes")
                                .WithDetail("CalculatedDecibelLoss", $"{loop.CalculatedDecibelLoss:F2}dB")
                                .WithDetail("MaxDecibelLoss", $"{loop.MaxDecibelLoss:F2}dB")
                                .WithDetail("DecibelLossPercent", $"{loop.DecibelLossPercent:F2}%")
                                .WithDetail("StartVoltage", $"{loop.StartVoltage:F2}V")
                                .WithDetail("MinVoltage", $"{loop.MinVoltage:F2}V")
                                .WithDetail("ValidationStatus", "Out of Limit"));
                        }
                    }
                }

                if (outOfLimitCircuits.Any() || outOfLimitLoops.Any())
                {
                    // Example: 2 regular circuits and 1 loop out of limit give a total of 3, which
                    // selects the plural message with the 2/1 split. A total of exactly 1 selects
                    // the single-item wording.
                    var totalOutOfLimit = outOfLimitCircuits.Count + outOfLimitLoops.Count;
                    // Counts distinct panel names across the exceeding items of both kinds. Items
                    // with a null panel name count together as one panel.
                    var affectedPanels = circuits.Where(x => x.ExceedsLimit).Select(x => x.PanelName).Distinct().Count();

                    string summaryMessage = totalOutOfLimit == 1
                        ? "אזהרה: נמצא מעגל אחד שחוצה את שחוק המקסימלי"
                        : $"{totalOutOfLimit} מעגלים ({outOfLimitCircuits.Count} רגילים, {outOfLimitLoops.Count} לולאות) שחוצים את שחוק המקסימלי בין {affectedPanels} פנלים";

                    results.Add(
                        ValidationResult.Fail(
                            $"{RuleId}.OutOfLimitSummary",
                            ValidationSeverity.High,
                            summaryMessage,
                            details: null)
                        .WithDetail("OutOfLimitCount", totalOutOfLimit.ToString())
                        .WithDetail("RegularCircuitsCount", outOfLimitCircuits.Count.ToString())
                        .WithDetail("LoopsCount", outOfLimitLoops.Count.ToString())
                        .WithDetail("ValidationStatus", "Out of Limit")
                        .WithDetail("Actionable", "Requires adjustment or calculation review"));
                }
                else
                {
                    // Reached only when circuits exist and none exceed. regularCount plus
                    // loopCount equals totalCount, because IsLoop splits every circuit into one
                    // group or the other.
                    var totalCount = circuits.Count;
                    var regularCount = circuits.Count(x => !x.IsLoop);
                    var loopCount = circuits.Count(x => x.IsLoop);

                    results.Add(
                        ValidationResult.Pass(
                            RuleId,
                            $"דיווח שחוק - {totalCount} מעגלים ({regularCount} רגילים, {loopCount} לולאות) בתוך גבולות שחוק")
                        .WithDetail("TotalCircuits", totalCount.ToString())
                        .WithDetail("CircuitsCount", regularCount.ToString())
                        .WithDetail("LoopsCount", loopCount.ToString())
                        .WithDetail("ValidationStatus", "Out of Limit"));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before the failure is added, and the method then
                // continues to the normal return.
                ErrorLogger.LogException(
                    ex,
                    "MaxDecibelLossExceededRule.ExecuteAsync: מעגלים שחורגים משחוק מקסימלי"
                );

                // This Critical failure uses the bare RuleId and carries the exception type and
                // stack trace as details. Results added before the exception stay in the list
                // alongside it.
                results.Add(
                    ValidationResult.Fail(
                        RuleId,
                        ValidationSeverity.Critical,
                        $"שגיאה בבדיקת דיווח שחוק: {ex.Message}",
                        details: null)
                    .WithDetail("ExceptionType", ex.GetType().Name)
                    .WithDetail("StackTrace", ex.StackTrace));
            }

            // Reached after the pass and fail blocks or after the catch. The early empty-input
            // return builds a result of the same shape.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}

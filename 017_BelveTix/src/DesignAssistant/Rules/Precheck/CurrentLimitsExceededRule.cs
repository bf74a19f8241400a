/*
 * Checks each circuit returned by the circuit-limit repository against its maximum current and its
 * threshold, and turns each breach into a validation result. ValidateAsync loads the circuits once
 * and splits them into four independent lists by the circuit's own flags: standby over limit,
 * alarm over limit, standby over threshold and alarm over threshold. It then emits per-circuit
 * failures list by list, each sorted by panel and then by circuit name. One summary failure
 * follows them, or a single pass when no flag is set. An exception appends one critical failure
 * after whatever results were already gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// Precheck rule that validates circuits exceeding their current limits.
    /// 
    /// This rule checks each circuit for:
    /// 1. Standby Current Validation: StandbyCurrent vs MaxCurrent (with standby percentage used)
    /// 2. Alarm Current Validation: AlarmCurrent vs MaxCurrent (with alarm percentage used)
    /// 3. Standby and Alarm threshold validations against the circuit's threshold percentage
    /// 
    /// This rule is part of the precheck phase of the validation process.
    /// </summary>
    public class CurrentLimitsExceededRule : IValidationRule
    {
        /// <summary>
        /// Source of the circuits and their limit flags; set once in the constructor and only read
        /// by ValidateAsync.
        /// </summary>
        private readonly ICircuitLimitRepository _circuitLimitRepository;

        /// <summary>
        /// Constructor that accepts optional dependency injection.
        /// </summary>
        /// <param name="circuitLimitRepository">Repository for circuit current limit data (optional, defaults to service locator)</param>
        public CurrentLimitsExceededRule(ICircuitLimitRepository circuitLimitRepository = null)
        {
            // A null argument, including the default, falls back to the service locator, so a rule
            // built with no arguments still gets a repository.
            _circuitLimitRepository = circuitLimitRepository ?? ServiceLocator.GetRequiredService<ICircuitLimitRepository>();
        }

        /// <summary>
        /// RuleId and Description are computed once per type and cached in static fields, while
        /// RuleName is produced again on each read.
        /// </summary>
        private static readonly string _ruleId = StringRes.kw(2035700338);
        /// <summary>
        /// RuleId also starts every result id built below; per-circuit ids add a suffix for the
        /// kind of breach followed by the circuit name.
        /// </summary>
        public string RuleId => _ruleId;

        public string RuleName => StringRes.kw(2035700252);

        private static readonly string _description = StringRes.kw(2035700307);
        public string Description => _description;

        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;

        public RuleCategory Category => RuleCategory.Electrical;

        /// <summary>
        /// Passed unchanged to ValidationRuleResult.Create on both return paths.
        /// </summary>
        public double Coefficient => 6.0;

        /// <summary>
        /// Results are added in a fixed order: standby limit failures, alarm limit failures,
        /// standby threshold failures, alarm threshold failures, then the summary. A circuit with
        /// several flags set shows up once in each matching section. Example: one circuit over both
        /// its standby and alarm limits yields two High failures plus the summary.
        /// </summary>
        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            // The repository call is synchronous, so Task.Run moves it onto the thread pool; an
            // exception it throws surfaces at the await and lands in the catch below. A null
            // collection also ends up there, since Enumerable.Any throws on a null source.
            try
            {
                // Retrieve circuit current limit data
                var circuitsWithLimits = await Task.Run(() => _circuitLimitRepository.GetCircuitsWithCurrentLimits(context.WorkingDbModel));

                // An empty set of circuits passes at once, so neither per-circuit results nor a
                // summary are produced.
                if (!circuitsWithLimits.Any())
                {
                    // No circuits found, pass validation
                    results.Add(ValidationResult.Pass(RuleId, StringRes.kw(2035701641)));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Separate validations
                var standbyCurrentExceeded = circuitsWithLimits.Where(c => c.StandbyExceedsLimit).ToList();
                // Each list is built with ToList so its filter runs once and its Count can be
                // reused for the summary. The four flags are read independently, so one circuit
                // can sit in several lists.
                var alarmCurrentExceeded = circuitsWithLimits.Where(c => c.AlarmExceedsLimit).ToList();
                var standbyThresholdExceeded = circuitsWithLimits.Where(c => c.StandbyExceedsThreshold).ToList();
                var alarmThresholdExceeded = circuitsWithLimits.Where(c => c.AlarmExceedsThreshold).ToList();

                // Process Standby Current violations
                if (standbyCurrentExceeded.Any())
                {
                    // Group by panel then circuit name
                    var standbyGroupedByPanel = standbyCurrentExceeded.GroupBy(c => c.PanelName).OrderBy(g => g.Key);
                    // Panel groups follow the default string order, in which a null panel name
                    // forms its own group that sorts first.
                    foreach (var panelGroup in standbyGroupedByPanel)
                    {
                        // Within a panel, circuits are ordered by name with the same default,
                        // culture-sensitive string comparer.
                        var circuitsInPanel = panelGroup.OrderBy(c => c.CircuitName).ToList();
                        foreach (var circuit in circuitsInPanel)
                        {
                            // A null or empty panel name leaves the label as just the circuit
                            // name; otherwise the panel name, a separator and the circuit name are
                            // joined.
                            var circuitLabel = string.IsNullOrEmpty(circuit.PanelName)
                                ? circuit.CircuitName
                                : $"{circuit.PanelName}{StringRes.kw(2035701540)}{circuit.CircuitName}";

                            // The currents use one number format and the used percentage another,
                            // and the detail entries below reuse the same formats, so message and
                            // details show matching numbers.
                            var errorMessage = $"{StringRes.kw(2035701548)}{circuitLabel}{StringRes.kw(2035679540)}" +
                                              $"{StringRes.kw(2035701491)}{circuit.StandbyCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701503)}{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}" +
                                              $"{StringRes.kw(2035701463)}{StringRes.kw(2035701934)}{circuit.StandbyPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035701468)}";

                            // Limit breaches are High severity. The detail entries substitute
                            // empty text for a null panel or circuit name, so every detail key
                            // still gets a value.
                            results.Add(ValidationResult.Fail(
                                $"{RuleId}{StringRes.kw(2035701426)}{circuit.CircuitName}",
                                ValidationSeverity.High,
                                errorMessage
                            )
                            .WithDetail(StringRes.kw(2035694366), circuit.PanelName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035702412), circuit.CircuitName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035701410), StringRes.kw(2035701393))
                            .WithDetail(StringRes.kw(2035701379), $"{circuit.StandbyCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035701374), $"{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035701328), $"{circuit.StandbyPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035701322)}")
                            .WithDetail(StringRes.kw(2035697846), StringRes.kw(2035701298)));
                        }
                    }
                }

                // Process Alarm Current violations
                if (alarmCurrentExceeded.Any())
                {
                    // Mirrors the standby block but reads AlarmCurrent and AlarmPercentageUsed. It
                    // also differs in its message opening, its id suffix and the value of the
                    // third detail entry, which keeps the two kinds of failure for one circuit
                    // apart.
                    var alarmGroupedByPanel = alarmCurrentExceeded.GroupBy(c => c.PanelName).OrderBy(g => g.Key);
                    foreach (var panelGroup in alarmGroupedByPanel)
                    {
                        var circuitsInPanel = panelGroup.OrderBy(c => c.CircuitName).ToList();
                        foreach (var circuit in circuitsInPanel)
                        {
                            var circuitLabel = string.IsNullOrEmpty(circuit.PanelName)
                                ? circuit.CircuitName
                                : $"{circuit.PanelName}{StringRes.kw(2035701540)}{circuit.CircuitName}";

                            var errorMessage = $"{StringRes.kw(2035701295)}{circuitLabel}{StringRes.kw(2035679540)}" +
                                              $"{StringRes.kw(2035701491)}{circuit.AlarmCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701503)}{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}" +
                                              $"{StringRes.kw(2035701463)}{StringRes.kw(2035701934)}{circuit.AlarmPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035701468)}";

                            results.Add(ValidationResult.Fail(
                                $"{RuleId}{StringRes.kw(2035701260)}{circuit.CircuitName}",
                                ValidationSeverity.High,
                                errorMessage
                            )
                            .WithDetail(StringRes.kw(2035694366), circuit.PanelName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035702412), circuit.CircuitName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035701410), StringRes.kw(2035700222))
                            .WithDetail(StringRes.kw(2035701379), $"{circuit.AlarmCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035701374), $"{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035701328), $"{circuit.AlarmPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035701322)}")
                            .WithDetail(StringRes.kw(2035697846), StringRes.kw(2035701298)));
                        }
                    }
                }

                // Process Standby Threshold violations
                if (standbyThresholdExceeded.Any())
                {
                    // Threshold breaches are reported at Medium rather than High severity and
                    // carry the circuit's threshold as an extra detail.
                    var standbyThresholdGroupedByPanel = standbyThresholdExceeded.GroupBy(c => c.PanelName).OrderBy(g => g.Key);
                    foreach (var panelGroup in standbyThresholdGroupedByPanel)
                    {
                        var circuitsInPanel = panelGroup.OrderBy(c => c.CircuitName).ToList();
                        foreach (var circuit in circuitsInPanel)
                        {
                            var circuitLabel = string.IsNullOrEmpty(circuit.PanelName)
                                ? circuit.CircuitName
                                : $"{circuit.PanelName}{StringRes.kw(2035701540)}{circuit.CircuitName}";

                            // ThresholdPercentage is nullable and is multiplied by 100 for
                            // display, so a stored 0.8 shows as 80. When it is null, the
                            // null-conditional call yields null and the interpolation inserts
                            // empty text instead of throwing. StandbyPercentageUsed is printed
                            // without scaling.
                            var errorMessage = $"{StringRes.kw(2035700202)}{circuitLabel}{StringRes.kw(2035679540)}" +
                                              $"{StringRes.kw(2035701491)}{circuit.StandbyCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035700151)}{circuit.StandbyPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035700157)}{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}" +
                                              $"{StringRes.kw(2035700137)}{StringRes.kw(2035700127)}{(circuit.ThresholdPercentage * 100)?.ToString(StringRes.kw(2035696474))}{StringRes.kw(2035700108)}";

                            // Same detail list as the standby-limit failure, with the threshold
                            // entry placed before the used percentage.
                            results.Add(ValidationResult.Fail(
                                $"{RuleId}{StringRes.kw(2035700085)}{circuit.CircuitName}",
                                ValidationSeverity.Medium,
                                errorMessage
                            )
                            .WithDetail(StringRes.kw(2035694366), circuit.PanelName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035702412), circuit.CircuitName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035701410), StringRes.kw(2035701393))
                            .WithDetail(StringRes.kw(2035701379), $"{circuit.StandbyCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035701374), $"{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035700078), $"{(circuit.ThresholdPercentage * 100)?.ToString(StringRes.kw(2035696474))}{StringRes.kw(2035701322)}")
                            .WithDetail(StringRes.kw(2035701328), $"{circuit.StandbyPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035701322)}")
                            .WithDetail(StringRes.kw(2035697846), StringRes.kw(2035701298)));
                        }
                    }
                }

                // Process Alarm Threshold violations
                if (alarmThresholdExceeded.Any())
                {
                    // Mirrors the standby-threshold block with AlarmCurrent and
                    // AlarmPercentageUsed, at the same Medium severity.
                    var alarmThresholdGroupedByPanel = alarmThresholdExceeded.GroupBy(c => c.PanelName).OrderBy(g => g.Key);
                    foreach (var panelGroup in alarmThresholdGroupedByPanel)
                    {
                        var circuitsInPanel = panelGroup.OrderBy(c => c.CircuitName).ToList();
                        foreach (var circuit in circuitsInPanel)
                        {
                            var circuitLabel = string.IsNullOrEmpty(circuit.PanelName)
                                ? circuit.CircuitName
                                : $"{circuit.PanelName}{StringRes.kw(2035701540)}{circuit.CircuitName}";

                            var errorMessage = $"{StringRes.kw(2035700037)}{circuitLabel}{StringRes.kw(2035679540)}" +
                                              $"{StringRes.kw(2035701491)}{circuit.AlarmCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035700151)}{circuit.AlarmPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035700157)}{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}" +
                                              $"{StringRes.kw(2035700137)}{StringRes.kw(2035700127)}{(circuit.ThresholdPercentage * 100)?.ToString(StringRes.kw(2035696474))}{StringRes.kw(2035700108)}";

                            results.Add(ValidationResult.Fail(
                                $"{RuleId}{StringRes.kw(2035699984)}{circuit.CircuitName}",
                                ValidationSeverity.Medium,
                                errorMessage
                            )
                            .WithDetail(StringRes.kw(2035694366), circuit.PanelName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035702412), circuit.CircuitName ?? string.Empty)
                            .WithDetail(StringRes.kw(2035701410), StringRes.kw(2035700222))
                            .WithDetail(StringRes.kw(2035701379), $"{circuit.AlarmCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035701374), $"{circuit.MaxCurrent.ToString(StringRes.kw(2035684952))}{StringRes.kw(2035701366)}")
                            .WithDetail(StringRes.kw(2035700078), $"{(circuit.ThresholdPercentage * 100)?.ToString(StringRes.kw(2035696474))}{StringRes.kw(2035701322)}")
                            .WithDetail(StringRes.kw(2035701328), $"{circuit.AlarmPercentageUsed.ToString(StringRes.kw(2035699281))}{StringRes.kw(2035701322)}")
                            .WithDetail(StringRes.kw(2035697846), StringRes.kw(2035701298)));
                        }
                    }
                }

                // Build summary if there are any issues
                var hasIssues = standbyCurrentExceeded.Any() ||
                               alarmCurrentExceeded.Any() ||
                               standbyThresholdExceeded.Any() ||
                               alarmThresholdExceeded.Any();

                // hasIssues is true exactly when at least one of the four lists is non-empty, that
                // is, when per-circuit failures were added above; the summary then comes last.
                if (hasIssues)
                {
                    // Limit and threshold breaches are counted separately, and a circuit in two
                    // lists counts twice, so these totals count breaches rather than circuits.
                    // Example: a standby list of 2 and an alarm list of 1 give totalExceeded 3.
                    int totalExceeded = standbyCurrentExceeded.Count + alarmCurrentExceeded.Count;
                    int totalExceededThreshold = standbyThresholdExceeded.Count + alarmThresholdExceeded.Count;
                    // The panel count covers every circuit loaded, not only the failing ones, and
                    // a null panel name counts as one distinct panel. Example: circuits on panels
                    // A, A and B give 2.
                    int panelCount = circuitsWithLimits.Select(c => c.PanelName).Distinct().Count();
                    var summaryParts = new List<string>();

                    // Each part is added only when its total is non-zero, so a run with threshold
                    // breaches alone yields a one-part summary.
                    if (totalExceeded > 0)
                    {
                        var totalStandby = standbyCurrentExceeded.Count;
                        var totalAlarm = alarmCurrentExceeded.Count;
                        summaryParts.Add($"{totalExceeded}{StringRes.kw(2035699975)}{totalStandby}{StringRes.kw(2035699922)}{totalAlarm}{StringRes.kw(2035699907)}");
                    }

                    if (totalExceededThreshold > 0)
                    {
                        var totalStandby = standbyThresholdExceeded.Count;
                        var totalAlarm = alarmThresholdExceeded.Count;
                        summaryParts.Add($"{totalExceededThreshold}{StringRes.kw(2035699917)}{totalStandby}{StringRes.kw(2035699922)}{totalAlarm}{StringRes.kw(2035699907)}");
                    }

                    // The parts are joined with a separator, and the panel count is appended once
                    // at the end.
                    var errorMessage = string.Join(StringRes.kw(2035693696), summaryParts) + $"{StringRes.kw(2035699862)}{panelCount}{StringRes.kw(2035699841)}";
                    // Any limit breach makes the summary High; threshold breaches alone keep it
                    // Medium. Example: totalExceeded 0 and totalExceededThreshold 2 give Medium.
                    var severity = totalExceeded > 0 ? ValidationSeverity.High : ValidationSeverity.Medium;
                    // The details carry both totals and the standby and alarm limit counts. The
                    // standby and alarm split of threshold breaches appears only in the message.
                    results.Add(ValidationResult.Fail(
                            $"{RuleId}{StringRes.kw(2035696148)}",
                            severity,
                            errorMessage
                        )
                        .WithDetail(StringRes.kw(2035699825), totalExceeded.ToString())
                        .WithDetail(StringRes.kw(2035699818), totalExceededThreshold.ToString())
                        .WithDetail(StringRes.kw(2035699807), standbyCurrentExceeded.Count.ToString())
                        .WithDetail(StringRes.kw(2035699766), alarmCurrentExceeded.Count.ToString())
                        .WithDetail(StringRes.kw(2035697846), StringRes.kw(2035701298))
                        .WithDetail(StringRes.kw(2035703225), StringRes.kw(2035699755))
                    );
                }
                else
                {
                    // Reached when circuits exist but none has a flag set; the pass message and
                    // its detail report how many circuits were checked.
                    var totalCircuits = circuitsWithLimits.Count;
                    results.Add(ValidationResult.Pass(RuleId,
                        $"{StringRes.kw(2035700678)}{totalCircuits}{StringRes.kw(2035700635)}")
                        .WithDetail(StringRes.kw(2035700586), totalCircuits.ToString())
                        .WithDetail(StringRes.kw(2035697846), StringRes.kw(2035701298)));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before the failure is added. Results gathered before the
                // exception stay in the list ahead of the critical failure.
                ErrorLogger.LogException(ex, StringRes.kw(2035700547), StringRes.kw(2035699707), StringRes.kw(2035700517), 275);
                // The critical failure uses the bare RuleId with no suffix. Its message appends
                // the exception's own text, and its details record the exception type name and
                // stack trace.
                results.Add(ValidationResult.Fail(
                        RuleId,
                        ValidationSeverity.Critical,
                        $"{StringRes.kw(2035700407)}{ex.Message}")
                    .WithDetail(StringRes.kw(2035703778), ex.GetType().Name)
                    .WithDetail(StringRes.kw(2035703762), ex.StackTrace));
            }

            // Reached after both a completed check and a caught exception, so an error inside the
            // try comes back to the caller as a Critical result rather than being thrown.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }
    }
}

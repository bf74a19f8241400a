/*
 * Checks each circuit's measured power against its configured watt limit and turns the findings
 * into validation results. The repository returns one row per limited circuit, carrying actual
 * watts, maximum watts, percentage used and a warning threshold percentage. Rows at or above 100%
 * become high-severity failures and rows between their threshold and 100% become medium-severity
 * failures, each group ordered by panel and then circuit. A summary failure follows when anything
 * was flagged; otherwise a single pass is added. Any exception during lookup or processing is
 * logged and reported as a critical failure result rather than thrown to the caller.
 */
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.DependencyInjection;

namespace BelveTix.DesignAssistant.Rules.Precheck;

public class WattLimitsExceededRule : IValidationRule
{
    private readonly ICircuitLimitRepository _circuitLimitRepository;

    /// <summary>
    /// The repository is optional so callers can supply their own; when it is omitted or null, it
    /// is fetched from the service locator at construction time.
    /// </summary>
    public WattLimitsExceededRule(
        ICircuitLimitRepository circuitLimitRepository = null)
    {
        _circuitLimitRepository = circuitLimitRepository ??
            ServiceLocator.GetRequiredService<ICircuitLimitRepository>();
    }

    /// <summary>
    /// Stripping "Rule" from the class name gives the id "CALC_WattLimitsExceeded", and the name
    /// below becomes "CALC WattLimitsExceeded".
    /// </summary>
    public string RuleId => $"CALC_{nameof(WattLimitsExceededRule).Replace("Rule", "")}";
    public string RuleName => $"CALC {nameof(WattLimitsExceededRule).Replace("Rule", "")}";
    public string Description => $"Identifies circuits that have exceeded their maximum power limits using thresholds from CircuitLimitSetting. Check {nameof(WattLimitsExceededRule)} Devxpress Reports in database for Failure report.";
    public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;
    public RuleCategory Category => RuleCategory.Electrical;
    /// <summary>
    /// Passed unchanged into every ValidationRuleResult.Create call this rule makes.
    /// </summary>
    public double Coefficient => 4;

    public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        var results = new List<ValidationResult>();

        try
        {
            // Get validation data on background thread to avoid UI blocking
            var watts = await Task.Run(() => _circuitLimitRepository.GetCircuitsWithWattLimits(context.WorkingDbModel));

            // An empty list returns at once with a single pass and no summary entry, so later
            // steps can assume at least one row.
            if (!watts.Any())
            {
                results.Add(ValidationResult.Pass(RuleId, "No circuits with limit settings found - nothing to validate"));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }

            // Separate exceeded (100%+) and warning (threshold-100%) circuits
            var exceededCircuits = watts.Where(w => w.PercentageUsed >= 100).ToList();
            // The two lists never overlap because warnings require less than 100%. With threshold
            // 80: 85% is a warning, 100% is only exceeded, and 79.9% is neither. A threshold of
            // 100 or more leaves the warning list empty.
            var warningCircuits = watts.Where(w => w.PercentageUsed >= w.ThresholdPercentage && w.PercentageUsed < 100).ToList();

            if (exceededCircuits.Any())
            {
                // Group exceeded circuits by panel
                var exceededByPanel = exceededCircuits
                    .GroupBy(c => c.PanelName)
                    .OrderBy(g => g.Key);

                // Panels are visited in key order and circuits by name within each panel, so the
                // output order stays stable between runs for the same data.
                foreach (var panelGroup in exceededByPanel)
                {
                    foreach (var exceededCircuit in panelGroup.OrderBy(c => c.CircuitName).ToList())
                    {
                        // Panel "P1" with circuit "C3" gives "P1 / C3"; a null or empty panel name
                        // leaves just "C3".
                        var circuitPath = string.IsNullOrEmpty(exceededCircuit.PanelName)
                            ? exceededCircuit.CircuitName
                            : $"{exceededCircuit.PanelName} / {exceededCircuit.CircuitName}";

                        var failureMessage = $"Circuit '{circuitPath}' has exceeded maximum circuit load limit. " +
                                           $"Currently: {exceededCircuit.ActualWatts:F1}W, Limit: {exceededCircuit.MaxWatts:F1}W ({exceededCircuit.PercentageUsed:F1}%). " +
                                           $"Load must be reduced in order to operate this circuit reliably.";

                        // The result id appends the circuit name, for example
                        // "CALC_WattLimitsExceeded_C3". Null names are written as empty strings in
                        // the details so that every detail has a value.
                        results.Add(ValidationResult.Fail(
                            $"{RuleId}_{exceededCircuit.CircuitName}",
                            ValidationSeverity.High,
                            failureMessage)
                            .WithDetail("Panel", exceededCircuit.PanelName ?? string.Empty)
                            .WithDetail("Circuit", exceededCircuit.CircuitName ?? string.Empty)
                            .WithDetail("Current Watts", $"{exceededCircuit.ActualWatts:F1}W")
                            .WithDetail("Limit Watts", $"{exceededCircuit.MaxWatts:F1}W")
                            .WithDetail("Percentage Used", $"{exceededCircuit.PercentageUsed:F1}%")
                            .WithDetail("Error Type", "CircuitLimitExceeded"));
                    }
                }
            }

            if (warningCircuits.Any())
            {
                // Group warning circuits by panel
                var warningByPanel = warningCircuits
                    .GroupBy(c => c.PanelName)
                    .OrderBy(g => g.Key);

                foreach (var panelGroup in warningByPanel)
                {
                    foreach (var warningCircuit in panelGroup.OrderBy(c => c.CircuitName).ToList())
                    {
                        var circuitPath = string.IsNullOrEmpty(warningCircuit.PanelName)
                            ? warningCircuit.CircuitName
                            : $"{warningCircuit.PanelName} / {warningCircuit.CircuitName}";

                        var warningMessage = $"Circuit '{circuitPath}' approaching maximum circuit load limit. " +
                                           $"Currently: {warningCircuit.ActualWatts:F1}W ({warningCircuit.PercentageUsed:F1}%), Limit: {warningCircuit.MaxWatts:F1}W. " +
                                           $"Threshold: {warningCircuit.ThresholdPercentage}%. Check other circuit limits if circuit limit overages.";

                        // Warnings reuse the same id pattern and error type as exceeded circuits.
                        // They are told apart only by Medium severity and the extra Threshold
                        // detail, which is printed without rounding.
                        results.Add(ValidationResult.Fail(
                            $"{RuleId}_{warningCircuit.CircuitName}",
                            ValidationSeverity.Medium,
                            warningMessage)
                            .WithDetail("Panel", warningCircuit.PanelName ?? string.Empty)
                            .WithDetail("Circuit", warningCircuit.CircuitName ?? string.Empty)
                            .WithDetail("Current Watts", $"{warningCircuit.ActualWatts:F1}W")
                            .WithDetail("Limit Watts", $"{warningCircuit.MaxWatts:F1}W")
                            .WithDetail("Threshold", $"{warningCircuit.ThresholdPercentage}%")
                            .WithDetail("Percentage Used", $"{warningCircuit.PercentageUsed:F1}%")
                            .WithDetail("Error Type", "CircuitLimitExceeded"));
                    }
                }
            }

            if (exceededCircuits.Any() || warningCircuits.Any())
            {
                var exceededCount = exceededCircuits.Count;
                var warningCount = warningCircuits.Count;
                // Distinct circuit names are counted here, so "C1" on panels A and B counts once,
                // whereas the pass branch below counts raw rows and would report two.
                var limitedCircuitCount = watts.Select(w => w.CircuitName).Distinct().Count();

                var issueTypes = new List<string>();

                if (exceededCount > 0) issueTypes.Add($"{exceededCount} exceeded 100%");
                if (warningCount > 0) issueTypes.Add($"{warningCount} approaching threshold");

                // With 2 exceeded, 1 warning and 10 distinct names, the message reads "2 exceeded
                // 100%, 1 approaching threshold out of 10 circuits with limits".
                var overallFailureMessage = string.Join(", ", issueTypes) + $" out of {limitedCircuitCount} circuits with limits";

                // The summary is Critical when any circuit is at or over 100%, and Medium when
                // only warnings exist.
                results.Add(ValidationResult.Fail(
                    $"{RuleId}_Summary",
                    exceededCount > 0 ? ValidationSeverity.Critical : ValidationSeverity.Medium,
                    overallFailureMessage)
                    .WithDetail("Critical Circuits", exceededCount.ToString())
                    .WithDetail("Warning Circuits", warningCount.ToString())
                    .WithDetail("Error Type", "CircuitLimitExceeded")
                    .WithDetail("Action Required", "Immediate attention required"));
            }
            else
            {
                var totalLimitedCircuits = watts.Count;
                results.Add(ValidationResult.Pass(RuleId, $"All {totalLimitedCircuits} circuits with limits are within their limits")
                    .WithDetail("Total Limited Circuits", totalLimitedCircuits.ToString())
                    .WithDetail("Error Type", "CircuitLimitExceeded"));
            }
        }
        catch (Exception ex)
        {
            // Results already added before the exception stay in the list, so the returned result
            // can hold partial circuit entries alongside this error entry.
            ErrorLogger.LogException(ex, nameof(ValidateAsync), nameof(WattLimitsExceededRule), "Error occurred");
            results.Add(ValidationResult.Fail(
                    RuleId,
                    ValidationSeverity.Critical,
                    $"Error accessing database: {ex.Message}")
                    .WithDetail("Exception Type", ex.GetType().Name)
                    .WithDetail("Stack Trace", ex.StackTrace));
        }

        // Every path except the empty early return reaches this point, including the exception
        // path, so callers always receive a result object.
        return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
    }
}

/*
 * Checks, for each panel the repository returns, whether any configured battery size covers the
 * panel's computed ampere-hour need. ValidateAsync fetches the panel list, calls Validate once per
 * panel, and then either keeps the per-panel results and adds a failing summary, or replaces them
 * with a single passing result. Validate loads the panel's battery source, parses its size list
 * with ParseBatteryList, and sums standby and alarm current from report data and circuit boosts.
 * It then picks the smallest listed size at or above the need. Dependencies come from the
 * constructor or, when omitted, from the service locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using SytaRa.Logging;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports;
using BelveTix.Reports.Circuit;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Interfaces;

namespace BelveTix.DesignAssistant.Rules.Precheck
{
    /// <summary>
    /// Detects panels whose battery capacity is too small for the panel's total
    /// standby and alarm current draw.
    ///
    /// The required capacity is computed as
    ///   (standby draw x StandbyHours + alarm draw x AlarmHours) x Deration x spare capacity
    /// over every component and circuit of the panel, and any panel whose largest
    /// configured battery is below that capacity is reported. A panel without a
    /// battery source is reported with severity High, a panel with an empty battery
    /// list with severity Medium.
    /// </summary>
    public class BatteryCapacityExceededRule : IValidationRule
    {
        private readonly IBatteryCalcRepository _repository;
        private readonly IBatteryCalcReport _batteryCalcReportService;
        private readonly ProjectCache _projectCache;
        /// <summary>
        /// Called once per panel inside Validate, so each panel reads the settings current at that
        /// moment. The default reads BatteryCalcProjectSettings.Instance on every call.
        /// </summary>
        private readonly Func<BatteryCalcProjectSettings> _settingsProvider;

        /// <summary>
        /// Every parameter is optional. The repository and report service fall back to
        /// ServiceLocator.GetRequiredService, while the project cache may stay null.
        /// </summary>
        public BatteryCapacityExceededRule(
            IBatteryCalcRepository? repository = null,
            IBatteryCalcReport? batteryCalcReportService = null,
            ProjectCache? projectCache = null,
            Func<BatteryCalcProjectSettings>? settingsProvider = null)
        {
            _repository = repository
                ?? ServiceLocator.GetRequiredService<IBatteryCalcRepository>();
            _batteryCalcReportService = batteryCalcReportService
                ?? ServiceLocator.GetRequiredService<IBatteryCalcReport>();
            // A null cache is allowed here. ValidateAsync then builds one per run from the working
            // database, and that cache is shared by all panels of the run.
            _projectCache = projectCache;
            _settingsProvider = settingsProvider ?? (() => BatteryCalcProjectSettings.Instance);
        }

        private static readonly string RULE_ID = FireCadkeys.RuleBatteryCapacityExceeded;
        private static readonly string DESCRIPTION = FireCadkeys.RuleBatteryCapacityExceededDesc;

        public string RuleId => RULE_ID;
        public string RuleName => FireCadkeys.RuleBatteryCapacityExceededTitle;
        public string Description => DESCRIPTION;
        public ValidationRuleType RuleType => ValidationRuleType.CalculationValidation;
        public RuleCategory Category => RuleCategory.Electrical;
        /// <summary>
        /// Passed unchanged into every ValidationRuleResult.Create call this rule makes, including
        /// the error path.
        /// </summary>
        public double Coefficient => 6.0;

        /// <summary>
        /// Returns a completed result for every outcome. Per-panel failures are caught inside
        /// Validate, and any other exception becomes one Critical entry in the catch below.
        /// </summary>
        public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            List<ValidationResult> results = new();

            try
            {
                var workingDb = context.WorkingDbModel;
                var projectCache = _projectCache
                    ?? ReportCacheHelper.GetOrCreateReportCache(workingDb);
                var panels = _repository.GetRequiredPanels(workingDb, projectCache);

                // With no panels to check, the rule returns a single Pass carrying an explanatory
                // note instead of an empty result list.
                if (panels.Count == 0)
                {
                    results.Add(ValidationResult.Pass(RuleId, FireCadkeys.RuleBatteryCapacityExceededNoPanels)
                        .WithDetail(FireCadkeys.RepairCheckNoteKey, FireCadkeys.BatteryCapacityExceededNoPanelsNote));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Panels are validated one after another in the order the repository returned
                // them. Each call adds exactly one result, so results.Count equals panels.Count
                // before the fold.
                foreach (var panel in panels)
                    results.Add(Validate(workingDb, panel, projectCache));

                // The first list of the tuple collects failing per-panel results and the second
                // collects passing ones. Deconstruction is by position, so failed takes the first
                // list and passed the second.
                var (failed, passed) = results
                    .Aggregate(
                        (missing: new List<ValidationResult>(), exceeded: new List<ValidationResult>()),
                        (acc, r) =>
                        {
                            // A per-panel exception inside Validate comes back as an invalid
                            // result, so it is counted here as failed just like an undersized
                            // battery.
                            if (r.IsValid)
                                acc.exceeded.Add(r);
                            else
                                acc.missing.Add(r);
                            return acc;
                        });
                // Whenever any panel failed, a summary result is appended. It is a Fail entry
                // with severity High.
                if (failed.Any())
                {
                    // The message parts are joined with a separator. For example, 2 failed and 1
                    // passed gives the literal two-panel text, then the separator, then the
                    // one-battery key text.
                    var summaryCondition = new List<string>();
                    if (failed.Any()) summaryCondition.Add(failed.Count == 1 ? FireCadkeys.BatteryCapacityExceededSummaryOnePanel : $"{failed.Count} سقف باتری به حد کافی نیاز زندگی نبوده است.");
                    if (passed.Any()) summaryCondition.Add(passed.Count == 1 ? FireCadkeys.BatteryCapacityExceededSummaryOneBattery : $"{passed.Count} سقف باتری به سقف باتری به نیاز برخورد نماید.");
                    var summaryConditionText = string.Join(FireCadkeys.BatteryCapacityExceededSummarySeparator, summaryCondition);

                    // This summary is added after the per-panel results, which stay in the list,
                    // so callers see each panel's entry plus one summary. Its ID is RuleId
                    // followed by the summary suffix, unlike the RuleId:handle IDs used per panel.
                    results.Add(ValidationResult.Fail(
                            $"{RuleId}{FireCadkeys.RuleCheckSummarySuffix}",
                            failed.Any() ? ValidationSeverity.High : ValidationSeverity.Medium,
                            summaryConditionText,
                            null)
                        .WithDetail(FireCadkeys.RepairCheckPanelsFailed, failed.Count.ToString())
                        .WithDetail(FireCadkeys.BatteryCalcCheckOptions, passed.Count.ToString())
                        .WithDetail(FireCadkeys.RepairCheckScopeKey, FireCadkeys.RepairCheckScopePanel)
                        .WithDetail(FireCadkeys.BatteryCalcStatus, failed.Any() ? FireCadkeys.RuleBatteryCapacityExceededActionNote5 : FireCadkeys.BatteryCapacityExceededSuccessNote));
                }
                else if (results.All(r => r.IsValid))
                {
                    // Clearing drops the per-panel Pass entries, so a fully passing run reports
                    // one result whose detail holds the number of panels checked.
                    results.Clear();
                    results.Add(ValidationResult.Pass(RuleId, $"محاسبات باتری برای {panels.Count} پنل انجام شد و ظرفیت باتری همه پنل‌ها کافی است")
                        .WithDetail(FireCadkeys.RepairCheckPanelsChecked, panels.Count.ToString())
                        .WithDetail(FireCadkeys.RepairCheckScopeKey, FireCadkeys.RepairCheckScopePanel));
                }

                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-panel try, such as fetching panels or
                // building the cache. Any results gathered before the throw are kept, and the
                // Critical entry is appended after them.
                ErrorLogger.LogException(ex, $"{RuleName} failed", nameof(ValidateAsync));
                results.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Critical,
                        $"{FireCadkeys.BatteryCapacityExceededExceptionPrefix}{ex.Message}",
                        null)
                    .WithDetail(FireCadkeys.RepairCheckErrorTypeKey, ex.GetType().Name)
                    .WithDetail(FireCadkeys.RepairCheckStackTraceKey, ex.StackTrace));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
        }

        /// <summary>
        /// Returns exactly one result for the panel, with the ID RuleId:handle. It never throws,
        /// because every exception is turned into a High-severity Fail.
        /// </summary>
        private ValidationResult Validate(
            WorkingDbModel workingDb,
            (Guid PanelId, string Handle, string Label) panel,
            ProjectCache projectCache)
        {
            try
            {
                // --- The panel's configured battery list.
                var sourceInfo = _repository.GetBatterySources(
                        workingDb, projectCache,
                        new List<PanelSelection>
                        {
                            new PanelSelection { DrawingId = panel.PanelId, EntityHandle = panel.Handle }
                        },
                        CancellationToken.None)
                    .FirstOrDefault();
                // FirstOrDefault yields null when the repository returns no source for this
                // single-panel selection, which ends the check before any current is summed.
                if (sourceInfo == null)
                {
                    return ValidationResult.Fail(RuleId + ":" + panel.Handle, ValidationSeverity.High,
                            $"{FireCadkeys.RuleBatteryCapacityExceededNoSourcePrefix}{panel.Label}'.",
                            null)
                        .WithDetail(FireCadkeys.RepairCheckPanelKey, panel.Label);
                }

                // Unparsable and zero entries are dropped by ParseBatteryList, so a list like
                // "abc,0" counts as empty and takes the Medium branch.
                var batteryList = ParseBatteryList(sourceInfo.AssemblyBatterySizeList);
                if (!batteryList.Any())
                {
                    return ValidationResult.Fail(RuleId + ":" + panel.Handle, ValidationSeverity.Medium,
                            $"{FireCadkeys.BatteryCapacityExceededPanelPrefix}{panel.Label}' {FireCadkeys.RuleBatteryCapacityExceededNoListSuffix}",
                            null)
                        .WithDetail(FireCadkeys.RepairCheckPanelKey, panel.Label)
                        .WithDetail(FireCadkeys.RepairCheckScopeKey, FireCadkeys.RepairCheckScopePanel)
                        .WithDetail(FireCadkeys.BatteryCalcStatus, FireCadkeys.RuleBatteryCapacityExceededNoListFix);
                }

                // --- The report data the calculator draws from.
                var queryOptions = new BatteryCalcQueryOptions
                {
                    SelectedPanels = new List<PanelSelection>
                    {
                        new PanelSelection { DrawingId = panel.PanelId, EntityHandle = panel.Handle }
                    },
                    IncludeChildCircuits = true,
                    IncludeComponentsWithNoCurrent = false,
                    IncludeCircuitsWithNoCurrent = false,
                };
                // The options request this one panel with its child circuits, and leave out
                // components and circuits that carry no current.
                var data = _batteryCalcReportService.GetBatteryCalcDataCore(
                    workingDb, sourceInfo, queryOptions, CancellationToken.None);

                var settings = _settingsProvider();
                var standbyHours = settings.StandbyHours;
                // Effective returns minutes, and dividing by 60.0 converts them to hours. For
                // example, 5 minutes gives about 0.0833 h.
                var alarmHours = BatteryAlarmTime.Effective(settings.AlarmMinutes, workingDb) / 60.0;
                var deratingFactor = (decimal)settings.DeratingFactor;

                decimal standbyCurrent = 0;
                decimal alarmCurrent = 0;
                // Each component contributes its per-unit current times its quantity. For example,
                // 10 detectors at 0.0001 A standby add 0.001 A.
                foreach (var component in data.Components)
                {
                    var quantity = component.Quantity;
                    standbyCurrent += quantity * component.StandbyCurrent;
                    alarmCurrent += quantity * component.AlarmCurrent;
                }

                foreach (var circuit in data.Circuits)
                {
                    // A power-limited circuit contributes its limited standby current and its
                    // current limit as alarm current, with null counting as 0. Its device groups
                    // are skipped, so they are not counted twice.
                    if (circuit.UsePowerLimitedCurrent)
                    {
                        standbyCurrent += circuit.PowerLimitedStandbyCurrent ?? 0;
                        alarmCurrent += circuit.CurrentLimit ?? 0;
                        continue;
                    }

                    foreach (var deviceGroup in circuit.DeviceGroups)
                    {
                        var quantity = deviceGroup.Quantity;
                        standbyCurrent += quantity * deviceGroup.StandbyCurrent;
                        alarmCurrent += quantity * deviceGroup.AlarmCurrent;
                    }
                }

                // Circuit boosts add their extra standby and alarm current.
                foreach (var boost in BatteryBoost.Compute(data.Circuits))
                {
                    // BatteryBoost.Compute receives every circuit, including the power-limited
                    // ones skipped in the device-group loop.
                    standbyCurrent += boost.ExtraStandbyCurrent;
                    alarmCurrent += boost.ExtraAlarmCurrent;
                }

                // Despite its name, this holds standby plus alarm ampere-hours before derating.
                // For example, 0.5 A × 24 h + 2 A × 0.0833 h ≈ 12.17 Ah.
                var standbyCapacity = standbyCurrent * (decimal)standbyHours + alarmCurrent * (decimal)alarmHours;
                // Continuing the example, a derating factor of 1.25 gives ≈ 15.21 Ah, and a spare
                // multiplier of 1.2 would raise that to ≈ 18.25 Ah.
                var baseCapacity = standbyCapacity * deratingFactor * BatterySpareCapacity.DecimalMultiplier(settings.SpareCapacityPercent);

                // Sorting first makes FirstOrDefault return the smallest adequate size. With sizes
                // 7, 12, 18 and 26 and a need of 18.25 Ah, the result is 26.
                var recommendedBattery = batteryList
                    .OrderBy(size => size)
                    .FirstOrDefault(size => size >= (double)baseCapacity);
                // The list is non-empty here because of the earlier check, so Max returns a value
                // rather than throwing.
                var largestBattery = batteryList.Max();

                // ParseBatteryList removes zeros, so the default of 0 from FirstOrDefault can only
                // mean no listed size reaches the need.
                if (recommendedBattery == 0)
                {
                    var baseFailureDescription = RuleId + ":" + panel.Handle;
                    var baseFailureCode = ValidationSeverity.High;
                    // The message states the required capacity and the largest available size,
                    // both formatted with the same capacity format key.
                    var baseFailureDescriptionText = $"{FireCadkeys.BatteryCapacityExceededPanelPrefix}{panel.Label}{FireCadkeys.BatteryCapacityExceededActionNote2}{baseCapacity.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat)}{FireCadkeys.BatteryCapacityExceededActionNote3}{FireCadkeys.BatteryCapacityExceededActionNote4}{largestBattery.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat)}{FireCadkeys.BatteryCapacityExceededLargestSuffix}{FireCadkeys.BatteryCapacityExceededActionNote}";
                    return ValidationResult.Fail(baseFailureDescription, baseFailureCode, baseFailureDescriptionText, null)
                        .WithDetail(FireCadkeys.RepairCheckPanelKey, panel.Label)
                        .WithDetail(FireCadkeys.BatteryCalcCapacityBase, $"{baseCapacity.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat)}{FireCadkeys.BatteryCalcCapacityUnit}")
                        .WithDetail(FireCadkeys.BatteryCalcCapacityLargest, $"{largestBattery.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat)}{FireCadkeys.BatteryCalcCapacityUnit}")
                        .WithDetail(FireCadkeys.BatteryCalcPanelList, string.Join(FireCadkeys.BatteryCapacitySizeSeparator, batteryList.Select(size => size.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat))))
                        .WithDetail(FireCadkeys.BatteryCalcCurrentStandby, $"{standbyCurrent.ToString(FireCadkeys.BatteryCapacityExceededCurrentFormat)}A")
                        .WithDetail(FireCadkeys.BatteryCalcCurrentAlarm, $"{alarmCurrent.ToString(FireCadkeys.BatteryCapacityExceededCurrentFormat)}A")
                        .WithDetail(FireCadkeys.RepairCheckScopeKey, FireCadkeys.RepairCheckScopePanel)
                        .WithDetail(FireCadkeys.BatteryCalcStatus, FireCadkeys.RuleBatteryCapacityExceededActionNote5);
                }
                else
                {
                    // The pass message and details report the smallest adequate size alongside the
                    // required capacity, the full size list and both summed currents.
                    return ValidationResult.Pass(RuleId + ":" + panel.Handle,
                            $"{FireCadkeys.BatteryCapacityExceededPanelPrefix}{panel.Label}{FireCadkeys.BatteryCapacityExceededSuccessPrefix}" +
                            $"{FireCadkeys.BatteryCapacityExceededRecommendedPrefix}{recommendedBattery.ToString(FireCadkeys.BatteryCapacityExceededBatteryFormat)}" +
                            $"{FireCadkeys.BatteryCapacityExceededRequiredPrefix}{baseCapacity.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat)}{FireCadkeys.BatteryCapacityExceededSuccessSuffix}")
                        .WithDetail(FireCadkeys.RepairCheckPanelKey, panel.Label)
                        .WithDetail(FireCadkeys.BatteryCalcCapacityBase, $"{baseCapacity.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat)}{FireCadkeys.BatteryCalcCapacityUnit}")
                        .WithDetail(FireCadkeys.BatteryCalcRecommendedBattery, $"{recommendedBattery.ToString(FireCadkeys.BatteryCapacityExceededBatteryFormat)}{FireCadkeys.BatteryCalcCapacityUnit}")
                        .WithDetail(FireCadkeys.BatteryCalcPanelList, string.Join(FireCadkeys.BatteryCapacitySizeSeparator, batteryList.Select(size => size.ToString(FireCadkeys.BatteryCapacityExceededCapacityFormat))))
                        .WithDetail(FireCadkeys.BatteryCalcCurrentStandby, $"{standbyCurrent.ToString(FireCadkeys.BatteryCapacityExceededCurrentFormat)}A")
                        .WithDetail(FireCadkeys.BatteryCalcCurrentAlarm, $"{alarmCurrent.ToString(FireCadkeys.BatteryCapacityExceededCurrentFormat)}A")
                        .WithDetail(FireCadkeys.RepairCheckScopeKey, FireCadkeys.RepairCheckScopePanel);
                }

            }
            catch (Exception ex)
            {
                // Catching here keeps one panel's error from stopping the loop in ValidateAsync.
                // The other panels are still checked.
                ErrorLogger.LogException(ex, $"BatteryCapacityExceededRule: validation failed for panel {panel.Label}", nameof(Validate));
                return ValidationResult.Fail(RuleId + ":" + panel.Handle, ValidationSeverity.High,
                        $"{FireCadkeys.BatteryCapacityExceededPanelErrorPrefix}{panel.Label}{FireCadkeys.BatteryCapacityExceededPanelErrorSeparator}{ex.Message}",
                        null)
                    .WithDetail(FireCadkeys.RepairCheckPanelKey, panel.Label)
                    .WithDetail(FireCadkeys.RepairCheckErrorTypeKey, ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns an empty list for null or empty input. Otherwise it splits on commas and trims
        /// each part, parsing with the current culture.
        /// </summary>
        private List<double> ParseBatteryList(string? commaSeparatedBatteryList)
        {
            if (string.IsNullOrEmpty(commaSeparatedBatteryList))
                return new List<double>();
            // Entries that fail to parse become 0 and are then removed together with literal
            // zeros, while the order and any duplicates are kept. For example, "7, 12,x,0,12"
            // gives 7, 12, 12.
            return commaSeparatedBatteryList.Split(',')
                .Select(p => double.TryParse(p.Trim(), out var result) ? result : 0)
                .Where(size => size != 0)
                .ToList();
        }
    }
}

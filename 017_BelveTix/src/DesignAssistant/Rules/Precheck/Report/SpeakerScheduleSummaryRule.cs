/*
 * Checks whether the Speaker Schedule Summary report table in an AutoCAD drawing still matches the
 * current circuit data. ValidateAsync loads the working database, asks the repository which
 * circuit sources need decibel loss reports, finds the summary report table and reads its stored
 * fingerprint. ValidateReportFingerprintStateExists rebuilds a fingerprint for each circuit using
 * the stored query options, combines them into one expected value and compares it with the stored
 * hash. GetDetailedError adds a circuit-count explanation only when the comparison fails. Every
 * path, including thrown exceptions, yields one ValidationResult wrapped in a
 * ValidationRuleResult.
 */
using jalnenex.workingdb;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DependencyInjection;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Rules.Helper;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// Speaker Schedule Summary Report validation
    /// Validates that:
    /// - All circuits requiring decibel loss reports generated Speaker Schedule Summary Report
    /// - Speaker Schedule Summary Report fingerprint accurately reflects drawing state (aggregate of all circuit fingerprints)
    /// </summary>
    public class SpeakerScheduleSummaryRule : ReportValidationRule
    {
        /// <summary>
        /// Repository used for three things: finding circuits that need reports, querying speaker
        /// devices per circuit and reading per-circuit calculation data.
        /// </summary>
        private readonly IDecibelLossReportRepository _reportRepository;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public SpeakerScheduleSummaryRule(IDrawingFingerprintService reportFingerprintService = null, IDecibelLossReportRepository repository = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            // When no repository is passed in, the constructor fetches one from the service
            // locator, so the parameterless form only works once that service is registered.
            _reportRepository = repository ?? ServiceLocator.GetRequiredService<IDecibelLossReportRepository>();
        }

        /// <summary>
        /// RuleId, RuleName and Description are looked up through KeyCacheHelper on every access;
        /// RuleName is also the label for every result and log entry this rule produces.
        /// </summary>
        public override string RuleId => KeyCacheHelper._cmn(2035724236);
        public override string RuleName => KeyCacheHelper._cmn(2035724181);
        public override string Description => KeyCacheHelper._cmn(2035724159);
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        /// <summary>
        /// Severity is used for the not-found and mismatch failures; the failures for exceptions
        /// and bad query options pass ValidationSeverity.High directly.
        /// </summary>
        public override ValidationSeverity Severity => ValidationSeverity.High;
        /// <summary>
        /// ReportType selects which report tables FindReportTablesByType returns in step 2.
        /// </summary>
        protected override ReportType ReportType => ReportType.SpeakerScheduleSummary;

        public override RuleCategory Category => RuleCategory.Report;

        /// <summary>
        /// Checks run in a fixed order and each stops at the first deciding condition: no circuits
        /// means pass, no report table or an unusable fingerprint means fail, and only then is the
        /// fingerprint recomputed and compared.
        /// </summary>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Each exit path adds exactly one result to this list before wrapping it.
            List<ValidationResult> results = new List<ValidationResult>();

            try
            {
                Database db = context.Database;
                Transaction transaction = context.Transaction;
                WorkingDbModel workingDbModel = context.WorkingDbModel;

                // A null WorkingDbModel skips loading and is handed unchanged to the repository
                // and to the fingerprint check.
                if (workingDbModel != null)
                {
                    // Load entities into EF context to ensure Count property works correctly
                    workingDbModel.Circuits.Load();
                    workingDbModel.CircuitDevices.Load();
                    workingDbModel.AssemblyConfigurations.Load();
                    workingDbModel.DeviceTables.Load();
                    workingDbModel.CircuitLimits.Load();
                }

                // Step 1: Get all circuits requiring reports
                List<CircuitSource> circuitsRequiringReports =
                    _reportRepository.GetCircuitsRequiringDecibelLossReports(workingDbModel, context.CancellationToken);

                // Having no circuits that need decibel loss reports counts as a pass, because the
                // drawing then needs no summary report.
                if (circuitsRequiringReports.Count == 0)
                {
                    results.Add(ValidationResult.Pass(RuleName, KeyCacheHelper._cmn(2035714193))
                        .WithDetail(KeyCacheHelper._cmn(2035715391),
                            KeyCacheHelper._cmn(2035699443))
                        .WithDetail(KeyCacheHelper._cmn(2035708298),
                            KeyCacheHelper._cmn(2035699225)));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category,
                        Coefficient, results);
                }

                // Step 2: Try to find Speaker Schedule Summary Report fingerprint
                List<ObjectId> summaryReportIds =
                    ReportFingerprintService.FindReportTablesByType(db, transaction, ReportType);

                // Circuits need reports but the drawing has no summary table, so the rule fails
                // and puts the number of circuit sources in the message and details.
                if (summaryReportIds == null || summaryReportIds.Count == 0)
                {
                    results.Add(ValidationResult.Fail(RuleName, Severity,
                            KeyCacheHelper._cmn(2035723537) +
                                                      $"{circuitsRequiringReports.Count}" +
                                                      KeyCacheHelper._cmn(2035714057),
                            null)
                        .WithDetail(KeyCacheHelper._cmn(2035715071),
                            circuitsRequiringReports
                                .Count.ToString())
                        .WithDetail(KeyCacheHelper._cmn(2035710204),
                            KeyCacheHelper._cmn(2035710160))
                        .WithDetail(KeyCacheHelper._cmn(2035697846),
                            KeyCacheHelper._cmn(2035715143))
                        .WithDetail(KeyCacheHelper._cmn(2035708227),
                            KeyCacheHelper._cmn(2035699225)));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category,
                        Coefficient, results);
                }

                // Only the first matching table is checked; any further summary tables in the
                // drawing are ignored.
                ReportFingerprintInfo fingerprint =
                    ReportFingerprintService.GetReportFingerprint(db, transaction, summaryReportIds[0]);

                // A missing fingerprint, or one whose ReportType does not start with the expected
                // prefix, cannot be compared, so the rule fails here without recalculating
                // anything.
                if (fingerprint == null || !fingerprint.ReportType.StartsWith(
                        KeyCacheHelper._cmn(2035723443)))
                {
                    results.Add(ValidationResult.Fail(RuleName, Severity,
                            KeyCacheHelper._cmn(2035723436), null)
                        .WithDetail(KeyCacheHelper._cmn(2035710204),
                            KeyCacheHelper._cmn(2035714925)));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category,
                        Coefficient, results);
                }

                ValidationResult fingerprintValidation =
                    ValidateReportFingerprintStateExists(workingDbModel, fingerprint, circuitsRequiringReports,
                        context.CancellationToken);
                // The comparison result, pass or fail, is the single result in this path.
                results.Add(fingerprintValidation);

                // Ensure the returned ValidationRuleResult reflects all collected results
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category,
                    Coefficient, results);
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and then turned into a High-severity failure
                // carrying the exception message, so callers get a rule result instead of an
                // exception.
                ErrorLogger.LogException(ex, RuleName + KeyCacheHelper._cmn(2035698691),
                    KeyCacheHelper._cmn(2035699707),
                    KeyCacheHelper._cmn(2035723322), 105);
                results.Add(ValidationResult.Fail(RuleName, ValidationSeverity.High,
                    KeyCacheHelper._cmn(2035699576) + RuleName.ToLower() + KeyCacheHelper._cmn(2035679540) +
                    ex.Message, null));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category,
                    Coefficient, results);
            }
        }

        /// <summary>
        /// Validates that the Speaker Schedule Summary Report fingerprint exists and is valid
        /// Calculates expected fingerprint from current state and compares with stored fingerprint
        /// </summary>
        private ValidationResult ValidateReportFingerprintStateExists(WorkingDbModel workingDb,
            ReportFingerprintInfo storedFingerprint, List<CircuitSource> circuitsRequiringReports,
            CancellationToken cancellationToken)
        {
            // This outer try catches errors that occur outside the per-circuit loop, such as in
            // building the summary fingerprint or the result details.
            try
            {
                // Step 1: Deserialize query options from stored fingerprint
                SpeakerScheduleQueryOptions queryOptions;
                // Recomputing needs the query options that were stored with the report; without
                // them the hash cannot be rebuilt, so an empty or missing options string fails at
                // once.
                if (!string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
                {
                    try
                    {
                        // JSON that parses to null is turned into an exception so that it ends in
                        // the same failure as malformed JSON.
                        queryOptions =
                            JsonSerializer.Deserialize<SpeakerScheduleQueryOptions>(
                                storedFingerprint.QueryOptionsJson)
                            ?? throw new InvalidOperationException(KeyCacheHelper._cmn(2035710616));
                    }
                    catch (Exception)
                    {
                        return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                            KeyCacheHelper._cmn(2035724035),
                            null);
                    }
                }
                else
                {
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        KeyCacheHelper._cmn(2035723936),
                        null);
                }

                // Step 2: Calculate individual fingerprints for each circuit and aggregate
                List<int> circuitFingerprints = new List<int>();
                // Counts individual circuits, not sources. For example, two sources with three
                // circuits each, one of which throws, give five fingerprints and validCircuitCount
                // 5, while circuitsRequiringReports.Count stays 2.
                int validCircuitCount = 0;
                // The fingerprint list is filled in source order, then circuit order within each
                // source.
                foreach (CircuitSource source in circuitsRequiringReports)
                {
                    foreach (CircuitReportData circuit in source.Circuits)
                    {
                        // A circuit whose query or calculation throws is left out of both the
                        // fingerprint list and validCircuitCount, so it changes the expected hash
                        // instead of stopping the rule.
                        try
                        {
                            // Query devices for this circuit
                            List<SpeakerScheduleDevice> devices =
                                _reportRepository.GetHierarchicalSpeakerScheduleDevices(workingDb,
                                    circuit.CircuitId, queryOptions, cancellationToken);
                            CircuitCalculationData calculationData =
                                _reportRepository.GetSpeakerScheduleCalculationData(workingDb, circuit.CircuitId,
                                    cancellationToken);
                            // Each circuit's hash depends on its device list, its calculation data
                            // and the deserialized query options, so a change in any of them
                            // changes the expected value.
                            int circuitFingerprint =
                                ReportFingerprintService.CalculateSpeakerScheduleFingerprint(devices,
                                    calculationData, queryOptions);
                            circuitFingerprints.Add(circuitFingerprint);
                            validCircuitCount++;
                        }
                        catch (Exception)
                        {
                            // Continue with other circuits
                        }
                    }
                }

                // Still computed when every circuit failed and the list is empty; the comparison
                // below then decides the result.
                int expectedFingerprint =
                    ReportFingerprintService
                        .CalculateSpeakerScheduleSummaryFingerprint(circuitFingerprints);

                // Step 3: Compare stored fingerprint with calculated fingerprint
                bool fingerPrintMatches = storedFingerprint.WorksheetHashCode == expectedFingerprint;

                // A pass reports the source count, the count of circuits actually fingerprinted,
                // when the report was generated and how old it is.
                if (fingerPrintMatches)
                {
                    // Age is UtcNow minus GeneratedAt in fractional days; a report generated 36
                    // hours earlier gives TotalDays 1.5.
                    TimeSpan ageTimeSpan = DateTime.UtcNow - storedFingerprint.GeneratedAt;
                    double ageWorkingDb = ageTimeSpan.TotalDays;
                    return ValidationResult.Pass(RuleName,
                            KeyCacheHelper._cmn(2035723835) +
                                               $"{circuitsRequiringReports.Count}" +
                                               KeyCacheHelper._cmn(2035713318) +
                                               $"{validCircuitCount}" +
                                               KeyCacheHelper._cmn(2035713301))
                        .WithDetail(KeyCacheHelper._cmn(2035715071), circuitsRequiringReports.Count.ToString())
                        .WithDetail(KeyCacheHelper._cmn(2035713289), validCircuitCount.ToString())
                        .WithDetail(KeyCacheHelper._cmn(2035698113), KeyCacheHelper._cmn(2035698110))
                        .WithDetail(KeyCacheHelper._cmn(2035699346), storedFingerprint.GeneratedAt.ToString(KeyCacheHelper._cmn(2035699333)))
                        .WithDetail(KeyCacheHelper._cmn(2035699296), ageWorkingDb.ToString(KeyCacheHelper._cmn(2035699281)) + KeyCacheHelper._cmn(2035699294));
                }

                TimeSpan mismatchAgeTimeSpan = DateTime.UtcNow - storedFingerprint.GeneratedAt;
                double ageDays = mismatchAgeTimeSpan.TotalDays;
                // The explanation is built only on mismatch, and both the stored and expected hash
                // values go into the details so the difference can be inspected.
                string detailedError = GetDetailedError(circuitsRequiringReports, storedFingerprint, validCircuitCount);
                return ValidationResult.Fail(RuleName, Severity,
                        KeyCacheHelper._cmn(2035723789) + detailedError + KeyCacheHelper._cmn(2035714401), null)
                    .WithDetail(KeyCacheHelper._cmn(2035715071), circuitsRequiringReports.Count.ToString())
                    .WithDetail(KeyCacheHelper._cmn(2035713289), validCircuitCount.ToString())
                    .WithDetail(KeyCacheHelper._cmn(2035699346), storedFingerprint.GeneratedAt.ToString(KeyCacheHelper._cmn(2035699333)))
                    .WithDetail(KeyCacheHelper._cmn(2035699296), ageDays.ToString(KeyCacheHelper._cmn(2035699281)) + KeyCacheHelper._cmn(2035699294))
                    .WithDetail(KeyCacheHelper._cmn(2035699274), storedFingerprint.WorksheetHashCode.ToString())
                    .WithDetail(KeyCacheHelper._cmn(2035699235), expectedFingerprint.ToString())
                    .WithDetail(KeyCacheHelper._cmn(2035697846), KeyCacheHelper._cmn(2035715143))
                    .WithDetail(KeyCacheHelper._cmn(2035708258), KeyCacheHelper._cmn(2035699225));
            }
            catch (Exception ex)
            {
                // Logged and returned as a High-severity failure so that ValidateAsync still adds
                // one result for this step.
                ErrorLogger.LogException(ex, KeyCacheHelper._cmn(2035722692),
                    KeyCacheHelper._cmn(2035713159),
                    KeyCacheHelper._cmn(2035723322), 215);
                return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                    KeyCacheHelper._cmn(2035722655) +
                    ex.Message,
                    null);
            }
        }

        /// <summary>
        /// Builds an explanation of the mismatch from the circuit counts; when the counts agree or
        /// cannot be checked, it returns a fixed fallback text.
        /// </summary>
        private string GetDetailedError(List<CircuitSource> circuitsRequiringReports, ReportFingerprintInfo fingerprint,
            int validCircuitCount)
        {
            List<string> errors = new List<string>();
            try
            {
                // Check circuit count
                int fingerprintCircuitCount = fingerprint.CircuitIds?.Count ?? 0;
                // Runs only when the stored fingerprint lists circuit IDs. For example, five
                // stored IDs and validCircuitCount 4 add a message, while a null or empty
                // CircuitIds list skips the check.
                if (fingerprintCircuitCount > 0 && validCircuitCount != fingerprintCircuitCount)
                {
                    errors.Add(KeyCacheHelper._cmn(2035713076) + $"{fingerprintCircuitCount}" +
                               KeyCacheHelper._cmn(2035714296) +
                               $"{validCircuitCount}");
                }

                // Messages are joined with a separator and given a suffix; with no messages the
                // fallback text is returned.
                return errors.Any() ? string.Join(KeyCacheHelper._cmn(2035696175),
                    errors) + KeyCacheHelper._cmn(2035681961) : KeyCacheHelper._cmn(2035714279);
            }
            catch (Exception)
            {
                // An exception while building the explanation returns the same fallback text as
                // the no-message case, so the mismatch result is still produced.
                return KeyCacheHelper._cmn(2035714279);
            }
        }

        // This rule overrides ValidateAsync itself, so the base class fingerprint hooks are never
        // reached.
        protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint) =>
            throw new NotSupportedException("SpeakerScheduleSummaryRule uses custom implementation");

        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb) =>
            throw new NotSupportedException("SpeakerScheduleSummaryRule uses custom implementation");
    }
}

/*
 * Checks whether the drawing's decibel loss summary report table still matches the circuit data in
 * the working database. ValidateAsync preloads several working database tables, asks the
 * repository which circuits need the report, takes the first report table of this type and reads
 * its stored fingerprint. ValidateDecibelLossSummaryCurrency then rebuilds one fingerprint per
 * circuit from the query options saved in that fingerprint, folds them into a summary hash and
 * compares it with the stored worksheet hash. Every outcome, including exceptions, becomes a
 * ValidationResult wrapped in a ValidationRuleResult, and the two base-class hooks at the end
 * throw NotSupportedException.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant;
using BelveTix.Reports;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.DecibelLoss;
using BelveTix.Reports.Models;
using SytaRa.Logging;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.EntityCache.Core;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report;

public class DecibelLossSummaryRule : ReportValidationRule
{
    // Cached decibel loss repository from universal service provider for performance
    private readonly IDecibelLossReportRepository _decibelLossRepository = ServiceLocator.GetRequiredService<IDecibelLossReportRepository>();
    /// <summary>
    /// Set only by the constructor; when it is null each run falls back to ReportCacheHelper for the
    /// cache.
    /// </summary>
    private readonly ProjectCache? _projectCache;

    /// <summary>
    /// Null arguments are resolved through the service locator.
    /// </summary>
    public DecibelLossSummaryRule(IDrawingFingerprintService reportFingerprintService = null, IDecibelLossReportRepository repository = null, ProjectCache? projectCache = null)
        : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
    {
        // The field initializer has already resolved a repository from the service locator before
        // this runs, so an injected repository replaces that instance rather than preventing the
        // lookup.
        _decibelLossRepository = repository ?? _decibelLossRepository;
        _projectCache = projectCache;
    }

    #region Rule Metadata

    public override string RuleId => "1221321423";

    public override string RuleName => "Decibel Loss Summary Validation";

    public override string Description => "Validates that decibel loss summary reports are current and aligned with circuit configurations.";

    public override ValidationRuleType RuleType => ValidationRuleType.Report;

    public override ValidationSeverity Severity => ValidationSeverity.High;

    /// <summary>
    /// This value is what ValidateAsync passes to FindReportTablesByType to locate the report table
    /// in the drawing.
    /// </summary>
    protected override ReportType ReportType => ReportType.DecibelLossSummary;

    public override RuleCategory Category => RuleCategory.Report;

    #endregion

    #region Validation Implementation

    /// <summary>
    /// Validates decibel loss summary report currency with intelligent fingerprinting
    /// </summary>
    public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        // Only one result is added on any path, so the returned ValidationRuleResult always
        // carries a single entry.
        var results = new List<ValidationResult>();

        try
        {
            var database = context.Database;
            var transaction = context.Transaction;
            var workingDb = context.WorkingDbModel;
            
            // Get all circuits with decibel loss enabled
            if (workingDb != null)
            {
                // Preload necessary data to avoid lazy loading issues with disposed context
                workingDb.Circuits.Load();
                // These tables are loaded into the context up front so that later repository and
                // cache reads find the entities already tracked; when WorkingDbModel is null the
                // loading is skipped and the null model is passed on as is.
                workingDb.CircuitDevices.Load();
                workingDb.AssemblyConfigurations.Load();
                workingDb.DeviceTables.Load();
                workingDb.CircuitLimits.Load();
            }
            
            // Returns a list of CircuitSource entries; each entry can hold several circuits, which
            // the currency check iterates separately.
            var circuitsWithDecibelLoss = _decibelLossRepository.GetCircuitsRequiringDecibelLossReports(workingDb, context.CancellationToken);

            // With no circuits needing the report the rule passes even if no report table exists
            // in the drawing.
            if (circuitsWithDecibelLoss.Count == 0)
            {
                results.Add(ValidationResult.Pass(RuleName, "No circuits with decibel loss enabled.")
                    .WithDetail("Status", "No decibel loss requirements")
                    .WithDetail("IsCompliant", "true"));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }

            // Find existing decibel loss summary report
            var existingReports = ReportFingerprintService.FindReportTablesByType(database, transaction, ReportType);

            // A null or empty table list both count as a missing report, and the failure names how
            // many circuit sources require it.
            if (existingReports == null || existingReports.Count == 0)
            {
                results.Add(ValidationResult.Fail(RuleName, Severity,
                    $"Decibel loss summary report is required - {circuitsWithDecibelLoss.Count} circuits have decibel loss enabled but no summary report was found.")
                    .WithDetail("CircuitCount", circuitsWithDecibelLoss.Count.ToString())
                    .WithDetail("ReportFound", "false")
                    .WithDetail("IsCompliant", "false")
                    .WithDetail("RecommendedAction", "Generate decibel loss summary report"));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }

            // Only the first table found is checked; any further tables of the same type are
            // ignored.
            var reportHandle = existingReports[0];
            var reportHandleString = "";
            // If reading the handle throws, the text "NULL_HANDLE" is used instead so the currency
            // check can still run.
            try { reportHandleString = reportHandle.Handle.ToString(); } catch { reportHandleString = "NULL_HANDLE"; }
            var storedFingerprint = ReportFingerprintService.GetReportFingerprint(database, transaction, reportHandle);
            
            // Any stored type string that begins with "DecibelLossSummary" is accepted; a missing
            // fingerprint or any other type ends the run as an invalid report.
            if (storedFingerprint == null || !storedFingerprint.ReportType.StartsWith("DecibelLossSummary"))
            {
                results.Add(ValidationResult.Fail(RuleName, Severity, "Decibel loss summary report is invalid or corrupted.", null)
                    .WithDetail("ValidationStatus", "INVALID_REPORT"));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }

            // Validate decibel loss summary report currency
            var decibelResult = ValidateDecibelLossSummaryCurrency(workingDb, circuitsWithDecibelLoss, storedFingerprint, reportHandleString, context.CancellationToken);
            results.Add(decibelResult);
        }
        catch (Exception ex)
        {
            // Any exception from loading, lookup or fingerprint reading is logged and turned into
            // a High-severity failure carrying the exception message, so the rule never throws to
            // its caller.
            ErrorLogger.LogException(ex, $"{RuleName} execution failed");
            results.Add(ValidationResult.Fail(RuleName, ValidationSeverity.High, "Validation failed for " + RuleName.ToLower() + ": " + ex.Message, null));
        }

        return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
    }

    /// <summary>
    /// Builds the change description for an out-of-date decibel loss summary report.
    /// </summary>
    private string GetActualMissingReportCount(List<CircuitSource> circuitsWithDecibelLoss, ReportFingerprintInfo storedFingerprint, int processedCircuitCount)
    {
        // Compares the circuit count stored in the fingerprint with the number of circuits
        // processed in the current run; the comparison only applies when the stored fingerprint
        // lists at least one circuit id.
        List<string> changeDetails = new();
        try
        {   
            // Compare circuit count
            var storedCircuitCount = storedFingerprint.CircuitIds?.Count ?? 0;

            // Example: a fingerprint listing 5 circuit ids against 4 processed circuits gives "5 →
            // 4"; with no stored ids the count is treated as 0 and no comparison is made.
            if (storedCircuitCount > 0 && processedCircuitCount != storedCircuitCount)
            {
                changeDetails.Add($"📊 Circuit count changed: {storedCircuitCount} → {processedCircuitCount}");
            }

            string result = "DETECTED MISSING FINGERPRINT";
            
            return result;
        }
        catch (Exception)
        {
            return "DETECTED MISSING FINGERPRINT";
        }
    }


    /// <summary>
    /// Recomputes the summary fingerprint with the same query options that were saved when the
    /// report was generated, so differences come from data changes rather than from different query
    /// settings.
    /// </summary>
    private ValidationResult ValidateDecibelLossSummaryCurrency(WorkingDbModel workingDb, List<CircuitSource> currentCircuits, ReportFingerprintInfo storedFingerprint, string reportHandle, CancellationToken cancellationToken)
    {
        try
        {
            // Parse stored query options from fingerprint
            DecibelLossQueryOptions queryOptions;
            // Missing or unreadable query options fail immediately, before any per-circuit work is
            // done.
            if (!string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
            {
                try
                {
                    // A JSON literal null deserializes to null; throwing here routes it to the
                    // same invalid-options failure as malformed JSON.
                    queryOptions = JsonSerializer.Deserialize<DecibelLossQueryOptions>(storedFingerprint.QueryOptionsJson) 
                        ?? throw new InvalidOperationException("Query options deserialization returned null");
                }
                catch (Exception)
                {
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High, 
                        "Decibel loss summary report fingerprint contains invalid query options.", null);
                }
            }
            else
            {
                return ValidationResult.Fail(RuleName, ValidationSeverity.High, 
                    "Decibel loss summary report fingerprint is missing query options.", null);
            }

            // Calculate current fingerprint using consistent query options and same cache instance
            var currentDecibelLossFingerprints = new List<int>();
            // Counts individual circuits whose fingerprint was computed, while
            // currentCircuits.Count counts sources; two sources with three circuits each report
            // CircuitCount 2 and up to 6 processed.
            var successfulCircuits = 0;
            
            // Use same cached instance as worksheet calculation to avoid recalculation
            var sharedCache = _projectCache ?? ReportCacheHelper.GetOrCreateReportCache(workingDb);
            
            // Use the same approach as the worksheet: database-only, no live connections
            foreach (var circuitSource in currentCircuits)
            {
                foreach (var circuit in circuitSource.Circuits)
                {
                    try
                    {
                        // Get circuit connection count (same as worksheet)
                        var circuitSummary = sharedCache.CircuitSummary.GetCircuitSummary(circuit.CircuitId);
                        var apiConnectionCount = circuitSummary?.ConnectionCount ?? 0;
                        
                        // Read aggregated device data from database (same as worksheet)
                        var deviceMetrics = _decibelLossRepository.GetAggregatedDeviceData(workingDb, new List<Guid> { circuit.CircuitId }, queryOptions, cancellationToken);
                        
                        // Read calculated values from database (same as worksheet)
                        var computedValues = _decibelLossRepository.GetCircuitCalculationData(workingDb, circuit.CircuitId, cancellationToken);

                        // Calculate fingerprint using database calculated values (same as GetDecibelLossPageViewModelAsync)
                        int currentFingerprint = ReportFingerprintService.CalculateDecibelLossFingerprint(
                            deviceMetrics, computedValues, queryOptions);
                        
                        // Fingerprints are appended in the order the sources and their circuits
                        // are enumerated.
                        currentDecibelLossFingerprints.Add(currentFingerprint);
                        // A circuit that throws is skipped without adding a fingerprint or raising
                        // the count, so the summary hash is built from the remaining circuits
                        // only.
                        successfulCircuits++;
                    }
                    catch (Exception)
                    {
                        // Continue processing other circuits
                    }
                }
            }

            // Calculate combined summary fingerprint
            int currentFingerprintHash = ReportFingerprintService.CalculateDecibelLossSummaryFingerprint(currentDecibelLossFingerprints);

            // Compare fingerprints
            bool isUpToDate = storedFingerprint.WorksheetHashCode == currentFingerprintHash;
            // Elapsed time is measured against DateTime.UtcNow and shown with one decimal, for
            // example 36 hours becomes "1.5 days"; it is reported whether or not the hash matches.
            var daysOutdated = (DateTime.UtcNow - storedFingerprint.GeneratedAt).TotalDays;

            // Currency depends solely on the stored WorksheetHashCode equalling the recomputed
            // summary hash; the report's age does not affect the outcome.
            if (isUpToDate)
            {
                return ValidationResult.Pass(RuleName, $"Decibel loss summary report is current ({currentCircuits.Count} circuits, {successfulCircuits} processed).")
                    .WithDetail("CircuitCount", currentCircuits.Count.ToString())
                    .WithDetail("ProcessedCircuits", successfulCircuits.ToString())
                    .WithDetail("IsCompliant", "true")
                    .WithDetail("GeneratedDate", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                    .WithDetail("DaysOutdated", $"{daysOutdated:F1} days");
            }
            else
            {
                // The successful circuit count, not the source count, is what gets compared with
                // the stored circuit ids.
                string changeAnalysis = GetActualMissingReportCount(currentCircuits, storedFingerprint, successfulCircuits);
                
                return ValidationResult.Fail(RuleName, Severity, $"Decibel loss summary report is out of date and needs to be updated. {changeAnalysis}.", null)
                    .WithDetail("CircuitCount", currentCircuits.Count.ToString())
                    .WithDetail("ProcessedCircuits", successfulCircuits.ToString())
                    .WithDetail("GeneratedDate", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                    .WithDetail("DaysOutdated", $"{daysOutdated:F1} days")
                    .WithDetail("StoredHash", storedFingerprint.WorksheetHashCode.ToString()) 
                    .WithDetail("CurrentHash", currentFingerprintHash.ToString())
                    .WithDetail("IsCompliant", "false")
                    .WithDetail("RecommendedAction", "Regenerate decibel loss summary report");
            }
        }
        catch (Exception ex)
        {
            // Errors outside the per-circuit loop, such as cache creation or summary hashing, end
            // the check with a High-severity failure.
            ErrorLogger.LogException(ex, "Decibel loss summary validation operation failed");
            return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                "Error validating decibel loss summary currency: " + ex.Message, null);
        }
    }
    #endregion

    #region Abstract Method Implementations

    /// <summary>
    /// ValidateAsync is overridden above and never calls this hook, so it throws if reached.
    /// </summary>
    protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
    {
        // Not used - DecibelLossSummaryRule has custom implementation
        throw new NotSupportedException("DecibelLossSummaryRule uses custom implementation");
    }

    /// <summary>
    /// Also left unreachable from this class's own ValidateAsync and throws if called.
    /// </summary>
    protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb)
    {
        // Not used - DecibelLossSummaryRule has custom implementation
        throw new NotSupportedException("DecibelLossSummaryRule uses custom implementation");
    }

    #endregion

}

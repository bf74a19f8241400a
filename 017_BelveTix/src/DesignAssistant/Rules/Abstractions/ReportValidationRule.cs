using jalnenex.workingdb;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports.Models;
using System.Text.Json;

namespace BelveTix.DesignAssistant.Rules.Abstractions;

/// <summary>
/// Abstract base class for rules that validate existing report tables in DWG
/// by comparing fingerprints with current WorkingDbModel state.
/// 
/// Derived classes must implement:
/// - <see cref="ReportType"/> - which report type to validate
/// - <see cref="RecalculateFingerprint"/> - how to calculate current fingerprint
/// - <see cref="AnalyzeChanges"/> - how to analyze what changed (synchronous)
/// 
/// This class handles the common logic of:
/// - Finding report tables in DWG
/// - Comparing stored vs. current fingerprints
/// - Handling missing/outdated reports
/// - Creating appropriate validation results
/// </summary>
public abstract class ReportValidationRule : IValidationRule
{
    /// <summary>
    /// Service for managing report fingerprints and DWG interactions.
    /// </summary>
    private readonly IDrawingFingerprintService reportFingerprintService;

    /// <summary>
    /// The unique identifier for this validation rule.
    /// Must be implemented by derived classes.
    /// </summary>
    public abstract string RuleId { get; }

    /// <summary>
    /// The display name of this validation rule.
    /// Must be implemented by derived classes.
    /// </summary>
    public abstract string RuleName { get; }

    /// <summary>
    /// A description of what this validation rule checks.
    /// Must be implemented by derived classes.
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// The type of validation rule (algorithmic or AI-based).
    /// Must be implemented by derived classes.
    /// </summary>
    public abstract ValidationRuleType RuleType { get; }

    /// <summary>
    /// The severity level for this validation rule.
    /// Must be implemented by derived classes.
    /// </summary>
    public abstract ValidationSeverity Severity { get; }

    /// <summary>
    /// The category of this validation rule.
    /// Must be implemented by derived classes.
    /// </summary>
    public abstract RuleCategory Category { get; }

    /// <summary>
    /// The report type to validate.
    /// Must be implemented by derived classes.
    /// </summary>
    protected abstract ReportType ReportType { get; }

    /// <summary>
    /// Recalculates the fingerprint based on current WorkingDbModel state.
    /// Must be implemented by derived classes.
    /// </summary>
    /// <param name="workingDb">The working database model.</param>
    /// <param name="storedFingerprint">The fingerprint stored in DWG.</param>
    /// <returns>Recalculated fingerprint information.</returns>
    protected abstract ReportFingerprintInfo RecalculateFingerprint(
        WorkingDbModel workingDb,
        ReportFingerprintInfo storedFingerprint);

    /// <summary>
    /// Analyzes changes between stored and current fingerprints (synchronous).
    /// Must be implemented by derived classes.
    /// </summary>
    /// <param name="storedFingerprint">The fingerprint stored in DWG.</param>
    /// <param name="workingDb">The working database model.</param>
    /// <returns>A string describing what changed.</returns>
    protected abstract string AnalyzeChanges(
        ReportFingerprintInfo storedFingerprint,
        WorkingDbModel workingDb);

    /// <summary>
    /// Creates a new ReportValidationRule instance.
    /// </summary>
    /// <param name="reportFingerprintService">Service for managing report fingerprints.</param>
    protected ReportValidationRule(
        IDrawingFingerprintService reportFingerprintService)
    {
        this.reportFingerprintService = reportFingerprintService ?? throw new ArgumentNullException(nameof(reportFingerprintService));
    }

    /// <summary>
    /// Gets the report fingerprint service.
    /// </summary>
    protected IDrawingFingerprintService ReportFingerprintService => this.reportFingerprintService;

    /// <summary>
    /// Weight coefficient of this rule in the overall quality assessment.
    /// Defaults to 1.0 (equal weight with other rules).
    /// </summary>
    public virtual double Coefficient => 1.0;

    /// <summary>
    /// Executes the validation rule logic to validate existing report tables in DWG.
    /// </summary>
    /// <param name="context">The validation context containing database and transaction.</param>
    /// <returns>A task containing the validation results.</returns>
    public virtual async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        var validationResults = new List<ValidationResult>();

        try
        {
            var database = context.Database;
            var transaction = context.Transaction;
            var workingDb = context.WorkingDbModel;

            // Find report tables by type
            var reportTables = this.ReportFingerprintService.FindReportTablesByType(
                database,
                transaction,
                this.ReportType);

            if (reportTables == null || reportTables.Count == 0)
            {
                // Report not found
                validationResults.Add(this.CreateMissingReportResult());
                return ValidationRuleResult.Create(
                    this.RuleId,
                    this.RuleName,
                    this.Description,
                    this.Category,
                    this.Coefficient,
                    validationResults);
            }

            // Group tables by fingerprint (since there may be duplicates from multiple runs)
            var fingerprints = reportTables
                .Select(id => this.ReportFingerprintService.GetReportFingerprint(database, transaction, id))
                .Where(f => f != null)
                .Select(f => f!)
                .GroupBy(f => (f.WorksheetHashCode, f.GeneratedAt))
                .Select(g => g.First())
                .ToList();

            // Only this handle is reported when no table carries a fingerprint; reportTables is
            // non-empty here, so index 0 always exists.
            var referenceTableId = reportTables[0];

            // The tables exist but none yielded a fingerprint, so staleness cannot be judged; the
            // result is a Medium failure instead of the rule's own Severity.
            if (fingerprints.Count == 0)
            {
                validationResults.Add(
                    ValidationResult.Fail(this.RuleName, ValidationSeverity.Medium,
                        $"{this.RuleName}: leitud on {reportTables.Count} tabelit, kuid puudub fingerprint (versioon). Võimalikud on ohtlikud muudatused tekkinud.", null)
                        .WithDetail("TableCount", reportTables.Count.ToString())
                        .WithDetail("Note", referenceTableId.Handle.ToString()));

                return ValidationRuleResult.Create(
                    this.RuleId,
                    this.RuleName,
                    this.Description,
                    this.Category,
                    this.Coefficient,
                    validationResults);
            }

            // Validate each fingerprint - collect all issues
            var allChecksPassed = true;
            // Each distinct fingerprint is checked on its own, so a drawing holding one current
            // and one stale table still fails, with one out-of-date result for each stale
            // fingerprint.
            foreach (var fingerprint in fingerprints)
            {
                // Outdatedness is judged only by WorksheetHashCode; other fingerprint fields may
                // differ without causing a failure here.
                var currentFingerprint = this.RecalculateFingerprint(workingDb, fingerprint);

                // Check if report is outdated
                if (fingerprint.WorksheetHashCode != currentFingerprint.WorksheetHashCode)
                {
                    allChecksPassed = false;
                    validationResults.Add(this.CreateOutOfDateResult(context.WorkingDbModel, fingerprint, currentFingerprint));
                    // This continue ends the iteration either way, since nothing follows it in the
                    // loop body.
                    continue;
                }
            }

            // If there are multiple fingerprints/tables, consolidate them into one
            ReportFingerprintInfo consolidatedFingerprint;
            // Several fingerprints remain only when tables differ by worksheet hash or generation
            // time, for example tables left by separate report runs.
            if (fingerprints.Count > 1)
            {
                // The hash, report type and query options come from the first fingerprint alone.
                // Circuit ids are unioned, and each circuit keeps its highest device count, so
                // counts of 3 and 5 for the same circuit give 5. GeneratedAt is the newest time.
                consolidatedFingerprint = new ReportFingerprintInfo {
                    ReportType = fingerprints[0].ReportType,
                    WorksheetHashCode = fingerprints[0].WorksheetHashCode,
                    CircuitIds = fingerprints.SelectMany(f => f.CircuitIds).Distinct().ToList(),
                    DeviceCountPerCircuit = fingerprints
                        .SelectMany(f => f.DeviceCountPerCircuit)
                        .GroupBy(kv => kv.Key)
                        .ToDictionary(g => g.Key, g => g.Max(kv => kv.Value)),
                    GeneratedAt = fingerprints.Max(f => f.GeneratedAt),
                    QueryOptionsJson = fingerprints[0].QueryOptionsJson
                };
            } else
            {
                // With one fingerprint left, every table found shares the same hash and generation
                // time.
                consolidatedFingerprint = fingerprints[0]; // There must be only one report
            }

            // The raw table count is passed, not the fingerprint count, so duplicate tables from
            // one run stay visible to overrides.
            var additionalResult = this.ValidateAdditional(workingDb, consolidatedFingerprint, reportTables.Count);
            if (!string.IsNullOrEmpty(additionalResult))
            {
                // A non-empty string from ValidateAdditional always adds a Medium failure,
                // whatever the rule's own Severity is.
                validationResults.Add(ValidationResult.Fail(this.RuleName, ValidationSeverity.Medium, additionalResult, null)
                    .WithDetail("TableCount", reportTables.Count.ToString()));
            }

            // If all checks passed, add success result
            if (allChecksPassed && string.IsNullOrEmpty(additionalResult))
            {
                // Success is reported only when no fingerprint is stale and the additional check
                // returned nothing, so a pass never sits alongside a failure from this rule.
                validationResults.Add(this.CreateSuccessResult(consolidatedFingerprint, consolidatedFingerprint.GeneratedAt, workingDb));
            }
        }
        catch (Exception ex)
        {
            // Unexpected error
            ErrorLogger.LogException(ex, $"{this.RuleName}.ValidateAsync");
            // Any exception, including one from derived overrides, becomes a single High failure.
            // Results collected before the throw are kept, so a partial list can be returned.
            validationResults.Add(ValidationResult.Fail(this.RuleName, ValidationSeverity.High,
                $"Käivitamisega {this.RuleName.ToLower()}t sehtvastluse kontrolli tekkis veatustavus: {ex.Message}", null));
        }

        return ValidationRuleResult.Create(
            this.RuleId,
            this.RuleName,
            this.Description,
            this.Category,
            this.Coefficient,
            validationResults);
    }

    /// <summary>
    /// Creates a validation result when the report is missing.
    /// </summary>
    /// <returns>A failed validation result.</returns>
    protected virtual ValidationResult CreateMissingReportResult()
    {
        // This uses the rule's own Severity, unlike the Medium used for tables that are present
        // but have no fingerprint.
        return ValidationResult.Fail(
            this.RuleName, this.Severity,
            $"Raport puudub: {this.RuleName.ToLower()} ei leitud DWG. {this.RuleName.ToLower()}-raport puudub.",
            null)
            .WithDetail("ReportType", this.ReportType.ToString())
            .WithDetail("ExpectedSource", "Run report calculation");
    }

    /// <summary>
    /// Creates a validation result when the report is out of date.
    /// Derived classes can override to provide rule-specific messages.
    /// </summary>
    /// <param name="workingDb">The working database model.</param>
    /// <param name="storedFingerprint">The fingerprint stored in DWG.</param>
    /// <param name="currentFingerprint">The recalculated fingerprint.</param>
    /// <returns>A failed validation result.</returns>
    protected virtual ValidationResult CreateOutOfDateResult(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint, ReportFingerprintInfo currentFingerprint)
    {
        // The change text is computed from the stored fingerprint and the working data, not from
        // the recalculated fingerprint.
        var changeDescription = this.AnalyzeChanges(storedFingerprint, workingDb);
        var generatedDate = storedFingerprint.GeneratedAt;

        return ValidationResult.Fail(this.RuleName, this.Severity,
            $"{this.RuleName} is out of date: {changeDescription}. The report needs to be regenerated.",
            null)
            .WithDetail("StoredGeneratedAt", generatedDate.ToString("yyyy-MM-dd HH:mm:ss"))
            .WithDetail("DaysOld", $"{(DateTime.UtcNow - generatedDate).TotalDays:F1} days")
            .WithDetail("StoredWorksheetHash", storedFingerprint.WorksheetHashCode.ToString())
            .WithDetail("CurrentWorksheetHash", currentFingerprint.WorksheetHashCode.ToString())
            .WithMetadata(ValidationDetailType.CanRefresh, "true")
            .WithMetadata(ValidationDetailType.ReportType, $"{this.ReportType.ToString()}")
            .WithMetadata(ValidationDetailType.CircuitIds, JsonSerializer.Serialize(storedFingerprint.CircuitIds))
            .WithMetadata(ValidationDetailType.QueryOptionsJson, storedFingerprint.QueryOptionsJson ?? string.Empty);
    }

    /// <summary>
    /// Creates a success result when the report is up to date.
    /// </summary>
    /// <param name="storedFingerprint">The fingerprint stored in DWG.</param>
    /// <param name="generatedDate">The date when the report was generated.</param>
    /// <param name="workingDb">The working database model.</param>
    /// <returns>A passed validation result.</returns>
    protected virtual ValidationResult CreateSuccessResult(ReportFingerprintInfo storedFingerprint, DateTime generatedDate, WorkingDbModel workingDb)
    {
        // The stored fingerprint and working data are not used here; CircuitCount is always "N/A"
        // unless an override supplies a value.
        return ValidationResult.Pass(this.RuleName, $"{this.RuleName} epurtussiv analüüsi tulemus korrektsed")
            .WithDetail("CircuitCount", "N/A")
            .WithDetail("StoredGeneratedAt", generatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
    }

    /// <summary>
    /// Performs additional rule-specific validation.
    /// Override this method to add rule-specific checks.
    /// </summary>
    /// <param name="workingDb">The working database model.</param>
    /// <param name="storedFingerprint">The fingerprint stored in DWG.</param>
    /// <param name="tableCount">The number of report tables found.</param>
    /// <returns>A result with additional validation information, or null if no additional validation is needed.</returns>
    protected virtual string? ValidateAdditional(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint, int tableCount)
    {
        // Null means no additional check; any non-empty string is treated as a failure message by
        // ValidateAsync.
        return null;
    }
}

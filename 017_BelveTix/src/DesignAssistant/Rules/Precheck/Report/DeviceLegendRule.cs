/*
 * Validates the device legend report by supplying the hooks that ReportValidationRule declares:
 * fingerprint recalculation, change analysis and the shaping of missing, out-of-date and success
 * results. Legend data comes from the IDeviceLegendReport service and is hashed by the fingerprint
 * service. Each result override adds an IsCompliant detail to the base result.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using SytaRa.Logging;
using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report;

public class DeviceLegendRule : ReportValidationRule
{
    // Cached device legend report from universal service provider for performance
    private readonly IDeviceLegendReport _deviceLegendReport = ServiceLocator.GetRequiredService<IDeviceLegendReport>();

    /// <summary>
    /// Null arguments are resolved through the service locator.
    /// </summary>
    public DeviceLegendRule(IDrawingFingerprintService reportFingerprintService = null)
        : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
    {
    }
    #region Rule Metadata

    public override string RuleId => "1221321436";

    public override string RuleName => "Device Legend Validation";

    public override string Description => "Validates that device legend reports are current and aligned with device tables.";

    public override ValidationRuleType RuleType => ValidationRuleType.Report;

    public override ValidationSeverity Severity => ValidationSeverity.High;

    protected override ReportType ReportType => ReportType.DeviceLegend;

    public override RuleCategory Category => RuleCategory.Report;

    #endregion

    #region Abstract Method Implementations

    /// <summary>
    /// Uses the fingerprint query options so the hash covers the same data set each time; orphaned
    /// devices are returned but left out of the hash.
    /// </summary>
    protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
    {
        try
        {
            // Use fingerprint spec with optimized options - let spec handle all validation logic
            var (legendItems, specialItems, orphanedDevices) = _deviceLegendReport.GetLegendData(
                workingDb,
                DeviceReportQueryOptions.FingerprintQueryOptions,
                new DeviceReportFormattingOptions());
            
            // Calculate fingerprint using service method (database query + hash calculation)
            var fingerprint = ReportFingerprintService.CalculateDeviceReportFingerprint(legendItems, specialItems ?? new List<DeviceReportRow>());
            
            // The type string is set to "DeviceReport" and the generation time to the current UTC
            // time, since only the hash is computed here.
            return new ReportFingerprintInfo
            {
                ReportType = "DeviceReport",
                WorksheetHashCode = fingerprint,
                GeneratedAt = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "DeviceLegendRule.RecalculateFingerprint error");
            // The exception is logged here and rethrown unchanged, leaving its handling to the
            // caller.
            throw; // Let base class handle the exception
        }
    }

    /// <summary>
    /// Queries with default options rather than the fingerprint options, so the counts in this text
    /// can differ from the data that was hashed.
    /// </summary>
    protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb)
    {
        try
        {
            // Get current data using spec with default options
            var (legendItems, specialItems, orphanedDevices) = _deviceLegendReport.GetLegendData(
                workingDb,
                new DeviceReportQueryOptions(),
                new DeviceReportFormattingOptions());
            
            var currentLegendCount = legendItems?.Count ?? 0;
            var currentSpecialCount = specialItems?.Count ?? 0;
            
            // Return detailed analysis
            return $"Current legend: {currentLegendCount} items, {currentSpecialCount} special items.";
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "DeviceLegendRule.AnalyzeChanges error");
            // On a query error a fixed message is returned instead of throwing, so an out-of-date
            // result can still be produced.
            return "Unable to analyze changes due to query error.";
        }
    }

    protected override ValidationResult CreateMissingReportResult()
    {
        // Adds IsCompliant false on top of whatever the base missing-report result contains.
        var result = base.CreateMissingReportResult().WithDetail("IsCompliant", "false");
        return result;
    }

    protected override ValidationResult CreateOutOfDateResult(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint, ReportFingerprintInfo currentFingerprint)
    {
        // Keeps the base out-of-date result and only marks it as not compliant.
        var result = base.CreateOutOfDateResult(workingDb, storedFingerprint, currentFingerprint).WithDetail("IsCompliant", "false");
        return result;
    }

    /// <summary>
    /// Queries with the same fingerprint options as RecalculateFingerprint, so the reported counts
    /// describe the data that matched the stored hash.
    /// </summary>
    protected override ValidationResult CreateSuccessResult(ReportFingerprintInfo storedFingerprint, DateTime generatedDate, WorkingDbModel workingDb)
    {
        try
        {
            // Get current data for spec validation
            var (legendItems, specialItems, orphanedDevices) = _deviceLegendReport.GetLegendData(
                workingDb,
                DeviceReportQueryOptions.FingerprintQueryOptions,
                new DeviceReportFormattingOptions());
            
            var currentLegendCount = legendItems?.Count ?? 0;
            var currentSpecialCount = specialItems?.Count ?? 0;
            
            // Use spec-aware description
            return ValidationResult.Pass(RuleName, $"Device legend is current ({currentLegendCount} items, {currentSpecialCount} special items found).")
                .WithDetail("IsCompliant", "true")
                .WithDetail("LegendItemCount", currentLegendCount.ToString())
                .WithDetail("SpecialItemCount", currentSpecialCount.ToString())
                .WithDetail("GeneratedDate", generatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch (Exception ex)
        {
            // If the query fails, the base success result is returned, which lacks the count and
            // IsCompliant details added above.
            ErrorLogger.LogException(ex, "DeviceLegendRule.CreateSuccessResult error");
            // Fallback to base implementation if query fails
            return base.CreateSuccessResult(storedFingerprint, generatedDate, workingDb);
        }
    }

    #endregion
}

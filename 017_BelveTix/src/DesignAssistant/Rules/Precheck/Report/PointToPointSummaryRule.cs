/*
 * Checks whether a point-to-point summary table already in the drawing still matches the current
 * circuit data, by rebuilding a fingerprint and comparing it with the one stored for the table.
 * ValidateAsync eager-loads the related entity data, asks the repository for circuits, finds
 * report tables of this type and reads the stored fingerprint of the first table found. It then
 * hands off to CompareReportFingerprintsPointToPoint. That method deserializes the stored query
 * options, fingerprints the point-to-point row of each circuit, folds those values into a summary
 * fingerprint and compares it with the stored hash. On a mismatch, AnalyzeFingerprintMismatch adds
 * a short reason, and the failure carries the circuit ids, query options and table handle as
 * metadata for a later refresh. Failures and exceptions at each stage become a single
 * ValidationResult wrapped in a ValidationRuleResult rather than propagating.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using jalnenex.workingdb;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.EntityCache.Core;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Interfaces;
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
    /// Validator for PointToPoint Summary reports
    /// Directly inherits from ReportValidationRule for optimal performance
    /// Implements NEW fingerprint system with PointToPointQueryOptions support
    /// </summary>
    public class PointToPointSummaryRule : ReportValidationRule
    {
        /// <summary>
        /// Supplies the circuit groups that the summary must cover. Its result decides whether the
        /// rule applies at all.
        /// </summary>
        private readonly IVoltageDropReportRepository _reportRepository;
        /// <summary>
        /// Builds one PointToPointRow per circuit from the stored query options. These rows are
        /// what the current fingerprint is calculated from.
        /// </summary>
        private readonly IPointToPointReport _pointToPointReport;
        private readonly ProjectCache _projectCache;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public PointToPointSummaryRule(IDrawingFingerprintService reportFingerprintService = null, IVoltageDropReportRepository repository = null, IPointToPointReport pointToPointReport = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            // A dependency passed in is used as is; only a null argument is resolved through the
            // locator.
            _reportRepository = repository ?? ServiceLocator.GetRequiredService<IVoltageDropReportRepository>();
            _pointToPointReport = pointToPointReport ?? ServiceLocator.GetRequiredService<IPointToPointReport>();
        }

        public override string RuleId => Strings.RulePointToPointSummaryId;
        public override string RuleName => Strings.RulePointToPointSummaryName;
        public override string Description => Strings.RulePointToPointSummaryDescription;
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        public override ValidationSeverity Severity => ValidationSeverity.High;
        /// <summary>
        /// Used both to select report tables in the drawing and as the ReportType metadata on a
        /// mismatch result.
        /// </summary>
        protected override ReportType ReportType => ReportType.PointToPointSummary;
        public override RuleCategory Category => RuleCategory.Report;

        /// <summary>
        /// PERFORMANCE FIX: Override ValidateAsync to avoid calling base.ValidateAsync() 
        /// which internally calls GenerateReportExcelByService + CalculateFingerprint inside
        /// TransactionLifecycleTracker.Disabled block, causing 100ms delay in Track().
        /// 
        /// This override:
        /// - Pre-loads the circuit data once (no Excel generation)
        /// - Compares stored WorksheetHashCode to the recalculated PointToPoint summary fingerprint
        /// - Never calls ReportService (avoids internal HashCodeTracker suppression context)
        /// - Returns Track()-safe result
        /// </summary>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Holds the one outcome of this run: an early-return result, the fingerprint
            // comparison, or the error from the catch block.
            var results = new List<ValidationResult>();

            try
            {
                Database db = context.Database;
                Transaction transaction = context.Transaction;

                // Step 1: Pre-load WorkingDbModel ONCE — eliminates ALL lazy-load Entity DB queries
                WorkingDbModel? workingDb = context.WorkingDbModel;

                // Load() pulls these graphs into the context's tracked entities, so the
                // per-circuit row building later reads navigations from memory instead of querying
                // lazily.
                if (workingDb != null)
                {
                    // BƯỚC 01n: Load EntitiesTable + DeviceTable + CircuitDevices + AssemblyConfiguration + CircuitLimits để không lazy-load
                    workingDb.Circuits.Include(c => c.EntitiesTable).ThenInclude(e => e.DeviceTable).Include(c => c.CircuitDevices).Include(c => c.AssemblyConfiguration).Include(c => c.CircuitLimits).Load();
                    // Assembly configurations are loaded separately with their sub-part device so
                    // that reference is also already tracked.
                    workingDb.AssemblyConfigurations.Include(a => a.DeviceTable_SubPartDeviceId).Load();
                    // BƯỚC 01n: Pre-load DeviceTable để GetDeviceInfoId không DB query
                    workingDb.DeviceTables.Load();
                }

                // Step 2: Get circuits requiring voltage drop reports
                List<CircuitSource> allCircuits = _reportRepository.GetCircuitsRequiringVoltageDropReports(workingDb!, context.CancellationToken);

                // With no circuits there is nothing to report on. The rule passes and is marked
                // not applicable before any table lookup happens.
                if (allCircuits.Count == 0)
                {
                    results.Add(ValidationResult.Pass(RuleName, Strings.ResNoCircuitsFound)
                        .WithDetail(Strings.DetailObject, Strings.ObjCircuits)
                        .WithDetail(Strings.DetailNotApplicable, Strings.ValTrue));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Step 3: Use ReportFingerprintService to find existing tables of this report type
                List<ObjectId> reportTableObjectIds = ReportFingerprintService.FindReportTablesByType(db, transaction, ReportType);

                // Circuits exist but the drawing has no table of this report type. The result is a
                // failure that carries the circuit count and marks the report as generatable.
                if (reportTableObjectIds == null || reportTableObjectIds.Count == 0)
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        string.Format(Strings.FmtNoReportTable, allCircuits.Count),
                        null)
                        .WithDetail(Strings.DetailCircuitCount, allCircuits.Count.ToString())
                        .WithDetail(Strings.DetailStatus, Strings.StatusNoData)
                        .WithDetail(Strings.DetailFingerprintType, Strings.FpTypePointToPoint)
                        .WithDetail(Strings.DetailCanGenerate, Strings.ValTrue));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Step 4: Get fingerprint info
                ObjectId reportTableId = reportTableObjectIds[0];
                // The handle text goes into the mismatch metadata to identify the table. If
                // reading the handle throws, a fixed unknown value is used instead and validation
                // still continues.
                string tableObjectIdHandle;
                try { tableObjectIdHandle = $"{reportTableId.Handle}"; } catch { tableObjectIdHandle = Strings.FmtUnknown; }

                // Only the first table found is checked; any further tables of the same type are
                // not examined.
                ReportFingerprintInfo? fingerprintInfo = ReportFingerprintService.GetReportFingerprint(db, transaction, reportTableId);

                // The stored info must exist and its ReportType string must begin with the
                // point-to-point prefix. Otherwise the table is reported as lacking fingerprint
                // information.
                if (fingerprintInfo == null || !fingerprintInfo.ReportType.StartsWith(Strings.FmtPointToPointPrefix))
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        Strings.FmtNoFingerprintInfo,
                        null)
                        .WithDetail(Strings.DetailStatus, Strings.StatusNoFingerprint));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Step 5: NEW SYSTEM - So sánh bằng PointToPointQueryOptions-aware fingerprint
                // Sử dụng CalculatePointToPointFingerprint (không tạo Excel)
                // KHÔNG gọi GenerateReportExcelByService (tránh fire TransactionTrackerEngine)
                ValidationResult fingerprintComparison = CompareReportFingerprintsPointToPoint(workingDb!, allCircuits, fingerprintInfo, tableObjectIdHandle, context.CancellationToken);
                // Any exception raised before this point, including inside the early-return
                // branches, is handled by the catch below instead of reaching the caller.
                results.Add(fingerprintComparison);
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, RuleName + Strings.FmtValidatePointToPointFallback, Strings.FnValidateAsync, Strings.FileValidationtsx, 131);
                // The message joins the error prefix, the lower-cased rule name, a separator and
                // the exception text.
                results.Add(ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    Strings.FmtValidationError + RuleName.ToLower() + Strings.FmtValidationErrorSeparator + ex.Message,
                    null));
            }

            // Reached after a completed comparison or after a caught exception; the early returns
            // above build the same kind of result themselves.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }

        /// <summary>
        /// Compare fingerprint from existing PointToPoint Summary report table with current circuits
        /// Uses NEW PointToPointQueryOptions-aware fingerprint system
        /// </summary>
        private ValidationResult CompareReportFingerprintsPointToPoint(
            WorkingDbModel workingDb,
            List<CircuitSource> allCircuits,
            ReportFingerprintInfo fingerprintInfo,
            string tableObjectIdHandle,
            CancellationToken cancellationToken)
        {
            // Any exception not handled further down, such as one raised while building the
            // summary fingerprint, becomes a High-severity failure instead of escaping to
            // ValidateAsync.
            try
            {
                // BƯỚC 01a: Validate query options FIRST
                if (string.IsNullOrEmpty(fingerprintInfo.QueryOptionsJson))
                {
                    // Without the stored options, the rows the table was built from cannot be
                    // reproduced, so the comparison stops here.
                    return ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        Strings.FmtNoQueryOptions,
                        null);
                }

                // The stored options drive both row building and per-row fingerprinting, so the
                // current hash is computed under the same settings as the saved one.
                PointToPointQueryOptions options;
                try
                {
                    // Deserialize returns null for JSON text of "null". Turning that into an
                    // exception sends it down the same failure path as malformed JSON.
                    options = JsonSerializer.Deserialize<PointToPointQueryOptions>(fingerprintInfo.QueryOptionsJson)
                        ?? throw new InvalidOperationException(Strings.ErrOptionsDeserializeNull);
                }
                catch (Exception)
                {
                    return ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        Strings.FmtOptionsParseError,
                        null);
                }

                // Values are appended in group order, then in circuit order within each group.
                List<int> allCircuitFingerprints = new List<int>();
                int totalRows = 0;

                foreach (CircuitSource sourceGroup in allCircuits)
                {
                    foreach (CircuitReportData circuit in sourceGroup.Circuits)
                    {
                        // If building or fingerprinting a circuit's row throws, that circuit is
                        // skipped. It adds nothing to the list or to totalRows; for example, 3
                        // circuits with one failure give 2 fingerprints and totalRows 2.
                        try
                        {
                            PointToPointRow row = _pointToPointReport.GetPointToPointDataCore(workingDb, circuit, options, cancellationToken);
                            // Each successful circuit contributes exactly one fingerprint and one
                            // counted row.
                            int circuitFp = ReportFingerprintService.CalculatePointToPointFingerprint(row!, options);
                            allCircuitFingerprints.Add(circuitFp);
                            totalRows++;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // The stored WorksheetHashCode is compared against this single combined value, not
                // against the per-circuit values.
                int currentFingerprint = ReportFingerprintService.CalculatePointToPointSummaryFingerprint(allCircuitFingerprints);

                // Compare fingerprint
                bool fingerprintsMatch = fingerprintInfo.WorksheetHashCode == currentFingerprint;

                // allCircuits.Count counts source groups, not individual circuits. The age is
                // taken from UTC now, so a table generated 36 hours ago shows "1.5 days".
                if (fingerprintsMatch)
                {
                    return ValidationResult.Pass(RuleName, $"PointToPoint Summary table matches: {allCircuits.Count} circuits, {totalRows} data rows")
                        .WithDetail(Strings.DetailCircuitCount, allCircuits.Count.ToString())
                        .WithDetail(Strings.DetailRowCount, totalRows.ToString())
                        .WithDetail(Strings.DetailFingerprintStatus, Strings.ValFingerprintMatch)
                        .WithDetail(Strings.DetailSavedAt, fingerprintInfo.GeneratedAt.ToString(Strings.FmtSavedAtDate))
                        .WithDetail(Strings.DetailAge, $"{(DateTime.UtcNow - fingerprintInfo.GeneratedAt).TotalDays:F1} days");
                }
                else
                {
                    // PointToPoint summary fingerprints MISMATCH
                    string changesSummary = AnalyzeFingerprintMismatch(allCircuits, totalRows, fingerprintInfo);

                    // Flattens every group's circuit ids into one list, treating a group with a
                    // null Circuits list as empty. The list is serialized to JSON as metadata.
                    List<Guid> allCircuitIdsSummary = allCircuits.SelectMany(sg => sg.Circuits?.Select(c => c.CircuitId) ?? Enumerable.Empty<Guid>()).ToList();

                    // The metadata (refresh flag, report type, circuit ids, original query options
                    // and table handle) gives what is needed to regenerate this specific table
                    // with its previous options.
                    return ValidationResult.Fail(
                        RuleName,
                        Severity,
                        Strings.FmtPpSummaryMismatch + changesSummary + Strings.FmtRefreshPointToPointSuffix,
                        null)
                        .WithDetail(Strings.DetailFoundCircuits, allCircuits.Count.ToString())
                        .WithDetail(Strings.DetailRowCount, totalRows.ToString())
                        .WithDetail(Strings.DetailSavedAt, fingerprintInfo.GeneratedAt.ToString(Strings.FmtSavedAtDate))
                        .WithDetail(Strings.DetailAge, $"{(DateTime.UtcNow - fingerprintInfo.GeneratedAt).TotalDays:F1} days")
                        .WithDetail(Strings.DetailOldHash, fingerprintInfo.WorksheetHashCode.ToString())
                        .WithDetail(Strings.DetailNewHash, currentFingerprint.ToString())
                        .WithDetail(Strings.DetailFingerprintType, Strings.FpTypePointToPoint)
                        .WithDetail(Strings.DetailCanRefresh, Strings.ValTrue)
                        .WithMetadata(ValidationDetailType.CanRefresh, Strings.ValTrue)
                        .WithMetadata(ValidationDetailType.ReportType, ReportType.ToString())
                        .WithMetadata(ValidationDetailType.CircuitIds, JsonSerializer.Serialize(allCircuitIdsSummary))
                        .WithMetadata(ValidationDetailType.QueryOptionsJson, fingerprintInfo.QueryOptionsJson ?? string.Empty)
                        .WithMetadata(ValidationDetailType.TableObjectIdHandle, tableObjectIdHandle);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, Strings.FmtComparePointToPointFallback, Strings.FnCompareFingerprints, Strings.FileValidationtsx, 254);
                // The failure message is the fingerprint-error prefix followed by the exception
                // text.
                return ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    Strings.FmtFingerprintError + ex.Message,
                    null);
            }
        }

        /// <summary>
        /// Phân tích nguyên nhân mismatch một cách đơn giản (human-readable)
        /// </summary>
        private string AnalyzeFingerprintMismatch(List<CircuitSource> allCircuits, int actualTotalRows, ReportFingerprintInfo fingerprintInfo)
        {
            // Collects human-readable causes; the only check so far compares the saved circuit
            // count with the rows just built.
            List<string> reasons = new List<string>();

            try
            {
                // Check 1: Số mạch vs số rows (1 mạch có thể có nhiều ampere entries)
                int savedCircuitCount = fingerprintInfo.CircuitIds?.Count ?? 0;
                // Compares the saved id count with rows actually produced. For example, 5 saved
                // ids against 4 built rows gives one reason; 0 saved ids never does.
                if (savedCircuitCount > 0 && actualTotalRows != savedCircuitCount)
                {
                    reasons.Add(Strings.FmtCircuitCntMismatch(savedCircuitCount, actualTotalRows));
                }

                // Reasons are joined with "; " and followed by the table suffix. With no reason
                // found, the generic unknown-reason text is returned instead.
                return reasons.Count > 0
                    ? (string.Join("; ", reasons) + Strings.ValSuffixTable)
                    : Strings.ValUnknownReason;
            }
            catch (Exception)
            {
                // An error during the analysis must not hide the mismatch itself, so it falls back
                // to the unknown-reason text.
                return Strings.ValUnknownReason;
            }
        }

        /// <summary>
        /// BƯỚC 02c: Không còn dùng - Performance fix đã skip Excel generation và fingerprint recalculation
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint) => throw new NotSupportedException(Strings.ErrNotImplemented);

        /// <summary>
        /// BƯỚC 02b: Không còn dùng - Performance fix đã skip Excel generation và analyze changes
        /// </summary>
        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb) => throw new NotSupportedException(Strings.ErrNotImplemented);
    }
}

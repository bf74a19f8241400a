/*
 * Checks whether the lump-sum summary table in an AutoCAD drawing is out of date by recomputing
 * its fingerprint and comparing it with the one stored on the table. ValidateAsync asks the
 * repository which circuit sources need voltage-drop reports and locates the first summary table
 * of this report type. It then reads the fingerprint stored on that table and hands everything to
 * CompareLumpSumFingerprints. That method replays the stored query options for every circuit and
 * folds the per-circuit fingerprints into one summary value. Each early exit and caught exception
 * becomes a single ValidationResult wrapped in a ValidationRuleResult, so callers always receive a
 * result rather than an exception.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// 統整用規則：檢查整體統整表是否已過期
    /// </summary>
    public class LumpSumSummaryRule : ReportValidationRule
    {
        /// <summary>
        /// Supplies the circuit sources that drive the check; an empty list from it short-circuits
        /// the rule to a pass.
        /// </summary>
        private readonly IVoltageDropReportRepository _voltageDropReportRepository;
        /// <summary>
        /// Holds the ILumpSumReport that builds per-circuit lump-sum data inside the fingerprint
        /// loop.
        /// </summary>
        private readonly ILumpSumReport _voltageDropReportService;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public LumpSumSummaryRule(IDrawingFingerprintService reportFingerprintService = null, IVoltageDropReportRepository repository = null, ILumpSumReport lumpSumReport = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            _voltageDropReportRepository = repository ?? ServiceLocator.GetRequiredService<IVoltageDropReportRepository>();
            _voltageDropReportService = lumpSumReport ?? ServiceLocator.GetRequiredService<ILumpSumReport>();
        }

        public override string RuleId => "LUMP_SUM_SUMMARY_001";
        public override string RuleName => "統整表";
        public override string Description => "檢查整體統整表是否已過期，需要重新生成";
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        public override ValidationSeverity Severity => ValidationSeverity.High;
        /// <summary>
        /// LumpSumSummary is used three ways: to find the tables, as the required prefix of the
        /// stored fingerprint's ReportType, and as refresh metadata.
        /// </summary>
        protected override ReportType ReportType => ReportType.LumpSumSummary;
        public override RuleCategory Category => RuleCategory.Report;
        protected override ReportFingerprintInfo RecalculateFingerprint(jalnenex.workingdb.WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
        {
            // ValidateAsync in this class never calls this; its own comparison replaces per-table
            // recalculation, so any other caller gets NotSupportedException.
            throw new NotSupportedException();
        }
        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, jalnenex.workingdb.WorkingDbModel workingDb)
        {
            // Also unreachable from this class's ValidateAsync, which builds its own stale reason
            // through GenerateNewCircuitsReason.
            throw new NotSupportedException();
        }
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                var database = context.Database;
                var transaction = context.Transaction;
                var workingDbModel = context.WorkingDbModel;

                // Each returned CircuitSource carries a Circuits collection; the count here is of
                // sources, not individual circuits.
                var circuitsNeedingCheck = _voltageDropReportRepository.GetCircuitsRequiringVoltageDropReports(workingDbModel, context.CancellationToken);

                // With no sources there is nothing a summary could cover, so the rule passes and
                // marks the result as not refreshable.
                if (circuitsNeedingCheck.Count == 0)
                {
                    results.Add(ValidationResult.Pass(RuleName, "沒有幹線迴路圖表回路，無需檢查").WithDetail("不需要檢查", "是")
                        .WithDetail("CanRefresh", "false"));

                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                var lumpSumTableIds = ReportFingerprintService.FindReportTablesByType(database, transaction, ReportType);

                // Both null and empty are treated as a missing table, producing a fail that asks
                // for the summary to be generated rather than refreshed.
                if (lumpSumTableIds == null || lumpSumTableIds.Count == 0)
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        $"需要檢查 {circuitsNeedingCheck.Count} 個供電裝置",
                        null
                    ).WithDetail("需要檢查", circuitsNeedingCheck.Count.ToString()).WithDetail("檢查結果", "需要生成統整表")
                    .WithDetail("可以重新檢查", "true")
                    .WithDetail("CanRefresh", "false"));

                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // When several summary tables exist, only the first one returned is validated.
                var tableObjectId = lumpSumTableIds[0];
                string tableObjectIdHandle;
                try
                {
                    // The handle text is only used later as refresh metadata, so any failure
                    // reading it falls back to a placeholder instead of aborting the check.
                    tableObjectIdHandle = tableObjectId.Handle.ToString();
                }
                catch
                {
                    tableObjectIdHandle = "未知";
                }

                var storedFingerprint = ReportFingerprintService.GetReportFingerprint(database, transaction, tableObjectId);

                // A prefix match means a stored type such as "LumpSumSummary" or any longer string
                // starting with it is accepted; a null fingerprint fails the same way.
                if (storedFingerprint == null || !storedFingerprint.ReportType.StartsWith(ReportType.ToString()))
                {
                    results.Add(ValidationResult.Fail(
                        RuleName,
                        Severity,
                        "統整表的 To 資料欄位不是統整表不是報告物件，無法驗證",
                        null
                    ).WithDetail("檢查結果", "To 資料欄位格式不符"));

                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // Returns a single pass or fail result, so the rule result always holds exactly
                // one entry on this path.
                var compareResult = CompareLumpSumFingerprints(
                    workingDbModel,
                    circuitsNeedingCheck,
                    storedFingerprint,
                    tableObjectIdHandle,
                    context.CancellationToken);

                results.Add(compareResult);

                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
            catch (Exception ex)
            {
                // The catch-all logs the exception and turns it into a High-severity fail carrying
                // the exception message, so validation never throws to the caller.
                ErrorLogger.LogException(ex, $"{RuleName}驗證失敗");

                results.Add(ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    $"規則{RuleName.ToLower()}無法被正確地驗證：{ex.Message}"
                ));

                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
        }

        /// <summary>
        /// 比較統整表實體計算出指紋碼與Table物件內屬性文字的指紋碼是否一致
        /// </summary>
        /// <param name="workingDbModel"></param>
        /// <param name="circuitsNeedingCheck"></param>
        /// <param name="storedFingerprint"></param>
        /// <param name="tableObjectIdHandle"></param>
        /// <param name="cancellationToken"></param>
        private ValidationResult CompareLumpSumFingerprints(
            jalnenex.workingdb.WorkingDbModel workingDbModel,
            List<CircuitSource> circuitsNeedingCheck,
            ReportFingerprintInfo storedFingerprint,
            string tableObjectIdHandle,
            System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // 以統整表記錄的查詢條件重新計算指紋碼
                if (string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
                {
                    // Without the original query options the fingerprint cannot be reproduced, so
                    // the check fails before any deserialization.
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        "統整表沒有記錄查詢條件，無法驗證",
                        null);
                }

                LumpSumQueryOptions queryOptions;
                try
                {
                    // A JSON literal null deserializes to null and is thrown here, so it ends in
                    // the same format-error fail as malformed JSON.
                    queryOptions = JsonSerializer.Deserialize<LumpSumQueryOptions>(storedFingerprint.QueryOptionsJson)
                        ?? throw new InvalidOperationException("無法解析統整表查詢條件");
                }
                catch (Exception)
                {
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        "統整表查詢條件格式錯誤，無法驗證",
                        null);
                }

                var allFingerprints = new List<int>();
                int processedCircuits = 0;

                // Circuits of all sources are flattened; for example, two sources with 3 and 4
                // circuits yield 7 iterations.
                foreach (var circuit in circuitsNeedingCheck.SelectMany(s => s.Circuits))
                {
                    try
                    {
                        var lumpSumData = _voltageDropReportService.GetLumpSumDataCore(
                            workingDbModel,
                            circuit,
                            queryOptions,
                            cancellationToken);

                        var fingerprint = ReportFingerprintService.CalculateLumpSumFingerprint(
                            lumpSumData, queryOptions);

                        allFingerprints.Add(fingerprint);
                        processedCircuits++;
                    }
                    catch
                    {
                        // A circuit whose data or fingerprint throws is left out of both the
                        // fingerprint list and processedCircuits, and the loop moves on.
                        continue;
                    }
                }

                // The summary value is computed from whatever fingerprints were collected, in the
                // order the circuits were enumerated.
                int currentFingerprint = ReportFingerprintService.CalculateLumpSumSummaryFingerprint(
                    allFingerprints);

                // Elapsed time since generation, in days; a table generated 36 hours ago gives
                // 1.5, shown as "1.5 天".
                double age = (DateTime.UtcNow - storedFingerprint.GeneratedAt).TotalDays;

                // Only this equality decides pass or fail; age and circuit counts are
                // informational details.
                if (storedFingerprint.WorksheetHashCode == currentFingerprint)
                {
                    return ValidationResult.Pass(RuleName,
                        $"統整表指紋碼一致，共 {circuitsNeedingCheck.Count} 個供電裝置，已檢查 {processedCircuits} 個迴路")
                        .WithDetail("目前迴路數量", circuitsNeedingCheck.Count.ToString())
                        .WithDetail("已包含在統整表", processedCircuits.ToString())
                        .WithDetail("資料庫快取", "忽略快取資料")
                        .WithDetail("生成時間", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("經過天數", $"{age:F1} 天");
                }

                // 指紋碼不一致，統整表已過期
                string reason = GenerateNewCircuitsReason(circuitsNeedingCheck, storedFingerprint, processedCircuits);

                // IDs come from every circuit, including ones skipped in the loop, and are
                // serialized as JSON metadata for a later refresh.
                var currentCircuitIds = circuitsNeedingCheck
                    .SelectMany(s => s.Circuits.Select(c => c.CircuitId))
                    .ToList();

                // The metadata carries the report type, circuit IDs, original query options and
                // table handle, which together let a refresh rebuild this table.
                return ValidationResult.Fail(RuleName, Severity,
                    $"統整表已過時：{reason}，請重新生成",
                    null)
                    .WithDetail("目前迴路數量", circuitsNeedingCheck.Count.ToString())
                    .WithDetail("已包含在統整表", processedCircuits.ToString())
                    .WithDetail("生成時間", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                    .WithDetail("經過天數", $"{age:F1} 天")
                    .WithDetail("舊指紋碼", storedFingerprint.WorksheetHashCode.ToString())
                    .WithDetail("新指紋碼", currentFingerprint.ToString())
                    .WithDetail("檢查結果", "統整表已過時")
                    .WithDetail("CanRefresh", "true")
                    .WithMetadata(ValidationDetailType.CanRefresh, "true")
                    .WithMetadata(ValidationDetailType.ReportType, ReportType.ToString())
                    .WithMetadata(ValidationDetailType.CircuitIds, System.Text.Json.JsonSerializer.Serialize(currentCircuitIds))
                    .WithMetadata(ValidationDetailType.QueryOptionsJson, storedFingerprint.QueryOptionsJson ?? string.Empty)
                    .WithMetadata(ValidationDetailType.TableObjectIdHandle, tableObjectIdHandle);
            }
            catch (Exception ex)
            {
                // Errors outside the inner handlers, such as from the summary fingerprint call,
                // are logged and reported as a High-severity fail.
                ErrorLogger.LogException(ex, "統整表指紋比較失敗");

                return ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    $"無法檢查統整表指紋：{ex.Message}"
                );
            }
        }

        /// <summary>
        /// 生成過期原因
        /// </summary>
        /// <param name="circuitsNeedingCheck">需要檢查的供電裝置</param>
        /// <param name="storedFingerprint">統整表指紋碼</param>
        /// <param name="processedCircuits">處理數量</param>
        /// <returns></returns>
        private string GenerateNewCircuitsReason(
            List<CircuitSource> circuitsNeedingCheck,
            ReportFingerprintInfo storedFingerprint,
            int processedCircuits)
        {
            try
            {
                // A null CircuitIds list on the stored fingerprint counts as zero recorded
                // circuits.
                int storedCircuitCount = storedFingerprint.CircuitIds?.Count ?? 0;

                List<string> reasons = new List<string>();

                if (storedCircuitCount > 0 && processedCircuits != storedCircuitCount)
                {
                    reasons.Add($"已記錄 {storedCircuitCount} 個迴路，目前共 {processedCircuits} 個迴路");
                }

                // The returned text is the same fixed sentence on this path and in the catch
                // block.
                return "重新生成統整表可獲取最新迴路資訊";
            }
            catch (Exception)
            {
                return "重新生成統整表可獲取最新迴路資訊";
            }
        }

    }
}

/*
 * Checks that each circuit needing a point-to-point calculation table has one in the drawing, and
 * that the table's data still matches what was recorded when it was generated. ValidateAsync
 * eager-loads circuits, assemblies and device tables from the working database. It asks the
 * voltage-drop repository for the distribution boxes (sources) and their circuits, then indexes
 * the drawing's report tables by the circuit GUID held in each fingerprint's report type. Each
 * circuit is either failed as missing or handed to ValidateCircuitReport, which rebuilds the
 * report data with the stored query options and compares hashes, calling AnalyzeChangeReason on a
 * mismatch. Results carry Panel and Node details so mixed outcomes in one box can be summarised,
 * and a run where everything passes collapses to one summary result.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Models;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports;
using SytaRa.Logging;
using System.Text.Json;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// 点对点报告有效性规则
    /// </summary>
    public class PointToPointRule : ReportValidationRule
    {
        /// <summary>
        /// Supplies the distribution boxes and circuits that need a report; injected or resolved
        /// from the service locator.
        /// </summary>
        private readonly IVoltageDropReportRepository _circuitRepository;
        /// <summary>
        /// Rebuilds point-to-point data for one circuit so its fingerprint can be recomputed and
        /// compared.
        /// </summary>
        private readonly IPointToPointReport _pointToPointReport;
        private readonly AlriMex.EntityCache.Core.ProjectCache _entityCache;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public PointToPointRule(IDrawingFingerprintService reportFingerprintService = null, IVoltageDropReportRepository repository = null, IPointToPointReport pointToPointReport = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            _circuitRepository = repository ?? ServiceLocator.GetRequiredService<IVoltageDropReportRepository>();
            _pointToPointReport = pointToPointReport ?? ServiceLocator.GetRequiredService<IPointToPointReport>();
        }

        public override string RuleId => "POINT_TO_POINT";
        public override string RuleName => "点对点报告有效性检查";
        public override string Description => "检查需要生成☆点对点计算表的回路是否已生成报告？数据是否与上次生成报告时相同？";
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        public override ValidationSeverity Severity => ValidationSeverity.High;
        /// <summary>
        /// Passed to FindReportTablesByType, so only tables of this report type are inspected.
        /// </summary>
        protected override ReportType ReportType => ReportType.PointToPoint;
        public override RuleCategory Category => RuleCategory.Report;

        /// <summary>
        /// 验证点对点报告有效性
        /// </summary>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                var db = context.Database;
                var transaction = context.Transaction;
                var workingDb = context.WorkingDbModel;

                var entityCache = _entityCache ?? (workingDb is not null ? ReportCacheHelper.GetOrCreateReportCache(workingDb) : null);

                if (workingDb is not null)
                {
                    // Load() runs each query at once and keeps the entities in this context's
                    // change tracker, so the included navigations are already populated when later
                    // code reads them through the same context.
                    workingDb.Circuits
                        .Include(c => c.EntitiesTable)
                            .ThenInclude(e => e!.DeviceTable)
                        .Include(c => c.CircuitDevices)
                        .Include(c => c.AssemblyConfiguration)
                        .Include(c => c.CircuitLimits)
                        .Load();

                    workingDb.AssemblyConfigurations
                        .Include(a => a.DeviceTable_SubPartDeviceId)
                        .Load();

                    workingDb.DeviceTables.Load();
                }

                // Each source is one distribution box (panel and node) with the circuits that need
                // a table; an empty list ends the rule early.
                var sources = _circuitRepository.GetCircuitsRequiringVoltageDropReports(workingDb!, context.CancellationToken);
                
                if (sources.Count == 0)
                {
                    // With nothing to check, the rule passes and marks itself skippable.
                    results.Add(ValidationResult.Pass(RuleName, "没有需要生成☆点对点计算表的有效断路器").WithDetail("Source", "cached").WithDetail(ReportValidationHelper.SkipDetailName, ReportValidationHelper.CanSkipValue));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                var pointToPointTables = ReportFingerprintService.FindReportTablesByType(db, transaction, ReportType);

                // Keyed by circuit GUID; if two tables carry the same GUID, the indexer assignment
                // keeps the one seen last.
                var existingReports = new Dictionary<Guid, (ReportFingerprintInfo Fingerprint, string Handle)>();

                if (pointToPointTables is not null && pointToPointTables.Count > 0)
                {
                    foreach (var tableObjectId in pointToPointTables)
                    {
                        var fingerprint = ReportFingerprintService.GetReportFingerprint(db, transaction, tableObjectId);
                        // Null fingerprints and report types without this prefix are skipped, so
                        // those tables never match a circuit.
                        if (fingerprint is not null && fingerprint.ReportType.StartsWith("PointToPoint_"))
                        {
                            // The circuit id follows the "PointToPoint_" prefix. Fingerprints whose
                            // remaining text is not a GUID are ignored, so their tables count as
                            // missing for every circuit.
                            var circuitIdStr = fingerprint.ReportType.Substring(13);
                            if (Guid.TryParse(circuitIdStr, out var circuitId))
                            {
                                string? handle = null;
                                // Any exception while reading the handle is swallowed and a fixed
                                // text is stored instead, so one bad object id does not abort the
                                // scan.
                                try { handle = tableObjectId.Handle.ToString(); } catch { handle = "xxxxx"; }
                                existingReports[circuitId] = (fingerprint, handle);
                            }
                        }
                    }
                }

                foreach (var source in sources)
                {
                    foreach (var circuit in source.Circuits)
                    {
                        // A circuit with no matching table fails at once and skips the hash
                        // comparison.
                        if (!existingReports.TryGetValue(circuit.CircuitId, out var existing))
                        {
                            results.Add(ValidationResult.Fail(
                                RuleName,
                                Severity,
                                $"回路 [{circuit.CircuitName}] ({source.PanelName}-{source.NodeName}) 缺少☆点对点计算表，需要生成",
                                null)
                                .WithDetail("CircuitId", circuit.CircuitId.ToString())
                                .WithDetail("CircuitName", circuit.CircuitName)
                                .WithDetail("Panel", source.PanelName)
                                .WithDetail("Node", source.NodeName)
                                .WithDetail("Source", "drawing")
                                .WithDetail(ReportValidationHelper.SkipDetailName, ReportValidationHelper.CanSkipValue));
                            continue;
                        }

                        // Present tables are recomputed and compared; the result carries the
                        // handle so a refresh can find the table.
                        var ptpResult = ValidateCircuitReport(workingDb, circuit, source, existing.Fingerprint, existing.Handle, context.CancellationToken);
                        results.Add(ptpResult);
                    }

                    // Filters every result collected so far by Panel and Node detail. Results from
                    // the query-option deserialization failure and the outer catch in
                    // ValidateCircuitReport have no Panel or Node detail, so they are not counted
                    // here.
                    var relevantResults = results.Where(r => r.Details.TryGetValue("Panel", out var p) && p == source.PanelName
                        && r.Details.TryGetValue("Node", out var n) && n == source.NodeName).ToList();
                    // Only a box with both passing and failing circuits gets an extra failure. For
                    // example, box A-1 with C1 passing and C2 failing adds a result with
                    // PassedCount 1 and PassedCircuits "C1".
                    if (relevantResults.Any(r => !r.IsValid) && relevantResults.Any(r => r.IsValid))
                    {
                        // Takes circuit names from the passed results; a missing name key gives
                        // "?", and null or empty names are dropped.
                        var validCircuits = relevantResults.Where(r => r.IsValid).Select(r => r.Details.TryGetValue("CircuitName", out var cn) ? cn?.ToString() : "?").Where(cn => !string.IsNullOrEmpty(cn)).ToList();
                        if (validCircuits.Any())
                        {
                            var handleWarning = "\n\n位于分配箱中的多个回路数据部分基于同一个点对点计算表。\n当前回路数据符合。\n其他回路：" + string.Join("，", validCircuits);
                            results.Add(ValidationResult.Fail(
                                RuleName,
                                Severity,
                                $"位于分配箱 [{source.PanelName}-{source.NodeName}] 的回路的点对点报告数据不符合{handleWarning}",
                                null)
                                .WithDetail("Panel", source.PanelName)
                                .WithDetail("Node", source.NodeName)
                                .WithDetail("PassedCount", validCircuits.Count.ToString())
                                .WithDetail("PassedCircuits", string.Join("，", validCircuits))
                                .WithDetail("CanSkip", ReportValidationHelper.CanSkipValue)
                                .WithDetail(ReportValidationHelper.SkipDetailName, ReportValidationHelper.CanSkipValue));
                        }
                    }
                }

                // Also true when results is empty, such as when every source has zero circuits;
                // this then yields a summary pass over 0 circuits.
                if (results.All(r => r.IsValid))
                {
                    results.Clear();
                    // Counts circuits across all boxes, e.g. two boxes with 3 and 2 circuits give
                    // ValidCount 5 and TotalCount 2.
                    var validCount = sources.Sum(s => s.Circuits.Count);
                    results.Add(ValidationResult.Pass(RuleName, $"所有☆点对点计算表均符合 ({validCount} 个回路，共 {sources.Count} 个分配箱)")
                        .WithDetail("TotalCount", sources.Count.ToString())
                        .WithDetail("ValidCount", validCount.ToString())
                        .WithDetail("ExistingReportsCount", existingReports.Count.ToString()));
                }
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
            catch (Exception ex)
            {
                // Any exception in the pass is logged and appended as one High failure after the
                // results already gathered.
                ErrorLogger.LogException(ex, RuleName + " 执行时发生异常");
                results.Add(ValidationResult.Fail(RuleName, ValidationSeverity.High, "执行" + RuleName.ToLower() + "时发生异常: " + ex.Message, null));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
        }

        /// <summary>
        /// Produces exactly one result per circuit by comparing the stored worksheet hash with a
        /// hash rebuilt from current data using the stored query options.
        /// </summary>
        private ValidationResult ValidateCircuitReport(WorkingDbModel workingDb, CircuitReportData circuit, CircuitSource source, ReportFingerprintInfo existingFingerprint, string tableObjectIdHandle, CancellationToken cancellationToken)
        {
            try
            {
                var sourceKey = $"{source.PanelName}-{source.NodeName}".Trim();

                // Without stored query options the data cannot be rebuilt, so the table is failed
                // and must be regenerated.
                if (string.IsNullOrEmpty(existingFingerprint.QueryOptionsJson))
                {
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        $"回路 [{circuit.CircuitName}] 的☆点对点计算表缺少必要的查询参数信息，请先生成报告",
                        null)
                        .WithDetail("CircuitId", circuit.CircuitId.ToString())
                        .WithDetail("CircuitName", circuit.CircuitName)
                        .WithDetail("Panel", source.PanelName)
                        .WithDetail("Node", source.NodeName)
                        .WithDetail("Source", "cached");
                }

                PointToPointQueryOptions? queryOptions;
                try
                {
                    // Deserialize returns null for a JSON "null" literal; throwing here sends that
                    // case down the same catch path as malformed JSON.
                    queryOptions = JsonSerializer.Deserialize<PointToPointQueryOptions>(existingFingerprint.QueryOptionsJson);
                    if (queryOptions == null)
                        throw new InvalidOperationException("查询参数序列化失败");
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex, $"反序列化 ☆点对点计算表 查询参数失败: {circuit.CircuitName}");
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        $"回路 [{circuit.CircuitName}] 的☆点对点计算表查询参数信息损坏: {ex.Message}",
                        null)
                        .WithDetail("CircuitId", circuit.CircuitId.ToString())
                        .WithDetail("CircuitName", circuit.CircuitName)
                        .WithDetail("Source", "cached");
                }

                // Rebuilds the report rows from the current working database with the same options
                // used when the table was generated, so the two hashes are comparable.
                var pointToPointData = _pointToPointReport.GetPointToPointDataCore(workingDb!, circuit, queryOptions, cancellationToken);
                var currentFingerprint = ReportFingerprintService.CalculatePointToPointFingerprint(pointToPointData, queryOptions);

                if (existingFingerprint.WorksheetHashCode == currentFingerprint)
                {
                    // Measured from DateTime.UtcNow; DateTime subtraction ignores Kind, so the age
                    // is right only if GeneratedAt is stored in UTC. Formatted to one decimal,
                    // e.g. "2.5天".
                    var ageInDays = (DateTime.UtcNow - existingFingerprint.GeneratedAt).TotalDays;
                    return ValidationResult.Pass(RuleName,
                        $"回路 [{circuit.CircuitName}] ({sourceKey}) 的☆点对点计算表数据一致")
                        .WithDetail("CircuitId", circuit.CircuitId.ToString())
                        .WithDetail("CircuitName", circuit.CircuitName)
                        .WithDetail("Panel", source.PanelName)
                        .WithDetail("Node", source.NodeName)
                        .WithDetail("Source", "cached")
                        .WithDetail("GeneratedTime", existingFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("DaysSinceGeneration", $"{ageInDays:F1}天");
                }
                else
                {
                    var ageInDays = (DateTime.UtcNow - existingFingerprint.GeneratedAt).TotalDays;
                    
                    // Returns text that already ends in "。", so it joins directly with the
                    // trailing "请重新生成报告".
                    var changeAnalysis = AnalyzeChangeReason(circuit, existingFingerprint, pointToPointData, queryOptions);
                    
                    // The metadata holds what a refresh needs: the report type, the circuit id as
                    // a one-element JSON GUID array, the stored query options and the table
                    // handle.
                    return ValidationResult.Fail(RuleName, Severity,
                        $"回路 [{circuit.CircuitName}] ({sourceKey}) 的☆点对点计算表数据已变更{changeAnalysis}请重新生成报告",
                        null)
                        .WithDetail("CircuitId", circuit.CircuitId.ToString())
                        .WithDetail("CircuitName", circuit.CircuitName)
                        .WithDetail("Panel", source.PanelName)
                        .WithDetail("Node", source.NodeName)
                        .WithDetail("GeneratedTime", existingFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("DaysSinceGeneration", $"{ageInDays:F1}天")
                        .WithDetail("CachedHash", existingFingerprint.WorksheetHashCode.ToString())
                        .WithDetail("CurrentHash", currentFingerprint.ToString())
                        .WithDetail("Source", "drawing")
                        .WithDetail(ReportValidationHelper.SkipDetailName, ReportValidationHelper.CanSkipValue)
                        .WithMetadata(ValidationDetailType.CanRefresh, ReportValidationHelper.CanSkipValue)
                        .WithMetadata(ValidationDetailType.ReportType, ReportType.ToString())
                        .WithMetadata(ValidationDetailType.CircuitIds, JsonSerializer.Serialize(new List<Guid> { circuit.CircuitId }))
                        .WithMetadata(ValidationDetailType.QueryOptionsJson, existingFingerprint.QueryOptionsJson??string.Empty)
                        .WithMetadata(ValidationDetailType.TableObjectIdHandle, tableObjectIdHandle);
                }
            }
            catch (Exception ex)
            {
                // Any failure while rebuilding or hashing becomes a High failure for this circuit
                // alone, so the other circuits are still checked.
                ErrorLogger.LogException(ex, $"验证☆点对点计算表数据摘要时发生异常，回路: {circuit.CircuitId}");
                return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                    $"验证回路 [{circuit.CircuitName}] 的☆点对点计算表失败: {ex.Message}",
                    null)
                    .WithDetail("CircuitId", circuit.CircuitId.ToString())
                    .WithDetail("CircuitName", circuit.CircuitName);
            }
        }

        /// <summary>
        /// Only a change in device count is detected. For example, a stored count of 4 and a
        /// current count of 6 give "设备数量变化 4→6。". A missing or zero stored count skips the check
        /// and yields the generic attribute-change reason.
        /// </summary>
        private string AnalyzeChangeReason(
            CircuitReportData circuit,
            ReportFingerprintInfo cachedFingerprint,
            PointToPointRow pointToPointData,
            PointToPointQueryOptions? queryOptions)
        {
            try
            {
                var reasons = new List<string>();

                var currentDeviceCount = pointToPointData.Devices.Count;
                var expectedDeviceCount = 0;
                if (cachedFingerprint.DeviceCountPerCircuit != null && cachedFingerprint.DeviceCountPerCircuit.TryGetValue(circuit.CircuitId, out var storedCount))
                    expectedDeviceCount = storedCount;
                if (expectedDeviceCount > 0 && currentDeviceCount != expectedDeviceCount)
                    reasons.Add($"设备数量变化 {expectedDeviceCount}→{currentDeviceCount}");

                return reasons.Any() ? string.Join("，", reasons) + "。" : "。可能原因：设备属性变更";
            }
            catch (Exception)
            {
                // Any exception falls back to the same generic reason, so building the message
                // never fails validation on its own.
                return "。可能原因：设备属性变更";
            }
        }

        /// <summary>
        /// Calling this base hook throws; this rule recomputes fingerprints per circuit in
        /// ValidateCircuitReport instead.
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
        {
            throw new NotSupportedException("PointToPoint 报告指纹计算需要完整的回路数据和查询选项，目前暂不支持");
        }

        /// <summary>
        /// Throws for the same reason; change text for this report comes from AnalyzeChangeReason.
        /// </summary>
        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb)
        {
            throw new NotSupportedException("PointToPoint 报告指纹计算需要完整的回路数据和查询选项，目前暂不支持");
        }
    }
}

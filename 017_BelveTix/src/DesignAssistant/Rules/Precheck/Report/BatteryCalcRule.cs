/*
 * Checks that each DCS cabinet needing backup battery power has a battery calculation table in the
 * drawing whose content still matches the current design data. ValidateAsync preloads circuit and
 * device data, asks the repository which panels need batteries, and indexes the drawing's stored
 * report tables by panel handle read from each table's fingerprint. ValidateSinglePanelFingerprint
 * then rebuilds each panel's report data from the query options saved with its table, recomputes
 * the fingerprint and compares it with the stored hash. A mismatch produces a failure whose
 * metadata holds what is needed to regenerate that panel's table.
 */
using BelveTix.DependencyInjection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using AlriMex.EntityCache.Core;
using SytaRa.Logging;
using SytaRa.Utils;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports;
using BelveTix.Reports.Circuit;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// Report rule for the battery calculation table; its checking runs entirely in the
    /// ValidateAsync override rather than through RecalculateFingerprint and AnalyzeChanges, which
    /// both throw.
    /// </summary>
    public class BatteryCalcRule : ReportValidationRule
    {
        private readonly IBatteryCalcRepository batteryCalcRepository;
        private readonly IBatteryCalcReport batteryCalcReport;
        private readonly ProjectCache? projectCache;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public BatteryCalcRule(IDrawingFingerprintService reportFingerprintService = null, IBatteryCalcRepository repository = null, IBatteryCalcReport report = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            batteryCalcRepository = repository ?? ServiceLocator.GetRequiredService<IBatteryCalcRepository>();
            batteryCalcReport = report ?? ServiceLocator.GetRequiredService<IBatteryCalcReport>();
        }

        public override string RuleId => "BATTERY_CALC_VALIDATION";
        public override string RuleName => "后备电源计算表验证";
        public override string Description => "验证后备电源计算表中的所有内容是否与图纸一致";
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        public override ValidationSeverity Severity => ValidationSeverity.High;
        protected override ReportType ReportType => ReportType.BatteryCalc;
        public override RuleCategory Category => RuleCategory.Report;
        public override double Coefficient => 1.0;

        /// <summary>
        /// Returns one summary pass when no panel needs batteries or when every panel passes;
        /// otherwise one result per required panel, failures included.
        /// </summary>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            var results = new List<ValidationResult>();

            try
            {
                var database = context.Database;
                var transaction = context.Transaction;
                var workingDb = context.WorkingDbModel;
                // Uses the project cache field when set, otherwise builds a report cache from the
                // working database; with no working database the cache stays null.
                var cache = this.projectCache ?? (workingDb != null ? ReportCacheHelper.GetOrCreateReportCache(workingDb) : null);

                if (workingDb != null)
                {
                    // Load() pulls these rows and their included navigations into the EF Core
                    // context, so relationship fixup fills navigation properties on the tracked
                    // entities before the repository and report code reads them.
                    workingDb.Circuits
                        .Include(c => c.EntitiesTable).ThenInclude(e => e.DeviceTable)
                        .Include(c => c.CircuitDevices)
                        .Include(c => c.AssemblyConfiguration)
                        .Include(c => c.CircuitLimits)
                        .Load();
                    workingDb.EntitiesTables.Include(e => e.DeviceTable).Load();
                    workingDb.AssemblyConfigurations.Include(a => a.DeviceTable_SubPartDeviceId).Load();
                    workingDb.DeviceTables.Load();
                }

                // Resolved once and passed into every panel's fingerprint calculation, so all
                // panels are checked against the same alarm duration.
                int alarmTime = BatteryAlarmTime.Effective(
                    BatteryCalcProjectSettings.Current.AlarmMinutes, workingDb);

                var requiredPanels = this.batteryCalcRepository.GetRequiredPanels(workingDb, cache);

                // No panel needs a battery, so there is nothing to match tables against and a
                // single pass is returned early.
                if (requiredPanels.Count == 0)
                {
                    results.Add(ValidationResult.Pass(
                        this.RuleName,
                        "DCS机柜均无需后备电池").WithDetail("结论", "所有DCS机柜均无后备电池需求"));
                    return ValidationRuleResult.Create(
                        this.RuleId,
                        this.RuleName,
                        this.Description,
                        this.Category,
                        this.Coefficient,
                        results);
                }

                var tableIds = ReportFingerprintService.FindReportTablesByType(database, transaction, ReportType);

                // Maps panel entity handle to the stored fingerprint and the table's handle
                // string; a later table for the same panel overwrites an earlier one.
                var storedTables = new Dictionary<string, (ReportFingerprintInfo, string)>();

                if (tableIds != null && tableIds.Count > 0)
                {
                    foreach (ObjectId tableId in tableIds)
                    {
                        var fingerprint = ReportFingerprintService.GetReportFingerprint(database, transaction, tableId);
                        // Tables without a fingerprint, or whose report type lacks the per-panel
                        // prefix, are ignored.
                        if (fingerprint != null && fingerprint.ReportType.StartsWith("BatteryCalc_"))
                        {
                            // "BatteryCalc_" is 12 characters, so this keeps only the panel handle
                            // suffix, e.g. "BatteryCalc_1A2B" gives "1A2B".
                            string panelHandle = fingerprint.ReportType.Substring(12);
                            string tableHandle;
                            // A handle that cannot be read becomes an empty string instead of
                            // stopping the scan; it only ends up in refresh metadata.
                            try { tableHandle = tableId.Handle.ToString(); }
                            catch { tableHandle = ""; }
                            storedTables[panelHandle] = (fingerprint, tableHandle);
                        }
                    }
                }

                foreach (var (drawingId, entityHandle, panelName) in requiredPanels)
                {
                    // A required panel with no matching table fails on its own and the loop moves
                    // on to the next panel.
                    if (!storedTables.TryGetValue(entityHandle, out var stored))
                    {
                        results.Add(ValidationResult.Fail(
                                this.RuleName, this.Severity,
                                $"未找到面板 {panelName} 的后备电源计算表格",
                                null)
                            .WithDetail("面板名称", panelName)
                            .WithDetail("表格对象ID", entityHandle)
                            .WithDetail("失败原因", "后备电源计算报表"));
                        continue;
                    }

                    var panelResult = ValidateSinglePanelFingerprint(workingDb, (drawingId, entityHandle, panelName), stored.Item1, stored.Item2, cache, alarmTime);
                    results.Add(panelResult);
                }

                // requiredPanels is non-empty here and each panel adds exactly one result, so All
                // is not vacuously true; on full success the per-panel passes are replaced by one
                // summary.
                if (results.All(r => r.IsSuccess))
                {
                    results.Clear();
                    results.Add(ValidationResult.Pass(
                        this.RuleName,
                        $"验证通过：共找到 {requiredPanels.Count} 个DCS机柜，且所有计算表的指纹和内容哈希均一致")
                        .WithDetail("DCS机柜数量", requiredPanels.Count.ToString())
                        .WithDetail("计算表数量", storedTables.Count.ToString()));
                }

                var ruleResult = ValidationRuleResult.Create(
                    this.RuleId,
                    this.RuleName,
                    this.Description,
                    this.Category,
                    this.Coefficient,
                    results);

                return ruleResult;
            }
            catch (Exception ex)
            {
                // The results list is not cleared, so per-panel results gathered before the
                // exception stay alongside this error entry.
                ErrorLogger.LogException(ex, $"{this.RuleName}时出错");
                results.Add(ValidationResult.Fail(this.RuleName, ValidationSeverity.High, $"验证{this.RuleName.ToLower()}时发生错误: {ex.Message}"));
                return ValidationRuleResult.Create(
                    this.RuleId,
                    this.RuleName,
                    this.Description,
                    this.Category,
                    this.Coefficient,
                    results);
            }
        }

        /// <summary>
        /// Recomputes one panel's fingerprint from live data and compares it with the stored hash;
        /// every outcome, including exceptions, becomes a ValidationResult so one panel cannot
        /// abort the others.
        /// </summary>
        private ValidationResult ValidateSinglePanelFingerprint(
            jalnenex.workingdb.WorkingDbModel wdb,
            (Guid DrawingId, string EntityHandle, string PanelName) panel,
            ReportFingerprintInfo storedFingerprint,
            string tableObjectIdHandle,
            AlriMex.EntityCache.Core.ProjectCache? cache,
            int alarmTime)
        {
            try
            {
                // Requests sources for this single panel only; an empty result maps to null and is
                // reported as a failure below.
                var source = batteryCalcRepository.GetBatterySources(wdb, cache,
                    new List<PanelSelection>
                    {
                        new PanelSelection { DrawingId = panel.DrawingId, EntityHandle = panel.EntityHandle }
                    }).FirstOrDefault();
                if (source == null)
                {
                    return ValidationResult.Fail(
                        this.RuleName, ValidationSeverity.High,
                        $"无法获取机柜 {panel.PanelName} 的后备电池需求信息", null)
                        .WithDetail("面板名称", panel.PanelName);
                }

                // The stored query options are required to reproduce the report exactly, so
                // without them no fingerprint can be recomputed.
                if (string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
                {
                    return ValidationResult.Fail(
                        this.RuleName, ValidationSeverity.High,
                        $"机柜 {panel.PanelName} 的计算表缺少查询选项信息，无法重算指纹",
                        null)
                        .WithDetail("面板名称", panel.PanelName)
                        .WithDetail("失败原因", "查询选项为空");
                }

                BatteryCalcQueryOptions queryOptions;
                try
                {
                    // A null deserialization result is turned into an exception so it follows the
                    // same failure path as malformed JSON.
                    queryOptions = storedFingerprint.QueryOptionsJson.FromJson<BatteryCalcQueryOptions>()
                        ?? throw new InvalidOperationException("反序列化结果为空");
                    // Replaces whatever panels the saved options listed with just this panel, so
                    // the recalculated data covers the same single panel as the stored table.
                    queryOptions.SelectedPanels = new List<PanelSelection>
                    {
                        new PanelSelection { DrawingId = panel.DrawingId, EntityHandle = panel.EntityHandle }
                    };
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex,
                        $"反序列化查询选项失败: {panel.PanelName}");
                    return ValidationResult.Fail(
                        this.RuleName, ValidationSeverity.High,
                        $"验证机柜 {panel.PanelName} 的计算表查询选项格式错误: {ex.Message}",
                        null)
                        .WithDetail("面板名称", panel.PanelName)
                        .WithDetail("失败原因", "查询选项反序列化失败");
                }

                // Report data is rebuilt with the stored options and the shared alarm time, so the
                // new fingerprint differs from the stored one only when drawing data has changed.
                var reportData = batteryCalcReport.GetBatteryCalcDataCore(wdb, source, queryOptions);
                int currentFingerprint = ReportFingerprintService.CalculateBatteryCalcFingerprint(
                    reportData, queryOptions, alarmTime);

                // Plain integer equality between the hash saved with the table and the freshly
                // computed one.
                bool fingerprintMatch = storedFingerprint.WorksheetHashCode == currentFingerprint;

                if (fingerprintMatch)
                {
                    // Elapsed time is shown to one decimal, e.g. 36 hours since generation gives
                    // "1.5 天".
                    double daysSinceLast = (DateTime.UtcNow - storedFingerprint.GeneratedAt).TotalDays;
                    return ValidationResult.Pass(
                        this.RuleName,
                        $"机柜 {panel.PanelName} 的计算表指纹验证通过，表格内容与图纸一致")
                        .WithDetail("面板名称", panel.PanelName)
                        .WithDetail("验证结论", "内容一致")
                        .WithDetail("表格上次生成时间", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("距离上次生成", $"{daysSinceLast:F1} 天");
                }
                else
                {
                    double daysSinceLast = (DateTime.UtcNow - storedFingerprint.GeneratedAt).TotalDays;
                    var selectionMetadata = new List<PanelSelection>
                    {
                        new PanelSelection { DrawingId = panel.DrawingId, EntityHandle = panel.EntityHandle }
                    };

                    // Besides the two fingerprints for display, the metadata records the report
                    // type, this panel's selection as JSON, the stored query options and the table
                    // handle, and marks the result refreshable.
                    return ValidationResult.Fail(
                        this.RuleName, Severity,
                        $"机柜 {panel.PanelName} 的计算表内容与图纸数据不一致",
                        null)
                        .WithDetail("面板名称", panel.PanelName)
                        .WithDetail("表格上次生成时间", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("距离上次生成", $"{daysSinceLast:F1} 天")
                        .WithDetail("表格指纹", storedFingerprint.WorksheetHashCode.ToString())
                        .WithDetail("当前计算指纹", currentFingerprint.ToString())
                        .WithMetadata(ValidationDetailType.CanRefresh, "true")
                        .WithMetadata(ValidationDetailType.ReportType, ReportType.ToString())
                        .WithMetadata(ValidationDetailType.PanelSelections, JsonSerializer.Serialize(selectionMetadata))
                        .WithMetadata(ValidationDetailType.QueryOptionsJson, storedFingerprint.QueryOptionsJson ?? "")
                        .WithMetadata(ValidationDetailType.TableObjectIdHandle, tableObjectIdHandle);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the repository or report calls so the caller still
                // receives a per-panel result for this cabinet.
                ErrorLogger.LogException(ex,
                    $"验证机柜表格失败: {panel.PanelName}");
                return ValidationResult.Fail(
                    this.RuleName, ValidationSeverity.High,
                    $"验证机柜 {panel.PanelName} 表格时发生错误: {ex.Message}",
                    null)
                    .WithDetail("面板名称", panel.PanelName);
            }
        }

        /// <summary>
        /// Throws whenever called; this rule does its fingerprint recalculation in
        /// ValidateSinglePanelFingerprint instead.
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(
            jalnenex.workingdb.WorkingDbModel workingDb,
            ReportFingerprintInfo storedFingerprint)
        {
            throw new NotImplementedException("BatteryCalcRule uses custom validation logic");
        }

        /// <summary>
        /// Throws whenever called; this rule reports mismatches through the fingerprint detail
        /// fields rather than a change analysis.
        /// </summary>
        protected override string AnalyzeChanges(
            ReportFingerprintInfo storedFingerprint,
            jalnenex.workingdb.WorkingDbModel workingDb)
        {
            throw new NotImplementedException("BatteryCalcRule uses custom validation logic");
        }
    }
}

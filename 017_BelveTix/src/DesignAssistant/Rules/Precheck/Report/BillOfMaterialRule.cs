/*
 * Checks a generated bill-of-material report against the drawing's current device data, plugging
 * its rule identity into the report-validation base class. RecalculateFingerprint queries main and
 * sub device rows from the injected report service and hashes them into a fingerprint.
 * CreateSuccessResult and AnalyzeChanges query the same service again to turn the current row
 * counts into result text. The missing and out-of-date results reuse the base results and add one
 * suggested-action detail.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using System;
using System.Collections.Generic;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.DesignAssistant.Rules.Abstractions;

using BelveTix.AutocadDrawing;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Device.Models;
using SytaRa.Logging;
using jalnenex.workingdb;
using BelveTix.Reports.Models;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// Bill of Material (设备清单) 验证规则
    /// </summary>
    public class BillOfMaterialRule : ReportValidationRule
    {
        /// <summary>
        /// Source of device rows for every query in this rule; it is set once in the constructor
        /// and is never null after it.
        /// </summary>
        private readonly IBillOfMaterialReport _billOfMaterialReport;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public BillOfMaterialRule(IDrawingFingerprintService reportFingerprintService = null, IBillOfMaterialReport report = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            // Any argument passed as null is resolved here, so tests can inject a report while
            // production code passes nothing.
            _billOfMaterialReport = report ?? ServiceLocator.GetRequiredService<IBillOfMaterialReport>();
        }

        /// <summary>
        /// 规则唯一标识
        /// </summary>
        public override string RuleId => "DA_REPORT_006";

        /// <summary>
        /// 规则名称
        /// </summary>
        public override string RuleName => "Bill of Material";

        /// <summary>
        /// 规则描述
        /// </summary>
        public override string Description => "验证设备清单;验证设备数量统计";

        /// <summary>
        /// 规则类型（验证结果）
        /// </summary>
        public override ValidationRuleType RuleType => ValidationRuleType.Report;

        /// <summary>
        /// 问题严重程度
        /// </summary>
        public override BelveTix.DesignAssistant.Validation.Models.ValidationSeverity Severity => BelveTix.DesignAssistant.Validation.Models.ValidationSeverity.High;

        /// <summary>
        /// 报告类型
        /// </summary>
        protected override ReportType ReportType => ReportType.BillOfMaterial;

        /// <summary>
        /// 规则分类
        /// </summary>
        public override RuleCategory Category => RuleCategory.Report;

        /// <summary>
        /// 规则系数（用于加权评分）
        /// </summary>
        public override double Coefficient => 1.0;

        /// <summary>
        /// 重新计算 Fingerprint
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
        {
            try
            {
                // 获取设备报告数据（使用 fingerprint 专用排序，排除 D001/Format 图块）
                var fingerprintOptions = DeviceReportQueryOptions.FingerprintQueryOptions;
                // The fingerprint query options have legend-exclusion enforcement turned off
                // before the query runs.
                fingerprintOptions.EnforceExcludeFromLegend = false;
                // Only the regular and sub rows feed the hash; the grouped rows are discarded, and
                // null sub rows are hashed as an empty list.
                var (regularRows, subRows, groupedRows) =
                    _billOfMaterialReport.GetBillOfMaterialData(workingDb, fingerprintOptions, new DeviceReportFormattingOptions());

                // 计算哈希码
                int hash = ReportFingerprintService.CalculateDeviceReportFingerprint(regularRows, subRows ?? new List<DeviceReportRow>());

                // The fingerprint holds the report type's enum name, the hash and a UTC timestamp;
                // the stored fingerprint argument is not read.
                return new ReportFingerprintInfo
                {
                    ReportType = this.ReportType.ToString(),
                    WorksheetHashCode = hash,
                    GeneratedAt = DateTime.UtcNow
                };
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown, so the caller sees the failure rather
                // than getting a fingerprint built from partial data.
                ErrorLogger.LogException(ex, "BillOfMaterialRule.RecalculateFingerprint",
                    "Failed to recalculate fingerprint", "DesignAssistant", 59);
                throw;
            }
        }

        /// <summary>
        /// 分析 Fingerprint 变化
        /// </summary>
        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb)
        {
            try
            {
                // 获取当前数据
                var fingerprintOptions = new DeviceReportQueryOptions();
                // This method uses a fresh default options object, not the fingerprint-specific
                // options used when hashing.
                fingerprintOptions.EnforceExcludeFromLegend = false;
                var (regularRows, subRows, _) =
                    _billOfMaterialReport.GetBillOfMaterialData(workingDb, fingerprintOptions, new DeviceReportFormattingOptions());

                // A null row list counts as zero, so a query returning null sub rows yields "0
                // 个子设备".
                int regsCount = regularRows?.Count ?? 0;
                int subsCount = subRows?.Count ?? 0;

                // The text reports only the current counts; it does not compare them with the
                // stored fingerprint.
                return $"当前数据：{regsCount} 个主设备，{subsCount} 个子设备";
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "BillOfMaterialRule.AnalyzeChanges",
                    "Failed to analyze changes", "DesignAssistant", 85);
                // Unlike RecalculateFingerprint, a failure here is swallowed and a fixed fallback
                // message is returned.
                return "无法分析变更详情";
            }
        }

        /// <summary>
        /// 创建报告缺失的验证结果
        /// </summary>
        protected override BelveTix.DesignAssistant.Validation.Models.ValidationResult CreateMissingReportResult()
        {
            // The base missing-report result is kept and extended with a suggestion to generate
            // the bill of material.
            var result = base.CreateMissingReportResult()
                .WithDetail("建议操作", "请生成设备清单报告");

            return result;
        }

        /// <summary>
        /// 创建报告过期的验证结果
        /// </summary>
        protected override BelveTix.DesignAssistant.Validation.Models.ValidationResult CreateOutOfDateResult(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint, ReportFingerprintInfo currentFingerprint)
        {
            // The same suggested-action detail is added on top of whatever the base out-of-date
            // result contains.
            var result = base.CreateOutOfDateResult(workingDb, storedFingerprint, currentFingerprint)
                .WithDetail("建议操作", "请生成设备清单报告");

            return result;
        }

        /// <summary>
        /// 创建验证成功的结果
        /// </summary>
        protected override BelveTix.DesignAssistant.Validation.Models.ValidationResult CreateSuccessResult(ReportFingerprintInfo storedFingerprint, DateTime generatedDate, WorkingDbModel workingDb)
        {
            try
            {
                // 获取当前数据用于报告（使用 fingerprint 专用排序，排除 D001/Format 图块）
                var fingerprintOptions = DeviceReportQueryOptions.FingerprintQueryOptions;
                // The options and the query match RecalculateFingerprint, so the counts shown
                // describe the same rows that were hashed.
                fingerprintOptions.EnforceExcludeFromLegend = false;
                var (regularRows, subRows, _) =
                    _billOfMaterialReport.GetBillOfMaterialData(workingDb, fingerprintOptions, new DeviceReportFormattingOptions());

                int regsCount = regularRows?.Count ?? 0;
                int subsCount = subRows?.Count ?? 0;

                // The details carry a list-detail display style, both counts as strings, and the
                // generation time at minute precision, so 14:05:59 shows as 14:05.
                return BelveTix.DesignAssistant.Validation.Models.ValidationResult.Pass(RuleName,
                        $"设备清单报告已生成，主设备 {regsCount} 个，子设备 {subsCount} 个")
                    .WithDetail("router_style", "list-detail")
                    .WithDetail("主设备数", regsCount.ToString())
                    .WithDetail("子设备数", subsCount.ToString())
                    .WithDetail("生成时间", generatedDate.ToString("yyyy-MM-dd HH:mm"));
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, "BillOfMaterialRule.CreateSuccessResult",
                    "Failed to create success result", "DesignAssistant", 130);
                // If querying or formatting fails, the error is logged and the base class's plain
                // success result is returned instead.
                return base.CreateSuccessResult(storedFingerprint, generatedDate, workingDb);
            }
        }
    }
}

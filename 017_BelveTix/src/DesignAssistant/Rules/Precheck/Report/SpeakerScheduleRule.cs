/*
 * Checks that each speaker schedule table in the drawing still matches the current working data,
 * producing one validation result per circuit. ValidateAsync asks the repository which circuits
 * need a report, then reads the fingerprint stored with every speaker schedule table and indexes
 * it by the circuit GUID taken from its report type. For each circuit it reuses the stored query
 * options, re-reads speaker and amplifier data, and recalculates the hash. It then compares that
 * hash with the stored one. Results are collected in one shared list, which drives both the
 * per-source mixed-outcome summary and the final collapse into a single pass message.
 */
using jalnenex.workingdb;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// 扬声器报表指纹验证规则
    /// </summary>
    public class SpeakerScheduleRule : ReportValidationRule
    {
        /// <summary>
        /// Serves two roles: ValidateAsync uses it to choose the circuits that need a report, and
        /// ValidateCircuitWithInMemoryData uses it to re-read each circuit's speaker devices and
        /// amplifier calculation data.
        /// </summary>
        private readonly IDecibelLossReportRepository _decibelLossReportRepository;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public SpeakerScheduleRule(IDrawingFingerprintService reportFingerprintService = null, IDecibelLossReportRepository repository = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            _decibelLossReportRepository = repository ?? ServiceLocator.GetRequiredService<IDecibelLossReportRepository>();
        }

        /// <summary>
        /// 规则ID
        /// </summary>
        public override string RuleId => "PRECHECK_REPORT_SPEAKER_SCHEDULE";

        /// <summary>
        /// 规则名称
        /// </summary>
        public override string RuleName => "扬声器报表指纹验证";

        /// <summary>
        /// 规则描述
        /// </summary>
        public override string Description => "验证扬声器报表指纹，确保报表数据与当前状态一致";

        /// <summary>
        /// 规则类型
        /// </summary>
        public override ValidationRuleType RuleType => ValidationRuleType.Report;

        /// <summary>
        /// 规则严重级别
        /// </summary>
        public override ValidationSeverity Severity => ValidationSeverity.High;

        /// <summary>
        /// 报表类型，用于创建报表实例
        /// </summary>
        protected override ReportType ReportType => ReportType.SpeakerSchedule;

        /// <summary>
        /// 规则分类
        /// </summary>
        public override RuleCategory Category => RuleCategory.Report;

        /// <summary>
        /// 执行扬声器报表验证
        /// </summary>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // Shared across every circuit source; the per-source summary and the final all-valid
            // check both read back the entries added here, so results must carry the 系统/任务 details
            // to be grouped.
            var results = new List<ValidationResult>();

            // Any exception escaping the outer flow appends one failure to whatever results were
            // already gathered rather than discarding them.
            try
            {
                // 获取必要的上下文信息
                var database = context.Database;
                var transaction = context.Transaction;
                var workingDb = context.WorkingDbModel;

                // 预加载数据 - 这确保数据可用于所有子方法
                if (workingDb != null)
                {
                    // Load runs each set's query so its entities are tracked by the context before
                    // the repository reads them; when workingDb is null this step is skipped and
                    // the repository receives null.
                    workingDb.Circuits.Load();
                    workingDb.CircuitDevices.Load();
                    workingDb.AssemblyConfigurations.Load();
                    workingDb.DeviceTables.Load();
                    workingDb.CircuitLimits.Load();
                }

                // 获取符合条件的回路
                var circuits = _decibelLossReportRepository.GetCircuitsRequiringDecibelLossReports(workingDb, context.CancellationToken);

                // 如果没有符合条件的回路，直接返回
                if (circuits.Count == 0)
                {
                    // With no circuits to check, the rule passes at once and never reads tables
                    // from the drawing.
                    results.Add(ValidationResult.Pass(RuleName, "没有找到需要扬声器报表的回路")
                        .WithDetail("状态", "跳过")
                        .WithDetail("处理时间", "true"));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // 获取所有扬声器报表的指纹
                var allReportTables = ReportFingerprintService.FindReportTablesByType(
                    database, transaction, ReportType);

                // 建立从回路ID到报表指纹的映射
                var reportFingerprints = new Dictionary<Guid, ReportFingerprintInfo>();
                // A null or empty table list leaves the map empty, so every circuit later fails as
                // having no speaker table.
                if (allReportTables != null && allReportTables.Count > 0)
                {
                    foreach (var tableId in allReportTables)
                    {
                        var fingerprint = ReportFingerprintService.GetReportFingerprint(
                            database, transaction, tableId);

                        // Only fingerprints whose report type starts with the 16-character prefix
                        // are kept; for example "SpeakerSchedule_" followed by a GUID string
                        // yields that GUID as the key.
                        if (fingerprint != null &&
                            fingerprint.ReportType.StartsWith("SpeakerSchedule_"))
                        {
                            // 从报表类型中提取回路ID
                            var circuitIdStr = fingerprint.ReportType.Substring("SpeakerSchedule_".Length);
                            // A suffix that is not a valid GUID is skipped silently, and when two
                            // tables carry the same circuit GUID the one enumerated later
                            // overwrites the earlier entry.
                            if (Guid.TryParse(circuitIdStr, out Guid circuitId))
                            {
                                reportFingerprints[circuitId] = fingerprint;
                            }
                        }
                    }
                }

                // 每个回路单独验证并创建报表进行比对
                foreach (var circuitSource in circuits)
                {
                    // A circuit source groups several circuits under one panel/node pair, and each
                    // circuit is matched to its own table by CircuitId.
                    foreach (var circuit in circuitSource.Circuits)
                    {
                        // 如果没有找到该回路的报表指纹
                        if (!reportFingerprints.TryGetValue(circuit.CircuitId, out var fingerprintInfo))
                        {
                            results.Add(ValidationResult.Fail(RuleName, Severity,
                                $"回路 {circuit.CircuitName} 在 {circuitSource.PanelName}-{circuitSource.NodeName} 上无扬声器表格",
                                null)
                                .WithDetail("回路ID", circuit.CircuitId.ToString())
                                .WithDetail("回路名称", circuit.CircuitName)
                                .WithDetail("系统", circuitSource.PanelName)
                                .WithDetail("任务", circuitSource.NodeName)
                                .WithDetail("问题类型", "缺少报表")
                                .WithDetail("建议", "请生成扬声器报表")
                                .WithDetail("需要修复", "true"));
                            // Without a stored fingerprint there is nothing to compare against, so
                            // recalculation is skipped for this circuit.
                            continue;
                        }

                        // 使用内存数据重新计算指纹并与存储的指纹比对
                        var validationResult = ValidateCircuitWithInMemoryData(
                            workingDb,
                            circuit,
                            circuitSource,
                            fingerprintInfo,
                            context.CancellationToken);

                        // The per-circuit result carries 系统 and 任务 details on the missing-options,
                        // pass and mismatch paths, which is what lets the summary below find it;
                        // results from the invalid-options and exception paths lack them and are
                        // left out of that summary.
                        results.Add(validationResult);
                    }

                    // 汇总当前回路来源下的验证结果
                    var sourceResults = results
                        .Where(r => r.Details != null
                            && r.Details.TryGetValue("系统", out var panel) && Equals(panel, circuitSource.PanelName)
                            && r.Details.TryGetValue("任务", out var node) && Equals(node, circuitSource.NodeName))
                        .ToList();

                    // The summary is added only when a source has both passing and failing
                    // circuits; if all of its circuits fail, or all pass, no extra entry is
                    // written.
                    if (sourceResults.Any(r => r.IsValid) && sourceResults.Any(r => !r.IsValid))
                    {
                        var failedCircuitNames = sourceResults
                            .Where(r => !r.IsValid)
                            .Select(r => r.Details.TryGetValue("回路名称", out var name) ? name?.ToString() : null)
                            .Where(name => !string.IsNullOrEmpty(name))
                            .ToList();

                        // Failing results without a 回路名称 detail are dropped from the name list, so
                        // the summary is skipped if none of the failures has a name.
                        if (failedCircuitNames.Any())
                        {
                            var failedSummary = "未通过的回路: " + string.Join(", ", failedCircuitNames);
                            results.Add(ValidationResult.Fail(RuleName, Severity,
                                $"系统 {circuitSource.PanelName}-{circuitSource.NodeName} 上部分回路的扬声器报表不一致，{failedSummary}",
                                null)
                                .WithDetail("系统", circuitSource.PanelName)
                                .WithDetail("任务", circuitSource.NodeName)
                                .WithDetail("未通过回路数量", failedCircuitNames.Count.ToString())
                                .WithDetail("未通过回路", string.Join(", ", failedCircuitNames))
                                .WithDetail("需要修复", "true")
                                .WithDetail("建议", "请生成扬声器报表"));
                        }
                    }
                }

                // 所有回路均通过验证
                if (results.All(r => r.IsValid))
                {
                    // When every result passed, the per-circuit entries are replaced by one
                    // summary; for example, sources with 3 and 4 circuits give "共7个回路，2个回路来源". If
                    // any result failed, all per-circuit entries, including passes, are kept.
                    results.Clear();
                    var totalCircuits = circuits.Sum(s => s.Circuits.Count);
                    results.Add(ValidationResult.Pass(RuleName,
                        $"所有回路的扬声器报表指纹验证通过，共{totalCircuits}个回路，{circuits.Count}个回路来源")
                        .WithDetail("回路来源数量", circuits.Count.ToString())
                        .WithDetail("扬声器回路数量", totalCircuits.ToString())
                        .WithDetail("报表数量", reportFingerprints.Count.ToString()));
                }
            }
            catch (Exception ex)
            {
                // Logs the exception before the failure is recorded so the stack trace is kept
                // even though only the message reaches the result.
                ErrorLogger.LogException(ex, $"{RuleName}执行时发生错误");
                results.Add(ValidationResult.Fail(RuleName, Severity,
                    $"验证出错：执行{RuleName.ToLower()}时发生异常: {ex.Message}", null));
            }

            // Reached both after normal completion and after the catch, so the returned result
            // always includes every entry collected so far.
            return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
        }

        /// <summary>
        /// 使用内存数据验证单个回路的扬声器报表
        /// </summary>
        /// <param name="workingDb">工作数据库</param>
        /// <param name="circuit">回路</param>
        /// <param name="circuitSource">回路来源</param>
        /// <param name="storedFingerprint">存储的指纹信息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>验证结果</returns>
        private ValidationResult ValidateCircuitWithInMemoryData(
            WorkingDbModel workingDb,
            CircuitReportData circuit,
            CircuitSource circuitSource,
            ReportFingerprintInfo storedFingerprint,
            System.Threading.CancellationToken cancellationToken)
        {
            // Failures from the repository calls or the hash calculation are caught below and
            // reported against this single circuit, so the other circuits are still checked.
            try
            {
                // 构建回路名称，包括系统和任务
                var circuitName = (circuitSource.PanelName + "-" + circuitSource.NodeName).Trim();

                // 检查指纹是否有查询选项数据
                if (string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
                {
                    // Without stored query options the report cannot be reproduced with the same
                    // filters, so the circuit fails before any data is read.
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        "回路 " + circuit.CircuitName + " 的扬声器报表缺少查询选项数据",
                        null)
                        .WithDetail("回路ID", circuit.CircuitId.ToString())
                        .WithDetail("回路名称", circuit.CircuitName)
                        .WithDetail("系统", circuitSource.PanelName)
                        .WithDetail("任务", circuitSource.NodeName)
                        .WithDetail("问题类型", "缺少查询选项");
                }

                // Options are taken from the stored fingerprint rather than built fresh, so the
                // recalculated hash uses the same query as when the report was produced.
                SpeakerScheduleQueryOptions queryOptions;
                // A JSON literal null is turned into an exception, so it ends up in the same
                // failure path as malformed JSON.
                try
                {
                    // 反序列化查询选项
                    queryOptions = JsonSerializer.Deserialize<SpeakerScheduleQueryOptions>(storedFingerprint.QueryOptionsJson)
                        ?? throw new InvalidOperationException("反序列化查询选项返回了空值");
                }
                catch (Exception ex)
                {
                    // This failure carries no 系统/任务 details, so the per-source summary in
                    // ValidateAsync does not count it.
                    ErrorLogger.LogException(ex, "反序列化查询选项时出错，回路: " + circuit.CircuitName);
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        "验证回路 " + circuit.CircuitName + " 时查询选项格式无效: " + ex.Message,
                        null)
                        .WithDetail("回路ID", circuit.CircuitId.ToString())
                        .WithDetail("回路名称", circuit.CircuitName)
                        .WithDetail("问题类型", "无效的查询选项");
                }

                // 使用仓储直接获取扬声器设备数据
                List<SpeakerScheduleDevice> currentSpeakers =
                    _decibelLossReportRepository.GetHierarchicalSpeakerScheduleDevices(
                        workingDb,
                        circuit.CircuitId,
                        queryOptions,
                        cancellationToken);

                // 获取功放数据
                var currentAmplifierData = _decibelLossReportRepository.GetSpeakerScheduleCalculationData(
                    workingDb,
                    circuit.CircuitId,
                    cancellationToken);

                // 计算实际内存中数据的哈希码
                int inMemoryHash = ReportFingerprintService.CalculateSpeakerScheduleFingerprint(currentSpeakers, currentAmplifierData, queryOptions);

                // 比对哈希值
                var hashMatches = storedFingerprint.WorksheetHashCode == inMemoryHash;

                // 如果哈希值匹配，验证通过
                if (hashMatches)
                {
                    // Age is measured against UtcNow; for example, a report generated 36 hours
                    // earlier shows "1.5 天".
                    var reportAge = DateTime.UtcNow - storedFingerprint.GeneratedAt;
                    var daysDifference = reportAge.TotalDays;

                    // A matching hash means speakers, amplifier data and options hash to the same
                    // value as when the table was generated.
                    return ValidationResult.Pass(RuleName,
                        $"回路 {circuit.CircuitName} 在 {circuitName} 上的扬声器报表指纹验证通过")
                        .WithDetail("回路ID", circuit.CircuitId.ToString())
                        .WithDetail("回路名称", circuit.CircuitName)
                        .WithDetail("系统", circuitSource.PanelName)
                        .WithDetail("任务", circuitSource.NodeName)
                        .WithDetail("验证方式", "新版本比较")
                        .WithDetail("报表生成时间", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("报表年龄(天数)", $"{daysDifference:F1} 天");
                }

                // The age is recomputed on the mismatch path so the failure shows the same age
                // detail as a pass would.
                var reportAgeAlt = (DateTime.UtcNow - storedFingerprint.GeneratedAt).TotalDays;

                // The difference text only explains the mismatch in the message; the pass/fail
                // decision was already made from the hash comparison.
                var detailedDifferences = AnalyzeDetailedDifferences(circuit, storedFingerprint, currentSpeakers);

                // 若哈希值不匹配，返回失败结果
                return ValidationResult.Fail(RuleName, Severity,
                    $"回路 {circuit.CircuitName} 在 {circuitName} 上的扬声器报表数据不一致 (详细差异: {detailedDifferences})",
                    null)
                    .WithDetail("回路ID", circuit.CircuitId.ToString())
                    .WithDetail("回路名称", circuit.CircuitName)
                    .WithDetail("系统", circuitSource.PanelName)
                    .WithDetail("任务", circuitSource.NodeName)
                    .WithDetail("报表生成时间", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                    .WithDetail("报表年龄(天数)", $"{reportAgeAlt:F1} 天")
                    .WithDetail("存储的哈希值", storedFingerprint.WorksheetHashCode.ToString())
                    .WithDetail("当前数据哈希值", inMemoryHash.ToString())
                    .WithDetail("建议", "请生成扬声器报表")
                    .WithDetail("需要修复", "true");
            }
            catch (Exception ex)
            {
                // Logged with the circuit GUID, since the failure below carries only the ID and
                // the name.
                ErrorLogger.LogException(ex, $"验证扬声器报表时发生错误，回路ID: {circuit.CircuitId}");
                return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                    $"验证回路 {circuit.CircuitName} 扬声器报表时发生异常: {ex.Message}",
                    null)
                    .WithDetail("回路ID", circuit.CircuitId.ToString())
                    .WithDetail("回路名称", circuit.CircuitName);
            }
        }

        /// <summary>
        /// 分析扬声器报表数据的详细差异
        /// </summary>
        /// <param name="circuit">回路报表数据</param>
        /// <param name="fingerprintInfo">存储的指纹信息</param>
        /// <param name="currentSpeakers">当前扬声器设备列表</param>
        /// <returns>差异描述字符串</returns>
        private string AnalyzeDetailedDifferences(
            CircuitReportData circuit,
            ReportFingerprintInfo fingerprintInfo,
            List<SpeakerScheduleDevice> currentSpeakers)
        {
            // Collects difference descriptions that are joined into one string at the end;
            // currently only a device-count change can be added.
            var differenceList = new List<string>();

            try
            {
                // 获取存储的设备数量
                int reportDeviceCount = 0;
                // The current count includes every device the hierarchical query returned for this
                // circuit.
                int currentDeviceCount = currentSpeakers.Count;

                // 检查是否可以从指纹中获取设备数量
                if (fingerprintInfo.DeviceCountPerCircuit != null &&
                    fingerprintInfo.DeviceCountPerCircuit.TryGetValue(circuit.CircuitId, out int storedCount))
                {
                    // When the fingerprint has no per-circuit count, reportDeviceCount stays 0 and
                    // the comparison below is skipped.
                    reportDeviceCount = storedCount;
                }

                // 检查设备数量差异
                if (reportDeviceCount > 0 && currentDeviceCount != reportDeviceCount)
                {
                    // For example, a stored count of 5 and 7 current devices produces "5 → 7".
                    differenceList.Add($"相比上次生成报表，设备数量变化: {reportDeviceCount} → {currentDeviceCount}");
                }

                if (differenceList.Any())
                {
                    // Differences are joined with "; " and a note on likely causes is appended.
                    return string.Join("; ", differenceList) + " (可能的原因: 配置更改、设备添加/删除)";
                }

                // Returned when the hash differs but the stored and current device counts agree or
                // no count was stored.
                return "无明显设备差异，可能为哈希算法或格式变更";
            }
            catch (Exception)
            {
                // Any error during analysis yields the same generic text, so the caller's failure
                // message is still built.
                return "无明显设备差异，可能为哈希算法或格式变更";
            }
        }

        /// <summary>
        /// 实现基类抽象方法 - 重新计算报表指纹
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
        {
            // 此方法不会被直接使用，因为我们总是使用新版本的比较方法
            throw new NotSupportedException("扬声器报表总是使用新版本验证方式");
        }

        /// <summary>
        /// 实现基类抽象方法 - 分析变更差异
        /// </summary>
        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb)
        {
            // 此方法不会被直接使用，因为我们总是使用新版本的比较方法
            throw new NotSupportedException("扬声器报表总是使用新版本验证方式");
        }
    }
}

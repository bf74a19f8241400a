/*
 * Checks that each decibel-loss report table in the drawing still matches the circuit data it was
 * built from. ValidateAsync gets the circuits that need such a report from the repository. It
 * indexes the existing report tables by the circuit id read from each fingerprint's report type.
 * Then it grades every circuit: a circuit with no table fails, and a circuit with a table goes to
 * ValidateCircuitDecibelLossReport, which reruns the stored query and compares hashes. Tables with
 * no matching circuit add one more failure. If every result is valid, the list is replaced by a
 * single summary pass.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using SytaRa.Logging;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Data.Interfaces;
using BelveTix.Reports.Models;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.DecibelLoss;
using BelveTix.AutocadDrawing.Models;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// 校验分流设备（放大器、扬声器）的最大声压衰减报表数据与Fingerprint是否一致
    /// 声压衰减报表需要根据查询选项重新查询数据，计算Fingerprint并比较
    /// 新增功能：检测是否有新增回路需要添加报表
    /// </summary>
    public class DecibelLossRule : ReportValidationRule
    {
        /// <summary>
        /// Identity and grading members read by ValidationRuleResult.Create and by the base report
        /// rule; ReportType selects which drawing tables FindReportTablesByType returns.
        /// </summary>
        public override string RuleId => "2.13";
        public override string RuleName => "最大声压衰减报表一致性校验";
        public override string Description => "校验分流设备的最大声压衰减报表数据与Fingerprint是否一致（需要重新查询数据并计算Fingerprint比较）";
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        public override ValidationSeverity Severity => ValidationSeverity.High;
        protected override ReportType ReportType => ReportType.DecibelLoss;

        /// <summary>
        /// 规则分类
        /// </summary>
        /// <summary>The command that regenerates the decibel loss reports.</summary>
        private const string DecibelLossCommandName = "atreport_db_loss";

        /// <summary>
        /// Passed into every ValidationRuleResult.Create call in this class, on the early-exit,
        /// normal and exception paths alike.
        /// </summary>
        public override BelveTix.DesignAssistant.Validation.Models.RuleCategory Category => BelveTix.DesignAssistant.Validation.Models.RuleCategory.Report;
        /// <summary>
        /// Supplies the circuit list, the recursive child-circuit ids, the aggregated device rows
        /// and the per-circuit calculation data that feed the hash recomputation.
        /// </summary>
        private readonly IDecibelLossReportRepository _decibelLossReportRepository;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public DecibelLossRule(IDrawingFingerprintService reportFingerprintService = null, IDecibelLossReportRepository repository = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            // The locator is consulted only when no repository is passed, and only once, here at
            // construction; later calls reuse the stored instance.
            _decibelLossReportRepository = repository ?? ServiceLocator.GetRequiredService<IDecibelLossReportRepository>();
        }

        /// <summary>
        /// 执行声压衰减报表一致性校验
        /// </summary>
        /// <param name="context">校验上下文</param>
        /// <returns>校验结果</returns>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // One list collects per-circuit results, the missing-report failures and the
            // leftover-table failure, so the final "all valid" check sees every outcome together.
            var results = new List<ValidationResult>();

            try
            {
                // 从上下文获取必要参数
                var database = context.Database;
                var transaction = context.Transaction;
                var workingDb = context.WorkingDbModel;

                // ✅ 在查询之前先显式加载所有关联数据
                if (workingDb != null)
                {
                    // Loading each set brings its rows into the context before the repository
                    // queries run. When WorkingDbModel is null, this step is skipped and null is
                    // passed to the repository as is.
                    workingDb.Circuits.Load();
                    workingDb.CircuitDevices.Load();
                    workingDb.AssemblyConfigurations.Load();
                    workingDb.DeviceTables.Load();
                    workingDb.CircuitLimits.Load();
                }

                // 获取总回路源和需要生成报表的回路信息
                var circuitSources = _decibelLossReportRepository.GetCircuitsRequiringDecibelLossReports(workingDb, context.CancellationToken);

                // With no circuits to check, the rule returns one Pass marked as skipped with a
                // "no records" explanation, and never reads any report tables.
                if (circuitSources.Count == 0)
                {
                    results.Add(ValidationResult.Pass(RuleName, "当前圖檔無分流設備回路需要進行聲壓衰減計算,檢查通過")
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_RuleExecution, RuleValidationConstants.ResultValue_Skipped)
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_FilterExplanation, BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultValue_NoRecords));
                    return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // 使用报表指纹服务查找现有报表表格
                var reportTableIds = ReportFingerprintService.FindReportTablesByType(database, transaction, ReportType);
                // Keyed by circuit id; each value holds the table's fingerprint and the table
                // handle as text, which is only used for display.
                var existingReportFingerprints = new Dictionary<Guid, (ReportFingerprintInfo, string)>(); // 字典：CircuitId -> (Fingerprint, TableObjectId)

                // 读取现有报表的 Fingerprint
                if (reportTableIds != null && reportTableIds.Count > 0)
                {
                    foreach (var tableId in reportTableIds)
                    {
                        // Tables without a fingerprint, or whose report type lacks the
                        // DecibelLoss_ prefix, are ignored.
                        var fingerprint = ReportFingerprintService.GetReportFingerprint(database, transaction, tableId);
                        // 只处理声压衰减设备类型的报表（带 DecibelLoss_ 前缀的报表类型）
                        if (fingerprint != null && fingerprint.ReportType.StartsWith("DecibelLoss_"))
                        {
                            // 尝试从报表类型中提取 CircuitId（格式：DecibelLoss_{CircuitId}）
                            var circuitIdStr = fingerprint.ReportType.Substring(12); // "DecibelLoss_".Length = 12
                            // The text after the 12-character prefix must parse as a GUID, as in
                            // "DecibelLoss_" followed by a circuit GUID; any other suffix drops
                            // the table silently.
                            if (Guid.TryParse(circuitIdStr, out var parsedCircuitId))
                            {
                                string tableObjectIdStr;
                                try
                                {
                                    // If reading the handle throws, the table is still kept under
                                    // the text "Unknown" rather than being lost from the
                                    // comparison.
                                    tableObjectIdStr = tableId.Handle.ToString();
                                }
                                catch
                                {
                                    tableObjectIdStr = "Unknown";
                                }

                                // Indexer assignment means a second table for the same circuit id
                                // replaces the first, so only one table per circuit is ever
                                // checked.
                                existingReportFingerprints[parsedCircuitId] = (fingerprint, tableObjectIdStr);
                            }
                        }
                    }
                }

                // 对每个回路源进行校验
                foreach (var panelSource in circuitSources)
                {
                    // Every circuit of every panel source is graded, so one source with three
                    // circuits yields three results.
                    foreach (var circuit in panelSource.Circuits)
                    {
                        // 检查该回路是否有对应的报表
                        if (!existingReportFingerprints.TryGetValue(circuit.CircuitId, out var reportData))
                        {
                            // A missing table is reported with the panel and node names and marked
                            // as skipped for the fix step; the loop then moves to the next
                            // circuit.
                            results.Add(ValidationResult.Fail(RuleName, Severity,
                                $"回路【{circuit.CircuitName}】在 {panelSource.PanelName}-{panelSource.NodeName} 层未产生最大声压衰减计算报告表格,请运行【FCDecibelLoss】重新生成报告",
                                null)
                                .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitId, circuit.CircuitId.ToString())
                                .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitName, circuit.CircuitName)
                                .WithDetail(RuleValidationConstants.ResultKey_PanelName, panelSource.PanelName)
                                .WithDetail(RuleValidationConstants.ResultKey_NodeName, panelSource.NodeName)
                                .WithDetail(RuleValidationConstants.ResultKey_FixReason, $"回路此圖層尚未產生最大聲壓衰減計算報告")
                                .WithDetail(RuleValidationConstants.ResultKey_RuleExecution, RuleValidationConstants.ResultValue_Skipped));
                            // Skips the hash check because there is no stored fingerprint to
                            // compare with.
                            continue;
                        }

                        // 该回路有报表，进行详细校验
                        var result = ValidateCircuitDecibelLossReport(workingDb, circuit, panelSource, 
                            reportData.Item1, reportData.Item2, context.CancellationToken);
                        // The helper catches its own exceptions and returns a Fail, so one broken
                        // circuit does not stop the others from being checked.
                        results.Add(result);
                    }
                }

                // 检查新增回路：现有报表中是否有不存在于当前数据源中的回路
                var circuitSourceIds = circuitSources.SelectMany(p => p.Circuits.Select(c => c.CircuitId)).ToHashSet();
                // Example: tables exist for circuits A, B and C, but the sources list only A and
                // B, so C's table is the one extra entry.
                var extraReports = existingReportFingerprints.Where(kvp => !circuitSourceIds.Contains(kvp.Key)).ToList();

                // Fingerprints carry no version, so every leftover table is listed.
                if (extraReports.Any())
                {
                    // Empty strings are dropped; if nothing is left, no failure is added even
                    // though extra tables exist.
                    var extraReportNames = extraReports
                            .Select(kvp => kvp.Value.Item2.Replace("DecibelLoss_", "")).Where(hash => !string.IsNullOrEmpty(hash)).ToList();
                    
                    if (extraReportNames.Any())
                    {
                        var newMessage = $"系统新增回路需要添加最大声压衰减计算报告，现有但未使用的报告: {string.Join(", ", extraReportNames)}。请运行 FCDecibelLoss 命令更新报表。";
                        
                        // One combined failure lists all leftover tables rather than one result
                        // per table, and it is also marked as skipped for the fix step.
                        results.Add(ValidationResult.Fail(RuleName, Severity, newMessage, null)
                            .WithDetail(RuleValidationConstants.ResultKey_FixReason, newMessage)
                            .WithDetail(RuleValidationConstants.ResultKey_ExtraHashes, string.Join(", ", extraReportNames))
                            .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_RuleExecution, RuleValidationConstants.ResultValue_Skipped)); // 标记不参与修复
                    }
                }

                // 如果所有校验结果均通过，添加通过结果
                if (results.All(r => r.IsValid))
                {
                    // Only when nothing failed are the per-circuit passes discarded in favour of
                    // one summary pass. Any failure keeps the full detailed list, passes included.
                    results.Clear();
                    // Counts circuits across all sources; for example, panels with 3 and 4
                    // circuits give 7.
                    var totalCircuits = circuitSources.Sum(p => p.Circuits.Count);
                    results.Add(ValidationResult.Pass(RuleName, $"所有分流设备回路最大声压衰减报表数据与Fingerprint数据一致可以匹配到对应的源数据(可以获得)。已通过检查{totalCircuits}个分流设备回路")
                        .WithDetail("verifiedCircuits", totalCircuits.ToString())
                        .WithDetail("totalDecibelLossCircuits", totalCircuits.ToString())
                        .WithDetail("verifiedReports", existingReportFingerprints.Count.ToString()));
                }

                // Normal exit; the list holds either the single summary pass or every individual
                // result.
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
            catch (Exception ex)
            {
                // Results added before the exception stay in the list, and this failure is
                // appended after them.
                ErrorLogger.LogException(ex, $"{RuleName}校验过程中发生错误");
                results.Add(ValidationResult.Fail(RuleName, ValidationSeverity.High, 
                    $"{RuleName.ToLower()}检查过程中发生异常: {ex.Message}", null));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }
        }

        /// <summary>
        /// 校验单个回路的最大声压衰减报表与Fingerprint
        /// </summary>
        private ValidationResult ValidateCircuitDecibelLossReport(WorkingDbModel workingDb, CircuitReportData circuit, 
            CircuitSource source, ReportFingerprintInfo storedFingerprint, string tableObjectId, System.Threading.CancellationToken cancellationToken)
        {
            // Every path returns one ValidationResult; an unexpected exception becomes a
            // High-severity Fail in the catch below.
            try
            {
                // Trim removes only outer whitespace; an empty panel or node name still leaves its
                // hyphen inside.
                var panelNodeName = $"{source.PanelName}-{source.NodeName}".Trim();

                // 1. 检查 Fingerprint 是否存在
                if (string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
                {
                    // Without the stored options, the original query cannot be rebuilt, so the
                    // circuit fails before any data is read.
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        $"回路【{circuit.CircuitName}】的Fingerprint中缺少查询选项信息",
                        null)
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitId, circuit.CircuitId.ToString())
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitName, circuit.CircuitName)
                        .WithDetail(RuleValidationConstants.ResultKey_PanelName, source.PanelName)
                        .WithDetail(RuleValidationConstants.ResultKey_NodeName, source.NodeName)
                        .WithDetail(RuleValidationConstants.ResultKey_FixReason, "Fingerprint中缺少查询选项信息");
                }

                // 2. 从Fingerprint中恢复查询选项
                DecibelLossQueryOptions queryOptions;
                try
                {
                    // JsonSerializer returns null for a literal "null" payload; the throw sends
                    // that case into the same catch as malformed JSON, so both give one "invalid"
                    // message.
                    queryOptions = System.Text.Json.JsonSerializer.Deserialize<DecibelLossQueryOptions>(storedFingerprint.QueryOptionsJson) 
                        ?? throw new InvalidOperationException("无法反序列化查询选项");
                }
                catch (Exception ex)
                {
                    // The circuit name is logged here because the failure result below carries
                    // only the id and name, not the exception.
                    ErrorLogger.LogException(ex, $"反序列化回路查询选项失败: {circuit.CircuitName}");
                    return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                        $"回路【{circuit.CircuitName}】的Fingerprint查询选项数据无效: {ex.Message}",
                        null)
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitId, circuit.CircuitId.ToString())
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitName, circuit.CircuitName)
                        .WithDetail(RuleValidationConstants.ResultKey_FixReason, "Fingerprint查询选项数据无效");
                }

                // 3. 使用查询选项重新查询设备数据
                List<System.Guid> circuitIdsToQuery;
                // The stored options decide the scope: with child circuits included, the
                // repository's recursive id list is used; otherwise only this circuit's id.
                if (queryOptions.IncludeChildCircuits)
                {
                    // 递归获取所有回路ID（包括子回路）
                    circuitIdsToQuery = _decibelLossReportRepository.GetAllCircuitIdsRecursive(workingDb, circuit.CircuitId, cancellationToken);
                }
                else
                {
                    circuitIdsToQuery = new List<System.Guid> { circuit.CircuitId };
                }

                // The same options that produced the report drive the re-query, so an unchanged
                // drawing should give the same device rows.
                List<DecibelLossDevice> devices = _decibelLossReportRepository.GetAggregatedDeviceData(
                    workingDb,
                    circuitIdsToQuery,
                    queryOptions,
                    cancellationToken);

                // 4. 获取单个回路的计算数据（包含父回路聚合计算结果）
                var calculationData = _decibelLossReportRepository.GetCircuitCalculationData(workingDb, circuit.CircuitId, cancellationToken);

                // 5. 使用查询结果重新计算Fingerprint
                var calculatedHash = ReportFingerprintService.CalculateDecibelLossFingerprint(
                    devices,
                    calculationData,
                    queryOptions);

                // 6. 比较 Fingerprint（只比较Fingerprint）
                if (storedFingerprint.WorksheetHashCode == calculatedHash)
                {
                    // ✅ 一致：查询到的数据可以匹配到对应的源数据
                    var reportAge = DateTime.UtcNow - storedFingerprint.GeneratedAt;

                    // On a match, the result records when the fingerprint was made and its age in
                    // days to one decimal; for example, 36 hours shows as 1.5天.
                    return ValidationResult.Pass(RuleName,
                        $"回路【{circuit.CircuitName}】在 {panelNodeName} " +
                        $"的最大声压衰减报表可以匹配到对应的源数据(可以获得)")
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitId, circuit.CircuitId.ToString())
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitName, circuit.CircuitName)
                        .WithDetail(RuleValidationConstants.ResultKey_PanelName, source.PanelName)
                        .WithDetail(RuleValidationConstants.ResultKey_NodeName, source.NodeName)
                        .WithDetail("queryResult", ReportFormatConstants.StatusValues.Resolved)
                        .WithDetail("fingerprintGenerated", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("ageInDays", $"{reportAge.TotalDays:F1}天");
                }
                else
                {
                    // ❌ 不一致：查询到的数据无法匹配到对应的源数据
                    var reportAge = DateTime.UtcNow - storedFingerprint.GeneratedAt;
                    // The change summary is text only; pass or fail was already decided by the
                    // hash comparison.
                    var changeAnalysis = AnalyzeChanges(circuit, storedFingerprint, devices);

                    // A mismatch records both hash values and the regeneration command, and is
                    // marked as skipped for the fix step.
                    return ValidationResult.Fail(RuleName, Severity,
                        $"回路【{circuit.CircuitName}】在 {panelNodeName} " +
                        $"的最大声压衰减报表无法匹配到对应的源数据(不可获得)，" +
                        $"检测到数据变更：{changeAnalysis}。请运行 {DecibelLossCommandName} 命令更新报表。",
                        null)
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitId, circuit.CircuitId.ToString())
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitName, circuit.CircuitName)
                        .WithDetail(RuleValidationConstants.ResultKey_PanelName, source.PanelName)
                        .WithDetail(RuleValidationConstants.ResultKey_NodeName, source.NodeName)
                        .WithDetail("fingerprintGenerated", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("ageInDays", $"{reportAge.TotalDays:F1}天")
                        .WithDetail("storedHash", storedFingerprint.WorksheetHashCode.ToString())
                        .WithDetail("calculatedHash", calculatedHash.ToString())
                        .WithDetail("fixCommand", DecibelLossCommandName)
                        .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_RuleExecution, RuleValidationConstants.ResultValue_Skipped);
                }
            }
            catch (Exception ex)
            {
                // Errors from the repository, the hashing or the result building land here and are
                // logged with the circuit id.
                ErrorLogger.LogException(ex, 
                    $"校验最大声压衰减报表失败 - 回路ID: {circuit.CircuitId}");
                return ValidationResult.Fail(RuleName, ValidationSeverity.High,
                    $"回路【{circuit.CircuitName}】的最大声压衰减报表Fingerprint校验时发生错误: {ex.Message}",
                    null)
                    .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitId, circuit.CircuitId.ToString())
                    .WithDetail(BelveTix.DesignAssistant.Rules.Abstractions.RuleValidationConstants.ResultKey_CircuitName, circuit.CircuitName);
            }
        }

        /// <summary>
        /// 分析数据变更原因
        /// </summary>
        private string AnalyzeChanges(CircuitReportData circuit, ReportFingerprintInfo storedFingerprint, List<DecibelLossDevice> devices)
        {
            try
            {
                // This counts the aggregated rows, which include child circuits when the stored
                // options asked for them.
                var currentDeviceCount = devices.Count;
                var storedDeviceCount = 0;

                // The stored count comes from the fingerprint's per-circuit map; a missing map or
                // a missing entry leaves it at 0.
                if (storedFingerprint.DeviceCountPerCircuit != null
                    && storedFingerprint.DeviceCountPerCircuit.TryGetValue(circuit.CircuitId, out var circuitCount))
                {
                    storedDeviceCount = circuitCount;
                }

                var changes = new List<string>();

                // A stored count of 0 turns off the count comparison. Example: stored 5 and
                // current 7 gives "设备数量从5个变为7", followed by the closing "。".
                if (storedDeviceCount > 0 && currentDeviceCount != storedDeviceCount)
                {
                    changes.Add($"设备数量从{storedDeviceCount}个变为{currentDeviceCount}");
                }

                if (changes.Any())
                {
                    return string.Join("；", changes) + "。";
                }
                else
                {
                    // With no count difference to report, a generic "content changed" message is
                    // returned, since the hashes already differ.
                    return "数据源可能已更新（设备数量未变化但内容已变更）。";
                }
            }
            catch (Exception)
            {
                // Any error while building the summary falls back to the same generic text, so the
                // caller's failure message is always complete.
                return "数据源可能已更新（设备数量未变化但内容已变更）。";
            }
        }

        /// <summary>
        /// 重新计算报表指纹 - 本规则使用CheckReportFingerprint，此方法不会被调用
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(WorkingDbModel workingDb, ReportFingerprintInfo storedFingerprint)
        {
            // ValidateAsync in this class does its own per-circuit check and does not call this
            // base hook; calling it throws.
            throw new NotImplementedException("此规则使用CheckReportFingerprint方法进行校验");
        }

        /// <summary>
        /// 分析数据变更 - 本规则使用CheckReportFingerprint，此方法不会被调用
        /// </summary>
        protected override string AnalyzeChanges(ReportFingerprintInfo storedFingerprint, WorkingDbModel workingDb)
        {
            // The parameterless-circuit overload is the base class hook; this rule's own
            // comparison uses the private overload above, and calling this one throws.
            throw new NotImplementedException("此规则使用CheckReportFingerprint方法进行校验");
        }
    }
}

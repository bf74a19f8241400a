/*
 * Checks that each lump-sum power table in an AutoCAD drawing still matches the current design,
 * one table per circuit on every extreme path returned by the voltage-drop repository.
 * ValidateAsync reads the report tables from the drawing database inside the context's transaction
 * and indexes them by the circuit GUID embedded in each fingerprint's report type. It then walks
 * every circuit of every source, handing matched tables to ValidateCircuit. ValidateCircuit
 * rebuilds the table data from the working database using the stored query options, compares
 * hashes, and on a mismatch asks BuildDetailedDiffMessage for a reason. Per-path summaries are
 * added for partially failing paths, and an all-pass run is collapsed into one aggregate result.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Data.Interfaces;
using BelveTix.DesignAssistant.Rules.Abstractions;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.workingdb;

namespace BelveTix.DesignAssistant.Rules.Precheck.Report
{
    /// <summary>
    /// 集总功率明细表合规性检查规则
    /// 
    /// 业务目的：
    /// 检查图纸中的集总功率明细表与实际系统设计是否一致
    /// 
    /// 检查逻辑：
    /// 1. 查找所有极限路径回路
    /// 2. 查找集总功率明细表类型的报告表
    /// 3. 逐个比对回路：
    ///    - 如果回路没有对应表格 → 报错
    ///    - 如果表格需要刷新 → 报错
    /// 4. 按极限路径汇总不一致的回路
    /// 5. 只有所有回路都匹配才通过
    /// </summary>
    public class LumpSumRule : ReportValidationRule
    {
        // ⭐ 唯一规则ID和规则名称
        public override string RuleId => "LumpSum";
        /// <summary>
        /// RuleName is the title of every result and the prefix in logged errors. The outer catch
        /// lower-cases it, which leaves these Chinese characters unchanged.
        /// </summary>
        public override string RuleName => "集总功率明细表";
        public override string Description => "检查集总功率明细表是否与实际设计一致，确认是否需要刷新（保留原始表格）";

        // ⭐ 规则类型、严重程度、报告类型
        public override ValidationRuleType RuleType => ValidationRuleType.Report;
        /// <summary>
        /// This severity is used for missing-table, mismatch and partial-path failures. The
        /// parse-failure and exception branches pass ValidationSeverity.High explicitly instead.
        /// </summary>
        public override ValidationSeverity Severity => ValidationSeverity.High;
        /// <summary>
        /// ReportType picks which tables FindReportTablesByType returns. It is also written into
        /// the refresh metadata of mismatch results.
        /// </summary>
        protected override ReportType ReportType => ReportType.LumpSum;
        public override RuleCategory Category => RuleCategory.Report;

        /// <summary>
        /// Supplies the extreme-path sources, each a panel/node pair with its circuits, that define
        /// which circuits must have a table.
        /// </summary>
        private readonly IVoltageDropReportRepository _voltageDropRepository;
        /// <summary>
        /// Rebuilds the current lump-sum row for one circuit, so its hash can be compared with the
        /// stored one.
        /// </summary>
        private readonly ILumpSumReport _lumpSumReport;

        /// <summary>
        /// Null arguments are resolved through the service locator.
        /// </summary>
        public LumpSumRule(IDrawingFingerprintService reportFingerprintService = null, IVoltageDropReportRepository repository = null, ILumpSumReport lumpSumReport = null)
            : base(reportFingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>())
        {
            // Each dependency is taken from the argument when given and otherwise from the service
            // locator. GetRequiredService is used, so an unregistered service fails at
            // construction rather than during validation.
            _voltageDropRepository = repository ?? ServiceLocator.GetRequiredService<IVoltageDropReportRepository>();
            _lumpSumReport = lumpSumReport ?? ServiceLocator.GetRequiredService<ILumpSumReport>();
        }

        #region ReportValidationRule 抽象方法实现

        /// <summary>
        /// 执行规则校验
        /// </summary>
        public override async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
        {
            // One list collects per-circuit results and per-path summaries. On success it is
            // replaced by a single pass result, so its contents depend on the outcome.
            var results = new List<ValidationResult>();

            // Any exception thrown here is logged and added as a failure. Results gathered before
            // the exception stay in the list.
            try
            {
                var db = context.Database;
                var tr = context.Transaction;
                var workingDb = context.WorkingDbModel;

                // 1. 查找所有极限路径回路
                var voltageDropSources = _voltageDropRepository.GetCircuitsRequiringVoltageDropReports(
                    workingDb, context.CancellationToken);

                // With no extreme-path sources the rule passes at once and never reads the
                // drawing's tables.
                if (voltageDropSources.Count == 0)
                {
                    results.Add(ValidationResult.Pass(RuleName, "该图纸中没有极限路径回路")
                        .WithDetail("回路数量", "0")
                        .WithDetail("是否跳过检查", "是"));

                    return ValidationRuleResult.Create(
                        RuleId, RuleName, Description, Category, Coefficient, results);
                }

                // 2. 查找所有集总功率明细表
                var lumpSumTables = ReportFingerprintService.FindReportTablesByType(db, tr, ReportType);

                // 构建字典：按回路ID索引集总功率明细表
                // Key: CircuitId, Value: (Fingerprint, ObjectIdHandle)
                var lumpSumTableMap = new Dictionary<Guid, (ReportFingerprintInfo Fingerprint, string ObjectIdHandle)>();

                // A null or empty table collection leaves the map empty. Every circuit then gets a
                // missing-table failure.
                if (lumpSumTables != null && lumpSumTables.Count > 0)
                {
                    foreach (var objectId in lumpSumTables)
                    {
                        var fingerprint = ReportFingerprintService.GetReportFingerprint(db, tr, objectId);

                        // If reading the handle throws, the handle stays an empty string. The
                        // table is still indexed, but its refresh metadata will carry no handle.
                        string objectIdHandle = "";
                        try
                        {
                            objectIdHandle = objectId.Handle.ToString();
                        }
                        catch { }

                        // ⭐ 只处理 LumpSum_{circuitId} 格式
                        if (fingerprint != null && fingerprint.ReportType.StartsWith("LumpSum_"))
                        {
                            // The offset 8 is the length of "LumpSum_", so the rest of the report
                            // type is parsed as the circuit GUID; for example "LumpSum_3f2a…"
                            // yields the GUID after the underscore.
                            var idString = fingerprint.ReportType.Substring(8); // 去掉 "LumpSum_"
                            // Report types whose suffix is not a valid GUID are skipped. If two
                            // tables carry the same circuit GUID, the later one overwrites the
                            // earlier one in the map.
                            if (Guid.TryParse(idString, out var circuitId))
                            {
                                lumpSumTableMap[circuitId] = (fingerprint, objectIdHandle);
                            }
                        }
                    }
                }

                // 3. ⭐ 逐个极限路径、逐个回路比对 ⭐
                foreach (var sourceData in voltageDropSources)
                {
                    foreach (var circuit in sourceData.Circuits)
                    {
                        // A circuit with no indexed table fails immediately, with no hash check.
                        // Its 面板 and 节点 details let the per-path summary below pick it up.
                        if (!lumpSumTableMap.TryGetValue(circuit.CircuitId, out var tableInfo))
                        {
                            results.Add(ValidationResult.Fail(
                                RuleName,
                                Severity,
                                $"回路 {circuit.CircuitName}（{sourceData.PanelName}/{sourceData.NodeName}）缺少集总功率明细表",
                                null)
                                .WithDetail("回路ID", circuit.CircuitId.ToString())
                                .WithDetail("回路名称", circuit.CircuitName)
                                .WithDetail("面板", sourceData.PanelName)
                                .WithDetail("节点", sourceData.NodeName)
                                .WithDetail("问题类型", "缺少报告表")
                                .WithDetail("处理建议", "刷新报告表")
                                .WithDetail("是否需要插入表格", "是"));
                        }
                        else
                        {
                            // The stored fingerprint and handle travel with the circuit, so a
                            // mismatch result can point back to the exact table to refresh.
                            var circuitResult = ValidateCircuit(
                                workingDb, circuit, sourceData, tableInfo.Fingerprint, tableInfo.ObjectIdHandle, context.CancellationToken);
                            results.Add(circuitResult);
                        }
                    }

                    // 4. 汇总当前极限路径下不一致的回路
                    var sourceResults = results
                        .Where(r => r.Details.TryGetValue("面板", out var panel) && Equals(panel, sourceData.PanelName)
                                 && r.Details.TryGetValue("节点", out var node) && Equals(node, sourceData.NodeName))
                        .ToList();

                    // The filter keeps results whose 面板 and 节点 details equal this source's,
                    // including results added for earlier sources with the same pair. A summary is
                    // added only when that set mixes passes and failures. For example, on P1/N1
                    // with circuit A passing and B failing, one summary is added with the text
                    // "需要刷新的回路：B". If A and B both fail, no summary is added. Failures built
                    // without panel/node details, such as invalid query options or an exception,
                    // are not counted.
                    if (sourceResults.Any(r => r.IsValid) && sourceResults.Any(r => !r.IsValid))
                    {
                        var failedCircuitNames = sourceResults
                            .Where(r => !r.IsValid)
                            .Select(r => r.Details.TryGetValue("回路名称", out var name) ? name?.ToString() : null)
                            .Where(name => !string.IsNullOrEmpty(name))
                            .ToList();

                        // Failures without a 回路名称 detail, such as earlier summaries, are dropped
                        // here. A non-empty list is needed before a summary is written.
                        if (failedCircuitNames.Any())
                        {
                            var failedSummary = "需要刷新的回路：" + string.Join("、", failedCircuitNames);

                            results.Add(ValidationResult.Fail(
                                RuleName,
                                Severity,
                                $"极限路径 {sourceData.PanelName}/{sourceData.NodeName} 中部分回路的集总功率明细表不一致，{failedSummary}",
                                null)
                                .WithDetail("面板", sourceData.PanelName)
                                .WithDetail("节点", sourceData.NodeName)
                                .WithDetail("不一致的回路数量", failedCircuitNames.Count.ToString())
                                .WithDetail("不一致的回路名称", string.Join("、", failedCircuitNames))
                                .WithDetail("是否需要刷新整条路径", "是")
                                .WithDetail("处理建议", "刷新报告表"));
                        }
                    }
                }

                // 5. 比对通过统计
                var allPassed = results.All(r => r.IsValid);
                // All() is true for an empty list, so sources that have no circuits also reach
                // this pass branch.
                if (allPassed)
                {
                    // Per-circuit pass results are discarded, and one aggregate pass replaces
                    // them.
                    results.Clear();

                    // For example, sources with 3 and 2 circuits give 5. The table count reported
                    // beside it is the number of distinct circuit GUIDs found in the drawing,
                    // which can differ from this total.
                    var totalCircuits = voltageDropSources.Sum(s => s.Circuits.Count);

                    results.Add(ValidationResult.Pass(
                        RuleName,
                        $"所有极限路径回路的集总功率明细表检查通过，共涉及 {totalCircuits} 个回路、{voltageDropSources.Count} 条极限路径")
                        .WithDetail("极限路径数量", voltageDropSources.Count.ToString())
                        .WithDetail("总回路数量", totalCircuits.ToString())
                        .WithDetail("匹配的表格数量", lumpSumTableMap.Count.ToString()));
                }
            }
            catch (Exception ex)
            {
                // The log entry and the failure message both use the exception's message. This
                // failure carries no panel or node details.
                ErrorLogger.LogException(ex, $"{RuleName}执行失败");

                results.Add(ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    $"检查{RuleName.ToLower()}失败，错误：{ex.Message}"));
            }

            // The same factory call is used on the early-exit path, so every outcome returns with
            // identical rule metadata.
            return ValidationRuleResult.Create(
                RuleId, RuleName, Description, Category, Coefficient, results);
        }

        /// <summary>
        /// 校验单个回路的集总功率明细表
        /// </summary>
        private ValidationResult ValidateCircuit(
            WorkingDbModel workingDb,
            CircuitReportData circuit,
            CircuitSource sourceData,
            ReportFingerprintInfo storedFingerprint,
            string objectIdHandle,
            CancellationToken cancellationToken)
        {
            try
            {
                // Trim removes only outer whitespace. A missing panel or node still leaves its
                // slash in place, giving "/N1" or "P1/".
                var location = (sourceData.PanelName + "/" + sourceData.NodeName).Trim();

                // Without stored query options the current data cannot be rebuilt, so the circuit
                // fails before any hash is computed.
                if (string.IsNullOrEmpty(storedFingerprint.QueryOptionsJson))
                {
                    return ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        "回路 " + circuit.CircuitName + " 的集总功率明细表缺少查询选项",
                        null)
                        .WithDetail("回路ID", circuit.CircuitId.ToString())
                        .WithDetail("回路名称", circuit.CircuitName)
                        .WithDetail("面板", sourceData.PanelName)
                        .WithDetail("节点", sourceData.NodeName)
                        .WithDetail("问题类型", "缺少查询选项");
                }

                // The options used to rebuild the data are the ones stored with the table, so the
                // comparison reproduces the table's original query.
                LumpSumQueryOptions options;
                try
                {
                    // A JSON literal null turns into an exception here. It is then handled in the
                    // same way as malformed JSON.
                    options = JsonSerializer.Deserialize<LumpSumQueryOptions>(storedFingerprint.QueryOptionsJson)
                        ?? throw new InvalidOperationException("查询选项反序列化结果为空");
                }
                catch (Exception ex)
                {
                    // Parse errors are caught locally, so this failure carries their own problem
                    // type. The outer catch of this method is not reached.
                    ErrorLogger.LogException(ex, "解析集总功率明细表查询选项失败：" + circuit.CircuitName);

                    return ValidationResult.Fail(
                        RuleName,
                        ValidationSeverity.High,
                        "检查回路 " + circuit.CircuitName + " 失败，查询选项无效：" + ex.Message,
                        null)
                        .WithDetail("回路ID", circuit.CircuitId.ToString())
                        .WithDetail("回路名称", circuit.CircuitName)
                        .WithDetail("问题类型", "查询选项无效");
                }

                // 获取当前设计中的报告表数据
                var currentRowData = _lumpSumReport.GetLumpSumDataCore(
                    workingDb, circuit, options, cancellationToken);

                // 计算当前设计中的表格哈希
                var currentHash = ReportFingerprintService.CalculateLumpSumFingerprint(currentRowData, options);

                // An equal hash is the only pass condition. Every other outcome of this method is
                // a failure.
                if (storedFingerprint.WorksheetHashCode == currentHash)
                {
                    // The age is measured from the stored GeneratedAt to DateTime.UtcNow and shown
                    // with one decimal. For example, 36 hours becomes "1.5天".
                    var storedAge1 = DateTime.UtcNow - storedFingerprint.GeneratedAt;
                    var storedDays1 = storedAge1.TotalDays;

                    return ValidationResult.Pass(
                        RuleName,
                        $"回路 {circuit.CircuitName}（{location}）集总功率明细表数据与实际一致")
                        .WithDetail("回路ID", circuit.CircuitId.ToString())
                        .WithDetail("回路名称", circuit.CircuitName)
                        .WithDetail("面板", sourceData.PanelName)
                        .WithDetail("节点", sourceData.NodeName)
                        .WithDetail("状态", "通过")
                        .WithDetail("报告表构造时间", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                        .WithDetail("表格存在时间", $"{storedDays1:F1}天");
                }

                // The age is computed again for the mismatch result, the same way as in the pass
                // branch.
                var storedAge = DateTime.UtcNow - storedFingerprint.GeneratedAt;
                var storedDays = storedAge.TotalDays;

                // Builds the human-readable reason embedded in the failure text. When no specific
                // cause is found, it returns a generic hash message.
                var ret = BuildDetailedDiffMessage(circuit, storedFingerprint, currentRowData, options);

                // The metadata carries everything needed to refresh this one table. That includes
                // the refresh flag, the report type, a JSON list holding only this circuit's GUID,
                // the original query options, and the table handle.
                return ValidationResult.Fail(
                    RuleName,
                    Severity,
                    $"回路 {circuit.CircuitName}（{location}）集总功率明细表数据不一致：{ret}，请刷新报告表",
                    null)
                    .WithDetail("回路ID", circuit.CircuitId.ToString())
                    .WithDetail("回路名称", circuit.CircuitName)
                    .WithDetail("面板", sourceData.PanelName)
                    .WithDetail("节点", sourceData.NodeName)
                    .WithDetail("报告表构造时间", storedFingerprint.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss"))
                    .WithDetail("表格存在时间", $"{storedDays:F1}天")
                    .WithDetail("存储哈希值", storedFingerprint.WorksheetHashCode.ToString())
                    .WithDetail("实际哈希值", currentHash.ToString())
                    .WithDetail("处理建议", "刷新报告表")
                    .WithDetail("是否需要刷新报告表", "是")
                    .WithMetadata(ValidationDetailType.CanRefresh, "是")
                    .WithMetadata(ValidationDetailType.ReportType, ReportType.ToString())
                    .WithMetadata(ValidationDetailType.CircuitIds, JsonSerializer.Serialize(new List<Guid> { circuit.CircuitId }))
                    .WithMetadata(ValidationDetailType.QueryOptionsJson, storedFingerprint.QueryOptionsJson ?? string.Empty)
                    .WithMetadata(ValidationDetailType.TableObjectIdHandle, objectIdHandle);
            }
            catch (Exception ex)
            {
                // This catch covers data rebuilding, hashing and result building. Its failure has
                // only the circuit ID and name as details.
                ErrorLogger.LogException(ex, $"校验集总功率明细表失败，回路ID：{circuit.CircuitId}");

                return ValidationResult.Fail(
                    RuleName,
                    ValidationSeverity.High,
                    "检查回路 " + circuit.CircuitName + " 失败，错误：" + ex.Message,
                    null)
                    .WithDetail("回路ID", circuit.CircuitId.ToString())
                    .WithDetail("回路名称", circuit.CircuitName);
            }
        }

        /// <summary>
        /// 构建详细的差异说明
        /// </summary>
        private string BuildDetailedDiffMessage(
            CircuitReportData circuit,
            ReportFingerprintInfo storedFingerprint,
            LumpSumRow currentRowData,
            LumpSumQueryOptions options)
        {
            try
            {
                // This is the device count in the freshly rebuilt row, which is compared against
                // the count recorded when the table was generated.
                var currentDeviceCount = currentRowData.Devices.Count;

                // The stored count defaults to 0 when the fingerprint has no per-circuit
                // dictionary or no entry for this circuit.
                int storedDeviceCount = 0;
                if (storedFingerprint.DeviceCountPerCircuit != null &&
                    storedFingerprint.DeviceCountPerCircuit.TryGetValue(circuit.CircuitId, out var storedCount))
                {
                    storedDeviceCount = storedCount;
                }

                var diffReasons = new List<string>();

                // A stored count of 0 suppresses this reason, whether it is absent or truly zero.
                // For example, stored 4 and current 6 produce a device-count message, while stored
                // 0 and current 6 fall through to the generic message.
                if (storedDeviceCount > 0 && currentDeviceCount != storedDeviceCount)
                {
                    diffReasons.Add($"器件数量变更的原始表格具有 {storedDeviceCount} 个器件：现有器件 {currentDeviceCount} 个");
                }

                // The reasons are joined with no separator and end with "。". In practice the list
                // holds at most one reason.
                if (diffReasons.Any())
                {
                    return string.Join("", diffReasons) + "。";
                }

                // Equal or unknown device counts with differing hashes mean that some other data
                // in the drawing changed the hash.
                return "数据哈希值不一致（可能其他图纸数据发生了变化）";
            }
            catch (Exception)
            {
                // Any exception, for example a null device list, yields the same generic message.
                // The caller can therefore always build its failure text.
                return "数据哈希值不一致（可能其他图纸数据发生了变化）";
            }
        }

        /// <summary>
        /// 该规则不使用此方法，校验逻辑在 ValidateAsync 中
        /// </summary>
        protected override ReportFingerprintInfo RecalculateFingerprint(
            WorkingDbModel workingDb,
            ReportFingerprintInfo storedFingerprint)
        {
            throw new NotImplementedException("LumpSumRule 的指纹计算逻辑已整合到 ValidateAsync 中");
        }

        /// <summary>
        /// 该规则不使用此方法，差异说明在 ValidateAsync 中生成
        /// </summary>
        protected override string AnalyzeChanges(
            ReportFingerprintInfo storedFingerprint,
            WorkingDbModel workingDb)
        {
            throw new NotImplementedException("LumpSumRule 的指纹计算逻辑已整合到 ValidateAsync 中");
        }
        #endregion
    }
}

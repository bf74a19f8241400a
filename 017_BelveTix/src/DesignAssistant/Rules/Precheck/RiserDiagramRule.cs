/*
 * Checks that the devices found in the drawing's riser elements match the circuit devices recorded
 * on the card side, comparing both as sets of circuit-id and handle pairs. The validation method
 * reads the drawing side first and stops with a medium-severity failure if that set is empty.
 * Otherwise it loads the card side, takes the set differences both ways and adds one result: a
 * high-severity failure with a detail text built by the helper, or a pass. Any exception becomes a
 * critical failure, so a rule result is still returned.
 */
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.AutocadDrawing.Models;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;

namespace BelveTix.DesignAssistant.Rules.Precheck;

/// <summary>
/// 圈(回路)图与卡片信息完整性校验规则。
/// 按设备编号集合对比图纸中的线性回路与卡片信息中的线性回路。
/// 判据：缺少/多出对比设备编号集合。
/// 不通过级别：高。
/// </summary>
public class RiserDiagramRule : IValidationRule
{
    private readonly IDrawingFingerprintService _fingerprintService;
    private readonly ICircuitDevicesRepository _circuitDevicesRepository;

    public RiserDiagramRule(
        IDrawingFingerprintService? fingerprintService = null,
        ICircuitDevicesRepository? circuitDevicesRepository = null)
    {
        // When a dependency argument is null, the constructor resolves that service from the
        // ServiceLocator, which allows either injection or default construction.
        _fingerprintService = fingerprintService ?? ServiceLocator.GetRequiredService<IDrawingFingerprintService>();
        _circuitDevicesRepository = circuitDevicesRepository ?? ServiceLocator.GetRequiredService<ICircuitDevicesRepository>();
    }

    public string RuleId => "DRY-IC-COMPLIANCE-018";
    public string RuleName => "圈(回路)图与卡片信息完整性";
    public string Description => "校验图纸中的线性回路（圈图）与卡片中的线性回路，按设备编号集合对比，确保图纸与卡片设备编号一致";
    public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
    public RuleCategory Category => RuleCategory.CircuitAndDevice;
    public double Coefficient => 3.0;

    public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        var results = new List<ValidationResult>();

        try
        {
            // 1) 图纸侧：读取立管图中的设备元素
            var riserElements = _fingerprintService.FindRiserDeviceElements(context.Database, context.Transaction);
            // The record gives value equality on both fields, so the hash set drops duplicate
            // pairs and the count is of distinct pairs.
            var drawingSet = riserElements.Select(e => new DeviceLoopPair(e.OriginalDrawingId, e.OriginalHandle)).ToHashSet();

            // Returning here means the card repository is never queried when the drawing yields
            // nothing to compare.
            if (drawingSet.Count == 0)
            {
                results.Add(ValidationResult.Fail(
                    RuleId,
                    ValidationSeverity.Medium,
                    "图纸中未找到两条路由线的设备信息（首/末器件），无法提取线性回路信息",
                    new Dictionary<string, object> { ["检测到的选项"] = "图纸与卡片设备编号集合对比", ["检测方式"] = "XData 分组识别" }));

                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
            }

            // 2) 卡片侧：统一使用WorkingDbModel获取卡片线性回路信息
            var circuitDeviceEntities = _circuitDevicesRepository.GetUniqueCircuitDeviceEntities(context.WorkingDbModel, default);
            var cardSet = circuitDeviceEntities
                .Select(e => new DeviceLoopPair(e.DrawingId, e.EntityHandle))
                .ToHashSet();

            // 3) 按设备编号集合对比
            var missingDevices = cardSet.Except(drawingSet).ToList();
            var extraDevices = drawingSet.Except(cardSet).ToList();

            if (missingDevices.Any() || extraDevices.Any())
            {
                // The full element lists are passed so the helper can pick sample handles for the
                // differing pairs.
                var detail = BuildDetailText(extraDevices, missingDevices, riserElements, circuitDeviceEntities);

                results.Add(ValidationResult.Fail(
                    RuleId,
                    ValidationSeverity.High,
                    detail,
                    new Dictionary<string, object>
                    {
                        ["检测到的选项"] = "图纸与卡片设备编号集合对比",
                        ["图纸侧设备数量"] = drawingSet.Count,
                        ["卡片侧设备数量"] = cardSet.Count,
                        ["缺少数量"] = missingDevices.Count,
                        ["多余数量"] = extraDevices.Count,
                        ["检测方式"] = "设备编号集合"
                    }));
            }
            else
            {
                // Both differences are empty here, so the drawing count also equals the card
                // count.
                results.Add(ValidationResult.Pass(RuleId, $"线性回路设备编号一致（共 {drawingSet.Count} 台）"));
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and turned into a critical failure rather than rethrown, and
            // control falls through to the normal return.
            ErrorLogger.LogException(ex);
            results.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Critical, $"规则校验失败: {ex.Message}"));
        }

        return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, results);
    }

    /// <summary>
    /// The helper writes an extra-devices section and then a missing-devices section, each with a
    /// count and up to five sample handles.
    /// </summary>
    private string BuildDetailText(
        List<DeviceLoopPair> extra,
        List<DeviceLoopPair> missing,
        List<RiserDeviceXData> drawingElements,
        List<CircuitDeviceEntityInfo> cardElements)
    {
        var lines = new List<string>();

        if (extra.Any())
        {
            lines.Add($"多出的线性回路设备编号数量：{extra.Count}");
            // Samples follow the order of the drawing element list, so the first five matching
            // elements are shown.
            var extraSamples = drawingElements
                .Where(e => extra.Contains(new DeviceLoopPair(e.OriginalDrawingId, e.OriginalHandle)))
                .Take(5)
                .Select(e => e.OriginalHandle)
                .ToList();
            if (extraSamples.Any())
            {
                lines.Add("图纸中存在额外线性回路设备编号，如：");
                lines.AddRange(extraSamples);
            }
            // For example, 7 extra pairs list five handles and then a line reporting the remaining
            // 2.
            if (extra.Count > 5)
            {
                lines.Add($"……另有 {extra.Count - 5} 个");
            }
        }

        if (missing.Any())
        {
            // A blank line separates the two sections only when the extra section has already
            // written lines.
            if (lines.Any()) lines.Add(string.Empty);
            lines.Add($"缺少的线性回路设备编号数量：{missing.Count}");
            // Card-side samples are matched on DrawingId and EntityHandle, the same key that was
            // used to build the card set.
            var missingSamples = cardElements
                .Where(e => missing.Contains(new DeviceLoopPair(e.DrawingId, e.EntityHandle)))
                .Take(5)
                .Select(e => e.EntityHandle)
                .ToList();
            if (missingSamples.Any())
            {
                lines.Add("在图纸中缺少线性回路中的设备编号，如：");
                lines.AddRange(missingSamples);
            }
            if (missing.Count > 5)
            {
                lines.Add($"……另有 {missing.Count - 5} 个");
            }
        }

        // The lines are joined with the platform newline, and the resulting text becomes the
        // failure message.
        return string.Join(System.Environment.NewLine, lines);
    }

    // 键类型：回路标识 + 设备编号
    private sealed record DeviceLoopPair(Guid CircuitId, string DeviceNumber);
}

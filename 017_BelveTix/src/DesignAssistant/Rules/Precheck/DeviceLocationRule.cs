/*
 * Checks every addressable device that has location info in the current drawing database and
 * reports each one whose Y coordinate is null. The repository lookup is keyed by the database
 * fingerprint parsed as a Guid. An empty device list gives one pass, and a list with no missing Y
 * gives one pass that states the device count. Otherwise each device without a Y coordinate gets
 * its own high-severity failure with metadata. Any exception becomes one critical failure.
 */
using SytaRa.Logging;
using BelveTix.Data;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelveTix.DesignAssistant.Rules.Precheck;

public class DeviceLocationRule : IValidationRule
{
    private readonly IDeviceLocationRepository deviceLocationRepository;

    public DeviceLocationRule(
        IDeviceLocationRepository? deviceLocationRepository = null)
    {
        // Uses the given repository when one is passed in; otherwise it falls back to the service
        // locator.
        this.deviceLocationRepository = deviceLocationRepository
            ?? ServiceLocator.GetRequiredService<IDeviceLocationRepository>();
    }

    private static readonly string ruleId = "INFORMATION_DeviceLocationMissing";
    private static readonly string description = "检查项目专有表(项目编码)中Y坐标为空的设备";

    public string RuleId => ruleId;

    public string RuleName => "应填写项目专有表(项目编码)的Y坐标";

    public string Description => description;

    public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;

    public RuleCategory Category => RuleCategory.CircuitAndDevice;

    public double Coefficient => 3.0;

    public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        var resultList = new List<ValidationResult>();
        try
        {
            // A null or malformed fingerprint throws here, and the catch block turns that into the
            // critical failure.
            var fingerprintGuid = Guid.Parse(context.Database.FingerprintGuid);
            // The synchronous repository call runs on the thread pool. A token cancelled before
            // the call starts makes the await throw, which also ends in the catch block.
            var allDevices = await Task.Run(
                () => deviceLocationRepository.GetAddressableDevicesWithLocationInfo(context.WorkingDbModel, fingerprintGuid),
                context.CancellationToken);

            // Returns early so that a project with no devices passes instead of reporting zero
            // devices set.
            if (allDevices.Count == 0)
            {
                resultList.Add(ValidationResult.Pass(RuleId, "项目专有表(项目编码)中无设备数据，跳过校验。"));
                return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, resultList);
            }

            // Only a null Y coordinate counts as missing; the X coordinate is not checked.
            var missingDevices = allDevices
                .Where(d => d.LocY == null)
                .ToList();

            if (missingDevices.Count == 0)
            {
                resultList.Add(ValidationResult.Pass(RuleId, $"项目专有表(项目编码)中已设置 {allDevices.Count} 个设备的Y坐标，校验通过。"));
            }
            else
            {
                // Adds one failure per device, so three devices missing Y give three results.
                foreach (var device in missingDevices)
                {
                    // Replaces a null part number with a placeholder, so neither the message nor
                    // the metadata carries null.
                    var partNo = device.PartNo ?? "未知料号";
                    var layer = device.GetDisplayLabel();
                    var message = $"项目专有表(项目编码)中设备（料号：{partNo}，标注：{layer}）——Y坐标未填写";
                    // Coordinates are written with three decimals, so an X of 12.5 is stored as
                    // "12.500".
                    resultList.Add(ValidationResult.Fail(
                        RuleId,
                        ValidationSeverity.High,
                        message)
                        .WithMetadata("RuleType", "ProjectMetadata")
                        .WithMetadata("EntityHandle", device.EntityHandle)
                        .WithMetadata("DrawingId", device.DrawingId.ToString())
                        .WithMetadata("PartNo", partNo)
                        .WithMetadata("DisplayLabel", layer)
                        .WithMetadata("CurrentLocX", device.LocX.ToString("F3"))
                        .WithMetadata("CurrentLocY", device.LocY.ToString("F3")));
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and turned into a result rather than thrown to the caller.
            ErrorLogger.LogException(ex);
            resultList.Add(ValidationResult.Fail(
                RuleId,
                ValidationSeverity.Critical,
                $"项目专有表(项目编码)Y坐标校验失败：{ex.Message}")
                .WithDetail("ErrorType", ex.GetType().Name)
                .WithDetail("StackTrace", ex.StackTrace ?? string.Empty));
        }
        // After an exception partway through the loop, the list holds the failures already added
        // plus the critical one.
        return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, resultList);
    }
}

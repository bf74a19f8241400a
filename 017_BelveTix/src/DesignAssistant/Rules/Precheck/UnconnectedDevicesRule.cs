/*
 * Checks each device on the current drawing against the number of circuit connections it should
 * have, and reports a failure for each device that falls short. Connections come from the
 * drawing's non-origin circuit device rows, and declared inputs come from its device type rows;
 * both are grouped by entity handle. Power-typed inputs are left out of the count when no
 * non-origin circuit device uses a power type. RequiredConnections turns a device's declared
 * quantity and input counts into the target, and IsPrimaryAcPower decides which types count as
 * power.
 */
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using BelveTix.DesignAssistant.Validation;
using BelveTix.DesignAssistant.Validation.Interfaces;
using BelveTix.DesignAssistant.Validation.Models;
using ValidationResult = BelveTix.DesignAssistant.Validation.Models.ValidationResult;
using BelveTix.Reports;
using Microsoft.EntityFrameworkCore;

namespace BelveTix.DesignAssistant.Rules.Precheck;

public class UnconnectedDevicesRule : IValidationRule
{
    public string RuleId => RULE_ID;
    public string RuleName => "Devices without connections";
    public string Description => RULE_DESCRIPTION;
    public ValidationRuleType RuleType => ValidationRuleType.ProjectMetadata;
    public RuleCategory Category => RuleCategory.CircuitAndDevice;
    public double Coefficient => 5d;

    public async Task<ValidationRuleResult> ValidateAsync(ValidationContext context)
    {
        var errors = new List<ValidationResult>();

        try
        {
            // Guid.Parse throws on a malformed fingerprint, and the catch below turns that into a
            // Critical result.
            var drawingId = Guid.Parse(context.Database.FingerprintGuid);

            // Each row is one connection of a device on this drawing. Origin rows are excluded, so
            // a device's actual count is the number of rows that share its entity handle.
            var requiredIdentifiers = await context.WorkingDbModel.CircuitDevices
                .Where(d => d.DrawingId == drawingId && !d.IsOrigin)
                .Select(d => new { d.EntityHandle, d.CircuitId })
                .ToListAsync();

            var powerTypeIds = await context.WorkingDbModel.LimitTypes
                .Select(t => new { t.TypeName, t.TypeId })
                .ToListAsync();

            var neighbourHashSet = powerTypeIds.Where(x => IsPrimaryAcPower(x.TypeName)).Select(x => x.TypeId).ToHashSet();

            // This query has no drawing filter, so a power-typed connection on any drawing counts
            // here. When no type name matches, it short-circuits to false without querying.
            var circuitDevices = neighbourHashSet.Count > 0 && await context.WorkingDbModel.CircuitDevices
                .AnyAsync(d => !d.IsOrigin && d.TypeId.HasValue && neighbourHashSet.Contains(d.TypeId.Value));

            // If power types are already wired somewhere, they are checked like any other input.
            // Otherwise they are set aside, so a device is not flagged for unwired power inputs.
            var powerIdentifiers = circuitDevices ? [] : neighbourHashSet;

            // The projection gives one row per device type entry, so a device with several inputs
            // appears several times under the same entity handle.
            var devices = await context.WorkingDbModel.DeviceTypes
                .Include(dt => dt.EntitiesTable)
                .ThenInclude(e => e.DeviceTable)
                .Where(dt => dt.DrawingId == drawingId)
                .Select(dt => new { dt.DrawingId, dt.EntityHandle, dt.EntitiesTable.DeviceId, dt.DeviceTypeId,
                    dt.TypeId, dt.EntitiesTable.LocX, dt.EntitiesTable.LocY, dt.EntitiesTable.DeviceTable.PartNo,
                    dt.EntitiesTable.DeviceTable.DefaultLayer, dt.EntitiesTable.DeviceTable.Description,
                    dt.EntitiesTable.DeviceTable.RequiredConnectionQty })
                .ToListAsync();

            // These are counted before the filter below, so RequiredConnections can subtract them
            // from the declared quantity. The dictionary is empty when powerIdentifiers is empty.
            var ignoredPowerInputs = devices.Where(x => x.TypeId.HasValue && powerIdentifiers.Contains(x.TypeId.Value))
                .GroupBy(x => x.EntityHandle)
                .ToDictionary(g => g.Key, g => g.Count());

            if (powerIdentifiers.Count > 0)
            {
                // A device whose rows are all power inputs drops out here and is never checked.
                devices = devices.Where(x => !(x.TypeId.HasValue && powerIdentifiers.Contains(x.TypeId.Value))).ToList();
            }

            var countedInputs = devices.GroupBy(c => c.EntityHandle).ToDictionary(g => g.Key,
                    g => g.Count());
            var actualCounts = requiredIdentifiers.GroupBy(c => c.EntityHandle).ToDictionary(g => g.Key, g => g.Count());

            // Only its count is used, in the pass message, as the number of devices that have any
            // connection.
            var refCounts = requiredIdentifiers.GroupBy(r => r.EntityHandle).Select(g => g.First()).ToList();

            var deficitCandidates = new List<(string EntityHandle, string Designation, string Device, string Location, int Actual, int RefCount, double LocX, double LocY)>();
            var distinctDevices = devices.GroupBy(d => d.EntityHandle).Select(g => g.First()).ToList();
            var reportCache = ReportCacheHelper.GetOrCreateReportCache(context.WorkingDbModel);

            foreach (var candidate in distinctDevices)
            {
                var actualCount = actualCounts.GetValueOrDefault(candidate.EntityHandle, 0);
                var inputCount = countedInputs.GetValueOrDefault(candidate.EntityHandle, 0);
                var ignoredInputs = ignoredPowerInputs.GetValueOrDefault(candidate.EntityHandle, 0);
                var required = RequiredConnections(candidate.RequiredConnectionQty, inputCount, ignoredInputs);
                // Skips devices that have no target (null) and devices that meet or exceed their
                // target.
                if (required is not { } requiredConnections || actualCount >= requiredConnections) continue;

                var designation = candidate.PartNo ?? "Unknown";
                var dynLabel = reportCache.DeviceLabels.GenerateDeviceLabels(drawingId, candidate.EntityHandle)?.DynDeviceLabel;
                // Uses the generated label when it is not blank. Otherwise it falls back to a
                // non-blank default layer, then the description, then "Unknown".
                var device = string.IsNullOrWhiteSpace(dynLabel)
                    ? !string.IsNullOrWhiteSpace(candidate.DefaultLayer) ? candidate.DefaultLayer : candidate.Description ?? "Unknown"
                    : dynLabel.Replace("{lIsMain}", string.Empty).Replace('\n', ' ');
                // The "0.###" format keeps at most three decimals, so 12.34567 becomes 12.346.
                var location = $"LocX={candidate.LocX:0.###}, LocY={candidate.LocY:0.###}";
                deficitCandidates.Add((candidate.EntityHandle, designation, device, location, actualCount, requiredConnections, (double)candidate.LocX, (double)candidate.LocY));
            }

            if (deficitCandidates.Count == 0)
            {
                errors.Add(ValidationResult.Pass(RuleId, $"All {refCounts.Count} device connection counts match the device data."));
            }
            else
            {
                foreach (var deficit in deficitCandidates)
                {
                    // For example, part A1 with a target of 2 and one connection reads "A1 (label)
                    // requires 2 inputs, but has 1".
                    var message = $"{deficit.Designation} ({deficit.Device}) requires {deficit.RefCount} input{(deficit.RefCount > 1 ? "s" : string.Empty)}, but has {deficit.Actual}";
                    errors.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Medium, message)
                        .WithMetadata("Location", "Workspace")
                        .WithMetadata("EntityHandle", deficit.EntityHandle)
                        .WithMetadata("DrawingId", drawingId.ToString())
                        .WithMetadata("PartNo", deficit.Designation)
                        .WithMetadata("Device", deficit.Device)
                        .WithMetadata("LocX", deficit.LocX.ToString("0.###"))
                        .WithMetadata("LocY", deficit.LocY.ToString("0.###")));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception adds one Critical failure with its message. Results added before the
            // exception are kept.
            errors.Add(ValidationResult.Fail(RuleId, ValidationSeverity.Critical, $"Unconnected device validation failed: {ex.Message}"));
        }

        return ValidationRuleResult.Create(RuleId, RuleName, Description, Category, Coefficient, errors);
    }

    /// <summary>
    /// Returns null, meaning no check, when the quantity is 0 or no inputs remain. A null quantity
    /// yields countedInputs. Otherwise the result is quantity minus ignored inputs, raised to at
    /// least 1 and capped at countedInputs. For example, qty 3, ignored 1, counted 4 gives
    /// min(max(1,2),4) = 2, and qty 1, ignored 2 gives 1.
    /// </summary>
    internal static int? RequiredConnections(int? requiredQty, int countedInputs, int ignoredInputs = 0)
    {
        return requiredQty is not 0 && countedInputs != 0
            ? requiredQty is null
                ? countedInputs
                : Math.Min(Math.Max(1, requiredQty.Value - ignoredInputs), countedInputs)
            : null;
    }

    /// <summary>
    /// Trims the name and compares it with POWER, ignoring case.
    /// </summary>
    internal static bool IsPrimaryAcPower(string? typeName) =>
        string.Equals(typeName?.Trim(), POWER, StringComparison.OrdinalIgnoreCase);

    private static readonly string RULE_ID  = "";
    private static readonly string RULE_DESCRIPTION = "";
    private static readonly string POWER = "";
}

using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Interfaces;
using jalnenex.workingdb;

namespace BelveTix.Reports.Circuit
{
    /// <summary>
    /// Declares the base class and marker interface, and holds the grouping of a circuit's devices.
    /// </summary>
    public partial class BatteryCalcReport : CircuitReportBase, IBatteryCalcReport
    {
        /// <summary>Alarm current of the RS-485 line added beside the verify line; no rating is known here.</summary>
        private const decimal LocalonlyVerifyRatingMa = 0m;

        /// <summary>
        /// One group per part, limit type, circuit and existing flag, with per-device currents. The
        /// limit type's battery factors apply where it has them, else the circuit's stage multipliers.
        /// </summary>
        private static List<BatteryCalcDeviceGroup> BuildDeviceGroups(
            List<VwCircuitDeviceData> devices,
            Guid circuitId,
            bool convertWattsToAlarmCurrent,
            IReadOnlyDictionary<Guid, (string Name, decimal StandbyFactor, decimal AlarmFactor)> limitTypeMultipliers,
            IReadOnlyDictionary<Guid, (double? Standby, double? Alarm)> stageTemplateMultipliers)
        {
            stageTemplateMultipliers.TryGetValue(circuitId, out var stage);
            return devices
                .Where(d => !d.IsOrigin)
                .GroupBy(d => (d.DeviceId, d.TypeId, d.CircuitId, Existing: d.DynIsExisting == true))
                .Select(g =>
                {
                    var first = g.First();
                    var hasLimit = limitTypeMultipliers.TryGetValue(first.TypeId ?? Guid.Empty, out var limit);
                    var alarm = first.DynRequiredCurrent ?? 0m;
                    // Watts become alarm current at the circuit's nominal voltage when asked.
                    if (convertWattsToAlarmCurrent && alarm == 0m && first.DynWattsAtDevice > 0m && first.DynNominalCircuitVoltage > 0m)
                        alarm = first.DynWattsAtDevice.Value / first.DynNominalCircuitVoltage.Value;
                    return new BatteryCalcDeviceGroup
                    {
                        DeviceId = first.DeviceId,
                        PartNo = first.DynPartNo ?? string.Empty,
                        Description = first.DynDescription ?? string.Empty,
                        Quantity = g.Count(),
                        StandbyCurrent = first.DynStandbyCurrent ?? 0m,
                        AlarmCurrent = alarm,
                        StandbyMultiplier = hasLimit ? limit.StandbyFactor : BatteryBoost.Factor(stage.Standby),
                        AlarmMultiplier = hasLimit ? limit.AlarmFactor : BatteryBoost.Factor(stage.Alarm),
                        BoostTypeName = hasLimit ? limit.Name : null,
                        SourceIsDom = hasLimit || stage.Standby != null || stage.Alarm != null,
                        CandelaString = first.DynCandelaString,
                        WattString = first.DynWattString,
                        IsExisting = g.Key.Existing,
                        IsChildCircuitDevice = first.CircuitId != circuitId
                    };
                })
                .ToList();
        }
    }
}

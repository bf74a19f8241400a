using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace BelveTix.Reports.Circuit;

/// <summary>
/// The extra current that boosted devices draw: device groups whose standby or alarm multiplier is
/// not one, one line per boost type and multiplier pair.
/// </summary>
public static class BatteryBoost
{
    /// <summary>
    /// A stored battery multiplier as a factor: a missing or non-positive value means no boost (1).
    /// </summary>
    public static decimal Factor(double? multiplier) =>
        multiplier is > 0 ? (decimal)multiplier.Value : 1M;

    /// <summary>
    /// A power-limited circuit counts its limit instead of its devices, so its groups are left out.
    /// </summary>
    public static List<BatteryCalcBoostLine> Compute(IEnumerable<BatteryCalcCircuit> circuits) =>
        circuits
            .Where(c => !c.UsePowerLimitedCurrent)
            .SelectMany(c => c.DeviceGroups)
            .Where(g => g.StandbyMultiplier != 1M || g.AlarmMultiplier != 1M)
            .GroupBy(g => (TypeName: g.BoostTypeName ?? string.Empty, g.StandbyMultiplier, g.AlarmMultiplier))
            .Select(group =>
            {
                var baseStandby = group.Sum(g => g.Quantity * g.StandbyCurrent);
                var baseAlarm = group.Sum(g => g.Quantity * g.AlarmCurrent);
                return new BatteryCalcBoostLine
                {
                    TypeName = group.Key.TypeName,
                    StandbyMultiplier = group.Key.StandbyMultiplier,
                    AlarmMultiplier = group.Key.AlarmMultiplier,
                    BaseStandbyCurrent = baseStandby,
                    BaseAlarmCurrent = baseAlarm,
                    ExtraStandbyCurrent = baseStandby * (group.Key.StandbyMultiplier - 1M),
                    ExtraAlarmCurrent = baseAlarm * (group.Key.AlarmMultiplier - 1M)
                };
            })
            .ToList();
}

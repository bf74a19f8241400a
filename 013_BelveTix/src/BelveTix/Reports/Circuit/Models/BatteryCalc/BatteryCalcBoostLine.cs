/*
 * Describes one boost type's standby and alarm multipliers, which default to 1, along with its
 * base and extra standby and alarm currents.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcBoostLine
{
    public string TypeName { get; set; } = string.Empty;

    public decimal StandbyMultiplier { get; set; } = 1m;

    public decimal AlarmMultiplier { get; set; } = 1m;

    public decimal BaseStandbyCurrent { get; set; }

    public decimal BaseAlarmCurrent { get; set; }

    public decimal ExtraStandbyCurrent { get; set; }

    public decimal ExtraAlarmCurrent { get; set; }
}

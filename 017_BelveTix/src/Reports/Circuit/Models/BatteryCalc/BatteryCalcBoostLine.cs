/*
 * Describes one boost line of a battery calculation by type name, with base and extra standby and
 * alarm currents and two multipliers that start at 1.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    public class BatteryCalcBoostLine
    {
        public string TypeName { get; set; } = string.Empty;
        public decimal StandbyMultiplier { get; set; } = 1M;
        public decimal AlarmMultiplier { get; set; } = 1M;
        public decimal BaseStandbyCurrent { get; set; }
        public decimal BaseAlarmCurrent { get; set; }
        public decimal ExtraStandbyCurrent { get; set; }
        public decimal ExtraAlarmCurrent { get; set; }
    }
}

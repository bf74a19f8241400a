/*
 * Extends the shared circuit formatting options with battery settings. The defaults are 24 amp
 * hours, 5 alarm minutes, a derating factor of 1.25 and no spare capacity, with formulas and card
 * totals turned off.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    public class BatteryCalcFormattingOptions : CircuitReportFormattingOptions
    {
        public double AmpHours { get; set; } = 24;
        public int BatteryCalcAlarmMinutes { get; set; } = 5;
        public double DeratingFactor { get; set; } = 1.25;
        public bool IncludeFormulas { get; set; } = false;
        public bool ShowOnlyCurrentTotals { get; set; } = false;
        public bool IncludeCardTotals { get; set; } = false;
        /// <summary>0 disables the spare-capacity multiplier; positive value adds that % to capacity.</summary>
        public double SpareCapacityPercent { get; set; } = 0;
    }
}

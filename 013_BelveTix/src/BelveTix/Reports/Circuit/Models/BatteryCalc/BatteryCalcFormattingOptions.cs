/*
 * Adds battery settings to the shared circuit-report formatting options, with defaults of 24
 * amp-hours, 5 alarm minutes, a 1.25 derating factor and 0 spare percent.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcFormattingOptions : CircuitReportFormattingOptions
{
    public double AmpHours { get; set; } = 24;

    public int BatteryCalcAlarmMinutes { get; set; } = 5;

    public double DeratingFactor { get; set; } = 1.25;

    public bool IncludeFormulas { get; set; }

    public bool ShowOnlyCurrentTotals { get; set; }

    public bool IncludeCardTotals { get; set; }

    public double SpareCapacityPercent { get; set; }
}

/*
 * Carries display settings for the panel summary report and converts them into battery calculation
 * formatting options. ToBatteryCalcFormattingOptions copies both inherited and local settings into
 * a new object.
 */
using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

/// <summary>
/// Formatting options for panel summary report display and export
/// No query executed - only formatting of in-memory data
/// </summary>
public class PanelSummaryFormattingOptions : CircuitReportFormattingOptions
{
    /// <summary>
    /// Copied across as ShowOnlyCurrentTotals, under a different name, when converting to battery
    /// calc options.
    /// </summary>
    public bool ShowOnlyCircuitTotals { get; set; }
    public bool IncludeCardTotals { get; set; }
    public double SpareCapacityPercent { get; set; } = 0;
    /// <summary>
    /// LengthPrecision, WattsPrecision and Units are not copied by ToBatteryCalcFormattingOptions,
    /// so only code reading this class directly sees them.
    /// </summary>
    public int LengthPrecision { get; set; } = 2;
    public int WattsPrecision { get; set; } = 2;
    
    /// <summary>
    /// Unit system: 0 = Metric, 1 = Imperial
    /// </summary>
    public int Units { get; set; } = 0;
    /// <summary>
    /// These three defaults pass unchanged into the battery calc options on conversion.
    /// </summary>
    public double AmpHours { get; set; } = 24;
    public int BatteryCalcAlarmMinutes { get; set; } = 5;
    public double DeratingFactor { get; set; } = 1.25;

    /// <summary>
    /// Builds a new object on each call, so later edits to this instance do not reach options
    /// already converted. IncludeFormulas is set to false whatever this instance holds.
    /// </summary>
    public BatteryCalcFormattingOptions ToBatteryCalcFormattingOptions()
    {
        return new BatteryCalcFormattingOptions
        {
            SaveToFile = SaveToFile,
            IncludeProjectHeader = IncludeProjectHeader,
            UseShortDescription = UseShortDescription,
            AllCaps = AllCaps,
            IncludeFormulas = false, // Panel summary doesn't show formulas
            ShowOnlyCurrentTotals = ShowOnlyCircuitTotals,
            IncludeCardTotals = IncludeCardTotals,
            ProjectName = ProjectName,
            Delimiter = Delimiter,
            CurrentPrecision = CurrentPrecision,
            VoltagePrecision = VoltagePrecision,
            AmpHours = AmpHours,
            BatteryCalcAlarmMinutes = BatteryCalcAlarmMinutes,
            DeratingFactor = DeratingFactor,
            SpareCapacityPercent = SpareCapacityPercent,
            OverallReportWidthUnits = OverallReportWidthUnits,
            SetPrecision = SetPrecision,
        };
    }
}

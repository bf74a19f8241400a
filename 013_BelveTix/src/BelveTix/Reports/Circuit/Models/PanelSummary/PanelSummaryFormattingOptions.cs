/*
 * Holds panel-summary report settings, with battery defaults matching
 * `BatteryCalcFormattingOptions` (24 amp-hours, 5 alarm minutes, 1.25 derating). It adds length,
 * units and watts precision for the rest of the summary.
 */
using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

public class PanelSummaryFormattingOptions : CircuitReportFormattingOptions
{
    public double AmpHours { get; set; } = 24;

    public int BatteryCalcAlarmMinutes { get; set; } = 5;

    public double DeratingFactor { get; set; } = 1.25;

    public bool ShowOnlyCircuitTotals { get; set; }

    public bool IncludeCardTotals { get; set; }

    public double SpareCapacityPercent { get; set; }

    public int LengthPrecision { get; set; } = 2;

    public int Units { get; set; }

    public int WattsPrecision { get; set; } = 2;

    /// <summary>
    /// Copies the shared and battery settings, renames `ShowOnlyCircuitTotals` to
    /// `ShowOnlyCurrentTotals`, and forces `IncludeFormulas` to false. `LengthPrecision`, `Units`
    /// and `WattsPrecision` are not carried over, and a property added to the base class is copied
    /// only if it is listed here.
    /// </summary>
    public BatteryCalcFormattingOptions ToBatteryCalcFormattingOptions()
    {
        return new BatteryCalcFormattingOptions
        {
            SaveToFile = SaveToFile,
            IncludeProjectHeader = IncludeProjectHeader,
            UseShortDescription = UseShortDescription,
            AllCaps = AllCaps,
            IncludeFormulas = false,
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
            OverallReportWidthUnits = OverallReportWidthUnits
            , SetPrecision = SetPrecision
        };
    }
}

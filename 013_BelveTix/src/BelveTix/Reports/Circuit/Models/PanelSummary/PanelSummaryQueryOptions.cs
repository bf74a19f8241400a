/*
 * Selects the panels for a panel summary and converts the shared choices into
 * `BatteryCalcQueryOptions`. `UsePointToPointCalc` defaults to true and exists only here.
 */
using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

[Serializable]
public class PanelSummaryQueryOptions
{
    public List<PanelSelection> SelectedPanels { get; set; } = new List<PanelSelection>();

    public bool IncludeChildCircuits { get; set; }

    public bool IncludeComponentsWithNoCurrent { get; set; }

    public bool IncludeCircuitsWithNoCurrent { get; set; }

    public bool ReportIgnoreEmptyCircuits { get; set; }

    public bool ConvertWattsToAlarmCurrent { get; set; }

    public bool UsePointToPointCalc { get; set; } = true;

    /// <summary>
    /// `ToList` gives the result its own list, so adding or removing panels there leaves this list
    /// unchanged, while the `PanelSelection` objects themselves are shared. `UsePointToPointCalc`
    /// is not passed on.
    /// </summary>
    public BatteryCalcQueryOptions ToBatteryCalcQueryOptions()
    {
        return new BatteryCalcQueryOptions
        {
            SelectedPanels = SelectedPanels.ToList(),
            IncludeChildCircuits = IncludeChildCircuits,
            IncludeComponentsWithNoCurrent = IncludeComponentsWithNoCurrent,
            IncludeCircuitsWithNoCurrent = IncludeCircuitsWithNoCurrent,
            ReportIgnoreEmptyCircuits = ReportIgnoreEmptyCircuits,
            ConvertWattsToAlarmCurrent = ConvertWattsToAlarmCurrent
        };
    }
}

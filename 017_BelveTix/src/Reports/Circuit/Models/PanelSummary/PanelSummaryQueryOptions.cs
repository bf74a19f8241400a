using System;
using System.Collections.Generic;
using System.Linq;

using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

/// <summary>
/// Query options for panel summary report database query
/// </summary>
[Serializable]
public class PanelSummaryQueryOptions
{
    public List<PanelSelection> SelectedPanels { get; set; } = new();
    public bool IncludeChildCircuits { get; set; }
    /// <summary>
    /// Include assemblies (cards) that have no current calculation (auto-calculate mode)
    /// </summary>
    public bool IncludeComponentsWithNoCurrent { get; set; }
    /// <summary>
    /// Include circuits that have no current calculation (auto-calculate mode)
    /// </summary>
    public bool IncludeCircuitsWithNoCurrent { get; set; }
    /// <summary>
    /// Hide/ignore empty circuits from the report
    /// </summary>
    public bool ReportIgnoreEmptyCircuits { get; set; }
    /// <summary>
    /// When true, compares AlarmCurrent vs AvailableCurrent (points 1 & 3 enabled)
    /// When false, compares AlarmWatts vs AvailableWatts (points 1 & 3 disabled)
    /// </summary>
    public bool ConvertWattsToAlarmCurrent { get; set; }
    /// <summary>
    /// This flag defaults to true, unlike the others, and is not passed on by
    /// ToBatteryCalcQueryOptions.
    /// </summary>
    public bool UsePointToPointCalc { get; set; } = true;

    /// <summary>
    /// SelectedPanels is copied into a new list, so changes to either list do not affect the other.
    /// The PanelSelection items themselves are shared.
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
            ConvertWattsToAlarmCurrent = ConvertWattsToAlarmCurrent,
        };
    }
}

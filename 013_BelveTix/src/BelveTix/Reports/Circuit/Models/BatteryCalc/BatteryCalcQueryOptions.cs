/*
 * Lists the panels a battery calculation covers, plus flags for child circuits, zero-current
 * components and circuits, empty circuits, and converting watts to alarm current.
 */
namespace BelveTix.Reports.Circuit.Models.BatteryCalc;

public class BatteryCalcQueryOptions
{
    public List<PanelSelection> SelectedPanels { get; set; } = new List<PanelSelection>();

    public bool IncludeChildCircuits { get; set; }

    public bool IncludeComponentsWithNoCurrent { get; set; }

    public bool IncludeCircuitsWithNoCurrent { get; set; }

    public bool ReportIgnoreEmptyCircuits { get; set; }

    public bool ConvertWattsToAlarmCurrent { get; set; }
}

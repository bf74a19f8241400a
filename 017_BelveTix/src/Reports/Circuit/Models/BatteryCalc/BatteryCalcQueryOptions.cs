/*
 * PanelSelection names one panel by drawing id and entity handle. BatteryCalcQueryOptions gathers
 * the selected panels with inclusion and conversion flags, all off by default, and a current
 * calculation mode that is Standard by default.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.BatteryCalc
{
    public class PanelSelection
    {
        public Guid DrawingId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;

        /// <summary>
        /// Leaves DrawingId as Guid.Empty and the handle as an empty string.
        /// </summary>
        public PanelSelection() { }

        public PanelSelection(Guid drawingId, string entityHandle)
        {
            DrawingId = drawingId;
            EntityHandle = entityHandle;
        }
    }
    public class BatteryCalcQueryOptions
    {
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public List<PanelSelection> SelectedPanels { get; set; } = new();
        public bool IncludeChildCircuits { get; set; } = false;
        public bool IncludeComponentsWithNoCurrent { get; set; } = false;
        public bool IncludeCircuitsWithNoCurrent { get; set; } = false;
        public bool ReportIgnoreEmptyCircuits { get; set; } = false;
        public bool ConvertWattsToAlarmCurrent { get; set; } = false;
        public CurrentCalcMode CurrentCalcMode { get; set; } = CurrentCalcMode.Standard;
    }

    /// <summary>
    /// How alarm current is reckoned: as drawn (Standard) or over the discharge stages (Discharge).
    /// </summary>
    public enum CurrentCalcMode
    {
        Standard,
        Discharge
    }
}

using System.Collections.Generic;

using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

/// <summary>
/// Represents a panel summary row - a circuit (Assembly/Drawing) with all its circuit details aggregated.
/// DataGridView's text values constructed during formatting.
/// </summary>
public class PanelSummaryRow
{
    public BatteryCalcRow BatteryCalc { get; set; } = new();
    public List<PanelSummaryCircuitDetail> CircuitDetails { get; set; } = new();

    /// <summary>
    /// Card entries for this panel, each with available and used power and current.
    /// </summary>
    public List<PanelSummaryCardInfo> Cards { get; set; } = new();
}

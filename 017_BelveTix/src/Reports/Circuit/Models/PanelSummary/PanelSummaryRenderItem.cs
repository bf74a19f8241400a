using System.Collections.Generic;

namespace BelveTix.Reports.Circuit.Models.PanelSummary;

public sealed class PanelSummaryRenderItem
{
    /// <summary>
    /// One panel row together with the formatting options used to render it.
    /// </summary>
    public PanelSummaryRow Data { get; set; } = new();
    public PanelSummaryFormattingOptions Options { get; set; } = new();
    /// <summary>When true, panel summary uses card AvailableWatts (point to point); when false, assembly watts setting.</summary>
    public bool UsePointToPointCalc { get; set; }
    /// <summary>Assembly AvailableCurrent; used as panel spare when point to point is off.</summary>
    public decimal? AssemblyTotalAvailableCurrent { get; set; }
}

public sealed class PanelSummaryRenderPayload
{
    public List<PanelSummaryRenderItem> Items { get; set; } = new();
}

/*
 * Identifies one worksheet to generate: its drawing, optional entity, panel, node and circuit, the
 * report type and sheet, and generation details such as a hash, timestamp and untyped options.
 */
using System;
using System.Collections.Generic;

namespace BelveTix.Reports.Models;

public class ReportWorksheet
{
    public Guid DrawingId { get; set; }
    public string? EntityHandle { get; set; }
    public string? PanelName { get; set; }
    public string? NodeName { get; set; }
    public string? CircuitName { get; set; }
    public Guid CircuitId { get; set; }
    public List<Guid> CircuitIds { get; set; } = new();   // for "All" variants
    public bool IsAll { get; set; }
    public AlriMex.ReportContract.Sheets.ReportSheet? Sheet { get; set; }
    public bool SetDataformat { get; set; } = true;
    public ReportType Type { get; set; } = ReportType.None;
    public int? TableWidthUnits { get; set; }
    public int WorksheetHashCode { get; set; }
    public DateTime GeneratedAt { get; set; }
    /// <summary>
    /// Typed as object, so a consumer must cast it to the options type it expects.
    /// </summary>
    public object? Options { get; set; }
}

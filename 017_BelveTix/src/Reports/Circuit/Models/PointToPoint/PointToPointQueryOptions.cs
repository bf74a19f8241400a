using System;
using System.Collections.Generic;

using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.PointToPoint;

/// <summary>
/// Query options for Point to Point report database query.
/// Contains user's selections for column mapping and display options.
/// Selected circuit IDs are provided when the query runs.
/// </summary>
[Serializable]
public class PointToPointQueryOptions
{
    /// <summary>
    /// Multiple circuit IDs to query for device-based reporting
    /// </summary>
    public List<Guid> SelectedCircuitIds { get; set; } = new();

    /// <summary>
    /// Dynamic list of columns to select from database and include in report
    /// </summary>
    public List<ReportColumn> ReportColumns { get; set; } = new();

    /// <summary>
    /// When true, the selected circuits themselves and every descendant circuit discovered
    /// through each circuit's outgoing (ProposalOutgoing) devices are included.
    /// The recursion descends through both circuit-terminated chains AND assemblies that
    /// proxy those chains, so a child circuit connected via any node type is picked up.
    /// </summary>
    public bool IncludeChildCircuits { get; set; }

    /// <summary>
    /// Default columns used on first run when saved report layout is empty
    /// </summary>
    public static List<ReportColumn> DefaultReportColumns
        => new()
        {
            new ReportColumn { QueryColumnName = "circuit.partno", ColumnName = "Part No", ColumnWidth = 15, SortAscending = false },
            new ReportColumn { QueryColumnName = "circuit.description", ColumnName = "Description", ColumnWidth = 30, SortAscending = false },
            new ReportColumn { QueryColumnName = "circuit.category", ColumnName = "Category", ColumnWidth = 12, SortAscending = false },
            new ReportColumn { QueryColumnName = "FireCAD_DrawingCircuitDevice_Cord", ColumnName = "Cord", ColumnWidth = 12, SortAscending = false },
            new ReportColumn { QueryColumnName = "FireCAD_DrawingCircuitDevice_Speaker", ColumnName = "Speaker", ColumnWidth = 12, SortAscending = false },
            new ReportColumn { QueryColumnName = "FireCAD_DrawingCircuitDevice_Adapter", ColumnName = "Adapter", ColumnWidth = 12, SortAscending = false },
            new ReportColumn { QueryColumnName = "FireCAD_DrawingCircuitDevice_Tail", ColumnName = "Tail", ColumnWidth = 12, SortAscending = false },
            new ReportColumn { QueryColumnName = "circuit.reqcurrent", ColumnName = "Required Current", ColumnWidth = 12, SortAscending = false },
        };
}

using System;
using System.Collections.Generic;
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

/// <summary>
/// Query options for lump sum report database query
/// </summary>
[Serializable]
public class LumpSumQueryOptions
{
    /// <summary>
    /// These are the circuits the lump sum query is run for.
    /// </summary>
    public List<Guid> SelectedCircuitIds { get; set; } = new();

    /// <summary>
    /// A new list is built on each access, so a caller may edit the result without changing later
    /// defaults. Each entry maps a query column to a display column name.
    /// </summary>
    public static List<ReportColumn> DefaultReportColumns
        => new()
        {
            new ReportColumn { QueryColumnName = "circuit.partno", ColumnName = "Part No", SortAscending = true },
            new ReportColumn { QueryColumnName = "circuit.description", ColumnName = "Description", SortAscending = false },
            new ReportColumn { QueryColumnName = "circuit.category", ColumnName = "Category", SortAscending = false },
            new ReportColumn { QueryColumnName = "circuit.productline", ColumnName = "Product Line", SortAscending = false },
            new ReportColumn { QueryColumnName = "COUNT(*) AS Quantity", ColumnName = "Quantity", SortAscending = false },
        };

    /// <summary>
    /// When true, the selected circuits themselves and every descendant circuit discovered
    /// through each circuit's outgoing (ProposalOutgoing) devices are included.
    /// The recursion descends through both circuit-terminated chains AND assemblies that
    /// proxy those chains, so a child circuit connected via any node type is picked up.
    /// </summary>
    public bool IncludeChildCircuits { get; set; }

    /// <summary>
    /// When true, circuits that contain no devices are omitted from the report.
    /// When false, such circuits are shown as a single "No Devices" placeholder row.
    /// </summary>
    public bool IgnoreEmptyCircuits { get; set; }

    /// <summary>
    /// Dynamic list of columns to select from database and include in report
    /// </summary>
    public List<ReportColumn> ReportColumns { get; set; } = new();
}

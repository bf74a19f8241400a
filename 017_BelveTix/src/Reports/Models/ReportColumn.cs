/*
 * Maps one query column to a sheet column with caption, width, optional format string and optional
 * sort position and direction; marked serializable.
 */
using System;

namespace BelveTix.Reports.Models;

[Serializable]
public class ReportColumn
{
    public string QueryColumnName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public bool SortAscending { get; set; }
    public int? SortOrder { get; set; }
    public double ColumnWidth { get; set; }
    public string? FormatString { get; set; }
}

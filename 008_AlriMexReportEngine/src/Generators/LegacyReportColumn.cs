namespace AlriMex.ReportEngine.Generators;

/// <summary>
/// Legacy report column configuration.
/// Describes how a column should be displayed and queried.
/// </summary>
public class LegacyReportColumn
{
    /// <summary>Display column name</summary>
    public string ColumnName { get; set; }

    /// <summary>Query column name</summary>
    public string QueryColumnName { get; set; }

    /// <summary>Sort ascending?</summary>
    public bool SortAscending { get; set; }

    /// <summary>Column width</summary>
    public double ColumnWidth { get; set; } = 15;

    /// <summary>Default display order (0-based index)</summary>
    public int DefaultListDisplayColumnOrder { get; set; }

    /// <summary>Is this a default column?</summary>
    public bool IsDefault { get; set; }
}

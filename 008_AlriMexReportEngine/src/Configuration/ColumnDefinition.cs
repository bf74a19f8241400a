namespace AlriMex.ReportEngine.Configuration;

/// <summary>
/// Defines a single column in a report template
/// </summary>
public class ColumnDefinition
{
    /// <summary>Unique key for internal value storage</summary>
    public string Key { get; set; } = "";

    /// <summary>Display header text</summary>
    public string Header { get; set; } = "";

    // Data source
    public ColumnSource Source { get; set; } = ColumnSource.Cache;

    /// <summary>Property name for reflection-based value resolution (e.g. "CategoryName", "Part Number")</summary>
    public string? PropertyPath { get; set; }

    // Aggregation
    public ComputationType? Computation { get; set; }

    // Sorting
    public bool IsSortKey { get; set; }
    /// <summary>
    /// Direction applies only when IsSortKey is set; ascending unless changed.
    /// </summary>
    public bool IsSortAscending { get; set; } = true;
    /// <summary>
    /// Lower numbers sort first, so 1 is applied before 2 when ordering rows.
    /// </summary>
    public int SortPriority { get; set; }                // 1 = primary, 2 = secondary

    // Visibility
    public bool IsVisible { get; set; } = true;
}

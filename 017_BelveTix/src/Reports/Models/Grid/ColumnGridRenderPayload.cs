/*
 * Describes one plain grid sheet with a title, named columns and rows kept as string dictionaries.
 * Lengths default to two decimals with the suffix " m", and all caps and short descriptions stay
 * off unless enabled.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.Grid;

public sealed class ColumnGridRenderPayload
{
    public string WorksheetName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? ProjectHeader { get; set; }
    public List<ColumnGridColumn> Columns { get; set; } = new();
    public List<Dictionary<string, string>> Rows { get; set; } = new();
    public int LengthPrecision { get; set; } = 2;
    public string LengthSuffix { get; set; } = " m";
    public bool AllCaps { get; set; } = false;
    public bool UseShortDescription { get; set; } = false;
}

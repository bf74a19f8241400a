/*
 * Row-wide style: bold plus an optional fill colour.
 */
namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericRowStyle
{
    public int   Row     { get; set; }

    public bool  Bold    { get; set; }
    public int?  FillRgb { get; set; }
}

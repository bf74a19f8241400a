/*
 * Style for a rectangle of cells: optional fill and lock state, bold, italic, font size, a thin
 * outside border, and a left border whose style and colour are both optional.
 */
namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericRangeStyle
{
    public int    FirstRow    { get; set; }
    public int    FirstColumn { get; set; }
    public int    LastRow     { get; set; }
    public int    LastColumn  { get; set; }

    public int?   FillRgb  { get; set; }
    public bool?  Locked   { get; set; }

    public bool    Bold          { get; set; }
    public bool    Italic        { get; set; }
    public double? FontSize      { get; set; }

    public bool    ThinOutsideBorder { get; set; }

    public string? LeftBorderStyle   { get; set; }
    public int?    LeftBorderRgb     { get; set; }
}

/*
 * Describes one cell of a free-form sheet by row and column, with text, an optional number or A1
 * formula, and optional font, colour, fill, alignment and indent settings. The three helpers set a
 * flag or size and return the same instance, so a cell created through GenericSheetItem can be
 * styled in one chained expression.
 */
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericCell
{
    public int                 Row    { get; set; }
    public int                 Column { get; set; }

    public string              Text        { get; set; } = string.Empty;
    public SummaryCellStyle    Style       { get; set; } = SummaryCellStyle.None;
    public double?             Numeric     { get; set; }
    public string?             FormulaA1   { get; set; }

    public bool                Bold        { get; set; }
    public bool                Italic      { get; set; }
    public double?             FontSize    { get; set; }
    public bool                RedText     { get; set; }
    public int?                FillRgb     { get; set; }
    public bool                AlignLeft   { get; set; }
    public int?                Indent      { get; set; }
    public int?                FontColorRgb { get; set; }

    // ----- fluent helpers -----
    public GenericCell WithBold()              { Bold = true;  return this; }
    public GenericCell WithItalic()            { Italic = true; return this; }
    public GenericCell WithFontSize(double size) { FontSize = size; return this; }
}

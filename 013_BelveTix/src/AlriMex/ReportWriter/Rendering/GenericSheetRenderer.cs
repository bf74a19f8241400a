/*
 * Turns a GenericSheetItem description into a ClosedXML worksheet and returns it. When TableData
 * is present, the sheet is built from a DataTable whose column types and cell values come from the
 * matching type-name tables in TypeFor and ParseValue; otherwise an empty sheet is added. Later
 * passes each overwrite what came before: single cells, then merges, column widths, range styles
 * and row styles, and finally ApplyTail for sheet-wide layout. So a range or row fill set later
 * can replace a cell's own fill.
 */
using System;
using System.Data;
using System.Globalization;
using ClosedXML.Excel;
using BelveTix.Reports.Models.GenericSheet;
using BelveTix.Reports.Models.SummaryGrid;

namespace AlriMex.ReportWriter.Rendering;

/// <summary>Interpreter for the generic-sheet document.</summary>
internal sealed class GenericSheetRenderer : CircuitRenderBase
{
    public IXLWorksheet Render(IXLWorkbook workbook, GenericSheetItem item)
    {
        IXLWorksheet ws;
        if (item.TableData != null)
        {
            var dt = new DataTable(item.TableData.Name);
            foreach (var col in item.TableData.Columns)
            {
                dt.Columns.Add(col.Name, TypeFor(col.TypeName));
            }
            foreach (var row in item.TableData.Rows)
            {
                var dr = dt.NewRow();
                // The bound is the smaller of the column count and this row's value count. Extra
                // values past the last column are dropped, and columns a short row doesn't reach
                // keep the new row's default value.
                for (var i = 0; i < item.TableData.Columns.Count && i < row.Count; i++)
                {
                    // A value that fails to parse for its column type throws from ParseValue and
                    // stops the whole render.
                    dr[i] = ParseValue(row[i], item.TableData.Columns[i].TypeName);
                }
                dt.Rows.Add(dr);
            }
            // With table data, ClosedXML builds the sheet from the DataTable, and the page setup
            // is applied afterwards when requested.
            ws = workbook.AddWorksheet(dt, UniqueSheetName(workbook, item.WorksheetName));
            if (item.ApplyPageSetup)
            {
                ConfigurePageSetup(ws);
            }
        }
        else
        {
            ws = workbook.AddWorksheet(UniqueSheetName(workbook, item.WorksheetName));
            if (item.ApplyPageSetup)
            {
                ConfigurePageSetup(ws);
            }
        }

        // The four shared styles are created once per sheet and reused for every cell that names
        // them.
        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var goodStyle = CreateGoodStyle();
        var badStyle = CreateBadStyle();

        foreach (var cell in item.Cells)
        {
            var c = ws.Cell(cell.Row, cell.Column);
            // The cell's content comes from FormulaA1 if it is set, otherwise from Numeric, and
            // only as a last resort from Text.
            if (cell.FormulaA1 != null)
            {
                c.SetFormulaA1(cell.FormulaA1);
            }
            else if (cell.Numeric.HasValue)
            {
                c.SetValue(cell.Numeric.Value);
            }
            else
            {
                c.SetValue(cell.Text);
            }

            // Unknown styles map to null, which leaves the cell's current style untouched.
            IXLStyle? st = cell.Style switch
            {
                SummaryCellStyle.Input => inputStyle,
                SummaryCellStyle.Output => outputStyle,
                SummaryCellStyle.Good => goodStyle,
                SummaryCellStyle.Bad => badStyle,
                _ => null
            };

            if (st != null)
            {
                // This assignment replaces the whole cell style, so it must come before the
                // per-flag tweaks below or it would wipe them out.
                c.Style = st;
            }
            if (cell.Bold)
            {
                c.Style.Font.Bold = true;
            }
            if (cell.Italic)
            {
                c.Style.Font.Italic = true;
            }
            if (cell.FontSize.HasValue)
            {
                c.Style.Font.FontSize = cell.FontSize.Value;
            }
            if (cell.RedText)
            {
                c.Style.Font.FontColor = XLColor.BrickRed;
            }
            // This runs after RedText, so an explicit RGB colour wins when both are set. The
            // 0xRRGGBB int is split into bytes with full alpha: for example, 0x1F4E79 gives R=31,
            // G=78, B=121.
            if (cell.FontColorRgb.HasValue)
            {
                c.Style.Font.FontColor = XLColor.FromArgb(
                    255,
                    (cell.FontColorRgb.Value >> 16) & 0xFF,
                    (cell.FontColorRgb.Value >> 8) & 0xFF,
                    cell.FontColorRgb.Value & 0xFF);
            }
            if (cell.Indent.HasValue)
            {
                c.Style.Alignment.Indent = cell.Indent.Value;
            }
            if (cell.FillRgb.HasValue)
            {
                c.Style.Fill.BackgroundColor = XLColor.FromArgb(
                    255,
                    (cell.FillRgb.Value >> 16) & 0xFF,
                    (cell.FillRgb.Value >> 8) & 0xFF,
                    cell.FillRgb.Value & 0xFF);
            }
            if (cell.AlignLeft)
            {
                c.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            }
        }

        foreach (var merge in item.Merges)
        {
            ws.Range(merge.FirstRow, merge.FirstColumn, merge.LastRow, merge.LastColumn).Merge();
        }

        foreach (var width in item.ColumnWidths)
        {
            ws.Column(width.Column).Width = width.Width;
        }

        // Range styles are applied after individual cells and can therefore override their fill,
        // font and borders.
        foreach (var style in item.RangeStyles)
        {
            var range = ws.Range(style.FirstRow, style.FirstColumn, style.LastRow, style.LastColumn);
            if (style.FillRgb.HasValue)
            {
                range.Style.Fill.BackgroundColor = XLColor.FromArgb(
                    255,
                    (style.FillRgb.Value >> 16) & 0xFF,
                    (style.FillRgb.Value >> 8) & 0xFF,
                    style.FillRgb.Value & 0xFF);
            }
            if (style.Locked.HasValue)
            {
                range.Style.Protection.SetLocked(style.Locked.Value);
            }
            if (style.Bold)
            {
                range.Style.Font.Bold = true;
            }
            if (style.Italic)
            {
                range.Style.Font.Italic = true;
            }
            if (style.FontSize.HasValue)
            {
                range.Style.Font.FontSize = style.FontSize.Value;
            }
            if (style.ThinOutsideBorder)
            {
                range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }
            if (style.LeftBorderStyle != null)
            {
                // Only the exact string "Medium" gives a medium border; any other non-null value
                // gives thin. The colour is applied only when a border style is set.
                range.Style.Border.LeftBorder = style.LeftBorderStyle == "Medium"
                    ? XLBorderStyleValues.Medium
                    : XLBorderStyleValues.Thin;
                if (style.LeftBorderRgb.HasValue)
                {
                    range.Style.Border.LeftBorderColor = XLColor.FromArgb(
                        255,
                        (style.LeftBorderRgb.Value >> 16) & 0xFF,
                        (style.LeftBorderRgb.Value >> 8) & 0xFF,
                        style.LeftBorderRgb.Value & 0xFF);
                }
            }
        }

        // Row styles run last among the style passes, so a row fill replaces range and cell fills
        // on that row.
        foreach (var style in item.RowStyles)
        {
            var row = ws.Row(style.Row);
            if (style.Bold)
            {
                row.Style.Font.Bold = true;
            }
            if (style.FillRgb.HasValue)
            {
                row.Style.Fill.BackgroundColor = XLColor.FromArgb(
                    255,
                    (style.FillRgb.Value >> 16) & 0xFF,
                    (style.FillRgb.Value >> 8) & 0xFF,
                    style.FillRgb.Value & 0xFF);
            }
        }

        ApplyTail(ws, item);
        return ws;
    }

    private static void ApplyTail(IXLWorksheet ws, GenericSheetItem item)
    {
        // The standard tail centres everything, wraps every column and then resets row heights
        // before the borders are drawn.
        if (item.ApplyStandardTail)
        {
            ws.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            ws.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            ws.Columns().Style.Alignment.WrapText = true;
            foreach (var row in ws.Rows())
            {
                row.AdjustToContents();
                row.ClearHeight();
            }

            // RangeUsed returns null on an empty sheet, and that case skips the borders.
            var used = ws.RangeUsed();
            if (used != null)
            {
                foreach (var cell in used.Cells())
                {
                    // Every cell gets a thin box first; the medium outline is set afterwards so it
                    // replaces the thin edges on the perimeter.
                    cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                }
                used.Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);
            }
        }

        foreach (var column in item.WrapTextColumns)
        {
            ws.Column(column).Style.Alignment.WrapText = true;
        }

        // Auto-fit runs after the wrap settings above, so the wrapped columns are measured with
        // wrapping on.
        if (item.AdjustColumnsToContents)
        {
            ws.Columns().AdjustToContents();
        }

        if (item.AdjustRowsToContents)
        {
            ws.Rows().AdjustToContents();
        }

        // Zero or negative values leave the panes unfrozen.
        if (item.FreezeRows > 0)
        {
            ws.SheetView.FreezeRows(item.FreezeRows);
        }
    }

    /// <summary>
    /// The names match case-sensitively, and anything unrecognised becomes a string column: "Int"
    /// or null, for example, gives typeof(string). The keys must stay in step with ParseValue, so
    /// that each parsed value matches its column type.
    /// </summary>
    private static Type TypeFor(string typeName) => typeName switch
    {
        "int" => typeof(int),
        "long" => typeof(long),
        "double" => typeof(double),
        "decimal" => typeof(decimal),
        "bool" => typeof(bool),
        "datetime" => typeof(DateTime),
        "guid" => typeof(Guid),
        _ => typeof(string),
    };

    /// <summary>
    /// A null value becomes DBNull, an empty DataTable cell. Numbers and dates are parsed with the
    /// invariant culture, so "1.5" reads as one and a half whatever the machine locale.
    /// RoundtripKind keeps a trailing Z or offset as UTC/local kind.
    /// </summary>
    private static object ParseValue(string? value, string typeName)
    {
        if (value == null)
        {
            return DBNull.Value;
        }
        var invariant = CultureInfo.InvariantCulture;
        return typeName switch
        {
            "int" => int.Parse(value, invariant),
            "long" => long.Parse(value, invariant),
            "double" => double.Parse(value, invariant),
            "decimal" => decimal.Parse(value, invariant),
            "bool" => bool.Parse(value),
            "datetime" => DateTime.Parse(value, invariant, DateTimeStyles.RoundtripKind),
            "guid" => Guid.Parse(value),
            _ => value,
        };
    }
}

/*
 * Writes a flat table worksheet: an optional project header and a title, both merged across the
 * column count, a bold row of column names and one row per data dictionary. Values are looked up
 * by column name. Symbol and Total Length columns get their own formatting, and other columns get
 * the optional all-caps and short-description treatment. Afterwards any cell whose text parses as
 * a boolean becomes "X" or blank, and then widths, wrapping, row heights and borders are set.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using BelveTix.Data.Utils;
using BelveTix.Reports.Models.Grid;

namespace AlriMex.ReportWriter.Rendering;

internal sealed class ColumnGridRenderer : CircuitRenderBase
{
    public IXLWorksheet Render(IXLWorkbook workbook, ColumnGridRenderPayload payload)
    {
        // Uses the same cleaning and 24-character cut as UniqueSheetName, so the " (n)" suffix
        // from EnsureUnique fits within 31 characters.
        var sanitized = Regex.Replace(
            payload.WorksheetName,
            "([\\\\/?*:,\\[\\]])",
            "_",
            RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);

        sanitized = sanitized.Length > 24 ? sanitized.Substring(0, 24) : sanitized;
        var worksheet = workbook.AddWorksheet(EnsureUnique(workbook, sanitized));

        worksheet.PageSetup.PagesWide = 1;
        worksheet.PageSetup.SetShowGridlines(true);
        worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        worksheet.PageSetup.PaperSize = XLPaperSize.LetterPaper;
        worksheet.PageSetup.Margins.Bottom = 0.75;
        worksheet.PageSetup.Margins.Left = 0.25;
        worksheet.PageSetup.Margins.Top = 0.75;
        worksheet.PageSetup.Margins.Right = 0.25;

        // Merged header rows span exactly one sheet column per payload column.
        var width = payload.Columns.Count;
        var row = 1;

        if (payload.ProjectHeader != null)
        {
            worksheet.Range(row, 1, row, width).Merge();
            worksheet.Cell(row, 1).Style.Font.Italic = true;
            worksheet.Cell(row, 1).Style.Font.FontSize = 11;
            worksheet.Cell(row, 1).SetValue(payload.AllCaps ? payload.ProjectHeader.ToUpper() : payload.ProjectHeader);
            row++;
        }

        worksheet.Range(row, 1, row, width).Merge();
        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Style.Font.FontSize = 14;
        worksheet.Cell(row, 1).SetValue(payload.Title);
        row++;

        var col = 1;
        foreach (var column in payload.Columns)
        {
            worksheet.Cell(row, col).SetValue(payload.AllCaps ? column.ColumnName.ToUpper() : column.ColumnName);
            col++;
        }

        worksheet.Range(row, 1, row, width).Style.Font.Bold = true;
        row++;

        foreach (var dataRow in payload.Rows)
        {
            col = 1;
            foreach (var column in payload.Columns)
            {
                // A missing key or a null value both become an empty cell.
                var raw = dataRow.TryGetValue(column.ColumnName, out var dataValue) ? dataValue ?? string.Empty : string.Empty;

                if (column.ColumnName == "Symbol")
                {
                    // The "SYMBOL|" prefix is part of the written text, so all caps also
                    // upper-cases the raw value after it.
                    worksheet.Cell(row, col).SetValue("SYMBOL|" + raw);
                    if (payload.AllCaps)
                    {
                        worksheet.Cell(row, col).Value = worksheet.Cell(row, col).Value.ToString().ToUpper();
                    }
                }
                else if (column.ColumnName == "Total Length")
                {
                    // Values that do not parse as numbers leave the cell empty. Precision sets the
                    // number of optional decimals: precision 1 turns 12.34 into "12.3", and 12
                    // into "12" with no decimal point, and then LengthSuffix is appended.
                    if (double.TryParse(raw, out var ft))
                    {
                        var fmt = "#####0." + string.Concat(System.Linq.Enumerable.Repeat("#", payload.LengthPrecision));
                        worksheet.Cell(row, col).SetValue(ft.ToString(fmt) + payload.LengthSuffix);
                    }
                }
                else
                {
                    worksheet.Cell(row, col).SetValue(raw);

                    if (payload.AllCaps)
                    {
                        worksheet.Cell(row, col).Value = worksheet.Cell(row, col).Value.ToString().ToUpper();
                    }

                    // Shortening runs after upper-casing, so it receives the already capitalised
                    // text.
                    if (payload.UseShortDescription && column.ColumnName == "Description")
                    {
                        worksheet.Cell(row, col).Value = StringUtils.ShortenDescription(worksheet.Cell(row, col).Value.ToString());
                    }
                }

                col++;
            }

            row++;
        }

        worksheet.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        worksheet.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        // This runs over every used cell, including the title and header rows. "true" or "TRUE"
        // becomes "X", and "false" becomes blank.
        foreach (var wsRow in worksheet.RowsUsed(XLCellsUsedOptions.AllContents))
        {
            foreach (var wsCell in wsRow.Cells())
            {
                var val = wsCell.Value;
                if (bool.TryParse(val.ToString(), out var boolValue))
                {
                    wsCell.Value = boolValue ? "X" : "";
                }
            }
        }

        col = 1;
        foreach (var gridCol in payload.Columns)
        {
            worksheet.Column(col).Width = gridCol.ColumnWidth;
            col++;
        }

        worksheet.Columns().Style.Alignment.WrapText = true;

        foreach (var wsRow in worksheet.Rows())
        {
            wsRow.AdjustToContents();
            wsRow.ClearHeight();
        }

        // Thin borders on every cell come before the medium outline so that the outer edge ends up
        // medium.
        foreach (var wsCell in worksheet.RangeUsed().Cells())
        {
            wsCell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        }

        worksheet.RangeUsed().Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);

        return worksheet;
    }
}

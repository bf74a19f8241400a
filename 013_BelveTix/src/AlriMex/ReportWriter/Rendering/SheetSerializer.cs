/*
 * Converts a ClosedXML worksheet into a ReportSheet holding the sheet name, the used-range size,
 * one ReportCell for each position in the used range, and the width of each used column.
 * ToReportSheet walks the range, and ToReportCell copies each cell's values, formula, font, fill,
 * alignment and merge span. Each cell property is read in its own try block or Safe helper. A
 * property that throws leaves only that field at its default, and the rest of the sheet is still
 * produced.
 */
using ClosedXML.Excel;
using AlriMex.ReportContract.Sheets;

namespace AlriMex.ReportWriter.Rendering;

internal static class SheetSerializer
{
    /// <summary>
    /// For a used range of B2:D3 this gives RowCount 2, ColumnCount 3, FirstRowNumber 2,
    /// FirstColumnNumber 2 and six cells in row-major order, including blank cells inside the
    /// range.
    /// </summary>
    public static ReportSheet ToReportSheet(IXLWorksheet worksheet)
    {
        IXLRange? used = worksheet.RangeUsed();
        // A sheet with nothing used returns only its name with IsEmpty set, and has no cells or
        // column widths.
        if (used is null)
        {
            return new ReportSheet
            {
                Name = worksheet.Name,
                IsEmpty = true
            };
        }

        var sheet = new ReportSheet
        {
            Name = worksheet.Name,
            RowCount = used.RowCount(),
            ColumnCount = used.ColumnCount(),
            FirstRowNumber = used.FirstRow().RowNumber(),
            FirstColumnNumber = used.FirstColumn().ColumnNumber(),
            IsEmpty = false
        };

        foreach (IXLRangeRow row in used.Rows())
        {
            foreach (IXLRangeColumn column in used.Columns())
            {
                int rowNumber = row.RowNumber();
                int columnNumber = column.ColumnNumber();
                // Cells are fetched by worksheet row and column numbers, so the stored coordinates
                // are absolute, not relative to the used range.
                sheet.Cells.Add(ToReportCell(
                    worksheet.Cell(rowNumber, columnNumber),
                    rowNumber,
                    columnNumber));
            }
        }

        // Widths are listed only for columns inside the used range.
        foreach (IXLRangeColumn column in used.Columns())
        {
            int columnNumber = column.ColumnNumber();
            sheet.ColumnWidths.Add(new ReportColumnWidth
            {
                ColumnNumber = columnNumber,
                Width = SafeColumnWidth(worksheet, columnNumber)
            });
        }

        return sheet;
    }

    /// <summary>
    /// RawValue and FormattedValue are always set, falling back to an empty string if reading
    /// fails. Every other field is filled only when its read succeeds.
    /// </summary>
    private static ReportCell ToReportCell(IXLCell cell, int rowNumber, int columnNumber)
    {
        var reportCell = new ReportCell
        {
            RowNumber = rowNumber,
            ColumnNumber = columnNumber,
            RawValue = SafeString(() => cell.Value.ToString() ?? string.Empty),
            FormattedValue = SafeString(() => cell.GetFormattedString() ?? string.Empty)
        };

        if (cell.DataType == XLDataType.DateTime)
        {
            try
            {
                // The "O" round-trip format stores the date and time as ISO 8601 text.
                reportCell.DateTimeValue = cell.GetDateTime().ToString("O");
            }
            catch
            {
                // Leave blank if cached date conversion fails.
            }
        }

        try
        {
            // Only finite doubles are kept. Values that don't convert, and NaN or infinities,
            // leave NumericValue null.
            if (cell.TryGetValue<double>(out double number) && double.IsFinite(number))
                reportCell.NumericValue = number;
        }
        catch
        {
            // Leave the numeric value null.
        }

        try
        {
            if (cell.HasFormula)
            {
                reportCell.HasFormula = true;
                reportCell.FormulaA1 = cell.FormulaA1;
            }
        }
        catch
        {
            // Leave formula empty.
        }

        try
        {
            reportCell.Bold = cell.Style.Font.Bold;
            reportCell.Italic = cell.Style.Font.Italic;
        }
        catch
        {
            // Leave false.
        }

        reportCell.FontColor = SafeColor(() => cell.Style.Font.FontColor);

        try
        {
            // HasSolidFill is true only for a solid pattern, while FillColor below is read
            // whatever the pattern is.
            reportCell.HasSolidFill = cell.Style.Fill.PatternType == XLFillPatternValues.Solid;
        }
        catch
        {
            // Leave false.
        }

        reportCell.FillColor = SafeColor(() => cell.Style.Fill.BackgroundColor);

        try
        {
            reportCell.HorizontalAlignment = MapHorizontal(cell.Style.Alignment.Horizontal);
            reportCell.VerticalAlignment = MapVertical(cell.Style.Alignment.Vertical);
        }
        catch
        {
            // Keep defaults.
        }

        try
        {
            // Every cell inside a merged region gets the full region span, so a 2 by 2 merge
            // yields four cells with the same MergeSpan.
            if (cell.IsMerged())
            {
                IXLRange? merged = cell.MergedRange();
                if (merged is not null)
                {
                    reportCell.Merge = new MergeSpan
                    {
                        FirstRow = merged.FirstRow().RowNumber(),
                        FirstColumn = merged.FirstColumn().ColumnNumber(),
                        LastRow = merged.LastRow().RowNumber(),
                        LastColumn = merged.LastColumn().ColumnNumber()
                    };
                }
            }
        }
        catch
        {
            // Not merged or unresolved merge.
        }

        return reportCell;
    }

    /// <summary>
    /// Returns RGB only for an explicit colour value. Theme or indexed colours, unset colours and
    /// read failures all give null, and alpha is dropped.
    /// </summary>
    private static ReportColor? SafeColor(Func<XLColor> accessor)
    {
        try
        {
            XLColor color = accessor();
            if (color is null || !color.HasValue || color.ColorType != XLColorType.Color)
                return null;

            System.Drawing.Color drawingColor = color.Color;
            return new ReportColor
            {
                R = drawingColor.R,
                G = drawingColor.G,
                B = drawingColor.B
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A width that cannot be read is reported as 0.0.
    /// </summary>
    private static double SafeColumnWidth(IXLWorksheet worksheet, int columnNumber)
    {
        try
        {
            return worksheet.Column(columnNumber).Width;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// A null result or any exception gives an empty string, so the string fields are never null.
    /// </summary>
    private static string SafeString(Func<string> accessor)
    {
        try
        {
            return accessor() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Any value other than left, center or right, such as general or justify, maps to Other.
    /// </summary>
    private static CellHorizontalAlignment MapHorizontal(XLAlignmentHorizontalValues value)
    {
        return value switch
        {
            XLAlignmentHorizontalValues.Left => CellHorizontalAlignment.Left,
            XLAlignmentHorizontalValues.Center => CellHorizontalAlignment.Center,
            XLAlignmentHorizontalValues.Right => CellHorizontalAlignment.Right,
            _ => CellHorizontalAlignment.Other
        };
    }

    /// <summary>
    /// Justify, distributed and any other value besides top, center and bottom map to Other.
    /// </summary>
    private static CellVerticalAlignment MapVertical(XLAlignmentVerticalValues value)
    {
        return value switch
        {
            XLAlignmentVerticalValues.Top => CellVerticalAlignment.Top,
            XLAlignmentVerticalValues.Center => CellVerticalAlignment.Center,
            XLAlignmentVerticalValues.Bottom => CellVerticalAlignment.Bottom,
            _ => CellVerticalAlignment.Other
        };
    }
}

/*
 * Builds one worksheet from a CircuitSheetItem and walks a single row cursor down the sheet. It
 * writes an optional project header, the title, a summary block, notes, a column header row,
 * device rows and footnotes, then sets widths, wrapping, row heights and borders. The summary
 * block is either freely placed SummaryCells with their merges, laid out relative to the title
 * row, or label/value pairs across four columns starting at SummaryStartColumn. Both can appear,
 * in that order. The styles are created once at the top, and the local ResolveStyle maps each
 * cell's style enum to one of them.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Models.CircuitSheet;

namespace AlriMex.ReportWriter.Rendering;

internal sealed class CircuitSheetRenderer : CircuitRenderBase
{
    public IXLWorksheet Render(IXLWorkbook workbook, CircuitSheetItem item)
    {
        var worksheet = workbook.AddWorksheet(UniqueSheetName(workbook, item.WorksheetName));
        ConfigurePageSetup(worksheet);

        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var goodStyle = CreateGoodStyle();
        var badStyle = CreateBadStyle();

        var sumColStart = item.SummaryStartColumn;
        // This is the last column the summary spans, with SummaryWidth raised to at least 1. Start
        // 5 with width 4 gives 8, and width 0 gives 5.
        var sumColLast = sumColStart + Math.Max(item.SummaryWidth, 1) - 1;
        // This is the last of the four pair-layout columns (label, value, label, value), and
        // footnotes merge out to it. Start 5 gives 8.
        var colWidth = sumColStart + 3;
        var row = 1;

        if (item.ProjectHeader != null)
        {
            worksheet.Range(row, 1, row, sumColLast).Merge();
            worksheet.Cell(row, 1).Style.Font.Italic = true;
            worksheet.Cell(row, 1).Style.Font.FontSize = 11;
            worksheet.Cell(row, 1).SetValue(item.ProjectHeader);
            row++;
        }

        // Pair headers are written on the title row, because row is not advanced here. They appear
        // only when no free-form summary cells exist.
        if (item.SummaryCells.Count == 0 &&
            (!string.IsNullOrEmpty(item.LeftSummaryHeader) ||
             !string.IsNullOrEmpty(item.RightSummaryHeader)))
        {
            worksheet.Range(row, sumColStart, row, sumColStart + 1).Merge();
            worksheet.Cell(row, sumColStart).Style.Font.Bold = true;
            worksheet.Cell(row, sumColStart).SetValue(item.LeftSummaryHeader);

            worksheet.Range(row, sumColStart + 2, row, sumColStart + 3).Merge();
            worksheet.Cell(row, sumColStart + 2).Style.Font.Bold = true;
            worksheet.Cell(row, sumColStart + 2).SetValue(item.RightSummaryHeader);
        }

        // Free-form summary cell rows and the merge ranges below count from this title row, where
        // offset 0 is the title row itself.
        var summaryStartRow = row;

        worksheet.Cell(row, 1).Style.Font.Bold = true;
        worksheet.Cell(row, 1).Style.Font.FontSize = 14;
        worksheet.Cell(row, 1).SetValue(item.Title);
        row++;

        if (item.SummaryCells.Count > 0)
        {
            var summaryTopRow = summaryStartRow;

            foreach (var cell in item.SummaryCells)
            {
                // Relative columns are offsets from the summary start. With start 5, column 2
                // lands in sheet column 7. Absolute columns are used as given.
                var absColumn = cell.AbsoluteColumn
                    ? cell.Column
                    : sumColStart + cell.Column;

                var parent = worksheet.Cell(summaryTopRow + cell.Row, absColumn);
                parent.SetValue(cell.Text);

                if (cell.Bold)
                {
                    parent.Style.Font.Bold = true;
                }

                // Cells whose style does not resolve keep whatever style they already have,
                // including the bold set above.
                var cellStyle = ResolveStyle(cell.Style);

                if (cellStyle != null)
                {
                    parent.Style = cellStyle;
                }
            }

            foreach (var merge in item.SummaryMerges)
            {
                var firstCol = merge.AbsoluteColumn
                    ? merge.FirstColumn
                    : sumColStart + merge.FirstColumn;

                var lastCol = merge.AbsoluteColumn
                    ? merge.LastColumn
                    : sumColStart + merge.LastColumn;

                worksheet
                    .Range(
                        summaryTopRow + merge.FirstRow,
                        firstCol,
                        summaryTopRow + merge.LastRow,
                        lastCol)
                    .Merge();
            }

            // This replaces the increment made after the title. Title row 2 with SummaryRowCount 3
            // resumes at row 5. A count of 0 or less resumes on the title row itself.
            row = summaryTopRow + Math.Max(item.SummaryRowCount, 0);
        }

        // Each pair takes one row. The left pair goes in summary columns +0 and +1 and the right
        // pair in +2 and +3. A resolved style is applied only to the value cell.
        foreach (var pair in item.SummaryRows)
        {
            if (pair.Left != null)
            {
                worksheet.Cell(row, sumColStart).SetValue(pair.Left.Label);
                worksheet.Cell(row, sumColStart + 1).SetValue(pair.Left.Value);

                var style = ResolveStyle(pair.Left.Style);

                if (style != null)
                {
                    worksheet.Cell(row, sumColStart + 1).Style = style;
                }
            }

            if (pair.Right != null)
            {
                worksheet.Cell(row, sumColStart + 2).SetValue(pair.Right.Label);
                worksheet.Cell(row, sumColStart + 3).SetValue(pair.Right.Value);

                var style = ResolveStyle(pair.Right.Style);

                if (style != null)
                {
                    worksheet.Cell(row, sumColStart + 3).Style = style;
                }
            }

            row++;
        }

        // Merges the left label and value columns over the last N summary rows written. With the
        // cursor at 8 and N of 3, rows 5 to 7 are merged. The merge is skipped when it would reach
        // the title row.
        if (item.MergeTrailingEmptyLeftRows > 0 && row - 1 >= summaryStartRow)
        {
            var lastAnchor = row - 1;
            var firstMerge = lastAnchor - (item.MergeTrailingEmptyLeftRows - 1);

            if (firstMerge > summaryStartRow)
            {
                worksheet.Range(firstMerge, sumColStart, lastAnchor, sumColStart + 1).Merge();
            }
        }

        // Merges the title from column 1 to TitleEndColumn down through the summary rows, capped
        // by TitleMergeRowCount. Start 2, cursor 8 and count 3 give rows 2 to 4.
        if (item.TitleEndColumn >= 1 && row - 1 >= summaryStartRow)
        {
            var lastSummaryRow = item.TitleMergeRowCount.HasValue
                ? Math.Min(summaryStartRow + item.TitleMergeRowCount.Value - 1, row - 1)
                : row - 1;

            if (lastSummaryRow >= summaryStartRow)
            {
                worksheet.Range(summaryStartRow, 1, lastSummaryRow, item.TitleEndColumn).Merge();
            }
        }

        foreach (var note in item.PreGridNotes)
        {
            worksheet.Cell(row, 1).SetValue(note);
            worksheet.Range(row, 1, row, sumColLast).Merge();
            row++;
        }

        // Header c goes in sheet column c + 1. The header row is bolded only when there is at
        // least one header, but it is always skipped.
        for (var c = 0; c < item.ColumnHeaders.Count; c++)
        {
            worksheet.Cell(row, c + 1).SetValue(item.ColumnHeaders[c]);
        }

        if (item.ColumnHeaders.Count > 0)
        {
            worksheet.Range(row, 1, row, item.ColumnHeaders.Count).Style.Font.Bold = true;
        }

        row++;

        // Each device row writes as many cells as it holds, so rows may differ in length.
        foreach (var deviceRow in item.DeviceRows)
        {
            for (var c = 0; c < deviceRow.Cells.Count; c++)
            {
                var cell = deviceRow.Cells[c];
                worksheet.Cell(row, c + 1).SetValue(cell.Text);

                var cellStyle = ResolveStyle(cell.Style);

                if (cellStyle != null)
                {
                    worksheet.Cell(row, c + 1).Style = cellStyle;
                }
            }

            row++;
        }

        // Centering is set for the whole sheet before the footnotes, which then set their own left
        // alignment.
        worksheet.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        worksheet.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        if (item.FootnotesHeading != null)
        {
            worksheet.Cell(row, 1).SetValue(item.FootnotesHeading);
            worksheet.Range(row, 1, row, colWidth).Merge();
            worksheet.Cell(row, 1).Style.Font.Bold = true;
            worksheet.Cell(row, 1).Style.Alignment.SetHorizontal(
                XLAlignmentHorizontalValues.Left);
            row++;
        }

        foreach (var footnote in item.Footnotes)
        {
            worksheet.Cell(row, 1).SetValue(footnote);
            worksheet.Range(row, 1, row, colWidth).Merge();
            worksheet.Cell(row, 1).Style.Font.FontColor = XLColor.BrickRed;
            worksheet.Cell(row, 1).Style.Alignment.SetHorizontal(
                XLAlignmentHorizontalValues.Left);
            row++;
        }

        foreach (var footnote in item.ItalicFootnotes)
        {
            worksheet.Cell(row, 1).SetValue(footnote);
            worksheet.Range(row, 1, row, colWidth).Merge();
            worksheet.Cell(row, 1).Style.Font.Italic = true;
            worksheet.Cell(row, 1).Style.Font.FontSize = 9;
            worksheet.Cell(row, 1).Style.Alignment.SetHorizontal(
                XLAlignmentHorizontalValues.Left);
            row++;
        }

        // Widths apply by position, and columns past the list keep the default width.
        for (var c = 0; c < item.ColumnWidths.Count; c++)
        {
            worksheet.Column(c + 1).Width = item.ColumnWidths[c];
        }

        worksheet.Columns().Style.Alignment.WrapText = true;

        // Every row is fitted to its wrapped content and then has its explicit height cleared.
        foreach (var r in worksheet.Rows())
        {
            r.AdjustToContents();
            r.ClearHeight();
        }

        var used = worksheet.RangeUsed();

        // An empty sheet has no used range, so the border pass is skipped. The thin per-cell
        // borders come before the medium outline so the outline is not overwritten.
        if (used != null)
        {
            foreach (var cell in used.Cells())
            {
                cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
            }

            used.Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);
        }

        return worksheet;

        // There is no warning entry here. Any other enum value returns null, which leaves the
        // cell's current style in place.
        IXLStyle? ResolveStyle(BelveTix.Reports.Models.SummaryGrid.SummaryCellStyle style)
        {
            return style switch
            {
                BelveTix.Reports.Models.SummaryGrid.SummaryCellStyle.Input => inputStyle,
                BelveTix.Reports.Models.SummaryGrid.SummaryCellStyle.Output => outputStyle,
                BelveTix.Reports.Models.SummaryGrid.SummaryCellStyle.Good => goodStyle,
                BelveTix.Reports.Models.SummaryGrid.SummaryCellStyle.Bad => badStyle,
                _ => null
            };
        }
    }
}

/*
 * Writes one landscape, letter-size worksheet from a summary grid payload. It writes an optional
 * project header, a bold title, an optional overage note and a column header row, then data rows
 * nested as sources, cards and rows, then a calculation methods list. A final pass rewrites every
 * used cell as text, optionally uppercased, turns boolean text into X or blank, then sizes rows,
 * wraps text and draws borders.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Models.SummaryGrid;

namespace AlriMex.ReportWriter.Rendering;

internal sealed class SummaryGridRenderer : CircuitRenderBase
{
    public IXLWorksheet Render(IXLWorkbook workbook, SummaryGridRenderPayload payload)
    {
        var ws = workbook.AddWorksheet(CircuitRenderBase.UniqueSheetName(workbook, payload.WorksheetName));
        ws.PageSetup.PagesWide = 1;
        ws.PageSetup.SetShowGridlines(true);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        ws.PageSetup.PaperSize = XLPaperSize.LetterPaper;
        ws.PageSetup.Margins.Bottom = 0.75;
        ws.PageSetup.Margins.Left = 0.25;
        ws.PageSetup.Margins.Top = 0.75;
        ws.PageSetup.Margins.Right = 0.25;

        // -- Input / output styles
        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var goodStyle = CreateGoodStyle();
        var badStyle = CreateBadStyle();

        // r is the next row to write. The three row markers stay 0 when their line is skipped,
        // which the merge step tests, since worksheet rows start at 1.
        int r = 1;
        int projectRow = 0;
        int titleRow = 0;
        int overageRow = 0;

        // -- Project header line (e.g. "Test Project - CIRCUIT 1")
        if (payload.ProjectHeader != null)
        {
            ws.Cell(r, 1).Style.Font.Italic = true;
            ws.Cell(r, 1).Style.Font.FontSize = 11;
            ws.Cell(r, 1).SetValue(payload.ProjectHeader);
            projectRow = r;
            r++;
        }

        // -- Title
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        ws.Cell(r, 1).SetValue(payload.Title);
        titleRow = r;
        r++;

        // -- Overage note
        if (payload.OverageNote != null)
        {
            ws.Cell(r, 1).SetValue(payload.OverageNote);
            overageRow = r;
            r++;
        }

        // -- Column headers + merges compute lastCol first
        for (int i = 0; i < payload.Columns.Count; i++)
            ws.Cell(r, i + 1).SetValue(payload.Columns[i]);

        // Header rows can only be merged once the column count is known, so their merges wait
        // until here; with five columns each such row spans A to E.
        int lastCol = payload.Columns.Count;
        r++;

        // -- Merges
        if (projectRow > 0) ws.Range(projectRow, 1, projectRow, lastCol).Merge();
        if (titleRow > 0) ws.Range(titleRow, 1, titleRow, lastCol).Merge();
        if (overageRow > 0) ws.Range(overageRow, 1, overageRow, lastCol).Merge();

        // -- Data rows
        foreach (var source in payload.Sources)
        {
            int sourceStartRow = r;

            foreach (var card in source.Cards)
            {
                int cardStartRow = r;

                foreach (var row in card.Rows)
                {
                    for (int c = 0; c < row.Cells.Count; c++)
                    {
                        var cell = row.Cells[c];
                        ws.Cell(r, c + 1).SetValue(cell.Text);

                        // None, or any value outside the four mapped styles, yields null, and the
                        // cell keeps its default style.
                        var style = cell.Style switch
                        {
                            SummaryCellStyle.Input => inputStyle,
                            SummaryCellStyle.Output => outputStyle,
                            SummaryCellStyle.Good => goodStyle,
                            SummaryCellStyle.Bad => badStyle,
                            _ => (IXLStyle?)null
                        };

                        if (style != null)
                            ws.Cell(r, c + 1).Style = style;
                    }
                    r++;
                }

                // Merge columns C-G for multi-row data rows within each card
                if (r > cardStartRow)
                {
                    for (int c = 3; c <= 7 && c <= lastCol; c++)
                        ws.Range(cardStartRow, c, r - 1, c).Merge();
                }
            }

            // Merge column A across the rows of each source
            if (r > sourceStartRow)
                ws.Range(sourceStartRow, 1, r - 1, 1).Merge();
        }

        // Centering is set for the whole sheet here, so the calculation methods rows below
        // override horizontal alignment to left.
        ws.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        // -- Calculation Methods section
        ws.Cell(r, 1).SetValue(payload.CalculationMethodsHeading);
        ws.Range(r, 1, r, lastCol).Merge();
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        r++;

        foreach (var method in payload.CalculationMethods)
        {
            ws.Cell(r, 1).SetValue(method);
            ws.Range(r, 1, r, lastCol).Merge();
            ws.Cell(r, 1).Style.Font.FontColor = XLColor.BrickRed;
            ws.Cell(r, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            r++;
        }

        // -- Uppercase transform
        foreach (var rr in ws.RowsUsed())
        {
            foreach (var cell in rr.Cells())
            {
                cell.Value = payload.AllCaps ? cell.Value.ToString().ToUpper() : cell.Value.ToString();
                if (bool.TryParse(cell.Value.ToString(), out bool boolVal))
                    cell.Value = boolVal ? "X" : "";
            }
        }
        
        // -- Resize columns, rows, wrap text
        foreach (var column in ws.ColumnsUsed(XLCellsUsedOptions.All))
            column.Width = 10;

        // Columns are fixed at width 10 first, so these row heights fit that width. After wrapping
        // is turned on, every row is fitted again and then ClearHeight drops the explicit height.
        foreach (var row in ws.RowsUsed())
            row.AdjustToContents();

        ws.Columns().Style.Alignment.WrapText = true;

        foreach (var row in ws.Rows())
        {
            row.AdjustToContents();
            row.ClearHeight();
        }

        // -- Borders
        foreach (var cell in ws.RangeUsed().Cells())
            cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

        // Drawn after the per-cell thin outlines, so the outer edge of the used range ends up
        // medium while inner borders stay thin.
        ws.RangeUsed().Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);

        return ws;
    }
}

/*
 * Builds the conduit fill schedule worksheet in a workbook: an optional project line, a title, a
 * four-row header block and one row per conduit. Each cable gets its own column starting at column
 * B, with its model, outside diameter, cross-section area and label stacked in the header block.
 * Six summary headers follow the cable columns, each merged down the full header block. Each data
 * row writes its per-cable quantities under those columns, then six conduit figures. Formatting
 * comes last so that it covers every written cell.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Models.ConduitFill;

namespace AlriMex.ReportWriter.Rendering;

/// <summary>
/// Renders the conduit fill report worksheet.
/// </summary>
internal sealed class ConduitFillRenderer : CircuitRenderBase
{
    public IXLWorksheet Render(IXLWorkbook workbook, ConduitFillRenderPayload payload)
    {
        var ws = workbook.AddWorksheet(EnsureUnique(workbook, "Conduit Fill Schedule", 31));
        ws.PageSetup.PagesWide = 1;
        ws.PageSetup.SetShowGridlines(true);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        ws.PageSetup.PaperSize = XLPaperSize.LetterPaper;
        ws.PageSetup.Margins.Bottom = 0.75;
        ws.PageSetup.Margins.Left = 0.25;
        ws.PageSetup.Margins.Top = 0.75;
        ws.PageSetup.Margins.Right = 0.25;

        // Whether a project line exists decides if the title sits on row 1 or row 2, and the title
        // merges near the end depend on it.
        bool hasProject = payload.ProjectHeader != null;
        int rowIndex = 1;

        if (hasProject)
        {
            ws.Cell(rowIndex, 1).Style.Font.Italic = true;
            ws.Cell(rowIndex, 1).Style.Font.FontSize = 11;
            ws.Cell(rowIndex, 1).SetValue(payload.ProjectHeader);
            ++rowIndex;
        }

        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).Style.Font.FontSize = 14;
        ws.Cell(rowIndex, 1).SetValue("CONDUIT FILL SCHEDULE");
        ++rowIndex;

        // The first header row is kept so each summary header can later be merged from here down
        // to the last header row.
        int baseRow = rowIndex;
        var headers = new[] { "TOTAL CABLE CROSS SECTION AREA", "TOTAL CABLE QTY", "CONDUIT SIZE", "CONDUIT INNER DIAMETER", "CONDUIT CROSS SECTION AREA", "FILL PERCENTAGE" };

        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).SetValue("CABLE TYPE");

        int colIndex = 2;
        // Cables are written in the same order in all four header rows, and data rows rely on that
        // order for their quantities.
        foreach (var col in payload.Cables)
        {
            ws.Cell(rowIndex, colIndex).Style.Font.Bold = true;
            ws.Cell(rowIndex, colIndex).SetValue(col.Model);
            ++colIndex;
        }

        ++rowIndex;
        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).SetValue("OUTSIDE CABLE DIAMETER");

        colIndex = 2;
        foreach (var col in payload.Cables)
        {
            ws.Cell(rowIndex, colIndex).SetValue(col.NominalOutsideDiameter);
            ++colIndex;
        }

        ++rowIndex;
        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).SetValue("CABLE CROSS SECTION AREA");

        colIndex = 2;
        foreach (var col in payload.Cables)
        {
            ws.Cell(rowIndex, colIndex).SetValue(col.CrossSectionArea);
            ++colIndex;
        }

        ++rowIndex;
        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).SetValue("SEGMENT/LABEL");

        colIndex = 2;
        foreach (var col in payload.Cables)
        {
            ws.Cell(rowIndex, colIndex).Style.Font.Bold = true;
            ws.Cell(rowIndex, colIndex).SetValue(col.Label);
            ++colIndex;
        }

        // Summary headers start at the first column after the cables. Each is merged down the four
        // header rows. With 3 cables, the cables fill columns 2–4 and the headers fill columns
        // 5–10.
        int headerEndRow = rowIndex;
        foreach (var header in headers)
        {
            ws.Cell(baseRow, colIndex).Style.Font.Bold = true;
            ws.Cell(baseRow, colIndex).SetValue(header);
            ws.Range(baseRow, colIndex, headerEndRow, colIndex).Merge();
            ++colIndex;
        }

        // The header loop leaves colIndex one past the last header; stepping back gives the last
        // used column, 10 in the 3-cable example.
        --colIndex;
        // Row 1 holds either the project line or the title. When a project line exists, row 2
        // holds the title, so both rows span the full width.
        ws.Range(1, 1, 1, colIndex).Merge();
        if (hasProject)
        {
            ws.Range(2, 1, 2, colIndex).Merge();
        }

        // Data starts on the row after the last header row.
        ++rowIndex;
        foreach (var row in payload.Rows)
        {
            ws.Cell(rowIndex, 1).SetValue(row.ConduitLabel);
            colIndex = 2;
            // Summary values line up under their headers only when each row has exactly one
            // quantity per cable column.
            foreach (var qty in row.CableQuantities)
            {
                ws.Cell(rowIndex, colIndex).SetValue(qty);
                ++colIndex;
            }

            ws.Cell(rowIndex, colIndex).SetValue(row.RequiredCableArea);
            ++colIndex;
            ws.Cell(rowIndex, colIndex).SetValue(row.ConductorQuantity);
            ++colIndex;
            ws.Cell(rowIndex, colIndex).SetValue(row.ConduitSizeName);
            ++colIndex;
            ws.Cell(rowIndex, colIndex).SetValue(row.ConduitInnerDiameter);
            ++colIndex;
            ws.Cell(rowIndex, colIndex).SetValue(row.ConduitCrossSectionArea);
            ++colIndex;
            ws.Cell(rowIndex, colIndex).SetValue(row.FillPercentage);

            ++rowIndex;
        }

        // Alignment is set on the sheet style, so it reaches the header and data cells written
        // above.
        ws.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        // Only columns that hold data get the fixed 25-character width; wrapping is then turned on
        // so long header text grows in height rather than width.
        foreach (var col in ws.ColumnsUsed())
        {
            col.Width = 25.0;
        }

        ws.Columns().Style.Alignment.WrapText = true;
        foreach (var row in ws.Rows())
        {
            row.AdjustToContents();
            row.ClearHeight();
        }

        // Thin outlines go on each used cell first; the medium outline is applied afterwards so it
        // replaces the thin outer edges of the whole block.
        foreach (var cell in ws.RangeUsed().Cells())
        {
            cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        }

        ws.RangeUsed().Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);

        return ws;
    }
}

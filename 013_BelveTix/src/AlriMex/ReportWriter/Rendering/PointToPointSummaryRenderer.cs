/*
 * Builds a point-to-point summary sheet in a ClosedXML workbook. Render adds a new worksheet and
 * hands the payload's rows and options to BuildSummaryWorksheet. That method writes optional
 * heading rows, a 20-column header row and one row per summary entry, then merges the cells of
 * source and card groups that span several rows. Base-class styles mark cells as input, output,
 * within-limit or over-limit values. Afterwards it adds the calculation footer, sizes and borders
 * the sheet, can uppercase every cell, freezes the heading rows and applies page setup.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Circuit.Models.PointToPoint;

namespace AlriMex.ReportWriter.Rendering;

internal sealed class PointToPointSummaryRenderer : PointToPointRenderBase
{
    public IXLWorksheet Render(IXLWorkbook workbook, PointToPointSummaryRenderPayload payload)
    {
        // Excel caps sheet names at 31 characters, which is why 31 is passed with the requested
        // name.
        var worksheet = workbook.AddWorksheet(EnsureUnique(workbook, payload.WorksheetName, 31));

        BuildSummaryWorksheet(worksheet, payload.Rows, payload.Options);

        return worksheet;
    }

    private void BuildSummaryWorksheet(
        IXLWorksheet worksheet,
        List<PointToPointSummaryRow> summaryRows,
        PointToPointFormattingOptions formattingOptions)
    {
        var currentRow = 1;
        // A tracker left at 0 means its row was never written, since ClosedXML rows start at 1;
        // the merge and freeze steps below test for this.
        var projectHeaderRow = 0;
        var titleRow = 0;
        var noOverageNoticeRow = 0;

        if (formattingOptions.IncludeProjectHeader)
        {
            var projectHeaderCell = worksheet.Cell(currentRow, 1);
            projectHeaderCell.Style.Font.Italic = true;
            projectHeaderCell.Style.Font.FontSize = 11;
            projectHeaderCell.SetValue($"Project: {formattingOptions.ProjectName}");
            projectHeaderRow = currentRow;
            currentRow++;
        }

        var titleCell = worksheet.Cell(currentRow, 1);
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        titleCell.SetValue("POINT-TO-POINT REPORT SUMMARY");
        titleRow = currentRow;
        currentRow++;

        if (formattingOptions.WireOveragePercent > 0)
        {
            // The percent is divided by 100 because the "P" format multiplies by 100, so an option
            // of 10 becomes 0.1 and prints as 10.00% in the current culture's style.
            var noticeText = $"Distance measured using drawn segment lengths with {formattingOptions.WireOveragePercent / 100:P} additional length calculated";
            worksheet.Cell(currentRow, 1).SetValue(formattingOptions.AllCaps ? noticeText.ToUpper() : noticeText);
            noOverageNoticeRow = currentRow;
            currentRow++;
        }

        // Units 0 labels lengths in feet and any other value in metres. The order of these 20
        // headers must match the order of the column++ writes in the row loop.
        var headers = new[]
        {
            "Source", "Circuit", "Part No", "Max. Card Current (A)", "Total Card Current (A)", "Spare Card Current (A)", "Spare Card Current %",
            "Max. Circuit Current (A)", "Total Circuit Current (A)", "Spare Circuit Current (A)", "Spare Circuit Current %",
            "Wire Gauge", $"Wire Resistance (Ω/k{(formattingOptions.Units == 0 ? "Ft" : "M")})", $"Total Circuit Length ({(formattingOptions.Units == 0 ? "Ft" : "M")})",
            "Total Circuit Resistance (Ω)", "Starting Calculation Voltage", "Min. Operational Voltage", "Max. Voltage Drop", "End Of Line Voltage", "Voltage Drop %"
        };

        for (var i = 0; i < headers.Length; i++)
        {
            var cell = worksheet.Cell(currentRow, i + 1);
            cell.Value = headers[i];
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        if (projectHeaderRow > 0)
        {
            worksheet.Range(projectHeaderRow, 1, projectHeaderRow, headers.Length).Merge();
        }

        // The heading rows are merged across the full header width, so they need headers.Length
        // and can only be merged once the header exists.
        worksheet.Range(titleRow, 1, titleRow, headers.Length).Merge();
        if (noOverageNoticeRow > 0)
        {
            worksheet.Range(noOverageNoticeRow, 1, noOverageNoticeRow, headers.Length).Merge();
        }

        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var goodStyle = CreateGoodStyle();
        var badStyle = CreateBadStyle();

        // currentRow still points at the header row here, so data starts on the row below it.
        currentRow++;

        // Each group key maps to the first and last row where it occurs. A key seen again only
        // moves End, so the range runs from the group's first row to its latest row.
        var sourceRanges = new Dictionary<string, (int Start, int End)>();
        var cardRanges = new Dictionary<string, (int Start, int End)>();

        foreach (var entry in summaryRows)
        {
            if (!sourceRanges.ContainsKey(entry.SourceGroup))
            {
                sourceRanges[entry.SourceGroup] = (currentRow, currentRow);
            }
            else
            {
                sourceRanges[entry.SourceGroup] = (sourceRanges[entry.SourceGroup].Start, currentRow);
            }

            if (!cardRanges.ContainsKey(entry.CardGroup))
            {
                cardRanges[entry.CardGroup] = (currentRow, currentRow);
            }
            else
            {
                cardRanges[entry.CardGroup] = (cardRanges[entry.CardGroup].Start, currentRow);
            }

            var column = 1;
            worksheet.Cell(currentRow, column++).Value = entry.Source;
            worksheet.Cell(currentRow, column++).Value = entry.Circuit;
            worksheet.Cell(currentRow, column++).Value = entry.PartNo;

            var cardMaxCell = worksheet.Cell(currentRow, column++);
            // A maximum of 0 shows "n/a" and leaves the total in the neutral output style.
            // Otherwise the total is styled as good or bad: with a maximum of 10, a total of 12 is
            // bad.
            cardMaxCell.Value = entry.MaxCardCurrent == 0 ? "n/a" : Math.Round(entry.MaxCardCurrent, formattingOptions.CurrentPrecision);
            cardMaxCell.Style = inputStyle;

            var cardTotalCell = worksheet.Cell(currentRow, column++);
            cardTotalCell.Value = Math.Round(entry.TotalCardCurrent, formattingOptions.CurrentPrecision);
            cardTotalCell.Style = entry.MaxCardCurrent == 0 ? outputStyle : entry.TotalCardCurrent <= entry.MaxCardCurrent ? goodStyle : badStyle;

            var cardSpareCell = worksheet.Cell(currentRow, column++);
            // Without a maximum the spare cells stay empty, though a negative spare value still
            // gets the bad style.
            if (entry.MaxCardCurrent > 0)
            {
                cardSpareCell.Value = Math.Round(entry.SpareCardCurrent, formattingOptions.CurrentPrecision);
            }

            cardSpareCell.Style = entry.SpareCardCurrent < 0 ? badStyle : outputStyle;

            var cardSparePercentCell = worksheet.Cell(currentRow, column++);
            if (entry.MaxCardCurrent > 0)
            {
                // The percent is stored as text from "P" formatting, so 0.25 shows as 25.00% and
                // is not numeric in Excel.
                cardSparePercentCell.Value = entry.SpareCardCurrentPercent.ToString("P");
            }

            cardSparePercentCell.Style = outputStyle;

            var circuitMaxCell = worksheet.Cell(currentRow, column++);
            circuitMaxCell.Value = entry.MaxCircuitCurrent == 0 ? "n/a" : Math.Round(entry.MaxCircuitCurrent, formattingOptions.CurrentPrecision);
            circuitMaxCell.Style = inputStyle;

            var circuitTotalCell = worksheet.Cell(currentRow, column++);
            circuitTotalCell.Value = Math.Round(entry.TotalCircuitCurrent, formattingOptions.CurrentPrecision);
            circuitTotalCell.Style = entry.MaxCircuitCurrent == 0 ? outputStyle : entry.TotalCircuitCurrent <= entry.MaxCircuitCurrent ? goodStyle : badStyle;

            var circuitSpareCell = worksheet.Cell(currentRow, column++);
            if (entry.MaxCircuitCurrent > 0)
            {
                circuitSpareCell.Value = Math.Round(entry.SpareCircuitCurrent, formattingOptions.CurrentPrecision);
            }

            circuitSpareCell.Style = entry.SpareCircuitCurrent < 0 ? badStyle : outputStyle;

            var circuitSparePercentCell = worksheet.Cell(currentRow, column++);
            if (entry.MaxCircuitCurrent > 0)
            {
                circuitSparePercentCell.Value = entry.SpareCircuitCurrentPercent.ToString("P");
            }

            circuitSparePercentCell.Style = outputStyle;

            worksheet.Cell(currentRow, column++).Value = entry.WireGauge;
            // A missing resistance is written as 0. For Units 1 the value is multiplied by
            // 3.28084, the number of feet in a metre, so 2.525 becomes about 8.284. For other
            // units it is written unscaled.
            worksheet.Cell(currentRow, column++).Value = entry.WireResistance == null ? 0 : (double)(formattingOptions.Units != 1 ? entry.WireResistance.Value : entry.WireResistance.Value * 3.28084M);
            worksheet.Cell(currentRow, column++).Value = Math.Round(entry.TotalCircuitLength, formattingOptions.LengthPrecision);

            var totalResistanceCell = worksheet.Cell(currentRow, column++);
            // Precision 3 gives "#####0.###", so 1.23456 is written as the text "1.235". Precision
            // 0 rounds to a whole number.
            var resistanceFormat = "#####0." + string.Concat(Enumerable.Repeat("#", formattingOptions.ResistancePrecision));
            totalResistanceCell.Value = entry.TotalCircuitResistance.ToString(resistanceFormat);
            totalResistanceCell.Style = inputStyle;

            var startVoltageCell = worksheet.Cell(currentRow, column++);
            startVoltageCell.Value = Math.Round(entry.StartingVoltage, formattingOptions.VoltagePrecision);
            startVoltageCell.Style = inputStyle;

            var minOpVoltageCell = worksheet.Cell(currentRow, column++);
            minOpVoltageCell.Value = Math.Round(entry.MinOperationalVoltage, formattingOptions.VoltagePrecision);
            minOpVoltageCell.Style = inputStyle;

            var maxVoltageDropCell = worksheet.Cell(currentRow, column++);
            maxVoltageDropCell.Value = Math.Round(entry.MaxVoltageDrop, formattingOptions.VoltagePrecision);
            maxVoltageDropCell.Style = outputStyle;

            var endVoltageCell = worksheet.Cell(currentRow, column++);
            endVoltageCell.Value = Math.Round(entry.EndOfLineVoltage, formattingOptions.VoltagePrecision);
            // The end-of-line style depends on the end, minimum and warning voltages together.
            endVoltageCell.Style = EndVoltageStyle(entry.EndOfLineVoltage, entry.MinOperationalVoltage, entry.WarnOperationalVoltage);

            var voltageDropPercentCell = worksheet.Cell(currentRow, column++);
            // The drop percent is left blank when the starting voltage is not positive.
            if (entry.StartingVoltage > 0)
            {
                voltageDropPercentCell.Value = entry.VoltageDropPercent.ToString("P");
            }

            voltageDropPercentCell.Style = outputStyle;

            currentRow++;
        }

        // Only groups that span more than one row are merged, in column 1 (Source).
        foreach (var range in sourceRanges.Values)
        {
            if (range.End > range.Start)
            {
                worksheet.Range(range.Start, 1, range.End, 1).Merge();
            }
        }

        // A multi-row card group merges columns 3 to 7, which hold the part number and the four
        // card-current columns, so each card shows them once across its circuits.
        foreach (var range in cardRanges.Values)
        {
            if (range.End > range.Start)
            {
                worksheet.Range(range.Start, 3, range.End, 3).Merge();
                worksheet.Range(range.Start, 4, range.End, 4).Merge();
                worksheet.Range(range.Start, 5, range.End, 5).Merge();
                worksheet.Range(range.Start, 6, range.End, 6).Merge();
                worksheet.Range(range.Start, 7, range.End, 7).Merge();
            }
        }

        // Centring is set on the whole sheet after the data is written, so it also covers cells
        // that were given their own styles earlier.
        worksheet.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        worksheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // The footer starts at the first row after the data, and the returned value becomes the
        // next free row.
        currentRow = AddCalculationMethodsFooter(worksheet, currentRow, headers.Length, formattingOptions.Units, formattingOptions.AllCaps, false);

        // Formatting
        foreach (var column in worksheet.ColumnsUsed())
        {
            // Every used column, including those holding only headings or footer text, gets the
            // same fixed width.
            column.Width = 10;
        }

        foreach (var row in worksheet.RowsUsed())
        {
            row.Height = 20;
        }

        // The border covers row 1 through the last written row, footer included, across all 20
        // header columns.
        var analysisRange = worksheet.Range(1, 1, currentRow - 1, headers.Length);
        analysisRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        analysisRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        if (formattingOptions.AllCaps)
        {
            foreach (var analysisRow in worksheet.RowsUsed())
            {
                foreach (var cell in analysisRow.Cells())
                {
                    // Every used cell is rewritten as uppercase text, so numeric cells become
                    // strings from here on.
                    cell.Value = cell.Value.ToString().ToUpper();

                    // bool.TryParse ignores case, so the uppercased TRUE and FALSE are still
                    // recognised and become "X" and an empty cell.
                    if (bool.TryParse(cell.Value.ToString(), out var boolValue))
                    {
                        cell.Value = boolValue ? "X" : string.Empty;
                    }
                }
            }
        }

        // The header row always follows the title row or the notice row, so this count freezes
        // everything through the header. For example: project header on row 1, title on 2, notice
        // on 3 and header on 4 freezes 4 rows.
        var freezeRowAfter = noOverageNoticeRow > 0 ? noOverageNoticeRow + 1 : titleRow + 1;

        worksheet.SheetView.FreezeRows(freezeRowAfter);
        // Page setup runs last, after all content, merges and styling are in place.
        ConfigurePageSetup(worksheet);
    }
}

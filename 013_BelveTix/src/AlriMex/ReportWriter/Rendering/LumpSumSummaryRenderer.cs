/*
 * Builds one Excel summary worksheet of lump-sum circuit calculations with ClosedXML. Render adds
 * the sheet and hands the payload's rows and options to BuildSummaryWorksheet, which lays out
 * optional project, title and info rows, a 20-column header, one data row per summary row, and
 * then a footer from the base class. A shared row counter moves down the sheet as each block is
 * written. Merging, sizing, borders, the optional upper-casing and the frozen rows are applied
 * afterwards, so they cover the finished layout.
 */
namespace AlriMex.ReportWriter.Rendering;

using ClosedXML.Excel;
using System.Linq;
using BelveTix.Reports.Circuit.Models.LumpSum;

/// <summary>
/// Sheet-level helpers such as EnsureUnique, the style factories, EndVoltageStyle, the footer and
/// the page setup come from LumpSumRenderBase.
/// </summary>
internal sealed class LumpSumSummaryRenderer : LumpSumRenderBase
{
    /// <summary>
    /// Returns the new worksheet so callers can keep working on it. The limit of 31 passed for the
    /// name matches Excel's maximum worksheet name length.
    /// </summary>
    public IXLWorksheet Render(IXLWorkbook workbook, LumpSumSummaryRenderPayload payload)
    {
        var worksheet = workbook.AddWorksheet(EnsureUnique(workbook, payload.WorksheetName, 31));
        BuildSummaryWorksheet(worksheet, payload.Rows, payload.Options);
        return worksheet;
    }

    private void BuildSummaryWorksheet(IXLWorksheet worksheet,
        List<LumpSumSummaryRow> summaryRows, LumpSumFormattingOptions formattingOptions)
    {
        // projectRow, titleRow and infoRow stay 0 when their row is not written. Later code reads
        // 0 as "absent", which works because real rows start at 1.
        int currentRow = 1;
        int projectRow = 0, titleRow = 0, infoRow = 0;

        if (formattingOptions.IncludeProjectHeader)
        {
            var projectCell = worksheet.Cell(currentRow, 1);
            projectCell.Style.Font.Italic = true;
            projectCell.Style.Font.FontSize = 11;
            projectCell.SetValue($"Project: {formattingOptions.ProjectName}");
            projectRow = currentRow;
            currentRow++;
        }

        var titleCell = worksheet.Cell(currentRow, 1);
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;
        titleCell.SetValue("LUMP SUM REPORT SUMMARY");
        titleRow = currentRow;
        currentRow++;

        // The percentage is divided by 100 because the P format multiplies by 100. For example, 10
        // becomes 0.1, which is shown as ten percent.
        if (formattingOptions.WireOveragePercent > 0)
        {
            var text = $"Distance measured using drawn segment lengths with {formattingOptions.WireOveragePercent / 100:P} additional length calculated";
            worksheet.Cell(currentRow, 1).SetValue(formattingOptions.AllCaps ? text.ToUpper() : text);
            infoRow = currentRow;
            currentRow++;
        }

        // The unit suffix is "Ft" only when Units is 0. Any other value shows "M".
        string[] headers = {
            "Source", "Circuit", "Part No", "Max. Card Current (A)", "Total Card Current (A)",
            "Spare Card Current (A)", "Spare Card Current %", "Max. Circuit Current (A)",
            "Total Circuit Current (A)", "Spare Circuit Current (A)", "Spare Circuit Current %",
            "Wire Gauge", $"Wire Resistance (Ω/k{(formattingOptions.Units == 0 ? "Ft" : "M")})", $"Total Circuit Length ({(formattingOptions.Units == 0 ? "Ft" : "M")})",
            "Total Circuit Resistance (Ω)", "Starting Calculation Voltage", "Min. Operational Voltage",
            "Max. Voltage Drop", "End Of Line Voltage", "Voltage Drop %"
        };

        for (int h = 0; h < headers.Length; h++)
        {
            var cell = worksheet.Cell(currentRow, h + 1);
            cell.Value = headers[h];
            cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        // These merges run after the headers are defined, so they can span the full header width
        // of 20 columns.
        if (projectRow > 0) { worksheet.Range(projectRow, 1, projectRow, headers.Length).Merge(); }
        worksheet.Range(titleRow, 1, titleRow, headers.Length).Merge();
        if (infoRow > 0) { worksheet.Range(infoRow, 1, infoRow, headers.Length).Merge(); }

        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var goodStyle = CreateGoodStyle();
        var badStyle = CreateBadStyle();
        // Steps past the header row so that data starts on the next row.
        currentRow++;

        // Each group key maps to its first and latest row. Because End is overwritten on every
        // repeat, the span runs from a group's first occurrence to its last. Rows of one group
        // therefore need to be adjacent, or the merge will cover rows that belong to other groups.
        var sourceGroupRows = new Dictionary<string, (int Start, int End)>();
        var cardGroupRows = new Dictionary<string, (int Start, int End)>();

        foreach (var row in summaryRows)
        {
            if (!sourceGroupRows.ContainsKey(row.SourceGroup)) { sourceGroupRows[row.SourceGroup] = (currentRow, currentRow); }
            else { sourceGroupRows[row.SourceGroup] = (sourceGroupRows[row.SourceGroup].Start, currentRow); }
            if (!cardGroupRows.ContainsKey(row.CardGroup)) { cardGroupRows[row.CardGroup] = (currentRow, currentRow); }
            else { cardGroupRows[row.CardGroup] = (cardGroupRows[row.CardGroup].Start, currentRow); }

            int col = 1;
            worksheet.Cell(currentRow, col++).Value = row.Source;
            worksheet.Cell(currentRow, col++).Value = row.Circuit;
            worksheet.Cell(currentRow, col++).Value = row.PartNo;

            var maxCardCell = worksheet.Cell(currentRow, col++);
            // A maximum of 0 is written as the text "n/a" instead of a number.
            maxCardCell.Value = row.MaxCardCurrent == 0 ? "n/a" : Math.Round(row.MaxCardCurrent, formattingOptions.CurrentPrecision);
            maxCardCell.Style = inputStyle;

            var totalCardCell = worksheet.Cell(currentRow, col++);
            totalCardCell.Value = Math.Round(row.TotalCardCurrent, formattingOptions.CurrentPrecision);
            // The total is only judged when a maximum exists. For example, with a max of 5, a
            // total of 4.2 gets goodStyle and 5.3 gets badStyle.
            totalCardCell.Style = row.MaxCardCurrent == 0 ? outputStyle : (row.TotalCardCurrent <= row.MaxCardCurrent ? goodStyle : badStyle);

            var spareCardCell = worksheet.Cell(currentRow, col++);
            // With no maximum, the spare cell stays empty but is still styled. It turns red-styled
            // only if the spare value is negative.
            if (row.MaxCardCurrent > 0) { spareCardCell.Value = Math.Round(row.SpareCardCurrent, formattingOptions.CurrentPrecision); }
            spareCardCell.Style = row.SpareCardCurrent < 0 ? badStyle : outputStyle;

            var spareCardPercentCell = worksheet.Cell(currentRow, col++);
            if (row.MaxCardCurrent > 0) { spareCardPercentCell.Value = $"{row.SpareCardCurrentPercent:P}"; }
            spareCardPercentCell.Style = outputStyle;

            var maxCircuitCell = worksheet.Cell(currentRow, col++);
            maxCircuitCell.Value = row.MaxCircuitCurrent == 0 ? "n/a" : Math.Round(row.MaxCircuitCurrent, formattingOptions.CurrentPrecision);
            maxCircuitCell.Style = inputStyle;

            var totalCircuitCell = worksheet.Cell(currentRow, col++);
            totalCircuitCell.Value = Math.Round(row.TotalCircuitCurrent, formattingOptions.CurrentPrecision);
            totalCircuitCell.Style = row.MaxCircuitCurrent == 0 ? outputStyle : (row.TotalCircuitCurrent <= row.MaxCircuitCurrent ? goodStyle : badStyle);

            var spareCircuitCell = worksheet.Cell(currentRow, col++);
            if (row.MaxCircuitCurrent > 0) { spareCircuitCell.Value = Math.Round(row.SpareCircuitCurrent, formattingOptions.CurrentPrecision); }
            spareCircuitCell.Style = row.SpareCircuitCurrent < 0 ? badStyle : outputStyle;

            var spareCircuitPercentCell = worksheet.Cell(currentRow, col++);
            if (row.MaxCircuitCurrent > 0) { spareCircuitPercentCell.Value = $"{row.SpareCircuitCurrentPercent:P}"; }
            spareCircuitPercentCell.Style = outputStyle;

            worksheet.Cell(currentRow, col++).Value = row.WireGauge;
            // For Units 1, the value is multiplied by 3.28084, the number of feet in a metre, so a
            // per-kFt resistance becomes per-km. A missing value is written as 0.
            worksheet.Cell(currentRow, col++).Value = row.WireResistance.HasValue
                ? (double)(formattingOptions.Units == 1 ? row.WireResistance.Value * 3.28084m : row.WireResistance.Value)
                : 0d;
            worksheet.Cell(currentRow, col++).Value = Math.Round(row.TotalCircuitLength, formattingOptions.LengthPrecision);

            var totalResistanceCell = worksheet.Cell(currentRow, col++);
            // Builds the resistance format from the current precision. For example, precision 2
            // gives "#####0.##", so 1.5 renders as "1.5". The result is stored as text, not as a
            // number.
            var resistanceFormat = "#####0." + string.Concat(Enumerable.Repeat("#", formattingOptions.CurrentPrecision));
            totalResistanceCell.Value = row.TotalCircuitResistance.ToString(resistanceFormat);
            totalResistanceCell.Style = inputStyle;

            var startCell = worksheet.Cell(currentRow, col++);
            startCell.Value = Math.Round(row.StartingVoltage, formattingOptions.VoltagePrecision);
            startCell.Style = inputStyle;

            var minCell = worksheet.Cell(currentRow, col++);
            minCell.Value = Math.Round(row.MinOperationalVoltage, formattingOptions.VoltagePrecision);
            minCell.Style = inputStyle;
            
            var maxDropCell = worksheet.Cell(currentRow, col++);
            maxDropCell.Value = Math.Round(row.MaxVoltageDrop, formattingOptions.VoltagePrecision);
            maxDropCell.Style = outputStyle;

            var endCell = worksheet.Cell(currentRow, col++);
            endCell.Value = Math.Round(row.EndOfLineVoltage, formattingOptions.VoltagePrecision);
            endCell.Style = EndVoltageStyle(row.EndOfLineVoltage, row.MinOperationalVoltage, row.WarnOperationalVoltage);

            var percCell = worksheet.Cell(currentRow, col++);
            // The drop percentage is left blank when the starting voltage is not positive.
            if (row.StartingVoltage > 0) { percCell.Value = $"{row.VoltageDropPercent:P}"; }
            percCell.Style = outputStyle;

            currentRow++;
        }

        // Only groups spanning more than one row are merged. Column 1 holds Source.
        foreach (var group in sourceGroupRows.Values)
        {
            if (group.End > group.Start) { worksheet.Range(group.Start, 1, group.End, 1).Merge(); }
        }

        foreach (var group in cardGroupRows.Values)
        {
            if (group.End > group.Start)
            {
                // Columns 3 to 7 are Part No and the four card-current columns, which are merged
                // down each multi-row card group.
                worksheet.Range(group.Start, 3, group.End, 3).Merge();
                worksheet.Range(group.Start, 4, group.End, 4).Merge();
                worksheet.Range(group.Start, 5, group.End, 5).Merge();
                worksheet.Range(group.Start, 6, group.End, 6).Merge();
                worksheet.Range(group.Start, 7, group.End, 7).Merge();
            }
        }

        worksheet.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        worksheet.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // The footer is written below the data, and the returned row count feeds the border range
        // below.
        currentRow = AddCalculationMethodsFooter(worksheet, currentRow, headers.Length, formattingOptions.Units, formattingOptions.AllCaps);

        foreach (var column in worksheet.ColumnsUsed()) { column.Width = 10; }
        foreach (var row in worksheet.RowsUsed()) { row.Height = 20; }

        // The range spans from row 1 to the last written row, so the title and footer rows also
        // receive thin borders.
        var usedRange = worksheet.Range(1, 1, currentRow - 1, headers.Length);
        usedRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        usedRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

        if (formattingOptions.AllCaps)
        {
            foreach (var row in worksheet.RowsUsed())
            {
                foreach (var cell in row.Cells())
                {
                    // Every cell, including numeric ones, is rewritten as upper-case text. Boolean
                    // values then read "TRUE" or "FALSE", which TryParse accepts
                    // case-insensitively and maps to "X" or an empty cell.
                    cell.Value = cell.Value.ToString().ToUpper();
                    if (bool.TryParse(cell.Value.ToString(), out bool isBool))
                    {
                        cell.Value = isBool ? "X" : "";
                    }
                }
            }
        }

        // Both branches give the same result: the frozen row count is infoRow + 1 when an info row
        // exists, or titleRow + 1 otherwise. For example, with project at row 1, title at row 2
        // and info at row 3, four rows are frozen, which keeps the header row visible.
        var freezeRow = projectRow > 0 ? (infoRow > 0 ? infoRow + 1 : titleRow + 1) : (infoRow > 0 ? infoRow + 1 : titleRow + 1);
        worksheet.SheetView.FreezeRows(freezeRow);

        ConfigurePageSetup(worksheet);
    }
}

/*
 * Builds one Excel worksheet for a single lump-sum circuit result. The sheet holds a title row, a
 * four-column summary block (current figures on the left pair, power and voltage figures on the
 * right), cable and wire-overage notes, then a device table with one column per configured report
 * column. Render keeps one row cursor: each Add helper writes from the row it is given and returns
 * the first free row after its block, so the calls must run in the order shown. The summary
 * position comes from the report column count, and cell styles from the base class mark each value
 * as input, output, good or bad against the circuit's limits.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;

namespace AlriMex.ReportWriter.Rendering;

/// <summary>
/// Renders lump sum data to Excel worksheet.
/// </summary>
internal sealed class LumpSumRenderer : LumpSumRenderBase
{
    /// <summary>
    /// Fixed label text for the summary and notes. WireResistance and TotalCircuitLength take the
    /// unit text ("Ft" or "M") in {0}, and DistanceMeasured takes the overage formatted as a
    /// percentage.
    /// </summary>
    private static class Labels
    {
        public const string Project = "Project: ";
        public const string CurrentSummary = "Current Summary";
        public const string PowerSummary = "Power Summary";
        public const string LumpSumReport = "Lump Sum Report";
        public const string MaxCircuitCurrent = "Max. Circuit Current (A):";
        public const string StartingCalcVoltage = "Starting Calc. Voltage:";
        public const string TotalCircuitCurrent = "Total Circuit Current (A):";
        public const string MaxVoltageDrop = "Max. Voltage Drop:";
        public const string SpareCircuitCurrent = "Spare Circuit Current (A):";
        public const string VoltageDropPercent = "Voltage Drop %:";
        public const string SpareCircuitCurrentPercent = "Spare Circuit Current %:";
        public const string MinOperationalVoltage = "Min. Operational Voltage:";
        public const string MaxCardCurrent = "Max. Card Current (A):";
        public const string EndOfLineVoltage = "End Of Line Voltage:";
        public const string TotalCardCurrent = "Total Card Current (A):";
        public const string WireResistance = "Wire Resistance (Ω/k{0}):";
        public const string SpareCardCurrent = "Spare Card Current (A):";
        public const string TotalCircuitLength = "Total Circuit Length ({0}):";
        public const string SpareCardCurrentPercent = "Spare Card Current %:";
        public const string TotalCircuitResistance = "Total Circuit Resistance (Ω):";
        public const string CircuitWiringProperties = "Circuit Wiring Properties: ";
        public const string DistanceMeasured = "Distance measured using drawn segment lengths with {0} additional length calculated";
    }

    /// <summary>
    /// Adds and fills a new worksheet in the given workbook and returns it. Cancellation is checked
    /// only on entry and again before formatting, so a request made while rows are being written
    /// takes effect at the second check. queryOptions is not read in this method.
    /// </summary>
    public IXLWorksheet Render(
        IXLWorkbook workbook,
        LumpSumRow data,
        LumpSumQueryOptions queryOptions,
        LumpSumFormattingOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The sheet is named from the circuit's source name through UniqueSheetName, so several
        // circuits can share one workbook.
        var ws = workbook.AddWorksheet(UniqueSheetName(workbook, data.Circuit.SourceName));
        ConfigurePageSetup(ws);

        int rowCount = 1;
        // The four summary columns are placed to end at the table's last column. For example, with
        // 10 report columns, titleEndCol is 6 and the summary spans columns 7 to 10. With 4 or
        // fewer columns, the summary starts at column 2 and reaches column 5, which can run past
        // the table's width.
        int titleEndCol = options.ReportColumns.Count > 4 ? options.ReportColumns.Count - 4 : 1;
        int summaryStartCol = options.ReportColumns.Count > 4 ? options.ReportColumns.Count - 3 : 2;

        if (options.IncludeProjectHeader)
        {
            rowCount = AddProjectHeader(ws, rowCount, summaryStartCol, options);
        }

        // The title row is remembered here, before the cursor moves past it, because
        // AddCircuitSummary merges the left area from this row downward.
        var summaryHeaderRow = rowCount;
        rowCount = AddReportTitleAndSummaryHeaders(ws, rowCount, titleEndCol, summaryStartCol, data, options);

        rowCount = AddCircuitSummary(ws, rowCount, summaryStartCol, summaryHeaderRow, data, options);
        rowCount = AddCableAndOverageInfo(ws, rowCount, summaryStartCol, data, options);
        rowCount = AddDeviceTableHeader(ws, rowCount, options);
        rowCount = AddDeviceRows(ws, rowCount, data, options);

        cancellationToken.ThrowIfCancellationRequested();
        // Formatting runs after the device rows are written but before the footer and the
        // child-circuit note are added, so those later rows are not present when it runs.
        ApplyFormatting(ws, options.ReportColumns, options.AllCaps);

        // The footer is given summaryStartCol + 3, the last summary column, as its width.
        rowCount = AddCalculationMethodsFooter(ws, rowCount, summaryStartCol + 3, options.Units, options.AllCaps);

        // The note explaining the arrow-marked part numbers is added only when the result covers
        // more than one circuit id.
        if (data.AllCircuitIds.Count > 1)
        {
            ws.Cell(rowCount, 1).SetValue("→ Devices from child circuits. Totals shown for reference only and are already included in parent device totals above.");

            // The merge is skipped when there are no report columns, because the range would
            // otherwise end at column 0.
            if (options.ReportColumns.Count > 0)
            {
                ws.Range(rowCount, 1, rowCount, options.ReportColumns.Count).Merge();
            }

            ws.Cell(rowCount, 1).Style.Font.Italic = true;
            ws.Cell(rowCount, 1).Style.Font.FontSize = 9;
            ws.Cell(rowCount, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            rowCount++;
        }

        return ws;
    }

    /// <summary>
    /// Writes the italic project line, merged from column 1 to the last summary column, and returns
    /// the next row.
    /// </summary>
    private int AddProjectHeader(IXLWorksheet ws, int rowCount, int summaryStartCol, LumpSumFormattingOptions options)
    {
        ws.Range(rowCount, 1, rowCount, summaryStartCol + 3).Merge();
        ws.Cell(rowCount, 1).Style.Font.Italic = true;
        ws.Cell(rowCount, 1).Style.Font.FontSize = 11;
        ws.Cell(rowCount, 1).SetValue(Labels.Project + options.ProjectName);
        return rowCount + 1;
    }

    /// <summary>
    /// Writes the main title into column 1 and the two bold group headers, "Current Summary" over
    /// the first two summary columns and "Power Summary" over the last two, all on one row. The
    /// title cell is later merged with the area below it by AddCircuitSummary.
    /// </summary>
    private int AddReportTitleAndSummaryHeaders(
        IXLWorksheet ws,
        int rowCount,
        int titleEndCol,
        int summaryStartCol,
        LumpSumRow data,
        LumpSumFormattingOptions options)
    {
        ws.Range(rowCount, summaryStartCol, rowCount, summaryStartCol + 1).Merge();
        ws.Cell(rowCount, summaryStartCol).Style.Font.Bold = true;
        ws.Cell(rowCount, summaryStartCol).SetValue(Labels.CurrentSummary);

        ws.Range(rowCount, summaryStartCol + 2, rowCount, summaryStartCol + 3).Merge();
        ws.Cell(rowCount, summaryStartCol + 2).Style.Font.Bold = true;
        ws.Cell(rowCount, summaryStartCol + 2).SetValue(Labels.PowerSummary);

        ws.Cell(rowCount, 1).Style.Font.Bold = true;
        ws.Cell(rowCount, 1).Style.Font.FontSize = 14;

        string mainTitle = data.Circuit.SourceName + " " + Labels.LumpSumReport;
        ws.Cell(rowCount, 1).SetValue(mainTitle);

        return rowCount + 1;
    }

    /// <summary>
    /// Writes eight summary rows, each holding a current label/value pair and a power label/value
    /// pair, and returns the row after them. Values are written as formatted text rather than
    /// numbers. The format "#####0." plus one '#' per digit of precision drops trailing zeros: with
    /// precision 2, 3.14159 shows as "3.14" and 3 shows as "3". A zero limit means none is set. It
    /// shows as "n/a" or leaves the dependent cell empty, and the good/bad check is skipped.
    /// </summary>
    private int AddCircuitSummary(
        IXLWorksheet ws,
        int startRow,
        int summaryStartCol,
        int titleRow,
        LumpSumRow data,
        LumpSumFormattingOptions options)
    {
        int row = startRow;

        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var goodStyle = CreateGoodStyle();
        var badStyle = CreateBadStyle();

        var calculationSummary = data.Calculations;
        var summary = data.Circuit;

        // Row 1
        ws.Cell(row, summaryStartCol).SetValue(Labels.MaxCircuitCurrent);
        // Uses the current-precision format described above.
        ws.Cell(row, summaryStartCol + 1).SetValue(summary.CurrentLimit == 0 ? "n/a" :
            summary.CurrentLimit.ToString("#####0."+new string('#', options.CurrentPrecision)));
        ws.Cell(row, summaryStartCol + 1).Style = inputStyle;

        ws.Cell(row, summaryStartCol + 2).SetValue(Labels.StartingCalcVoltage);
        ws.Cell(row, summaryStartCol + 3).SetValue(calculationSummary.StartVoltage.ToString("#####0."+new string('#', options.VoltagePrecision)));
        ws.Cell(row, summaryStartCol + 3).Style = inputStyle;

        row++;

        // Row 2
        ws.Cell(row, summaryStartCol).SetValue(Labels.TotalCircuitCurrent);
        ws.Cell(row, summaryStartCol + 1).SetValue(calculationSummary.TotalCircuitCurrent.ToString("#####0."+new string('#', options.CurrentPrecision)));
        // With a limit set, a total current up to and including the limit is styled good and
        // anything above it bad. For example, 4.5 against a limit of 5 is good.
        ws.Cell(row, summaryStartCol + 1).Style = summary.CurrentLimit == 0 ? outputStyle :
            calculationSummary.TotalCircuitCurrent <= summary.CurrentLimit ? goodStyle : badStyle;

        ws.Cell(row, summaryStartCol + 2).SetValue(Labels.MaxVoltageDrop);
        ws.Cell(row, summaryStartCol + 3).SetValue(calculationSummary.TotalVoltageDrop.ToString("#####0."+new string('#', options.VoltagePrecision)));
        ws.Cell(row, summaryStartCol + 3).Style = outputStyle;

        row++;

        // Row 3
        ws.Cell(row, summaryStartCol).SetValue(Labels.SpareCircuitCurrent);
        // Spare current is only meaningful against a set limit, so it is left blank when the limit
        // is zero.
        ws.Cell(row, summaryStartCol + 1).SetValue(summary.CurrentLimit == 0 ? string.Empty :
            calculationSummary.SpareCircuitCurrent.ToString("#####0."+new string('#', options.CurrentPrecision)));
        ws.Cell(row, summaryStartCol + 1).Style = calculationSummary.SpareCircuitCurrent < 0 ? badStyle : outputStyle;

        ws.Cell(row, summaryStartCol + 2).SetValue(Labels.VoltageDropPercent);
        // The percentage is left blank when the start voltage is zero. "P" multiplies by 100, so
        // 0.05 shows as about "5.00 %" (the exact text depends on culture).
        ws.Cell(row, summaryStartCol + 3).SetValue(calculationSummary.StartVoltage == 0 ? string.Empty :
            calculationSummary.TotalVoltageDropPercent.ToString("P"));
        ws.Cell(row, summaryStartCol + 3).Style = outputStyle;

        row++;

        // Row 4
        ws.Cell(row, summaryStartCol).SetValue(Labels.SpareCircuitCurrentPercent);

        ws.Cell(row, summaryStartCol + 1).SetValue(summary.CurrentLimit == 0 ? string.Empty :
            (calculationSummary.SpareCircuitCurrentPercent).ToString("P"));
        // The spare percentage is flagged bad once it falls to or below 1 minus the threshold. For
        // example, with a threshold of 0.8, a spare of about 0.2 or less is flagged, meaning
        // roughly 80% of the limit is in use.
        ws.Cell(row, summaryStartCol + 1).Style = summary.CurrentLimit == 0 || summary.CurrentThreshhold == 0 ? outputStyle :
            calculationSummary.SpareCircuitCurrentPercent <= 1 - summary.CurrentThreshhold ? badStyle : outputStyle;

        ws.Cell(row, summaryStartCol + 2).SetValue(Labels.MinOperationalVoltage);

        ws.Cell(row, summaryStartCol + 3).SetValue(summary.MinVoltage == 0 ? "n/a" :
            summary.MinVoltage.ToString("#####0."+new string('#', options.VoltagePrecision)));
        ws.Cell(row, summaryStartCol + 3).Style = inputStyle;

        row++;

        // Row 5 - Card totals (conditional)
        if (options.IncludeCardTotals)
        {
            // Card rows 5 to 8 are written only when card totals are requested. Otherwise these
            // current-side cells stay empty and are merged further down.
            ws.Cell(row, summaryStartCol).SetValue(Labels.MaxCardCurrent);
            ws.Cell(row, summaryStartCol + 1).SetValue(summary.CardCurrentLimit == 0 ? "n/a" :
                summary.CardCurrentLimit.ToString("#####0."+new string('#', options.CurrentPrecision)));
            ws.Cell(row, summaryStartCol + 1).Style = inputStyle;
        }

        ws.Cell(row, summaryStartCol + 2).SetValue(Labels.EndOfLineVoltage);
        ws.Cell(row, summaryStartCol + 3).SetValue(calculationSummary.MinVoltage.ToString("#####0."+new string('#', options.VoltagePrecision)));
        // End-of-line voltage is styled by EndVoltageStyle from the calculated minimum together
        // with the circuit's minimum and warning voltages.
        ws.Cell(row, summaryStartCol + 3).Style = EndVoltageStyle(calculationSummary.MinVoltage, summary.MinVoltage,summary.WarnVoltage);

        row++;

        // Row 6 - Card totals and wire resistance
        if (options.IncludeCardTotals)
        {
            double totalCard = data.CardSummary.TotalCardRequiredCurrent;
            ws.Cell(row, summaryStartCol).SetValue(Labels.TotalCardCurrent);
            ws.Cell(row, summaryStartCol + 1).SetValue(totalCard.ToString("#####0."+new string('#', options.CurrentPrecision)));
            // Uses the same good/bad rule as the circuit current, applied to the total required
            // card current against the card limit.
            ws.Cell(row, summaryStartCol + 1).Style = summary.CardCurrentLimit == 0 ? outputStyle :
                totalCard <= summary.CardCurrentLimit ? goodStyle : badStyle;
        }

        ws.Cell(row, summaryStartCol + 2).SetValue(string.Format(Labels.WireResistance, options.Units == 0 ? "Ft" : "M"));
        // Feet output uses ResistanceMft as stored. Metres output multiplies by 3.28084 (thousands of
        // feet per kilometre), giving ohms per kilometre to match the metre label. For
        // example, 10 becomes 32.8084. A missing cable leaves the cell null.
        ws.Cell(row, summaryStartCol + 3).SetValue(options.Units != 1 ? data.Cable?.ResistanceMft : data.Cable?.ResistanceMft * 3.28084m);
        ws.Cell(row, summaryStartCol + 3).Style = inputStyle;

        row++;

        // Row 7
        if (options.IncludeCardTotals)
        {
            double totalCard = data.CardSummary.TotalCardRequiredCurrent;
            // With no card limit, spare is forced to 0 so its style stays output, and the value
            // cell is left blank.
            double spareCard = summary.CardCurrentLimit == 0 ? 0 : summary.CardCurrentLimit - totalCard;
            ws.Cell(row, summaryStartCol).SetValue(Labels.SpareCardCurrent);
            ws.Cell(row, summaryStartCol + 1).SetValue(summary.CardCurrentLimit == 0 ? string.Empty :
                spareCard.ToString("#####0."+new string('#', options.CurrentPrecision)));
            ws.Cell(row, summaryStartCol + 1).Style = spareCard < 0 ? badStyle : outputStyle;
        }

        string lengthUnit = options.Units == 0 ? "Ft" : "M";
        string totalLengthHeader = string.Format(Labels.TotalCircuitLength, lengthUnit);
        ws.Cell(row, summaryStartCol + 2).SetValue(totalLengthHeader);
        ws.Cell(row, summaryStartCol + 3).SetValue(calculationSummary.TotalLength.ToString("#####0."+new string('#', options.LengthPrecision)));
        ws.Cell(row, summaryStartCol + 3).Style = inputStyle;

        row++;

        // Merge left area
        int rightMostColumnForMerging = options.ReportColumns.Count > 4 ? options.ReportColumns.Count - 4 : 1;
        // At this point row is the eighth summary row, so columns 1 to the title end are merged
        // from the title row through the whole summary. The title then sits in one tall block
        // beside the figures.
        ws.Range(titleRow, 1, row, rightMostColumnForMerging).Merge();

        // Row 8 - Card totals or merged current summary area
        if (options.IncludeCardTotals)
        {
            double totalCard = data.CardSummary.TotalCardRequiredCurrent;
            // Spare is taken as a fraction of the card limit. For example, a limit of 10 with 7 in
            // use gives 0.3, shown as about "30.00 %". A zero limit is guarded first, so there is
            // no division by zero.
            double spareCardPercent = summary.CardCurrentLimit == 0 ? 0 : (summary.CardCurrentLimit - totalCard) / summary.CardCurrentLimit;
            ws.Cell(row, summaryStartCol).SetValue(Labels.SpareCardCurrentPercent);
            ws.Cell(row, summaryStartCol + 1).SetValue(summary.CardCurrentLimit == 0 ? string.Empty : spareCardPercent.ToString("P"));
            ws.Cell(row, summaryStartCol + 1).Style = summary.CardCurrentLimit == 0 || summary.CurrentThreshhold == 0 ?
                outputStyle : spareCardPercent <= 1 - summary.CurrentThreshhold ? badStyle : outputStyle;
        }

        if(options.IncludeCardTotals == false)
        {
            // Without card totals, summary rows 5 to 8 have no current-side content, so those two
            // columns are merged into one empty block.
            ws.Range(row-3, summaryStartCol, row, summaryStartCol + 1).Merge();
        }

        ws.Cell(row, summaryStartCol + 2).SetValue(Labels.TotalCircuitResistance);
        // Total resistance is formatted with the current precision, not the voltage or length
        // precision.
        ws.Cell(row, summaryStartCol + 3).SetValue(calculationSummary.TotalResistance.ToString("#####0."+new string('#', options.CurrentPrecision)));
        ws.Cell(row, summaryStartCol + 3).Style = outputStyle;

        row++;

        return row;
    }

    /// <summary>
    /// Always uses two rows, each merged from column 1 to the last summary column, even when there
    /// is no cable or no overage. This keeps the table header's position the same in every case.
    /// </summary>
    private int AddCableAndOverageInfo(
        IXLWorksheet ws,
        int rowCount,
        int summaryStartCol,
        LumpSumRow data,
        LumpSumFormattingOptions options)
    {
        if (data.Cable != null)
        {
            string cableInfo = Labels.CircuitWiringProperties + (data.Cable?.CableFriendlyName ?? string.Empty);
            ws.Cell(rowCount, 1).SetValue(cableInfo);
        }

        // The merge happens whether or not text was written, so an empty merged row remains when
        // no cable is set.
        ws.Range(rowCount, 1, rowCount, summaryStartCol + 3).Merge();
        rowCount++;

        if (options.WireOveragePercent > 0)
        {
            // The overage is given in whole percent and divided by 100 because "P" multiplies by
            // 100 again. For example, 10 becomes 0.1 and shows as about "10.00 %".
            string overageInfo = string.Format(Labels.DistanceMeasured, (options.WireOveragePercent / 100).ToString("P"));
            ws.Cell(rowCount, 1).SetValue(overageInfo);
        }

        ws.Range(rowCount, 1, rowCount, summaryStartCol + 3).Merge();
        rowCount++;

        return rowCount;
    }

    /// <summary>
    /// Writes each report column's name in order from column 1, then bolds the whole header row.
    /// </summary>
    private int AddDeviceTableHeader(IXLWorksheet ws, int rowCount, LumpSumFormattingOptions options)
    {
        int col = 1;
        foreach (var column in options.ReportColumns)
        {
            ws.Cell(rowCount, col).SetValue(column.ColumnName);
            col++;
        }

        ws.Range(rowCount, 1, rowCount, options.ReportColumns.Count).Style.Font.Bold = true;

        return rowCount + 1;
    }

    /// <summary>
    /// Writes one row per device, with cells in the same column order as the header. GetColumnValue
    /// looks values up by column name, and three column kinds are handled differently.
    /// </summary>
    private int AddDeviceRows(
        IXLWorksheet ws,
        int rowCount,
        LumpSumRow data,
        LumpSumFormattingOptions options)
    {
        foreach (var device in data.Devices)
        {
            int col = 1;
            foreach (var column in options.ReportColumns)
            {
                var value = device.GetColumnValue(column.ColumnName);

                // Symbol cells hold the value as text with a "SYMBOL|" prefix rather than the
                // plain value. A null value becomes just the prefix.
                if (column.ColumnName.Equals("Symbol", StringComparison.OrdinalIgnoreCase))
                {
                    string symbolValue = value?.ToString() ?? string.Empty;
                    ws.Cell(rowCount, col).SetValue("SYMBOL|" + symbolValue);
                }
                else if (column.ColumnName.Equals("Part No", StringComparison.OrdinalIgnoreCase) ||
                         column.ColumnName.Equals("PartNo", StringComparison.OrdinalIgnoreCase))
                {
                    string partNoVal = value?.ToString() ?? string.Empty;
                    // The arrow is chosen by checking the device's PartNo against the
                    // child-circuit part numbers, not the cell text. It links the row to the note
                    // that Render adds at the bottom of the sheet.
                    if (data.ChildCircuitPartNumbers.Contains(device.PartNo))
                    {
                        partNoVal = "→ " + partNoVal;
                    }

                    ws.Cell(rowCount, col).SetValue(partNoVal);
                }
                else
                {
                    // A numeric value with a column format is stored as formatted text, so Excel
                    // treats it as a string. Without a format it is stored as a number.
                    // Non-numeric values fall back to their string form, or to empty when null.
                    if (TryGetNumericValue(value, out var numVal))
                    {
                        if (!string.IsNullOrEmpty(column.FormatString))
                        {
                            ws.Cell(rowCount, col).SetValue(numVal.ToString(column.FormatString));
                        }
                        else
                        {
                            ws.Cell(rowCount, col).SetValue(numVal);
                        }
                    }
                    else
                    {
                        ws.Cell(rowCount, col).SetValue(value?.ToString() ?? string.Empty);
                    }
                }

                col++;
            }

            rowCount++;
        }

        return rowCount;
    }
}

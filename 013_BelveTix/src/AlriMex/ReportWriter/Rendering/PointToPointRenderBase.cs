/*
 * Builds one Excel worksheet, with ClosedXML, for a point-to-point circuit report. Render writes
 * the rows top to bottom: an optional project line, a title with a current and power summary
 * block, the device table, column formatting, and a footer of calculation formulas. Each helper
 * takes the current row, writes from there and returns the next free row, so the helpers must be
 * called in this order. The positions of the summary block and title area come from the number of
 * report columns. Cancellation is checked once, after the device rows are written and before
 * formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Models;
using System.Text.Json;

namespace AlriMex.ReportWriter.Rendering;

internal abstract class PointToPointRenderBase : CircuitRenderBase
{
    /// <summary>
    /// Writes a bold header row and two brick-red formula rows from currentRow, plus an italic
    /// footnote row when requested. Each row is merged and left-aligned across columns 1 to
    /// endColumn. Returns the row after the last one written, so callers can keep appending. The
    /// footnote text is written as is, whatever allCaps says.
    /// </summary>
    protected int AddCalculationMethodsFooter(IXLWorksheet worksheet, int currentRow, int endColumn, int units, bool allCaps, bool includeChildCircuitFootnote = false)
    {
        // Calculation Methods Section
        var calcMethodsHeader = allCaps ? "Calculation Methods:".ToUpper() : "Calculation Methods:";
        worksheet.Cell(currentRow, 1).SetValue(calcMethodsHeader);
        worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        currentRow++;

        // A units value of 0 selects feet and any other value selects metres: 0 gives "Ω/kFt" and
        // "(Ft)", 1 gives "Ω/kM" and "(M)".
        var lenMethod = $"Resistance From Previous (Ω) = Wire Resistance (Ω/k{(units == 0 ? "Ft" : "M")}) x 2 x Dist. From Previous ({(units == 0 ? "Ft" : "M")}) / 1000";
        worksheet.Cell(currentRow, 1).SetValue(allCaps ? lenMethod.ToUpper() : lenMethod);
        worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.BrickRed;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        currentRow++;

        var drpMethod = $"Voltage Drop From Previous = Resistance From Previous (Ω) x Remaining Current (A)";
        worksheet.Cell(currentRow, 1).SetValue(allCaps ? drpMethod.ToUpper() : drpMethod);
        worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.BrickRed;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        currentRow++;

        if (includeChildCircuitFootnote)
        {
            var childCircuitNote = "→ Devices from child circuits. Totals shown for reference only and are already included in parent device totals above.";
            worksheet.Cell(currentRow, 1).SetValue(childCircuitNote);
            worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
            worksheet.Cell(currentRow, 1).Style.Font.Italic = true;
            worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            currentRow++;
        }

        return currentRow;
    }
}

internal sealed class PointToPointRenderer : PointToPointRenderBase
{
    /// <summary>
    /// Adds a sheet to the workbook and fills it. The summary block spans eight columns starting at
    /// lastCol, and the title area spans columns 1 to startRight. With 12 report columns, lastCol
    /// is 5 and startRight is 4, so the summary covers columns 5 to 12. With 8 or fewer columns,
    /// lastCol is 2 and startRight is 1.
    /// </summary>
    public IXLWorksheet Render(IXLWorkbook workbook, PointToPointRow data, PointToPointQueryOptions queryOptions, PointToPointFormattingOptions formattingOptions, CancellationToken cancellationToken)
    {
        // The sheet name is the circuit's source name with forbidden characters replaced and cut
        // to 31 characters. EnsureUnique receives the same 31-character limit.
        var worksheet = workbook.AddWorksheet(EnsureUnique(workbook, SanitizeSheetName(data.Circuit.SourceName), 31));
        ConfigurePageSetup(worksheet);

        int rowCount = 1;

        //Default report columns
        var reportColumns = formattingOptions.ReportColumns.Count > 0
            ? formattingOptions.ReportColumns
            : PointToPointQueryOptions.DefaultReportColumns;

        //Last column of combined header
        var lastCol = reportColumns.Count > 8 ? reportColumns.Count - 7 : 2;

        //Last column of the title area
        var startRight = reportColumns.Count > 8 ? reportColumns.Count - 8 : 1;

        // Add project header
        if (formattingOptions.IncludeProjectHeader)
        {
            // lastCol + 7 is the right edge of the summary block, so the project line is merged
            // across the full width of the header area.
            rowCount = AddProjectHeader(worksheet, rowCount, lastCol + 7, formattingOptions);
        }

        // Add title and summary
        rowCount = AddTitleAndSummary(worksheet, rowCount, lastCol, startRight, data, formattingOptions);

        // Add device table header
        rowCount = AddDeviceTableHeader(worksheet, rowCount, reportColumns);

        // Add device rows
        rowCount = AddDeviceRows(worksheet, rowCount, data, reportColumns, formattingOptions);

        // Stop if cancelled
        cancellationToken.ThrowIfCancellationRequested();

        // Apply formatting
        ApplyFormatting(worksheet, reportColumns, formattingOptions.AllCaps);

        // Add calculation methods footer
        bool includeChildCircuitFootnote = data.AllCircuitIds.Count > 1;
        // The footer is merged through the fourth summary column (lastCol + 3). The child-circuit
        // footnote is added only when the row covers more than one circuit id.
        rowCount = AddCalculationMethodsFooter(worksheet, rowCount, lastCol + 3, formattingOptions.Units, formattingOptions.AllCaps, includeChildCircuitFootnote);

        return worksheet;
    }

    /// <summary>
    /// Writes a single italic, 11-point row reading "Project: " plus the project name, merged
    /// across columns 1 to endCol, and returns the next row.
    /// </summary>
    private int AddProjectHeader(IXLWorksheet ws, int rowCount, int endCol,
        PointToPointFormattingOptions options)
    {
        var dcount = $"{Labels.Project}{options.ProjectName}";
        ws.Cell(rowCount, 1).SetValue(dcount);
        ws.Range(rowCount, 1, rowCount, endCol).Merge();
        ws.Cell(rowCount, 1).Style.Font.Italic = true;
        ws.Cell(rowCount, 1).Style.Font.FontSize = 11;
        rowCount++;

        return rowCount;
    }

    /// <summary>
    /// summaryStartCol receives lastCol and titleEndCol receives startRight from Render. Current
    /// items use summary offsets +0 to +3 and power items use +4 to +7, each as label and value
    /// pairs. The title and cable text go under column 1. The return value is mergeStartRow + 7
    /// with card totals and mergeStartRow + 6 without.
    /// </summary>
    private int AddTitleAndSummary(IXLWorksheet ws, int i, int summaryStartCol, int titleEndCol,
        PointToPointRow data, PointToPointFormattingOptions options)
    {
        var calculations = data.Calculations;
        var circuit = data.Circuit;
        var cable = data.Cable;
        var cardSummary = data.CardSummary;

        //calcualte variances
        var currentSpare = circuit.CurrentLimit == 0 ? 0 : circuit.CurrentLimit - calculations.TotalCircuitCurrent;
        // Example: a limit of 3.0 and a total of 2.4 give a spare of 0.6 and a spare fraction of
        // 0.2. A zero limit yields 0 for both rather than dividing by it.
        var currentSparePer = circuit.CurrentLimit == 0 ? 0 : currentSpare / circuit.CurrentLimit;
        // When CardSummary is null, the card total counts as 0.
        var totalCardReqCurrent = cardSummary?.TotalCardRequiredCurrent ?? 0;
        var cardSpare = circuit.CardCurrentLimit == 0 ? 0 : circuit.CardCurrentLimit - totalCardReqCurrent;
        var cardSparePer = circuit.CardCurrentLimit == 0 ? 0 : cardSpare / circuit.CardCurrentLimit;

        //current units 
        string unitSymbol = options.Units == 0 ? "Ft" : "M";

        // The first row holds the two merged four-column captions, on the same row as the title.
        ws.Range(i, summaryStartCol, i, summaryStartCol + 3).Merge();
        ws.Cell(i, summaryStartCol).Style.Font.Bold = true;
        ws.Cell(i, summaryStartCol).SetValue(Labels.CurrentSummary);

        ws.Range(i, summaryStartCol + 4, i, summaryStartCol + 7).Merge();
        ws.Cell(i, summaryStartCol + 4).Style.Font.Bold = true;
        ws.Cell(i, summaryStartCol + 4).SetValue(Labels.PowerSummary);

        // The later vertical merges are placed as offsets from this first row.
        var mergeStartRow = i;

        // Title
        var titleText = $"{circuit.SourceName} {Labels.PointToPointReport}";
        ws.Cell(i, 1).Style.Font.Bold = true;
        ws.Cell(i, 1).Style.Font.FontSize = 14;
        ws.Cell(i, 1).SetValue(titleText);
        i++;

        //Summary row 1
        ws.Cell(i, summaryStartCol).SetValue(Labels.MaxCircuitCurrent);
        ws.Cell(i, summaryStartCol + 1).SetValue(
            circuit.CurrentLimit == 0 ? "n/a" : FormatValue(circuit.CurrentLimit, options.CurrentPrecision));
        ws.Cell(i, summaryStartCol + 1).Style = CreateInputStyle();

        ws.Cell(i, summaryStartCol + 2).SetValue(Labels.TotalCircuitCurrent);
        ws.Cell(i, summaryStartCol + 3).SetValue(FormatValue(calculations.TotalCircuitCurrent, options.CurrentPrecision));
        // With no limit (zero) the total gets the plain output style. Otherwise it is marked good
        // when within the limit and bad when it exceeds it.
        ws.Cell(i, summaryStartCol + 3).Style = circuit.CurrentLimit == 0 ? CreateOutputStyle() :
            calculations.TotalCircuitCurrent <= circuit.CurrentLimit ? CreateGoodStyle() : CreateBadStyle();


        ws.Cell(i, summaryStartCol + 4).SetValue(Labels.StartingCalcVoltage);
        ws.Cell(i, summaryStartCol + 5).SetValue(FormatValue(calculations.StartVoltage, options.VoltagePrecision));
        ws.Cell(i, summaryStartCol + 5).Style = CreateInputStyle();

        ws.Cell(i, summaryStartCol + 6).SetValue(Labels.MaxVoltageDrop);
        ws.Cell(i, summaryStartCol + 7).SetValue(FormatValue(calculations.TotalVoltageDrop, options.VoltagePrecision));
        ws.Cell(i, summaryStartCol + 7).Style = CreateOutputStyle();

        i++;

        //Summary row 2
        ws.Cell(i, summaryStartCol + 2).SetValue(Labels.SpareCircuitCurrent);
        ws.Cell(i, summaryStartCol + 3).SetValue(
            circuit.CurrentLimit == 0 ? "" : FormatValue(currentSpare, options.CurrentPrecision));
        // A negative spare is marked bad. With a zero limit the spare is 0 and the cell is left
        // blank.
        ws.Cell(i, summaryStartCol + 3).Style = currentSpare < 0 ? CreateBadStyle() : CreateOutputStyle();
        
        ws.Cell(i, summaryStartCol + 6).SetValue(Labels.VoltageDropPercent);
        // The percentage stays blank when the starting voltage is zero. "P" multiplies by 100 and
        // uses the current culture, so 0.053 shows as about 5.30 percent.
        var dropPercent = calculations.StartVoltage == 0 ? "" : calculations.TotalVoltageDropPercent.ToString("P");
        ws.Cell(i, summaryStartCol + 7).SetValue(dropPercent);
        ws.Cell(i, summaryStartCol + 7).Style = CreateOutputStyle();
        i++;

        ws.Cell(i, summaryStartCol + 2).SetValue(Labels.SpareCircuitCurrentPercent);
        ws.Cell(i, summaryStartCol + 3).SetValue(
            circuit.CurrentLimit == 0 ? "" : currentSparePer.ToString("P"));
        // The spare fraction is flagged when it is at or below 1 minus the threshold. With a
        // threshold of 0.8, a spare of 0.2 or less (80% or more used) is flagged. If either the
        // limit or the threshold is zero, no flag is possible.
        ws.Cell(i, summaryStartCol + 3).Style = (circuit.CurrentLimit == 0 || circuit.CurrentThreshhold == 0) ? CreateOutputStyle() : currentSparePer <= (1 - circuit.CurrentThreshhold) ? CreateBadStyle() : CreateOutputStyle();

        ws.Cell(i, summaryStartCol + 4).SetValue(Labels.MinOperationalVoltage);
        ws.Cell(i, summaryStartCol + 5).SetValue(
            circuit.MinVoltage == 0 ? "n/a" : FormatValue(circuit.MinVoltage, options.VoltagePrecision));
        ws.Cell(i, summaryStartCol + 5).Style = CreateInputStyle();

        ws.Cell(i, summaryStartCol + 6).SetValue(Labels.EndOfLineVoltage);
        ws.Cell(i, summaryStartCol + 7).SetValue(FormatValue(calculations.MinVoltage, options.VoltagePrecision));
        ws.Cell(i, summaryStartCol + 7).Style = EndVoltageStyle(calculations.MinVoltage, circuit.MinVoltage, circuit.WarnVoltage);
        i++;

        // Card summary (if enabled)
        if (options.IncludeCardTotals)
        {
            // The card current pair shares this row with the wire resistance and total length.
            ws.Cell(i, summaryStartCol).SetValue(Labels.MaxCardCurrent);
            ws.Cell(i, summaryStartCol + 1).SetValue(
                circuit.CardCurrentLimit == 0 ? "n/a" : FormatValue(circuit.CardCurrentLimit, options.CurrentPrecision));
            ws.Cell(i, summaryStartCol + 1).Style = CreateInputStyle();

            ws.Cell(i, summaryStartCol + 2).SetValue(Labels.TotalCardCurrent);
            ws.Cell(i, summaryStartCol + 3).SetValue(FormatValue(totalCardReqCurrent, options.CurrentPrecision));
            ws.Cell(i, summaryStartCol + 3).Style = circuit.CardCurrentLimit == 0 ? CreateOutputStyle() :
                totalCardReqCurrent <= circuit.CardCurrentLimit ? CreateGoodStyle() : CreateBadStyle();
        }

        // Wire resistance
        string wireResLabel = string.Format(Labels.WireResistance, unitSymbol);
        ws.Cell(i, summaryStartCol + 4).SetValue(wireResLabel);
        ws.Cell(i, summaryStartCol + 5).SetValue(
            unitSymbol == "M" ? (cable?.ResistanceMft * 3.28084m) : cable?.ResistanceMft);
        ws.Cell(i, summaryStartCol + 5).Style = CreateInputStyle();

        // Total wire length
        string totalLength = string.Format(Labels.TotalCircuitLength, unitSymbol);
        ws.Cell(i, summaryStartCol + 6).SetValue(totalLength);
        ws.Cell(i, summaryStartCol + 7).SetValue(FormatValue(calculations.TotalLength, options.LengthPrecision));
        ws.Cell(i, summaryStartCol + 7).Style = CreateInputStyle();

        // Merge title area
        if (options.IncludeCardTotals || titleEndCol >= 1)
        {
            // Render always passes a titleEndCol of 1 or more, so this merge always runs. With
            // card totals, the title is merged down to the current row, five rows in all. Without
            // them it stops one row earlier, which frees the current row for the cable line.
            ws.Range(mergeStartRow, 1,  (options.IncludeCardTotals ? i : i - 1), titleEndCol > 0 ? titleEndCol : 1).Merge();
        }
        i++;

        if (options.IncludeCardTotals)
        {
            ws.Cell(i, summaryStartCol + 2).SetValue(Labels.SpareCardCurrent);
            ws.Cell(i, summaryStartCol + 3).SetValue(
                circuit.CardCurrentLimit == 0 ? "" : FormatValue(cardSpare, options.CurrentPrecision));
            ws.Cell(i, summaryStartCol + 3).Style = cardSpare < 0 ? CreateBadStyle() : CreateOutputStyle();
        }

        ws.Cell(i, summaryStartCol + 6).SetValue(Labels.TotalCircuitResistance);
        ws.Cell(i, summaryStartCol + 7).SetValue(FormatValue(calculations.TotalResistance, options.CurrentPrecision));
        ws.Cell(i, summaryStartCol + 7).Style = CreateOutputStyle();

        // Cable properties under title
        if (cable != null && titleEndCol >= 1)
         {
            var cableProps = Labels.CircuitWiringProperties + cable.CableFriendlyName;
            // The cable line goes on the first row below the merged title: the row after the card
            // row when card totals are shown, otherwise the row just written.
            ws.Cell(options.IncludeCardTotals ? i : i - 1, 1).SetValue(cableProps);
            ws.Range(options.IncludeCardTotals ? i : i - 1, 1,  options.IncludeCardTotals ? i : i - 1, titleEndCol > 0 ? titleEndCol : 1).Merge();
        }
        i++;

        if (options.IncludeCardTotals)
        {
            ws.Cell(i, summaryStartCol + 2).SetValue(Labels.SpareCardCurrentPercent);
            ws.Cell(i, summaryStartCol + 3).SetValue(
                circuit.CardCurrentLimit == 0 ? "" : cardSparePer.ToString("P"));
            ws.Cell(i, summaryStartCol + 3).Style = (circuit.CardCurrentLimit == 0 || circuit.CurrentThreshhold == 0) ? CreateOutputStyle() : cardSparePer <= (1 - circuit.CurrentThreshhold) ? CreateBadStyle() : CreateOutputStyle();

            if (options.WireOveragePercent > decimal.Zero && titleEndCol >= 1)
            {
                // WireOveragePercent is given in percent: 10 becomes 0.1, which "P" renders as ten
                // percent.
                string dcount = string.Format(Labels.DistanceMeasured, (options.WireOveragePercent / 100).ToString("P"));
                ws.Cell(i, 1).SetValue(dcount);
                ws.Range(i, 1, i, titleEndCol > 0 ? titleEndCol : 1).Merge();
            }
            i++;
        }
        else if (options.WireOveragePercent > decimal.Zero && titleEndCol >= 1)
        {
            // Without card totals, the distance note goes one row below the cable line and no
            // extra row is added.
            string dcount = string.Format(Labels.DistanceMeasured, (options.WireOveragePercent / 100).ToString("P"));
            ws.Cell(i - 1, 1).SetValue(dcount);
            ws.Range(i - 1, 1, i - 1, titleEndCol > 0 ? titleEndCol : 1).Merge();
        }

        // The maximum circuit current label and value are merged down three rows. The starting
        // voltage pair is merged down two rows, filling the space beside the spare values.
        ws.Range(mergeStartRow + 1, summaryStartCol, mergeStartRow + 3, summaryStartCol).Merge(); //label 1
        ws.Range(mergeStartRow + 1, summaryStartCol + 1, mergeStartRow + 3, summaryStartCol + 1).Merge(); //label 1
        ws.Range(mergeStartRow + 1, summaryStartCol + 4, mergeStartRow + 2, summaryStartCol + 4).Merge(); //label 2
        ws.Range(mergeStartRow + 1, summaryStartCol + 5, mergeStartRow + 2, summaryStartCol + 5).Merge(); //label 3

        if (options.IncludeCardTotals)
        {
            // With card totals, the maximum card current pair spans its three rows. The empty
            // power cells under the wire resistance are merged in pairs.
            ws.Range(mergeStartRow + 4, summaryStartCol, mergeStartRow + 6, summaryStartCol).Merge(); //label 1
            ws.Range(mergeStartRow + 4, summaryStartCol + 1, mergeStartRow + 6, summaryStartCol + 1).Merge(); //label 1
            ws.Range(mergeStartRow + 5, summaryStartCol + 4, mergeStartRow + 5, summaryStartCol + 5).Merge(); //label 2
            ws.Range(mergeStartRow + 6, summaryStartCol + 4, mergeStartRow + 6, summaryStartCol + 5).Merge(); //label 3
        }
        else
        {
            // Without card totals, the empty cells left of the wire resistance and left of the
            // total resistance are merged into single blocks.
            ws.Range(mergeStartRow + 4, summaryStartCol, mergeStartRow + 4, summaryStartCol + 3).Merge(); //label 1
            ws.Range(mergeStartRow + 5, summaryStartCol, mergeStartRow + 5, summaryStartCol + 5).Merge(); //label 2
        }

        return i;
    }

    /// <summary>
    /// Builds a format with one required integer digit and `precision` optional decimals. At
    /// precision 2, 3.14159 gives "3.14" and 3.1 gives "3.1". The result is text, so the cell does
    /// not hold a number.
    /// </summary>
    private string FormatValue(double value, int precision)
    {
        //{value:###0.###}
        return value.ToString("#####0." + string.Join("", Enumerable.Repeat("#", precision)));
    }

    /// <summary>
    /// Writes one bold, light-grey header cell per report column, starting at column 1, and returns
    /// the next row.
    /// </summary>
    private int AddDeviceTableHeader(IXLWorksheet ws, int rowCount, List<ReportColumn> reportColumns)
    {
        for (int i = 0; i < reportColumns.Count; i++)
        {
            ws.Cell(rowCount, i + 1).SetValue(reportColumns[i].ColumnName);
            ws.Cell(rowCount, i + 1).Style.Font.Bold = true;
            ws.Cell(rowCount, i + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
        }

        rowCount++;
        return rowCount;
    }

    /// <summary>
    /// Writes one row per device, in the order of data.Devices. Each cell's value is looked up by
    /// the column's name, and cells follow reportColumns order.
    /// </summary>
    private int AddDeviceRows(IXLWorksheet ws, int rowCount, PointToPointRow data,
        List<ReportColumn> reportColumns, PointToPointFormattingOptions options)
    {
        foreach (var device in data.Devices)
        {
            for (int j = 0; j < reportColumns.Count; j++)
            {
                var column = reportColumns[j];
                var colName = column.ColumnName;

                object? valueRaw = device.GetColumnValue(colName);

                // Handle hierarchy display for device label
                if (colName == "Device Label" && device.Depth > 0)
                {
                    // Child devices (depth above 0) get an arrow prefix, optionally after the
                    // parent part number, for example "P100 → D1". This arrow matches the one in
                    // the child-circuit footnote.
                    if (options.ShowHierarchyPartNumber)
                    {
                        valueRaw = $"{device.ParentPartNo} → {valueRaw}";
                    }
                    else
                    {
                        valueRaw = $"→ {valueRaw}";
                    }
                }

                // Handle symbol special marker default to text
                if (column.ColumnName == "Symbol")
                {
                    // Only a non-empty symbol value gets the "SYMBOL|" prefix. Null or empty
                    // values are written as empty text further down.
                    if (!string.IsNullOrEmpty(valueRaw?.ToString()))
                    {
                        valueRaw = "SYMBOL|" + valueRaw?.ToString();
                    }
                }

                // Try to parse as numeric and apply number formatting if available
                if (TryGetNumericValue(valueRaw, out var numValue))
                {
                    // A numeric value with a column format string is written as formatted text.
                    // Without a format string it is stored as a number.
                    if (!string.IsNullOrEmpty(column.FormatString))
                    {
                        ws.Cell(rowCount, j + 1).SetValue(numValue.ToString(column.FormatString));
                    }
                    else
                    {
                        ws.Cell(rowCount, j + 1).SetValue(numValue);
                    }
                }
                else
                {
                    // Values that are not numeric are written as their string form, and null
                    // becomes an empty string.
                    ws.Cell(rowCount, j + 1).SetValue(valueRaw?.ToString() ?? string.Empty);
                }
            }
            rowCount++;
        }

        return rowCount;
    }

    /// <summary>
    /// Each forbidden character is replaced by an underscore before truncating, so "PANEL:A/1"
    /// becomes "PANEL_A_1".
    /// </summary>
    private string SanitizeSheetName(string name)
    {
        // Excel sheet names cannot contain: \/?*[]:
        // Max length is 31 characters
        var sanitized = System.Text.RegularExpressions.Regex.Replace(name, @"[\\/?*\[\]:]", "_");
        if (sanitized.Length > 31)
        {
            sanitized = sanitized.Substring(0, 31);
        }
        return sanitized;
    }

    /// <summary>
    /// Fixed captions for the summary block. WireResistance and TotalCircuitLength take the unit
    /// symbol through string.Format, and DistanceMeasured takes a formatted percentage.
    /// </summary>
    private static class Labels
    {
        public const string Project = "Project: ";
        public const string CurrentSummary = "Current Summary";
        public const string PowerSummary = "Power Summary";
        public const string PointToPointReport = "Point-To-Point Report";

        public const string MaxCircuitCurrent = "Max. Circuit Current (A):";
        public const string TotalCircuitCurrent = "Total Circuit Current (A):";
        public const string StartingCalcVoltage = "Starting Calc. Voltage:";
        public const string MaxVoltageDrop = "Max. Voltage Drop:";
        public const string SpareCircuitCurrent = "Spare Circuit Current (A):";
        public const string VoltageDropPercent = "Voltage Drop %:";
        public const string SpareCircuitCurrentPercent = "Spare Circuit Current %:";
        public const string MinOperationalVoltage = "Min. Operational Voltage:";
        public const string EndOfLineVoltage = "End Of Line Voltage:";
        public const string MaxCardCurrent = "Max. Card Current (A):";
        public const string TotalCardCurrent = "Total Card Current (A):";
        public const string WireResistance = "Wire Resistance (Ω/k{0}):";
        public const string TotalCircuitLength = "Total Circuit Length ({0}):";
        public const string SpareCardCurrent = "Spare Card Current (A):";
        public const string SpareCardCurrentPercent = "Spare Card Current %:";
        public const string TotalCircuitResistance = "Total Circuit Resistance (Ω):";
        public const string CircuitWiringProperties = "Circuit Wiring Properties: ";
        public const string DistanceMeasured = "Distance measured using drawn segment lengths with {0} additional length calculated";
    }

}

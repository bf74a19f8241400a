/*
 * Renders one battery-calculation worksheet with ClosedXML from a BatteryCalcRow: panel
 * components, circuit device rows grouped into cards, boost lines, current totals, the amp-hour
 * sizing chain and battery notes. Render calls the Add* methods in a fixed order. Each takes the
 * next free 1-based row and returns the row after what it wrote, so the layout is built in one
 * top-to-bottom pass. A list of child-circuit device rows is filled while circuit rows are written
 * and read later by the card and grand totals, so their SUM formulas skip those rows. Depending on
 * the options, each total is a live A1 formula or a precomputed value. Formatting then rewrites
 * cells as text, and optional columns are deleted last.
 */
using System.Globalization;
using ClosedXML.Excel;
using BelveTix.Data.Utils;
using BelveTix.Reports.Circuit.Models.BatteryCalc;

namespace AlriMex.ReportWriter.Rendering;

/// <summary>
/// Works in a fixed 13-column grid, A through M; every column number below assumes that grid until
/// Render deletes columns at the very end.
/// </summary>
internal sealed class BatteryCalcRenderer : CircuitRenderBase
{
    /// <summary>
    /// Fixed-point pattern with up to 28 optional decimals, used by CellText to spell out numbers
    /// that would otherwise show in scientific notation, e.g. 1.5E-05 becomes 0.000015.
    /// </summary>
    private const string PlainNumberFormat = "0.############################";

    /// <summary>
    /// Builds the sheet top to bottom. The Add* calls must keep this order because each starts at
    /// the row returned by the previous one, and AddTotalRows sums every K and M cell above it.
    /// Cancellation is checked only before building and before formatting.
    /// </summary>
    public IXLWorksheet Render(
        IXLWorkbook workbook,
        BatteryCalcRow data,
        BatteryCalcFormattingOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The sheet is named from SourceName through UniqueSheetName; the page setup fits the
        // width to one landscape letter page with gridlines.
        var ws = workbook.AddWorksheet(UniqueSheetName(workbook, data.SourceName));
        ws.PageSetup.PagesWide = 1;
        ws.PageSetup.SetShowGridlines(true);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        ws.PageSetup.PaperSize = XLPaperSize.LetterPaper;

        // 1-based index of the next free row, passed through every Add* call and replaced by its
        // return value.
        var rowCount = 1;

        // Optional project header line above title
        if (options.IncludeProjectHeader)
        {
            rowCount = AddProjectHeader(ws, rowCount, options);
        }

        rowCount = AddReportTitle(ws, rowCount, data, options);
        rowCount = AddColumnHeaders(ws, rowCount, options);

        // Component rows from panel
        rowCount = AddComponentRows(ws, rowCount, data, options);

        // Circuit headers and devices
        rowCount = AddCircuitHeaderRow(ws, rowCount, options);

        // Child-circuit device row indices — SUM formula must exclude these
        // to avoid double-counting (already included in parent device rows).
        var childDeviceRows = new List<int>();
        // Fills childDeviceRows; AddTotalRows must run after this and after AddBoostRows so its
        // sums cover component, circuit and boost rows.
        rowCount = AddCircuitRows(ws, rowCount, data, options, childDeviceRows);
        rowCount = AddBoostRows(ws, rowCount, data, options);
        rowCount = AddTotalRows(ws, rowCount, data, options, childDeviceRows);
        rowCount = AddBatterySizingRows(ws, rowCount, data, options);

        // Note about child circuit devices
        if (childDeviceRows.Count > 0)
        {
            // Written only when at least one child-circuit row was recorded, which happens only in
            // the detailed layout of circuits that are not power limited.
            ws.Cell(rowCount, 1).SetValue(
                "→ Devices from child circuits. Totals shown for reference only and are already included in parent device totals above.");
            ws.Cell(rowCount, 1).Style.Font.Italic = true;
            ws.Cell(rowCount, 1).Style.Font.FontSize = 8;
            ws.Range(rowCount, 1, rowCount, 13).Merge();
            rowCount++;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Formatting runs before any column deletion because its width settings address the full
        // A–M grid.
        ApplyFormatting(ws, options);

        // When saving to file or showing only current totals,
        // the symbol column is removed.
        if (options.SaveToFile || options.ShowOnlyCurrentTotals)
        {
            // Column F is deleted before C–E so that C–E still point at the card-total columns;
            // deleting C–E first would shift the symbol column into position 3.
            ws.Column(6).Delete();
        }

        // Card total columns (max / used / spare) are removed entirely when the
        // option is off.
        if (!options.IncludeCardTotals)
        {
            ws.Columns(3, 5).Delete();
        }

        return ws;
    }

    /// <summary>
    /// Writes one italic row with the project name merged across A–M.
    /// </summary>
    private int AddProjectHeader(IXLWorksheet ws, int rowCount, BatteryCalcFormattingOptions options)
    {
        ws.Cell(rowCount, 1).Style.Font.Italic = true;
        ws.Cell(rowCount, 1).Style.Font.FontSize = 11;
        ws.Cell(rowCount, 1).SetValue($"Project: {options.ProjectName}");
        ws.Range(rowCount, 1, rowCount, 13).Merge();
        return rowCount + 1;
    }

    private int AddReportTitle(IXLWorksheet ws, int rowCount, BatteryCalcRow data, BatteryCalcFormattingOptions options)
    {
        ws.Cell(rowCount, 1).Style.Font.Bold = true;
        ws.Cell(rowCount, 1).Style.Font.FontSize = 14;
        ws.Cell(rowCount, 1).SetValue($"{data.SourceName} BATTERY CALCULATION");
        ws.Range(rowCount, 1, rowCount, 13).Merge();
        rowCount++;

        ws.Cell(rowCount, 1).SetValue("(SECONDARY POWER SOURCE REQUIREMENTS)");
        ws.Range(rowCount, 1, rowCount, 13).Merge();
        rowCount++;

        ws.Cell(rowCount, 10).SetValue("STANDBY CURRENT");
        ws.Cell(rowCount, 12).SetValue("SECONDARY ALARM CURRENT");
        ws.Range(rowCount, 1, rowCount, 9).Merge();
        ws.Range(rowCount, 10, rowCount, 11).Merge();
        ws.Range(rowCount, 12, rowCount, 13).Merge();
        rowCount++;

        return rowCount;
    }

    private int AddColumnHeaders(IXLWorksheet ws, int rowCount, BatteryCalcFormattingOptions options)
    {
        // Column layout:
        // G=QTY, H=PART NO., I=DESCRIPTION, J-K=standby draw/total, L-M=alarm draw/total.
        ws.Cell(rowCount, 1).SetValue("PANEL COMPONENTS");
        ws.Cell(rowCount, 7).SetValue("QTY");
        ws.Cell(rowCount, 8).SetValue("PART NO.");
        ws.Cell(rowCount, 9).SetValue("DESCRIPTION");
        ws.Cell(rowCount, 10).SetValue("CURRENT DRAW (A)");
        ws.Cell(rowCount, 11).SetValue("TOTAL (A)");
        ws.Cell(rowCount, 12).SetValue("CURRENT DRAW (A)");
        ws.Cell(rowCount, 13).SetValue("TOTAL (A)");
        ws.Range(rowCount, 1, rowCount, 13).Style.Font.Bold = true;

        return rowCount + 1;
    }

    /// <summary>
    /// Writes one row per panel component. startRow must directly follow the column header row,
    /// since A–F is merged from startRow - 1 downward. K and M hold quantity times the per-unit
    /// standby and alarm draw, e.g. quantity 2 at 0.05 A standby gives K = 0.1, either as G*J and
    /// G*L formulas or as precomputed values.
    /// </summary>
    private int AddComponentRows(
        IXLWorksheet ws, int startRow, BatteryCalcRow data, BatteryCalcFormattingOptions options)
    {
        var rowCount = startRow;

        // Create input/output styles
        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();

        foreach (var comp in data.Components)
        {
            ws.Cell(rowCount, 7).SetValue(comp.Quantity);
            ws.Cell(rowCount, 7).Style = inputStyle;
            ws.Cell(rowCount, 8).SetValue(comp.PartNo);
            ws.Cell(rowCount, 9).SetValue(
                options.UseShortDescription
                    ? StringUtils.ShortenDescription(comp.Description)
                    : comp.Description);

            // Per-unit draws in J and L use the input style; the derived totals in K and M use the
            // output style.
            ws.Cell(rowCount, 10).SetValue((double)comp.StandbyCurrent);
            ws.Cell(rowCount, 10).Style = inputStyle;

            if (options.IncludeFormulas)
            {
                var formula = $"{ws.Cell(rowCount, 7).Address}*{ws.Cell(rowCount, 10).Address}";
                ws.Cell(rowCount, 11).SetFormulaA1(formula);
            }
            else
            {
                ws.Cell(rowCount, 11).SetValue((double)(comp.Quantity * comp.StandbyCurrent));
            }
            ws.Cell(rowCount, 11).Style = outputStyle;

            ws.Cell(rowCount, 12).SetValue((double)comp.AlarmCurrent);
            ws.Cell(rowCount, 12).Style = inputStyle;

            if (options.IncludeFormulas)
            {
                var formula = $"{ws.Cell(rowCount, 7).Address}*{ws.Cell(rowCount, 12).Address}";
                ws.Cell(rowCount, 13).SetFormulaA1(formula);
            }
            else
            {
                ws.Cell(rowCount, 13).SetValue((double)(comp.Quantity * comp.AlarmCurrent));
            }
            ws.Cell(rowCount, 13).Style = outputStyle;

            rowCount++;
        }

        // Merge A:F from the header row through the last component row.
        var componentHeaderRow = startRow - 1;
        // With no components the merge covers only the header row, e.g. startRow 6 with no rows
        // gives A5:F5.
        var lastComponentRow = rowCount > startRow ? rowCount - 1 : componentHeaderRow;
        ws.Range(componentHeaderRow, 1, lastComponentRow, 6).Merge();

        return rowCount;
    }

    private int AddCircuitHeaderRow(IXLWorksheet ws, int rowCount, BatteryCalcFormattingOptions options)
    {
        ws.Range(rowCount, 1, rowCount, 2).Merge();
        ws.Cell(rowCount, 1).SetValue("CIRCUIT");
        ws.Cell(rowCount, 3).SetValue("MAX CARD AMPS");
        ws.Cell(rowCount, 4).SetValue("USED CARD AMPS");
        ws.Cell(rowCount, 5).SetValue("SPARE CARD AMPS");
        ws.Cell(rowCount, 7).SetValue("QTY");

        // Part and description headers appear only in detail mode, and SYMBOL only when column F
        // will survive, since Render deletes it when saving to file.
        if (!options.ShowOnlyCurrentTotals)
        {
            if (!options.SaveToFile)
            {
                ws.Cell(rowCount, 6).SetValue("SYMBOL");
            }
            ws.Cell(rowCount, 8).SetValue("PART NO");
            ws.Cell(rowCount, 9).SetValue("DESCRIPTION");
        }

        ws.Cell(rowCount, 10).SetValue("CURRENT DRAW (A)");
        ws.Cell(rowCount, 11).SetValue("TOTAL (A)");
        ws.Cell(rowCount, 12).SetValue("CURRENT DRAW (A)");
        ws.Cell(rowCount, 13).SetValue("TOTAL (A)");

        ws.Range(rowCount, 1, rowCount, 13).Style.Font.Bold = true;
        return rowCount + 1;
    }

    private int AddCircuitRows(
        IXLWorksheet ws, int rowCount, BatteryCalcRow data, BatteryCalcFormattingOptions options,
        List<int>? childDeviceRows = null)
    {
        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();

        // Circuits sharing an AssemblyConfigurationId form one card. Cards are ordered by the
        // NodeName of their first circuit, and circuits within a card by CircuitName.
        var grouped = data.Circuits
            .GroupBy(c => c.AssemblyConfigurationId)
            .OrderBy(g => g.First().NodeName);

        foreach (var cauAssembly in grouped)
        {
            // First row of this card, used to span the card-total cells down the card's rows.
            var startCardRow = rowCount;

            foreach (var circuit in cauAssembly.OrderBy(c => c.CircuitName))
            {
                if (circuit.IsEmpty)
                {
                    rowCount = AddEmptyCircuitRow(ws, rowCount, circuit, options);
                }
                else
                {
                    rowCount = AddCircuitDeviceRows(ws, rowCount, circuit, options, inputStyle, outputStyle, childDeviceRows);
                }
            }

            // Card totals are written only when the card produced rows and IncludeCardTotals is
            // on; the first circuit of the group supplies the card amps.
            if (rowCount > startCardRow && options.IncludeCardTotals)
            {
                rowCount = AddCardTotalCells(ws, startCardRow, rowCount, 
                    cauAssembly.First(), options, outputStyle, childDeviceRows);
            }
        }

        return rowCount;
    }

    private int AddEmptyCircuitRow(
        IXLWorksheet ws, int rowCount, BatteryCalcCircuit circuit, BatteryCalcFormattingOptions options)
    {
        var inputStyle = CreateInputStyle();
        var outputStyle = CreateOutputStyle();
        var name = BuildCircuitName(circuit.PanelName, circuit.NodeName, circuit.CircuitName, options.Delimiter);

        ws.Cell(rowCount, 1).SetValue(name);
        ws.Range(rowCount, 1, rowCount, 2).Merge();

        if (!options.ShowOnlyCurrentTotals)
        {
            ws.Cell(rowCount, 6).SetValue("(SPARE)");
            ws.Cell(rowCount, 6).Style = inputStyle;
            ws.Range(rowCount, 6, rowCount, 9).Merge();
            ws.Cell(rowCount, 11).SetValue(0);
            ws.Cell(rowCount, 11).Style = inputStyle;
            ws.Cell(rowCount, 13).SetValue(0);
            ws.Cell(rowCount, 13).Style = inputStyle;
        }
        else
        {
            ws.Cell(rowCount, 7).SetValue(0);
            ws.Cell(rowCount, 7).Style = inputStyle;
            ws.Cell(rowCount, 10).SetValue(0);
            ws.Cell(rowCount, 10).Style = inputStyle;
            // K / M must carry a real formula (same pattern as AddCircuitDeviceRows) so
            // the value recalculates when the user edits the J / L source column.
            if (options.IncludeFormulas)
            {
                var formula = $"{ws.Cell(rowCount, 7).Address}*{ws.Cell(rowCount, 10).Address}";
                ws.Cell(rowCount, 11).SetFormulaA1(formula);
            }
            else
            {
                ws.Cell(rowCount, 11).SetValue(0);
            }
            ws.Cell(rowCount, 11).Style = outputStyle;
            ws.Cell(rowCount, 12).SetValue(0);
            ws.Cell(rowCount, 12).Style = inputStyle;
            if (options.IncludeFormulas)
            {
                var formula = $"{ws.Cell(rowCount, 7).Address}*{ws.Cell(rowCount, 12).Address}";
                ws.Cell(rowCount, 13).SetFormulaA1(formula);
            }
            else
            {
                ws.Cell(rowCount, 13).SetValue(0);
            }
            ws.Cell(rowCount, 13).Style = outputStyle;
        }

        return rowCount + 1;
    }

    /// <summary>
    /// Writes a circuit's rows in one of three layouts: a single summary row when
    /// ShowOnlyCurrentTotals is set; one row per device group with one shared circuit current when
    /// the circuit is power limited; otherwise one row per device group with per-group totals.
    /// Returns the row after the last one written.
    /// </summary>
    private int AddCircuitDeviceRows(
        IXLWorksheet ws, int rowCount, BatteryCalcCircuit circuit, BatteryCalcFormattingOptions options,
        IXLStyle inputStyle, IXLStyle outputStyle, List<int>? childDeviceRows = null)
    {
        var devicesStartRow = rowCount;
        var name = BuildCircuitName(circuit.PanelName, circuit.NodeName, circuit.CircuitName, options.Delimiter);

        if (options.ShowOnlyCurrentTotals)
        {
            ws.Cell(rowCount, 1).SetValue(name);
            ws.Range(rowCount, 1, rowCount, 2).Merge();
            // Totals-only: quantity sums all groups, e.g. groups of 3 and 2 give 5. Power-limited
            // circuits report PowerLimitedStandbyCurrent and CurrentLimit instead of the group
            // sums, with null read as 0.
            var totalQty = circuit.DeviceGroups.Sum(g => g.Quantity);
            decimal standbyCurrent;
            decimal alarmCurrent;
            if (circuit.UsePowerLimitedCurrent)
            {
                standbyCurrent = circuit.PowerLimitedStandbyCurrent ?? 0m;
                alarmCurrent = circuit.CurrentLimit ?? 0m;
            }
            else
            {
                standbyCurrent = circuit.DeviceGroups.Sum(g => g.StandbyCurrent);
                alarmCurrent = circuit.DeviceGroups.Sum(g => g.AlarmCurrent);
            }
            ws.Cell(rowCount, 7).SetValue(totalQty);
            ws.Cell(rowCount, 7).Style = inputStyle;
            ws.Cell(rowCount, 10).SetValue((double)standbyCurrent);
            ws.Cell(rowCount, 10).Style = inputStyle;
            // The formula multiplies J by 1 so K follows edits to J; in value mode the same
            // current is written directly. M is handled the same way from L.
            SetCurrentTotal(ws.Cell(rowCount, 11), options, (double)standbyCurrent, $"{ws.Cell(rowCount, 10).Address}*1");
            ws.Cell(rowCount, 11).Style = outputStyle;
            ws.Cell(rowCount, 12).SetValue((double)alarmCurrent);
            ws.Cell(rowCount, 12).Style = inputStyle;
            SetCurrentTotal(ws.Cell(rowCount, 13), options, (double)alarmCurrent, $"{ws.Cell(rowCount, 12).Address}*1");
            ws.Cell(rowCount, 13).Style = outputStyle;
            rowCount++;
        }
        else if (circuit.UsePowerLimitedCurrent)
        {
            // Power-limited layout: device rows list quantity, part and description only, and the
            // circuit currents are written once at this first row.
            var startDeviceRow = rowCount;
            // A circuit with no groups still gets one name-only row, so the current cells have a
            // row to sit on.
            if (circuit.DeviceGroups.Count == 0)
            {
                ws.Cell(rowCount, 1).SetValue(name);
                rowCount++;
            }
            foreach (var group in circuit.DeviceGroups)
            {
                ws.Cell(rowCount, 1).SetValue(name);
                ws.Cell(rowCount, 7).SetValue(group.Quantity);
                ws.Cell(rowCount, 7).Style = inputStyle;
                if (!options.SaveToFile)
                {
                    // Symbol cells hold SYMBOL| plus the device id and are left out when saving to
                    // file.
                    ws.Cell(rowCount, 6).SetValue("SYMBOL|" + group.DeviceId);
                }
                // Existing devices get an (EX) suffix on the part number.
                var partNo = group.PartNo + (group.IsExisting ? " (EX)" : "");
                ws.Cell(rowCount, 8).SetValue(partNo);
                var desc = (options.UseShortDescription
                    ? StringUtils.ShortenDescription(group.Description)
                    : group.Description) + " " + group.CandelaString + " " + group.WattString;
                
                // Add indicator for child-circuit devices
                if (group.IsChildCircuitDevice)
                {
                    ws.Cell(rowCount, 8).SetValue("→ " + partNo);
                    ws.Cell(rowCount, 8).Style.Font.Italic = true;
                    ws.Cell(rowCount, 9).Style.Font.Italic = true;
                }
                
                ws.Cell(rowCount, 9).SetValue(desc.Trim());
                rowCount++;
            }
            var endDeviceRow = rowCount - 1;
            var deviceRowCount = endDeviceRow - startDeviceRow + 1;
            // With several device rows, J, K, L and M are each merged down the circuit, e.g. 3
            // groups starting at row 20 merge J20:J22; a single row needs no merge.
            if (deviceRowCount > 1)
            {
                ws.Range(startDeviceRow, 10, endDeviceRow, 10).Merge();
                ws.Range(startDeviceRow, 11, endDeviceRow, 11).Merge();
            }
            ws.Cell(startDeviceRow, 10).SetValue((double)(circuit.PowerLimitedStandbyCurrent ?? 0));
            ws.Cell(startDeviceRow, 10).Style = inputStyle;
            ws.Cell(startDeviceRow, 10).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetCurrentTotal(ws.Cell(startDeviceRow, 11), options, (double)(circuit.PowerLimitedStandbyCurrent ?? 0),
                $"{ws.Cell(startDeviceRow, 10).Address}*1");
            ws.Cell(startDeviceRow, 11).Style = outputStyle;
            ws.Cell(startDeviceRow, 11).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            if (deviceRowCount > 1)
            {
                ws.Range(startDeviceRow, 12, endDeviceRow, 12).Merge();
                ws.Range(startDeviceRow, 13, endDeviceRow, 13).Merge();
            }
            ws.Cell(startDeviceRow, 12).SetValue((double)(circuit.CurrentLimit ?? 0));
            ws.Cell(startDeviceRow, 12).Style = inputStyle;
            ws.Cell(startDeviceRow, 12).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            SetCurrentTotal(ws.Cell(startDeviceRow, 13), options, (double)(circuit.CurrentLimit ?? 0),
                $"{ws.Cell(startDeviceRow, 12).Address}*1");
            ws.Cell(startDeviceRow, 13).Style = outputStyle;
            ws.Cell(startDeviceRow, 13).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }
        else
        {
            // Standard layout: one row per device group.
            foreach (var device in circuit.DeviceGroups)
            {
                ws.Cell(rowCount, 1).SetValue(name);
                ws.Cell(rowCount, 7).SetValue(device.Quantity);
                ws.Cell(rowCount, 7).Style = inputStyle;
                if (!options.SaveToFile)
                {
                    ws.Cell(rowCount, 6).SetValue("SYMBOL|" + device.DeviceId);
                }
                var partNo = device.PartNo + (device.IsExisting ? " (EX)" : "");
                ws.Cell(rowCount, 8).SetValue(partNo);
                var desc = (options.UseShortDescription
                    ? StringUtils.ShortenDescription(device.Description)
                    : device.Description) + " " + device.CandelaString + " " + device.WattString;
                
                // Add indicator for child-circuit devices (display only)
                if (device.IsChildCircuitDevice)
                {
                    // Child-circuit rows are italic and always get precomputed K and M values,
                    // even when IncludeFormulas is set, e.g. quantity 4 at 0.02 A gives K = 0.08.
                    ws.Cell(rowCount, 9).SetValue(desc.Trim());
                    ws.Cell(rowCount, 9).Style.Font.Italic = true;
                    
                    var childPartNo = "→ " + partNo;
                    ws.Cell(rowCount, 8).SetValue(childPartNo);
                    ws.Cell(rowCount, 8).Style.Font.Italic = true;
                    
                    // Display current values but don't add formulas
                    ws.Cell(rowCount, 10).SetValue((double)device.StandbyCurrent);
                    ws.Cell(rowCount, 10).Style = inputStyle;
                    ws.Cell(rowCount, 10).Style.Font.Italic = true;
                    ws.Cell(rowCount, 11).SetValue((double)(device.Quantity * device.StandbyCurrent));
                    ws.Cell(rowCount, 11).Style = outputStyle;
                    ws.Cell(rowCount, 11).Style.Font.Italic = true;
                    ws.Cell(rowCount, 12).SetValue((double)device.AlarmCurrent);
                    ws.Cell(rowCount, 12).Style = inputStyle;
                    ws.Cell(rowCount, 12).Style.Font.Italic = true;
                    ws.Cell(rowCount, 13).SetValue((double)(device.Quantity * device.AlarmCurrent));
                    ws.Cell(rowCount, 13).Style = outputStyle;
                    ws.Cell(rowCount, 13).Style.Font.Italic = true;
                    
                    // Track this row so parent totals exclude it
                    childDeviceRows?.Add(rowCount);
                    rowCount++;
                }
                else
                {
                    // Normal rows follow the same G*J and G*L pattern as the component rows.
                    ws.Cell(rowCount, 9).SetValue(desc.Trim());
                    ws.Cell(rowCount, 10).SetValue((double)device.StandbyCurrent);
                    ws.Cell(rowCount, 10).Style = inputStyle;
                    if (options.IncludeFormulas)
                    {
                        var formula = $"{ws.Cell(rowCount, 7).Address}*{ws.Cell(rowCount, 10).Address}";
                        ws.Cell(rowCount, 11).SetFormulaA1(formula);
                    }
                    else
                    {
                        ws.Cell(rowCount, 11).SetValue((double)(device.Quantity * device.StandbyCurrent));
                    }
                    ws.Cell(rowCount, 11).Style = outputStyle;
                    ws.Cell(rowCount, 12).SetValue((double)device.AlarmCurrent);
                    ws.Cell(rowCount, 12).Style = inputStyle;
                    if (options.IncludeFormulas)
                    {
                        var formula = $"{ws.Cell(rowCount, 7).Address}*{ws.Cell(rowCount, 12).Address}";
                        ws.Cell(rowCount, 13).SetFormulaA1(formula);
                    }
                    else
                    {
                        ws.Cell(rowCount, 13).SetValue((double)(device.Quantity * device.AlarmCurrent));
                    }
                    ws.Cell(rowCount, 13).Style = outputStyle;
                    rowCount++;
                }
            }
        }

        // Merges A:B over all rows written for this circuit so the name spans them; skipped when
        // nothing was written, as with an empty DeviceGroups list in the standard layout.
        if (rowCount > devicesStartRow)
        {
            ws.Range(devicesStartRow, 1, rowCount - 1, 2).Merge();
        }

        return rowCount;
    }

    /// <summary>
    /// Fills the card-total cells C, D and E at the card's first row and merges each down to the
    /// card's last row, rowCount - 1. It writes no new rows and returns rowCount unchanged; callers
    /// invoke it only when the card has at least one row.
    /// </summary>
    private int AddCardTotalCells(
        IXLWorksheet ws, int startCardRow, int rowCount, BatteryCalcCircuit circuit, 
        BatteryCalcFormattingOptions options, IXLStyle outputStyle,
        List<int>? childDeviceRows = null)
    {
        // Card-total columns: C max card amps, D used card amps, E spare card amps.
        if (circuit.MaxCardAmps.HasValue && circuit.MaxCardAmps.Value > 0)
        {
            // Max card amps are written as text with up to CurrentPrecision optional decimals,
            // e.g. precision 2 and 3.5 give the pattern #####0.## and the text 3.5. A missing or
            // non-positive value shows n/a.
            var decimals = string.Concat(Enumerable.Repeat("#", options.CurrentPrecision));
            ws.Cell(startCardRow, 3).SetValue(circuit.MaxCardAmps.Value.ToString("#####0." + decimals));
        }
        else
        {
            ws.Cell(startCardRow, 3).SetValue("n/a");
        }

        // In formula mode D sums column M, the alarm totals, over the card's rows, e.g. rows 20–24
        // with child row 22 give SUM(M20:M21,M23:M24).
        if (options.IncludeFormulas)
        {
            // Child-circuit device rows are already included in the parent device totals,
            // so exclude them from the used-card-amps subtotal to avoid double-counting.
            var usedFormula = BuildSumFormulaExcludingRows(ws, column: 13, startCardRow, rowCount - 1, childDeviceRows);
            ws.Cell(startCardRow, 4).SetFormulaA1(usedFormula);
        }
        else
        {
            // Value mode takes UsedCardAmps from the data, with null read as 0.
            ws.Cell(startCardRow, 4).SetValue((double)(circuit.UsedCardAmps ?? 0));
        }
        ws.Cell(startCardRow, 4).Style = outputStyle;

        // Spare amps, C minus D in formula mode, are filled only when a positive max is known;
        // otherwise E stays blank.
        if (circuit.MaxCardAmps.HasValue && circuit.MaxCardAmps.Value > 0)
        {
            if (options.IncludeFormulas)
            {
                var spareFormula = $"{ws.Cell(startCardRow, 3).Address}-{ws.Cell(startCardRow, 4).Address}";
                ws.Cell(startCardRow, 5).SetFormulaA1(spareFormula);
            }
            else
            {
                ws.Cell(startCardRow, 5).SetValue((double)(circuit.SpareCardAmps ?? 0));
            }
            ws.Cell(startCardRow, 5).Style = outputStyle;
        }

        // Merge card total cells across circuit device rows
        ws.Range(startCardRow, 3, rowCount - 1, 3).Merge();
        ws.Range(startCardRow, 4, rowCount - 1, 4).Merge();
        ws.Range(startCardRow, 5, rowCount - 1, 5).Merge();

        return rowCount;
    }

    /// <summary>
    /// Builds a SUM formula over <paramref name="column"/> from
    /// <paramref name="startRow"/> to <paramref name="endRow"/>, skipping any
    /// rows in <paramref name="excludeRows"/> (typically child-circuit device
    /// rows which have already been rolled into the parent device totals).
    /// </summary>
    private static string BuildSumFormulaExcludingRows(
        IXLWorksheet ws, int column, int startRow, int endRow, List<int>? excludeRows)
    {
        // Without exclusions the result is one contiguous SUM over the column.
        if (excludeRows == null || excludeRows.Count == 0)
        {
            return $"SUM({ws.Range(startRow, column, endRow, column).RangeAddress})";
        }

        // Walks the rows, opening a segment at the first kept row and closing it just before each
        // excluded row. E.g. rows 10–15 in column 13 with 12 and 13 excluded yield the segments
        // M10:M11 and M14:M15.
        var exclude = new HashSet<int>(excludeRows);
        var segments = new List<string>();
        int? segStart = null;

        for (var row = startRow; row <= endRow; row++)
        {
            if (exclude.Contains(row))
            {
                if (segStart.HasValue)
                {
                    segments.Add(ws.Range(segStart.Value, column, row - 1, column).RangeAddress.ToString());
                    segStart = null;
                }
                continue;
            }
            segStart ??= row;
        }

        if (segStart.HasValue)
        {
            segments.Add(ws.Range(segStart.Value, column, endRow, column).RangeAddress.ToString());
        }

        // When exclusions are given but no row is kept, or startRow exceeds endRow, no segment
        // exists and the formula is the constant 0.
        return segments.Count > 0 ? $"SUM({string.Join(",", segments)})" : "0";
    }

    private int AddBoostRows(IXLWorksheet ws, int rowCount, BatteryCalcRow data, BatteryCalcFormattingOptions options)
    {
        if (data.BoostLines == null || data.BoostLines.Count == 0)
        {
            return rowCount;
        }

        // Boosts are calculated rows, not user inputs, so they use the output style.
        var outputStyle = CreateOutputStyle();

        foreach (var boost in data.BoostLines)
        {
            ws.Cell(rowCount, 1).SetValue(BoostLabel(boost));
            ws.Range(rowCount, 1, rowCount, 9).Merge();

            SetCurrentTotal(ws.Cell(rowCount, 11), options, (double)boost.ExtraStandbyCurrent,
                BoostFormula(boost.BaseStandbyCurrent, boost.StandbyMultiplier));
            ws.Cell(rowCount, 11).Style = outputStyle;

            SetCurrentTotal(ws.Cell(rowCount, 13), options, (double)boost.ExtraAlarmCurrent,
                BoostFormula(boost.BaseAlarmCurrent, boost.AlarmMultiplier));
            ws.Cell(rowCount, 13).Style = outputStyle;

            rowCount++;
        }

        return rowCount;
    }

    /// <summary>
    /// Formula text for the extra current a boost adds, base times (multiplier - 1), e.g. base 0.5
    /// and multiplier 1.2 give 0.5*(1.2-1) = 0.1. Invariant culture keeps '.' as the decimal point
    /// whatever the current culture, and values are rounded to at most 10 decimals.
    /// </summary>
    internal static string BoostFormula(decimal baseCurrent, decimal multiplier)
    {
        var culture = CultureInfo.InvariantCulture;
        return $"{baseCurrent.ToString("0.##########", culture)}*({multiplier.ToString("0.##########", culture)}-1)";
    }

    /// <summary>
    /// Writes the formula when IncludeFormulas is set, otherwise the precomputed value, so callers
    /// pass both forms.
    /// </summary>
    private static void SetCurrentTotal(IXLCell cell, BatteryCalcFormattingOptions options, double value, string formula)
    {
        if (options.IncludeFormulas)
        {
            cell.SetFormulaA1(formula);
            return;
        }

        cell.SetValue(value);
    }

    /// <summary>
    /// Builds the boost row label, listing only channels whose multiplier differs from 1. E.g.
    /// TypeName horn, standby multiplier 1, and alarm 0.2 A with multiplier 1.25 give HORN BOOST:
    /// alarm 0.2 A x 1.25.
    /// </summary>
    internal static string BoostLabel(BatteryCalcBoostLine line)
    {
        var culture = CultureInfo.InvariantCulture;
        var parts = new List<string>();
        if (line.StandbyMultiplier != 1m)
        {
            parts.Add($"standby {line.BaseStandbyCurrent.ToString("0.#####", culture)} A x {line.StandbyMultiplier.ToString("0.####", culture)}");
        }

        if (line.AlarmMultiplier != 1m)
        {
            parts.Add($"alarm {line.BaseAlarmCurrent.ToString("0.#####", culture)} A x {line.AlarmMultiplier.ToString("0.####", culture)}");
        }

        return $"{line.TypeName.ToUpperInvariant()} BOOST: {string.Join(", ", parts)}";
    }

    /// <summary>
    /// Writes the current totals and the amp-hour chain below them. Required capacity is (standby
    /// current × standby hours + alarm current × alarm minutes / 60) × derating factor × spare
    /// multiplier. E.g. 0.5 A for 24 h and 2 A for 5 min give 12 + 0.1667 = 12.1667 Ah, and a
    /// derating factor of 1.2 makes 14.6 Ah before any spare margin. In formula mode each step
    /// references the cells above it, so editing hours, minutes, derating or spare recalculates the
    /// result.
    /// </summary>
    private int AddTotalRows(
        IXLWorksheet ws, int rowCount, BatteryCalcRow data, BatteryCalcFormattingOptions options,
        List<int>? childDeviceRows = null)
    {
        var outputStyle = CreateOutputStyle();

        var batteryTotalStandbyCurrent = data.TotalStandbyCurrent;
        var batteryTotalAlarmCurrent = data.TotalAlarmCurrent;
        // AmpHours is used as the standby time in hours; it is also the value shown in the
        // REQUIRED STANDBY TIME row.
        var alarmTimeHours = options.BatteryCalcAlarmMinutes / 60.0;
        var standbyAmpHours = batteryTotalStandbyCurrent * (decimal)options.AmpHours;
        var alarmAmpHours = batteryTotalAlarmCurrent * (decimal)alarmTimeHours;
        var standbyPlusAlarmAmpHours = standbyAmpHours + alarmAmpHours;
        var requiredAmpHours =
            standbyPlusAlarmAmpHours
            * (decimal)options.DeratingFactor
            * BatterySpareCapacity.DecimalMultiplier(options.SpareCapacityPercent);

        ws.Cell(rowCount, 10).SetValue("TOTAL STANDBY (A)");
        if (options.IncludeFormulas)
        {
            // Sums column K from row 1 to the row above. SUM ignores header text, so this covers
            // component, circuit and boost rows minus the recorded child-circuit rows.
            var formula = BuildSumFormulaExcludingRows(ws, column: 11, 1, rowCount - 1, childDeviceRows);
            ws.Cell(rowCount, 11).SetFormulaA1(formula);
        }
        else
        {
            // Value mode uses the totals carried by the data rather than summing the sheet.
            ws.Cell(rowCount, 11).SetValue((double)batteryTotalStandbyCurrent);
        }
        ws.Cell(rowCount, 11).Style = outputStyle;

        ws.Cell(rowCount, 12).SetValue("TOTAL ALARM (A)");
        if (options.IncludeFormulas)
        {
            var formula = BuildSumFormulaExcludingRows(ws, column: 13, 1, rowCount - 1, childDeviceRows);
            ws.Cell(rowCount, 13).SetFormulaA1(formula);
        }
        else
        {
            ws.Cell(rowCount, 13).SetValue((double)batteryTotalAlarmCurrent);
        }
        ws.Cell(rowCount, 13).Style = outputStyle;
        ws.Range(rowCount, 1, rowCount, 9).Merge();

        // These row indexes are referenced by the formulas in the rows below, so each must be
        // captured before rowCount moves on.
        var totalStandbyAlarmRow = rowCount;
        rowCount++;
        ws.Cell(rowCount, 10).SetValue("REQUIRED STANDBY TIME (HOURS)");
        ws.Cell(rowCount, 12).SetValue(options.AmpHours);
        ws.Range(rowCount, 1, rowCount, 9).Merge();
        ws.Range(rowCount, 10, rowCount, 11).Merge();
        ws.Range(rowCount, 12, rowCount, 13).Merge();
        var energyHoursRow = rowCount;
        rowCount++;
        ws.Cell(rowCount, 10).SetValue("REQUIRED ALARM TIME (MINUTES)");
        ws.Cell(rowCount, 12).SetValue(options.BatteryCalcAlarmMinutes);
        ws.Range(rowCount, 1, rowCount, 9).Merge();
        ws.Range(rowCount, 10, rowCount, 11).Merge();
        ws.Range(rowCount, 12, rowCount, 13).Merge();
        var alarmMinutesRow = rowCount;
        rowCount++;

        // Secondary standby amp hours: total standby current × hours
        ws.Cell(rowCount, 1).SetValue("SECONDARY STANDBY LOAD (A)");
        if (options.IncludeFormulas)
        {
            ws.Cell(rowCount, 9).SetFormulaA1($"={ws.Cell(totalStandbyAlarmRow, 11).Address}");
            // Standby hours are pulled from the hours cell through a formula, divided by 1, so
            // edits there flow into the amp-hour product.
            ws.Cell(rowCount, 10).SetFormulaA1($"{ws.Cell(energyHoursRow, 12).Address}/1");
            ws.Cell(rowCount, 12).SetFormulaA1($"{ws.Cell(rowCount, 9).Address}*{ws.Cell(rowCount, 10).Address}");
        }
        else
        {
            ws.Cell(rowCount, 9).SetValue((double)batteryTotalStandbyCurrent);
            ws.Cell(rowCount, 10).SetValue(options.AmpHours);
            ws.Cell(rowCount, 12).SetValue((double)standbyAmpHours);
        }
        ws.Cell(rowCount, 9).Style = outputStyle;
        ws.Cell(rowCount, 10).Style = outputStyle;
        ws.Cell(rowCount, 12).Style = outputStyle;
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 10, rowCount, 11).Merge();
        ws.Range(rowCount, 12, rowCount, 13).Merge();

        var secondaryStandbyRow = rowCount;
        rowCount++;

        // Secondary alarm amp hours: total alarm current × alarm time hours
        ws.Cell(rowCount, 1).SetValue("SECONDARY ALARM LOAD (A)");
        if (options.IncludeFormulas)
        {
            ws.Cell(rowCount, 9).SetFormulaA1($"={ws.Cell(totalStandbyAlarmRow, 13).Address}");
            // Converts the alarm minutes cell to hours, e.g. 5 minutes gives 0.0833.
            ws.Cell(rowCount, 10).SetFormulaA1($"{ws.Cell(alarmMinutesRow, 12).Address}/60");
            ws.Cell(rowCount, 12).SetFormulaA1($"{ws.Cell(rowCount, 9).Address}*{ws.Cell(rowCount, 10).Address}");
        }
        else
        {
            ws.Cell(rowCount, 9).SetValue((double)batteryTotalAlarmCurrent);
            ws.Cell(rowCount, 10).SetValue(alarmTimeHours);
            ws.Cell(rowCount, 12).SetValue((double)alarmAmpHours);
        }
        ws.Cell(rowCount, 9).Style = outputStyle;
        ws.Cell(rowCount, 10).Style = outputStyle;
        ws.Cell(rowCount, 12).Style = outputStyle;
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 10, rowCount, 11).Merge();
        ws.Range(rowCount, 12, rowCount, 13).Merge();

        var secondaryAlarmRow = rowCount;
        rowCount++;

        ws.Cell(rowCount, 1).SetValue("STANDBY AND ALARM SUBTOTAL (AMP HOURS)");
        if (options.IncludeFormulas)
        {
            ws.Cell(rowCount, 10).SetFormulaA1(
                $"{ws.Cell(secondaryAlarmRow, 12).Address}+{ws.Cell(secondaryStandbyRow, 12).Address}");
        }
        else
        {
            ws.Cell(rowCount, 10).SetValue((double)standbyPlusAlarmAmpHours);
        }
        ws.Cell(rowCount, 10).Style = outputStyle;
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 10, rowCount, 13).Merge();

        var subtotalRow = rowCount;
        rowCount++;

        // Derating factor is treated as an editable input even in value-only mode.
        var inputStyle = CreateInputStyle();
        ws.Cell(rowCount, 1).SetValue("DERATING FACTOR");
        // The derating factor is written as text with up to VoltagePrecision optional decimals,
        // e.g. 1.2 with precision 2 shows 1.2.
        var decimals = string.Concat(Enumerable.Repeat("#", options.VoltagePrecision));
        ws.Cell(rowCount, 10).SetValue(options.DeratingFactor.ToString("#####0." + decimals));
        ws.Cell(rowCount, 10).Style = inputStyle;
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 10, rowCount, 13).Merge();
        var deratingRow = rowCount;
        rowCount++;

        // Spare capacity percent (optional). Row is only rendered when a
        // spare capacity margin is applied.
        int? spareRow = null;
        // When no spare margin is applied, spareRow stays null and the final formula has no spare
        // factor.
        if (BatterySpareCapacity.IsApplied(options.SpareCapacityPercent))
        {
            ws.Cell(rowCount, 1).SetValue("SPARE CAPACITY (%)");
            ws.Cell(rowCount, 10).SetValue(options.SpareCapacityPercent);
            ws.Cell(rowCount, 10).Style = inputStyle;
            ws.Range(rowCount, 1, rowCount, 8).Merge();
            ws.Range(rowCount, 10, rowCount, 13).Merge();
            spareRow = rowCount;
            rowCount++;
        }

        ws.Cell(rowCount, 1).SetValue("SECONDARY LOAD REQUIREMENTS (AMP HOURS)");
        if (options.IncludeFormulas)
        {
            // With a spare row, the formula multiplies by (1 + percent/100), e.g. 20 percent adds
            // a factor of 1.2; without one the result is subtotal × derating.
            var spareFactor = spareRow is { } sr ? $"*(1+{ws.Cell(sr, 10).Address}/100)" : "";
            ws.Cell(rowCount, 10).SetFormulaA1(
                $"{ws.Cell(subtotalRow, 10).Address}*{ws.Cell(deratingRow, 10).Address}{spareFactor}");
        }
        else
        {
            ws.Cell(rowCount, 10).SetValue((double)requiredAmpHours);
        }
        ws.Cell(rowCount, 10).Style = outputStyle;
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 10, rowCount, 13).Merge();
        rowCount++;

        return rowCount;
    }

    /// <summary>
    /// Appends note rows under the calculation: at most one battery-size line and at most one
    /// battery-box line. The size line is a recommendation if available, otherwise a
    /// charging-capacity warning, otherwise a missing-sizes note.
    /// </summary>
    private int AddBatterySizingRows(
        IXLWorksheet ws, int rowCount, BatteryCalcRow data, BatteryCalcFormattingOptions options)
    {
        var badStyle = CreateBadStyle();

        if (data.RecommendedBatterySize.HasValue)
        {
            // Quantity defaults to 2 when not given; exactly 1 switches the wording to singular.
            var quantity = data.BatteryQuantity ?? 2;
            var suffix = quantity == 1 ? "BATTERY" : "BATTERIES";
            ws.Cell(rowCount, 1).SetValue($"PROVIDE ({quantity}) 12V {data.RecommendedBatterySize}AH {suffix}");
            ws.Range(rowCount, 1, rowCount, 13).Merge();
            rowCount++;
        }
        else if (data.ExceedsChargingCapacity)
        {
            ws.Cell(rowCount, 1).SetValue(
                "*AVAILABLE CHARGING CAPACITY MAY BE EXCEEDED. REFER TO MANUFACTURER DOCUMENTATION.");
            // Only the charging-capacity warning uses the bad style.
            ws.Cell(rowCount, 1).Style = badStyle;
            ws.Range(rowCount, 1, rowCount, 13).Merge();
            rowCount++;
        }
        else if (!data.AvailableBatterySizes.Any())
        {
            ws.Cell(rowCount, 1).SetValue(
                "*RECOMMENDED BATTERY SIZES NOT SPECIFIED. REFER TO MANUFACTURER DOCUMENTATION.");
            ws.Range(rowCount, 1, rowCount, 13).Merge();
            rowCount++;
        }

        if (data.RequiresExternalBatteryBox)
        {
            ws.Cell(rowCount, 1).SetValue(
                "*PANEL MAY REQUIRE AN EXTERNAL BATTERY BOX. REFER TO MANUFACTURER DOCUMENTATION.");
            ws.Range(rowCount, 1, rowCount, 13).Merge();
            rowCount++;
        }
        else if (!data.BatteryBoxCapacities.Any() && data.AvailableBatterySizes.Any())
        {
            ws.Cell(rowCount, 1).SetValue(
                "*BATTERY BOX SIZE CAPACITY NOT SPECIFIED. REFER TO MANUFACTURER DOCUMENTATION.");
            ws.Range(rowCount, 1, rowCount, 13).Merge();
            rowCount++;
        }

        return rowCount;
    }

    /// <summary>
    /// Returns the cell's text, replacing scientific notation for numbers, e.g. 1E-05, with plain
    /// digits using PlainNumberFormat and the current culture.
    /// </summary>
    internal static string CellText(XLCellValue value)
    {
        var text = value.ToString();
        if (value.IsNumber && text.IndexOf('E', StringComparison.OrdinalIgnoreCase) >= 0)
        {
            text = value.GetNumber().ToString(PlainNumberFormat, CultureInfo.CurrentCulture);
        }
        return text;
    }

    /// <summary>
    /// Centers the whole sheet and rewrites cells as text, except formula cells when formulas are
    /// wanted. It then sets fixed widths for A–M, enables wrapping, and draws thin borders per cell
    /// with a medium border around the used range.
    /// </summary>
    private void ApplyFormatting(IXLWorksheet ws, BatteryCalcFormattingOptions options)
    {
        ws.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        foreach (var row in ws.RowsUsed())
        {
            foreach (var cell in row.Cells())
            {
                // Formula cells are kept only when formulas are wanted; every other cell is
                // rewritten as text, upper-cased when AllCaps is set.
                if (cell.HasFormula && options.IncludeFormulas)
                {
                    continue;
                }

                var text = CellText(cell.Value);
                cell.Value = options.AllCaps ? text?.ToUpper() : text;
                // bool.TryParse accepts True and False in any letter case, so boolean cells become
                // X or empty.
                if (bool.TryParse(text, out var boolValue))
                {
                    cell.Value = boolValue ? "X" : "";
                }
            }
        }

        ws.Column(1).Width = 7.5;
        ws.Column(2).Width = 7.5;
        ws.Column(3).Width = 15;
        ws.Column(4).Width = 15;
        ws.Column(5).Width = 15;
        ws.Column(6).Width = 15;
        ws.Column(7).Width = 15;
        ws.Column(8).Width = 15;
        ws.Column(9).Width = 20;
        ws.Column(10).Width = 15;
        ws.Column(11).Width = 15;
        ws.Column(12).Width = 15;
        ws.Column(13).Width = 15;

        foreach (var row in ws.RowsUsed())
        {
            row.AdjustToContents();
            row.ClearHeight();
        }

        ws.Columns().Style.Alignment.WrapText = true;

        // Every used cell gets a thin outline first; the medium outline on the whole range is set
        // afterwards, so it replaces the thin lines on the outer edge.
        foreach (var cell in ws.RangeUsed().Cells())
        {
            cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        }
        ws.RangeUsed().Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);
    }
}

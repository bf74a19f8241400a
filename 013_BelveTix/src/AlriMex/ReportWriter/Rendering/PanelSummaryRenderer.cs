/*
 * Builds one Excel worksheet with ClosedXML that summarizes a panel's load, its circuit details
 * and its battery requirement. Render names and creates the sheet, then calls the section writers
 * in a fixed top-to-bottom order while passing a row cursor along: each writer starts at the first
 * free row and returns the next one. Circuit details keyed by circuit ID and card info keyed by
 * assembly configuration ID are looked up while rows are written. Cells are placed by fixed column
 * numbers, and the large right-hand summary cells are merged over rows already written. Formatting
 * runs last over the used range, and the optional removal of the card capacity columns comes at
 * the very end.
 */
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using ClosedXML.Excel;
using System.Text.RegularExpressions;

namespace AlriMex.ReportWriter.Rendering;

/// <summary>Renders one panel's summary sheet.</summary>
internal sealed class PanelSummaryRenderer : CircuitRenderBase
{
    /// <summary>
    /// Fixed 1-based worksheet column numbers for every field. LastCol equals the final data column
    /// (24), so it bounds full-width merges, width settings and the formatting loop.
    /// </summary>
    private const int ColSource = 1, ColMaxCapacity = 2, ColUsedCapacity = 3, ColAvailableCapacity = 4,
        ColCircuit = 5, ColAwg = 6, ColSymbol = 7, ColQty = 8, ColPartNo = 9, ColSetting = 10,
        ColLength = 11, ColResistance = 12, ColStandbyDraw = 13, ColStandbyTotal = 14,
        ColAlarmDraw = 15, ColAlarmTotal = 16, ColStartVoltage = 17, ColEolVoltage = 18,
        ColVoltageDrop = 19, ColTotalWatts = 20, ColPowerStartVoltage = 21, ColPowerEolVoltage = 22,
        ColPowerLossPercent = 23, ColDbLoss = 24, LastCol = 24;

    /// <summary>
    /// Value of options.Units that selects metric labels and conversions. Any other value falls
    /// back to feet.
    /// </summary>
    private const int UnitMetric = 1;

    /// <summary>
    /// Columns that hold one value per circuit rather than per device row: circuit, AWG, length,
    /// resistance and the voltage-drop and speaker-power columns 17–24. AddDetailRows merges each
    /// of them vertically over all rows of a circuit.
    /// </summary>
    private static readonly int[] CircuitMergeColumns = { 5, 6, 11, 12, 17, 18, 19, 20, 21, 22, 23, 24 };

    /// <summary>
    /// Formats with at least one integer digit and at most precision decimals, dropping trailing
    /// zeros. With precision 2, 1.5 becomes "1.5" and 0.126 becomes "0.13". A negative precision is
    /// clamped to 0 and gives whole numbers.
    /// </summary>
    private static string Num(double value, int precision)
    {
        return value.ToString("#####0." + new string('#', Math.Max(0, precision)));
    }

    /// <summary>
    /// Decimal overload with the same format rules as the double version.
    /// </summary>
    private static string Num(decimal value, int precision)
    {
        return value.ToString("#####0." + new string('#', Math.Max(0, precision)));
    }

    /// <summary>
    /// Returns the circuit's standby and alarm amps. A power-limited circuit reports its fixed
    /// standby current and current limit, with null treated as 0. Otherwise it sums quantity ×
    /// current over device groups that are not child-circuit devices, so three devices at 0.02 A
    /// give 0.06 A standby.
    /// </summary>
    private static (decimal Standby, decimal Alarm) GetCircuitTotals(BatteryCalcCircuit circuit)
    {
        if (circuit.UsePowerLimitedCurrent)
        {
            return (circuit.PowerLimitedStandbyCurrent ?? 0, circuit.CurrentLimit ?? 0);
        }

        // Child-circuit devices are left out of the sum and are only shown in the detail rows.
        var visibleGroups = circuit.DeviceGroups.Where(g => !g.IsChildCircuitDevice).ToList();
        return (visibleGroups.Sum(g => g.Quantity * g.StandbyCurrent),
                visibleGroups.Sum(g => g.Quantity * g.AlarmCurrent));
    }

    /// <summary>
    /// Entry point. It adds one worksheet to the workbook and returns it. Cancellation is checked
    /// only before any cell is written and again before the formatting pass.
    /// </summary>
    public IXLWorksheet Render(
        IXLWorkbook workbook,
        PanelSummaryRow data,
        decimal? assemblyTotalAvailableCurrent,
        bool usePointToPointCalc,
        PanelSummaryFormattingOptions options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Sheet name is built from the source name. Characters Excel rejects in sheet names, plus
        // commas, are replaced by underscores. The name is cut to 24 characters before
        // EnsureUnique is called with 31, which is Excel's sheet-name length limit.
        var sheetName = data.BatteryCalc.SourceName + " SUMMARY";
        sheetName = Regex.Replace(sheetName, @"([\\/?*:,\[\]])", "_", RegexOptions.IgnoreCase);
        sheetName = sheetName.Length > 24 ? sheetName[..24] : sheetName;
        sheetName = EnsureUnique(workbook, sheetName, 31);

        var ws = workbook.AddWorksheet(sheetName);
        ConfigurePageSetup(ws);

        // ToDictionary throws if two details share a CircuitId.
        var circuitDetails = data.CircuitDetails.ToDictionary(d => d.CircuitId);
        // Cards with no assembly configuration ID are stored under Guid.Empty, which is the same
        // key the detail rows use to look them up. Two such cards, or any duplicate ID, make
        // ToDictionary throw.
        var cards = data.Cards.ToDictionary(c => c.AssemblyConfigurationId ?? Guid.Empty);

        var rowCount = 1;

        // The optional project line takes the first row across all columns, and every later
        // section shifts down one row.
        if (options.IncludeProjectHeader)
        {
            ws.Cell(rowCount, 1).Style.Font.Italic = true;
            ws.Cell(rowCount, 1).SetValue("Project: " + options.ProjectName);
            ws.Range(rowCount, 1, rowCount, LastCol).Merge();
            rowCount++;
        }

        // Section order sets the row layout. Each call receives the current free row and returns
        // the next free row.
        rowCount = AddLoadSummarySection(ws, rowCount, data, assemblyTotalAvailableCurrent, options);
        rowCount = AddSeparatorRow(ws, rowCount, LastCol);
        rowCount = AddDetailsBandRow(ws, rowCount, usePointToPointCalc);
        rowCount = AddDetailHeaderRow(ws, rowCount, options);
        rowCount = AddDetailRows(ws, rowCount, data, circuitDetails, cards, options);
        rowCount = AddSeparatorRow(ws, rowCount, LastCol);
        // Heading row for the battery section, merged across the full width like the other band
        // rows.
        ws.Cell(rowCount, 1).SetValue("\\H1.25x;SECONDARY POWER SOURCE REQUIREMENTS");
        ws.Range(rowCount, 1, rowCount, LastCol).Merge();
        rowCount++;
        rowCount = AddSeparatorRow(ws, rowCount, LastCol);
        rowCount = AddBatteryCalcSection(ws, rowCount, data.BatteryCalc, options);

        cancellationToken.ThrowIfCancellationRequested();
        // Formatting runs after all cells exist because it works on the used rows and range.
        ApplyLegacyFormatting(ws, options);
        return ws;
    }

    /// <summary>
    /// Writes the top block: a band row, the component list, the circuit and boost-line list and a
    /// totals row. It also writes one merged summary cell on the right that spans from the band row
    /// down to the totals row.
    /// </summary>
    private int AddLoadSummarySection(
        IXLWorksheet ws,
        int rowCount,
        PanelSummaryRow data,
        decimal? assemblyTotalAvailableCurrent,
        PanelSummaryFormattingOptions options)
    {
        var batteryCalc = data.BatteryCalc;
        // Rebuilt from the same data as in Render. A circuit with no entry leaves detail null and
        // gets no child names.
        var circuitDetails = data.CircuitDetails.ToDictionary(d => d.CircuitId);

        // Remembered so the power summary cell can later be anchored back at this first row.
        var bandRow = rowCount;
        ws.Cell(rowCount, 1).SetValue("\\H1.25x;PANEL LOAD SUMMARY");
        ws.Cell(rowCount, ColStandbyDraw).SetValue("\\H1.25x;STANDBY CURRENT (AMPS)");
        ws.Cell(rowCount, ColAlarmDraw).SetValue("\\H1.25x;ALARM CURRENT (AMPS)");
        ws.Range(rowCount, 1, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColStandbyDraw, rowCount, ColStandbyTotal).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        var componentHeaderRow = rowCount;
        ws.Cell(rowCount, 1).SetValue("PANEL COMPONENT SUMMARY");
        ws.Cell(rowCount, ColQty).SetValue("QTY");
        ws.Cell(rowCount, ColPartNo).SetValue("PART NO");
        ws.Cell(rowCount, ColSetting).SetValue("DESCRIPTION");
        ws.Cell(rowCount, ColStandbyDraw).SetValue("CURRENT DRAW (A)");
        ws.Cell(rowCount, ColStandbyTotal).SetValue("TOTAL (A)");
        ws.Cell(rowCount, ColAlarmDraw).SetValue("CURRENT DRAW (A)");
        ws.Cell(rowCount, ColAlarmTotal).SetValue("TOTAL");
        ws.Range(rowCount, ColSetting, rowCount, ColResistance).Merge();
        rowCount++;

        // Components are listed in part-number order. Each row shows "qty x current" and "=
        // product", for example "2 x 0.05" and "= 0.1".
        foreach (var comp in batteryCalc.Components.OrderBy(t => t.PartNo))
        {
            ws.Cell(rowCount, ColQty).SetValue(comp.Quantity.ToString());
            ws.Cell(rowCount, ColPartNo).SetValue(comp.PartNo);
            ws.Cell(rowCount, ColSetting).SetValue(
                options.UseShortDescription
                    ? BelveTix.Data.Utils.StringUtils.ShortenDescription(comp.Description)
                    : comp.Description);
            ws.Range(rowCount, ColSetting, rowCount, ColResistance).Merge();
            ws.Cell(rowCount, ColStandbyDraw).SetValue($"{comp.Quantity} x {Num(comp.StandbyCurrent, options.CurrentPrecision)}");
            ws.Cell(rowCount, ColStandbyTotal).SetValue("= " + Num(comp.Quantity * comp.StandbyCurrent, options.CurrentPrecision));
            ws.Cell(rowCount, ColAlarmDraw).SetValue($"{comp.Quantity} x {Num(comp.AlarmCurrent, options.CurrentPrecision)}");
            ws.Cell(rowCount, ColAlarmTotal).SetValue("= " + Num(comp.Quantity * comp.AlarmCurrent, options.CurrentPrecision));
            rowCount++;
        }

        // Last row of the component block, used for the left label merge. With a header on row 3
        // and two components on rows 4–5, rowCount is 6 and the merge covers rows 3–5. With no
        // components, only the header row is merged.
        var componentTotalRow = rowCount > componentHeaderRow + 1 ? rowCount - 1 : componentHeaderRow;
        ws.Range(componentHeaderRow, 1, componentTotalRow, 7).Merge();

        var circuitHeaderRow = rowCount;
        ws.Cell(rowCount, 1).SetValue("CIRCUIT SUMMARY");
        ws.Cell(rowCount, 8).SetValue("CIRCUIT");
        ws.Range(rowCount, 8, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColStandbyDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        // Circuits appear in panel, node and circuit-name order. The label is node + delimiter +
        // circuit name, followed by any sub-circuit names in parentheses, such as "N1:C2(A,B)".
        foreach (var circuit in batteryCalc.Circuits.OrderBy(t => t.PanelName).ThenBy(t => t.NodeName).ThenBy(t => t.CircuitName))
        {
            circuitDetails.TryGetValue(circuit.CircuitId, out var detail);
            var childNames = detail?.SubCircuitNames ?? new List<string>();
            var circuitLabel = (string.IsNullOrEmpty(circuit.NodeName) ? "" : circuit.NodeName + options.Delimiter) + circuit.CircuitName
                + (childNames.Any() ? "(" + string.Join(",", childNames) + ")" : "");

            // Each circuit appears as a single unit, so the draw column shows "1 x total".
            var (standbyTotal, alarmTotal) = GetCircuitTotals(circuit);
            ws.Cell(rowCount, 8).SetValue(circuitLabel);
            ws.Range(rowCount, 8, rowCount, ColResistance).Merge();
            ws.Cell(rowCount, ColStandbyDraw).SetValue($"1 x {Num(standbyTotal, options.CurrentPrecision)}");
            ws.Cell(rowCount, ColStandbyTotal).SetValue("= " + Num(standbyTotal, options.CurrentPrecision));
            ws.Cell(rowCount, ColAlarmDraw).SetValue($"1 x {Num(alarmTotal, options.CurrentPrecision)}");
            ws.Cell(rowCount, ColAlarmTotal).SetValue("= " + Num(alarmTotal, options.CurrentPrecision));
            rowCount++;
        }

        // A null BoostLines list is treated as empty. Each boost line's extra currents are shown
        // in the same "1 x value" form as circuits.
        foreach (var boost in batteryCalc.BoostLines ?? new List<BatteryCalcBoostLine>())
        {
            ws.Cell(rowCount, 8).SetValue(BatteryCalcRenderer.BoostLabel(boost));
            ws.Range(rowCount, 8, rowCount, ColResistance).Merge();
            ws.Cell(rowCount, ColStandbyDraw).SetValue($"1 x {Num(boost.ExtraStandbyCurrent, options.CurrentPrecision)}");
            ws.Cell(rowCount, ColStandbyTotal).SetValue("= " + Num(boost.ExtraStandbyCurrent, options.CurrentPrecision));
            ws.Cell(rowCount, ColAlarmDraw).SetValue($"1 x {Num(boost.ExtraAlarmCurrent, options.CurrentPrecision)}");
            ws.Cell(rowCount, ColAlarmTotal).SetValue("= " + Num(boost.ExtraAlarmCurrent, options.CurrentPrecision));
            rowCount++;
        }

        // Totals come from the battery calc model and are not summed from the rows written above.
        ws.Cell(rowCount, ColStandbyDraw).SetValue("TOTAL STANDBY CURRENT");
        ws.Cell(rowCount, ColStandbyTotal).SetValue(Num(batteryCalc.TotalStandbyCurrent, options.CurrentPrecision));
        ws.Cell(rowCount, ColAlarmDraw).SetValue("TOTAL ALARM CURRENT");
        ws.Cell(rowCount, ColAlarmTotal).SetValue(Num(batteryCalc.TotalAlarmCurrent, options.CurrentPrecision));

        var circuitTotalRow = rowCount;
        rowCount++;
        // Merges the "CIRCUIT SUMMARY" label in columns 1–7 down to the totals row.
        ws.Range(circuitHeaderRow, 1, circuitTotalRow, 7).Merge();
        ws.Range(circuitTotalRow, 8, circuitTotalRow, ColResistance).Merge();

        // Summary text goes into column 17 of the band row and is later merged down to the totals
        // row and across to the last column.
        var powerSummaryStartRow = bandRow;
        var powerSummaryCell = ws.Cell(powerSummaryStartRow, ColStartVoltage);
        var powerSummaryText = (data.BatteryCalc.SourceName + " SUMMARY REPORT").ToUpper();
        // Capacity lines are added only when an available current is given and is positive.
        // Otherwise only the title is shown.
        if (assemblyTotalAvailableCurrent is > 0m)
        {
            var maxCapacity = assemblyTotalAvailableCurrent.Value;
            var usedCapacity = batteryCalc.TotalAlarmCurrent;
            // Alarm current is compared against the available current. For example, 3 A used of 4
            // A gives the ratio 0.75, formatted with "P" as a percentage.
            if (maxCapacity >= usedCapacity)
            {
                powerSummaryText += $"\r\nPANEL POWER SUPPLY MAX CURRENT = {Num(maxCapacity, options.CurrentPrecision)}A";
                powerSummaryText += $"\r\nTOTAL USED CAPACITY = {Num(usedCapacity, options.CurrentPrecision)}A " +
                                    $"({(maxCapacity == 0 ? 0 : usedCapacity / maxCapacity):P})";
            }
            else
            {
                powerSummaryText += $"\r\n*PANEL POWER REQUIREMENT OF {Num(usedCapacity, options.CurrentPrecision)}A " +
                                    $"EXCEEDS AVAILABLE CAPACITY OF {Num(maxCapacity, options.CurrentPrecision)}A";
                // When the requirement exceeds capacity, the cell gets the style from
                // CreateBadStyle in place of the capacity lines.
                powerSummaryCell.Style = CreateBadStyle();
            }
        }

        powerSummaryCell.SetValue("\\H2.5x;" + powerSummaryText);
        // This merge relies on circuitTotalRow, so the summary block always spans exactly the
        // load-summary rows.
        ws.Range(powerSummaryStartRow, ColStartVoltage, circuitTotalRow, LastCol).Merge();

        return rowCount;
    }

    /// <summary>
    /// Writes a black, 3-unit-high merged row from column 1 to lastCol and returns the next row.
    /// The battery section passes a narrower lastCol.
    /// </summary>
    private int AddSeparatorRow(IXLWorksheet ws, int rowCount, int lastCol)
    {
        // The first cell is filled before the merge, and the whole range is filled again after it.
        ws.Cell(rowCount, 1).Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 0, 0, 0));
        ws.Range(rowCount, 1, rowCount, lastCol).Merge();
        ws.Range(rowCount, 1, rowCount, lastCol).Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 0, 0, 0));
        ws.Row(rowCount).Height = 3;
        return rowCount + 1;
    }

    /// <summary>
    /// Band row over the detail table. The voltage-drop heading depends on whether point-to-point
    /// or lump-sum calculation is used.
    /// </summary>
    private int AddDetailsBandRow(IXLWorksheet ws, int rowCount, bool usePointToPointCalc)
    {
        ws.Cell(rowCount, 1).SetValue("\\H1.25x;CIRCUIT DETAILS AND CALCULATIONS");
        ws.Cell(rowCount, ColStandbyDraw).SetValue("\\H1.25x;STANDBY CURRENT");
        ws.Cell(rowCount, ColAlarmDraw).SetValue("\\H1.25x;ALARM CURRENT");
        ws.Cell(rowCount, ColStartVoltage).SetValue(usePointToPointCalc
            ? "\\H1.25x;POINT-TO-POINT VOLTAGE DROP CALCULATION SUMMARY"
            : "\\H1.25x;LUMP SUM VOLTAGE DROP CALCULATIONS");
        ws.Cell(rowCount, ColTotalWatts).SetValue("\\H1.25x;SPEAKER POWER/DB LOSS CALCULATIONS");
        ws.Range(rowCount, 1, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColStandbyDraw, rowCount, ColStandbyTotal).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        ws.Range(rowCount, ColStartVoltage, rowCount, ColVoltageDrop).Merge();
        ws.Range(rowCount, ColTotalWatts, rowCount, LastCol).Merge();
        return rowCount + 1;
    }

    /// <summary>
    /// Header row for the detail table. Its merges and blank headers must match what
    /// AddCompactCircuitRow or AddFullCircuitRows writes below it.
    /// </summary>
    private int AddDetailHeaderRow(IXLWorksheet ws, int rowCount, PanelSummaryFormattingOptions options)
    {
        var totalsOnly = options.ShowOnlyCircuitTotals;
        ws.Cell(rowCount, ColSource).SetValue("SOURCE");
        ws.Cell(rowCount, ColMaxCapacity).SetValue("MAX CAPACITY");
        ws.Cell(rowCount, ColUsedCapacity).SetValue("TOTAL USED CAPACITY");
        ws.Cell(rowCount, ColAvailableCapacity).SetValue("AVAILABLE CAPACITY");
        ws.Cell(rowCount, ColCircuit).SetValue("CIRCUIT");
        ws.Cell(rowCount, ColAwg).SetValue("AWG");
        // The symbol header appears only in full mode when not saving to file, which matches when
        // AddFullCircuitRows writes symbol cells.
        if (!totalsOnly && !options.SaveToFile)
        {
            ws.Cell(rowCount, ColSymbol).SetValue("SYMBOL");
        }

        ws.Cell(rowCount, ColQty).SetValue(totalsOnly ? "TOTAL DEVICE QTY" : "QTY");
        if (!totalsOnly)
        {
            ws.Cell(rowCount, ColPartNo).SetValue("PART NO");
            ws.Cell(rowCount, ColSetting).SetValue("DEVICE SETTING");
        }

        ws.Cell(rowCount, ColLength).SetValue("CIRCUIT LENGTH");
        // Resistance unit label follows options.Units. It must agree with the conversion in
        // WriteCircuitLevelCells.
        ws.Cell(rowCount, ColResistance).SetValue(options.Units == UnitMetric ? "CIRCUIT RESISTANCE (Ω/m)" : "CIRCUIT RESISTANCE (Ω/ft)");
        ws.Cell(rowCount, ColStandbyDraw).SetValue(totalsOnly ? "TOTAL STANDBY (A)" : "CURRENT DRAW (A)");
        if (!totalsOnly)
        {
            ws.Cell(rowCount, ColStandbyTotal).SetValue("TOTAL (A)");
        }

        ws.Cell(rowCount, ColAlarmDraw).SetValue(totalsOnly ? "TOTAL ALARM (A)" : "CURRENT DRAW (A)");
        if (!totalsOnly)
        {
            ws.Cell(rowCount, ColAlarmTotal).SetValue("TOTAL (A)");
        }

        ws.Cell(rowCount, ColStartVoltage).SetValue("STARTING CALCULATION VOLTAGE");
        ws.Cell(rowCount, ColEolVoltage).SetValue("END OF LINE VOLTAGE");
        ws.Cell(rowCount, ColVoltageDrop).SetValue("VOLTAGE DROP");
        ws.Cell(rowCount, ColTotalWatts).SetValue("TOTAL USED WATTS");
        ws.Cell(rowCount, ColPowerStartVoltage).SetValue("STARTING CALCULATION VOLTAGE");
        ws.Cell(rowCount, ColPowerEolVoltage).SetValue("END OF LINE VOLTAGE");
        ws.Cell(rowCount, ColPowerLossPercent).SetValue("POWER LOSS PERCENT");
        ws.Cell(rowCount, ColDbLoss).SetValue("TOTAL DB LOSS");

        // In totals-only mode these merges mirror the ones each compact circuit row makes, so the
        // header lines up with the data.
        if (totalsOnly)
        {
            ws.Range(rowCount, ColAwg, rowCount, ColSymbol).Merge();
            ws.Range(rowCount, ColQty, rowCount, ColSetting).Merge();
            ws.Range(rowCount, ColStandbyDraw, rowCount, ColStandbyTotal).Merge();
            ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        }

        return rowCount + 1;
    }

    /// <summary>
    /// Writes detail rows grouped by assembly configuration, which is one card per group. Within a
    /// group it writes each circuit's rows, then its circuit-level cells, then the vertical merges.
    /// It finally fills and merges the card columns 1–4 over the whole group.
    /// </summary>
    private int AddDetailRows(
        IXLWorksheet ws,
        int rowCount,
        PanelSummaryRow data,
        Dictionary<Guid, PanelSummaryCircuitDetail> circuitDetails,
        Dictionary<Guid, PanelSummaryCardInfo> cards,
        PanelSummaryFormattingOptions options)
    {
        // Groups are ordered by card part number. Groups with no matching card get a null key and
        // sort first.
        foreach (var circuits in data.BatteryCalc.Circuits
            .GroupBy(t => t.AssemblyConfigurationId)
            .OrderBy(g => cards.TryGetValue(g.Key ?? Guid.Empty, out var c) ? c?.CardPartNo : null))
        {
            var startRow = rowCount;
            var card = cards.TryGetValue(circuits.Key ?? Guid.Empty, out var c) ? c : null;

            foreach (var circuit in circuits.OrderBy(t => t.PanelName).ThenBy(t => t.NodeName).ThenBy(t => t.CircuitName))
            {
                circuitDetails.TryGetValue(circuit.CircuitId, out var detail);
                var circuitStartRow = rowCount;

                if (options.ShowOnlyCircuitTotals)
                {
                    rowCount = AddCompactCircuitRow(ws, rowCount, circuit, options);
                }
                else
                {
                    rowCount = AddFullCircuitRows(ws, rowCount, circuit, options);
                }

                // A circuit with device groups but none listed, and not flagged empty, writes no
                // rows. It is skipped here so that no circuit-level cells land on the next
                // circuit's row.
                if (rowCount > circuitStartRow)
                {
                    WriteCircuitLevelCells(ws, circuitStartRow, circuit, detail, options);
                    // Merges are made only when the circuit spans two or more rows. Circuit-level
                    // values sit in the first row and are stretched downward.
                    if (rowCount - 1 > circuitStartRow)
                    {
                        foreach (var col in CircuitMergeColumns)
                        {
                            ws.Range(circuitStartRow, col, rowCount - 1, col).Merge();
                        }
                    }
                }
            }

            if (rowCount > startRow)
            {
                // A missing card yields an empty label. A node name is appended in parentheses
                // when present.
                var cardLabel = card?.CardPartNo + (string.IsNullOrEmpty(card?.NodeName) ? "" : " (" + card.NodeName + ")");
                ws.Cell(startRow, ColSource).SetValue(cardLabel ?? "");

                if (card is not null)
                {
                    // Watts and amps appear only when their available value is positive. With 150
                    // W and 3 A available, the max cell reads "150w 3a". The "####.####" format
                    // omits a leading zero, so 0.5 shows as ".5".
                    var showWatts = (card.AvailableWatts ?? 0) > 0;
                    var showAmps = (card.AvailableCurrent ?? 0) > 0;
                    ws.Cell(startRow, ColMaxCapacity).SetValue(
                        (showWatts ? (card.AvailableWatts ?? 0).ToString("####.####") + "w" : "")
                        + " "
                        + (showAmps ? (card.AvailableCurrent ?? 0).ToString("####.####") + "a" : "").Trim());
                    ws.Cell(startRow, ColUsedCapacity).SetValue(
                        GetCapacityValue((decimal)card.UsedWatts, card.UsedAmps, showWatts, showAmps));
                    // Available capacity is the configured maximum minus the used value, per unit.
                    // For example, 150w available minus 40w used shows "110w".
                    ws.Cell(startRow, ColAvailableCapacity).SetValue(
                        (showWatts
                            ? ((card.AvailableWatts ?? 0) - (decimal)card.UsedWatts).ToString("####.####") + "w"
                            : "")
                        + " "
                        + (showAmps
                            ? ((double)(card.AvailableCurrent ?? 0) - card.UsedAmps).ToString("####.####") + "a"
                            : "").Trim());
                }

                // The card columns are merged vertically only when the group spans more than one
                // row.
                if (rowCount - 1 > startRow)
                {
                    for (var col = ColSource; col <= ColAvailableCapacity; col++)
                    {
                        ws.Range(startRow, col, rowCount - 1, col).Merge();
                    }
                }
            }
        }

        return rowCount;
    }

    /// <summary>
    /// Writes one row per circuit in totals-only mode: non-child device quantity and the circuit's
    /// standby and alarm totals, merged to match the header.
    /// </summary>
    private int AddCompactCircuitRow(IXLWorksheet ws, int rowCount, BatteryCalcCircuit circuit, PanelSummaryFormattingOptions options)
    {
        var visibleGroups = circuit.DeviceGroups.Where(g => !g.IsChildCircuitDevice).ToList();
        var (standbyTotal, alarmTotal) = GetCircuitTotals(circuit);

        ws.Cell(rowCount, ColQty).SetValue(visibleGroups.Sum(g => g.Quantity).ToString());
        ws.Range(rowCount, ColQty, rowCount, ColSetting).Merge();
        ws.Range(rowCount, ColAwg, rowCount, ColSymbol).Merge();
        ws.Cell(rowCount, ColStandbyDraw).SetValue(Num(standbyTotal, options.CurrentPrecision));
        ws.Range(rowCount, ColStandbyDraw, rowCount, ColStandbyTotal).Merge();
        ws.Cell(rowCount, ColAlarmDraw).SetValue(Num(alarmTotal, options.CurrentPrecision));
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        return rowCount + 1;
    }

    /// <summary>
    /// Writes one row per device group in full mode and returns the next free row. An empty circuit
    /// still takes one row so it keeps a line carrying its circuit label.
    /// </summary>
    private int AddFullCircuitRows(IXLWorksheet ws, int rowCount, BatteryCalcCircuit circuit, PanelSummaryFormattingOptions options)
    {
        if (circuit.IsEmpty)
        {
            return rowCount + 1;
        }

        var circuitStartRow = rowCount;

        foreach (var group in circuit.DeviceGroups)
        {
            ws.Cell(rowCount, ColQty).SetValue(group.Quantity.ToString());

            if (!options.SaveToFile)
            {
                // Symbol cells hold a "SYMBOL|" prefix plus the device ID. ApplyLegacyFormatting
                // leaves values with this prefix out of upper-casing.
                ws.Cell(rowCount, ColSymbol).SetValue("SYMBOL|" + group.DeviceId);
            }

            // Existing devices are marked with " (EX)". Child-circuit devices get an arrow prefix
            // and italics to set them apart from devices counted in the circuit totals.
            var devicePartNo = group.PartNo + (group.IsExisting ? " (EX)" : "");
            if (group.IsChildCircuitDevice)
            {
                ws.Cell(rowCount, ColPartNo).SetValue("→ " + devicePartNo);
                ws.Cell(rowCount, ColPartNo).Style.Font.Italic = true;
            }
            else
            {
                ws.Cell(rowCount, ColPartNo).SetValue(devicePartNo);
            }

            ws.Cell(rowCount, ColSetting).SetValue((group.CandelaString + " " + group.WattString).Trim());

            // A power-limited circuit has one fixed current pair. It is written only on the first
            // device row and merged down afterwards.
            if (circuit.UsePowerLimitedCurrent)
            {
                if (rowCount == circuitStartRow)
                {
                    ws.Cell(rowCount, ColStandbyDraw).SetValue(Num(circuit.PowerLimitedStandbyCurrent ?? 0, options.CurrentPrecision));
                    ws.Cell(rowCount, ColStandbyTotal).SetValue("= " + Num(circuit.PowerLimitedStandbyCurrent ?? 0, options.CurrentPrecision));
                    ws.Cell(rowCount, ColAlarmDraw).SetValue(Num(circuit.CurrentLimit ?? 0, options.CurrentPrecision));
                    ws.Cell(rowCount, ColAlarmTotal).SetValue("= " + Num(circuit.CurrentLimit ?? 0, options.CurrentPrecision));
                }
            }
            else
            {
                // Per-group draw and total. Child devices are shown here, in italics, even though
                // GetCircuitTotals leaves them out.
                ws.Cell(rowCount, ColStandbyDraw).SetValue($"{group.Quantity} x {Num(group.StandbyCurrent, options.CurrentPrecision)}");
                ws.Cell(rowCount, ColStandbyTotal).SetValue("= " + Num(group.Quantity * group.StandbyCurrent, options.CurrentPrecision));
                ws.Cell(rowCount, ColAlarmDraw).SetValue($"{group.Quantity} x {Num(group.AlarmCurrent, options.CurrentPrecision)}");
                ws.Cell(rowCount, ColAlarmTotal).SetValue("= " + Num(group.Quantity * group.AlarmCurrent, options.CurrentPrecision));

                if (group.IsChildCircuitDevice)
                {
                    ws.Cell(rowCount, ColStandbyDraw).Style.Font.Italic = true;
                    ws.Cell(rowCount, ColStandbyTotal).Style.Font.Italic = true;
                    ws.Cell(rowCount, ColAlarmDraw).Style.Font.Italic = true;
                    ws.Cell(rowCount, ColAlarmTotal).Style.Font.Italic = true;
                }
            }

            rowCount++;
        }

        // The power-limited current cells are merged vertically only when there were two or more
        // device rows.
        if (circuit.UsePowerLimitedCurrent && rowCount - circuitStartRow > 1)
        {
            for (var col = ColStandbyDraw; col <= ColAlarmTotal; col++)
            {
                ws.Range(circuitStartRow, col, rowCount - 1, col).Merge();
            }
        }

        return rowCount;
    }

    /// <summary>
    /// Fills the first row of a circuit with its label and per-circuit calculations. A null detail
    /// or an empty circuit leaves everything but the label unset.
    /// </summary>
    private void WriteCircuitLevelCells(IXLWorksheet ws, int row, BatteryCalcCircuit circuit, PanelSummaryCircuitDetail? detail, PanelSummaryFormattingOptions options)
    {
        var circuitLabel = (string.IsNullOrEmpty(circuit.NodeName) ? "" : circuit.NodeName + options.Delimiter) + circuit.CircuitName;
        ws.Cell(row, ColCircuit).SetValue(circuitLabel);

        if (detail is null || circuit.IsEmpty)
        {
            return;
        }

        var calc = detail.Calculations;
        var dbCalc = detail.DecibelCalculations;
        ws.Cell(row, ColAwg).SetValue(detail.Cable?.AWG?.ToString() ?? "");
        ws.Cell(row, ColLength).SetValue(Num(calc.TotalLength, options.LengthPrecision) + (options.Units == UnitMetric ? "m" : "'"));

        // Resistance stays 0 when there is no cable or no positive value. Dividing by 1000 gives
        // the per-foot value the header names. Metric multiplies by 3.28084 feet per metre, so 2.5
        // becomes 0.0025 Ω/ft and then about 0.0082 Ω/m.
        var resistance = 0d;
        if (detail.Cable?.ResistanceMft > 0)
        {
            resistance = (double)detail.Cable.ResistanceMft.Value / 1000d;
            if (options.Units == UnitMetric)
            {
                resistance *= 3.28084;
            }
        }

        ws.Cell(row, ColResistance).SetValue(Num(resistance, options.CurrentPrecision));

        // Voltage-drop cells are written as a single space unless the detail asks for them and the
        // start voltage is positive.
        var includeVoltageDrop = detail.IncludeVoltageDrop && calc.StartVoltage > 0;
        ws.Cell(row, ColStartVoltage).SetValue(includeVoltageDrop ? Num(calc.StartVoltage, options.VoltagePrecision) + "v" : " ");
        ws.Cell(row, ColEolVoltage).SetValue(includeVoltageDrop ? Num(calc.MinVoltage, options.VoltagePrecision) + "v" : " ");
        ws.Cell(row, ColVoltageDrop).SetValue(includeVoltageDrop ? Num(calc.TotalVoltageDrop, options.VoltagePrecision) + "v" : " ");
        ws.Cell(row, ColTotalWatts).SetValue(detail.IncludeDecibelLoss ? Num(dbCalc.TotalCircuitWatts, options.WattsPrecision) + "w" : " ");

        // Power loss is 1 − min/start. For example, start 25 V and end 20 V gives 0.2, formatted
        // with "P" as a percentage. Requiring a positive start voltage keeps the division defined.
        var includePower = detail.IncludeDecibelLoss && dbCalc.StartVoltage > 0;
        ws.Cell(row, ColPowerStartVoltage).SetValue(includePower ? Num(dbCalc.StartVoltage, options.VoltagePrecision) + "v" : " ");
        ws.Cell(row, ColPowerEolVoltage).SetValue(includePower ? Num(dbCalc.MinVoltage, options.VoltagePrecision) + "v" : " ");
        ws.Cell(row, ColPowerLossPercent).SetValue(includePower
            ? (1 - (dbCalc.MinVoltage / dbCalc.StartVoltage)).ToString("P")
            : " ");
        // dB loss is 20·log10(min/start). It is null when the start voltage is zero or the end
        // voltage is not positive, since the log is undefined there. With 20 V of 25 V it is about
        // −1.94 dB.
        double? dbLoss = dbCalc.StartVoltage == 0 || dbCalc.MinVoltage <= 0
            ? null
            : 20 * Math.Log10(dbCalc.MinVoltage / dbCalc.StartVoltage);
        ws.Cell(row, ColDbLoss).SetValue(includePower && dbLoss is not null
            ? Num(dbLoss.Value, options.CurrentPrecision) + "dB"
            : " ");
    }

    /// <summary>
    /// Used-capacity text. A unit is shown only when it is enabled and non-zero, and a null watts
    /// value counts as zero.
    /// </summary>
    private static string GetCapacityValue(decimal? watts, double amps, bool showWatts, bool showAmps)
    {
        var wattString = showWatts && watts.GetValueOrDefault() != 0 ? watts.GetValueOrDefault().ToString("####.####") + "w" : "";
        var ampString = showAmps && amps != 0 ? amps.ToString("####.####") + "a" : "";
        return wattString + " " + ampString.Trim();
    }

    /// <summary>
    /// Writes the battery calculation rows and one merged result cell on the right, then returns
    /// the next free row.
    /// </summary>
    private int AddBatteryCalcSection(IXLWorksheet ws, int rowCount, BatteryCalcRow battery, PanelSummaryFormattingOptions options)
    {
        // Amp-hours: standby A × options.AmpHours, plus alarm A × minutes/60, then × derating ×
        // spare multiplier. For example, 0.5 A × 24 = 12 AH and 2 A × 5/60 ≈ 0.167 AH give a
        // subtotal of about 12.167 AH, and a derating of 1.2 gives about 14.6 AH before the spare
        // multiplier.
        var standby = (double)battery.TotalStandbyCurrent;
        var alarm = (double)battery.TotalAlarmCurrent;
        var standbyAh = standby * options.AmpHours;
        var alarmAh = alarm * (options.BatteryCalcAlarmMinutes / 60d);
        var loadAh = standbyAh + alarmAh;
        var reqAh = loadAh * options.DeratingFactor * BatterySpareCapacity.Multiplier(options.SpareCapacityPercent);

        // The result cell is anchored at this row and merged down to the last row of the section.
        var firstReqRow = rowCount;
        ws.Cell(rowCount, ColStandbyDraw).SetValue($"REQUIRED STANDBY TIME = {Num(options.AmpHours, options.VoltagePrecision)} HOURS");
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 9, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColStandbyDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;
        ws.Cell(rowCount, ColStandbyDraw).SetValue($"REQUIRED ALARM TIME = {options.BatteryCalcAlarmMinutes} MINUTES");
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, 9, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColStandbyDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        ws.Cell(rowCount, ColPartNo).SetValue("SECONDARY STANDBY LOAD");
        ws.Cell(rowCount, ColStandbyDraw).SetValue(Num(standby, options.CurrentPrecision));
        ws.Cell(rowCount, ColStandbyTotal).SetValue("x " + Num(options.AmpHours, options.VoltagePrecision));
        ws.Cell(rowCount, ColAlarmDraw).SetValue("= " + Num(standbyAh, options.VoltagePrecision) + " AH");
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, ColPartNo, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        ws.Cell(rowCount, ColPartNo).SetValue("SECONDARY ALARM LOAD");
        ws.Cell(rowCount, ColStandbyDraw).SetValue(Num(alarm, options.CurrentPrecision));
        ws.Cell(rowCount, ColStandbyTotal).SetValue("x " + (options.BatteryCalcAlarmMinutes / 60d).ToString("0.####"));
        ws.Cell(rowCount, ColAlarmDraw).SetValue("= " + Num(alarmAh, options.VoltagePrecision) + " AH");
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, ColPartNo, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        ws.Cell(rowCount, ColPartNo).SetValue("STANDBY AND ALARM LOAD SUBTOTAL");
        ws.Cell(rowCount, ColAlarmDraw).SetValue(Num(loadAh, options.VoltagePrecision) + " AH");
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, ColPartNo, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        ws.Cell(rowCount, ColPartNo).SetValue("DERATING FACTOR");
        ws.Cell(rowCount, ColAlarmDraw).SetValue("x " + Num(options.DeratingFactor, options.VoltagePrecision));
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, ColPartNo, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        // The spare capacity row is shown only when BatterySpareCapacity reports it as applied.
        // reqAh always includes the multiplier.
        if (BatterySpareCapacity.IsApplied(options.SpareCapacityPercent))
        {
            ws.Cell(rowCount, ColPartNo).SetValue("SPARE CAPACITY (" + Num(options.SpareCapacityPercent, options.VoltagePrecision) + "%)");
            ws.Cell(rowCount, ColAlarmDraw).SetValue("x " + Num(BatterySpareCapacity.Multiplier(options.SpareCapacityPercent), options.VoltagePrecision));
            ws.Range(rowCount, 1, rowCount, 8).Merge();
            ws.Range(rowCount, ColPartNo, rowCount, ColResistance).Merge();
            ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
            rowCount++;
        }

        // This separator stops at the alarm total column so it does not cut through the merged
        // result cell on the right.
        rowCount = AddSeparatorRow(ws, rowCount, ColAlarmTotal);

        ws.Cell(rowCount, ColPartNo).SetValue("SECONDARY LOAD REQUIREMENTS (AMP HOURS)");
        ws.Cell(rowCount, ColAlarmDraw).SetValue(Num(reqAh, options.VoltagePrecision) + " AH");
        ws.Range(rowCount, 1, rowCount, 8).Merge();
        ws.Range(rowCount, ColPartNo, rowCount, ColResistance).Merge();
        ws.Range(rowCount, ColAlarmDraw, rowCount, ColAlarmTotal).Merge();
        rowCount++;

        var batteryResultCell = ws.Cell(firstReqRow, ColStartVoltage);
        // Battery quantity defaults to 2 when unset. If there is no recommended size and capacity
        // is not exceeded, the result cell stays blank but is still merged.
        if (battery.RecommendedBatterySize is { } batSize)
        {
            var qty = battery.BatteryQuantity ?? 2;
            batteryResultCell.SetValue($"\\H2.5x;PROVIDE ({qty}) 12V {batSize}AH BATTERIES @ 24VDC");
        }
        else if (battery.ExceedsChargingCapacity)
        {
            batteryResultCell.SetValue("\\H2.5x;*PANEL BATTERY REQUIRMENT EXCEEDS AVAILABLE BATTERY SIZES");
            batteryResultCell.Style = CreateBadStyle();
        }

        ws.Range(firstReqRow, ColStartVoltage, rowCount - 1, LastCol).Merge();
        return rowCount;
    }

    /// <summary>
    /// Applies sheet-wide alignment, optional upper-casing, column widths, row heights, wrapping
    /// and borders. It can delete the card columns at the end.
    /// </summary>
    private void ApplyLegacyFormatting(IXLWorksheet ws, PanelSummaryFormattingOptions options)
    {
        ws.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        if (options.AllCaps)
        {
            foreach (var row in ws.RowsUsed(XLCellsUsedOptions.AllContents))
            {
                foreach (var cell in row.Cells())
                {
                    var value = cell.Value.ToString();
                    // Values starting with a backslash (the band headings) or with "SYMBOL|" are
                    // left unchanged by upper-casing.
                    if (!string.IsNullOrEmpty(value) && !value.StartsWith(@"\", StringComparison.Ordinal) && !value.StartsWith("SYMBOL|", StringComparison.Ordinal))
                    {
                        cell.Value = value.ToUpper();
                    }
                }
            }
        }

        // Every column gets width 10, then the source, circuit, part number and setting columns
        // are widened.
        for (var col = 1; col <= LastCol; col++)
        {
            ws.Column(col).Width = 10;
        }

        ws.Column(ColSource).Width = 12;
        ws.Column(ColCircuit).Width = 12;
        ws.Column(ColPartNo).Width = 12;
        ws.Column(ColSetting).Width = 14;

        // Each used row is fitted to its content and then has its height cleared.
        foreach (var row in ws.RowsUsed(XLCellsUsedOptions.AllContents))
        {
            row.AdjustToContents();
            row.ClearHeight();
        }

        ws.Columns().Style.Alignment.WrapText = true;

        // Each cell gets a thin outline, and the whole used range gets a medium outline on top of
        // that.
        foreach (var cell in ws.RangeUsed().Cells())
        {
            cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        }

        ws.RangeUsed().Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);

        // Deletion comes last because every earlier step addresses columns by the fixed constants.
        // Removing columns 2–4 shifts all later columns left.
        if (!options.IncludeCardTotals)
        {
            ws.Columns(ColMaxCapacity, ColAvailableCapacity).Delete();
        }
    }
}

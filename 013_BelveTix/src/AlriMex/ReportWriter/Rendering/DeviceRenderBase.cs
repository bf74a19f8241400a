/*
 * Renders a device list worksheet from a payload of device rows, assembly component rows and
 * formatting options. Render hands off to a fixed sequence: page setup, optional project line,
 * title, column headers, device rows, optional trailing components section, sheet-wide formatting,
 * then symbol pictures. While rows are written, symbol pictures are queued in an instance list.
 * They are placed only after formatting, because their offsets depend on the final column widths
 * and row heights. ForVariant picks the concrete renderer for a report variant. Sheet names are
 * sanitized, shortened and numbered until unique.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using BelveTix.Data.Utils;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;

namespace AlriMex.ReportWriter.Rendering;

/// <summary>
/// Base renderer for device-list worksheets (legend and bill of material).
/// </summary>
internal abstract class DeviceRenderBase
{
    /// <summary>
    /// Each symbol picture is a square this many pixels wide; the same value is used for its size
    /// and its centering offsets.
    /// </summary>
    internal const int SymbolPx = 44;

    /// <summary>
    /// Holds the sheet row, the column and the image bytes for each queued symbol. AddDataRow fills
    /// it and PlaceSymbolPictures empties it.
    /// </summary>
    private readonly List<(int devRow, int column, byte[] png)> _symbols = new();

    /// <summary>
    /// Maps the two known variants to their renderers; any other value throws
    /// NotSupportedException.
    /// </summary>
    public static DeviceRenderBase ForVariant(DeviceReportVariant variant) => variant switch
    {
        DeviceReportVariant.DeviceLegend => new DeviceLegendRenderer(),
        DeviceReportVariant.BillOfMaterial => new BillOfMaterialRenderer(),
        _ => throw new NotSupportedException($"Unsupported device report variant: {variant}"),
    };

    public IXLWorksheet Render(IXLWorkbook workbook, DeviceReportRenderPayload payload)
        => GenerateWorksheetFromData(workbook, payload.Devices, payload.AssemblyComponents, payload.AssemblyComponentsByDeviceId, payload.Options, payload.WorksheetBaseName);

    protected virtual IXLWorksheet GenerateWorksheetFromData(IXLWorkbook workbook, List<DeviceReportRow> devicesData, List<DeviceReportRow> assemblyComponentsData, Dictionary<string, List<DeviceReportRow>> assemblyComponentsByDeviceId, DeviceReportFormattingOptions options, string worksheetBaseName)
    {
        // The check runs before the sheet is added, so a report with no columns leaves the
        // workbook unchanged.
        if (options.ReportColumns.Count == 0)
        {
            throw new InvalidOperationException($"The {worksheetBaseName} report has no columns. Choose its columns in the report window.");
        }

        string worksheetName = GenerateUniqueWorksheetName(workbook, worksheetBaseName);
        IXLWorksheet ws = workbook.AddWorksheet(worksheetName);

        ConfigurePageSetup(ws, options.ReportColumns.Count);

        int rowIndex = 1;

        // Project header row, when present and requested.
        if (options.IncludeProjectHeader && !string.IsNullOrEmpty(options.ProjectName))
        {
            // The project line is written only when it is requested and the name is non-empty;
            // otherwise the title moves up to row 1.
            AddProjectHeader(ws, rowIndex, options.ProjectName!, options.ReportColumns.Count, options.AllCaps);
            rowIndex++;
        }

        // The title is always upper case, whatever AllCaps says.
        AddTitle(ws, rowIndex, options.ReportColumns.Count, worksheetBaseName.ToUpper());
        rowIndex++;

        AddColumnHeaders(ws, rowIndex, options.ReportColumns, options.AllCaps);
        rowIndex++;

        // Returns the next free row, so the trailing components section starts directly below the
        // last written row.
        rowIndex = AddDeviceRows(ws, rowIndex, devicesData, options, assemblyComponentsByDeviceId);

        // When components are not placed last, AddDeviceRows has already written them under their
        // devices, so this section is skipped.
        if (options.IncludeAssemblyComponents && options.PlaceAssemblyComponentsLast && assemblyComponentsData != null && assemblyComponentsData.Count > 0)
        {
            AddAssemblyComponentsSection(ws, rowIndex, assemblyComponentsData, options);
        }

        ApplyGlobalFormatting(ws, options.ReportColumns);
        // Runs after ApplyGlobalFormatting so the row heights and column widths used for centering
        // are final.
        PlaceSymbolPictures(ws);

        return ws;
    }

    protected virtual void ConfigurePageSetup(IXLWorksheet ws, int columnCount)
    {
        ws.PageSetup.PagesWide = 1;
        ws.PageSetup.SetShowGridlines(true);
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        ws.PageSetup.PaperSize = XLPaperSize.LetterPaper;
        ws.PageSetup.Margins.Bottom = 0.75;
        ws.PageSetup.Margins.Left = 0.25;
        ws.PageSetup.Margins.Top = 0.75;
        ws.PageSetup.Margins.Right = 0.25;
    }

    protected virtual void AddProjectHeader(IXLWorksheet ws, int rowIndex, string projectName, int columnCount, bool allCaps)
    {
        ws.Range(rowIndex, 1, rowIndex, columnCount).Merge();
        ws.Cell(rowIndex, 1).Style.Font.Italic = true;
        ws.Cell(rowIndex, 1).Style.Font.FontSize = 11;
        // For example, the name "Main St" gives "PROJECT: MAIN ST" with AllCaps and "Project: Main
        // St" without.
        string headerText = allCaps ? "Project: ".ToUpper() + projectName.ToUpper() : "Project: " + projectName;
        ws.Cell(rowIndex, 1).SetValue(headerText);
    }

    protected void AddTitle(IXLWorksheet ws, int rowIndex, int columnCount, string title)
    {
        ws.Range(rowIndex, 1, rowIndex, columnCount).Merge();
        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).Style.Font.FontSize = 14;
        ws.Cell(rowIndex, 1).SetValue(title);
    }

    protected virtual void AddColumnHeaders(IXLWorksheet ws, int rowIndex, List<ReportColumn> columns, bool allCaps)
    {
        int colIndex = 1;
        foreach (var col in columns)
        {
            string headerName = allCaps ? col.ColumnName.ToUpper() : col.ColumnName;
            ws.Cell(rowIndex, colIndex).SetValue(headerName);
            colIndex++;
        }

        // Bolds exactly as many cells as there are columns, starting at column 1.
        ws.Range(rowIndex, 1, rowIndex, columns.Count).Style.Font.Bold = true;
    }

    protected virtual int AddDeviceRows(IXLWorksheet ws, int rowIndex, List<DeviceReportRow> devicesData, DeviceReportFormattingOptions options, Dictionary<string, List<DeviceReportRow>> assemblyComponentsByDeviceId)
    {
        // rowIndex moves on only after AddDataRow returns, so a row that throws takes no row slot
        // and is silently dropped.
        foreach (var rowData in devicesData)
        {
            try
            {
                AddDataRow(ws, rowIndex, rowData, options);
                rowIndex++;

                // Add this device's assembly components right below it if requested
                if (options.IncludeAssemblyComponents && !options.PlaceAssemblyComponentsLast)
                {
                    // Components are looked up by the device ID's string form, which must match
                    // the dictionary keys.
                    string deviceId = rowData.DeviceId.ToString();
                    if (!string.IsNullOrEmpty(deviceId) && assemblyComponentsByDeviceId.TryGetValue(deviceId, out var componentsForDevice))
                    {
                        foreach (var componentData in componentsForDevice)
                        {
                            try
                            {
                                AddDataRow(ws, rowIndex, componentData, options, isAssembly: true);
                                rowIndex++;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        return rowIndex;
    }

    protected virtual void AddAssemblyComponentsSection(IXLWorksheet ws, int rowIndex, List<DeviceReportRow> assemblyComponentsData, DeviceReportFormattingOptions options)
    {
        ws.Range(rowIndex, 1, rowIndex, options.ReportColumns.Count).Merge();
        ws.Cell(rowIndex, 1).Style.Font.Bold = true;
        ws.Cell(rowIndex, 1).Style.Font.FontSize = 14;
        ws.Cell(rowIndex, 1).SetValue("ADDITIONAL ASSEMBLY COMPONENTS AND HARDWARE");
        rowIndex++;

        foreach (var componentData in assemblyComponentsData)
        {
            try
            {
                AddDataRow(ws, rowIndex, componentData, options, isAssembly: true);
                rowIndex++;
            }
            catch { }
        }
    }

    protected virtual void AddDataRow(IXLWorksheet ws, int rowIndex, DeviceReportRow dataRow, DeviceReportFormattingOptions options, bool isAssembly = false)
    {
        int colIndex = 1;
        foreach (var col in options.ReportColumns)
        {
            // Columns named "hidden…" in any case still use up a column position, so later values
            // stay under their headers; their cells are left unwritten.
            if (col.ColumnName.StartsWith("hidden", StringComparison.OrdinalIgnoreCase))
            {
                colIndex++;
                continue;
            }

            // A missing or null value becomes an empty string, which skips every text transform
            // below.
            string rawValue = dataRow.GetColumnValue(col.ColumnName)?.ToString() ?? string.Empty;
            string stringValue = rawValue;

            // The image lookup uses the raw value before any upper-casing, so keys must match the
            // data exactly.
            if (col.ColumnName == "Symbol" && !string.IsNullOrEmpty(stringValue))
            {
                // Queue the symbol picture; it is placed once the sheet is formatted.
                if (!isAssembly
                    && options.SymbolImages != null
                    && options.SymbolImages.TryGetValue(stringValue, out var symbolBytes))
                {
                    _symbols.Add((rowIndex, colIndex, symbolBytes));
                }

                // A symbol "ABC" is written as "SYMBOL|ABC", which AllCaps below upper-cases as a
                // whole.
                stringValue = $"SYMBOL|{stringValue}";
                if (isAssembly)
                {
                    // Assembly components show no symbol.
                    stringValue = string.Empty;
                }
            }

            if (options.AllCaps && !string.IsNullOrEmpty(stringValue))
            {
                stringValue = stringValue.ToUpper();
            }

            // Shortening runs after upper-casing, so it receives the already capitalized text.
            if (options.UseShortDescription && col.ColumnName == "Description" && !string.IsNullOrEmpty(stringValue))
            {
                stringValue = StringUtils.ShortenDescription(stringValue);
            }

            // Every value is stored as text, including numbers and booleans; ApplyGlobalFormatting
            // later turns boolean text into check marks.
            ClosedXML.Excel.XLCellValue value = stringValue;
            ws.Cell(rowIndex, colIndex).SetValue(value);
            colIndex++;
        }
    }

    // Pictures embed after all rows/text so they can float over the symbol cell; rows are raised to fit and the
    // symbol is centered in the cell. Every step is best-effort — a picture failure leaves the text row intact.
    private void PlaceSymbolPictures(IXLWorksheet ws)
    {
        foreach (var (devRow, column, png) in _symbols)
        {
            try
            {
                var rowObj = ws.Row(devRow);
                if (rowObj.Height < 39.0)
                {
                    rowObj.Height = 39.0;
                }

                var columnObj = ws.Column(column);
                // Converts the column width to pixels and the row height from points to pixels. A
                // width of 20 gives 145 px, and the minimum height of 39 points gives 52 px.
                int colPx = (int)((columnObj.Width * 7.0) + 5.0);
                int rowPx = (int)(rowObj.Height / 0.75);

                var picture = ws.AddPicture(new MemoryStream(png));
                picture.WithPlacement(XLPicturePlacement.Move);
                picture.WithSize(SymbolPx, SymbolPx);
                // Centers the 44 px picture in the cell. With 145×52 px that gives offsets 50 and
                // 4. When the cell is smaller than the picture, Math.Max keeps each offset at 1.
                picture.MoveTo(ws.Cell(devRow, column), Math.Max(1, (colPx - SymbolPx) / 2), Math.Max(1, (rowPx - SymbolPx) / 2));
            }
            catch { }
        }

        // Emptying the queue keeps a reused renderer from placing these pictures again on a later
        // sheet.
        _symbols.Clear();
    }

    protected virtual void ApplyGlobalFormatting(IXLWorksheet ws, List<ReportColumn> columns)
    {
        // Whole-sheet alignment.
        ws.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

        foreach (var row in ws.RowsUsed())
        {
            foreach (var cell in row.Cells())
            {
                // bool.TryParse ignores case, so "True", "TRUE" and "false" all match. True
                // becomes "X" and false becomes an empty cell.
                if (bool.TryParse(cell.Value.ToString(), out bool isChecked))
                {
                    cell.Value = isChecked ? "X" : "";
                }
            }
        }

        int colIndex = 1;
        foreach (var col in columns)
        {
            // Widths follow the column list by position, including hidden columns.
            ws.Column(colIndex).Width = col.ColumnWidth;
            colIndex++;
        }

        ws.Columns().Style.Alignment.WrapText = true;
        foreach (var row in ws.Rows())
        {
            row.AdjustToContents();
            row.ClearHeight();
        }

        // Thin outlines per cell come first; the medium outline around the used range is applied
        // last so its outer edges win.
        foreach (var cell in ws.RangeUsed().Cells())
        {
            cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        }

        ws.RangeUsed().Style.Border.SetOutsideBorder(XLBorderStyleValues.Medium);
    }

    protected virtual string GenerateUniqueWorksheetName(IXLWorkbook workbook, string baseName)
    {
        // Replaces the characters / ? * : and the comma with underscores.
        string sanitizedBase = Regex.Replace(baseName, "([\\/?*:,])", "_", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
        // Cutting the name to 24 characters leaves room for a suffix such as " (12)" within
        // Excel's 31-character sheet-name limit.
        sanitizedBase = sanitizedBase.Length > 24 ? sanitizedBase[..24] : sanitizedBase;

        string candidateName = sanitizedBase;
        int suffix = 1;
        // If "Legend" is taken, the name becomes "Legend (1)". If that is taken too, the text
        // inside the parentheses is swapped for "2". A base name that already has parentheses has
        // their contents replaced instead of gaining a suffix.
        while (workbook.Worksheets.TryGetWorksheet(candidateName, out _))
        {
            if (Regex.IsMatch(candidateName, "(?<=\\().*(?=\\))"))
            {
                candidateName = Regex.Replace(candidateName, "(?<=\\().*(?=\\))", suffix.ToString());
            }
            else
            {
                candidateName += $" ({suffix})";
            }
            suffix++;
        }

        return candidateName;
    }
}

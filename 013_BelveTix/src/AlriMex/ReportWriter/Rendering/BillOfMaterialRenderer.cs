using ClosedXML.Excel;
using BelveTix.Data.Utils;
using BelveTix.Reports.Device.Models;

namespace AlriMex.ReportWriter.Rendering;

internal sealed class BillOfMaterialRenderer : DeviceRenderBase
{
    /// <summary>
    /// Writes one cell per visible report column, left to right from column 1. Columns whose name
    /// starts with "hidden" (any case) are left empty but keep their sheet column, so later values
    /// stay under their own headers.
    /// </summary>
    protected override void AddDataRow(
        IXLWorksheet ws,
        int rowIndex,
        DeviceReportRow dataRow,
        DeviceReportFormattingOptions options,
        bool isAssembly = false)
    {
        var column = 1;

        foreach (var deviceColumn in options.ReportColumns)
        {
            if (deviceColumn.ColumnName.StartsWith(
                    "hidden",
                    StringComparison.OrdinalIgnoreCase))
            {
                column++;
                continue;
            }

            var cellValue =
                dataRow.GetColumnValue(deviceColumn.ColumnName)?.ToString()
                ?? string.Empty;

            // Assembly rows never show a symbol, even when the data row has one.
            if (deviceColumn.ColumnName == "Symbol" && isAssembly)
            {
                cellValue = string.Empty;
            }

            if (options.AllCaps && !string.IsNullOrEmpty(cellValue))
            {
                cellValue = cellValue.ToUpper();
            }

            // Runs after capitalisation, so shortening receives the upper-cased text when AllCaps
            // is set.
            if (options.UseShortDescription
                && deviceColumn.ColumnName == "Description"
                && !string.IsNullOrEmpty(cellValue))
            {
                cellValue = StringUtils.ShortenDescription(cellValue);
            }

            ws.Cell(rowIndex, column).SetValue(cellValue);
            column++;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlriMex.ReportContract.Protocol;
using AlriMex.ReportContract.Sheets;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.GenericSheet;
using BelveTix.Reports.OutOfProcess;

/// <summary>
/// Has no state; constructing it does nothing.
/// </summary>
internal sealed class SheetReports
{
    public SheetReports()
    {
    }

    /// <summary>
    /// Writes rendered report worksheets (their sheets as the report writer returned them) to one
    /// workbook: with <paramref name="askForPath"/> where the user saves it, else in the temp
    /// folder; with <paramref name="open"/> the workbook is then opened. Returns the path, or null
    /// when nothing was written.
    /// </summary>
    internal static string GenerateExcelReportFile(List<ReportWorksheet> worksheets, bool askForPath, bool open)
    {
        List<ReportSheet> sheets = (worksheets ?? new List<ReportWorksheet>()).Where(w => w.Sheet != null).Select(w => w.Sheet).ToList();
        if (sheets.Count == 0)
            return null;
        string name = string.Join("_", (sheets[0].Name ?? "Report").Split(Path.GetInvalidFileNameChars()));
        string path = Path.Combine(Path.GetTempPath(), name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
        if (askForPath)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { DefaultExt = ".xlsx", Filter = "Excel Workbook | *.xlsx", AddExtension = true, FileName = Path.GetFileName(path) };
            if (dialog.ShowDialog() != true)
                return null;
            path = dialog.FileName;
        }
        var payload = new GenericSheetRenderPayload { Items = sheets.Select(ToItem).ToList() };
        ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.GenericSheet, payload, path,
            ReportWriterDispatch.MultiSheetSaveOptions, new List<ReportWorksheet>(worksheets), CancellationToken.None);
        if (open)
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return path;
    }

    /// <summary>A rendered sheet as a generic sheet: its cells' values, formulas, fonts and merges.</summary>
    internal static GenericSheetItem ToItem(ReportSheet sheet)
    {
        var item = new GenericSheetItem { WorksheetName = sheet.Name, ApplyStandardTail = false, ApplyPageSetup = false };
        foreach (ReportCell cell in sheet.Cells)
        {
            GenericCell target = cell.HasFormula && cell.FormulaA1 != null
                ? item.FormulaCell(cell.RowNumber, cell.ColumnNumber, cell.FormulaA1)
                : cell.NumericValue.HasValue
                    ? item.NumericCell(cell.RowNumber, cell.ColumnNumber, cell.NumericValue.Value)
                    : item.Cell(cell.RowNumber, cell.ColumnNumber, cell.RawValue);
            target.Bold = cell.Bold;
            target.Italic = cell.Italic;
            if (cell.Merge != null && cell.Merge.FirstRow == cell.RowNumber && cell.Merge.FirstColumn == cell.ColumnNumber)
                item.Merge(cell.Merge.FirstRow, cell.Merge.FirstColumn, cell.Merge.LastRow, cell.Merge.LastColumn);
        }
        foreach (ReportColumnWidth width in sheet.ColumnWidths)
            item.ColumnWidth(width.ColumnNumber, width.Width);
        return item;
    }
}

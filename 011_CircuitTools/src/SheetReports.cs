using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using AlriMex.ReportContract.Protocol;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Interfaces;
using AlriMex.ReportContract.Sheets;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.GenericSheet;
using BelveTix.Reports.OutOfProcess;
using jalnenex.workingdb;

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

    /// <summary>
    /// Puts a rendered report into the drawing as a table at the position of the block its
    /// worksheet names (the title block it was made for; the origin when there is none), cell for
    /// cell, a "FIELD|Name" value as a field of the drawing's custom property Name, and records the
    /// table as the drawing's title block. Returns the table's id; ObjectId.Null when the report has
    /// no sheet.
    /// </summary>
    internal static ObjectId InsertReportInAutocadFile(ReportWorksheet report, Document document)
    {
        ReportSheet sheet = report?.Sheet;
        if (sheet == null || document == null)
            return ObjectId.Null;
        Database database = document.Database;
        using (document.LockDocument())
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            Table table = CreateTable(sheet, BlockPosition(database, transaction, report.EntityHandle) ?? Point3d.Origin);
            var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
            ObjectId tableId = space.AppendEntity(table);
            transaction.AddNewlyCreatedDBObject(table, true);
            ServiceLocator.GetRequiredService<ITitleBlockService>().SetDrawingTitleBlockInfo(database, transaction, tableId);
            transaction.Commit();
            return tableId;
        }
    }

    /// <summary>The position of the live block reference with that handle; null when there is none.</summary>
    private static Point3d? BlockPosition(Database database, Transaction transaction, string handle)
    {
        if (long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long value)
            && database.TryGetObjectId(new Handle(value), out ObjectId blockId) && !blockId.IsErased
            && transaction.GetObject(blockId, OpenMode.ForRead) is BlockReference block)
            return block.Position;
        return null;
    }

    /// <summary>A rendered sheet as a table hanging from the position: its cells' texts and column widths.</summary>
    private static Table CreateTable(ReportSheet sheet, Point3d position)
    {
        int rows = Math.Max(1, sheet.Cells.Select(c => c.RowNumber).DefaultIfEmpty(1).Max());
        int columns = Math.Max(1, sheet.Cells.Select(c => c.ColumnNumber).DefaultIfEmpty(1).Max());
        var table = new Table { Position = position };
        table.SetSize(rows, columns);
        foreach (ReportColumnWidth width in sheet.ColumnWidths.Where(w => w.ColumnNumber >= 1 && w.ColumnNumber <= columns))
            table.Columns[width.ColumnNumber - 1].Width = width.Width;
        foreach (ReportCell cell in sheet.Cells.Where(c => c.RowNumber >= 1 && c.ColumnNumber >= 1))
            table.Cells[cell.RowNumber - 1, cell.ColumnNumber - 1].TextString = CellText(cell.RawValue);
        return table;
    }

    /// <summary>
    /// Writes the rendered worksheets into the active drawing (see the overload) with the project's
    /// working database. Returns the tables' ids.
    /// </summary>
    internal static List<ObjectId> WriteReportsToDrawing(List<ReportWorksheet> worksheets, bool atOwnBlock, bool replace)
    {
        Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        return WriteReportsToDrawing(document, db, worksheets, atOwnBlock, replace);
    }

    /// <summary>
    /// Puts each rendered worksheet into the drawing's model space as a table and records its report
    /// fingerprint on it (017's <see cref="IDrawingFingerprintService"/>), where the design
    /// assistant's report rules look for it. With <paramref name="atOwnBlock"/> a table stands at the
    /// block its worksheet names (the panel of a battery calculation or panel summary; the origin when
    /// there is none), else at a point the user picks (a cancelled pick writes nothing); tables at one
    /// point stack downward. With <paramref name="replace"/> the drawing's earlier tables of the same
    /// report (the same fingerprint report type) are erased. Returns the new tables' ids.
    /// </summary>
    internal static List<ObjectId> WriteReportsToDrawing(Document document, WorkingDbModel db, List<ReportWorksheet> worksheets, bool atOwnBlock, bool replace)
    {
        var tableIds = new List<ObjectId>();
        List<ReportWorksheet> rendered = (worksheets ?? new List<ReportWorksheet>()).Where(w => w.Sheet != null).ToList();
        if (document == null || rendered.Count == 0)
            return tableIds;
        Point3d picked = Point3d.Origin;
        if (!atOwnBlock)
        {
            PromptPointResult point = document.Editor.GetPoint(new PromptPointOptions("\nReport insertion point: "));
            if (point.Status != PromptStatus.OK)
                return tableIds;
            picked = point.Value;
        }
        var fingerprints = ServiceLocator.GetRequiredService<IDrawingFingerprintService>();
        Database database = document.Database;
        using (document.LockDocument())
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var nextTop = new Dictionary<Point3d, double>();
            var reportTypes = new HashSet<string>();
            foreach (ReportWorksheet worksheet in rendered)
            {
                Point3d anchor = atOwnBlock ? BlockPosition(database, transaction, worksheet.EntityHandle) ?? Point3d.Origin : picked;
                double top = nextTop.TryGetValue(anchor, out double y) ? y : anchor.Y;
                Table table = CreateTable(worksheet.Sheet, new Point3d(anchor.X, top, anchor.Z));
                nextTop[anchor] = top - table.Height - 1;
                tableIds.Add(modelSpace.AppendEntity(table));
                transaction.AddNewlyCreatedDBObject(table, true);
                fingerprints.SetReportFingerprint(table, db, transaction, worksheet);
                if (fingerprints.GetReportFingerprint(table)?.ReportType is string reportType)
                    reportTypes.Add(reportType);
            }
            if (replace)
                foreach (ObjectId id in modelSpace.Cast<ObjectId>().Except(tableIds).ToList())
                    if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Table old
                        && fingerprints.GetReportFingerprint(old)?.ReportType is string oldType && reportTypes.Contains(oldType))
                    {
                        old.UpgradeOpen();
                        old.Erase();
                    }
            transaction.Commit();
        }
        return tableIds;
    }

    /// <summary>A report value as table text: "FIELD|Name" (with "|UPPER": in capitals) becomes a custom-property field.</summary>
    internal static string CellText(string value)
    {
        Match field = Regex.Match(value ?? string.Empty, @"^FIELD\|([^|]+)(\|UPPER)?$");
        if (!field.Success)
            return value ?? string.Empty;
        return field.Groups[2].Success
            ? $"%<\\AcVar CustomDP.{field.Groups[1].Value} \\f \"%tc1\">%"
            : $"%<\\AcVar CustomDP.{field.Groups[1].Value}>%";
    }

    /// <summary>The panel report worksheets into the drawing: <see cref="WriteReportsToDrawing(List{ReportWorksheet}, bool, bool)"/>.</summary>
    internal static List<ObjectId> GenerateAndOpenReport(List<ReportWorksheet> worksheets, bool atOwnBlock, bool replace)
        => WriteReportsToDrawing(worksheets, atOwnBlock, replace);

    /// <summary>The circuit report worksheets into the drawing: <see cref="WriteReportsToDrawing(List{ReportWorksheet}, bool, bool)"/>.</summary>
    internal static List<ObjectId> ShowReports(List<ReportWorksheet> worksheets, bool atOwnBlock, bool replace)
        => WriteReportsToDrawing(worksheets, atOwnBlock, replace);

    /// <summary>The BOM worksheets into the drawing: <see cref="WriteReportsToDrawing(List{ReportWorksheet}, bool, bool)"/>.</summary>
    internal static List<ObjectId> OpenBomReportWindow(List<ReportWorksheet> worksheets, bool atOwnBlock, bool replace)
        => WriteReportsToDrawing(worksheets, atOwnBlock, replace);

    /// <summary>The report worksheets into the drawing: <see cref="WriteReportsToDrawing(List{ReportWorksheet}, bool, bool)"/>.</summary>
    internal static List<ObjectId> generateReports(List<ReportWorksheet> worksheets, bool atOwnBlock, bool replace)
        => WriteReportsToDrawing(worksheets, atOwnBlock, replace);
}

/*
 * Writes the project's text properties and the placed devices to Excel workbooks, and reads an
 * edited device workbook back into the working database. The parameterless entry points open and
 * dispose their own context and pass it to the overloads that take one. DeviceDataRows builds the
 * device rows with DeviceDataColumns as their header, and the import matches each row to its
 * entity by drawing id and handle. Only label, group, elevation and the two flags are written
 * back; part number and description are exported for reading only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AlriMex.Infrastructure.Database;
using ClosedXML.Excel;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The project and device data exports: the project's properties, and every placed device of the
/// project with the values the import (<see cref="OptimiseSheetInfo"/>) writes back.
/// </summary>
internal sealed partial class CircuitReportBuilder
{
    /// <summary>The device sheet's columns; the import reads them back by these names.</summary>
    internal static readonly string[] DeviceDataColumns = { "DrawingId", "EntityHandle", "PartNo", "Description", "Label", "Group", "Elevation", "IsExisting", "ExcludeFromBOM" };

    /// <summary>The project's text properties, one row each (property, value), in a workbook at <paramref name="path"/>.</summary>
    internal static void ExportProjectDataTo(string path)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        ExportProjectDataTo(db, path);
    }

    internal static void ExportProjectDataTo(WorkingDbModel db, string path)
    {
        // With no project row, each property name is still listed, with an empty value.
        ProjectInfo project = db.ProjectInfos.AsNoTracking().FirstOrDefault();
        using var workbook = new XLWorkbook();
        IXLWorksheet sheet = workbook.AddWorksheet("Project");
        sheet.Cell(1, 1).Value = "Property";
        sheet.Cell(1, 2).Value = "Value";
        int row = 2;
        // Only public properties of type string are exported; any other property type is skipped.
        foreach (PropertyInfo property in typeof(ProjectInfo).GetProperties().Where(p => p.PropertyType == typeof(string)))
        {
            sheet.Cell(row, 1).Value = property.Name;
            // A null property value is written as an empty cell.
            sheet.Cell(row++, 2).Value = project == null ? string.Empty : (string)property.GetValue(project) ?? string.Empty;
        }
        workbook.SaveAs(path);
    }

    /// <summary>Every placed device of the project (erased and missing ones left out) in a workbook at <paramref name="path"/>.</summary>
    internal static void ExportAllDeviceDataTo(string path)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        ExportAllDeviceDataTo(db, path);
    }

    internal static void ExportAllDeviceDataTo(WorkingDbModel db, string path)
    {
        List<string[]> rows = DeviceDataRows(db);
        using var workbook = new XLWorkbook();
        IXLWorksheet sheet = workbook.AddWorksheet("Devices");
        // The header row comes from DeviceDataColumns, so its order must match the order of the
        // values in DeviceDataRows.
        for (int c = 0; c < DeviceDataColumns.Length; c++)
            sheet.Cell(1, c + 1).Value = DeviceDataColumns[c];
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 2, c + 1).Value = rows[r][c];
        workbook.SaveAs(path);
    }

    internal static List<string[]> DeviceDataRows(WorkingDbModel db)
    {
        // Grouping by DeviceId keeps the first row for a repeated id, so ToDictionary cannot throw
        // on duplicate keys.
        Dictionary<Guid, DeviceTable> devices = db.DeviceTables.AsNoTracking().ToList().GroupBy(d => d.DeviceId).ToDictionary(g => g.Key, g => g.First());
        // The test "!= true" keeps entities whose erased or missing flag is null. Sorting happens
        // after ToList, in memory, because a StringComparer can't go into the database query.
        return db.EntitiesTables.AsNoTracking().Where(e => e.IsErased != true && e.IsMissing != true).ToList()
            .OrderBy(e => e.DrawingId).ThenBy(e => e.EntityHandle, StringComparer.OrdinalIgnoreCase)
            .Select(e =>
            {
                // An entity with no matching device gets an empty part number and description.
                devices.TryGetValue(e.DeviceId, out DeviceTable device);
                return new[]
                {
                    e.DrawingId.ToString(), e.EntityHandle, device?.PartNo ?? string.Empty, device?.Description ?? string.Empty,
                    e.Label ?? string.Empty, e.Group ?? string.Empty,
                    e.Elevation?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    e.IsExisting == true ? "TRUE" : "FALSE", e.ExcludeFromBOM == true ? "TRUE" : "FALSE",
                };
            })
            .ToList();
    }

    /// <summary>
    /// Reads a device workbook written by <see cref="ExportAllDeviceDataTo"/> and writes each row's
    /// label, group, elevation and flags to the device of that drawing and handle; rows whose device
    /// is gone are skipped. Returns how many devices changed.
    /// </summary>
    internal static int OptimiseSheetInfo(string path)
    {
        var rows = new List<Dictionary<string, string>>();
        using (var workbook = new XLWorkbook(path))
        {
            IXLWorksheet sheet = workbook.Worksheet(1);
            // A repeated header name makes ToDictionary throw for the first data row.
            List<string> header = sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
            foreach (IXLRow row in sheet.RowsUsed().Skip(1))
                rows.Add(header.Select((name, i) => (name, value: row.Cell(i + 1).GetString())).ToDictionary(x => x.name, x => x.value));
        }
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        // The workbook is already closed here; only the parsed cell strings reach the database
        // step.
        return ApplyDeviceData(db, rows);
    }

    internal static int ApplyDeviceData(WorkingDbModel db, List<Dictionary<string, string>> rows)
    {
        int changed = 0;
        foreach (Dictionary<string, string> row in rows)
        {
            // A row is skipped if its DrawingId isn't a Guid or it has no EntityHandle column.
            if (!row.TryGetValue("DrawingId", out string drawing) || !Guid.TryParse(drawing, out Guid drawingId) || !row.TryGetValue("EntityHandle", out string handle))
                continue;
            // This query is tracked, without AsNoTracking, so the assignments below can be
            // detected as changes and saved.
            EntitiesTable entity = db.EntitiesTables.FirstOrDefault(e => e.DrawingId == drawingId && e.EntityHandle == handle);
            if (entity == null)
                continue;
            // An empty cell clears the label to null; a missing column leaves the label as it is.
            if (row.TryGetValue("Label", out string label)) entity.Label = label.Length == 0 ? null : label;
            if (row.TryGetValue("Group", out string group)) entity.Group = group.Length == 0 ? null : group;
            if (row.TryGetValue("Elevation", out string elevation))
                entity.Elevation = decimal.TryParse(elevation, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) ? value : null;
            // bool.TryParse ignores case and accepts the exported "TRUE" and "FALSE"; any other
            // text leaves the flag unchanged.
            if (row.TryGetValue("IsExisting", out string existing) && bool.TryParse(existing, out bool isExisting)) entity.IsExisting = isExisting;
            if (row.TryGetValue("ExcludeFromBOM", out string exclude) && bool.TryParse(exclude, out bool excluded)) entity.ExcludeFromBOM = excluded;
            // The state becomes Modified only if a value actually differs. A row that writes back
            // the same values adds nothing to the count.
            if (db.Entry(entity).State == EntityState.Modified)
                changed++;
        }
        // One save covers every row; it runs even when no row changed anything.
        db.SaveChanges();
        return changed;
    }
}

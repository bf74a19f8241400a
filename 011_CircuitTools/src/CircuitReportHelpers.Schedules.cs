using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.Grid;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.Settings;
using zalrora.UI;

/// <summary>
/// The device schedule (a row per device of the chosen circuits) and the segment label schedule (a
/// row per segment with its label), each one column grid rendered by the report writer.
/// </summary>
internal sealed partial class CircuitReportHelpers
{
    private static readonly string[] DeviceScheduleColumns = { "Circuit", "Address", "Part No", "Description", "Drawing", "Handle" };
    private static readonly string[] SegmentLabelColumns = { "Handle", "Label", "Length" };

    /// <summary>
    /// One worksheet: a row per device of the chosen circuits (every circuit when none), circuits in
    /// report order and devices in circuit order. No device gives no worksheet.
    /// </summary>
    internal static List<ReportWorksheet> DeviceScheduleWorkSheets(string title, string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        return DeviceScheduleWorkSheets(db, title, path, saveToFile, circuits);
    }

    internal static List<ReportWorksheet> DeviceScheduleWorkSheets(WorkingDbModel db, string title, string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.DeviceScheduleReportSettings ?? new ReportSettings();
        List<Guid> circuitIds = PointToPointReportBuilder.CircuitIds(circuits);
        var rows = new List<Dictionary<string, string>>();
        List<Guid> ids;
        {
            List<Circuit> chosen = db.Circuits.AsNoTracking().AsEnumerable()
                .Where(c => circuitIds.Count == 0 || circuitIds.Contains(c.CircuitId))
                .OrderBy(c => c.ReportOrder).ThenBy(c => c.CircuitName).ToList();
            ids = chosen.Select(c => c.CircuitId).ToList();
            ILookup<Guid, CircuitDevice> devices = db.CircuitDevices.AsNoTracking().Include(cd => cd.DeviceTable).Include(cd => cd.EntitiesTable).ThenInclude(e => e.Drawing)
                .Where(cd => ids.Contains(cd.CircuitId) && !cd.IsDeleted).ToList().ToLookup(cd => cd.CircuitId);
            // The sequenced address from 016's address labels, as the report repositories take it; the
            // override address where one is set.
            var addressLabels = BelveTix.Reports.ReportCacheHelper.TryGetCache()?.DeviceAddressLabels;
            foreach (Circuit circuit in chosen)
                foreach (CircuitDevice device in devices[circuit.CircuitId].OrderBy(cd => cd.MasterSequence).ThenBy(cd => cd.Sequence))
                    rows.Add(new Dictionary<string, string>
                    {
                        ["Circuit"] = circuit.CircuitName ?? string.Empty,
                        ["Address"] = (device.OverideAddress == true ? device.Address : addressLabels?.GenerateDeviceAddressLabel(device.CircuitDeviceId)) ?? string.Empty,
                        ["Part No"] = device.DeviceTable?.PartNo ?? string.Empty,
                        ["Description"] = device.DeviceTable?.Description ?? string.Empty,
                        ["Drawing"] = device.EntitiesTable?.Drawing?.DrawingName ?? string.Empty,
                        ["Handle"] = device.EntityHandle ?? string.Empty,
                    });
        }
        List<ReportWorksheet> worksheets = Render(title, DeviceScheduleColumns.Select(c => new ColumnGridColumn { ColumnName = c, ColumnWidth = 20 }).ToList(), rows, settings, path, saveToFile);
        // The fingerprint the device schedule rule reads back: the schedule's circuits and their devices.
        int fingerprint = BelveTix.DependencyInjection.ServiceLocator.GetRequiredService<BelveTix.AutocadDrawing.Interfaces.IDrawingFingerprintService>().CalculateDeviceScheduleFingerprint(db, ids);
        worksheets.ForEach(w => { w.Type = ReportType.DeviceSchedule; w.CircuitIds = ids; w.WorksheetHashCode = fingerprint; });
        return worksheets;
    }

    /// <summary>
    /// One worksheet: a row per segment of the drawing named by handle, with the label it shows
    /// and its length. No segment gives no worksheet.
    /// </summary>
    internal static List<ReportWorksheet> SegmentLabelWorkSheets(List<string> handles, Guid drawingId, string path, bool saveToFile)
    {
        var rows = new List<Dictionary<string, string>>();
        if (handles != null && handles.Count > 0)
        {
            using WorkingDbModel db = BlockExportHelper.CreateContext();
            rows = db.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId && handles.Contains(s.EntityHandle)).ToList()
                .OrderBy(s => s.EntityHandle, StringComparer.OrdinalIgnoreCase)
                .Select(s => new Dictionary<string, string>
                {
                    ["Handle"] = s.EntityHandle ?? string.Empty,
                    ["Label"] = (SegmentLabelOf(s) ?? s.Label) ?? string.Empty,
                    ["Length"] = s.Length?.ToString(CultureInfo.CurrentCulture) ?? string.Empty,
                })
                .ToList();
        }
        return Render("Segment Label Schedule", SegmentLabelColumns.Select(c => new ColumnGridColumn { ColumnName = c, ColumnWidth = 20 }).ToList(), rows, new ReportSettings(), path, saveToFile);
    }

    /// <summary>The label the segment shows, made by the project's entity cache; null without one.</summary>
    private static string SegmentLabelOf(SegmentTable segment)
    {
        try { return segment.DynSegmentLabel; }
        catch (Exception) { return null; }
    }

    /// <summary>The speaker schedule export: <see cref="CreateWorkSheets"/>.</summary>
    internal static List<ReportWorksheet> GenerateWFSpeakerScheduleNewVersion(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CreateWorkSheets(path, saveToFile, circuits);
}

/// <summary>Which segments the segment label schedule lists.</summary>
internal static class Segment
{
    /// <summary>A segment that is in the drawing, real and shows its label.</summary>
    internal static bool IncludeInSegmentLabelScheduleReport(SegmentTable segment) =>
        segment.IsErased != true && segment.IsMissing != true && segment.IsVirtual != true && segment.HideLabel != true;
}

/// <summary>The device schedule builders of the text report version: <see cref="CircuitSelectionQueries"/>.</summary>
internal static class CircuitQueryClosures
{
    internal static List<ReportWorksheet> GenerateTextDeviceScheduleReportWorksheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CircuitSelectionQueries.GenerateDeviceScheduleReportWorksheets(path, saveToFile, circuits);

    internal static List<ReportWorksheet> GenerateWFDeviceScheduleNewVersion(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CircuitSelectionQueries.GenerateWFDeviceSchedule(path, saveToFile, circuits);

    /// <summary>The inspection form: every device of the project, one row each.</summary>
    internal static List<ReportWorksheet> GenerateWFDeviceInspectionForm(string path, bool saveToFile) =>
        CircuitReportHelpers.DeviceScheduleWorkSheets("Device Inspection Form", path, saveToFile, null);
}

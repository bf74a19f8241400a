using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using BelveTix.AutocadDrawing.Helpers;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.Settings;

/// <summary>Where a device attribute label stands around its devices.</summary>
internal sealed partial class DeviceDataService
{
    internal enum AttributeLocation
    {
        North,
        East,
        South,
        West,
        NorthEast,
        NorthWest,
        SouthEast,
        SouthWest,
    }
}

/// <summary>Names of the records that mark device attribute labels and their leader lines.</summary>
internal static class XrecordSettingType
{
    internal const string DEVICE_ATTRIBUTE = "DEVICE_ATTRIBUTE";
    internal const string EXTENDED_LABEL = "EXTENDED_LABEL";
    internal const string DEVICE_ATTRIBUTE_LINE = "DEVICE_ATTRIBUTE_LINE";
}

internal sealed partial class ProjectScopes
{
    /// <summary>
    /// The device attribute leader lines (or, with <paramref name="lines"/> false, the labels) of the
    /// active drawing's current space, keyed by handle: those of <paramref name="deviceId"/>, or all
    /// of them for an empty id.
    /// </summary>
    internal static Dictionary<string, ObjectId> GetAttributeIds(Guid deviceId, bool lines = true)
    {
        var found = new Dictionary<string, ObjectId>();
        var database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        if (database == null)
            return found;
        string name = lines ? XrecordSettingType.DEVICE_ATTRIBUTE_LINE : XrecordSettingType.DEVICE_ATTRIBUTE;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead))
            {
                DBObject entity = transaction.GetObject(id, OpenMode.ForRead);
                if (!entity.IsErased && XRecordHelper.HasXRecordSetting(entity, database, transaction, name)
                    && (deviceId == Guid.Empty || XRecordHelper.GetXRecordSetting<Guid[]>(entity, database, transaction, name)?.FirstOrDefault() == deviceId))
                    found[id.Handle.ToString()] = id;
            }
            transaction.Commit();
        }
        return found;
    }
}

/// <summary>
/// Device attribute labels: one text for each device of the list, beside that device's blocks in the
/// current drawing, showing its quantity in the list, its circuits, its addresses or its model, and a
/// leader line from the blocks to the text. Both carry a record holding the device id (as a one-element
/// list, which the record reader takes for JSON).
/// </summary>
internal static class DeviceAttributeExtensions
{
    /// <summary>The labels stand along <paramref name="angle"/> (radians) from their devices and are turned to it.</summary>
    internal static void CreateMultipleDeviceAttribute(this IEnumerable<Guid> deviceIds, double angle, string leaderText) =>
        Place(deviceIds, angle, angle, leaderText);

    /// <summary>The labels stand at the compass point <paramref name="location"/> of their devices, level.</summary>
    internal static void CreateMultipleDeviceAttribute(this IEnumerable<Guid> deviceIds, DeviceDataService.AttributeLocation location, string leaderText) =>
        Place(deviceIds, location switch
        {
            DeviceDataService.AttributeLocation.North => Math.PI / 2,
            DeviceDataService.AttributeLocation.South => -Math.PI / 2,
            DeviceDataService.AttributeLocation.West => Math.PI,
            DeviceDataService.AttributeLocation.NorthEast => Math.PI / 4,
            DeviceDataService.AttributeLocation.NorthWest => 3 * Math.PI / 4,
            DeviceDataService.AttributeLocation.SouthEast => -Math.PI / 4,
            DeviceDataService.AttributeLocation.SouthWest => -3 * Math.PI / 4,
            _ => 0,
        }, 0, leaderText);

    private static void Place(IEnumerable<Guid> deviceIds, double direction, double rotation, string leaderText)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        Dictionary<Guid, (List<string> Handles, string Text)> labels;
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            labels = LabelTexts(db, LayoutCache.CurrentId, deviceIds, leaderText);
        Draw(document.Database, labels, direction, rotation, SettingsHelper.CurrentProjectSettings.LabelHeight);
    }

    /// <summary>
    /// For each device of the list, the handles of its blocks in the drawing and the text of its label:
    /// QUANTITY counts the device in the list, CIRCUIT and ADDRESS join its circuit names and addresses
    /// in the drawing, MODEL gives its model.
    /// </summary>
    internal static Dictionary<Guid, (List<string> Handles, string Text)> LabelTexts(WorkingDbModel db, Guid drawingId, IEnumerable<Guid> deviceIds, string leaderText)
    {
        var counts = deviceIds.GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        var ids = counts.Keys.ToList();
        var handles = db.EntitiesTables.AsNoTracking()
            .Where(e => e.DrawingId == drawingId && ids.Contains(e.DeviceId) && e.IsErased != true)
            .Select(e => new { e.DeviceId, e.EntityHandle })
            .ToList()
            .GroupBy(e => e.DeviceId)
            .ToDictionary(g => g.Key, g => g.Select(e => e.EntityHandle).ToList());
        Func<Guid, string> text = leaderText switch
        {
            "CIRCUIT" => Join(db.CircuitDevices.AsNoTracking()
                .Where(cd => cd.DrawingId == drawingId && ids.Contains(cd.DeviceId))
                .Join(db.Circuits.AsNoTracking(), cd => cd.CircuitId, c => c.CircuitId, (cd, c) => new { cd.DeviceId, Value = c.CircuitName })
                .ToList().Select(r => (r.DeviceId, r.Value))),
            "ADDRESS" => Join(db.CircuitDevices.AsNoTracking()
                .Where(cd => cd.DrawingId == drawingId && ids.Contains(cd.DeviceId))
                .Select(cd => new { cd.DeviceId, Value = cd.Address })
                .ToList().Select(r => (r.DeviceId, r.Value))),
            "MODEL" => Join(db.DeviceTables.AsNoTracking()
                .Where(d => ids.Contains(d.DeviceId))
                .Select(d => new { d.DeviceId, Value = d.Model })
                .ToList().Select(r => (r.DeviceId, r.Value))),
            _ => id => counts[id].ToString(),
        };
        return handles.ToDictionary(h => h.Key, h => (h.Value, text(h.Key)));
    }

    private static Func<Guid, string> Join(IEnumerable<(Guid DeviceId, string Value)> rows)
    {
        var values = rows.Where(r => !string.IsNullOrEmpty(r.Value)).GroupBy(r => r.DeviceId)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(r => r.Value).Distinct().OrderBy(v => v)));
        return id => values.TryGetValue(id, out string value) ? value : string.Empty;
    }

    /// <summary>
    /// Each label stands three label heights from the middle of its device's blocks, towards
    /// <paramref name="direction"/>; a device with no block in the drawing gets none.
    /// </summary>
    internal static void Draw(Database database, Dictionary<Guid, (List<string> Handles, string Text)> labels, double direction, double rotation, double height)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        var offset = new Vector3d(Math.Cos(direction), Math.Sin(direction), 0) * height * 3;
        foreach (var (deviceId, (handles, text)) in labels)
        {
            var positions = new List<Point3d>();
            foreach (string handle in handles)
            {
                if (long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, null, out long value)
                    && database.TryGetObjectId(new Handle(value), out ObjectId id)
                    && transaction.GetObject(id, OpenMode.ForRead) is BlockReference block && !block.IsErased)
                    positions.Add(block.Position);
            }
            if (positions.Count == 0)
                continue;
            var anchor = new Point3d(positions.Average(p => p.X), positions.Average(p => p.Y), 0);
            var label = new DBText { TextString = text, Position = anchor + offset, Height = height, Rotation = rotation };
            var leader = new Line(anchor, anchor + offset);
            foreach (var (entity, name) in new (Entity, string)[] { (label, XrecordSettingType.DEVICE_ATTRIBUTE), (leader, XrecordSettingType.DEVICE_ATTRIBUTE_LINE) })
            {
                space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                XRecordHelper.AddXRecordSetting(entity, database, transaction, new[] { deviceId }, name);
            }
        }
        transaction.Commit();
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

internal sealed partial class ProjectScopes
{
    /// <summary>
    /// The picked wire segments of the current drawing (entities the working database holds as
    /// its segments), keyed by handle; see SelectACADEntitiesWithCircuitData for the prompt.
    /// </summary>
    internal static PromptSelectionResult CollectPolylines(bool promptSelection, out Dictionary<string, ObjectId> polylines, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
    {
        var result = SelectACADEntitiesWithCircuitData(promptSelection, out Dictionary<string, ObjectId> picked, message, unusedFlag1, unusedFlag2, allowFiltering);
        polylines = new Dictionary<string, ObjectId>();
        if (picked.Count == 0)
            return result;
        HashSet<string> segments = SegmentHandles();
        foreach (var entry in picked.Where(e => segments.Contains(e.Key)))
            polylines[entry.Key] = entry.Value;
        return result;
    }

    /// <summary>The picked segments of the current drawing by handle: <see cref="CollectPolylines"/>.</summary>
    internal static PromptSelectionResult GetLocalCableDbIdsFromWorkSpace(bool promptSelection, out Dictionary<string, ObjectId> cables, string message, bool unusedFlag1, bool unusedFlag2, bool allowFiltering)
        => CollectPolylines(promptSelection, out cables, message, unusedFlag1, unusedFlag2, allowFiltering);

    /// <summary>
    /// The devices of a circuit in the current drawing (of every circuit when circuitId is empty),
    /// keyed by handle, that the active drawing still holds.
    /// </summary>
    internal static Dictionary<string, ObjectId> GetCircuitEntities(Guid circuitId, bool unusedFlag)
    {
        List<string> handles;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            Guid drawingId = LayoutCache.CurrentId;
            handles = workingDb.CircuitDevices.AsNoTracking()
                .Where(cd => cd.DrawingId == drawingId && !cd.IsDeleted && (circuitId == Guid.Empty || cd.CircuitId == circuitId))
                .Select(cd => cd.EntityHandle).Distinct().ToList();
        }
        return Resolve(handles);
    }

    /// <summary>The devices of the drawing's circuits, the local connections to wire: <see cref="GetCircuitEntities"/>.</summary>
    internal static Dictionary<string, ObjectId> LoadConnections(Guid circuitId, bool unusedFlag) => GetCircuitEntities(circuitId, unusedFlag);

    /// <summary>
    /// Every entity of the current drawing that the working database holds as a device or segment
    /// (of one drawing when drawingId is given), keyed by handle, that the active drawing holds.
    /// </summary>
    internal static Dictionary<string, ObjectId> SelectAllModelSpaceEntitiesWithCircuitData(Guid drawingId, bool unusedFlag)
    {
        if (drawingId == Guid.Empty)
            drawingId = LayoutCache.CurrentId;
        List<string> handles;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            handles = workingDb.EntitiesTables.AsNoTracking().Where(e => e.DrawingId == drawingId && e.IsErased != true).Select(e => e.EntityHandle).ToList();
            handles.AddRange(workingDb.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId && s.IsErased != true).Select(s => s.EntityHandle).ToList());
        }
        return Resolve(handles);
    }

    /// <summary>The live entity of the active drawing with the hexadecimal handle, else ObjectId.Null.</summary>
    internal static ObjectId ResolveHandle(string handle)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || string.IsNullOrEmpty(handle)
            || !long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
            || !document.Database.TryGetObjectId(new Handle(value), out ObjectId id) || id.IsNull || id.IsErased)
            return ObjectId.Null;
        return id;
    }

    private static Dictionary<string, ObjectId> Resolve(IEnumerable<string> handles)
    {
        var entities = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        foreach (string handle in handles.Where(h => !string.IsNullOrEmpty(h)))
        {
            ObjectId id = ResolveHandle(handle);
            if (!id.IsNull)
                entities[handle] = id;
        }
        return entities;
    }

    private static HashSet<string> SegmentHandles()
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = LayoutCache.CurrentId;
        return new HashSet<string>(workingDb.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId).Select(s => s.EntityHandle).ToList().Where(h => h != null), StringComparer.OrdinalIgnoreCase);
    }
}

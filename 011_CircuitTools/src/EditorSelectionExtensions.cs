/*
 * Selects the block references of the given devices in the active drawing. The device ids are
 * mapped through the working database's entities rows for the current drawing to handles, the
 * handles to object ids, and the result becomes the editor's pick-first selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;

/// <summary>The pick-first selection given as device ids, as the commands hold their selected devices.</summary>
internal static class EditorSelectionExtensions
{
    /// <summary>Selects the active drawing's block references of the given devices.</summary>
    internal static void SetImpliedSelection(this Editor editor, Guid[] deviceIds)
    {
        List<string> handles;
        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            handles = workingDb.EntitiesTables
                .Where(e => e.DrawingId == LayoutCache.CurrentId && deviceIds.Contains(e.DeviceId))
                .Select(e => e.EntityHandle)
                .ToList();
        }
        Database database = editor.Document.Database;
        var ids = new List<ObjectId>();
        foreach (string handle in handles)
        {
            // Handles are hexadecimal text; unknown or erased ones are skipped, and a device with
            // several blocks selects them all.
            if (long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long value)
                && database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased)
                ids.Add(id);
        }
        // The array goes to the editor's own ObjectId[] overload.
        editor.SetImpliedSelection(ids.ToArray());
    }
}

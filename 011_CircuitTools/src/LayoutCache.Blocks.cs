using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The device blocks of the active drawing against the working database's entity rows: the blocks
/// a restore left behind, and the rows' missing/erased state.
/// </summary>
internal sealed partial class LayoutCache
{
    /// <summary>
    /// The device blocks (block references carrying device data) in the active drawing's model
    /// space whose handle no working-database entity of the current drawing holds any more.
    /// </summary>
    internal static List<ObjectId> GetOldBlocks(JalnenexProgressDialog progress)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return new List<ObjectId>();
        HashSet<string> known;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            known = workingDb.EntitiesTables.AsNoTracking()
                .Where(e => e.DrawingId == CurrentId)
                .Select(e => e.EntityHandle)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        var old = new List<ObjectId>();
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference
                    && PatternCache.ReadDeviceData(reference, transaction) != null
                    && !known.Contains(reference.Handle.ToString()))
                    old.Add(id);
            }
            transaction.Commit();
        }
        return old;
    }

    /// <summary>Erases the given blocks of the active drawing.</summary>
    internal static void DeleteBlocks(List<ObjectId> blocks, JalnenexProgressDialog progress, bool skipLock)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || blocks == null || blocks.Count == 0)
            return;
        using (skipLock ? null : document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in blocks.Where(x => !x.IsNull && !x.IsErased))
                transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
            transaction.Commit();
        }
    }

    /// <summary>
    /// The block statuses: with markActive, each entity row of the current drawing is marked
    /// missing or present by whether its handle names a live block reference in the active drawing.
    /// </summary>
    internal static void InsertBlocks(bool markActive, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (!markActive || document == null)
            return;
        Database database = document.Database;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            foreach (EntitiesTable entity in workingDb.EntitiesTables.Where(e => e.DrawingId == CurrentId).ToList())
            {
                bool live = long.TryParse(entity.EntityHandle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long value)
                    && database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsErased;
                entity.IsMissing = !live;
                entity.IsErased = !live;
            }
            workingDb.SaveChanges();
        }
        if (regenerate)
            document.Editor.Regen();
    }

    /// <summary>The device blocks' statuses before the tag sync: the block status pass.</summary>
    internal static void SortCirBlocks(bool markActive, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
        => InsertBlocks(markActive, progress, regenerate, skipLock);
}

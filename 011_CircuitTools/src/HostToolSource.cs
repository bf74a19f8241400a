/*
 * Sets or clears a coverage flag stored in an XRecord on block references in the active AutoCAD
 * drawing, and reports the result as a message or as JSON. Candidate handles come from the working
 * database's entity table for the current drawing. Unless every entity is selected, they are
 * narrowed to the requested handles and then checked against the live drawing. Entities that pass
 * are rewritten under one document lock and one transaction, after which the editor regenerates
 * and selects them. Early exits return a looked-up message string instead of JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using Microsoft.EntityFrameworkCore;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using jalnenex.Data;

internal static partial class HostToolSource
{
    /// <summary>
    /// Produces compact JSON and omits null properties, which is how MissingHandles disappears from
    /// the result when nothing was skipped.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Positional record, so two keys are equal when all six fields are equal.
    /// </summary>
    private sealed record DeviceFilterKey(string Code, string Description, decimal? Minimum, decimal? Maximum, decimal? Step, decimal? Offset);

    /// <summary>
    /// When selectAll is true, requested is ignored and every live entity of the current drawing is
    /// used. Otherwise only the requested handles that exist in the table are used, and the rest
    /// are reported back as missing.
    /// </summary>
    internal static async Task<string> SetCoverageVisibilityAsync(bool selectAll, List<string> requested, bool showCoverage)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            return StringLookup.LookupString(735422407);
        }
        Guid drawingId = LayoutCache.CurrentId;
        // The current drawing must be among the drawing ids the cache knows about.
        if (!LayoutCache.GetDrawingIds().Contains(drawingId))
        {
            return StringLookup.LookupString(735422238);
        }
        List<string> found;
        List<string> skipped;
        using (WorkingDbModel dbModel = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            dbModel.SetContextTimeout(TimeoutType.Standard);
            // ToList pulls the handles into memory before each is wrapped on both sides with the
            // same looked-up string, so requested entries must carry that same wrapping to match.
            HashSet<string> handles = dbModel.EntitiesTables.AsNoTracking()
                .Where((EntitiesTable x) => x.DrawingId == drawingId && x.IsErased != true && x.EntityHandle != null)
                .Select((EntitiesTable x) => x.EntityHandle)
                .ToList()
                .Select((string x) => StringLookup.LookupString(735416747) + x + StringLookup.LookupString(735416747))
                .ToHashSet();
            // For example, requested ["A","B"] with only A in the table gives found ["A"] and
            // skipped ["B"]; with selectAll, skipped stays empty.
            found = ((!selectAll) ? requested.Where(handles.Contains).ToList() : handles.ToList());
            skipped = (selectAll ? new List<string>() : requested.Where((string x) => !handles.Contains(x)).ToList());
        }
        if (found.Count == 0)
        {
            return StringLookup.LookupString(735422082) + ((skipped.Count <= 0) ? StringLookup.LookupString(735473129) : (StringLookup.LookupString(735454579) + string.Join(StringLookup.LookupString(735469891), skipped) + StringLookup.LookupString(735473129)));
        }
        // The cap applies only to the select-all path: 6001 entities returns a message quoting the
        // count, while an explicit request of any size goes on.
        if (selectAll && found.Count > 6000)
        {
            return $"{StringLookup.LookupString(735422198)}{found.Count}{StringLookup.LookupString(735422162)}";
        }
        Database documentDatabase = document.Database;
        // Keeps only handles that parse as hexadecimal, resolve to a live, non-erased object and
        // open as a BlockReference; anything else is dropped without being added to skipped.
        found = found.Where((string s) =>
        {
            if (!long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
            {
                return false;
            }
            if (!documentDatabase.TryGetObjectId(new Handle(value), out ObjectId id))
            {
                return false;
            }
            if (id.IsNull || id.IsErased)
            {
                return false;
            }
            if (!documentDatabase.TryGetEntity(id, OpenMode.ForRead, out Entity ent))
            {
                return false;
            }
            if (!(ent is BlockReference))
            {
                return false;
            }
            return true;
        }).ToList();
        if (found.Count == 0)
        {
            return StringLookup.LookupString(735422082) + ((skipped.Count <= 0) ? StringLookup.LookupString(735422033) : (StringLookup.LookupString(735454579) + string.Join(StringLookup.LookupString(735469891), skipped) + StringLookup.LookupString(735473129)));
        }
        int updatedCount = 0;
        List<ObjectId> selection = new List<ObjectId>();
        // Waits for the drawing lock before taking the document lock, because the database is
        // written below.
        await DocumentSync.EnsureDrawingLockAsync();
        using (DocumentLock documentLock = document.LockDocument())
        {
            Database database = document.Database;
            using Transaction transaction = database.TransactionManager.StartTransaction();
            foreach (string item in found)
            {
                try
                {
                    // Handles are resolved again inside the transaction because the drawing may
                    // have changed between the filter pass and taking the lock.
                    if (!long.TryParse(item, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
                    {
                        continue;
                    }
                    if (!database.TryGetObjectId(new Handle(value), out ObjectId objectId) || objectId.IsNull || objectId.IsErased)
                    {
                        continue;
                    }
                    // Opened for write with openErased and forceOpenOnLockedLayer set, so the
                    // erased check that follows is still needed.
                    BlockReference entity = transaction.GetObject(objectId, OpenMode.ForWrite, true, true) as BlockReference;
                    if (entity != null && !entity.IsErased)
                    {
                        // Reads any existing settings under the key and changes only ShowCoverage,
                        // so the other stored values survive the rewrite.
                        XRecordEntityInfo xRecordEntityInfo = XRecordHelper.GetXRecordSetting<XRecordEntityInfo>(entity, database, transaction, StringLookup.LookupString(735524873)) ?? new XRecordEntityInfo();
                        xRecordEntityInfo.ShowCoverage = showCoverage;
                        XRecordHelper.AddXRecordSetting(entity, database, transaction, xRecordEntityInfo, StringLookup.LookupString(735524873));
                        selection.Add(objectId);
                        updatedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one entity is logged and skipped; the rest are still updated
                    // and committed together.
                    ErrorLogger.LogException(ex, StringLookup.LookupString(735422848) + item, StringLookup.LookupString(735422970), StringLookup.LookupString(735422964), 150);
                }
            }
            transaction.Commit();
        }
        // Regenerates so the drawing reflects the new coverage flags, then selects the updated
        // entities.
        document.Editor.Regen();
        if (selection.Count > 0)
        {
            document.Editor.SetImpliedSelection(selection.ToArray());
        }
        // VisibleEntities counts the entities actually rewritten, which can be lower than
        // found.Count.
        return JsonSerializer.Serialize(new { Action = (showCoverage ? StringLookup.LookupString(735418463) : StringLookup.LookupString(735418452)), VisibleEntities = updatedCount, Scope = (selectAll ? StringLookup.LookupString(735422841) : StringLookup.LookupString(735422737)), MissingHandles = ((skipped.Count > 0) ? skipped : null), Notification = (showCoverage ? StringLookup.LookupString(735422622) : StringLookup.LookupString(735422802)) }, SerializerOptions);
    }
}

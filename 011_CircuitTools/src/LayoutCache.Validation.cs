using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using jalnenex.Dialogs;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

internal sealed partial class LayoutCache
{
    /// <summary>The working database's validation rows of the current drawing.</summary>
    internal static List<EntityValidationTable> LoadValidationTables(JalnenexProgressDialog progress)
    {
        using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        return workingDb.EntityValidationTables.AsNoTracking().Where(t => t.DrawingId == CurrentId).ToList();
    }

    /// <summary>
    /// Checks each validation row of the current drawing against the active drawing: a row whose
    /// handle no longer names a live entity is marked erased, one whose entity is back is marked
    /// live, and only changed rows are saved.
    /// </summary>
    internal static void ValidateEntities(List<EntityValidationTable> validationTables, JalnenexProgressDialog progress, bool unusedFlag)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null || validationTables == null)
            return;
        Database database = document.Database;
        var changed = new List<EntityValidationTable>();
        foreach (var row in validationTables.Where(t => t.DrawingId == CurrentId))
        {
            bool live = long.TryParse(row.EntityHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                && database.TryGetObjectId(new Handle(value), out ObjectId id)
                && !id.IsNull && !id.IsErased;
            if (row.IsErased == live)
            {
                row.IsErased = !live;
                changed.Add(row);
            }
        }
        if (changed.Count == 0)
            return;
        using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        workingDb.EntityValidationTables.UpdateRange(changed);
        workingDb.SaveChanges();
    }
}

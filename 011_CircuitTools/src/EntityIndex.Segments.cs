using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

internal static partial class EntityIndex
{
    /// <summary>
    /// The segment rows of the drawing whose line is not found in it (marked missing or erased);
    /// null when there is no drawing.
    /// </summary>
    internal static HashSet<Guid> GetGroupElementIds(Guid drawingId)
    {
        if (drawingId == Guid.Empty)
            return null;
        using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        return GetGroupElementIds(workingDb, drawingId);
    }

    internal static HashSet<Guid> GetGroupElementIds(WorkingDbModel workingDb, Guid drawingId) =>
        workingDb.SegmentTables.AsNoTracking()
            .Where(s => s.DrawingId == drawingId && (s.IsMissing == true || s.IsErased == true))
            .Select(s => s.SegmentId)
            .ToHashSet();
}

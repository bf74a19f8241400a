using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Serilog;
using zalrora.Helpers;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Keeps the cover sheets current: the fields of a cover sheet read the drawing's custom
/// properties, so the project's text properties and its revision history (rows keyed
/// CoverSheetFields.RevisionRowPrefix + number + column) are written into the custom properties of
/// each open drawing of the project.
/// </summary>
internal static class RevisionQueries
{
    /// <summary>
    /// Writes the project's properties and latest revisions into every open project drawing and
    /// returns how many drawings could not be written; -1 when the project has no properties row.
    /// </summary>
    internal static int SyncCoverSheets()
    {
        ProjectInfo project;
        System.Collections.Generic.List<ProjectRevision> revisions;
        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
        {
            project = workingDb.ProjectInfos.AsNoTracking().FirstOrDefault();
            revisions = workingDb.ProjectRevisions.AsNoTracking().ToList()
                .OrderBy(r => r.SortOrder).ThenBy(r => r.RevisionDate).ToList();
        }
        if (project == null)
            return -1;

        int failed = 0;
        foreach (Document document in CoreApplication.DocumentManager)
        {
            try
            {
                using (document.LockDocument())
                {
                    var builder = new DatabaseSummaryInfoBuilder(document.Database.SummaryInfo);
                    foreach (PropertyInfo property in typeof(ProjectInfo).GetProperties().Where(p => p.PropertyType == typeof(string)))
                        builder.CustomPropertyTable[property.Name] = (string)property.GetValue(project) ?? CoverSheetFields.Blank;
                    for (int i = 0; i < revisions.Count; i++)
                    {
                        string prefix = CoverSheetFields.RevisionRowPrefix + (i + 1);
                        builder.CustomPropertyTable[prefix + nameof(ProjectRevision.RevisionNumber)] = revisions[i].RevisionNumber ?? CoverSheetFields.Blank;
                        builder.CustomPropertyTable[prefix + nameof(ProjectRevision.RevisionDate)] = revisions[i].RevisionDate.ToShortDateString();
                        builder.CustomPropertyTable[prefix + nameof(ProjectRevision.Description)] = revisions[i].Description ?? CoverSheetFields.Blank;
                        builder.CustomPropertyTable[prefix + nameof(ProjectRevision.IssuedBy)] = revisions[i].IssuedBy ?? CoverSheetFields.Blank;
                    }
                    document.Database.SummaryInfo = builder.ToDatabaseSummaryInfo();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cover sheet properties not written to {Drawing}", document.Name);
                failed++;
            }
        }
        return failed;
    }

    /// <summary>
    /// Brings the drawings' custom properties, which the title-block fields read, up to the
    /// project's values before a title-block report is made: the cover-sheet sync.
    /// </summary>
    internal static void RefreshMdOptionsBlockReferences() => SyncCoverSheets();

    /// <summary>
    /// Reloads the project cache from the working database and drops its cached labels, so the
    /// device and segment labels are made again from the rows the validation has just written.
    /// </summary>
    internal static void PopulateLabelCacheFromWorkingDb()
    {
        if (SytaRa.DependencyInjection.ServiceLocator.GetService<AlriMex.EntityCache.Core.ICacheProvider>() is not AlriMex.EntityCache.Core.ProjectCache cache)
            return;
        using (var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
            cache.InitializeAsync(workingDb).GetAwaiter().GetResult();
        cache.DeviceLabels?.InvalidateAll();
        cache.DeviceAddressLabels?.InvalidateAll();
        cache.SegmentLabels?.InvalidateAll();
        cache.WirePathLabels?.InvalidateAll();
    }
}

using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// After the options change: the working database's tables are brought to the model's schema,
/// then the project cache that reads its views is loaded again.
/// </summary>
internal static class RebuildDbHelper
{
    /// <summary>The working database's tables brought to the current schema (its migrations applied).</summary>
    internal static void RebuildDatabaseTables()
    {
        using var workingDb = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        workingDb.Database.Migrate();
    }

    /// <summary>The view data read again: the project cache reloaded and its labels dropped.</summary>
    internal static void RebuildDbViews() => RevisionQueries.PopulateLabelCacheFromWorkingDb();
}

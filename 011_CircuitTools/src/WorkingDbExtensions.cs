using jalnenex.workingdb;

/// <summary>The working database's table clean-ups in the call form the commands use.</summary>
internal static class WorkingDbExtensions
{
    internal static void ClearTmpEntityList(this WorkingDbModel workingDb) => DatabaseOperationsHelper.ClearTmpEntityList(workingDb);
}

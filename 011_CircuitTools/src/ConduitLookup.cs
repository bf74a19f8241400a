/// <summary>
/// Has no members and a parameterless constructor only.
/// </summary>
internal sealed class ConduitLookup
{
    public ConduitLookup()
    {
    }


    /// <summary>
    /// The conduit schedule of the current drawing (only the conduits of the segments named by
    /// handle when given): the conduit fill schedule, written and opened.
    /// </summary>
    internal static void ConduitsSchedule(System.Collections.Generic.List<string> handles)
    {
        var report = CableFillQueries.GenerateConduitFillScheduleReport(null, handles, LayoutCache.CurrentId, false);
        if (System.Linq.Enumerable.Any(report))
            SheetReports.GenerateExcelReportFile(report, false, true);
    }
}

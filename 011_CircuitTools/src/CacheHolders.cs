/// <summary>
/// Holds a record key, a refresh result and the routine that rebuilds a pending validation report.
/// RefreshValidationReport turns the refresh info's circuit ids into circuit selections and picks a
/// worksheet builder by report type. It hands any worksheets to SheetReports.generateReports. An
/// unknown type or an empty build comes back as a failed RefreshResult with a readable summary.
/// </summary>
internal static class CacheHolders
{
    /// <summary>
    /// As a record, its synthesized equality and hash code cover both private fields, so two keys
    /// built from the same flag and name compare equal.
    /// </summary>
    internal sealed record LookupKey
    {
        private readonly bool _flag;
        private readonly string _name;

        public LookupKey(bool flag, string name)
        {
            _flag = flag;
            _name = name;
        }
    }

    /// <summary>What a report refresh did: whether it made worksheets, and a one-line summary.</summary>
    internal sealed record RefreshResult(bool Success, string Summary)
    {
        public string GetFormattedSummary() => Summary;
    }

    /// <summary>
    /// Builds again the report that a validation left pending, for its circuits (every circuit when
    /// it names none), and writes it into the drawing as the report commands do. A report type without a builder here fails with a
    /// summary that says so.
    /// </summary>
    internal static RefreshResult RefreshValidationReport(BelveTix.DesignAssistant.Validation.Models.ReportRefreshInfo refreshInfo)
    {
        // A null CircuitIds list counts as an empty selection; each id becomes a
        // CircuitSelectionClass holding only that id.
        var circuits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(refreshInfo.CircuitIds ?? new System.Collections.Generic.List<System.Guid>(),
            id => new zalrora.UI.CircuitSelectionClass { CircuitId = id }));
        System.Collections.Generic.List<BelveTix.Reports.Models.ReportWorksheet> worksheets;
        switch (refreshInfo.ReportType)
        {
            case BelveTix.Reports.Models.ReportType.DeviceSchedule:
                worksheets = CircuitSelectionQueries.GenerateDeviceScheduleReportWorksheets(null, false, circuits);
                break;
            // Both loss report types share one builder, as do the two summary types below.
            case BelveTix.Reports.Models.ReportType.PanelDbLoss:
            case BelveTix.Reports.Models.ReportType.DecibelLoss:
                worksheets = CircuitReportBuilder2.GeneratePanelDbLossReportWorksheets(null, false, circuits);
                break;
            case BelveTix.Reports.Models.ReportType.DecibelLossSummary:
            case BelveTix.Reports.Models.ReportType.DecibelRegisterSummary:
                worksheets = CircuitReportBuilder2.GeneratePanelDbLossSummaryWorksheets(null, false, circuits);
                break;
            case BelveTix.Reports.Models.ReportType.PointToPoint:
                worksheets = PointToPointReportBuilder.CreateWorkSheets(null, false, circuits);
                break;
            case BelveTix.Reports.Models.ReportType.LumpSum:
                worksheets = LumpSumReportRunner.CreateWorkSheets(null, false, circuits);
                break;
            case BelveTix.Reports.Models.ReportType.CableLegend:
                // The cable legend and conduit schedule use the current layout id and never see
                // the circuit selection, though the summary still reports its count.
                worksheets = ReportHelpers.CableLegendReport(null, null, LayoutCache.CurrentId, false);
                break;
            case BelveTix.Reports.Models.ReportType.ConduitSchedule:
                worksheets = CableFillQueries.GenerateConduitFillScheduleReport(null, null, LayoutCache.CurrentId, false);
                break;
            default:
                return new RefreshResult(false, $"No report builder for {refreshInfo.ReportType}.");
        }
        // A null or empty build stops here, so generateReports is only called with at least one
        // worksheet.
        if (worksheets == null || worksheets.Count == 0)
            return new RefreshResult(false, $"{refreshInfo.ReportType}: no rows for {circuits.Count} circuit(s).");
        SheetReports.generateReports(worksheets, false, true);
        // For example, 3 circuits giving 2 worksheets reads "PointToPoint: 2 worksheet(s) for 3
        // circuit(s)."; an empty selection reads "every" in place of the count.
        return new RefreshResult(true, $"{refreshInfo.ReportType}: {worksheets.Count} worksheet(s) for {(circuits.Count == 0 ? "every" : circuits.Count.ToString())} circuit(s).");
    }
}

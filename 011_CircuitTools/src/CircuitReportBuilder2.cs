internal sealed class CircuitReportBuilder2
{
    /// <summary>
    /// Takes no arguments and sets no state.
    /// </summary>
    public CircuitReportBuilder2()
    {
    }

    /// <summary>The in-drawing dB loss report of the chosen circuits: the speaker schedule with each speaker's decibels.</summary>
    internal static System.Collections.Generic.List<BelveTix.Reports.Models.ReportWorksheet> GeneratePanelDbLossReportWorksheets(string path, bool saveToFile, System.Collections.Generic.List<zalrora.UI.CircuitSelectionClass> circuits) =>
        CircuitReportHelpers.CreateWorkSheets(path, saveToFile, circuits);

    /// <summary>The dB loss summary of every circuit: the speaker schedule summary (the chosen circuits are not used).</summary>
    internal static System.Collections.Generic.List<BelveTix.Reports.Models.ReportWorksheet> GeneratePanelDbLossSummaryWorksheets(string path, bool saveToFile, System.Collections.Generic.List<zalrora.UI.CircuitSelectionClass> circuits) =>
        CircuitReportHelpers.CreateSummaryWorkSheets(path, saveToFile);

    /// <summary>The dB loss export: <see cref="GeneratePanelDbLossReportWorksheets"/>.</summary>
    internal static System.Collections.Generic.List<BelveTix.Reports.Models.ReportWorksheet> GenerateWFDbLossReport(string path, bool saveToFile, System.Collections.Generic.List<zalrora.UI.CircuitSelectionClass> circuits) =>
        GeneratePanelDbLossReportWorksheets(path, saveToFile, circuits);
}

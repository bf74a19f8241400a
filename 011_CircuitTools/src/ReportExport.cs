/*
 * Builds panel summary worksheets by copying the current project's settings onto query and
 * formatting options and passing them, with a database context, to the panel summary report
 * service from the service locator. Project-wide values supply the precision, battery and derating
 * figures. The panel summary report settings supply which circuits and components to include and
 * how text is formatted. The context is opened, its entities are loaded through the report
 * library, and it is disposed when the method returns.
 */
using System.Collections.Generic;
using System.Linq;
using AlriMex.Infrastructure.Database;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Circuit.Models.PanelSummary;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Settings;
using zalrora.UI;

internal sealed class ReportExport
{
    /// <summary>
    /// Panel summaries of the chosen panels through the panel summary report of the report
    /// library, with the options of the project's panel summary settings; with
    /// <paramref name="saveToFile"/> the report writer also saves them to <paramref name="path"/>.
    /// </summary>
    internal static List<ReportWorksheet> GeneratePanelReportWorksheets(string path, bool saveToFile, List<OriginSelectionClass> panels)
    {
        ProjectSettings project = SettingsHelper.CurrentProjectSettings;
        // When the project has no saved panel summary settings, a default ReportSettings instance
        // supplies the include and formatting flags.
        ReportSettings settings = project.PanelSummarySettings ?? new ReportSettings();
        // The context lives only for this call and is disposed by the using declaration after the
        // report service returns.
        using var db = BlockExportHelper.CreateContext();
        BelveTix.Reports.Circuit.PanelSummaryReport.LoadEntities(db);
        // A null panel list becomes an empty selection, and each chosen panel is identified by its
        // drawing id and entity handle.
        var queryOptions = new PanelSummaryQueryOptions
        {
            SelectedPanels = (panels ?? new List<OriginSelectionClass>()).Select(p => new PanelSelection(p.DrawingId, p.EntityHandle)).ToList(),
            IncludeChildCircuits = settings.IncludeChildCircuits,
            IncludeComponentsWithNoCurrent = settings.IncludeComponentsWithNoCurrent,
            IncludeCircuitsWithNoCurrent = settings.IncludeCircuitsWithNoCurrent,
            ConvertWattsToAlarmCurrent = settings.ConvertWattsToAlarmCurrent,
            UsePointToPointCalc = project.UsePointToPointCalcInPanelSummary,
        };
        var formattingOptions = new PanelSummaryFormattingOptions
        {
            AmpHours = project.AmpHours,
            BatteryCalcAlarmMinutes = project.BatteryCalcAlarmMinutes,
            DeratingFactor = project.DeratingFactor,
            SpareCapacityPercent = project.BatterySpareCapacityPercent,
            CurrentPrecision = project.CurrentPrecision,
            VoltagePrecision = project.VoltagePrecision,
            LengthPrecision = project.LengthPrecision,
            WattsPrecision = project.WattsPrecision,
            ShowOnlyCircuitTotals = settings.ShowOnlyCurrentTotals,
            IncludeCardTotals = settings.IncludeCardTotals,
            SetPrecision = settings.SetPrecision,
            AllCaps = settings.AllCaps,
            UseShortDescription = settings.UseShortDescription,
            ProjectName = zalrora.Runtime.Project.CurrentProjectName,
            SaveToFile = saveToFile,
            OutputPath = path,
        };
        return ServiceLocator.GetRequiredService<IPanelSummaryReport>().GeneratePanelSummaryReports(db, queryOptions, formattingOptions);
    }
}

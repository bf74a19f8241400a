/*
 * Builds battery calculation worksheets for a set of chosen panels. It opens a working database
 * context or takes the caller's, loads the report's entities, and maps the project's battery
 * settings and project-level values into query and formatting options. The registered battery
 * report service then produces the worksheets and also saves them when asked.
 */
using System.Collections.Generic;
using System.Linq;
using AlriMex.Infrastructure.Database;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Circuit;
using BelveTix.Reports.Circuit.Models.BatteryCalc;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Settings;
using zalrora.UI;

/// <summary>
/// Battery calculations of the chosen panels through the battery report of the report library,
/// with the options of the project's battery settings.
/// </summary>
internal static class BatteryCalcReportRunner
{
    /// <summary>
    /// One worksheet per battery function of the panels; with <paramref name="saveToFile"/> the
    /// report writer also saves them to <paramref name="path"/>.
    /// </summary>
    internal static List<ReportWorksheet> GenerateBatteryReport(string path, bool saveToFile, List<OriginSelectionClass> panels)
    {
        // The context is disposed when this method returns, so it lives only while the report is
        // built.
        using var db = BlockExportHelper.CreateContext();
        return GenerateBatteryReport(db, path, saveToFile, panels);
    }

    internal static List<ReportWorksheet> GenerateBatteryReport(WorkingDbModel db, string path, bool saveToFile, List<OriginSelectionClass> panels)
    {
        ProjectSettings project = SettingsHelper.CurrentProjectSettings;
        ReportSettings settings = project.BatteryCalcSettings;
        // Entities are loaded from the same context that is later handed to the report service.
        BatteryCalcReport.LoadEntities(db);
        var queryOptions = new BatteryCalcQueryOptions
        {
            SelectedPanels = (panels ?? new List<OriginSelectionClass>()).Select(p => new PanelSelection(p.DrawingId, p.EntityHandle)).ToList(),
            IncludeChildCircuits = settings.IncludeChildCircuits,
            IncludeComponentsWithNoCurrent = settings.IncludeComponentsWithNoCurrent,
            IncludeCircuitsWithNoCurrent = settings.IncludeCircuitsWithNoCurrent,
            ConvertWattsToAlarmCurrent = settings.ConvertWattsToAlarmCurrent,
        };
        // Amp hours, alarm minutes, derating, spare capacity and precision come from the project
        // itself; the remaining flags come from the battery report settings.
        var formattingOptions = new BatteryCalcFormattingOptions
        {
            AmpHours = project.AmpHours,
            BatteryCalcAlarmMinutes = project.BatteryCalcAlarmMinutes,
            DeratingFactor = project.DeratingFactor,
            SpareCapacityPercent = project.BatterySpareCapacityPercent,
            CurrentPrecision = project.CurrentPrecision,
            IncludeFormulas = settings.IncludeFormulas,
            ShowOnlyCurrentTotals = settings.ShowOnlyCurrentTotals,
            IncludeCardTotals = settings.IncludeCardTotals,
            SetPrecision = settings.SetPrecision,
            AllCaps = settings.AllCaps,
            UseShortDescription = settings.UseShortDescription,
            ProjectName = zalrora.Runtime.Project.CurrentProjectName,
            SaveToFile = saveToFile,
            OutputPath = path,
        };
        // The report service is resolved from the service locator on every call.
        return ServiceLocator.GetRequiredService<IBatteryCalcReport>().GenerateBatteryCalcReports(db, queryOptions, formattingOptions);
    }

    /// <summary>The in-drawing battery report: <see cref="GenerateBatteryReport"/>.</summary>
    internal static List<ReportWorksheet> GenerateTextBatteryCalcReportWorksheets(string path, bool saveToFile, List<OriginSelectionClass> panelIds) =>
        GenerateBatteryReport(path, saveToFile, panelIds);
}

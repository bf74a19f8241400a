/*
 * Prepares the options for the point-to-point and lump-sum circuit reports and calls the report
 * services that produce the point-to-point worksheets. Options and LumpSumOptions read the current
 * project settings and the matching report settings into two objects: a query object (which
 * circuits, which columns) and a formatting object. Common copies the fields the two formatting
 * types share. The worksheet methods open a working database context, load its entities, and pass
 * the context and options to a service taken from the service locator.
 */
using System.Collections.Generic;
using System.Linq;
using AlriMex.Infrastructure.Database;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Circuit.Models.PointToPoint;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Enums;
using zalrora.Settings;
using zalrora.UI;

/// <summary>
/// The point-to-point (voltage drop) reports of the chosen circuits through the report library,
/// with the options of the project's point-to-point report settings; the circuit report options
/// the lump-sum and speaker reports share.
/// </summary>
internal sealed partial class PointToPointReportBuilder
{
    /// <summary>One worksheet per circuit source; no circuits means every circuit.</summary>
    internal static List<ReportWorksheet> CreateWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        // The voltage-drop repository reads only the circuits the context tracks.
        BelveTix.Reports.Circuit.LumpSumReport.LoadEntities(db);
        var (query, format) = Options(path, saveToFile, circuits);
        // The service works within the open context, which is disposed once the worksheets are
        // returned.
        return ServiceLocator.GetRequiredService<IPointToPointReport>().GeneratePointToPointReports(db, query, format);
    }

    /// <summary>One summary worksheet with a row per circuit per source.</summary>
    internal static List<ReportWorksheet> CreateSummaryWorkSheets(string path, bool saveToFile)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        BelveTix.Reports.Circuit.LumpSumReport.LoadEntities(db);
        // The summary passes no circuit list, so its circuit selection is empty.
        var (query, format) = Options(path, saveToFile, null);
        return new List<ReportWorksheet> { ServiceLocator.GetRequiredService<IPointToPointSummaryReport>().GeneratePointToPointSummary(db, query, format) };
    }

    internal static (PointToPointQueryOptions, PointToPointFormattingOptions) Options(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        ProjectSettings project = SettingsHelper.CurrentProjectSettings;
        // When the point-to-point settings are missing, a new ReportSettings with its default
        // values is used instead.
        ReportSettings settings = project.PTPReportSettings ?? new ReportSettings();
        var query = new PointToPointQueryOptions
        {
            SelectedCircuitIds = CircuitIds(circuits),
            ReportColumns = ReportBuilderService.ReportColumns(settings),
            IncludeChildCircuits = settings.IncludeChildCircuits,
        };
        var format = new PointToPointFormattingOptions
        {
            ReportColumns = ReportBuilderService.ReportColumns(settings),
            ShowHierarchyPartNumber = settings.ShowHierarchyPartNumber,
            IncludeCardTotals = settings.IncludeCardTotals,
            LengthPrecision = project.LengthPrecision,
            Units = Units(project),
            WireOveragePercent = project.WireOveragePercent,
        };
        // Common fills the shared formatting fields after the report-specific ones are set.
        Common(format, settings, project, path, saveToFile);
        return (query, format);
    }

    /// <summary>The lump-sum report options from the project's lump-sum report settings.</summary>
    internal static (LumpSumQueryOptions, LumpSumFormattingOptions) LumpSumOptions(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        ProjectSettings project = SettingsHelper.CurrentProjectSettings;
        ReportSettings settings = project.LumpSumReportSettings ?? new ReportSettings();
        var query = new LumpSumQueryOptions
        {
            SelectedCircuitIds = CircuitIds(circuits),
            ReportColumns = ReportBuilderService.ReportColumns(settings),
            IncludeChildCircuits = settings.IncludeChildCircuits,
            IgnoreEmptyCircuits = project.ReportIgnoreEmptyCircuits,
        };
        var format = new LumpSumFormattingOptions
        {
            ReportColumns = ReportBuilderService.ReportColumns(settings),
            IncludeCardTotals = settings.IncludeCardTotals,
            LengthPrecision = project.LengthPrecision,
            Units = Units(project),
            WireOveragePercent = project.WireOveragePercent,
        };
        Common(format, settings, project, path, saveToFile);
        return (query, format);
    }

    /// <summary>
    /// A null list gives an empty one, and a circuit chosen twice appears once.
    /// </summary>
    internal static List<System.Guid> CircuitIds(List<CircuitSelectionClass> circuits) =>
        (circuits ?? new List<CircuitSelectionClass>()).Select(c => c.CircuitId).Distinct().ToList();

    /// <summary>0 for metric drawing units, 1 for imperial (inches, feet, miles).</summary>
    private static int Units(ProjectSettings project) =>
        project.UnitsValueEnum is UnitsValueEnum.Inches or UnitsValueEnum.Feet or UnitsValueEnum.Miles ? 1 : 0;

    /// <summary>
    /// It takes the shared base type so both formatting objects can use it; the project name comes
    /// from the runtime, not from the settings.
    /// </summary>
    private static void Common(CircuitReportFormattingOptions format, ReportSettings settings, ProjectSettings project, string path, bool saveToFile)
    {
        format.AllCaps = settings.AllCaps;
        format.SetPrecision = settings.SetPrecision;
        format.UseShortDescription = settings.UseShortDescription;
        format.CurrentPrecision = project.CurrentPrecision;
        format.VoltagePrecision = project.VoltagePrecision;
        format.ProjectName = zalrora.Runtime.Project.CurrentProjectName;
        // The output path and save flag are passed on unchecked.
        format.SaveToFile = saveToFile;
        format.OutputPath = path;
    }

    /// <summary>The point-to-point export: <see cref="CreateWorkSheets"/>.</summary>
    internal static List<ReportWorksheet> GenerateWFPointToPointScheduleNewVersion(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CreateWorkSheets(path, saveToFile, circuits);
}

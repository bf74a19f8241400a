using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.Infrastructure.Database;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Device;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Settings;
using ReportColumn = BelveTix.Reports.Models.ReportColumn;

/// <summary>
/// The bill of materials through the BOM report of the report library, with the options of the
/// project's BOM report settings.
/// </summary>
internal sealed partial class ReportBuilderService
{
    /// <summary>
    /// The BOM worksheet of the drawing <paramref name="drawingId"/> (only the devices of
    /// <paramref name="handles"/> when given); with <paramref name="saveToFile"/> the report writer
    /// also saves it to <paramref name="path"/>.
    /// </summary>
    internal static List<ReportWorksheet> GenerateAndWriteBomReport(string path, List<string> handles, Guid drawingId, bool saveToFile)
    {
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.BOMReportSettings;
        using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        BillOfMaterialReport.LoadEntities(db);
        var (queryOptions, formattingOptions) = DeviceReportOptions(settings, path, handles, drawingId, saveToFile);
        return new List<ReportWorksheet>
        {
            ServiceLocator.GetRequiredService<IBillOfMaterialReport>().GenerateBillOfMaterialWorksheet(db, queryOptions, formattingOptions)
        };
    }

    /// <summary>The query and formatting options of a device report from its project settings.</summary>
    internal static (DeviceReportQueryOptions, DeviceReportFormattingOptions) DeviceReportOptions(ReportSettings settings, string path, List<string> handles, Guid drawingId, bool saveToFile)
    {
        var queryOptions = new DeviceReportQueryOptions
        {
            HandlesList = handles,
            DrawingGuid = drawingId,
            IncludeExistingParts = settings.IncludeExistingParts,
            IncludeAssemblyComponents = settings.IncludeAssemblyComponents,
            PlaceAssemblyComponentsLast = settings.PlaceAssemblyComponentsLast,
            ReportColumns = ReportColumns(settings),
        };
        var formattingOptions = new DeviceReportFormattingOptions
        {
            AllCaps = settings.AllCaps,
            SetPrecision = settings.SetPrecision,
            UseShortDescription = settings.UseShortDescription,
            RemoveEmptyColumns = settings.RemoveEmptyColumns,
            IncludeAssemblyComponents = settings.IncludeAssemblyComponents,
            PlaceAssemblyComponentsLast = settings.PlaceAssemblyComponentsLast,
            ReportColumns = ReportColumns(settings),
            ProjectName = zalrora.Runtime.Project.CurrentProjectName,
            SaveToFile = saveToFile,
            OutputPath = path,
        };
        return (queryOptions, formattingOptions);
    }

    /// <summary>The report's columns as the project settings list them.</summary>
    internal static List<ReportColumn> ReportColumns(ReportSettings settings) =>
        (settings.ReportColumns ?? Enumerable.Empty<zalrora.Settings.ReportColumn>())
        .Select(c => new ReportColumn
        {
            QueryColumnName = c.QueryColumnName,
            ColumnName = c.ColumnName,
            SortAscending = c.SortAscending,
            ColumnWidth = c.ColumnWidth,
            FormatString = c.FormatString,
        })
        .ToList();

    /// <summary>The in-drawing BOM report: <see cref="GenerateAndWriteBomReport"/>.</summary>
    internal static List<ReportWorksheet> CreateBomReport(string path, List<string> handles, Guid drawingId, bool saveToFile) =>
        GenerateAndWriteBomReport(path, handles, drawingId, saveToFile);
}

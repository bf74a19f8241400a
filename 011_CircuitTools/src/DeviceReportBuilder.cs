using System;
using System.Collections.Generic;
using AlriMex.Infrastructure.Database;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Device;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.Settings;

/// <summary>
/// The device legend through the legend report of the report library, with the options of the
/// project's legend settings.
/// </summary>
internal static class DeviceReportBuilder
{
    /// <summary>
    /// The legend worksheet of the drawing <paramref name="drawingId"/> (only the devices of
    /// <paramref name="handles"/> when given); with <paramref name="saveToFile"/> the report writer
    /// also saves it to <paramref name="path"/>.
    /// </summary>
    internal static List<ReportWorksheet> GenerateLegendReport(string path, List<string> handles, Guid drawingId, bool saveToFile)
    {
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.LegendReportSettings;
        using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        DeviceLegendReport.LoadEntities(db);
        var (queryOptions, formattingOptions) = ReportBuilderService.DeviceReportOptions(settings, path, handles, drawingId, saveToFile);
        return new List<ReportWorksheet>
        {
            ServiceLocator.GetRequiredService<IDeviceLegendReport>().GenerateLegendWorksheet(db, queryOptions, formattingOptions)
        };
    }

    /// <summary>The in-drawing legend: <see cref="GenerateLegendReport"/>, not saved to a file.</summary>
    internal static List<ReportWorksheet> GenerateTextLegendScheduleReportWorksheets(string path, List<string> handles, Guid drawingId, bool includeLegendFileExtensionData) =>
        GenerateLegendReport(path, handles, drawingId, includeLegendFileExtensionData);
}

using System;
using System.IO;
using jalnenex.projectdb;
using jalnenex.workingdb;
using SytaRa;
using SytaRa.AsyncTasks.Utils;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using AlriMex.Infrastructure.Database;
using Serilog;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CircuitTools.Reports;

public static class AnalyticsReport
{
    /// <summary>
    /// Collects <see cref="BomFile"/> from the working database via <see cref="IAnalyticsRepository"/> and writes it as JSON under the shared job data directory of that <see cref="BomFile.BomId"/>.
    /// </summary>
    /// <returns>Absolute JSON path and <see cref="BomFile.BomId"/>, or the default value when there is no data to write or collecting fails.</returns>
    public static (string jsonPath, Guid bomsId) GenerateReport()
    {
        try
        {
            using var workingContext = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
            var repo = ServiceLocator.GetRequiredService<IAnalyticsRepository>();

            BomFile? bom = repo.GetBomData(workingContext);
            // Null and empty device lists are treated alike, so an empty bill never produces a
            // file and callers only see the default tuple.
            if (bom == null || bom.Devices == null || !bom.Devices.Any())
            {
                Log.Logger.Information("No data found for report generation.");
                return default;
            }

            JsonSerializerOptions jsonOptions = new()
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };

            // The folder and file name both use the bill's id, so a second run for the same bill
            // overwrites the earlier file.
            string path = Path.Combine(DirProvider.SharedJobDataDir(bom.BomId.ToString()), $"BomFile_{bom.BomId}.json");

            string serializedJson = JsonSerializer.Serialize(bom, jsonOptions);
            File.WriteAllText(path, serializedJson);

            return (path, bom.BomId);
        }
        catch (Exception ex)
        {
            // Any failure, including the write, is logged and swallowed; callers must check for
            // the default tuple.
            Log.Logger.Warning(ex, "Failed to collect workspace report JSON.");
            return default;
        }
    }
}

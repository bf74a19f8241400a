using AlriMex.EntityCache.Core;
using BelveTix.Data.Repositories;
using BelveTix.Reports.Circuit;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Program.Tests.CircuitToolsTests;
using Xunit;

namespace Program.Tests.BelveTix;

/// <summary>
/// The point-to-point and lump-sum device rows of circuit SLC1 (panel P1, speakers A1 and A2 of
/// part SPK-1 drawing 0.25 A each) when no report layout is saved, so the default columns are read.
/// </summary>
[Collection("Report cache")]
public class ReportDefaultColumnsTests
{
    [Fact]
    public async Task Without_a_saved_layout_each_default_column_holds_the_device_field_it_names()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await InDrawingReportsTests.OpenAsync(connection);
        try
        {
            LumpSumReport.LoadEntities(db);
            global::BelveTix.Reports.ReportCacheHelper.TryGetCache()!.DeviceTypes.GetAll().Single().Entity.ReqdAlarmCurrent = 0.25m;
            var repository = new VoltageDropReportRepository();

            var pointToPoint = Devices(new PointToPointReport(repository, null!, null!), db);
            var lumpSum = Devices(new LumpSumReport(repository, null!, null!), db);

            Assert.Equal(new[] { ("FACP", "Panel", 0.0), ("SPK-1", "Speaker", 0.25), ("SPK-1", "Speaker", 0.25) },
                pointToPoint.Select(d => ((string)d.PartNo, (string)d.Description, (double)d.RequiredCurrent)));
            var part = Assert.Single(lumpSum);
            Assert.Equal(("SPK-1", "Speaker", 2), ((string)part.PartNo, (string)part.Description, (int)part.Quantity));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    [Fact]
    public async Task Lump_sum_rows_are_sorted_by_their_column_values()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await InDrawingReportsTests.OpenAsync(connection);
        try
        {
            LumpSumReport.LoadEntities(db);

            var rows = new VoltageDropReportRepository().GetAggregatedDeviceData(db, new() { InDrawingReportsTests.CircuitId },
                new() { ReportColumns = { new() { ColumnName = "Watts", QueryColumnName = "circuit.maxdevicewatts" }, new() { ColumnName = "Handle", QueryColumnName = "circuit.entityhandle" } } });

            // A1 carries the 2 W of A2 beyond it, A2 none.
            Assert.Equal(new object[] { "A2", "A1" }, rows.Select(r => r.GetColumnValue("Handle")));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    /// <summary>
    /// The device rows of the report's data for SLC1 with new (empty) query options. The circuit,
    /// option and row types stand in both the report writer and the plug-in, so a test reaches them
    /// through the method's signature.
    /// </summary>
    private static List<dynamic> Devices(object report, WorkingDbModel db)
    {
        var method = report.GetType().GetMethods().Single(m => m.Name.EndsWith("DataCore"));
        var parameters = method.GetParameters();
        dynamic data = method.Invoke(report, new[] { db, Activator.CreateInstance(parameters[1].ParameterType, db.Circuits.Local.Single()),
            Activator.CreateInstance(parameters[2].ParameterType), CancellationToken.None })!;
        return ((IEnumerable<object>)data.Devices).Cast<dynamic>().ToList();
    }
}

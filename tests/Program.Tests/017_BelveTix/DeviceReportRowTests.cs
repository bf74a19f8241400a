using AlriMex.EntityCache.Core;
using BelveTix.Data.Repositories;
using BelveTix.Reports;
using BelveTix.Reports.Circuit;
using Microsoft.Data.Sqlite;
using Program.Tests.CircuitToolsTests;
using Xunit;

namespace Program.Tests.BelveTix;

/// <summary>
/// Device report rows of the SLC1 drawing (panel P1 marked existing, speakers A1 and A2 not). The
/// row type stands in both the report writer and the plug-in, so the rows are reached through the
/// repository that builds them.
/// </summary>
[Collection("Report cache")]
public class DeviceReportRowTests
{
    [Fact]
    public async Task The_is_existing_text_a_row_gives_can_be_written_back_to_it()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = await InDrawingReportsTests.OpenAsync(connection);
        try
        {
            db.EntitiesTables.Single(e => e.EntityHandle == "P1").IsExisting = true;
            db.SaveChanges();
            LumpSumReport.LoadEntities(db);
            var rows = new DeviceReportRepository().GetDevicesForReport(db, ReportCacheHelper.TryGetCache()!,
                new() { ReportColumns = { new() { ColumnName = "Is Existing", QueryColumnName = "et.IsExisting" } } });

            var before = rows.Select(r => r.GetColumnValue("Is Existing")).ToList();
            foreach (var row in rows)
            {
                row.SetColumnValue("Is Existing", row.GetColumnValue("Is Existing"));
            }

            Assert.Equal(new object[] { "No", "Yes" }, before.OrderBy(v => v));
            Assert.Equal(before, rows.Select(r => r.GetColumnValue("Is Existing")));
        }
        finally
        {
            SytaRa.DependencyInjection.ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }
}

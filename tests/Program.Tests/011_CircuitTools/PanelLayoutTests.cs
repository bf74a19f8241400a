/*
 * Checks that the panel list is built from the entities that circuits start at, on an in-memory
 * working database reduced to entities, circuits and the device table. Three entities share one
 * device, and two of them are circuit origins. The origin without a label must take the device's
 * part number as its name. The expected list holds each origin once, ordered by name.
 */
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class PanelLayoutTests
{
    /// <summary>
    /// atpanel_layout / atpanel_layout_properties behind the check: the panels offered are the
    /// devices that circuits start from, named by label, else by part number.
    /// </summary>
    [Fact]
    public void Panels_are_the_circuit_origins_by_name()
    {
        var drawing = Guid.NewGuid();
        var device = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new PanelsOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        db.DeviceTables.Add(new DeviceTable { DeviceId = device, PartNo = "FACP-1" });
        // 3C has a label but starts no circuit, so it must not appear among the panels.
        db.EntitiesTables.AddRange(
            new EntitiesTable { DrawingId = drawing, EntityHandle = "1A", DeviceId = device, Label = "Main" },
            new EntitiesTable { DrawingId = drawing, EntityHandle = "2B", DeviceId = device },
            new EntitiesTable { DrawingId = drawing, EntityHandle = "3C", DeviceId = device, Label = "Smoke" });
        // 1A starts two circuits yet is expected once in the result, while 2B has no label and so
        // falls back to the part number.
        db.Circuits.AddRange(
            new Circuit { CircuitId = Guid.NewGuid(), CircuitName = "L1", DrawingId = drawing, EntityHandle = "1A" },
            new Circuit { CircuitId = Guid.NewGuid(), CircuitName = "L2", DrawingId = drawing, EntityHandle = "1A" },
            new Circuit { CircuitId = Guid.NewGuid(), CircuitName = "N1", DrawingId = drawing, EntityHandle = "2B" });
        db.SaveChanges();

        var panels = CacheFactories.ProjectPanels(db);

        // The expected order, FACP-1 before Main, is alphabetical by panel name, not the order the
        // rows were added.
        Assert.Equal(new[] { ("FACP-1", "2B"), ("Main", "1A") }, panels.Select(p => (p.PanelName, p.EntityHandle)));
    }

    /// <summary>The working database with entities, their circuits and the device table alone.</summary>
    private sealed class PanelsOnlyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepOnly(modelBuilder, typeof(EntitiesTable), typeof(Circuit), typeof(DeviceTable));
            modelBuilder.Entity<DeviceTable>().HasKey(d => d.DeviceId);
            modelBuilder.Entity<EntitiesTable>(e =>
            {
                // Entities are keyed by drawing and handle together, which is the pair that a
                // circuit's foreign key below points at.
                e.HasKey(t => new { t.DrawingId, t.EntityHandle });
                e.HasOne(t => t.DeviceTable).WithMany(d => d.EntitiesTables).HasForeignKey(t => t.DeviceId);
            });
            modelBuilder.Entity<Circuit>(e =>
            {
                e.HasKey(c => c.CircuitId);
                // The relation is optional, so a circuit row is not forced to name an entity.
                e.HasOne(c => c.EntitiesTable).WithMany(t => t.Circuits).HasForeignKey(c => new { c.DrawingId, c.EntityHandle }).IsRequired(false);
            });
        }
    }
}

/*
 * Checks the circuit-hierarchy CSV export on a working database. Circuit A's origin is at handle
 * 1F and its device 2A is at sequence 1. Circuit B has its origin at that same handle 2A, so B is
 * fed from A. After the export, the third and fourth lines of the file must show A's device 2A
 * naming B, and B below A with the path A > B. CircuitsOnlyModel narrows the working model to the
 * three tables this needs.
 */
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class CircuitHierarchyExportTests
{
    [Fact]
    public void A_circuit_fed_from_a_device_of_another_circuit_is_exported_below_it()
    {
        // atexport_circuit_hierarchy behind its licence check: circuit B starts at the block
        // (handle 2A) that sits in circuit A as a device.
        var drawing = Guid.NewGuid();
        var device = Guid.NewGuid();
        // Two circuits on one panel, P1, so the hierarchy is decided by the shared handle alone.
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new CircuitsOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        db.DeviceTables.Add(new DeviceTable { DeviceId = device, PartNo = "PS-10" });
        db.Circuits.AddRange(new Circuit { CircuitId = a, CircuitName = "A", Panel = "P1" }, new Circuit { CircuitId = b, CircuitName = "B", Panel = "P1" });
        // Three rows: A's origin at 1F, A's device 2A at master sequence 1, and B's origin at the
        // same 2A with master sequence -1, as origins have.
        db.CircuitDevices.AddRange(
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = a, DeviceId = device, DrawingId = drawing, EntityHandle = "1F", IsOrigin = true, MasterSequence = -1 },
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = a, DeviceId = device, DrawingId = drawing, EntityHandle = "2A", MasterSequence = 1 },
            new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = b, DeviceId = device, DrawingId = drawing, EntityHandle = "2A", IsOrigin = true, MasterSequence = -1 });
        db.SaveChanges();
        // GetTempFileName creates an empty file, which the export then writes over.
        var path = Path.GetTempFileName();

        CircuitReportBuilder.WriteCircuitHierarchy(db, path, false);

        var lines = File.ReadAllLines(path);
        File.Delete(path);
        // Two lines come before the circuit rows. A's row holds its device 2A at sequence 1,
        // marked Output and naming B.
        Assert.Equal("A,,A,0,P1,1,0,2A,PS-10,Output,B,False", lines[2]);
        // B's row names A as its parent, A > B as its path and 1 as its depth, and shows its
        // origin at 2A with sequence -1.
        Assert.Equal("B,A,A > B,1,P1,-1,0,2A,PS-10,Origin,,False", lines[3]);
    }

    /// <summary>The working database with circuits, their devices and the device table alone.</summary>
    private sealed class CircuitsOnlyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// KeepOnly leaves the three entity types in the model; their keys and the two relations
        /// into CircuitDevice are then declared here so EnsureCreated can build the tables.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            WorkingModelParts.KeepOnly(modelBuilder, typeof(Circuit), typeof(CircuitDevice), typeof(DeviceTable));
            modelBuilder.Entity<Circuit>().HasKey(c => c.CircuitId);
            modelBuilder.Entity<DeviceTable>().HasKey(d => d.DeviceId);
            modelBuilder.Entity<CircuitDevice>(e =>
            {
                e.HasKey(d => d.CircuitDeviceId);
                e.HasOne(d => d.Circuit).WithMany(c => c.CircuitDevices).HasForeignKey(d => d.CircuitId);
                e.HasOne(d => d.DeviceTable).WithMany(t => t.CircuitDevices).HasForeignKey(d => d.DeviceId);
            });
        }
    }
}

/*
 * Checks the override-address helper on an in-memory SQLite working database that holds only
 * circuit devices. Two devices share one drawing and handle but sit in different circuits. Setting
 * an address for the current circuit must touch only that device. Clearing, with an empty circuit
 * id and no address, must reset the flag on both.
 */
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class OverrideAddressTests
{
    /// <summary>
    /// atset_override_address / atremove_override_address behind the check: the picked device's
    /// circuit device in the current circuit gets the typed address as its override, and loses it.
    /// </summary>
    [Fact]
    public void Override_address_is_set_on_the_current_circuit_only_and_removed()
    {
        Guid drawing = Guid.NewGuid(), current = Guid.NewGuid(), other = Guid.NewGuid();
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new CircuitDevicesOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // Every device made here shares the drawing and handle 2A, so only its circuit tells it
        // apart.
        CircuitDevice Device(Guid circuit) => new() { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = drawing, EntityHandle = "2A", DeviceId = Guid.NewGuid() };
        CircuitDevice inCurrent = Device(current), inOther = Device(other);
        db.CircuitDevices.AddRange(inCurrent, inOther);
        db.SaveChanges();

        // The returned list holds the circuits whose devices were changed, here only the current
        // one.
        Assert.Equal(new[] { current }, CircuitTools2.OverrideAddresses(db, drawing, new List<string> { "2A" }, current, "105"));
        Assert.True(inCurrent.OverideAddress);
        Assert.Equal("105", inCurrent.Address);
        Assert.Null(inOther.OverideAddress);

        // Guid.Empty with a null address removes the override. The other device, never overridden,
        // ends with false rather than null, so removal sets the flag on every device at that
        // handle regardless of circuit.
        CircuitTools2.OverrideAddresses(db, drawing, new List<string> { "2A" }, Guid.Empty, null);
        Assert.False(inCurrent.OverideAddress);
        Assert.Null(inCurrent.Address);
        Assert.False(inOther.OverideAddress);
    }

    /// <summary>The working database with circuit devices alone.</summary>
    private sealed class CircuitDevicesOnlyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Reduces the model to circuit devices, and the one key the table needs is declared
            // next.
            WorkingModelParts.KeepOnly(modelBuilder, typeof(CircuitDevice));
            modelBuilder.Entity<CircuitDevice>().HasKey(d => d.CircuitDeviceId);
        }
    }
}

using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

public class ConnectDeviceTypeTests
{
    private static readonly Guid Drawing = Guid.NewGuid();
    private static readonly Guid Circuit = Guid.NewGuid();

    /// <summary>
    /// atconnect behind the check and the picks: a connected device takes the device type that the
    /// circuit's limits allow, with its limit type and the circuit's limit (what the address
    /// sequencer numbers by); a type the device already uses on another circuit is passed over, and
    /// a device with no allowed type stays out.
    /// </summary>
    [Fact]
    public void Connect_gives_each_device_its_allowed_device_type_and_limit()
    {
        using var connection = WorkingModelParts.Open(options => new ConnectModel(options), out var db);
        Guid loop = Guid.NewGuid(), nac = Guid.NewGuid(), limit = Guid.NewGuid();
        db.LimitTypes.AddRange(new LimitType { TypeId = loop, TypeName = "Loop" }, new LimitType { TypeId = nac, TypeName = "NAC" });
        db.CircuitLimits.Add(new CircuitLimit { LimitId = limit, CircuitId = Circuit, TypeId = loop });
        DeviceType Type(string handle, Guid typeId)
        {
            var type = new DeviceType { DeviceTypeId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = handle, TypeId = typeId };
            db.DeviceTypes.Add(type);
            return type;
        }
        DeviceType module = Type("2A", loop), used = Type("2C", loop), free = Type("2C", loop);
        Type("2A", nac);
        Type("2B", nac);
        db.CircuitDevices.Add(new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = Guid.NewGuid(), DrawingId = Drawing, EntityHandle = "2C", DeviceTypeId = used.DeviceTypeId });
        foreach (var handle in new[] { "2A", "2B", "2C" })
            db.EntitiesTables.Add(new EntitiesTable { DrawingId = Drawing, EntityHandle = handle, DeviceId = Guid.NewGuid() });
        db.SaveChanges();

        var rows = CircuitTools2.AppendDevices(db, Circuit, Drawing, new List<string> { "2A", "2B", "2C" }, null);

        Assert.Equal(new[] { ("2A", (Guid?)module.DeviceTypeId, (Guid?)loop, (Guid?)limit), ("2C", free.DeviceTypeId, loop, limit) },
            rows.Select(r => (r.EntityHandle, r.DeviceTypeId, r.TypeId, r.LimitId)));
    }

    /// <summary>The working database with what the connect job and its candidate resolver read and the validation rows of an inserted device, the tables standing alone.</summary>
    internal sealed class ConnectModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(CircuitDevice), typeof(DeviceType), typeof(CircuitLimit), typeof(LimitType), typeof(DeviceTable), typeof(EntityValidationTable));
    }
}

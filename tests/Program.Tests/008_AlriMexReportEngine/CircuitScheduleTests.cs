/*
 * Fills a ProjectCache by hand and asks CircuitScheduleReportGenerator for two tables for one
 * circuit. The schedule must list the circuit's devices in sequence order, with the part number
 * from the device row and the standby current from the device type. The voltage drop report must
 * list the field devices and leave out the origin. Rows are found by links: a circuit device names
 * a drawing and an entity handle, the entity at that (drawing, handle) key names the device, and
 * the device type names the same device.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using AlriMex.ReportEngine.Generators;
using jalnenex.workingdb;
using Xunit;

namespace Program.Tests.ReportEngine;

/// <summary>
/// The circuit schedule generator builds its rows from the project cache alone (the BOM and
/// legend generators query WorkingDbModel, whose EF model can't be built here).
/// </summary>
public class CircuitScheduleTests
{
    [Fact]
    public void Schedule_ListsTheCircuitsDevicesInSequenceWithPartAndStandbyCurrent()
    {
        // The cache starts empty with default configuration, and its tables are filled directly
        // instead of loaded.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration()));
        var circuitId = Guid.NewGuid();
        var drawingId = Guid.NewGuid();
        cache.Circuits.Add(circuitId, new Circuit { CircuitId = circuitId, CircuitName = "NAC1", Voltage = 24m });

        // Place wires one device into every table the schedule joins: device, device type with its
        // standby current, entity keyed by (drawingId, handle), and circuit device on the circuit.
        void Place(string handle, int sequence, string partNo, decimal standby)
        {
            var device = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = partNo, Description = partNo + " horn" };
            var type = new DeviceType { DeviceTypeId = Guid.NewGuid(), DeviceId = device.DeviceId, ReqdStandbyCurrent = standby };
            var cd = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuitId, DrawingId = drawingId, EntityHandle = handle, DeviceTypeId = type.DeviceTypeId, Sequence = sequence, MasterSequence = sequence };
            cache.Devices.Add(device.DeviceId, device);
            cache.DeviceTypes.Add(type.DeviceTypeId, type);
            cache.Entities.Add((drawingId, handle), new EntitiesTable { DrawingId = drawingId, EntityHandle = handle, DeviceId = device.DeviceId });
            cache.CircuitDevices.Add(cd.CircuitDeviceId, cd);
        }
        // The devices are added out of order, so a right result proves the rows are sorted by
        // Sequence and not by insertion.
        Place("B2", 2, "HS-2", 0.1m);
        Place("B1", 1, "HS-1", 0.05m);

        // The first constructor argument is null, so this method must build its rows from the
        // cache alone.
        var table = new CircuitScheduleReportGenerator(null!, cache).GenerateCircuitSchedule(circuitId, new CircuitReportOptions());

        Assert.Equal(2, table.Rows.Count);
        // HS-1 has sequence 1 and so comes before HS-2, with sequence 2.
        Assert.Equal(new[] { "HS-1", "HS-2" }, table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["PartNo"]));
        Assert.Equal("NAC1", table.Rows[0]["CircuitName"]);
        // Standby current comes from the device type: 0.05 for HS-1 and 0.1 for HS-2.
        Assert.Equal(0.05m, table.Rows[0]["StandbyCurrent"]);
        Assert.Equal(0.1m, table.Rows[1]["StandbyCurrent"]);
    }

    [Fact]
    public void VoltageDrop_ListsTheFieldDevicesAlongTheCircuit_NotTheOrigin()
    {
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration()));
        var circuitId = Guid.NewGuid();
        var drawingId = Guid.NewGuid();
        cache.Circuits.Add(circuitId, new Circuit { CircuitId = circuitId, CircuitName = "NAC1", Voltage = 24m });
        // P0 at sequence 0 is the only device flagged IsOrigin. No device types are added, so the
        // report needs only device, entity and circuit-device rows.
        foreach (var (handle, sequence, partNo) in new[] { ("P0", 0, "PANEL"), ("B1", 1, "HS-1"), ("B2", 2, "HS-2") })
        {
            var device = new DeviceTable { DeviceId = Guid.NewGuid(), PartNo = partNo };
            cache.Devices.Add(device.DeviceId, device);
            cache.Entities.Add((drawingId, handle), new EntitiesTable { DrawingId = drawingId, EntityHandle = handle, DeviceId = device.DeviceId });
            var cd = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuitId, DrawingId = drawingId, EntityHandle = handle, Sequence = sequence, MasterSequence = sequence, IsOrigin = sequence == 0 };
            cache.CircuitDevices.Add(cd.CircuitDeviceId, cd);
        }

        var table = new CircuitScheduleReportGenerator(null!, cache).GenerateVoltageDropReport(circuitId);

        // Three devices sit on the circuit, but the PANEL origin is left out, and only the two
        // field devices remain in sequence order.
        Assert.Equal(new[] { "HS-1", "HS-2" }, table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["PartNo"]));
    }
}

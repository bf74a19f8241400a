/*
 * This test builds a three-device circuit in a ProjectCache by hand. It then checks that
 * CircuitDeviceData works out each device's voltage at the device and, from it, the decibel loss
 * and level. Only the relations between values are asserted, not a fixed voltage.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.EntityCache;

public class DecibelLossTests
{
    /// <summary>
    /// A 24 V circuit P1 → A1 → A2 on a 10 Ω/1000 cable, A1 100 long carrying A2's 12 W: the
    /// speaker's loss is the circuit's dB-loss formula over its own voltage, taken from its rating.
    /// </summary>
    [Fact]
    public async Task Each_device_loses_decibels_by_its_voltage_drop_from_the_start()
    {
        // With preloading off, the hand-added cable, circuit, device type and option are what
        // InitializeAsync works from.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        Guid circuitId = Guid.NewGuid(), cableId = Guid.NewGuid(), deviceTypeId = Guid.NewGuid(), drawing = Guid.NewGuid();
        cache.Cables.Add(cableId, new Cable { CableId = cableId, ResistanceMft = 10 });
        cache.Circuits.Add(circuitId, new Circuit { CircuitId = circuitId, CircuitName = "NAC1", Voltage = 24, CableId = cableId });
        cache.DeviceTypes.Add(deviceTypeId, new DeviceType { DeviceTypeId = deviceTypeId, ReqWatts = 12, Decibels = 90 });
        cache.Options.Add(1, new Option { OptionId = 1, Units = 1 });
        var ids = new List<Guid>();
        // P1 is the origin and has no device type. A1 and A2 share the 12 W, 90 dB type. Only A1
        // has a length (100), taken as given because OverrideLength is set.
        foreach (var (handle, sequence) in new[] { ("P1", 0), ("A1", 1), ("A2", 2) })
        {
            var device = new CircuitDevice
            {
                CircuitDeviceId = Guid.NewGuid(), CircuitId = circuitId, DrawingId = drawing, EntityHandle = handle, Sequence = sequence, MasterSequence = sequence,
                IsOrigin = sequence == 0, DeviceTypeId = sequence == 0 ? null : deviceTypeId, OverrideLength = true, PrevLength = sequence == 1 ? 100 : 0,
            };
            cache.CircuitDevices.Add(device.CircuitDeviceId, device);
            ids.Add(device.CircuitDeviceId);
        }
        using var db = new WorkingDbModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite("Data Source=:memory:").Options);
        await cache.InitializeAsync(db);

        var devices = cache.CircuitDeviceData!.GetCircuitDevices(circuitId);

        var a1 = devices.Single(d => d.EntityHandle == "A1");
        Assert.True(a1.VoltageAtDevice < 24m);
        // The loss is |20·log10(V/24)|, checked to six decimals. For example, 21.6 V gives a ratio
        // of 0.9 and a loss of about 0.915 dB.
        Assert.Equal(Math.Abs(20 * Math.Log10((double)a1.VoltageAtDevice / 24)), (double)a1.DecibelLoss, 6);
        // Decibel is the device type's rating of 90, and DecibelAtDevice is that rating minus the
        // loss.
        Assert.Equal((90m, 90m - a1.DecibelLoss), (a1.Decibel, a1.DecibelAtDevice));
        // The origin sees the full circuit voltage, so its loss is zero.
        Assert.Equal(0m, devices.Single(d => d.EntityHandle == "P1").DecibelLoss);
    }
}

/*
 * These tests check device addressing on a hand-built ProjectCache. One circuit holds three live
 * devices and one deleted device, with a limit type that allows odd addresses and, optionally,
 * even ones. An optional locked address can be placed on one device. After InitializeAsync, the
 * tests read the numbers from AddressSequencer and the labels from DeviceAddressLabels.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.EntityCache;

/// <summary>
/// A small cache filled with entity objects, then initialized without preloading: the address
/// sequencer and the address label generator run over what the cache holds.
/// </summary>
public class AddressingTests
{
    /// <summary>
    /// These ids are fixed for the test run and shared by all tests. That works because each test
    /// builds its own cache.
    /// </summary>
    private static readonly Guid CircuitId = Guid.NewGuid();
    private static readonly Guid LimitTypeId = Guid.NewGuid();
    private static readonly Guid DeviceTypeId = Guid.NewGuid();
    private static readonly Guid DrawingId = Guid.NewGuid();

    /// <summary>
    /// Every device is placed on the same circuit, drawing, limit type and device type, and is
    /// added to the cache keyed by its own id.
    /// </summary>
    private static CircuitDevice Device(ProjectCache cache, string handle, int masterSequence, bool isDeleted = false)
    {
        var cd = new CircuitDevice
        {
            CircuitDeviceId = Guid.NewGuid(), CircuitId = CircuitId, DrawingId = DrawingId, EntityHandle = handle,
            TypeId = LimitTypeId, DeviceTypeId = DeviceTypeId, MasterSequence = masterSequence, IsDeleted = isDeleted
        };
        cache.CircuitDevices.Add(cd.CircuitDeviceId, cd);
        return cd;
    }

    /// <summary>
    /// Setting oddOnly turns off AddressEven, so the sequencer may only hand out odd numbers. The
    /// devices are made in the order A3, A1, A2, X, so their array order differs from their
    /// MasterSequence order (2, 0, 1, 3). X is deleted.
    /// </summary>
    private static async Task<(ProjectCache Cache, CircuitDevice[] Devices)> SmallCircuitAsync(bool oddOnly, int? firstDeviceLockedAt = null)
    {
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration
        {
            PreloadAllEntities = false, EnableChangeTracking = false
        }));
        cache.Circuits.Add(CircuitId, new Circuit { CircuitId = CircuitId, CircuitName = "SLC1" });
        cache.LimitTypes.Add(LimitTypeId, new LimitType { TypeId = LimitTypeId, TypeName = "Detector", AddressOdd = true, AddressEven = !oddOnly });
        cache.DeviceTypes.Add(DeviceTypeId, new DeviceType { DeviceTypeId = DeviceTypeId, TypeId = LimitTypeId, ShowLabel = true, LabelFormat = "[CKT][D][ADDR]" });
        cache.Options.Add(1, new Option { OptionId = 1, Delimiter = "-" });
        var devices = new[] { Device(cache, "A3", 2), Device(cache, "A1", 0), Device(cache, "A2", 1), Device(cache, "X", 3, isDeleted: true) };
        // The lock, when asked for, goes on devices[0], which is A3, the last live device by
        // master sequence.
        if (firstDeviceLockedAt is int address)
        {
            var locked = new LockedAddress { Guid = Guid.NewGuid(), CircuitId = CircuitId, CircuitDeviceId = devices[0].CircuitDeviceId, Address = address, TypeId = LimitTypeId };
            cache.LockedAddresses.Add(locked.Guid, locked);
        }

        // The in-memory SQLite context only satisfies InitializeAsync and is disposed after it.
        // With preloading off, the sequencer works from the entities added above.
        using var db = new WorkingDbModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite("Data Source=:memory:").Options);
        await cache.InitializeAsync(db);
        return (cache, devices);
    }

    [Fact]
    public async Task Sequencer_NumbersLiveDevicesInMasterSequenceOrder_OddOnlySteppingByTwo()
    {
        var (cache, d) = await SmallCircuitAsync(oddOnly: true);

        // In master-sequence order, odd-only stepping gives A1 address 1, A2 address 3 and A3
        // address 5. The deleted X gets no address at all.
        Assert.Equal(1, cache.AddressSequencer!.GetDeviceAddress(d[1].CircuitDeviceId)?.Address);
        Assert.Equal(3, cache.AddressSequencer.GetDeviceAddress(d[2].CircuitDeviceId)?.Address);
        Assert.Equal(5, cache.AddressSequencer.GetDeviceAddress(d[0].CircuitDeviceId)?.Address);
        Assert.Null(cache.AddressSequencer.GetDeviceAddress(d[3].CircuitDeviceId));
    }

    [Fact]
    public async Task Sequencer_KeepsALockedDevicesAddressAndNumbersTheOthersAroundIt()
    {
        // A3 keeps its locked address 1. A1 and A2 then take the next free numbers, 2 and 3, in
        // master-sequence order.
        var (cache, d) = await SmallCircuitAsync(oddOnly: false, firstDeviceLockedAt: 1);

        Assert.Equal(1, cache.AddressSequencer!.GetDeviceAddress(d[0].CircuitDeviceId)?.Address);
        Assert.Equal(2, cache.AddressSequencer.GetDeviceAddress(d[1].CircuitDeviceId)?.Address);
        Assert.Equal(3, cache.AddressSequencer.GetDeviceAddress(d[2].CircuitDeviceId)?.Address);
    }

    [Fact]
    public async Task AddressLabel_FillsTheDeviceTypeFormatWithCircuitAndAddress()
    {
        var (cache, d) = await SmallCircuitAsync(oddOnly: false);

        // The format "[CKT][D][ADDR]" becomes circuit name, option delimiter and address. With
        // even addresses allowed, A1 is 1 and A3 is 3, giving "SLC1-1" and "SLC1-3".
        Assert.Equal("SLC1-1", cache.DeviceAddressLabels!.GenerateDeviceAddressLabel(d[1].CircuitDeviceId));
        Assert.Equal("SLC1-3", cache.DeviceAddressLabels.GenerateDeviceAddressLabel(d[0].CircuitDeviceId));
    }
}

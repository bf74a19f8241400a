/*
 * Checks that invalidating the cache for changed drawing entities swaps their stale device types
 * for the working database's rows and leaves other entities' entries alone. The test seeds an
 * in-memory working database and builds a project cache over it. It then plants stale device types
 * in the cache by hand, registers that cache in the service locator and calls the invalidation
 * helper with one (drawing, handle) pair. The registration is global, so a finally block clears it
 * whatever the asserts do.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using CircuitTools.Data;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using SytaRa.DependencyInjection;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so no other test in the collection sees
/// this test's service locator registration while it runs.
/// </summary>
[Collection("Cache in the service locator")]
public class InputCircuitsCacheTests
{
    /// <summary>
    /// atset_all_device_input_circuits after its dialog: the devices the dialog changed get their
    /// device types and circuit rows read again from the working database; other devices keep theirs.
    /// </summary>
    [Fact]
    public async Task Affected_devices_take_their_new_device_types_and_circuits_from_the_working_database()
    {
        Guid drawing = Guid.NewGuid(), oldType = Guid.NewGuid(), newType = Guid.NewGuid(), otherType = Guid.NewGuid(), circuit = Guid.NewGuid();
        using var connection = WorkingModelParts.Open(options => new DevicesModel(options), out var db);
        db.EntitiesTables.Add(new EntitiesTable { DrawingId = drawing, EntityHandle = "2A", DeviceId = Guid.NewGuid() });
        db.DeviceTypes.Add(new DeviceType { DeviceTypeId = newType, DrawingId = drawing, EntityHandle = "2A", Name = "input 2" });
        var member = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = drawing, EntityHandle = "2A" };
        db.CircuitDevices.Add(member);
        db.SaveChanges();
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        await cache.InitializeAsync(db);
        // The stale entries go into the cache only. oldType shares handle 2A with the changed
        // entity. otherType sits on 2B, which is not in the list passed below, so it must survive.
        cache.DeviceTypes.Add(oldType, new DeviceType { DeviceTypeId = oldType, DrawingId = drawing, EntityHandle = "2A", Name = "input 1" });
        cache.DeviceTypes.Add(otherType, new DeviceType { DeviceTypeId = otherType, DrawingId = drawing, EntityHandle = "2B", Name = "input 1" });
        // The helper is given only the database and the handles, so it reaches this cache through
        // the registration.
        ServiceLocator.RegisterInstance<ICacheProvider>(cache);
        try
        {
            CacheInvalidationHelper.InvalidateCacheAfterDeviceTypeUpdate(db, new List<(Guid?, string)> { (drawing, "2A") });

            Assert.Null(cache.DeviceTypes.Get(oldType));
            Assert.Equal("input 2", cache.DeviceTypes.Get(newType)!.Entity.Name);
            Assert.NotNull(cache.DeviceTypes.Get(otherType));
            Assert.Equal(circuit, cache.CircuitDevices.Get(member.CircuitDeviceId)!.Entity.CircuitId);
        }
        finally
        {
            // This runs even when an assert fails, so later tests never find this cache
            // registered.
            ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    /// <summary>The working database with drawing entities, device types and circuit devices alone.</summary>
    private sealed class DevicesModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) =>
            WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(DeviceType), typeof(CircuitDevice));
    }
}

/*
 * Checks that initializing the project cache a second time clears the dependency links of a
 * circuit device that was added by hand, using an empty in-memory SQLite database.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Program.Tests.EntityCache;

public class CacheResetTests
{
    [Fact]
    public async Task Initializing_again_drops_the_dependencies_of_rows_that_are_gone()
    {
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration
        {
            PreloadAllEntities = false, EnableChangeTracking = false, SkipAddressComputation = true
        }));
        Guid circuitId = Guid.NewGuid(), deviceId = Guid.NewGuid();
        cache.CircuitDevices.Add(deviceId, new CircuitDevice { CircuitDeviceId = deviceId, CircuitId = circuitId, EntityHandle = "A1" });
        using var db = new WorkingDbModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite("Data Source=:memory:").Options);
        await cache.InitializeAsync(db);
        Assert.True(cache.Dependencies.HasDependents(typeof(Circuit), circuitId));

        // The empty database holds no such device, so after this second run no dependency link may
        // remain at all.
        await cache.InitializeAsync(db);

        Assert.Equal(0, cache.Dependencies.DependencyCount);
    }
}

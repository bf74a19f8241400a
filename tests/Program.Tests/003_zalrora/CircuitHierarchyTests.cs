/*
 * Builds a circuit hierarchy from a cache in which two panel circuits feed each other, and checks
 * that the walk ends. The test fills an in-memory working database and a project cache by hand. It
 * registers the cache in the service locator so the hierarchy helper finds it, and clears the
 * registration afterwards.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Program.Tests.CircuitToolsTests;
using SytaRa.DependencyInjection;
using zalrora.Runtime;
using Circuit = jalnenex.workingdb.Circuit;
using Xunit;

namespace Program.Tests.ZalroraTests;

/// <summary>
/// Tests in this collection do not run in parallel, since they share the cache registered in the
/// locator.
/// </summary>
[Collection("Cache in the service locator")]
public class CircuitHierarchyTests
{
    /// <summary>
    /// Circuit R feeds panel A through a passthrough device; A feeds panel B and B feeds A back.
    /// The tree under R ends where the loop comes back to A.
    /// </summary>
    [Fact]
    public async Task Two_panels_feeding_each_other_give_a_finite_tree()
    {
        Guid drawing = Guid.NewGuid(), r = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), panel = Guid.NewGuid();
        using var connection = WorkingModelParts.Open(options => new CircuitsModel(options), out var db);
        var circuits = new[]
        {
            new Circuit { CircuitId = r, CircuitName = "R", DrawingId = drawing, EntityHandle = "PR" },
            new Circuit { CircuitId = a, CircuitName = "A", DrawingId = drawing, EntityHandle = "PA" },
            new Circuit { CircuitId = b, CircuitName = "B", DrawingId = drawing, EntityHandle = "PB" },
        };
        db.Circuits.AddRange(circuits);
        // Preloading and change tracking are off, and the rows below are added to the cache
        // directly.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        await cache.InitializeAsync(db);
        foreach (var circuit in circuits)
            cache.Circuits.Add(circuit.CircuitId, circuit);
        // Entities PA and PB both map to this one device, which allows cross-type passthrough.
        cache.Devices.Add(panel, new DeviceTable { DeviceId = panel, PnlAllowCrossTypePassthrough = true });
        foreach (var handle in new[] { "PA", "PB" })
            cache.Entities.Add((drawing, handle), new EntitiesTable { DrawingId = drawing, EntityHandle = handle, DeviceId = panel });
        // The device on R sits on PA, which is A's handle. The one on A sits on PB, which is B's
        // handle. The one on B sits on PA again, which closes the loop between A and B.
        foreach (var (circuit, handle) in new[] { (r, "PA"), (a, "PB"), (b, "PA") })
        {
            var device = new CircuitDevice { CircuitDeviceId = Guid.NewGuid(), CircuitId = circuit, DrawingId = drawing, EntityHandle = handle, DeviceTypeId = Guid.NewGuid() };
            cache.CircuitDevices.Add(device.CircuitDeviceId, device);
        }
        ServiceLocator.RegisterInstance<ICacheProvider>(cache);
        try
        {
            var tree = CircuitHierarchyHelper.BuildCircuitHierarchy(new[] { circuits[0] }, db);

            var node = Assert.Single(tree);
            var path = new List<Guid> { node.CircuitId };
            while (node.ChildCircuits.Count > 0)
            {
                // Each step goes down two levels, the single child and then its single child
                // circuit, which is the next circuit in the chain.
                node = Assert.Single(Assert.Single(node.ChildCircuits).ChildCircuits);
                path.Add(node.CircuitId);
            }
            Assert.Equal(new[] { r, a, b, a }, path);
        }
        finally
        {
            // Clears the registration so later tests do not see this cache.
            ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    /// <summary>The working database with the circuit table alone.</summary>
    private sealed class CircuitsModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) => WorkingModelParts.KeepStandalone(modelBuilder, typeof(Circuit));
    }
}

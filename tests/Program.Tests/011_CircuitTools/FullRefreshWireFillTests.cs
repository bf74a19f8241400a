using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using SytaRa.DependencyInjection;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("Cache in the service locator")]
public class FullRefreshWireFillTests
{
    /// <summary>
    /// ATREFRESH's second step ("Reloading DWG Labels and creating wires fill cache"): besides the
    /// device labels, every wire's cached wire fill is dropped, so the segment labels redrawn with
    /// it compute it again.
    /// </summary>
    [Fact]
    public void The_full_refresh_drops_every_cached_wire_fill()
    {
        using var connection = WorkingModelParts.Open(options => new LabelledModel(options), out var db);
        Guid segmentId = Guid.NewGuid();
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        cache.Segments.Add(segmentId, new SegmentTable { SegmentId = segmentId, EntityHandle = "2F" });
        cache.WireFillCalc!.CalculateWireFill(segmentId);
        Assert.True(cache.Segments.Get(segmentId)!.ComputedValues.ContainsKey("WireFill"));
        ServiceLocator.RegisterInstance<ICacheProvider>(cache);
        try
        {
            LayoutCache.ReGenerateWireFillForAllWires(db, false, false, false);

            Assert.False(cache.Segments.Get(segmentId)!.ComputedValues.ContainsKey("WireFill"));
        }
        finally
        {
            ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    /// <summary>The working database with the drawing entity and segment tables alone.</summary>
    private sealed class LabelledModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder) => WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable), typeof(SegmentTable));
    }
}

/*
 * Checks the cache refresh after a display-only segment update. An in-memory SQLite working
 * database holds the current segment row, and a project cache holds a stale copy of the same
 * segment. The cache is registered in the service locator, where the helper looks for it. After
 * the helper is called with the segment's entity handle, the cached entry must carry the
 * database's label and all four endpoint coordinates. The registration is cleared in a finally
 * block so later tests in the collection never see this cache.
 */
using AlriMex.EntityCache.Configuration;
using AlriMex.EntityCache.Core;
using CircuitTools.Data;
using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SytaRa.DependencyInjection;
using Xunit;

namespace Program.Tests.CircuitToolsTests;

[Collection("Cache in the service locator")]
public class CacheInvalidationHelperTests
{
    [Fact]
    public async Task Display_only_segment_update_copies_label_and_endpoints_from_the_database_into_the_cache()
    {
        var drawingId = Guid.NewGuid();
        var segmentId = Guid.NewGuid();
        // An in-memory SQLite database lasts only while its connection stays open, so the
        // connection is opened here and shared with the context for the whole test.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new SegmentsOnlyModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        // The database row holds the new values: label EMT 3/4 and a segment from (1,2) to (7,2).
        db.SegmentTables.Add(new SegmentTable { SegmentId = segmentId, DrawingId = drawingId, EntityHandle = "2F", Label = "EMT 3/4", StartPointX = 1, StartPointY = 2, EndPointX = 7, EndPointY = 2 });
        db.SaveChanges();

        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        // The cached copy of the same segment starts stale, with label old and zero X coordinates,
        // so every asserted field has to change.
        cache.Segments.Add(segmentId, new SegmentTable { SegmentId = segmentId, DrawingId = drawingId, EntityHandle = "2F", Label = "old", StartPointX = 0, EndPointX = 0 });
        await cache.InitializeAsync(db);
        ServiceLocator.RegisterInstance<ICacheProvider>(cache);
        try
        {
            // The helper is given the drawing and the handle 2F and finds the segment and the
            // cache on its own.
            CacheInvalidationHelper.InvalidateCacheAfterSegmentDisplayUpdate(db, drawingId, new[] { "2F" });

            var cached = cache.Segments.Get(segmentId)!.Entity;
            // Coordinates are compared as decimals (1m) because the segment's point columns hold
            // decimal values.
            Assert.Equal(("EMT 3/4", 1m, 2m, 7m, 2m), (cached.Label, cached.StartPointX, cached.StartPointY, cached.EndPointX, cached.EndPointY));
        }
        finally
        {
            // Clearing the registration keeps this cache from leaking into other tests in the
            // collection.
            ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }
}

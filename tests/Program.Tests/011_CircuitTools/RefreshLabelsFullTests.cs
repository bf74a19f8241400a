/*
 * Checks that the reset after a full update rebuilds the project cache from the working database.
 * A stale cached segment must disappear, a stored segment must reload, and the locked addresses
 * must be present. The cache is registered in the process-wide service locator for the call.
 * Because of that, the collection defined here turns off parallel runs, and the test clears the
 * registration when it ends.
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

/// <summary>Tests that register the project cache in the service locator, which every test shares.</summary>
[CollectionDefinition("Cache in the service locator", DisableParallelization = true)]
public class CacheLocatorCollection { }

/// <summary>
/// Tests sharing this collection run one at a time, so none of them sees another's cache in the
/// locator.
/// </summary>
[Collection("Cache in the service locator")]
public class RefreshLabelsFullTests
{
    /// <summary>
    /// atrefresh_labels_full behind the check, its first step (the reset before the labels are
    /// rebuilt): the cache drops what the working database no longer holds and reloads every
    /// table from it, down to the last one (locked addresses).
    /// </summary>
    [Fact]
    public async Task The_reset_reloads_the_cache_from_the_working_database()
    {
        // An in-memory SQLite database lives only while this connection stays open. The context
        // below uses this connection and never opens its own.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new CachedTablesModel(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        // Creates the schema from CachedTablesModel, which holds only the cached tables with no
        // relations.
        db.Database.EnsureCreated();
        Guid fresh = Guid.NewGuid(), stale = Guid.NewGuid(), locked = Guid.NewGuid();
        db.SegmentTables.Add(new SegmentTable { SegmentId = fresh, DrawingId = Guid.NewGuid(), EntityHandle = "2F", Label = "EMT 3/4" });
        db.LockedAddresses.Add(new LockedAddress { Guid = locked });
        db.SaveChanges();
        // Neither preloading nor change tracking is turned on, so the cache holds only what
        // InitializeAsync loads and what the test adds by hand.
        var cache = new ProjectCache(Microsoft.Extensions.Options.Options.Create(new CacheConfiguration { PreloadAllEntities = false, EnableChangeTracking = false }));
        await cache.InitializeAsync(db);
        // This segment goes only into the cache, never into the database. The reset must drop it
        // because the database does not hold it.
        cache.Segments.Add(stale, new SegmentTable { SegmentId = stale, EntityHandle = "2F", Label = "old" });
        // The helper is given only db. The assertions read this registered cache, so it is the one
        // the reset must act on.
        ServiceLocator.RegisterInstance<ICacheProvider>(cache);
        try
        {
            CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(db);

            Assert.Null(cache.Segments.Get(stale));
            Assert.Equal("EMT 3/4", cache.Segments.Get(fresh)!.Entity.Label);
            Assert.NotNull(cache.LockedAddresses.Get(locked));
        }
        finally
        {
            // Runs even when an assertion fails, so later tests in the collection start with no
            // cache registered.
            ServiceLocator.RegisterInstance<ICacheProvider>(null!);
        }
    }

    /// <summary>The working database with the tables the cache holds, and no relations between them.</summary>
    private sealed class CachedTablesModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
    {
        /// <summary>
        /// Maps each cached entity type to the name of its key property. The loop below sets these
        /// keys by name.
        /// </summary>
        private static readonly Dictionary<Type, string> Keys = new()
        {
            [typeof(Option)] = "OptionId", [typeof(EntityPropertiesTable)] = "EntityPropertyId", [typeof(AssemblyConfiguration)] = "AssemblyConfigurationId",
            [typeof(SegmentTable)] = "SegmentId", [typeof(PreviousSegmentsTable)] = "Id", [typeof(SegmentCircuits)] = "SegmentCircuitId",
            [typeof(SegmentType)] = "SegmentTypeId", [typeof(ConduitTable)] = "ConduitId", [typeof(Cable)] = "CableId",
            [typeof(CircuitDevice)] = "CircuitDeviceId", [typeof(Circuit)] = "CircuitId", [typeof(DeviceTable)] = "DeviceId",
            [typeof(DeviceType)] = "DeviceTypeId", [typeof(CircuitLimit)] = "LimitId", [typeof(LimitType)] = "TypeId",
            [typeof(Manufacturer)] = "ManufacturerGuid", [typeof(Category)] = "CategoryGuid", [typeof(ProductLine)] = "ProductLineGuid",
            [typeof(DefaultBlockDefinition)] = "BlockId", [typeof(CustomPropertiesTable)] = "CustomPropertyId", [typeof(LockedAddress)] = "Guid",
        };

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Limits the model to the cached types plus EntitiesTable. EntitiesTable is not in
            // Keys, so it gets its composite key on the next line.
            WorkingModelParts.KeepOnly(modelBuilder, Keys.Keys.Append(typeof(EntitiesTable)).ToArray());
            modelBuilder.Entity<EntitiesTable>().HasKey(e => new { e.DrawingId, e.EntityHandle });
            foreach (var type in Keys.Keys.Append(typeof(EntitiesTable)))
            {
                var entity = modelBuilder.Entity(type);
                if (Keys.TryGetValue(type, out var key))
                    entity.HasKey(key);
                // Ignores every writable property named PanelName or typed as a class from the
                // Circuit namespace, including the element type of a generic property. This leaves
                // no navigations between tables. For example, a List<Circuit> property resolves to
                // Circuit and is dropped. A Guid? resolves to Guid, a struct, and is kept, as is a
                // string.
                foreach (var property in type.GetProperties().Where(p => p.CanWrite))
                {
                    var target = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
                    if (property.Name == "PanelName" || target.Namespace == typeof(Circuit).Namespace && target.IsClass)
                        entity.Ignore(property.Name);
                }
            }
        }
    }
}

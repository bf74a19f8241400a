using jalnenex.workingdb;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Program.Tests.CircuitToolsTests;

/// <summary>Cuts the working model down to the tables a test needs.</summary>
internal static class WorkingModelParts
{
    /// <summary>The keys of the kept tables whose key EF's naming rule doesn't find.</summary>
    private static readonly Dictionary<Type, string[]> Keys = new()
    {
        [typeof(EntitiesTable)] = new[] { nameof(EntitiesTable.DrawingId), nameof(EntitiesTable.EntityHandle) },
        [typeof(CircuitLimit)] = new[] { nameof(CircuitLimit.LimitId) },
        [typeof(LimitType)] = new[] { nameof(LimitType.TypeId) },
        [typeof(DeviceTable)] = new[] { nameof(DeviceTable.DeviceId) },
        [typeof(LockedAddress)] = new[] { nameof(LockedAddress.Guid) },
        [typeof(SegmentTable)] = new[] { nameof(SegmentTable.SegmentId) },
        [typeof(LabelTable)] = new[] { nameof(LabelTable.LabelId) },
        [typeof(EntityValidationTable)] = new[] { nameof(EntityValidationTable.DrawingId), nameof(EntityValidationTable.EntityHandle) },
    };

    public static void KeepOnly(ModelBuilder modelBuilder, params Type[] kept)
    {
        foreach (var set in typeof(WorkingDbModel).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
        {
            var type = set.PropertyType.GetGenericArguments()[0];
            if (!kept.Contains(type)) modelBuilder.Ignore(type);
        }
    }

    /// <summary>Keeps the given tables alone, every navigation between them left out, each with its key.</summary>
    public static void KeepStandalone(ModelBuilder modelBuilder, params Type[] kept)
    {
        KeepOnly(modelBuilder, kept);
        foreach (var type in kept)
        {
            foreach (var property in type.GetProperties().Where(p => kept.Contains(p.PropertyType) || kept.Contains(p.PropertyType.GetGenericArguments().FirstOrDefault())))
                modelBuilder.Entity(type).Ignore(property.Name);
            if (Keys.TryGetValue(type, out var key))
                modelBuilder.Entity(type).HasKey(key);
        }
        if (kept.Contains(typeof(EntitiesTable)))
            modelBuilder.Entity<EntitiesTable>().Ignore(t => t.PanelName);
    }

    /// <summary>A cut-down working database created on an open in-memory connection, which the caller disposes.</summary>
    public static SqliteConnection Open<T>(Func<DbContextOptions<WorkingDbModel>, T> create, out T db) where T : WorkingDbModel
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        db = create(new DbContextOptionsBuilder<WorkingDbModel>().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        return connection;
    }
}

/// <summary>The working database with the drawing entity table alone.</summary>
internal sealed class EntitiesOnlyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => WorkingModelParts.KeepStandalone(modelBuilder, typeof(EntitiesTable));
}

/// <summary>The working database with the segment table alone.</summary>
internal sealed class SegmentsOnlyModel(DbContextOptions<WorkingDbModel> options) : WorkingDbModel(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => WorkingModelParts.KeepStandalone(modelBuilder, typeof(SegmentTable));
}

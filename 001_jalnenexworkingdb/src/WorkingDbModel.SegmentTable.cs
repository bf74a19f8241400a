/*
 * Maps the SegmentTable entity to the "objects5" table through EF Core's fluent API, fixing each
 * column's name, store type, nullability, length or precision and database default. One method
 * sets every column and the primary key by hand; the other hands the table mapping to a callback
 * held in TableConfigCache. Each runs against the ModelBuilder passed in, so it has effect only
 * while the model is being built.
 */
using System;
using Microsoft.EntityFrameworkCore;
namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        private void ConfigureSegmentTable(ModelBuilder builder)
        {
            // Properties are named by string, so if SegmentTable has no member of that name, EF
            // Core creates a shadow property for the column.
            builder.Entity<SegmentTable>().ToTable("objects5");
            // ValueGeneratedNever means neither EF nor the database fills this key, so each new
            // row needs its Guid set before it is saved.
            builder.Entity<SegmentTable>().Property<Guid>("SegmentId").HasColumnName("SegmentId").HasColumnType("uniqueidentifier").IsRequired().ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<Guid>("DrawingId").HasColumnName("DrawingId").HasColumnType("uniqueidentifier").IsRequired().ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<string>("EntityHandle").HasColumnName("EntityHandle").HasColumnType("nvarchar(max)").ValueGeneratedNever().HasMaxLength(16);
            // With a SQL default on a nullable bool, EF leaves the column out of an INSERT when
            // the value is null, so the database stores 0 instead of NULL; an explicit false or
            // true is sent as given.
            builder.Entity<SegmentTable>().Property<bool?>("IsMissing").HasColumnName("IsMissing").HasColumnType("bit").ValueGeneratedNever().HasDefaultValueSql("0");
            builder.Entity<SegmentTable>().Property<bool?>("IsErased").HasColumnName("IsErased").HasColumnType("bit").ValueGeneratedNever().HasDefaultValueSql("0");
            builder.Entity<SegmentTable>().Property<bool?>("IsVirtual").HasColumnName("IsVirtual").HasColumnType("bit").ValueGeneratedNever().HasDefaultValueSql("0");
            builder.Entity<SegmentTable>().Property<string>("EntityHandle1").HasColumnName("EntityHandle1").HasColumnType("nvarchar(max)").ValueGeneratedNever().HasMaxLength(16);
            builder.Entity<SegmentTable>().Property<string>("EntityHandle2").HasColumnName("EntityHandle2").HasColumnType("nvarchar(max)").ValueGeneratedNever().HasMaxLength(16);
            builder.Entity<SegmentTable>().Property<Guid?>("DrawingId1").HasColumnName("DrawingId1").HasColumnType("uniqueidentifier").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<Guid?>("DrawingId2").HasColumnName("DrawingId2").HasColumnType("uniqueidentifier").ValueGeneratedNever();
            // No default is set here, so a null HideLabel is stored as NULL rather than 0.
            builder.Entity<SegmentTable>().Property<bool?>("HideLabel").HasColumnName("HideLabel").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<Guid?>("LabelId").HasColumnName("LabelId").HasColumnType("uniqueidentifier").ValueGeneratedNever();
            // The explicit "float" store type takes precedence over the type EF would pick for a
            // decimal; HasPrecision(24, 8) is still recorded on the property.
            builder.Entity<SegmentTable>().Property<decimal?>("Length").HasColumnName("Length").HasColumnType("float").ValueGeneratedNever().HasPrecision(24, 8);
            builder.Entity<SegmentTable>().Property<decimal?>("StartPointX").HasColumnName("StartPointX").HasColumnType("float").ValueGeneratedNever().HasPrecision(24, 8);
            builder.Entity<SegmentTable>().Property<decimal?>("StartPointY").HasColumnName("StartPointY").HasColumnType("float").ValueGeneratedNever().HasPrecision(24, 8);
            builder.Entity<SegmentTable>().Property<decimal?>("EndPointX").HasColumnName("EndPointX").HasColumnType("float").ValueGeneratedNever().HasPrecision(24, 8);
            builder.Entity<SegmentTable>().Property<decimal?>("EndPointY").HasColumnName("EndPointY").HasColumnType("float").ValueGeneratedNever().HasPrecision(24, 8);
            builder.Entity<SegmentTable>().Property<string>("Label").HasColumnName("Label").HasColumnType("nvarchar(4000)").ValueGeneratedNever().HasMaxLength(4000);
            builder.Entity<SegmentTable>().Property<Guid?>("ConduitId").HasColumnName("ConduitId").HasColumnType("uniqueidentifier").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<bool?>("ShowFill").HasColumnName("ShowFill").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<bool?>("ShowWireFill").HasColumnName("ShowWireFill").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<bool?>("ShowConductorCount").HasColumnName("ShowConductorCount").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<bool?>("ShowLength").HasColumnName("ShowLength").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<bool?>("IsLocked").HasColumnName("IsLocked").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<bool?>("ShowConduitId").HasColumnName("ShowConduitId").HasColumnType("bit").ValueGeneratedNever();
            builder.Entity<SegmentTable>().Property<string>("LabelOverride").HasColumnName("LabelOverride").HasColumnType("nvarchar(1000)").ValueGeneratedNever().HasMaxLength(1000);
            // SegmentId is the only key column; DrawingId is required but is not part of the key.
            builder.Entity<SegmentTable>().HasKey("SegmentId");
        }
        private void ConfigureSegmentTableWithCallback(ModelBuilder builder)
        {
            // On the first call, the value from TableConfigCache.Instance is stored in
            // SegmentTableBuilder, and every later call reuses that cached value. This path sets
            // only the table mapping, with no per-column settings.
            builder.Entity<SegmentTable>().ToTable(TableConfigCache.SegmentTableBuilder ?? (TableConfigCache.SegmentTableBuilder = TableConfigCache.Instance.ConfigureSegmentTableBuilder));
        }
    }
}

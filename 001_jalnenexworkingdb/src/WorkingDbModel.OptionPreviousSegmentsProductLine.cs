/*
 * Maps three entity classes onto SQL Server tables through EF Core's fluent API, with one private
 * method per entity that receives the shared ModelBuilder. Each Build method names the table, sets
 * every property's column name, SQL type, nullability and value-generation rule, and finally
 * declares the primary key. ConfigurePreviousSegmentsTableMapping applies a second table
 * configuration to PreviousSegmentsTable, reusing a single delegate kept in a static slot on
 * TableConfigCache.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    private void BuildOptionEntity(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Option>().ToTable("Option");
        // The key is never generated, so the caller must assign OptionId before inserting.
        // Precision 10,0 matches int, whose largest value, 2147483647, has ten digits.
        modelBuilder.Entity<Option>().Property<int>(entity => entity.OptionId).HasColumnName("OptionId").HasColumnType<int>("int").IsRequired().ValueGeneratedNever()
            .HasPrecision(10, 0);
        // numeric(24, 8) leaves 16 integer digits and 8 fractional ones, so a size of 12.5 is
        // stored as 12.50000000.
        modelBuilder.Entity<Option>().Property<decimal>(entity => entity.TextSize).HasColumnName("TextSize").HasColumnType<decimal>("numeric(24, 8)")
            .IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(24, 8);
        modelBuilder.Entity<Option>().Property<string>(entity => entity.Font).HasColumnName("Font").HasColumnType<string>("nvarchar(100)")
            .IsRequired()
            .ValueGeneratedNever()
            .HasMaxLength(100);
        modelBuilder.Entity<Option>().Property<bool>(entity => entity.IsBold).HasColumnName("IsBold").HasColumnType<bool>("bit")
            .IsRequired()
            .ValueGeneratedNever();
        modelBuilder.Entity<Option>().Property<bool>(entity => entity.IsNumeric).HasColumnName("IsNumeric").HasColumnType<bool>("bit")
            .IsRequired()
            .ValueGeneratedNever();
        // ValueGeneratedNever comes after HasDefaultValueSql and overrides its on-add generation,
        // so EF always writes the property's own value. An unset decimal is therefore written as
        // 0, and the 1.1 default only fills rows inserted by SQL that omits this column.
        modelBuilder.Entity<Option>().Property<decimal>(entity => entity.WireOveragePercent).HasColumnName("WireOveragePercent").HasColumnType<decimal>("numeric(24, 8)")
            .HasDefaultValueSql("((1.1))")
            .IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(24, 8);
        // The 30 default behaves the same way: EF's inserts always supply TableWidth, so the
        // default never applies to them.
        modelBuilder.Entity<Option>().Property<decimal>(entity => entity.TableWidth).HasColumnName("TableWidth").HasColumnType<decimal>("numeric(24, 8)")
            .HasDefaultValueSql("((30))")
            .IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(24, 8);
        modelBuilder.Entity<Option>().Property<int?>(entity => entity.Units).HasColumnName("Units").HasColumnType<int?>("int")
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<Option>().Property<bool?>(entity => entity.CalculateWirefill).HasColumnName("CalculateWirefill").HasColumnType<bool?>("bit")
            .ValueGeneratedNever();
        // Delimiter is optional and capped at 50 characters, unlike Font, which is NOT NULL and
        // capped at 100.
        modelBuilder.Entity<Option>().Property<string>(entity => entity.Delimiter).HasColumnName("Delimiter").HasColumnType<string>("nvarchar(50)")
            .ValueGeneratedNever()
            .HasMaxLength(50);
        modelBuilder.Entity<Option>().Property<bool?>(entity => entity.ShowWirepathLabelAtDevices).HasColumnName("ShowWirepathLabelAtDevices").HasColumnType<bool?>("bit")
            .ValueGeneratedNever();
        modelBuilder.Entity<Option>().Property<bool?>(entity => entity.ShowPropertiesOnSingleLine).HasColumnName("ShowPropertiesOnSingleLine").HasColumnType<bool?>("bit")
            .ValueGeneratedNever();
        modelBuilder.Entity<Option>().Property<bool?>(entity => entity.ShowQtyInWireLabel).HasColumnName("ShowQtyInWireLabel").HasColumnType<bool?>("bit")
            .ValueGeneratedNever();
        modelBuilder.Entity<Option>().Property<bool?>(entity => entity.IgnoreWattsForCurrent).HasColumnName("IgnoreWattsForCurrent").HasColumnType<bool?>("bit")
            .ValueGeneratedNever();
        // The key is named by string, so a misspelled name fails when the model is built rather
        // than at compile time.
        modelBuilder.Entity<Option>().HasKey("OptionId");
    }

    private void BuildPreviousSegmentsTableEntity(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PreviousSegmentsTable>().ToTable("PreviousSegmentsTable");
        // Id is not generated, so every new row needs a Guid from the caller. An unset Id inserts
        // Guid.Empty, and a second such row collides on the key.
        modelBuilder.Entity<PreviousSegmentsTable>().Property<Guid>(entity => entity.Id).HasColumnName("Id").HasColumnType<Guid>("uniqueidentifier")
            .IsRequired()
            .ValueGeneratedNever();
        modelBuilder.Entity<PreviousSegmentsTable>().Property<Guid?>(entity => entity.CircuitDeviceId).HasColumnName("CircuitDeviceId").HasColumnType<Guid?>("uniqueidentifier")
            .ValueGeneratedNever();
        modelBuilder.Entity<PreviousSegmentsTable>().Property<Guid>(entity => entity.SegmentId).HasColumnName("SegmentId").HasColumnType<Guid>("uniqueidentifier")
            .IsRequired()
            .ValueGeneratedNever();
        modelBuilder.Entity<PreviousSegmentsTable>().Property<bool?>(entity => entity.IsVirtual).HasColumnName("IsVirtual").HasColumnType<bool?>("bit")
            .ValueGeneratedNever();
        modelBuilder.Entity<PreviousSegmentsTable>().Property<Guid?>(entity => entity.CircuitId).HasColumnName("CircuitId").HasColumnType<Guid?>("uniqueidentifier")
            .ValueGeneratedNever();
        modelBuilder.Entity<PreviousSegmentsTable>().HasKey("Id");
    }

    private void ConfigurePreviousSegmentsTableMapping(ModelBuilder modelBuilder)
    {
        // The ?? assignment fills the cache only while it is null. The first call reads
        // TableConfigCache.Instance, and later calls reuse the stored delegate.
        modelBuilder.Entity<PreviousSegmentsTable>().ToTable(TableConfigCache.PreviousSegmentsTableBuilder ?? (TableConfigCache.PreviousSegmentsTableBuilder = TableConfigCache.Instance.ConfigurePreviousSegmentsTable));
    }
    
    private void BuildProductLineEntity(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProductLine>().ToTable("ProductLine");
        // With a store default and ValueGeneratedOnAdd, EF leaves out a Guid.Empty key on insert
        // and reads back the value newid() produced. A non-empty Guid is sent as given.
        modelBuilder.Entity<ProductLine>().Property<Guid>(entity => entity.ProductLineGuid).HasColumnName("ProductLineGuid").HasColumnType<Guid>("uniqueidentifier")
            .HasDefaultValueSql("(newid())")
            .IsRequired()
            .ValueGeneratedOnAdd();
        // ProductLineId is separate from the Guid key. It is nullable, and nothing here makes it
        // unique.
        modelBuilder.Entity<ProductLine>().Property<int?>(entity => entity.ProductLineId).HasColumnName("ProductLineId").HasColumnType<int?>("int")
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<ProductLine>().Property<string>(entity => entity.ProductLineName).HasColumnName("ProductLineName").HasColumnType<string>("nvarchar(255)")
            .ValueGeneratedNever()
            .HasMaxLength(255);
        modelBuilder.Entity<ProductLine>().HasKey("ProductLineGuid");
    }
}

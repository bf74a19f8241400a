/*
 * Maps seven entity classes onto tables in the Amt_FireCAD_App schema with the EF Core fluent API,
 * one private method per entity plus one extra table call for SegmentType. Each method names the
 * table and each column, fixes the SQL Server column type, says whether the database or the
 * application supplies the value, and declares a single-column primary key. The methods share
 * nothing but the ModelBuilder passed in. They change the model only when they are called during
 * model building. None of them declares a relationship, so the id columns are plain values here.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    private void ConfigureSegmentType(ModelBuilder modelBuilder)
    {
        // The empty lambda picks the ToTable overload that takes a name, a schema and a table
        // builder, and it adds no table-level settings.
        modelBuilder.Entity<SegmentType>().ToTable("SegmentType", "Amt_FireCAD_App", table => { });
        // The database default newid() makes this key store-generated. On insert, EF Core leaves
        // out a key still at Guid.Empty and reads back the value SQL Server produced, while a
        // non-empty Guid set by the caller is sent unchanged.
        modelBuilder.Entity<SegmentType>()
            .Property(e => e.SegmentTypeId)
            .HasColumnName("SegmentTypeId")
            .HasColumnType("uniqueidentifier")
            .HasDefaultValueSql("(newid())")
            .IsRequired(true)
            .ValueGeneratedOnAdd();
        modelBuilder.Entity<SegmentType>()
            .Property(e => e.DrawingId)
            .HasColumnName("DrawingId")
            .HasColumnType("uniqueidentifier")
            .ValueGeneratedNever();
        // The length facet matches nvarchar(16), so EF Core's string size and the column type
        // agree, and a handle longer than 16 characters fails on save.
        modelBuilder.Entity<SegmentType>()
            .Property(e => e.EntityHandle)
            .HasColumnName("EntityHandle")
            .HasColumnType("nvarchar(16)")
            .ValueGeneratedNever()
            .HasMaxLength(16);
        // ValueGeneratedNever means the application must set these ids, because EF Core writes
        // whatever value the entity holds.
        modelBuilder.Entity<SegmentType>()
            .Property(e => e.AllowedTypeId)
            .HasColumnName("AllowedTypeId")
            .HasColumnType("uniqueidentifier")
            .ValueGeneratedNever();
        modelBuilder.Entity<SegmentType>()
            .Property(e => e.SegmentId)
            .HasColumnName("SegmentId")
            .HasColumnType("uniqueidentifier")
            .ValueGeneratedNever();
        modelBuilder.Entity<SegmentType>()
            .HasKey(e => new { e.SegmentTypeId });
    }

    private void ConfigureSegmentTypeTable(ModelBuilder modelBuilder)
    {
        // This passes only an empty builder action, so it gives no table name or schema of its own
        // and adds no settings.
        modelBuilder.Entity<SegmentType>().ToTable(table => { });
    }

    private void ConfigureSystemsTable(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SystemsTable>().ToTable("SystemsTable", "Amt_FireCAD_App");
        // The key is never generated, so callers must pick a unique SystemId before inserting. The
        // precision of 19 digits mirrors the range of bigint.
        modelBuilder.Entity<SystemsTable>()
            .Property(e => e.SystemId)
            .HasColumnName("SystemId")
            .HasColumnType("bigint")
            .IsRequired(true)
            .ValueGeneratedNever()
            .HasPrecision(19, 0);
        modelBuilder.Entity<SystemsTable>()
            .Property(e => e.SystemName)
            .HasColumnName("SystemName")
            .HasColumnType("nvarchar(255)")
            .ValueGeneratedNever()
            .HasMaxLength(255);
        modelBuilder.Entity<SystemsTable>()
            .HasKey(e => new { e.SystemId });
    }

    private void ConfigureTemplateDevice(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TemplateDevice>().ToTable("TemplateDevices", "Amt_FireCAD_App");
        // Each row ties one device to one template. Both ids are required, and only the row's own
        // Guid key is generated by the database.
        modelBuilder.Entity<TemplateDevice>()
            .Property(e => e.TemplateDeviceId)
            .HasColumnName("TemplateDeviceId")
            .HasColumnType("uniqueidentifier")
            .HasDefaultValueSql("(newid())")
            .IsRequired(true)
            .ValueGeneratedOnAdd();
        modelBuilder.Entity<TemplateDevice>()
            .Property(e => e.DeviceId)
            .HasColumnName("DeviceId")
            .HasColumnType("uniqueidentifier")
            .IsRequired(true)
            .ValueGeneratedNever();
        modelBuilder.Entity<TemplateDevice>()
            .Property(e => e.TemplateId)
            .HasColumnName("TemplateId")
            .HasColumnType("uniqueidentifier")
            .IsRequired(true)
            .ValueGeneratedNever();
        modelBuilder.Entity<TemplateDevice>()
            .HasKey(e => new { e.TemplateDeviceId });
    }

    private void ConfigureTemplateFile(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TemplateFile>().ToTable("TemplateFiles", "Amt_FireCAD_App");
        modelBuilder.Entity<TemplateFile>()
            .Property(e => e.TemplateFileId)
            .HasColumnName("TemplateFileId")
            .HasColumnType("uniqueidentifier")
            .HasDefaultValueSql("(newid())")
            .IsRequired(true)
            .ValueGeneratedOnAdd();
        modelBuilder.Entity<TemplateFile>()
            .Property(e => e.TemplateId)
            .HasColumnName("TemplateId")
            .HasColumnType("uniqueidentifier")
            .IsRequired(true)
            .ValueGeneratedNever();
        modelBuilder.Entity<TemplateFile>()
            .Property(e => e.FileName)
            .HasColumnName("FileName")
            .HasColumnType("nvarchar(255)")
            .ValueGeneratedNever()
            .HasMaxLength(255);
        // SQL Server's image type holds variable-length binary data of up to 2^31-1 bytes, so
        // whole file contents fit in one column.
        modelBuilder.Entity<TemplateFile>()
            .Property(e => e.FileBytes)
            .HasColumnName("FileBytes")
            .HasColumnType("image")
            .ValueGeneratedNever();
        // nchar(50) is fixed-length, so stored values come back padded with spaces. For example,
        // "dwg" reads back as "dwg" plus 47 trailing spaces, and comparisons in code need a Trim.
        modelBuilder.Entity<TemplateFile>()
            .Property(e => e.FileExtension)
            .HasColumnName("FileExtension")
            .HasColumnType("nchar(50)")
            .ValueGeneratedNever()
            .HasMaxLength(50);
        // Like FileExtension, this is padded to 50 characters on read.
        modelBuilder.Entity<TemplateFile>()
            .Property(e => e.SubDirectoryName)
            .HasColumnName("SubDirectoryName")
            .HasColumnType("nchar(50)")
            .ValueGeneratedNever()
            .HasMaxLength(50);
        modelBuilder.Entity<TemplateFile>()
            .HasKey(e => new { e.TemplateFileId });
    }

    private void ConfigureTemplate(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Template>().ToTable("Templates", "Amt_FireCAD_App");
        modelBuilder.Entity<Template>()
            .Property(e => e.TemplateId)
            .HasColumnName("TemplateId")
            .HasColumnType("uniqueidentifier")
            .HasDefaultValueSql("(newid())")
            .IsRequired(true)
            .ValueGeneratedOnAdd();
        // The required flag makes the column NOT NULL, so a Template cannot be saved without a
        // name.
        modelBuilder.Entity<Template>()
            .Property(e => e.TemplateName)
            .HasColumnName("TemplateName")
            .HasColumnType("nvarchar(255)")
            .IsRequired(true)
            .ValueGeneratedNever()
            .HasMaxLength(255);
        modelBuilder.Entity<Template>()
            .HasKey(e => new { e.TemplateId });
    }

    private void ConfigureVersionTable(ModelBuilder modelBuilder)
    {
        // The class is mapped to a table named Version, and its Version1 property maps to the
        // Version column.
        modelBuilder.Entity<VersionTable>().ToTable("Version", "Amt_FireCAD_App");
        // The key is never generated, so the caller supplies VersionId.
        modelBuilder.Entity<VersionTable>()
            .Property(e => e.VersionId)
            .HasColumnName("VersionId")
            .HasColumnType("int")
            .IsRequired(true)
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<VersionTable>()
            .Property(e => e.Version1)
            .HasColumnName("Version")
            .HasColumnType("int")
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        // The legacy non-Unicode text type has no length facet here, so EF Core sets no size limit
        // on this string.
        modelBuilder.Entity<VersionTable>()
            .Property(e => e.LastCatalogOpened)
            .HasColumnName("LastCatalogOpened")
            .HasColumnType("text")
            .ValueGeneratedNever();
        modelBuilder.Entity<VersionTable>()
            .HasKey(e => new { e.VersionId });
    }

    private void ConfigureVoltageType(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<VoltageType>().ToTable("VoltageType", "Amt_FireCAD_App");
        // The key is the database-generated Guid mapped to the column spelled VoltageTypeGUID. The
        // int VoltageTypeId is an ordinary column that the application fills in.
        modelBuilder.Entity<VoltageType>()
            .Property(e => e.VoltageTypeGuid)
            .HasColumnName("VoltageTypeGUID")
            .HasColumnType("uniqueidentifier")
            .HasDefaultValueSql("(newid())")
            .IsRequired(true)
            .ValueGeneratedOnAdd();
        modelBuilder.Entity<VoltageType>()
            .Property(e => e.VoltageTypeId)
            .HasColumnName("VoltageTypeId")
            .HasColumnType("int")
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        // This column is required and fixed-length, so it cannot be null and comes back padded
        // with spaces to 50 characters.
        modelBuilder.Entity<VoltageType>()
            .Property(e => e.VoltageType1)
            .HasColumnName("VoltageType")
            .HasColumnType("nchar(50)")
            .IsRequired(true)
            .ValueGeneratedNever()
            .HasMaxLength(50);
        modelBuilder.Entity<VoltageType>()
            .HasKey(e => new { e.VoltageTypeGuid });
    }

}

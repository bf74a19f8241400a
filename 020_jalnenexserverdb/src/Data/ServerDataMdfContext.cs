/*
 * Maps a SQL Server database of devices, circuits, templates, categories, manufacturers and
 * projects onto Entity Framework Core entity sets: one DbSet per table, plus one keyless view. A
 * context built with injected options stores its connection string in the static ConnectionString,
 * which every instance shares, and applies pending migrations at once. A context built without
 * options gets its SQL Server connection in OnConfiguring, from the scdbConnectionString entry of
 * amtssettings.json. OnModelCreating sets keys, key generation, two many-to-many join tables, a
 * trigger declaration and the relationships that naming conventions cannot infer. It calls
 * OnModelCreatingPartial last, so that method's settings apply on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using jalnenex.serverdb.Models;
using System.Linq.Expressions;

namespace jalnenex.serverdb.Data;

public class ServerDataMdfContext : DbContext
{
    /// <summary>
    /// Static, so every context in the process shares one value. Each options-built context
    /// overwrites it with its own connection string, and the parameterless constructor leaves it
    /// unchanged.
    /// </summary>
    public static string? ConnectionString { get; set; }
    /// <summary>
    /// Used without injected options: OnConfiguring then supplies the connection, and no migration
    /// runs here.
    /// </summary>
    public ServerDataMdfContext()
    {
    }

    public ServerDataMdfContext(DbContextOptions<ServerDataMdfContext> options)
        : base(options)
    {
        // Both steps run on every construction. If either throws, the exception is discarded and
        // construction still completes, so ConnectionString keeps its earlier value when reading
        // it fails, and the schema may stay unmigrated.
        try
        {
            ConnectionString = this.Database.GetConnectionString();
            // Applies any migrations not yet recorded in the database, creating the database if it
            // is absent, before the context is handed to the caller.
            this.Database.Migrate();
        }
        catch (System.Exception ex) { }
    }

    public virtual DbSet<AssemblyPartsTable> AssemblyPartsTables { get; set; }

    public virtual DbSet<Cable> Cables { get; set; }

    public virtual DbSet<Category> Categories { get; set; }

    public virtual DbSet<CircuitClass> CircuitClasses { get; set; }

    public virtual DbSet<CircuitLimitTemplate> CircuitLimitTemplates { get; set; }

    public virtual DbSet<CircuitTemplate> CircuitTemplates { get; set; }

    public virtual DbSet<CircuitTemplateDevice> CircuitTemplateDevices { get; set; }

    public virtual DbSet<CircuitTemplateGroup> CircuitTemplateGroups { get; set; }

    public virtual DbSet<ConduitTable> ConduitTables { get; set; }

    public virtual DbSet<CustomPropertiesTable> CustomPropertiesTables { get; set; }

    public virtual DbSet<DefaultBlockDefinition> DefaultBlockDefinitions { get; set; }

    public virtual DbSet<DeviceDetail> DeviceDetails { get; set; }

    public virtual DbSet<DeviceTable> DeviceTables { get; set; }

    public virtual DbSet<DeviceTypeTemplate> DeviceTypeTemplates { get; set; }

    public virtual DbSet<DeviceTypeTemplateDevice> DeviceTypeTemplateDevices { get; set; }

    public virtual DbSet<DeviceTypeTemplateGroup> DeviceTypeTemplateGroups { get; set; }

    public virtual DbSet<LimitType> LimitTypes { get; set; }

    public virtual DbSet<MainCircuitType> MainCircuitTypes { get; set; }

    public virtual DbSet<Manufacturer> Manufacturers { get; set; }

    /// <summary>
    /// Read-only source: it is configured below as keyless and mapped to a view, so it can be
    /// queried but its rows cannot be tracked or saved.
    /// </summary>
    public virtual DbSet<PartialDefaultBlockDefinitionsView> PartialDefaultBlockDefinitionsViews { get; set; }

    public virtual DbSet<PnlCircuitFunction> PnlCircuitFunctions { get; set; }

    public virtual DbSet<PnlDeviceFunction> PnlDeviceFunctions { get; set; }

    public virtual DbSet<PnlFunctionValuesEnum> PnlFunctionValuesEnums { get; set; }

    public virtual DbSet<PnlLoopTypeEnum> PnlLoopTypeEnums { get; set; }

    public virtual DbSet<PnlPointTypeEnum> PnlPointTypeEnums { get; set; }

    public virtual DbSet<ProductLine> ProductLines { get; set; }

    public virtual DbSet<ProjectInfo> ProjectInfos { get; set; }

    public virtual DbSet<SystemsTable> SystemsTables { get; set; }

    public virtual DbSet<Template> Templates { get; set; }

    public virtual DbSet<TemplateDevice> TemplateDevices { get; set; }

    public virtual DbSet<TemplateFile> TemplateFiles { get; set; }

    /// <summary>
    /// Fully qualified so it does not clash with System.Version, brought in by the System import.
    /// </summary>
    public virtual DbSet<jalnenex.serverdb.Models.Version> Versions { get; set; }

    public virtual DbSet<VoltageType> VoltageTypes { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
    // Because && binds tighter than ||, this reads: not configured, or (no relational extension
    // carries a connection string or connection, and every extension is relational or core). In
    // both cases the context has no usable database, so SQL Server is added. Options that already
    // carry a connection, or carry another provider's extensions, are left alone. The #warning
    // line is a compiler directive, so the UseSqlServer call is the body of the if.
    if( !optionsBuilder.IsConfigured || !optionsBuilder.Options.Extensions.OfType<Microsoft.EntityFrameworkCore.Infrastructure.RelationalOptionsExtension>().Any(ext => !string.IsNullOrEmpty(ext.ConnectionString) || ext.Connection != null) && !optionsBuilder.Options.Extensions.Any(ext => !(ext is Microsoft.EntityFrameworkCore.Infrastructure.RelationalOptionsExtension) && !(ext is Microsoft.EntityFrameworkCore.Infrastructure.CoreOptionsExtension)))
#warning To protect potentially sensitive information in your connection string, you should move it out of source code. You can avoid scaffolding the connection string by using the Name= syntax to read it from configuration - see https://go.microsoft.com/fwlink/?linkid=2131148. For more guidance on storing connection strings, see https://go.microsoft.com/fwlink/?LinkId=723263.
        optionsBuilder.UseSqlServer(getConnectionString("scdbConnectionString"));

        // Runs whether or not a connection was added above.
        base.OnConfiguring(optionsBuilder);
    }

    /// <summary>
    /// Builds a fresh configuration on each call, so changes to the file are seen the next time a
    /// context configures itself. The file is optional, so a missing file raises no error and the
    /// lookup returns null. The name is read from the ConnectionStrings section, as in
    /// ConnectionStrings:scdbConnectionString.
    /// </summary>
    private static string getConnectionString(string connectionStringName)
    {
        var config = new ConfigurationBuilder()
           .AddJsonFile("amtssettings.json", true, false)
           .Build();

        return config.GetConnectionString(connectionStringName);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AssemblyPartsTable>(entity =>
        {
            entity.Property(e => e.AssemblyPartsTableId).HasDefaultValue(Guid.NewGuid());
        });

        modelBuilder.Entity<Cable>(entity =>
        {
            entity.Property(e => e.CableId).HasDefaultValue(Guid.NewGuid());
        });

        modelBuilder.Entity<Category>(entity =>
        {
            // CategoryGuid fits neither the Id nor the CategoryId naming rule, so the key is
            // declared explicitly; the same holds for the other HasKey calls below.
            entity.HasKey(e => e.CategoryGuid);
            // The column's database default is newid(), so each row inserted without a value gets
            // its own GUID from SQL Server.
            entity.Property(e => e.CategoryGuid).HasDefaultValueSql("(newid())");
        });

        modelBuilder.Entity<CircuitClass>(entity =>
        {
            entity.HasKey(e => e.ClassGuid);

            // Many-to-many with no join class: the shared-type entity ProjectCircuitClassMap holds
            // CircuitClassId and ProjectId, and together they form its key, so a class links to a
            // given project at most once. No delete behavior is set, so these required links use
            // the default cascade.
            entity.HasMany(d => d.ProjectCircuitClasses).WithMany(p => p.CircuitClasses)
                .UsingEntity<Dictionary<string, object>>(
                    "ProjectCircuitClassMap",
                    r => r.HasOne<ProjectInfo>().WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("FK_ProjectCircuitClassMap_ProjectInfo"),
                    l => l.HasOne<CircuitClass>().WithMany()
                        .HasForeignKey("CircuitClassId")
                        .HasConstraintName("FK_ProjectCircuitClassMap_CircuitClasses"),
                    j =>
                    {
                        j.HasKey("CircuitClassId", "ProjectId");
                        j.ToTable("ProjectCircuitClassMap");
                    });
        });

        modelBuilder.Entity<CircuitLimitTemplate>(entity =>
        {
            entity.HasKey(e => e.LimitTemplateId);

            // The caller must assign LimitTemplateId before saving, because neither EF nor the
            // database generates it. The same applies to every ValueGeneratedNever key below.
            entity.Property(e => e.LimitTemplateId).ValueGeneratedNever();
        });

        modelBuilder.Entity<CircuitTemplate>(entity =>
        {
            entity.Property(e => e.CircuitTemplateId).ValueGeneratedNever();
        });

        modelBuilder.Entity<CircuitTemplateDevice>(entity =>
        {
            entity.Property(e => e.CircuitTemplateDeviceId).ValueGeneratedNever();
        });

        modelBuilder.Entity<CircuitTemplateGroup>(entity =>
        {
            entity.Property(e => e.CircuitTemplateGroupId).ValueGeneratedNever();
        });

        modelBuilder.Entity<ConduitTable>(entity =>
        {
            entity.HasKey(e => e.ConduitId);

            entity.Property(e => e.ConduitId).HasDefaultValue(Guid.NewGuid());
        });

        modelBuilder.Entity<CustomPropertiesTable>(entity =>
        {
            entity.HasKey(e => e.CustomPropertyId);

            entity.Property(e => e.CustomPropertyId).HasDefaultValue(Guid.NewGuid());
        });

        modelBuilder.Entity<DefaultBlockDefinition>(entity =>
        {
            entity.HasKey(e => e.BlockId);

            entity.Property(e => e.BlockId).HasDefaultValueSql("(newid())");
        });

        modelBuilder.Entity<DeviceDetail>(entity =>
        {
            entity.HasKey(e => e.DetailId);

            entity.Property(e => e.DetailId).HasDefaultValue(Guid.NewGuid());
        });

        modelBuilder.Entity<DeviceTable>(entity =>
        {
            entity.HasKey(e => e.DeviceId);

            // Declaring the trigger makes EF Core save to this table without a bare OUTPUT clause,
            // which SQL Server rejects on tables that have enabled triggers.
            entity.ToTable(tb => tb.HasTrigger("tU_DeviceTable"));

            entity.Property(e => e.DeviceId).HasDefaultValue(Guid.NewGuid());
        });

        modelBuilder.Entity<DeviceTypeTemplate>(entity =>
        {
            entity.Property(e => e.DeviceTypeTemplateId).ValueGeneratedNever();
        });

        modelBuilder.Entity<DeviceTypeTemplateDevice>(entity =>
        {
            entity.Property(e => e.DeviceTypeTemplateDeviceId).ValueGeneratedNever();
        });

        modelBuilder.Entity<DeviceTypeTemplateGroup>(entity =>
        {
            entity.Property(e => e.DeviceTypeTemplateGroupId).ValueGeneratedNever();
        });

        modelBuilder.Entity<LimitType>(entity =>
        {
            entity.HasKey(e => e.TypeId);

            entity.Property(e => e.TypeId).ValueGeneratedNever();
        });

        modelBuilder.Entity<MainCircuitType>(entity =>
        {
            entity.Property(e => e.MainCircuitTypeId).ValueGeneratedNever();
        });

        modelBuilder.Entity<Manufacturer>(entity =>
        {
            entity.HasKey(e => e.ManufacturerGuid);
            // Same database-side newid() default as CategoryGuid.
            entity.Property(e => e.ManufacturerGuid).HasDefaultValueSql("(newid())");
        });

        modelBuilder.Entity<PartialDefaultBlockDefinitionsView>(entity =>
        {
            // No primary key exists on the view, so EF reads its rows without identity resolution
            // or change tracking.
            entity.HasNoKey();
            entity.ToView("PartialDefaultBlockDefinitionsView");
        });

        modelBuilder.Entity<PnlCircuitFunction>(entity =>
        {
            // These Id values come from the caller, so inserts must set them explicitly.
            entity.Property(e => e.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<PnlDeviceFunction>(entity =>
        {
            entity.Property(e => e.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<PnlFunctionValuesEnum>(entity =>
        {
            entity.Property(e => e.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<PnlLoopTypeEnum>(entity =>
        {
            entity.Property(e => e.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<PnlPointTypeEnum>(entity =>
        {
            entity.Property(e => e.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<ProductLine>(entity =>
        {
            // Unlike ManufacturerGuid, this key has no database default, so every new product line
            // needs its GUID set in code.
            entity.HasKey(e => e.ProductLineGuid);
            entity.Property(e => e.ProductLineGuid).ValueGeneratedNever();
        });

        modelBuilder.Entity<ProjectInfo>(entity =>
        {
            entity.HasKey(e => e.ProjectId);

            entity.Property(e => e.ProjectId).ValueGeneratedNever();

            // Projects and systems are linked through ProjectSystemMap, keyed by (ProjectId,
            // SystemId). ClientSetNull on both sides means the database takes no cascading action,
            // so deleting a project or system does not itself remove its ProjectSystemMap rows.
            entity.HasMany(d => d.Systems).WithMany(p => p.ProjectInfos)
                .UsingEntity<Dictionary<string, object>>(
                    "ProjectSystemMap",
                    r => r.HasOne<SystemsTable>().WithMany()
                        .HasForeignKey("SystemId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .HasConstraintName("FK_ProjectSystemMap_SystemsTable"),
                    l => l.HasOne<ProjectInfo>().WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .HasConstraintName("FK_ProjectSystemMap_ProjectInfo"),
                    j =>
                    {
                        j.HasKey("ProjectId", "SystemId");
                        j.ToTable("ProjectSystemMap");
                    });
        });

        modelBuilder.Entity<SystemsTable>(entity =>
        {
            entity.HasKey(e => e.SystemId);

            entity.Property(e => e.SystemId).ValueGeneratedNever();
        });

        modelBuilder.Entity<Template>(entity =>
        {
            entity.Property(e => e.TemplateId).ValueGeneratedNever();
        });

        modelBuilder.Entity<TemplateDevice>(entity =>
        {
            entity.Property(e => e.TemplateDeviceId).ValueGeneratedNever();
        });

        modelBuilder.Entity<TemplateFile>(entity =>
        {
            entity.Property(e => e.TemplateFileId).ValueGeneratedNever();
        });

        modelBuilder.Entity<jalnenex.serverdb.Models.Version>(entity =>
        {
            entity.Property(e => e.VersionId).ValueGeneratedNever();
        });

        modelBuilder.Entity<VoltageType>(entity =>
        {
            entity.HasKey(e => e.VoltageTypeGuid);

            entity.Property(e => e.VoltageTypeGuid).HasDefaultValue(Guid.NewGuid());
        });

        // The links whose keys the navigation names do not give; the others follow the naming
        // conventions.
        modelBuilder.Entity<AssemblyPartsTable>(entity =>
        {
            // AssemblyPartsTable has two links, AssemblyDevice and SubPartDevice. Each is tied to
            // its own inverse collection and foreign key, so EF keeps them as two separate
            // relationships instead of guessing a pairing.
            entity.HasOne(d => d.AssemblyDevice).WithMany(p => p.AssemblyPartsTableAssemblyDevices).HasForeignKey(d => d.AssemblyDeviceId);
            entity.HasOne(d => d.SubPartDevice).WithMany(p => p.AssemblyPartsTableSubPartDevices).HasForeignKey(d => d.SubPartDeviceId);
        });

        modelBuilder.Entity<DeviceTable>(entity =>
        {
            // Block, PtpBlock and RiserBlock, like Category and SubCategory1 to SubCategory3, each
            // get a distinct inverse collection and key column. That lets one device reference up
            // to three blocks and four categories independently.
            entity.HasOne(d => d.Block).WithMany(p => p.DeviceTableBlocks).HasForeignKey(d => d.BlockId);
            entity.HasOne(d => d.PtpBlock).WithMany(p => p.DeviceTablePtpBlocks).HasForeignKey(d => d.PtpBlockId);
            entity.HasOne(d => d.RiserBlock).WithMany(p => p.DeviceTableRiserBlocks).HasForeignKey(d => d.RiserBlockId);
            entity.HasOne(d => d.Category).WithMany(p => p.DeviceTableCategories).HasForeignKey(d => d.CategoryGuid);
            entity.HasOne(d => d.SubCategory1).WithMany(p => p.DeviceTableSubCategory1s).HasForeignKey(d => d.SubCategory1Guid);
            entity.HasOne(d => d.SubCategory2).WithMany(p => p.DeviceTableSubCategory2s).HasForeignKey(d => d.SubCategory2Guid);
            entity.HasOne(d => d.SubCategory3).WithMany(p => p.DeviceTableSubCategory3s).HasForeignKey(d => d.SubCategory3Guid);
            entity.HasOne(d => d.Manufacturer).WithMany(p => p.DeviceTables).HasForeignKey(d => d.ManufacturerGuid);
            entity.HasOne(d => d.ProductLine).WithMany(p => p.DeviceTables).HasForeignKey(d => d.ProductLineGuid);
        });

        // The navigation is named ManufacturerNavigation, which does not prefix ManufacturerGuid,
        // so convention would not find this key column.
        modelBuilder.Entity<Cable>().HasOne(d => d.ManufacturerNavigation).WithMany(p => p.Cables).HasForeignKey(d => d.ManufacturerGuid);
        modelBuilder.Entity<CircuitTemplate>().HasOne(d => d.Class).WithMany(p => p.CircuitTemplates).HasForeignKey(d => d.ClassGuid);
        // Both templates use a navigation named Type with key TypeId. Naming the inverse
        // collections explicitly keeps CircuitLimitTemplates and DeviceTypeTemplates bound to the
        // right relationship.
        modelBuilder.Entity<CircuitLimitTemplate>().HasOne(d => d.Type).WithMany(p => p.CircuitLimitTemplates).HasForeignKey(d => d.TypeId);
        modelBuilder.Entity<DeviceTypeTemplate>().HasOne(d => d.Type).WithMany(p => p.DeviceTypeTemplates).HasForeignKey(d => d.TypeId);
        modelBuilder.Entity<DeviceTypeTemplate>().HasOne(d => d.VoltageType).WithMany(p => p.DeviceTypeTemplates).HasForeignKey(d => d.VoltageTypeGuid);

        // Called last, so whatever it configures is applied on top of the mappings above.
        OnModelCreatingPartial(modelBuilder);
    }

    private void OnModelCreatingPartial(ModelBuilder modelBuilder)
    {
        // Declares the tU_DeviceTable trigger on DeviceTable again, after all other mappings. The
        // name matches the earlier declaration in OnModelCreating.
        modelBuilder.Entity<DeviceTable>().ToTable(tb => tb.HasTrigger("tU_DeviceTable"));
    }
}

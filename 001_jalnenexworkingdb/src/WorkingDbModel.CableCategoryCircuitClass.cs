/*
 * Configures the Entity Framework Core mappings for the Cable, Category and CircuitClass entities:
 * table, schema, column names, SQL types, precision, length limits, defaults and primary keys.
 * Each method takes the ModelBuilder and must run while the model is being built, before the
 * context is queried. Every table, column, type and default name comes from a StringCache.jh
 * lookup. All three tables share one schema lookup, and columns of the same kind share one type
 * lookup.
 */
using SytaRa;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    /// <summary>
    /// Maps Cable with CableId as the key. The application assigns that id, and EF never generates
    /// it. Only CableId, PartNumber, CapacitancePfFt, ResistanceMft and AWG are marked required
    /// here.
    /// </summary>
    private void ConfigureCable(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Cable>().ToTable(StringCache.jh(-1296346251), StringCache.jh(-1296346436));
        // ValueGeneratedNever means every new Cable must have its CableId set before SaveChanges,
        // because neither EF nor the database supplies one.
        modelBuilder.Entity<Cable>().Property((Cable c) => c.CableId).HasColumnName(StringCache.jh(-1296346270)).HasColumnType(StringCache.jh(-1296346428))
            .IsRequired()
            .ValueGeneratedNever();
        // HasMaxLength(100) limits the string to 100 characters in the model. EF's length checks
        // and schema output follow this value, not the type lookup.
        modelBuilder.Entity<Cable>().Property((Cable c) => c.Manufacturer).HasColumnName(StringCache.jh(-1296346224)).HasColumnType(StringCache.jh(-1296346237))
            .ValueGeneratedNever()
            .HasMaxLength(100);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.PartNumber).HasColumnName(StringCache.jh(-1296346185)).HasColumnType(StringCache.jh(-1296346237))
            .IsRequired()
            .ValueGeneratedNever()
            .HasMaxLength(100);
        // The two electrical values share one decimal type lookup and Precision(24,8): 24 digits
        // in all, 8 of them after the point. HasDefaultValueSql lets the database fill the column
        // when EF leaves it out of an INSERT.
        modelBuilder.Entity<Cable>().Property((Cable c) => c.CapacitancePfFt).HasColumnName(StringCache.jh(-1296346200)).HasColumnType(StringCache.jh(-1296346146))
            .IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(24, 8)
            .HasDefaultValueSql(StringCache.jh(-1296346126));
        modelBuilder.Entity<Cable>().Property((Cable c) => c.ResistanceMft).HasColumnName(StringCache.jh(-1296346118)).HasColumnType(StringCache.jh(-1296346146))
            .IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(24, 8)
            .HasDefaultValueSql(StringCache.jh(-1296346126));
        // AWG uses the integer-like type lookup with precision (10,0), meaning no decimal places.
        // It shares one default lookup with the two electrical columns.
        modelBuilder.Entity<Cable>().Property((Cable c) => c.AWG).HasColumnName(StringCache.jh(-1296346130)).HasColumnType(StringCache.jh(-1296348136))
            .IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(10, 0)
            .HasDefaultValueSql(StringCache.jh(-1296346126));
        // NominalOD has the same decimal type and precision as the electrical values but is
        // neither required nor given a default.
        modelBuilder.Entity<Cable>().Property((Cable c) => c.NominalOD).HasColumnName(StringCache.jh(-1296348158)).HasColumnType(StringCache.jh(-1296346146))
            .ValueGeneratedNever()
            .HasPrecision(24, 8);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.ManufacturerId).HasColumnName(StringCache.jh(-1296348110)).HasColumnType(StringCache.jh(-1296348136))
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.ProductLineId).HasColumnName(StringCache.jh(-1296348121)).HasColumnType(StringCache.jh(-1296348136))
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.Model).HasColumnName(StringCache.jh(-1296348069)).HasColumnType(StringCache.jh(-1296346237))
            .ValueGeneratedNever()
            .HasMaxLength(100);
        // Description and ClassDescription both use the same type lookup with a limit of 4000
        // characters.
        modelBuilder.Entity<Cable>().Property((Cable c) => c.Description).HasColumnName(StringCache.jh(-1296345110)).HasColumnType(StringCache.jh(-1296348089))
            .ValueGeneratedNever()
            .HasMaxLength(4000);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.Conductors).HasColumnName(StringCache.jh(-1296348036)).HasColumnType(StringCache.jh(-1296348136))
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.Label).HasColumnName(StringCache.jh(-1296348051)).HasColumnType(StringCache.jh(-1296348007))
            .ValueGeneratedNever()
            .HasMaxLength(50);
        modelBuilder.Entity<Cable>().Property((Cable c) => c.ManufacturerGuid).HasColumnName(StringCache.jh(-1296348020)).HasColumnType(StringCache.jh(-1296346428))
            .ValueGeneratedNever();
        // The key name comes from the same lookup used for CableId's column name.
        modelBuilder.Entity<Cable>().HasKey(StringCache.jh(-1296346270));
    }

    /// <summary>
    /// Maps Category with CategoryGuid as the key. The database, not the application, generates the
    /// key.
    /// </summary>
    private void ConfigureCategory(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Category>().ToTable(StringCache.jh(-1296347997), StringCache.jh(-1296346436));
        // ValueGeneratedOnAdd together with HasDefaultValueSql means an unset Guid is left out of
        // the INSERT, and the database default generates it. The same default lookup is reused for
        // ClassGuid.
        modelBuilder.Entity<Category>().Property((Category c) => c.CategoryGuid).HasColumnName(StringCache.jh(-1296347948)).HasColumnType(StringCache.jh(-1296346428))
            .IsRequired()
            .ValueGeneratedOnAdd()
            .HasDefaultValueSql(StringCache.jh(-1296347961));
        modelBuilder.Entity<Category>().Property((Category c) => c.CategoryName).HasColumnName(StringCache.jh(-1296347905)).HasColumnType(StringCache.jh(-1296346364))
            .ValueGeneratedNever()
            .HasMaxLength(255);
        // CategoryId is an ordinary numeric column here, not the key, and it is not marked
        // required.
        modelBuilder.Entity<Category>().Property((Category c) => c.CategoryId).HasColumnName(StringCache.jh(-1296347886)).HasColumnType(StringCache.jh(-1296348136))
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<Category>().Property((Category c) => c.CategoryReportOrder).HasColumnName(StringCache.jh(-1296347901)).HasColumnType(StringCache.jh(-1296348136))
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<Category>().HasKey(StringCache.jh(-1296347948));
    }

    /// <summary>
    /// Maps CircuitClass the same way as Category: a database-generated Guid key plus a numeric id,
    /// a name and a description.
    /// </summary>
    private void ConfigureCircuitClass(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CircuitClass>().ToTable(StringCache.jh(-1296347843), StringCache.jh(-1296346436));
        modelBuilder.Entity<CircuitClass>().Property((CircuitClass c) => c.ClassGuid).HasColumnName(StringCache.jh(-1296347822)).HasColumnType(StringCache.jh(-1296346428))
            .IsRequired()
            .ValueGeneratedOnAdd()
            .HasDefaultValueSql(StringCache.jh(-1296347961));
        // ClassId, like CategoryId, is not part of the key and is not generated.
        modelBuilder.Entity<CircuitClass>().Property((CircuitClass c) => c.ClassId).HasColumnName(StringCache.jh(-1296347838)).HasColumnType(StringCache.jh(-1296348136))
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
        modelBuilder.Entity<CircuitClass>().Property((CircuitClass c) => c.ClassName).HasColumnName(StringCache.jh(-1296347792)).HasColumnType(StringCache.jh(-1296346237))
            .ValueGeneratedNever()
            .HasMaxLength(100);
        modelBuilder.Entity<CircuitClass>().Property((CircuitClass c) => c.ClassDescription).HasColumnName(StringCache.jh(-1296347808)).HasColumnType(StringCache.jh(-1296348089))
            .ValueGeneratedNever()
            .HasMaxLength(4000);
        modelBuilder.Entity<CircuitClass>().HasKey(StringCache.jh(-1296347822));
    }
}

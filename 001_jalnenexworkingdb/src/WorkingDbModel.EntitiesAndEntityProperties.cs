/*
 * Maps the EntitiesTable and EntityPropertiesTable classes onto database tables for EF Core,
 * taking table names, column names and column types from StringCache.jh and
 * TableConfigCache.Instance rather than writing them inline. Each method adds to the same
 * ModelBuilder, and the two that configure EntityPropertiesTable both set its table, so a later
 * ToTable replaces an earlier one and their call order decides the mapping.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    
    // ============================================================
    // Entity Configurations for Entities and Entity-Properties
    // ============================================================
    private void ConfigureEntitiesTable(ModelBuilder theModelBuilder)
    {
        // Only the table is set here; columns follow EF Core's conventions for EntitiesTable.
        theModelBuilder.Entity<EntitiesTable>(entity =>
            entity.ToTable(TableConfigCache.Instance.czi)
        );
    }

    private void ConfigureEntityPropertiesTable(ModelBuilder theModelBuilder)
    {
        theModelBuilder.Entity<EntityPropertiesTable>(entity =>
        {
            // Sets table name and schema, plus TableConfigCache.Instance.czh as the third
            // argument.
            entity.ToTable(StringCache.jh(-1296336263), StringCache.jh(-1296346436), TableConfigCache.Instance.czh);

            // ValueGeneratedNever means EF Core supplies no key value, so callers must set
            // EntityPropertyId before inserting.
            entity.Property(e => e.EntityPropertyId)
                .HasColumnType(StringCache.jh(-1296346428))
                .HasColumnName(StringCache.jh(-1296336235))
                .IsRequired()
                .ValueGeneratedNever();
            entity.Property(e => e.EntityPropertyName)
                .HasColumnType(StringCache.jh(-1296346364))
                .HasColumnName(StringCache.jh(-1296336244))
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(255);
            entity.Property(e => e.EntityPropertyValue)
                .HasColumnType(StringCache.jh(-1296348440))
                .HasColumnName(StringCache.jh(-1296336219))
                .IsRequired()
                .ValueGeneratedNever();
            entity.Property(e => e.IsAttribute)
                .HasColumnType(StringCache.jh(-1296347661))
                .HasColumnName(StringCache.jh(-1296350013))
                .IsRequired()
                .ValueGeneratedNever();
            entity.Property(e => e.DrawingId)
                .HasColumnType(StringCache.jh(-1296346428))
                .HasColumnName(StringCache.jh(-1296346903))
                .IsRequired()
                .ValueGeneratedNever();
            // A length limit of 16 caps handle strings at 16 characters.
            entity.Property(e => e.EntityHandle)
                .HasColumnType(StringCache.jh(-1296346351))
                .HasColumnName(StringCache.jh(-1296346855))
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(16);
            // Precision (10, 0) stores whole numbers of up to 10 digits; without IsRequired,
            // nullability follows the property's CLR type.
            entity.Property(e => e.LabelOrder)
                .HasColumnType(StringCache.jh(-1296348136))
                .HasColumnName(StringCache.jh(-1296349963))
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
            // HasKey by string matches a property name, not a column name; it reuses the lookup
            // that named EntityPropertyId's column.
            entity.HasKey(new[] { StringCache.jh(-1296336235) });
        });
    }

    private void ConfigureEntityPropertiesMapping(ModelBuilder theModelBuilder)
    {
        // Runs on the same entity as ConfigureEntityPropertiesTable; whichever runs later sets the
        // table.
        theModelBuilder.Entity<EntityPropertiesTable>(entity =>
            entity.ToTable(TableConfigCache.Instance.czi)
        );
    }
}

/*
 * Maps three entity classes onto database tables by configuring a ModelBuilder, one private method
 * per entity, inside the partial WorkingDbModel context. Every table, schema, column name, column
 * type and SQL fragment is fetched from StringCache.jh by number rather than written out. All
 * three tables land in the same schema, since each ToTable call passes the same second lookup. The
 * conduit entity's computed-column SQL is set in a separate method from the rest of its mapping,
 * and both methods adjust the same DynTotalArea property builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        private void ConfigureConduitTable(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ConduitTable>().ToTable(StringCache.jh(-1296348175), StringCache.jh(-1296346436));
            // When ConduitId still holds its CLR default, EF leaves it out of the INSERT so the
            // default SQL supplies it, then reads the stored value back. The key set further down
            // is named with the same lookup as this column name.
            modelBuilder.Entity<ConduitTable>().Property(x => x.ConduitId).HasColumnName(StringCache.jh(-1296348188)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedOnAdd()
                .HasDefaultValueSql(StringCache.jh(-1296347961));
            modelBuilder.Entity<ConduitTable>().Property(x => x.Size).HasColumnName(StringCache.jh(-1296350188)).HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever()
                .HasMaxLength(50);
            // Precision 24 with scale 8 leaves 16 digits before the decimal point and 8 after, so
            // 12.5 is stored exactly but a value with 17 integer digits does not fit.
            modelBuilder.Entity<ConduitTable>().Property(x => x.InnerDiameterIn).HasColumnName(StringCache.jh(-1296350177)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever()
                .HasPrecision(24, 8);
            modelBuilder.Entity<ConduitTable>().Property(x => x.Name).HasColumnName(StringCache.jh(-1296350155)).HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever()
                .HasMaxLength(50);
            modelBuilder.Entity<ConduitTable>().Property(x => x.Description).HasColumnName(StringCache.jh(-1296345110)).HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever()
                .HasMaxLength(50);
            // Marked as generated on add and update, so EF never sends DynTotalArea in INSERT or
            // UPDATE statements and rereads it after each save.
            modelBuilder.Entity<ConduitTable>().Property(x => x.DynTotalArea).HasColumnName(StringCache.jh(-1296350176)).HasColumnType(StringCache.jh(-1296348634)).ValueGeneratedOnAddOrUpdate()
                .HasPrecision(53);
            modelBuilder.Entity<ConduitTable>().HasKey(new string[]
            {
                StringCache.jh(-1296348188)
            });
        }
        private void ConfigureConduitComputedColumn(ModelBuilder modelBuilder)
        {
            // Supplies the SQL the database evaluates for DynTotalArea. Together with the
            // generation setting in ConfigureConduitTable, this leaves the column read-only from
            // EF's side.
            modelBuilder.Entity<ConduitTable>().Property(x => x.DynTotalArea).HasComputedColumnSql(StringCache.jh(-1296350124));
        }

        private void ConfigureCustomPropertiesTable(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CustomPropertiesTable>().ToTable(StringCache.jh(-1296350083), StringCache.jh(-1296346436));
            // With ValueGeneratedNever, the caller must assign CustomPropertyId before saving. It
            // is also the key, so two rows with the same id fail when saved.
            modelBuilder.Entity<CustomPropertiesTable>().Property(x => x.CustomPropertyId).HasColumnName(StringCache.jh(-1296350055)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CustomPropertiesTable>().Property(x => x.DeviceId).HasColumnName(StringCache.jh(-1296347108)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CustomPropertiesTable>().Property(x => x.CustomPropertyName).HasColumnName(StringCache.jh(-1296350032)).HasColumnType(StringCache.jh(-1296346237)).IsRequired().ValueGeneratedNever()
                .HasMaxLength(100);
            modelBuilder.Entity<CustomPropertiesTable>().Property(x => x.CustomPropertyValue).HasColumnName(StringCache.jh(-1296350039)).HasColumnType(StringCache.jh(-1296346237)).IsRequired().ValueGeneratedNever()
                .HasMaxLength(100);
            modelBuilder.Entity<CustomPropertiesTable>().Property(x => x.IsAttribute).HasColumnName(StringCache.jh(-1296350013)).HasColumnType(StringCache.jh(-1296347661)).IsRequired().ValueGeneratedNever();
            // Scale 0 keeps whole numbers only, up to 10 digits. LabelOrder is the one column of
            // this table not marked required.
            modelBuilder.Entity<CustomPropertiesTable>().Property(x => x.LabelOrder).HasColumnName(StringCache.jh(-1296349963)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever()
                .HasPrecision(10, 0);
            modelBuilder.Entity<CustomPropertiesTable>().HasKey(new string[]
            {
                StringCache.jh(-1296350055)
            });
        }
        private void ConfigureDefaultBlockDefinition(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DefaultBlockDefinition>().ToTable(StringCache.jh(-1296349978), StringCache.jh(-1296346436));
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.BlockId).HasColumnName(StringCache.jh(-1296349948)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            // BlockDefinition, BlockImage and BlockImageL share one column type lookup, and only
            // BlockDefinition is required.
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.BlockDefinition).HasColumnName(StringCache.jh(-1296349902)).HasColumnType(StringCache.jh(-1296349912)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.BlockName).HasColumnName(StringCache.jh(-1296349868)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever()
                .HasMaxLength(100);
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.BlockImage).HasColumnName(StringCache.jh(-1296349884)).HasColumnType(StringCache.jh(-1296349912)).ValueGeneratedNever();
            // Because ValueGeneratedNever makes EF always send MinX on insert, the database
            // default applies only to inserts that leave the column out, such as SQL run outside
            // this context. MinY, MaxX, MaxY and IsCompressed use the same default lookup.
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.MinX).HasColumnName(StringCache.jh(-1296349835)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.MinY).HasColumnName(StringCache.jh(-1296349856)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.MaxX).HasColumnName(StringCache.jh(-1296349845)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.MaxY).HasColumnName(StringCache.jh(-1296349802)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.BlockImageL).HasColumnName(StringCache.jh(-1296349823)).HasColumnType(StringCache.jh(-1296349912)).ValueGeneratedNever();
            modelBuilder.Entity<DefaultBlockDefinition>().Property(x => x.IsCompressed).HasColumnName(StringCache.jh(-1296349772)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever()
                .HasDefaultValueSql(StringCache.jh(-1296346126));
            // BlockId is also never generated, so the caller supplies the key value.
            modelBuilder.Entity<DefaultBlockDefinition>().HasKey(new string[]
            {
                StringCache.jh(-1296349948)
            });
        }
    }
}

/*
 * Maps the EntitiesTable entity onto a SQL Server temporal table through EF Core's fluent API, as
 * one part of the partial WorkingDbModel context. Table, schema, column, type and
 * default-expression strings all come from StringCache, mostly through integer keys passed to jh.
 * The settings apply only when BuildEntitiesTableModel is given the context's ModelBuilder while
 * the model is built.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    #region context

    public partial class WorkingDbModel : DbContext
    {
        
        /// <summary>
        /// Each Entity&lt;EntitiesTable&gt;() call returns a builder for the same entity type, so
        /// these settings add up rather than replace one another.
        /// </summary>
        void BuildEntitiesTableModel(ModelBuilder ModelBuilder)
		{
			// The two lookups supply the table name and then its schema; the lambda holds
			// table-level options for that mapping.
			ModelBuilder.Entity<EntitiesTable>().ToTable(StringCache.jh(-1296336713),StringCache.jh(-1296346436), e=> 
			{
				// Marking the table temporal makes SQL Server keep earlier row versions in a
				// separate history table, which EF Core can query for past states.
				e
					.IsTemporal(	b =>	
						{
							// The history table is given as name then schema, matching the
							// UseHistoryTable(name, schema) overload.
							b.UseHistoryTable(StringCache.drd,StringCache.drc);
							// The period start and end columns are maintained by the database, and
							// their names also come from the cache.
							b.HasPeriodStart(StringCache.dre);
							b.HasPeriodEnd(	StringCache.dra);
						}
					);
			});
			// DrawingId and EntityHandle form the key set at the end. ValueGeneratedNever means
			// the application must supply both values before saving.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.DrawingId).HasColumnName(StringCache.jh(-1296346903)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
			// Handles longer than 16 characters do not fit this column.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.EntityHandle).HasColumnName(StringCache.jh(-1296346855)).HasColumnType(StringCache.jh(-1296346351)).IsRequired().ValueGeneratedNever().HasMaxLength(16);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.DeviceId).HasColumnName(StringCache.jh(-1296347108)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
			// Precision 24 with scale 8 leaves 24 - 8 = 16 digits before the decimal point, so a
			// coordinate holds at most 16 integer digits and 8 fractional digits.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.LocX).HasColumnName(StringCache.jh(-1296336725)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.LocY).HasColumnName(StringCache.jh(-1296336682)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.MinX).HasColumnName(StringCache.jh(-1296349835)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.MinY).HasColumnName(StringCache.jh(-1296349856)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.MaxX).HasColumnName(StringCache.jh(-1296349845)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.MaxY).HasColumnName(StringCache.jh(-1296349802)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24,8);
			// Flags without IsRequired take their nullability from the CLR type of the matching
			// EntitiesTable property.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.IsMissing).HasColumnName(StringCache.jh(-1296336862)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.IsErased).HasColumnName(StringCache.jh(-1296336703)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.Group).HasColumnName(StringCache.jh(-1296336656)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.Elevation).HasColumnName(StringCache.jh(-1296336846)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24,8);
			// Label allows up to 4000 characters, far more than the 255 set for Group and
			// VerticalConstraintGroup.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.Label).HasColumnName(StringCache.jh(-1296348051)).HasColumnType(StringCache.jh(-1296348089)).ValueGeneratedNever().HasMaxLength(4000);
			// ValueGeneratedNever after HasDefaultValueSql keeps EF sending the property's own
			// value on insert. The SQL default therefore applies only to rows inserted without
			// this column. IsSelected, ApplySubAddressing and SuppressEOL share one default
			// expression key.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.IsSelected).HasColumnName(StringCache.jh(-1296336644)).HasColumnType(StringCache.jh(-1296347661)).HasDefaultValueSql(StringCache.jh(-1296346126)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.IsExisting).HasColumnName(StringCache.jh(-1296336659)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.ExcludeFromBOM).HasColumnName(StringCache.jh(-1296336610)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.RiserColumn).HasColumnName(StringCache.jh(-1296336589)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressPanelLabel).HasColumnName(StringCache.jh(-1296336603)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressNodeLabel).HasColumnName(StringCache.jh(-1296336546)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressCircuitLabel).HasColumnName(StringCache.jh(-1296336522)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressAddressLabel).HasColumnName(StringCache.jh(-1296336495)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressWattsLabel).HasColumnName(StringCache.jh(-1296336500)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressCandelaLabel).HasColumnName(StringCache.jh(-1296336475)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.ShowDecibelsLabel).HasColumnName(StringCache.jh(-1296336448)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.BlockRotation).HasColumnName(StringCache.jh(-1296336392)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.BlockScale).HasColumnName(StringCache.jh(-1296336404)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24,8);
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.ApplySubAddressing).HasColumnName(StringCache.jh(-1296336355)).HasColumnType(StringCache.jh(-1296347661)).HasDefaultValueSql(StringCache.jh(-1296346126)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.SuppressEOL).HasColumnName(StringCache.jh(-1296336330)).HasColumnType(StringCache.jh(-1296347661)).HasDefaultValueSql(StringCache.jh(-1296346126)).ValueGeneratedNever();
			// ShowBranchNo uses a different cached default expression than the other defaulted
			// flags.
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.ShowBranchNo).HasColumnName(StringCache.jh(-1296336344)).HasColumnType(StringCache.jh(-1296347661)).HasDefaultValueSql(StringCache.jh(-1296349259)).ValueGeneratedNever();
			ModelBuilder.Entity<EntitiesTable>().Property(e => e.VerticalConstraintGroup).HasColumnName(StringCache.jh(-1296336293)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
			// HasKey takes property names, and these are the same lookups used as the column names
			// of DrawingId and EntityHandle. The key therefore resolves only while those cached
			// strings also equal the property names, and changing either one breaks the key.
			ModelBuilder.Entity<EntitiesTable>().HasKey(StringCache.jh(-1296346903), StringCache.jh(-1296346855));
		}
	}

	#endregion


}

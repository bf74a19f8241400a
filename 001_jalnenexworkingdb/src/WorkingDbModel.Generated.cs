/*
 * Maps the CircuitLimit and CircuitLimitTemplate entities to relational tables for Entity
 * Framework Core. For each property it sets the column name, store type and decimal precision, and
 * for each entity it sets the primary key. Every table, schema, column and type name is looked up
 * through StringCache.jh by an integer key. Matching fields of the two entities reuse the same
 * keys, so both tables share one column layout and one schema. ConfigureCircuitLimitTable adds
 * further table settings for CircuitLimit through a delegate cached in TableConfigCache.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        private void ConfigureCircuitLimit(ModelBuilder modelBuilder)
        {
            // The table name and the schema both come from lookups, and the schema key is the same
            // one CircuitLimitTemplate uses.
            modelBuilder.Entity<CircuitLimit>().ToTable(StringCache.jh(-1296347486), StringCache.jh(-1296346436));
            // ValueGeneratedNever means EF Core expects the application to supply the id on insert
            // rather than reading one back from the database.
            modelBuilder.Entity<CircuitLimit>().Property(a => a.LimitId).HasColumnName(StringCache.jh(-1296347671)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CircuitLimit>().Property(a => a.CircuitId).HasColumnName(StringCache.jh(-1296346956)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            // Properties not marked IsRequired here take their nullability from their CLR types.
            modelBuilder.Entity<CircuitLimit>().Property(a => a.TypeId).HasColumnName(StringCache.jh(-1296347625)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            // Precision 24 with scale 8 allows 16 digits before the decimal point and 8 after it.
            modelBuilder.Entity<CircuitLimit>().Property(a => a.QuantityLimit).HasColumnName(StringCache.jh(-1296347434)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            // Unlike QuantityLimit, this property uses a different store type with precision 18
            // and scale 4, which leaves 14 integer digits.
            modelBuilder.Entity<CircuitLimit>().Property(a => a.QuantityThreshhold).HasColumnName(StringCache.jh(-1296347446)).HasColumnType(StringCache.jh(-1296347421)).ValueGeneratedNever().HasPrecision(18, 4);
            modelBuilder.Entity<CircuitLimit>().Property(a => a.LimitTemplateId).HasColumnName(StringCache.jh(-1296347369)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            // Scale 0 holds whole numbers of up to 10 digits.
            modelBuilder.Entity<CircuitLimit>().Property(a => a.AddressStartOverride).HasColumnName(StringCache.jh(-1296347379)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            modelBuilder.Entity<CircuitLimit>().Property(a => a.IsHidden).HasColumnName(StringCache.jh(-1296347352)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitLimit>().Property(a => a.IsLocked).HasColumnName(StringCache.jh(-1296347305)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitLimit>().Property(a => a.UnitLoadLimit).HasColumnName(StringCache.jh(-1296347322)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            // The key is named with the same lookup used as the LimitId column name, so that
            // string has to match a CircuitLimit property name for EF Core to resolve the key.
            modelBuilder.Entity<CircuitLimit>().HasKey(new string[]{ StringCache.jh(-1296347671) });
        }

        private void ConfigureCircuitLimitTable(ModelBuilder modelBuilder)
        {
            // The builder delegate is created on the first call and stored in TableConfigCache, so
            // later model builds reuse the same delegate bound to TableConfigCache.Instance.
            modelBuilder.Entity<CircuitLimit>().ToTable(WorkingDbModel.TableConfigCache.CircuitLimitTableBuilder ?? (WorkingDbModel.TableConfigCache.CircuitLimitTableBuilder = new Action<TableBuilder<CircuitLimit>>(WorkingDbModel.TableConfigCache.Instance.czh)));
        }

        private void ConfigureCircuitLimitTemplate(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CircuitLimitTemplate>().ToTable(StringCache.jh(-1296347270), StringCache.jh(-1296346436));
            // This property shares its column name key with CircuitLimit.LimitTemplateId, so both
            // tables use the same column name for this value.
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.LimitTemplateId).HasColumnName(StringCache.jh(-1296347369)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.CircuitTemplateId).HasColumnName(StringCache.jh(-1296347242)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.TypeId).HasColumnName(StringCache.jh(-1296347625)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.QuantityLimit).HasColumnName(StringCache.jh(-1296347434)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.QuantityThreshhold).HasColumnName(StringCache.jh(-1296347446)).HasColumnType(StringCache.jh(-1296347421)).ValueGeneratedNever().HasPrecision(18, 4);
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.AddressStartOverride).HasColumnName(StringCache.jh(-1296347379)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            modelBuilder.Entity<CircuitLimitTemplate>().Property(a => a.UnitLoadLimit).HasColumnName(StringCache.jh(-1296347322)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            // As with CircuitLimit, the key is named through the lookup that also supplies the
            // LimitTemplateId column name.
            modelBuilder.Entity<CircuitLimitTemplate>().HasKey(new string[]{ StringCache.jh(-1296347369) });
        }
    }
}

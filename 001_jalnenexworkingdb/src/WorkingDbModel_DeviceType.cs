/*
 * Maps the DeviceType entity onto a database table for Entity Framework Core, declaring for each
 * property its column name, store type, whether it is required, its length or precision and, for
 * many columns, an SQL default. Every table, column, type and default string comes from a
 * StringCache.jh lookup keyed by an integer, so properties that share a key share the same store
 * type or default. The method only records configuration on the ModelBuilder it receives, so it
 * takes effect only while this context's model is being built. Every property is marked
 * ValueGeneratedNever, so the application supplies all values, including the key.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Adds to the ModelBuilder passed in and returns nothing. Calling it a second time on the
        /// same builder reapplies the same settings.
        /// </summary>
        private void ConfigureDeviceType(ModelBuilder modelBuilder)
        {
            // The lambda configures all columns of DeviceType and then, last, its primary key.
            modelBuilder.Entity<DeviceType>(entity =>
              {
                  // This overload of ToTable takes a table name and a schema, so both lookups must
                  // resolve to names that exist in the target database.
                  entity.ToTable(StringCache.jh(-1296335639), StringCache.jh(-1296346436));
                  // ValueGeneratedNever means EF Core expects no database-generated key, so each
                  // new DeviceType needs its DeviceTypeId set before SaveChanges. IsRequired makes
                  // the column non-nullable.
                  entity.Property(c => c.DeviceTypeId).HasColumnName(StringCache.jh(-1296347742)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
                  entity.Property(c => c.DeviceId).HasColumnName(StringCache.jh(-1296347108)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
                  // HasMaxLength(100) is set alongside an explicit column type. The length still
                  // reaches EF Core's model and parameter sizing, even though the column type
                  // string controls the generated DDL.
                  entity.Property(c => c.Name).HasColumnName(StringCache.jh(-1296350155)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
                  entity.Property(c => c.Description).HasColumnName(StringCache.jh(-1296345110)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
                  entity.Property(c => c.TypeId).HasColumnName(StringCache.jh(-1296347625)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
                  // Precision 24 with scale 12 allows 12 digits before the decimal point and 12
                  // after, for example 123456789012.123456789012. Because ValueGeneratedNever is
                  // explicit, EF Core still sends the property's value on insert, so the SQL
                  // default only applies to rows written outside EF Core and to schema created
                  // from this model.
                  entity.Property(c => c.ReqdQuantity).HasColumnName(StringCache.jh(-1296335589)).HasColumnType(StringCache.jh(-1296335602)).IsRequired().ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296349259));
                  entity.Property(c => c.ReqdStandbyCurrent).HasColumnName(StringCache.jh(-1296335581)).HasColumnType(StringCache.jh(-1296335602)).IsRequired().ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.ReqdAlarmCurrent).HasColumnName(StringCache.jh(-1296335524)).HasColumnType(StringCache.jh(-1296335602)).IsRequired().ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  // The same store type key as IsHidden, IsLocked and the other flag columns
                  // below. Unlike most of them, this one is required and carries a default.
                  entity.Property(c => c.ShowLabel).HasColumnName(StringCache.jh(-1296335501)).HasColumnType(StringCache.jh(-1296347661)).IsRequired().ValueGeneratedNever()
                      .HasDefaultValueSql(StringCache.jh(-1296349259));
                  // A 100-character text column with its own SQL default. It is not marked
                  // IsRequired, so it is nullable only if the CLR property type allows null.
                  entity.Property(c => c.LabelFormat).HasColumnName(StringCache.jh(-1296335517)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100)
                      .HasDefaultValueSql(StringCache.jh(-1296335467));
                  entity.Property(c => c.ReqWatts).HasColumnName(StringCache.jh(-1296335478)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.Candelas).HasColumnName(StringCache.jh(-1296335431)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.Temp).HasColumnName(StringCache.jh(-1296335448)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.Decibels).HasColumnName(StringCache.jh(-1296335405)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.CAX).HasColumnName(StringCache.jh(-1296335422)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.CAY).HasColumnName(StringCache.jh(-1296335412)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.CAZ).HasColumnName(StringCache.jh(-1296335370)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.DBDisp).HasColumnName(StringCache.jh(-1296335392)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.DBDist).HasColumnName(StringCache.jh(-1296335379)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.Area).HasColumnName(StringCache.jh(-1296335334)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  // The two string columns here have no default and no IsRequired, unlike the
                  // numeric columns around them.
                  entity.Property(c => c.WattString).HasColumnName(StringCache.jh(-1296335355)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
                  entity.Property(c => c.CandelaString).HasColumnName(StringCache.jh(-1296335306)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
                  // This is the only column here with scale 8 and a different store type key.
                  // Precision 24 and scale 8 leave 16 integer digits, for example
                  // 1234567890123456.12345678. It also has no SQL default, so inserts must carry a
                  // value.
                  entity.Property(c => c.ReqdBatteryCurrent).HasColumnName(StringCache.jh(-1296335318)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24, 8);
                  entity.Property(c => c.MainCircuitTypeId).HasColumnName(StringCache.jh(-1296348328)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
                  // Precision 10 and scale 0 hold whole numbers of up to 10 digits, such as
                  // 4294967295, with no fractional part. CircuitIndex and VoltageTypeId share this
                  // store type key with CircuitGroup and MaxQtyPerCircuit.
                  entity.Property(c => c.CircuitIndex).HasColumnName(StringCache.jh(-1296335293)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
                  entity.Property(c => c.VoltageTypeId).HasColumnName(StringCache.jh(-1296349316)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
                  entity.Property(c => c.CircuitGroup).HasColumnName(StringCache.jh(-1296335242)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.CircuitSubGroup).HasColumnName(StringCache.jh(-1296335255)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
                  entity.Property(c => c.CircuitDescription).HasColumnName(StringCache.jh(-1296335201)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
                  entity.Property(c => c.PassthroughCurrent).HasColumnName(StringCache.jh(-1296335176)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.Voltage).HasColumnName(StringCache.jh(-1296347160)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.MinVoltage).HasColumnName(StringCache.jh(-1296349010)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  entity.Property(c => c.MaxQtyPerCircuit).HasColumnName(StringCache.jh(-1296335151)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0)
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  // These identifier columns use the same store type key as DeviceTypeId but are
                  // not marked IsRequired, so they can be null when their CLR types allow it.
                  entity.Property(c => c.DeviceTypeTemplateId).HasColumnName(StringCache.jh(-1296335160)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
                  // Limited to 16 characters and stored under its own type key, separate from the
                  // other text columns.
                  entity.Property(c => c.EntityHandle).HasColumnName(StringCache.jh(-1296346855)).HasColumnType(StringCache.jh(-1296346351)).ValueGeneratedNever().HasMaxLength(16);
                  entity.Property(c => c.DrawingId).HasColumnName(StringCache.jh(-1296346903)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
                  entity.Property(c => c.AssemblyConfigurationId).HasColumnName(StringCache.jh(-1296346458)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
                  entity.Property(c => c.VoltageTypeGuid).HasColumnName(StringCache.jh(-1296335133)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
                  // These flags have no SQL default and no IsRequired, so their nullability
                  // follows the CLR property types.
                  entity.Property(c => c.IsHidden).HasColumnName(StringCache.jh(-1296347352)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
                  entity.Property(c => c.IsLocked).HasColumnName(StringCache.jh(-1296347305)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
                  entity.Property(c => c.UseDeviceBatteryCurrentValues).HasColumnName(StringCache.jh(-1296335079)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
                  entity.Property(c => c.UseSubPointAddressing).HasColumnName(StringCache.jh(-1296348893)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever()
                      .HasDefaultValueSql(StringCache.jh(-1296346126));
                  // These three additional values use the same precision as the other measurements
                  // but have no SQL default.
                  entity.Property(c => c.AdditionalCurrentAlarm).HasColumnName(StringCache.jh(-1296350667)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12);
                  entity.Property(c => c.AdditionalCurrentStandby).HasColumnName(StringCache.jh(-1296350638)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12);
                  entity.Property(c => c.AdditionalWatts).HasColumnName(StringCache.jh(-1296350607)).HasColumnType(StringCache.jh(-1296335602)).ValueGeneratedNever().HasPrecision(24, 12);
                  entity.Property(c => c.ResetCircuitVoltage).HasColumnName(StringCache.jh(-1296350617)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
                  entity.Property(c => c.UseStandbyCurrentForVoltageCalcs).HasColumnName(StringCache.jh(-1296335043)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
                  // HasKey(string) takes a property name, not a column name, so the key
                  // configuration resolves only if the lookup used for DeviceTypeId's column name
                  // returns that property's name. Declaring the key last does not matter to EF
                  // Core, since the model is finalized after this callback.
                  entity.HasKey(StringCache.jh(-1296347742));
              });
        }
    }
}

/*
 * Maps the Circuit entity onto its database table with the EF Core fluent API. Table, schema,
 * column names, column types and default-value SQL all come from StringCache.jh, and identical
 * arguments are reused wherever columns share a type or a default. Each property is marked
 * ValueGeneratedNever, so EF always writes the value held by the entity and never expects the
 * database to produce one. The primary key is declared last, after every property has been
 * configured.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{

	/// <summary>
	/// Registers the table, the columns and the key for Circuit on the supplied builder. It touches
	/// only this one entity and does not call any other configuration method.
	/// </summary>
	private void ConfigureCircuitEntity(ModelBuilder modelBuilder)
	{
		// The two-argument ToTable overload takes the table name first and the schema second.
		modelBuilder.Entity<Circuit>().ToTable(StringCache.jh(-1296347250), StringCache.jh(-1296346436));
		// ValueGeneratedNever on the key overrides the EF convention that would treat a single
		// numeric or Guid key as generated. Callers must therefore assign CircuitId before saving.
		// The same column-type argument is reused for CableId, CircuitTemplateId, DrawingId,
		// AssemblyConfigurationId and ClassGuid.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CircuitId).IsRequired()
			.HasColumnName(StringCache.jh(-1296346956))
			.HasColumnType(StringCache.jh(-1296346428))
			.ValueGeneratedNever();
		// IsRequired makes the column NOT NULL, and HasMaxLength(255) caps the string length that
		// EF uses for the column and for validation.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CircuitName).IsRequired()
			.HasColumnName(StringCache.jh(-1296347203))
			.HasColumnType(StringCache.jh(-1296346364))
			.ValueGeneratedNever()
			.HasMaxLength(255);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CircuitLabel).IsRequired()
			.HasColumnName(StringCache.jh(-1296347217))
			.HasColumnType(StringCache.jh(-1296346237))
			.ValueGeneratedNever()
			.HasMaxLength(100);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CableId).HasColumnName(StringCache.jh(-1296346270))
			.HasColumnType(StringCache.jh(-1296346428))
			.ValueGeneratedNever();
		// Precision (24, 8) allows 8 digits after the decimal point and 16 before it, so 1234.5 is
		// stored as 1234.50000000. Because ValueGeneratedNever is set explicitly, EF still sends
		// the entity's value on insert. The SQL default therefore only fills rows inserted without
		// this column.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CircuitLimit).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347198))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasDefaultValueSql(StringCache.jh(-1296346126))
			.HasPrecision(24, 8);
		// Precision (10, 0) stores whole numbers of up to 10 digits. The same type argument is
		// used for ReportOrder and DefaultColorIndex.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.ClassId).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347838))
			.HasColumnType(StringCache.jh(-1296348136))
			.HasPrecision(10, 0);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CurrentLimit).IsRequired()
			.ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347147))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.Voltage).IsRequired()
			.ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347160))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.Watts).IsRequired()
			.ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349162))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		// The column type passed here is shared by every flag-style property in this method, such
		// as IsHidden, IsLocked and ShowEOL.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.GenerateCircuitReport).IsRequired()
			.ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349182))
			.HasColumnType(StringCache.jh(-1296347661));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.Panel).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296353193))
			.HasColumnType(StringCache.jh(-1296346237))
			.HasMaxLength(100);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.Building).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349122))
			.HasColumnType(StringCache.jh(-1296346237))
			.HasMaxLength(100);
		// ReportOrder is required and also has a SQL default. An entity left at its CLR default is
		// still written as that value, because EF does not defer to the database default.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.ReportOrder).IsRequired()
			.ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349139))
			.HasColumnType(StringCache.jh(-1296348136))
			.HasDefaultValueSql(StringCache.jh(-1296346126))
			.HasPrecision(10, 0);
		// These flags share one default-SQL argument with CircuitLimit and ReportOrder. That
		// default only applies when an insert leaves the column out.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.IncludeInDeviceScheduleReport).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349089))
			.HasColumnType(StringCache.jh(-1296347661))
			.HasDefaultValueSql(StringCache.jh(-1296346126));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.IncludeInDecibelLossReport).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349085))
			.HasColumnType(StringCache.jh(-1296347661))
			.HasDefaultValueSql(StringCache.jh(-1296346126));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.TTapWirefill).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349052))
			.HasColumnType(StringCache.jh(-1296347661));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.MaxCircuitLength).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349001))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.MinVoltage).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296349010))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CurrentThreshhold).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348961))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.WattThreshhold).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348937))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.LockAddresses).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348948))
			.HasColumnType(StringCache.jh(-1296347661))
			.HasDefaultValueSql(StringCache.jh(-1296346126));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.ShowEOL).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348928))
			.HasColumnType(StringCache.jh(-1296347661))
			.HasDefaultValueSql(StringCache.jh(-1296346126));
		// This column is limited to 50 characters and uses its own column-type argument, which
		// differs from the one shared by the 100- and 255-length string columns.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.EOLValueString).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348914))
			.HasColumnType(StringCache.jh(-1296348007))
			.HasMaxLength(50);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.CircuitTemplateId).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347242))
			.HasColumnType(StringCache.jh(-1296346428));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.DrawingId).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296346903))
			.HasColumnType(StringCache.jh(-1296346428));
		// A 16-character cap with a column type used by no other property in this mapping.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.EntityHandle).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296346855))
			.HasColumnType(StringCache.jh(-1296346351))
			.HasMaxLength(16);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.AssemblyConfigurationId).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296346458))
			.HasColumnType(StringCache.jh(-1296346428));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.ClassGuid).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347822))
			.HasColumnType(StringCache.jh(-1296346428));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.IsHidden).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347352))
			.HasColumnType(StringCache.jh(-1296347661));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.IsLocked).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296347305))
			.HasColumnType(StringCache.jh(-1296347661));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.UseSubPointAddressing).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348893))
			.HasColumnType(StringCache.jh(-1296347661))
			.HasDefaultValueSql(StringCache.jh(-1296346126));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.OverrideTemplate).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348833))
			.HasColumnType(StringCache.jh(-1296347661))
			.HasDefaultValueSql(StringCache.jh(-1296346126));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.DefaultLayer).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348810))
			.HasColumnType(StringCache.jh(-1296346364))
			.HasMaxLength(255);
		// DefaultColorIndex is the only property whose SQL default differs from the default
		// argument shared by the other columns.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.DefaultColorIndex).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348823))
			.HasColumnType(StringCache.jh(-1296348136))
			.HasDefaultValueSql(StringCache.jh(-1296348799))
			.HasPrecision(10, 0);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.UsePowerLimitedCurrent).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348789))
			.HasColumnType(StringCache.jh(-1296347661));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.PowerLimitedCurrent).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348760))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.PowerLimitedStandbyCurrent).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348734))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.UsePowerLimitedStandbyCurrent).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348701))
			.HasColumnType(StringCache.jh(-1296347661));
		// Both battery multipliers share a column type that no other property uses, and they set
		// no precision.
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.BatteryStandbyMultiplier).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348665))
			.HasColumnType(StringCache.jh(-1296348634));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.BatteryAlarmMultiplier).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348590))
			.HasColumnType(StringCache.jh(-1296348634));
		modelBuilder.Entity<Circuit>().Property((Circuit x) => x.WarnVoltage).ValueGeneratedNever()
			.HasColumnName(StringCache.jh(-1296348593))
			.HasColumnType(StringCache.jh(-1296346146))
			.HasPrecision(24, 8);
		// HasKey(string) resolves its argument as a CLR property name, not a column name. Here it
		// receives the same string given as CircuitId's column name, so the key resolves only if
		// that string also names a property of Circuit.
		modelBuilder.Entity<Circuit>().HasKey(StringCache.jh(-1296346956));
	}
}

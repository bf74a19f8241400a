/*
 * Maps the keyless entity VwCircuitDeviceDataT5 onto a database view through the Entity Framework
 * Core fluent API, as one piece of the partial WorkingDbModel context. The single method receives
 * the ModelBuilder and first binds the entity to a view. It then sets, for each property, the
 * column name, the store type and, where given, the length, precision and whether the value is
 * required. Every view name, schema, column type and column name is passed as the result of a
 * StringCache.jh call with a fixed integer argument rather than as a literal. Nothing here queries
 * data; the settings matter only once EF Core builds the model and later translates queries
 * against the view.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext {
	/// <summary>
	/// The method is private and returns nothing. Its settings take effect only if it runs on the
	/// ModelBuilder while the model is being built, before the context first runs a query.
	/// </summary>
	private void ConfigureVwCircuitDeviceDataT5(ModelBuilder modelBuilder) {
		// HasNoKey makes the type keyless, so EF Core does not track its instances and cannot
		// insert, update or delete them through SaveChanges; rows are read-only query results.
		// ToView takes a view name and a schema, and a view mapping is left out of migrations, so
		// the view must already exist in the database.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().HasNoKey().ToView(StringCache.jh(-1296341819), StringCache.jh(-1296346436));
		// DrawingId passes the same store type argument as CircuitDeviceId, DeviceTypeId,
		// CircuitId, LimitId, TypeId, DeviceId and BranchCircuitDeviceId, so changing it for one
		// id column alone would make these id columns differ. ValueGeneratedNever appears on every
		// property, so each value is taken as read from the view and is never expected to come
		// from the database.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DrawingId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296346903))
			.IsRequired()
			.ValueGeneratedNever();
		// EntityHandle is required and capped at 16 characters, so a longer handle exceeds the
		// declared column size.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.EntityHandle).HasMaxLength(16)
			.HasColumnType(StringCache.jh(-1296346351))
			.HasColumnName(StringCache.jh(-1296346855))
			.IsRequired()
			.ValueGeneratedNever();
		// CircuitDeviceId, CircuitId and DeviceId are marked required, while DeviceTypeId, LimitId
		// and TypeId carry no IsRequired call.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.CircuitDeviceId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296347764))
			.IsRequired()
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DeviceTypeId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296347742))
			.ValueGeneratedNever();
		// Precision 10 with scale 0 allows whole numbers of up to ten digits, at most
		// 9,999,999,999. The same type argument and precision are reused for MasterSequence,
		// BranchNo, DynAddressQty and both wirepath columns.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.Sequence).HasPrecision(10, 0)
			.HasColumnType(StringCache.jh(-1296348136))
			.HasColumnName(StringCache.jh(-1296347691))
			.IsRequired()
			.ValueGeneratedNever();
		// IsOrigin, IsEol, OverrideLength, OverideAddress, DynExcludeFromReport,
		// DynExcludeFromRiser, DynIsExisting and DynApplySubAddressing share one store type
		// argument; only IsOrigin and IsEol are marked required.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.IsOrigin).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296347708))
			.IsRequired()
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.IsEol).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296347651))
			.IsRequired()
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.CircuitId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296346956))
			.IsRequired()
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.LimitId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296347671))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.TypeId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296347625))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DeviceId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296347108))
			.IsRequired()
			.ValueGeneratedNever();
		// MasterSequence is required with the same whole-number mapping as Sequence.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.MasterSequence).HasPrecision(10, 0)
			.HasColumnType(StringCache.jh(-1296348136))
			.HasColumnName(StringCache.jh(-1296347644))
			.IsRequired()
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.OverrideLength).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296347591))
			.ValueGeneratedNever();
		// Precision 24 with scale 8 keeps eight decimal places and leaves 16 digits before the
		// point; DynNominalCircuitVoltage uses the same pairing and type argument.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.PrevLength).HasPrecision(24, 8)
			.HasColumnType(StringCache.jh(-1296346146))
			.HasColumnName(StringCache.jh(-1296347602))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.OverideAddress).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296347553))
			.ValueGeneratedNever();
		// Address and DynManufacturer are capped at 255 characters and share a type argument;
		// DynPartNo has its own type argument and a 100-character cap.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.Address).HasMaxLength(255)
			.HasColumnType(StringCache.jh(-1296346364))
			.HasColumnName(StringCache.jh(-1296347532))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.BranchNo).HasPrecision(10, 0)
			.HasColumnType(StringCache.jh(-1296348136))
			.HasColumnName(StringCache.jh(-1296347550))
			.ValueGeneratedNever();
		// BranchCircuitDeviceId has no IsRequired call, unlike CircuitDeviceId.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.BranchCircuitDeviceId).HasColumnType(StringCache.jh(-1296346428)).HasColumnName(StringCache.jh(-1296347503))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynNominalCircuitVoltage).HasPrecision(24, 8)
			.HasColumnType(StringCache.jh(-1296346146))
			.HasColumnName(StringCache.jh(-1296340442))
			.ValueGeneratedNever();
		// DynWattString, DynCandelaString, DynDecibelString and DynDescription are capped at 4000
		// characters and share a type argument that differs from those of the 255- and
		// 100-character columns.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynWattString).HasMaxLength(4000)
			.HasColumnType(StringCache.jh(-1296348089))
			.HasColumnName(StringCache.jh(-1296340410))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynCandelaString).HasMaxLength(4000)
			.HasColumnType(StringCache.jh(-1296348089))
			.HasColumnName(StringCache.jh(-1296340357))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynDecibelString).HasMaxLength(4000)
			.HasColumnType(StringCache.jh(-1296348089))
			.HasColumnName(StringCache.jh(-1296340333))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynManufacturer).HasMaxLength(255)
			.HasColumnType(StringCache.jh(-1296346364))
			.HasColumnName(StringCache.jh(-1296340341))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynPartNo).HasMaxLength(100)
			.HasColumnType(StringCache.jh(-1296346237))
			.HasColumnName(StringCache.jh(-1296340318))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynDescription).HasMaxLength(4000)
			.HasColumnType(StringCache.jh(-1296348089))
			.HasColumnName(StringCache.jh(-1296340269))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynAddressQty).HasPrecision(10, 0)
			.HasColumnType(StringCache.jh(-1296348136))
			.HasColumnName(StringCache.jh(-1296340224))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynExcludeFromReport).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296340279))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynExcludeFromRiser).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296340251))
			.ValueGeneratedNever();
		// DynLocationString, DynBuildingString and DynFloorString set a store type but no maximum
		// length, so their size comes from that type alone.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynLocationString).HasColumnType(StringCache.jh(-1296348440)).HasColumnName(StringCache.jh(-1296340171))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynBuildingString).HasColumnType(StringCache.jh(-1296348440)).HasColumnName(StringCache.jh(-1296340178))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynFloorString).HasColumnType(StringCache.jh(-1296348440)).HasColumnName(StringCache.jh(-1296340153))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynIsExisting).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296340099))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynApplySubAddressing).HasColumnType(StringCache.jh(-1296347661)).HasColumnName(StringCache.jh(-1296340078))
			.ValueGeneratedNever();
		// DynHasWirepathFromPrevious and DynHasWirepathToNext are required and use the same
		// numeric type argument and precision 10, scale 0 as Sequence, not the type argument of
		// the IsOrigin-style columns.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynHasWirepathFromPrevious).HasPrecision(10, 0)
			.HasColumnType(StringCache.jh(-1296348136))
			.HasColumnName(StringCache.jh(-1296340081))
			.IsRequired()
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynHasWirepathToNext).HasPrecision(10, 0)
			.HasColumnType(StringCache.jh(-1296348136))
			.HasColumnName(StringCache.jh(-1296340015))
			.IsRequired()
			.ValueGeneratedNever();
		// Precision 38 with scale 8 leaves 30 digits before the point; DynWattsAtDevice,
		// DynStandbyCurrentAtDevice and DynRequiredCurrentAtDevice share this pairing and one type
		// argument.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynWattsAtDevice).HasPrecision(38, 8)
			.HasColumnType(StringCache.jh(-1296340636))
			.HasColumnName(StringCache.jh(-1296340019))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynStandbyCurrentAtDevice).HasPrecision(38, 8)
			.HasColumnType(StringCache.jh(-1296340636))
			.HasColumnName(StringCache.jh(-1296339995))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynRequiredCurrentAtDevice).HasPrecision(38, 8)
			.HasColumnType(StringCache.jh(-1296340636))
			.HasColumnName(StringCache.jh(-1296342010))
			.ValueGeneratedNever();
		// The resistance and voltage columns from here to the end use precision 38 with scale 6,
		// keeping six decimal places and 32 integer digits; a value such as 0.1234567 has one more
		// fractional digit than this mapping declares.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynResistanceFromPrevious).HasPrecision(38, 6)
			.HasColumnType(StringCache.jh(-1296340484))
			.HasColumnName(StringCache.jh(-1296341976))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynVoltageDropFromPrevious).HasPrecision(38, 6)
			.HasColumnType(StringCache.jh(-1296340484))
			.HasColumnName(StringCache.jh(-1296341913))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynTotalVoltageDrop).HasPrecision(38, 6)
			.HasColumnType(StringCache.jh(-1296340484))
			.HasColumnName(StringCache.jh(-1296340464))
			.ValueGeneratedNever();
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynStartVoltage).HasPrecision(38, 6)
			.HasColumnType(StringCache.jh(-1296340484))
			.HasColumnName(StringCache.jh(-1296340835))
			.ValueGeneratedNever();
		// Like every column configured after DynHasWirepathToNext, DynVoltageAtDevice has no
		// IsRequired call.
		modelBuilder.Entity<VwCircuitDeviceDataT5>().Property((VwCircuitDeviceDataT5 e) => e.DynVoltageAtDevice).HasPrecision(38, 6)
			.HasColumnType(StringCache.jh(-1296340484))
			.HasColumnName(StringCache.jh(-1296341789))
			.ValueGeneratedNever();
	}
}

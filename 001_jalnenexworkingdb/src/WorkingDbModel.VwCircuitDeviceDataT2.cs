/*
 * Maps the keyless database view Design.vw_CircuitDeviceDataT2 onto the VwCircuitDeviceDataT2 type
 * as one part of the partial WorkingDbModel context. One private method takes the ModelBuilder
 * and, for each property, sets the column name, SQL Server store type, nullability and size or
 * precision that Entity Framework Core uses when it reads rows of the view. The mapping takes
 * effect only if the method runs on the builder while the model is being built. Because the type
 * has no key, its rows are read-only query results that are never change-tracked or saved.
 */
using System.Data.Common;
using SytaRa;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Represents the Entity Framework database context for the jalnenex working model.
    /// </summary>
	public partial class WorkingDbModel : DbContext
	{

        /// <summary>
        /// Configures the keyless mapping of the circuit device data view.
        /// </summary>
        /// <param name="modelBuilder">The model builder to configure entity mappings and relationships.</param>
        private void ConfigureVwCircuitDeviceDataT2(ModelBuilder modelBuilder)
        {
            // HasNoKey makes the type keyless, so EF Core never tracks its instances and
            // SaveChanges cannot insert, update or delete them. Without a key there is also no
            // identity resolution, so two identical rows from the view come back as two separate
            // objects. Each builder call returns a builder that is discarded with "_ =", because
            // every setting is applied in place.
            _ = modelBuilder.Entity<VwCircuitDeviceDataT2>().HasNoKey();
// ToView sends queries to vw_CircuitDeviceDataT2 in the Design schema. EF Core migrations do not
// create a mapped view, so the view must already exist in the database.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().ToView("vw_CircuitDeviceDataT2", "Design");
// ValueGeneratedNever, which every property here gets, tells EF Core to expect no
// database-generated values and to take what the view returns. IsRequired marks the column as
// non-nullable in the model, so the view must not yield NULL for DrawingId.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DrawingId).HasColumnName("DrawingId").HasColumnType("uniqueidentifier")
                .IsRequired()
                .ValueGeneratedNever();
// HasMaxLength(16) records a 16-character limit for EntityHandle in the model.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.EntityHandle).HasColumnName("EntityHandle").HasColumnType("nvarchar")
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(16);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.CircuitDeviceId).HasColumnName("CircuitDeviceId").HasColumnType("uniqueidentifier")
                .IsRequired()
                .ValueGeneratedNever();
// DeviceTypeId has no IsRequired, so its nullability follows the CLR property type instead of
// being forced to required.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DeviceTypeId).HasColumnName("DeviceTypeId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
// The explicit int store type sets the column type. Precision 10 with scale 0 matches int, whose
// largest value, 2,147,483,647, has 10 digits and no fraction. MasterSequence, BranchNo,
// dyn_AddressQty and both wirepath columns use the same pairing.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.Sequence).HasColumnName("Sequence").HasColumnType("int")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
// IsOrigin and the IsEol flag below are required bit columns, so every row of the view must supply
// 0 or 1.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.IsOrigin).HasColumnName("IsOrigin").HasColumnType("bit")
                .IsRequired()
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.IsEol).HasColumnName("IsEol").HasColumnType("bit")
                .IsRequired()
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.CircuitId).HasColumnName("CircuitId").HasColumnType("uniqueidentifier")
                .IsRequired()
                .ValueGeneratedNever();
// LimitId and TypeId, like DeviceTypeId, carry no IsRequired and follow their CLR types'
// nullability.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.LimitId).HasColumnName("LimitId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.TypeId).HasColumnName("TypeId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DeviceId).HasColumnName("DeviceId").HasColumnType("uniqueidentifier")
                .IsRequired()
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.MasterSequence).HasColumnName("MasterSequence").HasColumnType("int")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.OverrideLength).HasColumnName("OverrideLength").HasColumnType("bit")
                .ValueGeneratedNever();
// decimal(24,8) leaves 24 − 8 = 16 digits before the decimal point and 8 after it, so values stay
// just below 10^16 in magnitude.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.PrevLength).HasColumnName("PrevLength").HasColumnType("decimal(24,8)")
                .ValueGeneratedNever()
                .HasPrecision(24, 8);
// The property and the column are both named OverideAddress, so renaming either side alone breaks
// the mapping.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.OverideAddress).HasColumnName("OverideAddress").HasColumnType("bit")
                .ValueGeneratedNever();
// nvarchar(255) and HasMaxLength(255) match, so the model and the store type agree on a
// 255-character limit.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.Address).HasColumnName("Address").HasColumnType("nvarchar(255)")
                .ValueGeneratedNever()
                .HasMaxLength(255);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.BranchNo).HasColumnName("BranchNo").HasColumnType("int")
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.BranchCircuitDeviceId).HasColumnName("BranchCircuitDeviceId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
// Dyn-prefixed properties map to dyn_-prefixed columns, so these HasColumnName calls are needed.
// Without them, EF Core would look for a column named DynNominalCircuitVoltage.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynNominalCircuitVoltage).HasColumnName("dyn_NominalCircuitVoltage").HasColumnType("decimal(24,8)")
                .ValueGeneratedNever()
                .HasPrecision(24, 8);
// 4000 is the largest fixed length SQL Server accepts for nvarchar. The wattage, candela, decibel
// and description strings use that full length.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynWattString).HasColumnName("dyn_WattString").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynCandelaString).HasColumnName("dyn_CandelaString").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynDecibelString).HasColumnName("dyn_DecibelString").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynManufacturer).HasColumnName("dyn_Manufacturer").HasColumnType("nvarchar(255)")
                .ValueGeneratedNever()
                .HasMaxLength(255);
// dyn_PartNo is capped at 100 characters, shorter than the neighbouring text columns.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynPartNo).HasColumnName("dyn_PartNo").HasColumnType("nvarchar(100)")
                .ValueGeneratedNever()
                .HasMaxLength(100);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynDescription).HasColumnName("dyn_Description").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynAddressQty).HasColumnName("dyn_AddressQty").HasColumnType("int")
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynExcludeFromReport).HasColumnName("dyn_ExcludeFromReport").HasColumnType("bit")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynExcludeFromRiser).HasColumnName("dyn_ExcludeFromRiser").HasColumnType("bit")
                .ValueGeneratedNever();
// The location, building and floor strings get a plain nvarchar type and no HasMaxLength, so the
// model records no length limit for them, unlike the other dyn_ text columns.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynLocationString).HasColumnName("dyn_LocationString").HasColumnType("nvarchar")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynBuildingString).HasColumnName("dyn_BuildingString").HasColumnType("nvarchar")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynFloorString).HasColumnName("dyn_FloorString").HasColumnType("nvarchar")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynIsExisting).HasColumnName("dyn_IsExisting").HasColumnType("bit")
                .ValueGeneratedNever();
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynApplySubAddressing).HasColumnName("dyn_ApplySubAddressing").HasColumnType("bit")
                .ValueGeneratedNever();
// dyn_HasWirepathFromPrevious and dyn_HasWirepathToNext are mapped as required int columns, not
// bit. The value read is therefore whatever integer the view produces, and it is read as a number,
// not as a true/false flag.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynHasWirepathFromPrevious).HasColumnName("dyn_HasWirepathFromPrevious").HasColumnType("int")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynHasWirepathToNext).HasColumnName("dyn_HasWirepathToNext").HasColumnType("int")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
// decimal(38,8) is the widest precision SQL Server decimal allows. It leaves 38 − 8 = 30 integer
// digits for the per-device watts and the two currents below.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynWattsAtDevice).HasColumnName("dyn_WattsAtDevice").HasColumnType("decimal(38,8)")
                .ValueGeneratedNever()
                .HasPrecision(38, 8);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynStandbyCurrentAtDevice).HasColumnName("dyn_StandbyCurrentAtDevice").HasColumnType("decimal(38,8)")
                .ValueGeneratedNever()
                .HasPrecision(38, 8);
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynRequiredCurrentAtDevice).HasColumnName("dyn_RequiredCurrentAtDevice").HasColumnType("decimal(38,8)")
                .ValueGeneratedNever()
                .HasPrecision(38, 8);
// The resistance and voltage-drop columns keep 6 decimal places with decimal(38,6), leaving 32
// integer digits.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynResistanceFromPrevious).HasColumnName("dyn_ResistanceFromPrevious").HasColumnType("decimal(38,6)")
                .ValueGeneratedNever()
                .HasPrecision(38, 6);
// Changing the precision here changes only how the model describes the column, not what the view
// computes.
_ = modelBuilder.Entity<VwCircuitDeviceDataT2>().Property((VwCircuitDeviceDataT2 x) => x.DynVoltageDropFromPrevious).HasColumnName("dyn_VoltageDropFromPrevious").HasColumnType("decimal(38,6)")
                .ValueGeneratedNever()
                .HasPrecision(38, 6);


        }
	}
}

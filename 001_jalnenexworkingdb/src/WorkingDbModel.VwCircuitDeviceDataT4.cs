/*
 * Maps a read-only row type onto a SQL Server view in the dbo schema for Entity Framework Core,
 * one explicitly typed column at a time. It belongs to the partial WorkingDbModel context, and its
 * single private method receives the ModelBuilder from another member of this context while the
 * model is being built. Every property maps to a column of the same name, and none is ever
 * generated by the database. The IsRequired calls and the store types restate the view's own
 * column definitions, so they must change together with the view.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Each modelBuilder.Entity&lt;VwCircuitDeviceDataT4&gt;() call returns a builder for the
        /// same entity type. Every statement therefore adds to one shared configuration, and the
        /// statements can be reordered without changing the resulting model.
        /// </summary>
        private void ConfigureVwCircuitDeviceDataT4(ModelBuilder modelBuilder)
        {
            // A keyless entity type is never change-tracked, so SaveChanges cannot insert, update
            // or delete it. Its rows are only returned from queries, and two rows with identical
            // values stay separate results.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().HasNoKey();
            // The bracketed name with spaces is one identifier that EF Core quotes as given.
            // Because the type is mapped with ToView, migrations neither create nor alter this
            // view.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().ToView("CS__[Updated Devices_Edits_Sub_3a_Vw 4]", "dbo");
            // IsRequired records that the view never yields NULL in this column. If the view
            // definition changes so that it can, this flag must be removed as well.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DrawingId).HasColumnName("DrawingId").HasColumnType("uniqueidentifier").IsRequired()
            .ValueGeneratedNever();
            // The explicit nvarchar(16) store type and HasMaxLength(16) describe the same limit,
            // so both need to be changed together if the view column is widened.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.EntityHandle).HasColumnName("EntityHandle").HasColumnType("nvarchar(16)").IsRequired()
            .ValueGeneratedNever()
            .HasMaxLength(16);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.CircuitDeviceId).HasColumnName("CircuitDeviceId").HasColumnType("uniqueidentifier").IsRequired()
            .ValueGeneratedNever();
            // DeviceTypeId has no IsRequired call, so EF treats this column as one the view may
            // return as NULL.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DeviceTypeId).HasColumnName("DeviceTypeId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
            // For an int column, the precision of 10 and scale of 0 only record metadata, because
            // SQL Server's int already holds at most 10 digits and no fraction.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.Sequence).HasColumnName("Sequence").HasColumnType("int").IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.IsOrigin).HasColumnName("IsOrigin").HasColumnType("bit").IsRequired()
            .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.IsEol).HasColumnName("IsEol").HasColumnType("bit").IsRequired()
            .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.CircuitId).HasColumnName("CircuitId").HasColumnType("uniqueidentifier").IsRequired()
            .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.LimitId).HasColumnName("LimitId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.TypeId).HasColumnName("TypeId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DeviceId).HasColumnName("DeviceId").HasColumnType("uniqueidentifier").IsRequired()
            .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.MasterSequence).HasColumnName("MasterSequence").HasColumnType("int").IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.OverrideLength).HasColumnName("OverrideLength").HasColumnType("bit")
                .ValueGeneratedNever();
            // In decimal(24, 8), the value has 8 digits after the point, which leaves at most 16
            // before it. For example, 1234.56789012 fits, and any rounding to 8 places happens
            // inside the view before EF reads the value.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.PrevLength).HasColumnName("PrevLength").HasColumnType("decimal(24, 8)")
                .ValueGeneratedNever()
                .HasPrecision(24, 8);
            // The string in HasColumnName is what EF sends to SQL, so the column name must keep
            // exactly this spelling even if the property is renamed.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.OverideAddress).HasColumnName("OverideAddress").HasColumnType("bit")
                .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.Address).HasColumnName("Address").HasColumnType("nvarchar(255)")
                .ValueGeneratedNever()
                .HasMaxLength(255);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.BranchNo).HasColumnName("BranchNo").HasColumnType("int")
                .ValueGeneratedNever()
                .HasPrecision(10, 0);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.BranchCircuitDeviceId).HasColumnName("BranchCircuitDeviceId").HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynNominalCircuitVoltage).HasColumnName("DynNominalCircuitVoltage").HasColumnType("decimal(24, 8)")
                .ValueGeneratedNever()
                .HasPrecision(24, 8);
            // nvarchar(4000) is the longest fixed length SQL Server allows for nvarchar. A longer
            // value would need nvarchar(max) here and in the view.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynWattString).HasColumnName("DynWattString").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynCandelaString).HasColumnName("DynCandelaString").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynDecibelString).HasColumnName("DynDecibelString").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynManufacturer).HasColumnName("DynManufacturer").HasColumnType("nvarchar(255)")
                .ValueGeneratedNever()
                .HasMaxLength(255);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynPartNo).HasColumnName("DynPartNo").HasColumnType("nvarchar(100)")
                .ValueGeneratedNever()
                .HasMaxLength(100);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynDescription).HasColumnName("DynDescription").HasColumnType("nvarchar(4000)")
                .ValueGeneratedNever()
                .HasMaxLength(4000);
            // This int is optional, unlike Sequence and MasterSequence, so queries against it must
            // allow for NULL.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynAddressQty).HasColumnName("DynAddressQty").HasColumnType("int").ValueGeneratedNever()
            .HasPrecision(10, 0);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynExcludeFromReport).HasColumnName("DynExcludeFromReport").HasColumnType("bit").ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynExcludeFromRiser).HasColumnName("DynExcludeFromRiser").HasColumnType("bit").ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynLocationString).HasColumnName("DynLocationString").HasColumnType("nvarchar").ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynBuildingString).HasColumnName("DynBuildingString").HasColumnType("nvarchar").ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynFloorString).HasColumnName("DynFloorString").HasColumnType("nvarchar").ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynIsExisting).HasColumnName("DynIsExisting").HasColumnType("bit").ValueGeneratedNever();
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynApplySubAddressing).HasColumnName("DynApplySubAddressing").HasColumnType("bit").ValueGeneratedNever();
            // These two wirepath columns are required ints and not bits, so EF compares them
            // numerically when they are used in a LINQ query.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynHasWirepathFromPrevious).HasColumnName("DynHasWirepathFromPrevious").HasColumnType("int").IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynHasWirepathToNext).HasColumnName("DynHasWirepathToNext").HasColumnType("int").IsRequired()
            .ValueGeneratedNever()
            .HasPrecision(10, 0);
            // Precision 38 is the maximum SQL Server allows, and a scale of 8 leaves 30 digits
            // before the point for these three computed at-device values.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynWattsAtDevice).HasColumnName("DynWattsAtDevice").HasColumnType("decimal(38, 8)")
                .ValueGeneratedNever()
                .HasPrecision(38, 8);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynStandbyCurrentAtDevice).HasColumnName("DynStandbyCurrentAtDevice").HasColumnType("decimal(38, 8)")
                .ValueGeneratedNever()
                .HasPrecision(38, 8);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynRequiredCurrentAtDevice).HasColumnName("DynRequiredCurrentAtDevice").HasColumnType("decimal(38, 8)")
                .ValueGeneratedNever()
                .HasPrecision(38, 8);
            // The resistance and voltage columns use scale 6 rather than 8. For example, 0.0000004
            // reaches the client as 0.000000 because the view has already rounded it.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynResistanceFromPrevious).HasColumnName("DynResistanceFromPrevious").HasColumnType("decimal(38, 6)")
                .ValueGeneratedNever()
                .HasPrecision(38, 6);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynVoltageDropFromPrevious).HasColumnName("DynVoltageDropFromPrevious").HasColumnType("decimal(38, 6)")
                .ValueGeneratedNever()
                .HasPrecision(38, 6);
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynTotalVoltageDrop).HasColumnName("DynTotalVoltageDrop").HasColumnType("decimal(38, 6)")
                .ValueGeneratedNever()
                .HasPrecision(38, 6);
            // DynStartVoltage is the last column configured here. Any other view column with no
            // matching property is not read.
            modelBuilder.Entity<VwCircuitDeviceDataT4>().Property(e => e.DynStartVoltage).HasColumnName("DynStartVoltage").HasColumnType("decimal(38, 6)")
                .ValueGeneratedNever()
                .HasPrecision(38, 6);
        }
    }
}

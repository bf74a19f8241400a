/*
 * Maps a read-only database view of circuits and their devices onto the VwCircuitdevicehierarchies
 * type for the WorkingDbModel context. One configuration method does the work in three steps. It
 * declares the type keyless, binds it to the view by name, then gives each property its column
 * name and store type. Queries against the type then read view rows into it.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    /// <summary>
    /// Works on the ModelBuilder passed in while the model is being built. Calls made after the
    /// model is finalized would have no effect, so this method only works when run during model
    /// creation.
    /// </summary>
    private void ConfigureVwCircuitDeviceHierarchies(ModelBuilder modelBuilder)
    {
        // With no key, EF Core cannot track these rows, so results are read-only: SaveChanges will
        // not insert, update or delete them. EF also assumes no row identity, even though the view
        // exposes several ID columns.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().HasNoKey();

        // ToView binds the type to an existing view by name, and migrations do not create or alter
        // that view. The view's columns must therefore match the names configured below.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().ToView("vw_CircuitDeviceHierarchy");

        // Each property names its column explicitly because the casing differs, for example
        // CircuitId reads from CircuitID. ValueGeneratedNever means EF Core takes every value
        // exactly as the view returns it.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitId).HasColumnName("CircuitID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        // The explicit varchar(max) column type decides the store type. The max length of 255 is
        // kept as model metadata and does not change that column type.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitName).HasColumnName("CircuitName").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(255);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitOriginDrawingId).HasColumnName("CircuitOriginDrawingID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitOriginEntityHandle).HasColumnName("CircuitOriginEntityHandle").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(16);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitOriginDeviceId).HasColumnName("CircuitOriginDeviceID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitOriginPartNo).HasColumnName("CircuitOriginPartNo").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(100);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitOriginDescription).HasColumnName("CircuitOriginDescription").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(4000);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.ParentCircuitId).HasColumnName("ParentCircuitID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.ParentCircuitName).HasColumnName("ParentCircuitName").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(500);
        // Precision 10, 0 matches the int range of up to ten digits. The store type still comes
        // from HasColumnType, not from the precision.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitLevel).HasColumnName("CircuitLevel").HasColumnType("int").ValueGeneratedNever().HasPrecision(10, 0);
        // CircuitPath and DevicePath have no max length set, so the model treats them as
        // unbounded, in line with their varchar(max) type.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitPath).HasColumnName("CircuitPath").HasColumnType("varchar(max)").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DevicePath).HasColumnName("DevicePath").HasColumnType("varchar(max)").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitDeviceId).HasColumnName("CircuitDeviceID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceDrawingId).HasColumnName("DeviceDrawingID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceEntityHandle).HasColumnName("DeviceEntityHandle").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(16);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceSequence).HasColumnName("DeviceSequence").HasColumnType("int").ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceIsOrigin).HasColumnName("DeviceIsOrigin").HasColumnType("bit").ValueGeneratedNever();
        // The property DeviceIsEol reads from the column DeviceIsEOL; the bit column type means
        // its property must be one EF Core can read from bit.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceIsEol).HasColumnName("DeviceIsEOL").HasColumnType("bit").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.ConnectionTypeId).HasColumnName("ConnectionTypeID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.ConnectionTypeName).HasColumnName("ConnectionTypeName").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(100);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceId).HasColumnName("DeviceID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DevicePartNo).HasColumnName("DevicePartNo").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(100);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceDescription).HasColumnName("DeviceDescription").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(4000);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceAllowsPassthrough).HasColumnName("DeviceAllowsPassthrough").HasColumnType("bit").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceAddressQuantity).HasColumnName("DeviceAddressQuantity").HasColumnType("int").ValueGeneratedNever().HasPrecision(10, 0);
        // IsPassthroughDevice is mapped to an int column, unlike the bit column
        // DeviceAllowsPassthrough above. Its property must therefore be a type EF Core can read
        // from int, not bool.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.IsPassthroughDevice).HasColumnName("IsPassthroughDevice").HasColumnType("int").ValueGeneratedNever().HasPrecision(10, 0);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.OutputCircuitId).HasColumnName("OutputCircuitID").HasColumnType("uniqueidentifier").ValueGeneratedNever();
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.OutputCircuitName).HasColumnName("OutputCircuitName").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(255);
        // The two display columns are strings built by the view. The model caps them at 4000
        // characters, the same limit as the description columns.
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.DeviceHierarchyDisplay).HasColumnName("DeviceHierarchyDisplay").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(4000);
        modelBuilder.Entity<VwCircuitdevicehierarchies>().Property(c => c.CircuitHierarchyDisplay).HasColumnName("CircuitHierarchyDisplay").HasColumnType("varchar(max)").ValueGeneratedNever().HasMaxLength(4000);
    }
}

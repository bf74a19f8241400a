/*
 * Maps the keyless entity VwCircuitData onto the database view vw_CircuitDataJSON. It sets each
 * property's column name and SQL column type, and sets a maximum length or decimal precision where
 * one applies. The schema name and several column type names are not written out here; they are
 * fetched at runtime from StringCache.jh by numeric key.
 */
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    /// <summary>
    /// This method is private, so only other members of the partial WorkingDbModel can call it,
    /// passing in the ModelBuilder being configured.
    /// </summary>
    private void ConfigureCircuitDataView(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<VwCircuitData>(entity =>
        {
            // HasNoKey makes EF Core treat rows as keyless: it can query them but never tracks or
            // saves changes to them. The second argument of ToView is the schema name.
            entity
                .HasNoKey()
                .ToView("vw_CircuitDataJSON", StringCache.jh(-1296346436));

            // CircuitId is the one property marked IsRequired. ValueGeneratedNever tells EF that
            // the database does not generate this value.
            entity.Property(e => e.CircuitId)
                .IsRequired()
                .ValueGeneratedNever()
                .HasColumnName("circuitId")
                .HasColumnType("uniqueidentifier");
            entity.Property(e => e.DynOriginDrawingId)
                .ValueGeneratedNever()
                .HasColumnName("dynOriginDrawingId")
                .HasColumnType("uniqueidentifier");
            // The handle column is capped at 16 characters.
            entity.Property(e => e.DynOriginEntityHandle)
                .ValueGeneratedNever()
                .HasColumnName("dynOriginEntityHandle")
                .HasColumnType(StringCache.jh(-1296346351))
                .HasMaxLength(16);
            // Precision (24, 8) allows 24 significant digits, 8 of them after the decimal point,
            // which leaves up to 16 digits before it.
            entity.Property(e => e.DynStartVoltage)
                .ValueGeneratedNever()
                .HasColumnName("dynStartVoltage")
                .HasColumnType(StringCache.jh(-1296346146))
                .HasPrecision(24, 8);
            // Precision (10, 0) holds whole numbers of up to 10 digits. DynAddressCount below uses
            // the same type and precision.
            entity.Property(e => e.DynConnectionCount)
                .ValueGeneratedNever()
                .HasColumnName("dynConnectionCount")
                .HasColumnType(StringCache.jh(-1296348136))
                .HasPrecision(10, 0);
            entity.Property(e => e.DynAddressCount)
                .ValueGeneratedNever()
                .HasColumnName("dynAddressCount")
                .HasColumnType(StringCache.jh(-1296348136))
                .HasPrecision(10, 0);
            // The parent voltage, current, watts and length circuit ids are all GUID columns with
            // no length or precision setting.
            entity.Property(e => e.DynParentVoltageCircuitId)
                .ValueGeneratedNever()
                .HasColumnName("dynParentVoltageCircuitId")
                .HasColumnType("uniqueidentifier");
            entity.Property(e => e.DynParentCurrentCircuitId)
                .ValueGeneratedNever()
                .HasColumnName("dynParentCurrentCircuitId")
                .HasColumnType("uniqueidentifier");
            entity.Property(e => e.DynParentWattsCircuitId)
                .ValueGeneratedNever()
                .HasColumnName("dynParentWattsCircuitId")
                .HasColumnType("uniqueidentifier");
            entity.Property(e => e.DynParentLengthCircuitId)
                .ValueGeneratedNever()
                .HasColumnName("dynParentLengthCircuitId")
                .HasColumnType("uniqueidentifier");
            // These four totals share precision (38, 8), which gives 30 digits before the decimal
            // point and 8 after it.
            entity.Property(e => e.DynTotalStandbyCurrent)
                .ValueGeneratedNever()
                .HasColumnName("dynTotalStandbyCurrent")
                .HasColumnType(StringCache.jh(-1296340636))
                .HasPrecision(38, 8);
            entity.Property(e => e.DynTotalRequiredCurrent)
                .ValueGeneratedNever()
                .HasColumnName("dynTotalRequiredCurrent")
                .HasColumnType(StringCache.jh(-1296340636))
                .HasPrecision(38, 8);
            entity.Property(e => e.DynTotalWatts)
                .ValueGeneratedNever()
                .HasColumnName("dynTotalWatts")
                .HasColumnType(StringCache.jh(-1296340636))
                .HasPrecision(38, 8);
            entity.Property(e => e.DynTotalLength)
                .ValueGeneratedNever()
                .HasColumnName("dynTotalLength")
                .HasColumnType(StringCache.jh(-1296340636))
                .HasPrecision(38, 8);
            // Resistance and voltage drop use precision (38, 6). That gives 32 digits before the
            // decimal point but only 6 after it, two fewer than the other totals.
            entity.Property(e => e.DynTotalResistance)
                .ValueGeneratedNever()
                .HasColumnName("dynTotalResistance")
                .HasColumnType(StringCache.jh(-1296340484))
                .HasPrecision(38, 6);
            entity.Property(e => e.DynTotalVoltageDrop)
                .ValueGeneratedNever()
                .HasColumnName("dynTotalVoltageDrop")
                .HasColumnType(StringCache.jh(-1296340484))
                .HasPrecision(38, 6);
        });
    }
}

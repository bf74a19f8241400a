/*
 * Configures Entity Framework Core's model for VwCircuitDeviceDataT3, a keyless, read-only row
 * type that is read from a database view rather than a table. The one private method names the
 * view and its schema, then maps each property to a column with its store type, whether it is
 * required, and its length or precision. Every column name, and several store types, come from
 * StringCache.jh by integer key rather than being written inline, so the mapping is only correct
 * if those lookups return the expected text. The method only takes effect when it is called on the
 * ModelBuilder while the context's model is being built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

#nullable disable

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Works only on the builder passed in, keeps no state and returns nothing;
        /// ModelBuilder.Entity reuses an entity type that is already registered, so a second call
        /// reconfigures the same entity instead of adding another.
        /// </summary>
        private void ConfigureVwCircuitDeviceDataT3(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<VwCircuitDeviceDataT3>(entity =>
            {
                // With no key, EF Core can query these rows but cannot track or save changes to
                // them, and two rows with identical values come back as separate objects rather
                // than being merged by identity.
                entity.HasNoKey();

                // A type mapped with ToView is left out of migrations, so the view
                // VW_CircuitDeviceData_T3 in the __jalnenexReport schema must already exist with
                // columns whose names match the lookups below.
                entity.ToView("VW_CircuitDeviceData_T3", "__jalnenexReport");

                // The order of calls in each chain does not matter, because every call returns the
                // same property builder; CircuitDeviceId, for example, calls IsRequired before
                // HasColumnType and gets the same result.
                entity.Property(e => e.DrawingId)
                    .HasColumnName(StringCache.jh(-1296346903))
                    .HasColumnType("uniqueidentifier")
                    .IsRequired()
                    .ValueGeneratedNever();

                // When HasColumnType is given, it decides the store type, and HasMaxLength(16)
                // only records the limit in model metadata, so the cached type text and the
                // 16-character limit must agree.
                entity.Property(e => e.EntityHandle)
                    .HasColumnName(StringCache.jh(-1296346855))
                    .HasColumnType(StringCache.jh(-1296346351))
                    .IsRequired()
                    .ValueGeneratedNever()
                    .HasMaxLength(16);

                entity.Property(e => e.CircuitDeviceId)
                    .HasColumnName(StringCache.jh(-1296347764))
                    .IsRequired()
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                entity.Property(e => e.DeviceTypeId)
                    .HasColumnName(StringCache.jh(-1296347742))
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                // decimal(10, 0) holds whole numbers of up to ten digits, so the largest Sequence
                // is 9,999,999,999; HasPrecision(10, 0) repeats the same precision and scale in
                // the model metadata.
                entity.Property(e => e.Sequence)
                    .HasColumnName(StringCache.jh(-1296347691))
                    .HasColumnType("decimal(10, 0)")
                    .IsRequired()
                    .ValueGeneratedNever()
                    .HasPrecision(10, 0);

                entity.Property(e => e.IsOrigin)
                    .HasColumnName(StringCache.jh(-1296347708))
                    .HasColumnType("bit")
                    .IsRequired()
                    .ValueGeneratedNever();

                entity.Property(e => e.IsEol)
                    .HasColumnName(StringCache.jh(-1296347651))
                    .HasColumnType("bit")
                    .IsRequired()
                    .ValueGeneratedNever();

                entity.Property(e => e.CircuitId)
                    .HasColumnName(StringCache.jh(-1296346956))
                    .IsRequired()
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                // Like DeviceTypeId above, LimitId and TypeId have no IsRequired, so their
                // nullability follows EF Core's convention for each property's CLR type.
                entity.Property(e => e.LimitId)
                    .HasColumnName(StringCache.jh(-1296347671))
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                entity.Property(e => e.TypeId)
                    .HasColumnName(StringCache.jh(-1296347625))
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                entity.Property(e => e.DeviceId)
                    .HasColumnName(StringCache.jh(-1296347108))
                    .IsRequired()
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                entity.Property(e => e.MasterSequence)
                    .HasColumnName(StringCache.jh(-1296347644))
                    .HasColumnType("decimal(10, 0)")
                    .IsRequired()
                    .ValueGeneratedNever()
                    .HasPrecision(10, 0);

                entity.Property(e => e.OverrideLength)
                    .HasColumnName(StringCache.jh(-1296347591))
                    .HasColumnType("bit")
                    .ValueGeneratedNever();

                // decimal(24, 8) keeps 8 digits after the point and 16 before it, so 1234.5 is
                // held as 1234.50000000.
                entity.Property(e => e.PrevLength)
                    .HasColumnName(StringCache.jh(-1296347602))
                    .HasColumnType("decimal(24, 8)")
                    .ValueGeneratedNever()
                    .HasPrecision(24, 8);

                entity.Property(e => e.OverideAddress)
                    .HasColumnName(StringCache.jh(-1296347553))
                    .HasColumnType("bit")
                    .ValueGeneratedNever();

                // Address and DynManufacturer share one cache key for their store type and both
                // cap at 255 characters, so changing that entry affects both columns.
                entity.Property(e => e.Address)
                    .HasColumnName(StringCache.jh(-1296347532))
                    .HasColumnType(StringCache.jh(-1296346364))
                    .ValueGeneratedNever()
                    .HasMaxLength(255);

                entity.Property(e => e.BranchNo)
                    .HasColumnName(StringCache.jh(-1296347550))
                    .HasColumnType("decimal(10, 0)")
                    .ValueGeneratedNever()
                    .HasPrecision(10, 0);

                entity.Property(e => e.BranchCircuitDeviceId)
                    .HasColumnName(StringCache.jh(-1296347503))
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever();

                entity.Property(e => e.DynNominalCircuitVoltage)
                    .HasColumnName(StringCache.jh(-1296340442))
                    .HasColumnType("decimal(24, 8)")
                    .ValueGeneratedNever()
                    .HasPrecision(24, 8);

                // DynWattString, DynCandelaString, DynDecibelString and DynDescription share one
                // cache key for their store type with a 4000-character limit, so that entry has to
                // suit all four.
                entity.Property(e => e.DynWattString)
                    .HasColumnName(StringCache.jh(-1296340410))
                    .HasColumnType(StringCache.jh(-1296348089))
                    .ValueGeneratedNever()
                    .HasMaxLength(4000);

                entity.Property(e => e.DynCandelaString)
                    .HasColumnName(StringCache.jh(-1296340357))
                    .HasColumnType(StringCache.jh(-1296348089))
                    .ValueGeneratedNever()
                    .HasMaxLength(4000);

                entity.Property(e => e.DynDecibelString)
                    .HasColumnName(StringCache.jh(-1296340333))
                    .HasColumnType(StringCache.jh(-1296348089))
                    .ValueGeneratedNever()
                    .HasMaxLength(4000);

                entity.Property(e => e.DynManufacturer)
                    .HasColumnName(StringCache.jh(-1296340341))
                    .HasColumnType(StringCache.jh(-1296346364))
                    .ValueGeneratedNever()
                    .HasMaxLength(255);

                entity.Property(e => e.DynPartNo)
                    .HasColumnName(StringCache.jh(-1296340318))
                    .HasColumnType(StringCache.jh(-1296346237))
                    .ValueGeneratedNever()
                    .HasMaxLength(100);

                entity.Property(e => e.DynDescription)
                    .HasColumnName(StringCache.jh(-1296340269))
                    .HasColumnType(StringCache.jh(-1296348089))
                    .ValueGeneratedNever()
                    .HasMaxLength(4000);

                entity.Property(e => e.DynAddressQty)
                    .HasColumnName(StringCache.jh(-1296340224))
                    .HasColumnType("decimal(10, 0)")
                    .ValueGeneratedNever()
                    .HasPrecision(10, 0);

                entity.Property(e => e.DynExcludeFromReport)
                    .HasColumnName(StringCache.jh(-1296340279))
                    .HasColumnType("bit")
                    .ValueGeneratedNever();

                entity.Property(e => e.DynExcludeFromRiser)
                    .HasColumnName(StringCache.jh(-1296340251))
                    .HasColumnType("bit")
                    .ValueGeneratedNever();

                // The three location columns take their type from another shared key and set no
                // maximum length, so the model records no length facet for them.
                entity.Property(e => e.DynLocationString)
                    .HasColumnName(StringCache.jh(-1296340171))
                    .HasColumnType(StringCache.jh(-1296348440))
                    .ValueGeneratedNever();

                entity.Property(e => e.DynBuildingString)
                    .HasColumnName(StringCache.jh(-1296340178))
                    .HasColumnType(StringCache.jh(-1296348440))
                    .ValueGeneratedNever();

                entity.Property(e => e.DynFloorString)
                    .HasColumnName(StringCache.jh(-1296340153))
                    .HasColumnType(StringCache.jh(-1296348440))
                    .ValueGeneratedNever();

                entity.Property(e => e.DynIsExisting)
                    .HasColumnName(StringCache.jh(-1296340099))
                    .HasColumnType("bit")
                    .ValueGeneratedNever();

                entity.Property(e => e.DynApplySubAddressing)
                    .HasColumnName(StringCache.jh(-1296340078))
                    .HasColumnType("bit")
                    .ValueGeneratedNever();

                // This column is mapped as a required whole-number decimal(10, 0), not as bit like
                // IsOrigin or DynIsExisting, so its CLR property must be a type that EF Core can
                // read from that decimal column.
                entity.Property(e => e.DynHasWirepathFromPrevious)
                    .HasColumnName(StringCache.jh(-1296340081))
                    .HasColumnType("decimal(10, 0)")
                    .IsRequired()
                    .ValueGeneratedNever()
                    .HasPrecision(10, 0);

                entity.Property(e => e.DynHasWirepathToNext)
                    .HasColumnName(StringCache.jh(-1296340015))
                    .HasColumnType("decimal(10, 0)")
                    .IsRequired()
                    .ValueGeneratedNever()
                    .HasPrecision(10, 0);

                // A precision of 38 is SQL Server's decimal maximum; with scale 8 this leaves 30
                // digits before the point.
                entity.Property(e => e.DynWattsAtDevice)
                    .HasColumnName(StringCache.jh(-1296340019))
                    .HasColumnType("decimal(38, 8)")
                    .ValueGeneratedNever()
                    .HasPrecision(38, 8);

                entity.Property(e => e.DynStandbyCurrentAtDevice)
                    .HasColumnName(StringCache.jh(-1296339995))
                    .HasColumnType("decimal(38, 8)")
                    .ValueGeneratedNever()
                    .HasPrecision(38, 8);

                entity.Property(e => e.DynRequiredCurrentAtDevice)
                    .HasColumnName(StringCache.jh(-1296342010))
                    .HasColumnType("decimal(38, 8)")
                    .ValueGeneratedNever()
                    .HasPrecision(38, 8);

                // The last three columns take their store type from one cache key, while
                // HasPrecision(38, 6) records six decimal places; because the explicit type wins
                // for the store type, the cached type must match precision 38 and scale 6 for the
                // metadata to stay accurate.
                entity.Property(e => e.DynResistanceFromPrevious)
                    .HasColumnName(StringCache.jh(-1296341976))
                    .HasColumnType(StringCache.jh(-1296340484))
                    .ValueGeneratedNever()
                    .HasPrecision(38, 6);

                entity.Property(e => e.DynVoltageDropFromPrevious)
                    .HasColumnName(StringCache.jh(-1296341913))
                    .HasColumnType(StringCache.jh(-1296340484))
                    .ValueGeneratedNever()
                    .HasPrecision(38, 6);

                entity.Property(e => e.DynTotalVoltageDrop)
                    .HasColumnName(StringCache.jh(-1296340464))
                    .HasColumnType(StringCache.jh(-1296340484))
                    .ValueGeneratedNever()
                    .HasPrecision(38, 6);
            });
        }
    }
}

/*
 * Maps the CircuitTemplate entity onto its database table for Entity Framework Core, using one
 * private helper that receives the ModelBuilder. The helper sets the table name and schema, then
 * configures each property's column name, column type, required flag, length or precision, and any
 * database default. It ends by declaring the primary key. Every table, column, type and
 * default-SQL text is looked up through StringCache.jh with an integer key, so properties that
 * pass the same key share the same text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Serilog;
using System.Runtime.CompilerServices;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Represents the Entity Framework DbContext for the JALNENEX working database.
    /// </summary>
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Because this is a partial WorkingDbModel, the helper only takes effect if the
        /// ModelBuilder it receives is the one used to build this context's model. Calling
        /// Entity&lt;CircuitTemplate&gt;() again on each line returns the same entity builder, so
        /// the calls add to one configuration rather than replacing it.
        /// </summary>
        private void ConfigureCircuitTemplate(ModelBuilder modelBuilder)
        {
            // The two-argument ToTable overload takes the table name and then the schema, both
            // from the string cache.
            modelBuilder.Entity<CircuitTemplate>().ToTable(StringCache.jh(-1296348383), StringCache.jh(-1296346436));
            // Every property in this method calls ValueGeneratedNever, so EF expects the
            // application to supply each value. Key -1296346428 is the column type here and is
            // reused for CableId, CircuitTemplateGroupId, ClassGuid, MainCircuitTypeId and
            // CircuitCategoryId, so changing that entry changes all six.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitTemplateId).HasColumnName(StringCache.jh(-1296347242)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            // IsRequired makes the column non-nullable, and HasMaxLength(255) caps the stored
            // length. The text columns use different type keys with different caps: 255 here and
            // on DefaultLayer, 100 on CircuitLabel, Panel and Building, and 50 on EOLValueString.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitName).HasColumnName(StringCache.jh(-1296347203)).HasColumnType(StringCache.jh(-1296346364)).IsRequired().ValueGeneratedNever().HasMaxLength(255);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitLabel).HasColumnName(StringCache.jh(-1296347217)).HasColumnType(StringCache.jh(-1296346237)).IsRequired().ValueGeneratedNever().HasMaxLength(100);
            // Without IsRequired, whether this column accepts null follows the CLR type of
            // CableId.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CableId).HasColumnName(StringCache.jh(-1296346270)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            // Precision (24, 8) allows 24 significant digits, 8 of them after the decimal point,
            // so 16 digits remain for the integer part; 1234.5 is stored as 1234.50000000. The
            // default SQL text under key -1296346126 is reused by ReportOrder, the
            // report-inclusion flags, LockAddresses, ShowEOL and UseSubPointAddressing.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitLimit).HasColumnName(StringCache.jh(-1296347198)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8).HasDefaultValueSql(StringCache.jh(-1296346126));
            // Precision (10, 0) means whole numbers of up to ten digits, with no fractional part.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.ClassId).HasColumnName(StringCache.jh(-1296347838)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CurrentLimit).HasColumnName(StringCache.jh(-1296347147)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.Voltage).HasColumnName(StringCache.jh(-1296347160)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.Watts).HasColumnName(StringCache.jh(-1296349162)).HasColumnType(StringCache.jh(-1296346146)).IsRequired().ValueGeneratedNever().HasPrecision(24, 8);
            // Key -1296347661 is the column type shared by every flag-style property here:
            // GenerateCircuitReport, both report-inclusion flags, TTapWirefill, LockAddresses,
            // ShowEOL, UseSubPointAddressing and both UsePowerLimited switches.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.GenerateCircuitReport).HasColumnName(StringCache.jh(-1296349182)).HasColumnType(StringCache.jh(-1296347661)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.Panel).HasColumnName(StringCache.jh(-1296353193)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.Building).HasColumnName(StringCache.jh(-1296349122)).HasColumnType(StringCache.jh(-1296346237)).ValueGeneratedNever().HasMaxLength(100);
            // ReportOrder is both required and given a database default, so it can never hold
            // null.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.ReportOrder).HasColumnName(StringCache.jh(-1296349139)).HasColumnType(StringCache.jh(-1296348136)).IsRequired().ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296346126)).HasPrecision(10, 0);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.IncludeInDeviceScheduleReport).HasColumnName(StringCache.jh(-1296349089)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.IncludeInDecibelLossReport).HasColumnName(StringCache.jh(-1296349085)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.TTapWirefill).HasColumnName(StringCache.jh(-1296349052)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.MaxCircuitLength).HasColumnName(StringCache.jh(-1296349001)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.MinVoltage).HasColumnName(StringCache.jh(-1296349010)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CurrentThreshhold).HasColumnName(StringCache.jh(-1296348961)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.WattThreshhold).HasColumnName(StringCache.jh(-1296348937)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.LockAddresses).HasColumnName(StringCache.jh(-1296348948)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.ShowEOL).HasColumnName(StringCache.jh(-1296348928)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.EOLValueString).HasColumnName(StringCache.jh(-1296348914)).HasColumnType(StringCache.jh(-1296348007)).ValueGeneratedNever().HasMaxLength(50);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitTemplateGroupId).HasColumnName(StringCache.jh(-1296348484)).HasColumnType(StringCache.jh(-1296346428)).IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.ClassGuid).HasColumnName(StringCache.jh(-1296347822)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.UseSubPointAddressing).HasColumnName(StringCache.jh(-1296348893)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296346126));
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.MainCircuitTypeId).HasColumnName(StringCache.jh(-1296348328)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitCategoryId).HasColumnName(StringCache.jh(-1296348304)).HasColumnType(StringCache.jh(-1296346428)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.DefaultLayer).HasColumnName(StringCache.jh(-1296348810)).HasColumnType(StringCache.jh(-1296346364)).ValueGeneratedNever().HasMaxLength(255);
            // DefaultColorIndex is the only property whose default SQL uses key -1296348799
            // instead of the shared -1296346126.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.DefaultColorIndex).HasColumnName(StringCache.jh(-1296348823)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasDefaultValueSql(StringCache.jh(-1296348799)).HasPrecision(10, 0);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.UsePowerLimitedCurrent).HasColumnName(StringCache.jh(-1296348789)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.PowerLimitedCurrent).HasColumnName(StringCache.jh(-1296348760)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.PowerLimitedStandbyCurrent).HasColumnName(StringCache.jh(-1296348734)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.UsePowerLimitedStandbyCurrent).HasColumnName(StringCache.jh(-1296348701)).HasColumnType(StringCache.jh(-1296347661)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.PnlLoopTypeId).HasColumnName(StringCache.jh(-1296348312)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            // The two battery multipliers and MaxBranchLength use type key -1296348634 and set no
            // precision, unlike the other numeric columns, which use (24, 8) or (10, 0).
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.BatteryStandbyMultiplier).HasColumnName(StringCache.jh(-1296348665)).HasColumnType(StringCache.jh(-1296348634)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.BatteryAlarmMultiplier).HasColumnName(StringCache.jh(-1296348590)).HasColumnType(StringCache.jh(-1296348634)).ValueGeneratedNever();
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.WarnVoltage).HasColumnName(StringCache.jh(-1296348593)).HasColumnType(StringCache.jh(-1296346146)).ValueGeneratedNever().HasPrecision(24, 8);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.MaxBranchLength).HasColumnName(StringCache.jh(-1296348259)).HasColumnType(StringCache.jh(-1296348634)).ValueGeneratedNever();
            // ChannelCaps has its own type key, -1296348251, and a length cap of 200.
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.ChannelCaps).HasColumnName(StringCache.jh(-1296348237)).HasColumnType(StringCache.jh(-1296348251)).ValueGeneratedNever().HasMaxLength(200);
            modelBuilder.Entity<CircuitTemplate>().Property(b => b.CircuitLinesStyle).HasColumnName(StringCache.jh(-1296348199)).HasColumnType(StringCache.jh(-1296348136)).ValueGeneratedNever().HasPrecision(10, 0);
            // HasKey with a string takes property names, not column names. The text under
            // -1296347242, which also names the CircuitTemplateId column, must therefore match a
            // property name for EF to resolve the key.
            modelBuilder.Entity<CircuitTemplate>().HasKey(StringCache.jh(-1296347242));
        }
    }
}

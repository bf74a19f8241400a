/*
 * Maps two entity types onto tables in the jalnenex schema for the partial WorkingDbModel context:
 * ConfigureLabelTable sets up LabelTable and ConfigureLimitType sets up LimitType. Both methods
 * only record column names, SQL types, required flags, value-generation modes, database defaults
 * and primary keys on the ModelBuilder they are given. They read and write no data, and their
 * settings take effect only if they are called while the model is being built.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        /// <summary>
        /// Every LabelTable column uses ValueGeneratedNever, so the application must set LabelId
        /// and DrawingId before inserting; Entity Framework Core sends whatever the properties
        /// hold, including Guid.Empty.
        /// </summary>
        private void ConfigureLabelTable(ModelBuilder modelBuilder)
        {
            #region LabelTable Table 

            modelBuilder.Entity<LabelTable>().ToTable(@"LabelTable", @"jalnenex");
            modelBuilder.Entity<LabelTable>().Property(x => x.LabelId).HasColumnName(@"LabelId").HasColumnType("uniqueidentifier").IsRequired().ValueGeneratedNever();
            modelBuilder.Entity<LabelTable>().Property(x => x.DrawingId).HasColumnName(@"DrawingId").HasColumnType("uniqueidentifier").IsRequired().ValueGeneratedNever();
            // EntityHandle is required and given a maximum length of 16 through HasMaxLength,
            // while the column type is set explicitly to nvarchar(max).
            modelBuilder.Entity<LabelTable>().Property(x => x.EntityHandle).HasColumnName(@"EntityHandle").HasColumnType("nvarchar(max)").IsRequired().ValueGeneratedNever().HasMaxLength(16);
            // IsMissing, IsErased and SegmentId are not marked required, so their nullability
            // follows the entity's property types.
            modelBuilder.Entity<LabelTable>().Property(x => x.IsMissing).HasColumnName(@"IsMissing").HasColumnType("bit").ValueGeneratedNever();
            modelBuilder.Entity<LabelTable>().Property(x => x.IsErased).HasColumnName(@"IsErased").HasColumnType("bit").ValueGeneratedNever();
            modelBuilder.Entity<LabelTable>().Property(x => x.SegmentId).HasColumnName(@"SegmentId").HasColumnType("uniqueidentifier").ValueGeneratedNever();
            // The key is named by a string, so it must match the LabelId property name exactly;
            // renaming the property without updating this string makes model building fail.
            modelBuilder.Entity<LabelTable>().HasKey(new[] { "LabelId" });

            #endregion
        }

        private void ConfigureLimitType(ModelBuilder modelBuilder)
        {
            #region LimitType Table 

            modelBuilder.Entity<LimitType>().ToTable(@"LimitType", @"jalnenex");
            // TypeId is generated on add: when it is left at Guid.Empty, Entity Framework Core
            // omits it from the INSERT and reads back the value produced by the column's default
            // SQL expression.
            modelBuilder.Entity<LimitType>().Property(x => x.TypeId).HasColumnName(@"TypeId").HasColumnType("uniqueidentifier").IsRequired().ValueGeneratedOnAdd().HasDefaultValueSql("TYPE_ID_DEFAULT_SQL_PLACEHOLDER");
            modelBuilder.Entity<LimitType>().Property(x => x.TypeName).HasColumnName(@"TypeName").HasColumnType("nvarchar(max)").IsRequired().ValueGeneratedNever().HasMaxLength(100);
            // AddressStart, AddressOdd and AddressEven default to 0 in SQL, but because they are
            // ValueGeneratedNever, inserts through the context always send the property value, so
            // the default only reaches rows inserted by other means.
            modelBuilder.Entity<LimitType>().Property(x => x.AddressStart).HasColumnName(@"AddressStart").HasColumnType("int").IsRequired().ValueGeneratedNever().HasPrecision(10, 0).HasDefaultValueSql("((0))");
            modelBuilder.Entity<LimitType>().Property(x => x.AddressOdd).HasColumnName(@"AddressOdd").HasColumnType("bit").IsRequired().ValueGeneratedNever().HasDefaultValueSql("((0))");
            modelBuilder.Entity<LimitType>().Property(x => x.AddressEven).HasColumnName(@"AddressEven").HasColumnType("bit").IsRequired().ValueGeneratedNever().HasDefaultValueSql("((0))");
            // AddressFormat's SQL default is the text @, which likewise applies only to inserts
            // that leave the column out.
            modelBuilder.Entity<LimitType>().Property(x => x.AddressFormat).HasColumnName(@"AddressFormat").HasColumnType("nvarchar(max)").ValueGeneratedNever().HasMaxLength(100).HasDefaultValueSql("(N'@')");
            // The passthrough flags all default to 1 in SQL, but their generation modes differ.
            // Voltage, Current and Watts are ValueGeneratedOnAdd, so a value left at its CLR
            // default (false for a plain bool) is treated as unset and stored as 1. Length,
            // IgnoreCompatibilityCheck and Addressing store exactly what the entity holds.
            modelBuilder.Entity<LimitType>().Property(x => x.PassthroughVoltage).HasColumnName(@"PassthroughVoltage").HasColumnType("bit").ValueGeneratedOnAdd().HasDefaultValueSql("((1))");
            modelBuilder.Entity<LimitType>().Property(x => x.PassthroughCurrent).HasColumnName(@"PassthroughCurrent").HasColumnType("bit").ValueGeneratedOnAdd().HasDefaultValueSql("((1))");
            modelBuilder.Entity<LimitType>().Property(x => x.PassthroughLength).HasColumnName(@"PassthroughLength").HasColumnType("bit").ValueGeneratedNever().HasDefaultValueSql("((1))");
            modelBuilder.Entity<LimitType>().Property(x => x.PassthroughWatts).HasColumnName(@"PassthroughWatts").HasColumnType("bit").ValueGeneratedOnAdd().HasDefaultValueSql("((1))");
            modelBuilder.Entity<LimitType>().Property(x => x.IgnoreCompatibilityCheck).HasColumnName(@"IgnoreCompatibilityCheck").HasColumnType("bit").ValueGeneratedNever().HasDefaultValueSql("((1))");
            modelBuilder.Entity<LimitType>().Property(x => x.PassthroughAddressing).HasColumnName(@"PassthroughAddressing").HasColumnType("bit").ValueGeneratedNever().HasDefaultValueSql("((1))");
            // These columns have no default and are not required, so their nullability comes from
            // the property types.
            modelBuilder.Entity<LimitType>().Property(x => x.BatteryStandbyMultiplier).HasColumnName(@"BatteryStandbyMultiplier").HasColumnType("float").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.BatteryAlarmMultiplier).HasColumnName(@"BatteryAlarmMultiplier").HasColumnType("float").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.MaxDevicesBetweenIsolators).HasColumnName(@"MaxDevicesBetweenIsolators").HasColumnType("int").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.MaxRepeatersInSeries).HasColumnName(@"MaxRepeatersInSeries").HasColumnType("int").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.CommsUnitLoadAmps).HasColumnName(@"CommsUnitLoadAmps").HasColumnType("float").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.CommsSourceOhms).HasColumnName(@"CommsSourceOhms").HasColumnType("float").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.CommsActiveAmps).HasColumnName(@"CommsActiveAmps").HasColumnType("float").ValueGeneratedNever();
            modelBuilder.Entity<LimitType>().Property(x => x.CommsDropLimits).HasColumnName(@"CommsDropLimits").HasColumnType("nvarchar(max)").ValueGeneratedNever().HasMaxLength(200);
            modelBuilder.Entity<LimitType>().Property(x => x.DipSwitchBits).HasColumnName(@"DipSwitchBits").HasColumnType("int").ValueGeneratedNever();
            // As with LabelTable, the key is given as a property-name string and must stay in step
            // with TypeId.
            modelBuilder.Entity<LimitType>().HasKey(new[] { "TypeId" });

            #endregion
        }
    }
}

/*
 * Maps the DeviceTable entity onto the dbo.device_table SQL Server table for EF Core. One private
 * method of the context sets the column name, store type, length or precision and generation
 * behavior of each mapped property, then declares the primary key. Nothing here reads or writes
 * data. These settings decide the SQL that EF Core emits for queries, inserts, updates and
 * migrations against this table. Every property is marked as never generated by the store, so each
 * saved value, the key included, comes from the entity itself.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    /// <summary>
    /// Must be called with the context's ModelBuilder while the model is being built. EF Core
    /// caches the finished model per context type, so changes made to a builder after that have no
    /// effect.
    /// </summary>
    private void ConfigureDeviceTable(ModelBuilder modelBuilder)
    {
        // All property settings for the entity live in this one lambda. The order of the Property
        // calls inside it does not change the resulting model, which is why the key can be
        // declared last.
        modelBuilder.Entity<DeviceTable>(entity =>
        {
            // Schema and table are both given explicitly, so generated SQL targets
            // dbo.device_table even if the model has a different default schema.
            entity.ToTable("device_table", "dbo");

            // DeviceId is the key, and being never generated means EF Core neither creates a Guid
            // on the client nor expects one back from the database. Code must give each new entity
            // its own DeviceId before SaveChanges, because two rows with the same value break the
            // primary key.
            entity.Property(e => e.DeviceId)
                .IsRequired()
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("DeviceId");
            // BlockId has no IsRequired, so whether block_Id accepts NULL follows the CLR type of
            // the property. Every HasColumnName string is used verbatim in SQL and has to match
            // the existing column, or queries fail with an invalid column name error.
            entity.Property(e => e.BlockId)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("block_Id");
            // PartNo is one of only two properties marked required, making part_no NOT NULL. EF
            // Core does not cut strings down to HasMaxLength, so a 101-character part number
            // reaches SQL Server and the write fails there.
            entity.Property(e => e.PartNo)
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)")
                .HasColumnName("part_no");
            // On int columns HasPrecision(10, 0) only records the ten digits an int can hold,
            // since 2,147,483,647 has ten digits. The explicit int store type is what appears in
            // the DDL.
            entity.Property(e => e.ReportSequence)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("report_sequence");
            entity.Property(e => e.DefaultLayer)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("default_layer");
            entity.Property(e => e.DefaultColor)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("default_color");
            // HasPrecision(24, 8) on the decimal columns allows 24 digits, 8 of them after the
            // point, which caps the integer part at 16 digits. For example, 1234.5 is held as
            // 1234.50000000.
            entity.Property(e => e.DefaultScale)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("default_scale");
            // HasDefaultValueSql writes a column default of 0 into the table definition. Because
            // ValueGeneratedNever is configured explicitly, EF Core still sends the entity's own
            // value on every insert, so the default only fills inserts that omit the column, such
            // as hand-written SQL.
            entity.Property(e => e.ExcludeFromReport)
                .ValueGeneratedNever()
                .HasDefaultValueSql("((0))")
                .HasColumnType("bit")
                .HasColumnName("exclude_from_report");
            entity.Property(e => e.ExcludeFromRiser)
                .ValueGeneratedNever()
                .HasDefaultValueSql("((0))")
                .HasColumnType("bit")
                .HasColumnName("exclude_from_riser");
            // ptp_block_Id, like block_Id and riser_block_id, is mapped as a plain Guid column.
            // This method configures no relationship or foreign key for any of them.
            entity.Property(e => e.PtpBlockId)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("ptp_block_Id");
            // 4000 is the largest fixed nvarchar length SQL Server accepts; longer text would need
            // nvarchar(max). A description of 4001 characters is rejected by the database.
            entity.Property(e => e.Description)
                .ValueGeneratedNever()
                .HasMaxLength(4000)
                .HasColumnType("nvarchar(4000)")
                .HasColumnName("Description");
            // The int ids for manufacturer, category, three subcategories and product line have
            // Guid counterparts mapped further down. The two sets are independent columns, and
            // nothing in this mapping keeps them consistent with each other.
            entity.Property(e => e.ManufacturerId)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("manufacturerId");
            entity.Property(e => e.CategoryId)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("categoryId");
            entity.Property(e => e.SubCategory1Id)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("subCategory1Id");
            entity.Property(e => e.SubCategory2Id)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("subCategory2Id");
            entity.Property(e => e.SubCategory3Id)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("subCategory3Id");
            entity.Property(e => e.ProductLineId)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("productLineId");
            entity.Property(e => e.RiserBlockId)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("riser_block_id");
            entity.Property(e => e.Model)
                .ValueGeneratedNever()
                .HasMaxLength(100)
                .HasColumnType("nvarchar(100)")
                .HasColumnName("model");
            entity.Property(e => e.Approvals)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("approvals");
            entity.Property(e => e.ULC)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("ULC");
            entity.Property(e => e.UL)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("UL");
            entity.Property(e => e.FM)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("FM");
            entity.Property(e => e.CSFM)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("CSFM");
            entity.Property(e => e.NYCBSA)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("NYCBSA");
            entity.Property(e => e.NYCMEA)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("NYCMEA");
            entity.Property(e => e.Chicago)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("Chicago");
            entity.Property(e => e.VoltageTypeId)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("voltage_type_id");
            // part_type_id defaults to 0 in the table. As with the bit defaults, SaveChanges
            // writes the property's value instead, so entities saved through the context never
            // pick up this default.
            entity.Property(e => e.PartTypeId)
                .ValueGeneratedNever()
                .HasDefaultValueSql("((0))")
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("part_type_id");
            // is_pass_through defaults to 1 in the database. An entity added through EF Core is
            // stored with whatever value the property holds, even if it was never set, rather than
            // 1.
            entity.Property(e => e.IsPassThrough)
                .ValueGeneratedNever()
                .HasDefaultValueSql("((1))")
                .HasColumnType("bit")
                .HasColumnName("is_pass_through");
            entity.Property(e => e.IncludeInBatteryCalc)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("include_inBatteryCalc");
            entity.Property(e => e.IncludeInOriginLoadingReport)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("include_inOriginLoadingReport");
            entity.Property(e => e.ManufacturerGuid)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("manufacturerGuid");
            entity.Property(e => e.CategoryGuid)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("categoryGuid");
            entity.Property(e => e.SubCategory1Guid)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("subCategory1Guid");
            entity.Property(e => e.SubCategory2Guid)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("subCategory2Guid");
            entity.Property(e => e.SubCategory3Guid)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("subCategory3Guid");
            entity.Property(e => e.ProductLineGuid)
                .ValueGeneratedNever()
                .HasColumnType("uniqueidentifier")
                .HasColumnName("productLIneGuid");
            entity.Property(e => e.IsCeilingMount)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("is_ceilingMount");
            entity.Property(e => e.BlockOrientation)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("blockOrientation");
            entity.Property(e => e.Size)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("Size");
            entity.Property(e => e.Mounting)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("Mounting");
            entity.Property(e => e.Trim)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("Trim");
            entity.Property(e => e.DefaultColumn)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("defaultColumn");
            // money is fixed at 19 digits with 4 after the point, which HasPrecision(19, 4)
            // restates. A price of 12.5 is held as 12.5000.
            entity.Property(e => e.ListPrice)
                .ValueGeneratedNever()
                .HasPrecision(19, 4)
                .HasColumnType("money")
                .HasColumnName("list_price");
            entity.Property(e => e.HoleQty)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("holeQty");
            entity.Property(e => e.CreatedByUser)
                .ValueGeneratedNever()
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)")
                .HasColumnName("createdByUser");
            // The two user-name columns are capped at 50 characters. Neither they nor the two
            // datetime columns below have a default or generation setting, so they hold only what
            // the entity supplies.
            entity.Property(e => e.EditiedByUser)
                .ValueGeneratedNever()
                .HasMaxLength(50)
                .HasColumnType("nvarchar(50)")
                .HasColumnName("editiedByUser");
            // SQL Server datetime starts in the year 1753 and stores time in 1/300-second steps.
            // As a result, DateTime.MinValue cannot be saved, and 10:00:00.001 is stored as
            // 10:00:00.000.
            entity.Property(e => e.LastEditDateTime)
                .ValueGeneratedNever()
                .HasColumnType("datetime")
                .HasColumnName("lastEditDateTime");
            entity.Property(e => e.CreatedDateTime)
                .ValueGeneratedNever()
                .HasColumnType("datetime")
                .HasColumnName("createdDateTime");
            // SQL Server cannot compare or sort ntext except with IS NULL or LIKE. A LINQ query
            // that filters with == or orders by Notes, or by any other ntext column here, fails
            // when it runs.
            entity.Property(e => e.Notes)
                .ValueGeneratedNever()
                .HasColumnType("ntext")
                .HasColumnName("Notes");
            entity.Property(e => e.BatteryCalcCurrentAlarm)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("battery_calc_current_alarm");
            entity.Property(e => e.AssemblyTotalAvailableCurrent)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("assembly_total_available_current");
            entity.Property(e => e.AssemblyTotalAvailableWatts)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("assembly_total_available_watts");
            // ntext has no declared length, so this list and the other ntext columns are not
            // capped by the mapping the way the nvarchar columns are.
            entity.Property(e => e.AssemblyBatterySizeList)
                .ValueGeneratedNever()
                .HasColumnType("ntext")
                .HasColumnName("assembly_battery_size_list");
            entity.Property(e => e.GenerateBatteryCalculation)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("generate_battery_calculation");
            entity.Property(e => e.BatteryCalcCurrentStdby)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("battery_calc_current_stdby");
            // bigint with HasPrecision(19, 0) matches bigint's 19-digit maximum of
            // 9,223,372,036,854,775,807.
            entity.Property(e => e.SystemCompatibilityId)
                .ValueGeneratedNever()
                .HasPrecision(19, 0)
                .HasColumnType("bigint")
                .HasColumnName("system_compatibility_id");
            entity.Property(e => e.Box)
                .ValueGeneratedNever()
                .HasColumnType("ntext")
                .HasColumnName("Box");
            // The -1 default applies only to inserts that leave default_color_index out, which EF
            // Core does not do for this never-generated property.
            entity.Property(e => e.DefaultColorIndex)
                .ValueGeneratedNever()
                .HasDefaultValueSql("((-1))")
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("default_color_index");
            entity.Property(e => e.AdditionalCurrentAlarm)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("additional_current_alarm");
            entity.Property(e => e.AdditionalCurrentStandby)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("additional_current_standby");
            entity.Property(e => e.AdditionalWatts)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("additional_watts");
            entity.Property(e => e.ResetCircuitVoltage)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("reset_circuitVoltage");
            entity.Property(e => e.MinimumVoltage)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("minimum_voltage");
            entity.Property(e => e.RequiredVoltage)
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("decimal")
                .HasColumnName("required_voltage");
            // The PDF and DWG file paths are ntext, so they are not limited in length by the
            // mapping, but they fall under the same no-comparison rule as Notes.
            entity.Property(e => e.PDFFilePath)
                .ValueGeneratedNever()
                .HasColumnType("ntext")
                .HasColumnName("pdfFilePath");
            entity.Property(e => e.DetailDWGFilePath)
                .ValueGeneratedNever()
                .HasColumnType("ntext")
                .HasColumnName("detailDWGFilePath");
            entity.Property(e => e.AssemblyBatteryQuantity)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("assembly_battery_quantity");
            entity.Property(e => e.AssemblyBatteryBoxCapacity)
                .ValueGeneratedNever()
                .HasColumnType("ntext")
                .HasColumnName("assembly_battery_box_capacity");
            entity.Property(e => e.ExcludeFromLegend)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("exclude_from_legend");
            // address_quantity defaults to 1 in the table, but SaveChanges still writes the
            // entity's value for it.
            entity.Property(e => e.AddressQuantity)
                .ValueGeneratedNever()
                .HasDefaultValueSql("((1))")
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("address_quantity");
            entity.Property(e => e.UnitLoads)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("unit_loads");
            // channel_role is the narrowest text column at 30 characters, so a 31-character role
            // fails at the database.
            entity.Property(e => e.ChannelRole)
                .ValueGeneratedNever()
                .HasMaxLength(30)
                .HasColumnType("nvarchar(30)")
                .HasColumnName("channel_role");
            // The panel function and point type ids each have a main column plus four numbered sub
            // columns. The column names use the _sub1 to _sub4 suffixes, while the properties use
            // Sub1 to Sub4, so the HasColumnName strings decide which column each value lands in.
            entity.Property(e => e.PnlFunctionTypeId)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlFunctionTypeID");
            entity.Property(e => e.PnlPointTypeId)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlPointTypeID");
            entity.Property(e => e.PnlFunctionTypeIdSub1)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlFunctionTypeID_sub1");
            entity.Property(e => e.PnlFunctionTypeIdSub2)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlFunctionTypeID_sub2");
            entity.Property(e => e.PnlFunctionTypeIdSub3)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlFunctionTypeID_sub3");
            entity.Property(e => e.PnlFunctionTypeIdSub4)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlFunctionTypeID_sub4");
            entity.Property(e => e.PnlPointTypeIdSub1)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlPointTypeID_sub1");
            entity.Property(e => e.PnlPointTypeIdSub2)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlPointTypeID_sub2");
            entity.Property(e => e.PnlPointTypeIdSub3)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlPointTypeID_sub3");
            entity.Property(e => e.PnlPointTypeIdSub4)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlPointTypeID_sub4");
            // pnlUseSubAddress and pnlSubAddressStart are separate columns, and the mapping does
            // not tie the start value to the flag.
            entity.Property(e => e.PnlUseSubAddress)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("pnlUseSubAddress");
            entity.Property(e => e.PnlSubAddressStart)
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("int")
                .HasColumnName("pnlSubAddressStart");
            entity.Property(e => e.PnlModel)
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("nvarchar(255)")
                .HasColumnName("pnlModel");
            entity.Property(e => e.PnlAllowCrossTypePassthrough)
                .ValueGeneratedNever()
                .HasColumnType("bit")
                .HasColumnName("pnlAllowCrossTypePassthrough");

            // The key is named by a string rather than a lambda, so renaming the DeviceId property
            // also requires changing this string, which the compiler does not check. Being the key
            // also keeps DeviceId NOT NULL.
            entity.HasKey("DeviceId");
        });
    }
}

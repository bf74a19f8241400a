using Microsoft.EntityFrameworkCore;
#pragma warning disable CS1591

namespace jalnenex.workingdb;
public partial class WorkingDbModel : DbContext
{
    private void ConfigureDeviceTypeTemplateEntity(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DeviceTypeTemplate>(entity =>
        {
            entity.ToTable("DeviceTypeTemplates", "dbo");

            entity.Property(e => e.DeviceTypeTemplateId)
                .HasColumnName("DeviceTypeTemplateId")
                .HasColumnType("UNIQUEIDENTIFIER")
                .IsRequired()
                .ValueGeneratedNever();
            entity.Property(e => e.Name)
                .HasColumnName("Name")
                .ValueGeneratedNever()
                .HasMaxLength(100)
                .HasColumnType("TEXT");
            entity.Property(e => e.Description)
                .HasColumnName("Description")
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("TEXT");
            entity.Property(e => e.TypeId)
                .HasColumnName("TypeId")
                .ValueGeneratedNever()
                .HasColumnType("UNIQUEIDENTIFIER");
            entity.Property(e => e.ReqdQuantity)
                .HasColumnName("ReqdQuantity")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("1")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.ReqdStandbyCurrent)
                .HasColumnName("ReqdStandbyCurrent")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.ReqdAlarmCurrent)
                .HasColumnName("ReqdAlarmCurrent")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.ShowLabel)
                .HasColumnName("ShowLabel")
                .IsRequired()
                .ValueGeneratedNever()
                .HasDefaultValueSql("0")
                .HasColumnType("BIT");
            entity.Property(e => e.LabelFormat)
                .HasColumnName("LabelFormat")
                .HasColumnType("TEXT")
                .ValueGeneratedNever()
                .HasMaxLength(100)
                .HasDefaultValueSql("'[n](0)-[i]'");
            entity.Property(e => e.ReqWatts)
                .HasColumnName("ReqWatts")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.Candelas)
                .HasColumnName("Candelas")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.Temp)
                .HasColumnName("Temp")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.Decibels)
                .HasColumnName("Decibels")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.CAX)
                .HasColumnName("CAX")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.CAY)
                .HasColumnName("CAY")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.CAZ)
                .HasColumnName("CAZ")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.DBDisp)
                .HasColumnName("DBDisp")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.DBDist)
                .HasColumnName("DBDist")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.Area)
                .HasColumnName("Area")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.WattString)
                .HasColumnName("WattString")
                .ValueGeneratedNever()
                .HasMaxLength(100)
                .HasColumnType("TEXT");
            entity.Property(e => e.CandelaString)
                .HasColumnName("CandelaString")
                .ValueGeneratedNever()
                .HasMaxLength(100)
                .HasColumnType("TEXT");
            entity.Property(e => e.ReqdBatteryCurrent)
                .HasColumnName("ReqdBatteryCurrent")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("FLOAT");
            entity.Property(e => e.MainCircuitTypeId)
                .HasColumnName("MainCircuitTypeId")
                .ValueGeneratedNever()
                .HasColumnType("UNIQUEIDENTIFIER");
            entity.Property(e => e.CircuitIndex)
                .HasColumnName("CircuitIndex")
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("INT");
            entity.Property(e => e.VoltageTypeId)
                .HasColumnName("VoltageTypeId")
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasColumnType("INT");
            entity.Property(e => e.CircuitGroup)
                .HasColumnName("CircuitGroup")
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasDefaultValueSql("0")
                .HasColumnType("INT");
            entity.Property(e => e.CircuitSubGroup)
                .HasColumnName("CircuitSubGroup")
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("TEXT");
            entity.Property(e => e.CircuitDescription)
                .HasColumnName("CircuitDescription")
                .ValueGeneratedNever()
                .HasMaxLength(255)
                .HasColumnType("TEXT");
            entity.Property(e => e.PassthroughCurrent)
                .HasColumnName("PassthroughCurrent")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.Voltage)
                .HasColumnName("Voltage")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0.0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.MinVoltage)
                .HasColumnName("MinVoltage")
                .ValueGeneratedNever()
                .HasPrecision(24, 12)
                .HasDefaultValueSql("0")
                .HasColumnType("DECIMAL");
            entity.Property(e => e.MaxQtyPerCircuit)
                .HasColumnName("MaxQtyPerCircuit")
                .ValueGeneratedNever()
                .HasPrecision(10, 0)
                .HasDefaultValueSql("0")
                .HasColumnType("INT");
            entity.Property(e => e.DeviceTypeTemplateGroupId)
                .HasColumnName("DeviceTypeTemplateGroupId")
                .ValueGeneratedNever()
                .HasColumnType("UNIQUEIDENTIFIER");
            entity.Property(e => e.VoltageTypeGuid)
                .HasColumnName("VoltageTypeGuid")
                .ValueGeneratedNever()
                .HasColumnType("UNIQUEIDENTIFIER");
            entity.Property(e => e.UseDeviceBatteryCurrentValues)
                .HasColumnName("UseDeviceBatteryCurrentValues")
                .ValueGeneratedNever()
                .HasColumnType("BIT");
            entity.Property(e => e.UseSubPointAddressing)
                .HasColumnName("UseSubPointAddressing")
                .ValueGeneratedNever()
                .HasDefaultValueSql("0")
                .HasColumnType("BIT");
            entity.Property(e => e.AdditionalCurrentAlarm)
                .HasColumnName("AdditionalCurrentAlarm")
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("FLOAT");
            entity.Property(e => e.AdditionalCurrentStandby)
                .HasColumnName("AdditionalCurrentStandby")
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("FLOAT");
            entity.Property(e => e.AdditionalWatts)
                .HasColumnName("AdditionalWatts")
                .ValueGeneratedNever()
                .HasPrecision(24, 8)
                .HasColumnType("FLOAT");
            entity.Property(e => e.ResetCircuitVoltage)
                .HasColumnName("ResetCircuitVoltage")
                .ValueGeneratedNever()
                .HasColumnType("BIT");
            entity.Property(e => e.UseStandbyCurrentForVoltageCalcs)
                .HasColumnName("UseStandbyCurrentForVoltageCalcs")
                .ValueGeneratedNever()
                .HasColumnType("BIT");

            entity.HasKey(e => e.DeviceTypeTemplateId);
        });
    }
}

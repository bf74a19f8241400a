/*
 * Maps device types and device-type template devices and groups onto SQL Server tables with Entity
 * Framework Core. Each method takes the ModelBuilder and configures one entity's table, columns
 * and key; device types get their table setup from TableConfigCache.Instance.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        private void ConfigureDeviceTypeTableMapping(ModelBuilder mb)
        {
            // The device type's table setup comes entirely from the shared cache instance; no
            // columns or keys are configured here.
            mb.Entity<DeviceType>().ToTable(TableConfigCache.Instance.ConfigureDeviceTypeTable);
        }

        private void ConfigureDeviceTypeTemplateDevice(ModelBuilder mb)
        {
            mb.Entity<DeviceTypeTemplateDevice>().ToTable("sys_device_type_template_device", "dbo");
            
            // NEWID() lets SQL Server fill the key on insert, so callers need not assign it.
            mb.Entity<DeviceTypeTemplateDevice>().Property(u => u.DeviceTypeTemplateDeviceId)
                .ValueGeneratedOnAdd()
                .HasColumnName("id")
                .HasColumnType("uniqueidentifier")
                .HasDefaultValueSql("NEWID()")
                .IsRequired(true);
            
            // The device reference is never generated, so every insert must supply it.
            mb.Entity<DeviceTypeTemplateDevice>().Property(u => u.DeviceId)
                .ValueGeneratedNever()
                .HasColumnName("trezor_id")
                .HasColumnType("uniqueidentifier")
                .IsRequired(true);
            
            // This uses the same column name as the group table's key, but this method declares no
            // foreign key between them.
            mb.Entity<DeviceTypeTemplateDevice>().Property(u => u.DeviceTypeTemplateGroupId)
                .ValueGeneratedNever()
                .HasColumnName("group_id")
                .HasColumnType("uniqueidentifier")
                .IsRequired(true);
            
            mb.Entity<DeviceTypeTemplateDevice>()
                .HasKey(u => new { u.DeviceTypeTemplateDeviceId });
        }

        private void ConfigureDeviceTypeTemplateGroup(ModelBuilder mb)
        {
            // Groups sit beside the device rows in the dbo schema.
            mb.Entity<DeviceTypeTemplateGroup>().ToTable("sys_device_type_template_group", "dbo");
            
            mb.Entity<DeviceTypeTemplateGroup>().Property(u => u.DeviceTypeTemplateGroupId)
                .ValueGeneratedOnAdd()
                .HasColumnName("group_id")
                .HasColumnType("uniqueidentifier")
                .HasDefaultValueSql("NEWID()")
                .IsRequired(true);
            
            mb.Entity<DeviceTypeTemplateGroup>().Property(u => u.TemplateName)
                .ValueGeneratedNever()
                .HasColumnName("name")
                .HasColumnType("nvarchar(255)");
            
            // Because EF never treats this as generated, it sends the property's value; the 0
            // default only covers rows inserted outside EF.
            mb.Entity<DeviceTypeTemplateGroup>().Property(u => u.SingleSelectionOnly)
                .ValueGeneratedNever()
                .HasColumnName("is_single_only")
                .HasColumnType("bit")
                .HasDefaultValueSql("0")
                .IsRequired(true);
            
            // Optional like name and parts_list, with no IsRequired call.
            mb.Entity<DeviceTypeTemplateGroup>().Property(u => u.SelectionGroup)
                .ValueGeneratedNever()
                .HasColumnName("selection_group")
                .HasColumnType("nvarchar(255)");
            
            mb.Entity<DeviceTypeTemplateGroup>().Property(u => u.PartsList)
                .ValueGeneratedNever()
                .HasColumnName("parts_list")
                .HasColumnType("nvarchar(255)");
            
            // Keyed on group_id alone.
            mb.Entity<DeviceTypeTemplateGroup>().HasKey(u => new { u.DeviceTypeTemplateGroupId });
        }
    }
}

/*
 * Sets up Entity Framework Core mappings for circuit data inside the WorkingDbModel context. Each
 * private method takes the shared ModelBuilder and registers one entity: Circuit with default
 * table settings, and the template device and template group entities mapped to tables in the
 * amtssymbols schema, each keyed by a GUID.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    private void BuildCircuitModel(ModelBuilder modelBuilder)
    {
        // Circuit
        modelBuilder.Entity<Circuit>().ToTable(tableBuilder => { });
    }

    private void BuildCircuitTemplateDeviceModel(ModelBuilder modelBuilder)
    {
        // CircuitTemplateDevice
        modelBuilder.Entity<CircuitTemplateDevice>(entity =>
        {
            entity.ToTable("CircuitTemplateDevices", "amtssymbols");

            // The SQL Server newsequentialid() default, together with ValueGeneratedOnAdd, lets
            // the database assign the key on insert.
            entity.Property(e => e.CircuitTemplateDeviceId)
                .IsRequired()
                .HasColumnName("CircuitTemplateDeviceId")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedOnAdd()
                .HasDefaultValueSql("(newsequentialid())");

            // The column name DeviceID differs in casing from the property, and
            // ValueGeneratedNever means the application must set the value itself.
            entity.Property(e => e.DeviceId)
                .IsRequired()
                .HasColumnName("DeviceID")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();

            entity.Property(e => e.CircuitTemplateGroupId)
                .IsRequired()
                .HasColumnName("CircuitTemplateGroupId")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();

            // The key is named by a string, so renaming the property also requires changing this
            // string.
            entity.HasKey(new[] { "CircuitTemplateDeviceId" });
        });
    }

    private void BuildCircuitTemplateGroupModel(ModelBuilder modelBuilder)
    {
        // CircuitTemplateGroup
        modelBuilder.Entity<CircuitTemplateGroup>(entity =>
        {
            entity.ToTable("CircuitTemplateGroups", "amtssymbols");

            entity.Property(e => e.CircuitTemplateGroupId)
                .IsRequired()
                .HasColumnName("CircuitTemplateGroupId")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedOnAdd()
                .HasDefaultValueSql("(newsequentialid())");
            // These text columns are not marked required, so their nullability follows convention,
            // and nvarchar(50) limits each value to 50 characters.
            entity.Property(e => e.TemplateName)
                .HasColumnName("TemplateName")
                .HasColumnType("nvarchar(50)")
                .ValueGeneratedNever();
            entity.Property(e => e.SelectionGroup)
                .HasColumnName("SelectionGroup")
                .HasColumnType("nvarchar(50)")
                .ValueGeneratedNever();
            entity.Property(e => e.PartsList)
                .HasColumnName("PartsList")
                .HasColumnType("nvarchar(50)")
                .ValueGeneratedNever();

            entity.HasKey(new[] { "CircuitTemplateGroupId" });
        });
    }
}

/*
 * Maps the EntityValidationTable entity onto the EntityValidationTable table in the audit schema,
 * setting its composite key, column names, string lengths and decimal column types.
 * ValueGeneratedNever is applied to every mapped property, so all values, including both key
 * parts, are supplied by the application. The mapping takes effect only when this method is called
 * with the context's ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    private void ConfigureEntityValidationTable(ModelBuilder builder)
    {
        builder.Entity<EntityValidationTable>(entity =>
        {
            // A row is identified by the drawing and handle together, so one handle can appear
            // once per drawing, and two rows sharing both values conflict.
            entity.HasKey(e => new { e.DrawingId, e.EntityHandle });

            entity.ToTable("EntityValidationTable", "audit");

            // The property name differs from the column name only in the case of the trailing ID,
            // so the explicit column name keeps them matched.
            entity.Property(e => e.DrawingId).HasColumnName("DrawingID").ValueGeneratedNever();
            entity.Property(e => e.EntityHandle)
                .HasMaxLength(16)
                .ValueGeneratedNever();
            entity.Property(e => e.DeviceId).HasColumnName("DeviceID").ValueGeneratedNever();
            // IsRequired makes this column non-nullable, unlike the other string columns here.
            entity.Property(e => e.EntityType)
                .IsRequired()
                .HasMaxLength(255)
                .ValueGeneratedNever();
            // decimal(24, 8) keeps 8 digits after the point and 16 before it, so a coordinate such
            // as 1234.123456789 has more decimal places than the column holds.
            entity.Property(e => e.LocX).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.LocY).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.MinX).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.MinY).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.MaxX).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.MaxY).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.IsErased).ValueGeneratedNever();
            // These related handles share the 16-character limit of the key handle.
            entity.Property(e => e.EntityHandle1).HasMaxLength(16).ValueGeneratedNever();
            entity.Property(e => e.EntityHandle2).HasMaxLength(16).ValueGeneratedNever();
            entity.Property(e => e.DrawingId1).ValueGeneratedNever();
            entity.Property(e => e.DrawingId2).ValueGeneratedNever();
            entity.Property(e => e.Length).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.StartPointX).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.StartPointY).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.EndPointX).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.EndPointY).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.ResetIntersections).ValueGeneratedNever();
            entity.Property(e => e.IsVirtual).ValueGeneratedNever();
            entity.Property(e => e.BlockRotation).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            entity.Property(e => e.BlockScale).ValueGeneratedNever().HasColumnType("decimal(24, 8)");
            // The original handle is limited to 16 characters, the same as the key handle.
            entity.Property(e => e.OriginalEntityHandle).HasMaxLength(16).ValueGeneratedNever();
            entity.Property(e => e.OriginalDrawingId).ValueGeneratedNever();
        });
    }
}

/*
 * Maps two entity types onto SQL Server tables in the dbo schema through the EF Core fluent API,
 * as part of the partial WorkingDbModel context. Each private method takes the shared ModelBuilder
 * and registers one entity's table, column names and types, value generation and primary key. Both
 * must run against the builder while the model is being built for their mappings to take effect.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using AlriMex.Infrastructure;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {       
        private void ConfigureDrawing(ModelBuilder modelBuilder)
        {
            // Drawing rows are identified by a GUID that the application supplies, because
            // ValueGeneratedNever stops EF from generating or reading back DrawingId.
            modelBuilder.Entity<Drawing>(entity =>
            {
                entity.ToTable("tb_Drawings", "dbo");
                entity.Property(e => e.DrawingId)
                    .HasColumnName("DrawingId")
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedNever()
                    .IsRequired();
                entity.Property(e => e.Path)
                    .HasColumnName("Path")
                    .HasColumnType("nvarchar")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .ValueGeneratedNever();
                // decimal(24,8) keeps 16 digits before the point and 8 after, so 1234.5 is stored
                // as 1234.50000000. With ValueGeneratedNever, EF sends the property value on every
                // insert, so the SQL default of 0 only fills rows inserted outside EF.
                entity.Property(e => e.Elevation)
                    .HasColumnName("Elevation")
                    .HasColumnType("decimal")
                    .HasPrecision(24, 8)
                    .HasDefaultValueSql("((0))")
                    .ValueGeneratedNever().IsRequired();
                entity.Property(e => e.IsMissing)
                      .HasColumnName("IsMissing")
                      .HasColumnType("bit")
                      .ValueGeneratedNever();
                entity.Property(e => e.IsRemoved)
                      .HasColumnName("IsRemoved")
                      .HasColumnType("bit")
                      .ValueGeneratedNever();
                entity.Property(e => e.DrawingUnits)
                      .HasColumnName("DrawingUnits")
                      .HasColumnType("int")
                      .HasPrecision(10, 0)
                      .ValueGeneratedNever();
                entity.Property(e => e.DrawingUnitsName)
                      .HasColumnName("DrawingUnitsName")
                      .HasColumnType("nvarchar")
                      .HasMaxLength(255)
                      .ValueGeneratedNever();

                // The key holds just DrawingId, so two Drawing instances with the same GUID are
                // the same row to the change tracker.
                entity.HasKey(e => new { e.DrawingId });
            });
        }

        private void ConfigureDynAssignedConduitId(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DynAssignedConduitId>(entity =>
            {
                // Set the table name
                entity.ToTable("tb_Dyn_ConduitIds", "dbo");

                // Unlike DrawingId, this key is created in the database. When Id is unset, EF
                // leaves it out of the insert, lets newid() produce the value and reads it back
                // into the entity.
                entity.Property(e => e.Id)
                    .HasColumnName("Id")
                    .HasColumnType("uniqueidentifier")
                    .ValueGeneratedOnAdd()
                    .HasDefaultValueSql("(newid())").IsRequired(); // This will generate new Guid values automatically

                entity.Property(e => e.DynConduitId)
                    .HasColumnName("DynConduitId")
                    .HasColumnType("int")
                    .HasPrecision(10, 0)
                    .ValueGeneratedNever();

                entity.Property(e => e.DynSegmentLabel)
                    .HasColumnName("DynSegmentLabel")
                    .HasColumnType("nvarchar")
                    .ValueGeneratedNever();

                // Only the generated Id is the key, so this mapping lets DynConduitId values
                // repeat across rows.
                entity.HasKey(e => new { e.Id});

            });
        }
    }  
}

/*
 * Maps the DeviceDetail entity to the SQL Server table tblDeviceDetail in the EF Core model,
 * fixing each column's name, type and length and making DetailId the primary key. It is private,
 * so it takes effect only when called from this context's own model building.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace jalnenex.workingdb
{
    public partial class WorkingDbModel : DbContext
    {
        
        private void ConfigureDeviceDetail(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<DeviceDetail>().ToTable("tblDeviceDetail");
            // DetailId is generated on insert with NEWID() as the database default, so callers
            // need not assign it.
            modelBuilder.Entity<DeviceDetail>()
                .Property(c => c.DetailId)
                .HasColumnName("DetailId")
                .HasColumnType("uniqueidentifier")
                .HasDefaultValueSql("NEWID()")  
                .ValueGeneratedOnAdd()       
                .IsRequired();
            // With ValueGeneratedNever, EF sends whatever DeviceId holds, including Guid.Empty, so
            // callers must set it.
            modelBuilder.Entity<DeviceDetail>()
                .Property(c => c.DeviceId)
                .HasColumnName("DeviceId")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();
            // EF does not check the 255 limit before saving; a longer name fails when SQL Server
            // writes it.
            modelBuilder.Entity<DeviceDetail>()
                .Property(c => c.FileName)
                .HasColumnName("FileName")
                .HasColumnType("nvarchar(255)")
                .ValueGeneratedNever()
                .HasMaxLength(255);

            modelBuilder.Entity<DeviceDetail>()
                .Property(c => c.Title)
                .HasColumnName("Title")
                .HasColumnType("nvarchar(255)")
                .ValueGeneratedNever()
                .HasMaxLength(255);


            // varbinary(MAX) keeps the whole file in the row, so it loads with the entity unless a
            // query projects it out.
            modelBuilder.Entity<DeviceDetail>()
                .Property(c => c.FileBytes)
                .HasColumnName("FileBytes")
                .HasColumnType("varbinary(MAX)")
                .ValueGeneratedNever();
            
                modelBuilder.Entity<DeviceDetail>()
                .Property(c => c.FileExtension)
                .HasColumnName("FileExtension")
                .HasColumnType("nvarchar(50)")
                .ValueGeneratedNever()
                .HasMaxLength(50);
            modelBuilder.Entity<DeviceDetail>()
                .HasKey(c => c.DetailId);
        }
    }
}

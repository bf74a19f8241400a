/*
 * Maps two entity types onto SQL Server tables in the dbo schema for the EF Core context, with one
 * private method per entity, each configuring a single entity on the builder it receives. Each
 * method maps properties to explicit column names and store types, giving string lengths both in
 * the column type and as a max length. Both entities use a Guid key that is marked generated on
 * add and defaults to newid() in the table. Every other property is marked as never generated, so
 * its values come only from the application.
 */
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;


namespace jalnenex.workingdb
{
public partial class WorkingDbModel : DbContext
{
    private void ConfigureProjectRevision(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProjectRevision>(entity =>
        {
            entity.ToTable("ProjectRevisions", "dbo");

            // The key is marked generated on add and has a newid() column default, so a row
            // inserted without a key value still gets one from the table.
            entity.Property(e => e.ProjectRevisionId)
                .HasColumnName("project_revision_id")
                .HasColumnType("uniqueidentifier")
                .HasDefaultValueSql("(newid())")
                .IsRequired()
                .ValueGeneratedOnAdd();

            // Mapped to "ProjectID", whose casing differs from the snake_case names of the other
            // columns; only the column is set here, with no navigation or foreign key in this
            // method.
            entity.Property(e => e.ProjectId)
                .HasColumnName("ProjectID")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();

            entity.Property(e => e.RevisionNumber)
                .HasColumnName("revision_number")
                .HasColumnType("nvarchar(20)")
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(20);

            entity.Property(e => e.RevisionDate)
                .HasColumnName("revision_date")
                .HasColumnType("date")
                .IsRequired()
                .ValueGeneratedNever();

            entity.Property(e => e.Description)
                .HasColumnName("description")
                .HasColumnType("nvarchar(200)")
                .ValueGeneratedNever()
                .HasMaxLength(200);

            entity.Property(e => e.IssuedBy)
                .HasColumnName("issued_by")
                .HasColumnType("nvarchar(100)")
                .ValueGeneratedNever()
                .HasMaxLength(100);

            // decimal(10, 0) stores whole numbers of up to ten digits, so 9999999999 fits and a
            // fractional order such as 2.5 cannot be kept as given.
            entity.Property(e => e.SortOrder)
                .HasColumnName("sort_order")
                .HasColumnType("decimal(10, 0)")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(10, 0);

            entity.HasKey(e => e.ProjectRevisionId);
        });
    }


    private void ConfigureProjectCode(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProjectCode>(entity =>
        {
            entity.ToTable("ProjectCodes", "dbo");

            entity.Property(e => e.ProjectCodeId)
                .HasColumnName("project_code_id")
                .HasColumnType("uniqueidentifier")
                .HasDefaultValueSql("(newid())")
                .IsRequired()
                .ValueGeneratedOnAdd();

            entity.Property(e => e.ProjectId)
                .HasColumnName("ProjectID")
                .HasColumnType("uniqueidentifier")
                .ValueGeneratedNever();

            entity.Property(e => e.Category)
                .HasColumnName("category")
                .HasColumnType("nvarchar(50)")
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(50);

            entity.Property(e => e.Document)
                .HasColumnName("document")
                .HasColumnType("nvarchar(100)")
                .IsRequired()
                .ValueGeneratedNever()
                .HasMaxLength(100);

            entity.Property(e => e.Edition)
                .HasColumnName("edition")
                .HasColumnType("nvarchar(50)")
                .ValueGeneratedNever()
                .HasMaxLength(50);

            // Both flags are required bit columns, so each row stores an explicit true or false
            // for each of them.
            entity.Property(e => e.IsAutoAdded)
                .HasColumnName("is_auto_added")
                .HasColumnType("bit")
                .IsRequired()
                .ValueGeneratedNever();

            entity.Property(e => e.IsRemovedByUser)
                .HasColumnName("is_removed_by_user")
                .HasColumnType("bit")
                .IsRequired()
                .ValueGeneratedNever();

            // Same ten-digit whole-number sort column as on ProjectRevisions.
            entity.Property(e => e.SortOrder)
                .HasColumnName("sort_order")
                .HasColumnType("decimal(10, 0)")
                .IsRequired()
                .ValueGeneratedNever()
                .HasPrecision(10, 0);

            entity.HasKey(e => e.ProjectCodeId);
        });
    }
}
}

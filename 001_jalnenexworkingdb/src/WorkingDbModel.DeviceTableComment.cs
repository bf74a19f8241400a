/*
 * Adds a database comment to the table mapped for DeviceTable entities.
 */
using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb;

public partial class WorkingDbModel : DbContext
{
    private void ConfigureDeviceTableComment(ModelBuilder modelBuilder)
    {
        // This ToTable overload keeps the default table name and only sets the comment.
        modelBuilder.Entity<DeviceTable>().ToTable(t => t.HasComment("Individual devices within dialogue systems"));
    }
}

/*
 * Lets design-time EF Core tooling build a WorkingDbModel without the application's own startup
 * code.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;


namespace jalnenex.workingdb
{
    /// <summary>
    /// Required for tools like dotnet-ef and AddMigration commands
    /// </summary>
    public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<WorkingDbModel>
    {
        public WorkingDbModel CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<WorkingDbModel>();
            // Uses a hard-coded SQL Server connection string with integrated Windows
            // authentication.
            optionsBuilder.UseSqlServer("Data Source=sqlhost.example\\LOCALH;Initial Catalog=sample;Integrated Security=True;Trust Server Certificate = True;");
            return new WorkingDbModel(optionsBuilder.Options);
        }
    }
}

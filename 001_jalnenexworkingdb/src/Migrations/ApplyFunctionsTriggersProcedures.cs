/*
 * EF Core migration that runs the embedded Procedures scripts and then the Triggers scripts as raw
 * SQL. Its id sorts after every other migration shown, so all tables, functions, indexes, keys and
 * views already exist when it runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


namespace jalnenex.workingdb.Migrations
{
    [DbContext(typeof(WorkingDbModel))]
    [Migration("20250102000000_ApplyFunctionsTriggersProcedures")]
    public class ApplyFunctionsTriggersProcedures : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var (_, sql) in SqlResourceLoader.GetSqlFilesFromFolder("Procedures"))
            {
                migrationBuilder.Sql(sql);
            }


            // Every Procedures script finishes before any Triggers script starts; within each
            // folder, scripts run in case-insensitive name order.
            foreach (var (_, sql) in SqlResourceLoader.GetSqlFilesFromFolder("Triggers"))
            {
                migrationBuilder.Sql(sql);
            }
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}

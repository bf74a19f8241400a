/*
 * EF Core migration that runs each non-blank embedded script under Resources.Indexes as raw SQL,
 * in case-insensitive name order. It sits between ApplyComputedColumns and ApplyForeignKeys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.workingdb.Migrations
{
    [DbContext(typeof(WorkingDbModel))]
    [Migration("20250101700000_ApplyIndexes")]
    public class ApplyIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var (_, sql) in SqlResourceLoader.GetSqlFilesFromFolder("Indexes"))
            {
                migrationBuilder.Sql(sql);
            }
        }

        /// <summary>
        /// Empty, so reverting this migration drops no index.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}

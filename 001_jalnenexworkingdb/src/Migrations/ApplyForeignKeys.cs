/*
 * EF Core migration that runs each non-blank embedded script under Resources.ForeignKeys as raw
 * SQL, in case-insensitive name order. Its id sorts after ApplyIndexes and before ApplyViews.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.workingdb.Migrations
{
    [DbContext(typeof(WorkingDbModel))]
    [Migration("20250101800000_ApplyForeignKeys")]
    public class ApplyForeignKeys : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var (_, sql) in SqlResourceLoader.GetSqlFilesFromFolder("ForeignKeys"))
            {
                migrationBuilder.Sql(sql);
            }
        }

        /// <summary>
        /// Empty, so rolling back leaves in place whatever the scripts created.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}

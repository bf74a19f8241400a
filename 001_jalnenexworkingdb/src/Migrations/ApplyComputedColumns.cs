/*
 * EF Core migration that runs each non-blank embedded script under Resources.ComputedColumns as
 * raw SQL, in case-insensitive name order. Its migration id sorts after ApplyFunctions and before
 * ApplyIndexes, so it runs between them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.workingdb.Migrations
{
        [DbContext(typeof(WorkingDbModel))]
        [Migration("20250101600000_ApplyComputedColumns")]
        public class ApplyComputedColumns : Migration
        {
            protected override void Up(MigrationBuilder migrationBuilder)
            {

            // If the folder is empty, no statement runs and no error is raised.
            foreach (var (_, sql) in SqlResourceLoader.GetSqlFilesFromFolder("ComputedColumns"))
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

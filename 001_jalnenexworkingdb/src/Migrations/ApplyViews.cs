/*
 * EF Core migration that runs each non-blank embedded script under Resources.Views as raw SQL, in
 * case-insensitive name order. Its id sorts after ApplyForeignKeys and before
 * ApplyFunctionsTriggersProcedures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.workingdb.Migrations
{
        [DbContext(typeof(WorkingDbModel))]
        [Migration("20250101900000_ApplyViews")]
        public class ApplyViews : Migration
        {
            protected override void Up(MigrationBuilder migrationBuilder)
            {
            foreach (var (_, sql) in SqlResourceLoader.GetSqlFilesFromFolder("Views"))
            {
                migrationBuilder.Sql(sql);
            }
        }

            /// <summary>
            /// Empty, so rolling back leaves the views in place.
            /// </summary>
            protected override void Down(MigrationBuilder migrationBuilder)
            {
            }

            protected override void BuildTargetModel(ModelBuilder modelBuilder)
            {
            }

        }
    }

/*
 * EF Core migration that runs the embedded Resources.Functions scripts as raw SQL, in
 * case-insensitive name order. Its id sorts right after CreateTables, ahead of the other script
 * migrations.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.workingdb.Migrations
{
    [DbContext(typeof(WorkingDbModel))]
    [Migration("20250101500000_ApplyFunctions")]
    public class ApplyFunctions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            var fundata = SqlResourceLoader.GetSqlFilesFromFolder("Functions");
            // Unlike most other folders, an empty or all-blank Functions folder stops the
            // migration with an exception, because the loader drops whitespace-only files.
            if (fundata.Count == 0)
                throw new InvalidOperationException("No SQL files found to seed the database.");


            foreach (var (_, sql) in fundata)
                migrationBuilder.Sql(sql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}

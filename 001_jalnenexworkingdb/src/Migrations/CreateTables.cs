/*
 * First migration by id. It creates the schema by running each non-blank embedded script under
 * Resources.Tables as raw SQL, in case-insensitive name order, before any function, index, key or
 * view script runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.workingdb.Migrations
{
    [DbContext(typeof(WorkingDbModel))]
    [Migration("20250101000000_CreateTables")]
    public class CreateTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            IReadOnlyDictionary<string, string> sqldata = SqlResourceLoader.GetSqlFilesFromFolder("Tables");

            
            // Scripts that are only whitespace are dropped by the loader, so a folder holding only
            // blank files also throws here.
            if (sqldata.Count == 0)
                throw new InvalidOperationException("No SQL files found to seed the database.");

            foreach (var (_, sql) in sqldata)
                migrationBuilder.Sql(sql);
        }

        protected override void Down(MigrationBuilder migrationBuilder) { }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}

/*
 * Adds a nullable CircuitLinesStyle text column to CircuitTemplates, and drops it on rollback.
 */
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace jalnenex.serverdb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ServerDataMdfContext))]
    [Migration("20261117120000_AddCircuitTemplateCircuitLinesStyle")]
    public class AddCircuitTemplateCircuitLinesStyle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The add runs only if COL_LENGTH finds no such column. The column holds up to 20
            // characters.
            migrationBuilder.Sql(
                "IF COL_LENGTH('dbo.CircuitTemplates','CircuitLinesStyle') IS NULL ALTER TABLE dbo.CircuitTemplates ADD CircuitLinesStyle NVARCHAR(20) NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The IS NOT NULL guard makes the drop skip when the column is already gone.
            migrationBuilder.Sql(
                "IF COL_LENGTH('dbo.CircuitTemplates','CircuitLinesStyle') IS NOT NULL ALTER TABLE dbo.CircuitTemplates DROP COLUMN CircuitLinesStyle;");
        }
    }
}

/*
 * Adds the nullable AllowCrossTypePassthrough flag to ControlSimulationData on upgrade and drops
 * it on rollback.
 */
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace jalnenex.serverdb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ServerDataMdfContext))]
    [Migration("20251011000000_AddAllowCrossTypePassthrough")]
    public class AddAllowCrossTypePassthrough : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The BIT column is nullable, so existing rows read NULL and need no default.
            migrationBuilder.Sql(
                "ALTER TABLE [dbo].[ControlSimulationData] ADD [AllowCrossTypePassthrough] BIT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column also discards any flag values stored in it.
            migrationBuilder.DropColumn(
                name: "AllowCrossTypePassthrough",
                table: "ControlSimulationData");
        }
    }
}

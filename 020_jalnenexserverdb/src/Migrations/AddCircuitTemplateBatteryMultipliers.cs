/*
 * Adds two nullable battery limit multiplier columns to CircuitTemplates, then sets every NULL
 * value to 1.0 so existing templates get a value. Rollback drops both columns.
 */
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace jalnenex.serverdb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ServerDataMdfContext))]
    [Migration("20261102180000_AddCircuitTemplateBatteryMultipliers")]
    public class AddCircuitTemplateBatteryMultipliers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH returns NULL when the column is absent, so each ALTER runs only if the
            // column is missing, and rerunning Up skips the add. DECIMAL(6,2) holds values up to
            // 9999.99.
            migrationBuilder.Sql(
                "IF COL_LENGTH('dbo.CircuitTemplates','BatteryLowerLimitMultiplier') IS NULL ALTER TABLE dbo.CircuitTemplates ADD BatteryLowerLimitMultiplier DECIMAL(6,2) NULL;");
            migrationBuilder.Sql(
                "IF COL_LENGTH('dbo.CircuitTemplates','BatteryUpperLimitMultiplier') IS NULL ALTER TABLE dbo.CircuitTemplates ADD BatteryUpperLimitMultiplier DECIMAL(6,2) NULL;");
            // The backfill comes after both ALTERs because the columns must exist before they are
            // updated. Rows that already have a value keep it.
            migrationBuilder.Sql(
                "UPDATE dbo.CircuitTemplates SET BatteryLowerLimitMultiplier = 1.0 WHERE BatteryLowerLimitMultiplier IS NULL; " +
                "UPDATE dbo.CircuitTemplates SET BatteryUpperLimitMultiplier = 1.0 WHERE BatteryUpperLimitMultiplier IS NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These drops have no existence check, and the multiplier values are lost.
            migrationBuilder.Sql(
                "ALTER TABLE dbo.CircuitTemplates DROP COLUMN BatteryLowerLimitMultiplier;");
            migrationBuilder.Sql(
                "ALTER TABLE dbo.CircuitTemplates DROP COLUMN BatteryUpperLimitMultiplier;");
        }
    }
}

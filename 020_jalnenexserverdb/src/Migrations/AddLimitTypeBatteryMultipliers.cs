/*
 * Adds nullable Multiplication (nvarchar 150) and Description (nvarchar 200) columns to LimitType
 * and BatterMultiplication. Each ALTER is guarded by COL_LENGTH, so a column that is already
 * present is skipped. Down drops only the BatterMultiplication columns and leaves the LimitType
 * columns in place.
 */
using jalnenex.serverdb.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace jalnenex.serverdb.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ServerDataMdfContext))]
    [Migration("20261101120000_AddLimitTypeBatteryMultipliers")]
    public class AddLimitTypeBatteryMultipliers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // LimitType table already created on persistent MDF without AddLimitTypeLifetimeConfig — add missing columns idempotently.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.LimitType', N'Multiplication') IS NULL
    ALTER TABLE [dbo].[LimitType] ADD [Multiplication] nvarchar(150) NULL;
");
            // Each column has its own guard, so a table that already has one of the two columns
            // still gets the other.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.LimitType', N'Description') IS NULL
    ALTER TABLE [dbo].[LimitType] ADD [Description] nvarchar(200) NULL;
");

            // Same guarded pair, applied to BatterMultiplication.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.BatterMultiplication', N'Multiplication') IS NULL
    ALTER TABLE [dbo].[BatterMultiplication] ADD [Multiplication] nvarchar(150) NULL;
");
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.BatterMultiplication', N'Description') IS NULL
    ALTER TABLE [dbo].[BatterMultiplication] ADD [Description] nvarchar(200) NULL;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The IS NOT NULL guard keeps Down from failing when the column is already gone. The
            // columns are dropped in the reverse of the order Up added them.
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.BatterMultiplication', N'Description') IS NOT NULL
    ALTER TABLE [dbo].[BatterMultiplication] DROP COLUMN [Description];
");
            migrationBuilder.Sql(@"
IF COL_LENGTH(N'dbo.BatterMultiplication', N'Multiplication') IS NOT NULL
    ALTER TABLE [dbo].[BatterMultiplication] DROP COLUMN [Multiplication];
");
        }
    }
}

/*
 * Changes MDM.Warehouses.WarehouseType from text to integer codes, flags one warehouse as the main
 * one, and adds request, preparation and order-link columns to Warehouse.StockTransfers. Up
 * converts the type through a temporary integer column, because each row must be translated before
 * the text column is dropped and the new column takes its name. Its temporary default of 3 is
 * overwritten row by row by the CASE, whose ELSE also gives 3 to NULL or unlisted text. Down runs
 * in mirror order: the filtered index is dropped before IsMainWarehouse, since SQL Server will not
 * drop a column an index still covers.
 */
using System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260228141430_WarehouseTypeEnumAndTransferEnhancements")]
    public partial class WarehouseTypeEnumAndTransferEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Step 1: Add a temporary integer column for the new enum value
            migrationBuilder.AddColumn<int>(
                name: "WarehouseTypeInt",
                schema: "MDM",
                table: "Warehouses",
                type: "int",
                nullable: false,
                defaultValue: 3); // FINISHED = 3

            // Step 2: Convert string values to enum integer values
            migrationBuilder.Sql(@"
                UPDATE MDM.Warehouses SET WarehouseTypeInt = CASE WarehouseType
                    WHEN 'RAW' THEN 1
                    WHEN 'WIP' THEN 2
                    WHEN 'FINISHED' THEN 3
                    WHEN 'COLD' THEN 4
                    WHEN 'QUARANTINE' THEN 6
                    WHEN 'TRANSIT' THEN 8
                    ELSE 3
                END");

            // Step 3: Drop the old string column
            migrationBuilder.DropColumn(
                name: "WarehouseType",
                schema: "MDM",
                table: "Warehouses");

            // Step 4: Rename the temporary column to the original name
            migrationBuilder.RenameColumn(
                name: "WarehouseTypeInt",
                schema: "MDM",
                table: "Warehouses",
                newName: "WarehouseType");

            // Add IsMainWarehouse enhancement
            migrationBuilder.AddColumn<bool>(
                name: "IsMainWarehouse",
                schema: "MDM",
                table: "Warehouses",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Set the main warehouse flag for the default warehouse
            migrationBuilder.Sql(@"UPDATE MDM.Warehouses SET IsMainWarehouse = 1 WHERE WarehouseCode = '0001'");

            // Create a unique filtered index so only one warehouse can be the main warehouse
            migrationBuilder.Sql(@"
                CREATE UNIQUE NONCLUSTERED INDEX IX_Warehouses_IsMainWarehouse
                ON MDM.Warehouses (IsMainWarehouse)
                WHERE IsMainWarehouse = 1");

            // StockTransfer enhancements
            migrationBuilder.AddColumn<int>(
                name: "PackagingOrderId",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "int",
                nullable: true);

            // Like PackagingOrderId, the remaining id and date columns are nullable with no
            // default, so rows already in StockTransfers simply get NULL and need no backfill.
            migrationBuilder.AddColumn<int>(
                name: "PreparedByUserId",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "int",
                nullable: true);

            // Existing transfers get NULL here because no preparation moment was recorded for
            // them; datetime2 pairs with the DateTime column type.
            migrationBuilder.AddColumn<DateTime>(
                name: "PreparedDate",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "datetime2",
                nullable: true);

            // ProductionOrderId sits beside PackagingOrderId as a plain nullable int; this
            // migration creates no foreign key or index for either.
            migrationBuilder.AddColumn<int>(
                name: "ProductionOrderId",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "int",
                nullable: true);

            // The Requested columns mirror the Prepared pair: an optional int user id plus an
            // optional datetime2 moment.
            migrationBuilder.AddColumn<int>(
                name: "RequestedByUserId",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "int",
                nullable: true);

            // Left NULL on existing rows, like every other date added here.
            migrationBuilder.AddColumn<DateTime>(
                name: "RequestedDate",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "datetime2",
                nullable: true);

            // TransferType is the only StockTransfers column added as non-nullable, so SQL Server
            // writes the default 0 into every existing row and all older transfers read as the
            // type whose code is 0.
            migrationBuilder.AddColumn<int>(
                name: "TransferType",
                schema: "Warehouse",
                table: "StockTransfers",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drop the filtered unique index
            migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Warehouses_IsMainWarehouse ON MDM.Warehouses");

            // IsMainWarehouse
            migrationBuilder.DropColumn(
                name: "IsMainWarehouse",
                schema: "MDM",
                table: "Warehouses");

            // StockTransfer columns
            migrationBuilder.DropColumn(
                name: "PackagingOrderId",
                schema: "Warehouse",
                table: "StockTransfers");

            // The StockTransfers columns are dropped one by one; their relative order does not
            // matter because this migration put no index or constraint on any of them.
            migrationBuilder.DropColumn(
                name: "PreparedByUserId",
                schema: "Warehouse",
                table: "StockTransfers");

            // Any preparation dates stored after Up are lost here and are not restored by running
            // Up again.
            migrationBuilder.DropColumn(
                name: "PreparedDate",
                schema: "Warehouse",
                table: "StockTransfers");

            // ProductionOrderId and PackagingOrderId values are discarded on the way down.
            migrationBuilder.DropColumn(
                name: "ProductionOrderId",
                schema: "Warehouse",
                table: "StockTransfers");

            // Requested user ids are discarded together with their dates in the next step.
            migrationBuilder.DropColumn(
                name: "RequestedByUserId",
                schema: "Warehouse",
                table: "StockTransfers");

            // Once this drop runs, StockTransfers is back to its columns from before Up.
            migrationBuilder.DropColumn(
                name: "RequestedDate",
                schema: "Warehouse",
                table: "StockTransfers");

            // Dropping TransferType discards every stored code; rerunning Up brings it back as 0
            // on all rows. The type revert then maps codes 1, 2, 3, 4, 6 and 8 to their names and
            // any other code, such as 5 or 7, to 'FINISHED'. So 'COLD' goes to 4 and back to
            // 'COLD', while unlisted text such as 'X' becomes 3 and comes back as 'FINISHED'.
            migrationBuilder.DropColumn(
                name: "TransferType",
                schema: "Warehouse",
                table: "StockTransfers");

            // Revert WarehouseType from int back to string
            // Step 1: Add a temporary string column
            migrationBuilder.AddColumn<string>(
                name: "WarehouseTypeStr",
                schema: "MDM",
                table: "Warehouses",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "FINISHED");

            // Step 2: Convert integer back to string
            migrationBuilder.Sql(@"
                UPDATE MDM.Warehouses SET WarehouseTypeStr = CASE WarehouseType
                    WHEN 1 THEN 'RAW'
                    WHEN 2 THEN 'WIP'
                    WHEN 3 THEN 'FINISHED'
                    WHEN 4 THEN 'COLD'
                    WHEN 6 THEN 'QUARANTINE'
                    WHEN 8 THEN 'TRANSIT'
                    ELSE 'FINISHED'
                END");

            // Step 3: Drop the integer column
            migrationBuilder.DropColumn(
                name: "WarehouseType",
                schema: "MDM",
                table: "Warehouses");

            // Step 4: Rename the string column back to original name
            migrationBuilder.RenameColumn(
                name: "WarehouseTypeStr",
                schema: "MDM",
                table: "Warehouses",
                newName: "WarehouseType");
        }
    }
}

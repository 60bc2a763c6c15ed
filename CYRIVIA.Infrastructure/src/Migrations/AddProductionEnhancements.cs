/*
 * Extends the Production schema: Up adds nullable columns to ProductionOrders,
 * ProductionConsumptions and ProductionBatches, indexes the new reference columns and
 * OEERecords.ShiftId, then links each of them by foreign key to tables in the Production, HR,
 * Warehouse and MDM schemas. Down removes the same set in reverse dependency order: constraints
 * first, then indexes, then columns. The attributes bind the migration to CyriviaDbContext and
 * give it the id under which the migrations history records it once applied. In Up, each index and
 * foreign key needs its column to exist first, so the column additions come before them.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251208014548_AddProductionEnhancements")]
    public partial class AddProductionEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // decimal(18,4) keeps four digits after the point and fourteen before it, so the
            // largest storable value is 99,999,999,999,999.9999. Because the column is nullable,
            // existing orders get NULL rather than an invented zero.
            migrationBuilder.AddColumn<decimal>(
                name: "ActualQuantity",
                schema: "Production",
                table: "ProductionOrders",
                type: "decimal(18,4)",
                nullable: true,
                precision: 18,
                scale: 4);

            // CustomerOrderNumber and both Notes columns use nvarchar(max), so the column enforces
            // no length limit, and SQL Server will not accept such a column as an index key.
            migrationBuilder.AddColumn<string>(
                name: "CustomerOrderNumber",
                schema: "Production",
                table: "ProductionOrders",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Notes",
                schema: "Production",
                table: "ProductionOrders",
                type: "nvarchar(max)",
                nullable: true);

            // RoutingId must be nullable because its foreign key below uses SetNull. Existing
            // orders start with no routing.
            migrationBuilder.AddColumn<int>(
                name: "RoutingId",
                schema: "Production",
                table: "ProductionOrders",
                type: "int",
                nullable: true);

            // Both ProductionConsumptions columns are nullable ints, so existing consumption rows
            // hold NULL until something sets them. Their foreign keys below name no delete action.
            migrationBuilder.AddColumn<int>(
                name: "ProductionBatchId1",
                schema: "Production",
                table: "ProductionConsumptions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ProductionOrderId1",
                schema: "Production",
                table: "ProductionConsumptions",
                type: "int",
                nullable: true);

            // InventoryLotId and WarehouseLocationId stay nullable because their foreign keys
            // clear them with SetNull when the lot or location is deleted.
            migrationBuilder.AddColumn<int>(
                name: "InventoryLotId",
                schema: "Production",
                table: "ProductionBatches",
                type: "int",
                nullable: true);

            // IsInventoryCreated is the only new column that is NOT NULL. The default of false is
            // what lets SQL Server add it to a table that already holds rows, and each existing
            // batch reads false afterwards.
            migrationBuilder.AddColumn<bool>(
                name: "IsInventoryCreated",
                schema: "Production",
                table: "ProductionBatches",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "Notes",
                schema: "Production",
                table: "ProductionBatches",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "QualityStatus",
                schema: "Production",
                table: "ProductionBatches",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "WarehouseLocationId",
                schema: "Production",
                table: "ProductionBatches",
                type: "int",
                nullable: true);

            // Each new reference column gets its own non-unique index, so joins on it, and the
            // lookups the database makes when a referenced row is deleted, need not scan the whole
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionOrders_RoutingId",
                schema: "Production",
                table: "ProductionOrders",
                column: "RoutingId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductionConsumptions_ProductionBatchId1",
                schema: "Production",
                table: "ProductionConsumptions",
                column: "ProductionBatchId1");

            migrationBuilder.CreateIndex(
                name: "IX_ProductionConsumptions_ProductionOrderId1",
                schema: "Production",
                table: "ProductionConsumptions",
                column: "ProductionOrderId1");

            migrationBuilder.CreateIndex(
                name: "IX_ProductionBatches_InventoryLotId",
                schema: "Production",
                table: "ProductionBatches",
                column: "InventoryLotId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductionBatches_WarehouseLocationId",
                schema: "Production",
                table: "ProductionBatches",
                column: "WarehouseLocationId");

            // ShiftId is indexed and constrained but not added here, so OEERecords must already
            // have that column for this step to succeed. Down likewise drops only its index and
            // constraint and leaves the column in place.
            migrationBuilder.CreateIndex(
                name: "IX_OEERecords_ShiftId",
                schema: "Production",
                table: "OEERecords",
                column: "ShiftId");

            // With SetNull, deleting a shift definition keeps its OEE records and only clears
            // their ShiftId, which requires ShiftId to be nullable. Any existing ShiftId value
            // with no matching ShiftDefinitions row makes adding this constraint fail.
            migrationBuilder.AddForeignKey(
                name: "FK_OEERecords_ShiftDefinitions_ShiftId",
                schema: "Production",
                table: "OEERecords",
                column: "ShiftId",
                principalSchema: "HR",
                principalTable: "ShiftDefinitions",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // Lot and location references cross into the Warehouse and MDM schemas, so those
            // tables must exist before this migration runs. Deleting a lot or location nulls the
            // batch's column instead of removing the batch.
            migrationBuilder.AddForeignKey(
                name: "FK_ProductionBatches_InventoryLots_InventoryLotId",
                schema: "Production",
                table: "ProductionBatches",
                column: "InventoryLotId",
                principalSchema: "Warehouse",
                principalTable: "InventoryLots",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_ProductionBatches_WarehouseLocations_WarehouseLocationId",
                schema: "Production",
                table: "ProductionBatches",
                column: "WarehouseLocationId",
                principalSchema: "MDM",
                principalTable: "WarehouseLocations",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // With no onDelete given, EF Core uses NoAction for this key and the next one. The
            // database therefore refuses to delete a batch or order that any consumption row still
            // references through these columns until that reference is cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_ProductionConsumptions_ProductionBatches_ProductionBatchId1",
                schema: "Production",
                table: "ProductionConsumptions",
                column: "ProductionBatchId1",
                principalSchema: "Production",
                principalTable: "ProductionBatches",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_ProductionConsumptions_ProductionOrders_ProductionOrderId1",
                schema: "Production",
                table: "ProductionConsumptions",
                column: "ProductionOrderId1",
                principalSchema: "Production",
                principalTable: "ProductionOrders",
                principalColumn: "Id");

            // Deleting a routing leaves its production orders in place with RoutingId cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_ProductionOrders_Routings_RoutingId",
                schema: "Production",
                table: "ProductionOrders",
                column: "RoutingId",
                principalSchema: "Production",
                principalTable: "Routings",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraints are dropped first because SQL Server will not drop a column that a
            // foreign key still uses. This includes the OEERecords constraint, even though its
            // column is kept.
            migrationBuilder.DropForeignKey(
                name: "FK_OEERecords_ShiftDefinitions_ShiftId",
                schema: "Production",
                table: "OEERecords");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionBatches_InventoryLots_InventoryLotId",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionBatches_WarehouseLocations_WarehouseLocationId",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionConsumptions_ProductionBatches_ProductionBatchId1",
                schema: "Production",
                table: "ProductionConsumptions");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionConsumptions_ProductionOrders_ProductionOrderId1",
                schema: "Production",
                table: "ProductionConsumptions");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionOrders_Routings_RoutingId",
                schema: "Production",
                table: "ProductionOrders");

            // Indexes are dropped next, before the columns, because a column cannot be dropped
            // while an index is built on it.
            migrationBuilder.DropIndex(
                name: "IX_ProductionOrders_RoutingId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropIndex(
                name: "IX_ProductionConsumptions_ProductionBatchId1",
                schema: "Production",
                table: "ProductionConsumptions");

            migrationBuilder.DropIndex(
                name: "IX_ProductionConsumptions_ProductionOrderId1",
                schema: "Production",
                table: "ProductionConsumptions");

            migrationBuilder.DropIndex(
                name: "IX_ProductionBatches_InventoryLotId",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropIndex(
                name: "IX_ProductionBatches_WarehouseLocationId",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropIndex(
                name: "IX_OEERecords_ShiftId",
                schema: "Production",
                table: "OEERecords");

            // Dropping these columns discards the data they hold. If the migration is reapplied
            // after a rollback, these fields come back NULL, or false for IsInventoryCreated.
            migrationBuilder.DropColumn(
                name: "ActualQuantity",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "CustomerOrderNumber",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "Notes",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "RoutingId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "ProductionBatchId1",
                schema: "Production",
                table: "ProductionConsumptions");

            migrationBuilder.DropColumn(
                name: "ProductionOrderId1",
                schema: "Production",
                table: "ProductionConsumptions");

            migrationBuilder.DropColumn(
                name: "InventoryLotId",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropColumn(
                name: "IsInventoryCreated",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropColumn(
                name: "Notes",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropColumn(
                name: "QualityStatus",
                schema: "Production",
                table: "ProductionBatches");

            migrationBuilder.DropColumn(
                name: "WarehouseLocationId",
                schema: "Production",
                table: "ProductionBatches");
        }
    }
}

/*
 * Adds lot tracking to sales invoice detail rows with an EF Core migration: a nullable expiry
 * date, a nullable lot number of at most 100 characters, and a nullable reference to an inventory
 * lot in the Warehouse schema. Up adds the columns first, then indexes the reference column and
 * binds it with a foreign key. Down undoes this in reverse order, so the key is removed before its
 * index and column.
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
    [Migration("20260222151601_AddLotTrackingToSalesInvoiceDetail")]
    public partial class AddLotTrackingToSalesInvoiceDetail : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three new columns are nullable, so existing invoice detail rows need no default
            // values and remain valid without a lot.
            migrationBuilder.AddColumn<DateTime>(
                name: "ExpiryDate",
                schema: "Sales",
                table: "SalesInvoiceDetails",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "InventoryLotId",
                schema: "Sales",
                table: "SalesInvoiceDetails",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LotNumber",
                schema: "Sales",
                table: "SalesInvoiceDetails",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            // This index speeds lookups by lot and joins over the foreign key created next.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceDetails_InventoryLotId",
                schema: "Sales",
                table: "SalesInvoiceDetails",
                column: "InventoryLotId");

            // Restrict makes deleting an inventory lot fail while any invoice detail row still
            // references it.
            migrationBuilder.AddForeignKey(
                name: "FK_SalesInvoiceDetails_InventoryLots_InventoryLotId",
                schema: "Sales",
                table: "SalesInvoiceDetails",
                column: "InventoryLotId",
                principalSchema: "Warehouse",
                principalTable: "InventoryLots",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key and then the index must be dropped first, because SQL Server refuses to drop
            // a column they still depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_SalesInvoiceDetails_InventoryLots_InventoryLotId",
                schema: "Sales",
                table: "SalesInvoiceDetails");

            migrationBuilder.DropIndex(
                name: "IX_SalesInvoiceDetails_InventoryLotId",
                schema: "Sales",
                table: "SalesInvoiceDetails");

            // Dropping these columns discards any lot data already recorded on invoice details.
            migrationBuilder.DropColumn(
                name: "ExpiryDate",
                schema: "Sales",
                table: "SalesInvoiceDetails");

            migrationBuilder.DropColumn(
                name: "InventoryLotId",
                schema: "Sales",
                table: "SalesInvoiceDetails");

            migrationBuilder.DropColumn(
                name: "LotNumber",
                schema: "Sales",
                table: "SalesInvoiceDetails");
        }
    }
}
